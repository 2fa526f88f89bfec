using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// PRF на HMAC ГОСТ Р 34.11-2012 (512 бит), устроенный как PrfGost3411.
    /// </summary>
    [ComVisible(true)]
    public class PrfGost3411_2012_512 : PrfGost3411
    {
        public PrfGost3411_2012_512(byte[] secret, byte[] label, byte[] seed)
            : base(secret, label, seed)
        {
        }

        public PrfGost3411_2012_512(Gost28147 secret, byte[] label, byte[] seed)
            : base(secret, label, seed)
        {
        }

        internal override KeyedHashAlgorithm CreateHmac(Gost28147 key)
        {
            return new Gost3411_2012_512HMAC(key);
        }
    }
}
