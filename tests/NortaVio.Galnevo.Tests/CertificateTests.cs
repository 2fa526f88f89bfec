using System.Security.Cryptography;
using NortaVio.Galnevo;
using Xunit;

namespace NortaVio.Galnevo.Tests
{
    public class CertificateTests
    {
        [Theory]
        [InlineData("GOST3410", typeof(Gost3410CryptoServiceProvider))]
        [InlineData("GOST3410_2012_256", typeof(Gost3410_2012_256CryptoServiceProvider))]
        [InlineData("GOST3410_2012_512", typeof(Gost3410_2012_512CryptoServiceProvider))]
        public void GostCertificateGivesGostKeysThatSignAndVerify(string algorithm, System.Type keyType)
        {
            Started.Ensure();
            var certificate = TestCertificates.GostInContainer(algorithm);
            Assert.IsType(keyType, certificate.PublicKey.Key);
            Assert.True(certificate.HasPrivateKey);
            var privateKey = certificate.PrivateKey;
            Assert.IsType(keyType, privateKey);
            byte[] hash = new byte[algorithm == "GOST3410_2012_512" ? 64 : 32];
            hash[3] = 7;
            dynamic signer = privateKey, verifier = certificate.PublicKey.Key;
            byte[] signature = signer.CreateSignature(hash);
            Assert.True(verifier.VerifySignature(hash, signature));
            Assert.Equal(algorithm == "GOST3410", CryptoHelper.IsGostCertificate(certificate));
            Assert.Equal(algorithm == "GOST3410_2012_256", CryptoHelper.IsGost2012_256Certificate(certificate));
        }

        [Fact]
        public void RsaCertificateStillGivesRsaAndAGostOneWithoutContainerHasNoPrivateKey()
        {
            Started.Ensure();
            Assert.IsAssignableFrom<RSA>(TestCertificates.Rsa().PublicKey.Key);
            var withoutKey = TestCertificates.Gost2001();
            Assert.False(withoutKey.HasPrivateKey);
            Assert.Null(withoutKey.PrivateKey);
        }
    }
}
