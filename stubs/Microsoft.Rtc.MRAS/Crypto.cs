// Stand-in for the communications server's MRAS assembly (not the real host): only the two
// passphrase-to-key methods of Crypto that NortaVio.NET.MRAS patches, doing the host's plain RSA work: the key is
// the hash of the certificate's RSA private-key signature over the key name and passphrase.
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Microsoft.Rtc.MRAS
{
    public static class Crypto
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] ComputeKeyForPassPhrase(string passPhrase, X509Certificate2 cert)
        {
            using (SHA1 sha = SHA1.Create())
                return sha.ComputeHash(Sign(cert, Encoding.UTF8.GetBytes(passPhrase), HashAlgorithmName.SHA1));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] ComputeKeyForPassPhraseSHA256(string keyName, string passPhrase, X509Certificate2 cert)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Sign(cert, Encoding.UTF8.GetBytes(keyName + passPhrase), HashAlgorithmName.SHA256));
        }

        private static byte[] Sign(X509Certificate2 cert, byte[] data, HashAlgorithmName hash)
        {
            RSA rsa = cert.HasPrivateKey ? cert.PrivateKey as RSA : null;
            if (rsa == null)
                throw new CryptographicException("MRAS: the certificate has no RSA private key.");
            return rsa.SignData(data, hash, RSASignaturePadding.Pkcs1);
        }
    }
}
