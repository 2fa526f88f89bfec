using System;
using System.Security.Cryptography;
using NortaVio.Galnevo;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.Security;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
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
            // An elliptic-curve key, which PublicKey.Key can't decode, goes on to the original method
            // (outside a patched host its Old body says it was reached).
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            var ec = TestCertificates.Make(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(generator.GenerateKeyPair().Public), "CN=EC test", DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1));
            Assert.Throws<NotSupportedException>(() => ec.PublicKey.Key);
            Assert.Throws<OldCalledException>(() => CPX509CertificateExtensions.GetAnyPublicKey(ec));
        }
    }
}
