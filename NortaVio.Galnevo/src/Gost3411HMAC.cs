using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// HMAC ГОСТ Р 34.11-94 на ключе ГОСТ 28147-89 провайдера (тип 75).
    /// </summary>
    [ComVisible(true)]
    public class Gost3411HMAC : KeyedHashAlgorithm
    {
        private readonly GostHashCore core_;

        public Gost3411HMAC(Gost28147 key)
        {
            core_ = new GostHashCore(UnsafeNativeMethods.CALG_GR3411_HMAC, key);
            HashSizeValue = 256;
        }

        public override void Initialize()
        {
            core_.Reset();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            core_.HashData(array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            return core_.End();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                core_.Dispose();
            base.Dispose(disposing);
        }
    }
}
