// Stand-in for WIF 3.5's Microsoft.IdentityModel (not the real host): the internal EncryptedDataElement's
// two steps that NortaVio.Galnevo.MicrosoftIdentityModel patches, AES-CBC with the IV in front of the cipher text.
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Microsoft.IdentityModel.Protocols.XmlEncryption
{
    internal class EncryptedDataElement
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void GenerateIVAndEncrypt(SymmetricAlgorithm algorithm, byte[] plainText, int offset, int length, out byte[] iv, out byte[] cipherText)
        {
            CheckAes(algorithm);
            algorithm.GenerateIV();
            iv = algorithm.IV;
            algorithm.Mode = CipherMode.CBC;
            algorithm.Padding = PaddingMode.ISO10126;
            using (ICryptoTransform encryptor = algorithm.CreateEncryptor())
                cipherText = encryptor.TransformFinalBlock(plainText, offset, length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte[] ExtractIVAndDecrypt(SymmetricAlgorithm algorithm, byte[] cipherText, int offset, int count)
        {
            CheckAes(algorithm);
            byte[] iv = new byte[algorithm.BlockSize / 8];
            Buffer.BlockCopy(cipherText, offset, iv, 0, iv.Length);
            algorithm.Mode = CipherMode.CBC;
            algorithm.Padding = PaddingMode.ISO10126;
            algorithm.IV = iv;
            using (ICryptoTransform decryptor = algorithm.CreateDecryptor())
                return decryptor.TransformFinalBlock(cipherText, offset + iv.Length, count - iv.Length);
        }

        private static void CheckAes(SymmetricAlgorithm algorithm)
        {
            if (!(algorithm is Aes) && !(algorithm is Rijndael))
                throw new NotSupportedException("Only AES data encryption is supported.");
        }
    }
}
