using System.Runtime.InteropServices;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Эфемерная ключевая пара ГОСТ Р 34.10-2012 (256 бит) на наборах параметров ключа получателя.
    /// </summary>
    [ComVisible(true)]
    public class Gost3410_2012_256EphemeralCryptoServiceProvider : Gost3410_2012_256CryptoServiceProvider
    {
        public Gost3410_2012_256EphemeralCryptoServiceProvider(Gost3410Parameters parameters)
        {
            impl_.Generate(parameters);
        }
    }
}
