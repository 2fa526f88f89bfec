using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// PRF на HMAC ГОСТ Р 34.11-2012 (256 бит), устроенный как PrfGost3411.
    /// </summary>
    [ComVisible(true)]
    public class PrfGost3411_2012_256 : PrfGost3411
    {
        public PrfGost3411_2012_256(byte[] secret, byte[] label, byte[] seed)
            : base(secret, label, seed)
        {
        }

        public PrfGost3411_2012_256(Gost28147 secret, byte[] label, byte[] seed)
            : base(secret, label, seed)
        {
        }

        internal override KeyedHashAlgorithm CreateHmac(Gost28147 key)
        {
            return new Gost3411_2012_256HMAC(key);
        }
    }
}
