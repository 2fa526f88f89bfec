using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Хэш ГОСТ Р 34.11-94 провайдера (тип 75).
    /// </summary>
    [ComVisible(true)]
    public class Gost3411CryptoServiceProvider : Gost3411
    {
        private readonly GostHashCore core_;

        public Gost3411CryptoServiceProvider()
        {
            core_ = new GostHashCore(UnsafeNativeMethods.CALG_GR3411, null);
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
