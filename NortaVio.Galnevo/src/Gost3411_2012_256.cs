namespace NortaVio.Galnevo
{
    using System.Security.Cryptography;

    /// <summary>
    /// Abstract base type for GOST R 34.11-2012 256-bit hash algorithm implementations.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public abstract class Gost3411_2012_256 : HashAlgorithm
    {
        protected Gost3411_2012_256()
        {
            this.HashSizeValue = 256;
        }

        public static new Gost3411_2012_256 Create()
        {
            return Create(typeof(Gost3411_2012_256).FullName);
        }

        public static new Gost3411_2012_256 Create(string hashName)
        {
            return (Gost3411_2012_256)CryptoConfig.CreateFromName(hashName);
        }
    }
}
