// Stand-in for the federation server's Microsoft.IdentityServer assembly (not the real host): the
// certificate check that NortaVio.Galnevo.MicrosoftIdentityServer patches, doing the host's plain RSA-only validation (RSA key of at least
// 2048 bits, more unless 2048 is permitted; validity dates).
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.IdentityServer.PolicyModel.CertificateValidation
{
    public static class CertificateHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ValidateCertificate(X509Certificate2 certificate, bool permit2048BitKey, bool permitExpired)
        {
            if (certificate == null)
                throw new ArgumentNullException("certificate");
            RSA rsa = certificate.PublicKey.Key as RSA;
            if (rsa == null)
                throw new ArgumentException("The certificate's key is not an RSA key.", "certificate");
            if (rsa.KeySize < 2048 || (rsa.KeySize == 2048 && !permit2048BitKey))
                throw new ArgumentException("The certificate's RSA key is too short.", "certificate");
            if (!permitExpired && certificate.NotAfter.ToUniversalTime() < DateTime.UtcNow)
                throw new ArgumentException(SR.GetString("ADMIN0033", certificate.Thumbprint), "certificate");
            if (certificate.NotBefore.ToUniversalTime() > DateTime.UtcNow)
                throw new ArgumentException(SR.GetString("ADMIN0034", certificate.Thumbprint), "certificate");
        }
    }
}
