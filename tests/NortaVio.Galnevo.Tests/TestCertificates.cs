using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using BcX509 = Org.BouncyCastle.X509;

namespace NortaVio.Galnevo.Tests
{
    /// <summary>
    /// Self-signed test certificates made with BouncyCastle.
    /// </summary>
    internal static class TestCertificates
    {
        private static readonly SecureRandom random_ = new SecureRandom();

        internal static X509Certificate2 Gost2001(string subject = "CN=GOST 2001 test")
        {
            var generator = new ECKeyPairGenerator("ECGOST3410");
            generator.Init(new ECKeyGenerationParameters(CryptoProObjectIdentifiers.GostR3410x2001CryptoProA, random_));
            return Make(generator.GenerateKeyPair(), "GOST3411WITHECGOST3410", subject);
        }

        internal static X509Certificate2 Rsa(string subject = "CN=RSA test")
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random_, 1024));
            return Make(generator.GenerateKeyPair(), "SHA256WITHRSA", subject);
        }

        private static X509Certificate2 Make(AsymmetricCipherKeyPair pair, string signature, string subject)
        {
            var generator = new BcX509.X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ProbablePrime(64, random_));
            generator.SetIssuerDN(new X509Name(subject));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(pair.Public);
            return new X509Certificate2(generator.Generate(new Asn1SignatureFactory(signature, pair.Private, random_)).GetEncoded());
        }
    }
}
