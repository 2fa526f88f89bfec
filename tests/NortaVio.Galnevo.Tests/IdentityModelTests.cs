using System;
using System.IdentityModel.Protocols.WSTrust;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using NortaVio.Galnevo.IdentityModel;
using NortaVio.Galnevo.Xml;
using Xunit;

namespace NortaVio.Galnevo.Tests
{
    /// <summary>
    /// 007 + 012: the System.IdentityModel detours the start installs (or traces) under Mono, and the
    /// public CPSymmetricProofDescriptor an STS builds.
    /// </summary>
    public class IdentityModelTests
    {
        private const string Cp = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:";

        [Fact]
        public void StartListsEveryDetourAndInstallsThoseWhoseHostMonoHas()
        {
            Started.Ensure();
            Assert.Contains(Started.Traces("InfoAssemblyDetoured"), l => l.EndsWith("NortaVio.Galnevo.MasterIdentityModel: 1 of 10"));
            string[] failed = Started.Traces("CriticalDetourGroupException")
                .Select(l => Regex.Match(l, @" NortaVio\.Galnevo\.IdentityModel\.(\w+):").Groups[1].Value).Where(n => n != "").ToArray();
            Assert.Equal(new[] { "CPCryptoHelper", "CPSamlAssertion", "CPSimpleTokenResolver", "CPSigningCredentials", "CPX509SigningCredentials", "CPX509EncryptingCredentials",
                "CPEncryptedKeyEncryptingCredentials", "CPEncryptedDataElement", "CPSymmetricProofDescriptor" }, failed);
            // CPSecurityTokenService cannot load without SecurityTokenService (.NET 4.5): the Master traces it.
            Assert.Contains(Started.Traces("ErrorSourceNotFound"), l => l.Contains("'System.IdentityModel.SecurityTokenService'"));
        }

        [Fact]
        public void X509KeyOfAGostCertificateTakesGostAlgorithmsAndGivesTheGostDigest()
        {
            Started.Ensure();
            var gost = new X509AsymmetricSecurityKey(TestCertificates.Gost2001());
            Assert.True(gost.IsSupportedAlgorithm(Cp + "gostr34102001-gostr3411"));
            Assert.False(gost.IsSupportedAlgorithm(SecurityAlgorithms.RsaSha1Signature));
            Assert.True(new X509AsymmetricSecurityKey(TestCertificates.Rsa()).IsSupportedAlgorithm(SecurityAlgorithms.RsaSha1Signature));
            Assert.IsAssignableFrom<Gost3411>(gost.GetHashAlgorithmForSignature(Cp + "gostr34102001-gostr3411"));
            // GOST key transport is done by the caller (CPEncryptedXml): the key passes as it is.
            byte[] wrapped = { 1, 2, 3 };
            Assert.Same(wrapped, gost.EncryptKey(Cp + "transport-gost2001", wrapped));
        }

        [Fact]
        public void SigningCredentialsDetourIsNotInstalledWhereMonoLacksTheFieldsItRewrites()
        {
            Started.Ensure();
            // The detour rewrites .NET's private signatureAlgorithm; Mono names it otherwise, so the start traces it
            // and the framework's own constructor stays.
            Assert.Contains(Started.Traces("CriticalDetourGroupException"), l => l.Contains("CPSigningCredentials: ") && l.Contains("signatureAlgorithm"));
            var credentials = new SigningCredentials(new X509AsymmetricSecurityKey(TestCertificates.Rsa()), SecurityAlgorithms.RsaSha1Signature,
                SecurityAlgorithms.Sha1Digest, new SecurityKeyIdentifier());
            Assert.Equal(SecurityAlgorithms.RsaSha1Signature, credentials.SignatureAlgorithm);
        }

        [Fact]
        public void ProofDescriptorSendsServerEntropyAndWrapsTheComputedKeyForTheTarget()
        {
            Started.Ensure();
            X509Certificate2 target = TestCertificates.GostInContainer("GOST3410_2012_256");
            var credentials = new EncryptingCredentials(new CertificateKey(target),
                new SecurityKeyIdentifier(new X509ThumbprintKeyIdentifierClause(target)), Cp + "transport-gost2012-256");
            byte[] clientEntropy = new byte[32];
            new Random(7).NextBytes(clientEntropy);
            var proof = new CPSymmetricProofDescriptor(256, credentials, null, clientEntropy, null);

            var response = new RequestSecurityTokenResponse();
            proof.ApplyTo(response);
            Assert.Equal(Cp + "ck-p-gostr3411-2012-256", response.RequestedProofToken.ComputedKeyAlgorithm);
            Assert.Equal(256, response.KeySizeInBits);

            // The target unwraps the key the client computes from both entropies.
            var clause = (EncryptedKeyIdentifierClause)proof.KeyIdentifier[0];
            Assert.Equal(Cp + "transport-gost2012-256", clause.EncryptionMethod);
            Assert.Same(credentials.SecurityKeyIdentifier, clause.EncryptingKeyIdentifier);
            SymmetricAlgorithm atTarget = CPEncryptedXml.DecryptKeyClass(clause.GetEncryptedKey(), (Gost3410_2012_256)target.PrivateKey, Cp + "gost28147");
            using (var client = new PrfGost3411_2012_256(clientEntropy, new byte[0], response.Entropy.GetKeyBytes()))
                Assert.True(SameKey(client.DeriveKey(), atTarget));
        }

        [Fact]
        public void ProofDescriptorTakesOnly256BitKeysAndGostTransport()
        {
            var credentials = new EncryptingCredentials(new X509AsymmetricSecurityKey(TestCertificates.Gost2001()), new SecurityKeyIdentifier(), Cp + "transport-gost2001");
            Assert.Throws<ArgumentOutOfRangeException>(() => new CPSymmetricProofDescriptor(128, credentials, null, new byte[16], null));
            credentials.Algorithm = Cp + "kw-gost";
            var ex = Assert.Throws<CryptographicException>(() => new CPSymmetricProofDescriptor(256, credentials, null, new byte[32], null));
            Assert.Equal("The algorithm " + Cp + "kw-gost is not supported.", ex.Message);
        }

        /// <summary>
        /// Gives the certificate's keys as .NET's X509AsymmetricSecurityKey does: under Mono the detoured
        /// GetAsymmetricAlgorithm reads non-public getters that Mono's class lacks.
        /// </summary>
        private sealed class CertificateKey : X509AsymmetricSecurityKey
        {
            private readonly X509Certificate2 certificate_;

            public CertificateKey(X509Certificate2 certificate) : base(certificate) { certificate_ = certificate; }

            public override AsymmetricAlgorithm GetAsymmetricAlgorithm(string algorithm, bool privateKey)
            {
                return privateKey ? certificate_.PrivateKey : certificate_.PublicKey.Key;
            }
        }

        private static bool SameKey(SymmetricAlgorithm a, SymmetricAlgorithm b)
        {
            byte[] data = new byte[16];
            a.Mode = b.Mode = CipherMode.ECB;
            a.Padding = b.Padding = PaddingMode.None;
            return data.SequenceEqual(b.CreateDecryptor().TransformFinalBlock(a.CreateEncryptor().TransformFinalBlock(data, 0, 16), 0, 16));
        }
    }
}
