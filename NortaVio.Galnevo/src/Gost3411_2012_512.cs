namespace NortaVio.Galnevo
{
    using System.Security.Cryptography;

    /// <summary>
    /// Abstract base type for GOST R 34.11-2012 512-bit hash algorithm implementations.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public abstract class Gost3411_2012_512 : HashAlgorithm
    {
        protected Gost3411_2012_512()
        {
            this.HashSizeValue = 512;
        }

        public static new Gost3411_2012_512 Create()
        {
            return Create(typeof(Gost3411_2012_512).FullName);
        }

        public static new Gost3411_2012_512 Create(string hashName)
        {
            return (Gost3411_2012_512)CryptoConfig.CreateFromName(hashName);
        }
    }
}
