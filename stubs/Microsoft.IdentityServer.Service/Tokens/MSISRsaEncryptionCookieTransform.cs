// Stand-in for the federation server's Microsoft.IdentityServer.Service assembly (not the real host): the
// sign-in cookie transform that NortaVio.Galnevo.MicrosoftIdentityServer.Service patches, RSA only: an AES key for each cookie, encrypted (RSA-OAEP) with
// the public key of the service state's encryption certificate; the cookie is the encrypted key, the IV and
// the AES cipher text, each after its length. Decode uses the certificate's private key.
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Web;
using Microsoft.IdentityServer.Service.Configuration;

namespace Microsoft.IdentityServer.Service.Tokens
{
    public class MSISRsaEncryptionCookieTransform : CookieTransform
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override byte[] Encode(byte[] value)
        {
            RSA rsa = (RSA)ServiceState.Current.EncryptionCertificate.PublicKey.Key;
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                Write(writer, new RSAOAEPKeyExchangeFormatter(rsa).CreateKeyExchange(aes.Key));
                Write(writer, aes.IV);
                Write(writer, encryptor.TransformFinalBlock(value, 0, value.Length));
                writer.Flush();
                return stream.ToArray();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override byte[] Decode(byte[] encoded)
        {
            RSA rsa = (RSA)ServiceState.Current.EncryptionCertificate.PrivateKey;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(encoded)))
            using (Aes aes = Aes.Create())
            {
                aes.Key = new RSAOAEPKeyExchangeDeformatter(rsa).DecryptKeyExchange(reader.ReadBytes(reader.ReadInt32()));
                aes.IV = reader.ReadBytes(reader.ReadInt32());
                byte[] cipherText = reader.ReadBytes(reader.ReadInt32());
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    return decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length);
            }
        }

        private static void Write(BinaryWriter writer, byte[] bytes)
        {
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
    }
}
