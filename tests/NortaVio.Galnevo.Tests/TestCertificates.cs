using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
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
    /// Test certificates made with BouncyCastle; GOST ones may have their key in a provider container.
    /// </summary>
    internal static class TestCertificates
    {
        private static readonly SecureRandom random_ = new SecureRandom();
        private static readonly AsymmetricCipherKeyPair issuer_ = IssuerKey();

        internal static X509Certificate2 Gost2001(string subject = "CN=GOST 2001 test")
        {
            var generator = new ECKeyPairGenerator("ECGOST3410");
            generator.Init(new ECKeyGenerationParameters(CryptoProObjectIdentifiers.GostR3410x2001CryptoProA, random_));
            return Make(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(generator.GenerateKeyPair().Public), subject, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1));
        }

        internal static X509Certificate2 Rsa(string subject = "CN=RSA test")
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random_, 1024));
            return Make(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(generator.GenerateKeyPair().Public), subject, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1));
        }

        /// <summary>
        /// A new key pair of the provider in a new container, and a certificate for it that the
        /// container holds (as the provider's install tool puts it there).
        /// </summary>
        internal static X509Certificate2 GostInContainer(string algorithm = "GOST3410", DateTime? notBefore = null, DateTime? notAfter = null)
        {
            var parameters = new CspParameters(75, null, "cert-" + Guid.NewGuid().ToString("N"));
            Gost3410Parameters key;
            SafeKeyHandleCP handle;
            switch (algorithm)
            {
                case "GOST3410":
                    var k2001 = new Gost3410CryptoServiceProvider(parameters);
                    key = k2001.ExportParameters(false); handle = k2001.InternalKeyHandle; break;
                case "GOST3410_2012_256":
                    var k256 = new Gost3410_2012_256CryptoServiceProvider(parameters);
                    key = k256.ExportParameters(false); handle = k256.InternalKeyHandle; break;
                default:
                    var k512 = new Gost3410_2012_512CryptoServiceProvider(parameters);
                    key = k512.ExportParameters(false); handle = k512.InternalKeyHandle; break;
            }
            var certificate = Make(PublicKey(algorithm, key), "CN=" + parameters.KeyContainerName,
                notBefore ?? DateTime.UtcNow.AddDays(-1), notAfter ?? DateTime.UtcNow.AddYears(1));
            COMCryptography.SetKeyParamRgb(handle, 26, certificate.RawData);
            return certificate;
        }

        /// <summary>
        /// The SubjectPublicKeyInfo (RFC 4491) of the provider's public key (X||Y little-endian).
        /// </summary>
        private static SubjectPublicKeyInfo PublicKey(string algorithm, Gost3410Parameters key)
        {
            string oid = algorithm == "GOST3410" ? "1.2.643.2.2.19" : algorithm == "GOST3410_2012_256" ? "1.2.643.7.1.1.1.1" : "1.2.643.7.1.1.1.2";
            var parameters = new Gost3410PublicKeyAlgParameters(new DerObjectIdentifier(key.PublicKeyParamSet),
                new DerObjectIdentifier(key.DigestParamSet), key.EncryptionParamSet == null ? null : new DerObjectIdentifier(key.EncryptionParamSet));
            return new SubjectPublicKeyInfo(new AlgorithmIdentifier(new DerObjectIdentifier(oid), parameters), new DerOctetString(key.PublicKey));
        }

        private static AsymmetricCipherKeyPair IssuerKey()
        {
            var generator = new ECKeyPairGenerator("ECGOST3410");
            generator.Init(new ECKeyGenerationParameters(CryptoProObjectIdentifiers.GostR3410x2001CryptoProA, random_));
            return generator.GenerateKeyPair();
        }

        internal static X509Certificate2 Make(SubjectPublicKeyInfo publicKey, string subject, DateTime notBefore, DateTime notAfter)
        {
            var generator = new BcX509.X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ProbablePrime(64, random_));
            generator.SetIssuerDN(new X509Name("CN=Test issuer"));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetNotBefore(notBefore);
            generator.SetNotAfter(notAfter);
            generator.SetSubjectPublicKeyInfo(publicKey);
            var certificate = generator.Generate(new Asn1SignatureFactory("GOST3411WITHECGOST3410", issuer_.Private, random_));
            return new X509Certificate2(certificate.GetEncoded());
        }
    }
}
