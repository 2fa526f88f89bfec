using System;
using System.IdentityModel.Protocols.WSTrust;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NortaVio.Galnevo.IdentityModel;
using NortaVio.Galnevo.Xml;
using Xunit;

namespace NortaVio.Galnevo.Tests
{
    /// <summary>
    /// NortaVio.Galnevo.IdentityModel: the System.IdentityModel detours the start installs (or traces) under Mono, and the
    /// public CPSymmetricProofDescriptor an STS builds.
    /// </summary>
    public class IdentityModelTests
    {
        private const string Cp = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:";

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
        public void X509KeyOfAGostCertificateSignsWithItsContainersKeyAndVerifiesWithItsPublicKey()
        {
            Started.Ensure();
            foreach (var c in new[] { Tuple.Create("GOST3410", "gostr34102001-gostr3411"),
                Tuple.Create("GOST3410_2012_256", "gostr34102012-gostr34112012-256"), Tuple.Create("GOST3410_2012_512", "gostr34102012-gostr34112012-512") })
            {
                var key = new X509AsymmetricSecurityKey(TestCertificates.GostInContainer(c.Item1));
                string uri = Cp + c.Item2;
                AsymmetricSignatureFormatter formatter = key.GetSignatureFormatter(uri);
                AsymmetricSignatureDeformatter deformatter = key.GetSignatureDeformatter(uri);
                foreach (string item in new[] { "first", "second" })
                {
                    byte[] hash = key.GetHashAlgorithmForSignature(uri).ComputeHash(Encoding.UTF8.GetBytes(item));
                    byte[] signature = formatter.CreateSignature(hash);
                    Assert.True(deformatter.VerifySignature(hash, signature));
                    hash[0] ^= 1;
                    Assert.False(deformatter.VerifySignature(hash, signature));
                }
            }
            // An RSA certificate keeps the framework's own path.
            Assert.IsType<RSAPKCS1SignatureDeformatter>(new X509AsymmetricSecurityKey(TestCertificates.Rsa()).GetSignatureDeformatter(SecurityAlgorithms.RsaSha1Signature));
        }

        [Fact]
        public void ProofDescriptorSendsServerEntropyAndWrapsTheComputedKeyForTheTarget()
        {
            Started.Ensure();
            X509Certificate2 target = TestCertificates.GostInContainer("GOST3410_2012_256");
            var credentials = new EncryptingCredentials(new X509AsymmetricSecurityKey(target),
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

        private static bool SameKey(SymmetricAlgorithm a, SymmetricAlgorithm b)
        {
            byte[] data = new byte[16];
            a.Mode = b.Mode = CipherMode.ECB;
            a.Padding = b.Padding = PaddingMode.None;
            return data.SequenceEqual(b.CreateDecryptor().TransformFinalBlock(a.CreateEncryptor().TransformFinalBlock(data, 0, 16), 0, 16));
        }
    }
}
