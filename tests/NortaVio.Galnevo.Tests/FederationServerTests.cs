using System;
using Microsoft.IdentityServer.PolicyModel.CertificateValidation;
using NortaVio.Galnevo.MicrosoftIdentityServer;
using Xunit;

namespace NortaVio.Galnevo.Tests
{
    /// <summary>
    /// NortaVio.Galnevo.MicrosoftIdentityServer: the federation server's certificate check judges GOST certificates by their dates only.
    /// </summary>
    public class FederationServerTests
    {
        [Fact]
        public void ValidGostCertificatesAreAccepted()
        {
            Started.Ensure();
            // The host would refuse both: neither has an RSA key.
            CertificateHelper.ValidateCertificate(TestCertificates.Gost2001(), false, false);
            CertificateHelper.ValidateCertificate(TestCertificates.GostInContainer("GOST3410_2012_256"), false, false);
        }

        [Fact]
        public void ExpiredGostCertificateIsRefusedUnlessPermitted()
        {
            Started.Ensure();
            var cert = TestCertificates.GostInContainer(notBefore: DateTime.UtcNow.AddYears(-2), notAfter: DateTime.UtcNow.AddDays(-1));

            var ex = Assert.Throws<CpCertificateExpiredException>(() => CertificateHelper.ValidateCertificate(cert, false, false));
            Assert.Equal("The certificate " + cert.Thumbprint + " has expired.", ex.Message);
            CertificateHelper.ValidateCertificate(cert, false, true);
        }

        [Fact]
        public void NotYetValidGostCertificateIsRefusedEvenWhenExpiryIsPermitted()
        {
            Started.Ensure();
            var cert = TestCertificates.GostInContainer(notBefore: DateTime.UtcNow.AddDays(1), notAfter: DateTime.UtcNow.AddYears(1));

            var ex = Assert.Throws<CpCertificateNotYetValidException>(() => CertificateHelper.ValidateCertificate(cert, false, true));
            Assert.Equal("The certificate " + cert.Thumbprint + " is not yet valid.", ex.Message);
        }

        [Fact]
        public void RsaCertificateReachesTheHostsValidation()
        {
            Started.Ensure();
            // The host's RSA-only check refuses the test certificate's 1024-bit key.
            var ex = Assert.Throws<ArgumentException>(() => CertificateHelper.ValidateCertificate(TestCertificates.Rsa(), true, true));
            Assert.StartsWith("The certificate's RSA key is too short.", ex.Message);
        }
    }
}
