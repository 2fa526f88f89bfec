using System;
using System.Security.Cryptography;

namespace NortaVio.Galnevo.Infocard
{
    internal partial class DummyGost28147
    {
        /// <summary>
        /// The dummy only carries the GOST-marked seed in Key (see CPRemoteTokenFactory); the key
        /// to encrypt with is derived from it later, so it encrypts nothing itself.
        /// </summary>
        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
        {
            throw new NotSupportedException();
        }

        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
        {
            throw new NotSupportedException();
        }

        public override void GenerateKey()
        {
            KeyValue = new byte[KeySizeValue / 8];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetBytes(KeyValue);
        }

        public override void GenerateIV()
        {
            IVValue = new byte[BlockSizeValue / 8];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetBytes(IVValue);
        }
    }
}
