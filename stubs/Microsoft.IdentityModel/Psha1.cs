// Stand-in for WIF 3.5's Microsoft.IdentityModel (not the real host): the WS-Trust combined key (P_SHA1 of
// the requestor's entropy as the secret and the issuer's as the seed), the only computed key the host knows.
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Microsoft.IdentityModel
{
    internal static class Psha1
    {
        internal const string ComputedKeyAlgorithm = "http://docs.oasis-open.org/ws-sx/ws-trust/200512/CK/PSHA1";

        internal static byte[] ComputeCombinedKey(byte[] requestorEntropy, byte[] issuerEntropy, int keySizeInBits)
        {
            byte[] key = new byte[keySizeInBits / 8];
            using (HMACSHA1 hmac = new HMACSHA1(requestorEntropy))
            {
                byte[] a = issuerEntropy;
                for (int offset = 0; offset < key.Length; offset += 20)
                {
                    a = hmac.ComputeHash(a);
                    byte[] block = hmac.ComputeHash(a.Concat(issuerEntropy).ToArray());
                    Buffer.BlockCopy(block, 0, key, offset, Math.Min(block.Length, key.Length - offset));
                }
            }
            return key;
        }
    }
}
