using System;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Text;
using System.Xml;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.Configuration;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.IdentityModel.Protocols.WSTrust.Bindings;
using Microsoft.IdentityModel.Protocols.XmlEncryption;
using Microsoft.IdentityModel.SecurityTokenService;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityServer.Service.Configuration;
using NortaVio.Galnevo.ServiceModel;
using NortaVio.Galnevo.Xml;
using Xunit;
using EncryptedKeyEncryptingCredentials = Microsoft.IdentityModel.SecurityTokenService.EncryptedKeyEncryptingCredentials;
using EncryptedSecurityToken = Microsoft.IdentityModel.Tokens.EncryptedSecurityToken;
using EncryptedSecurityTokenHandler = Microsoft.IdentityModel.Tokens.EncryptedSecurityTokenHandler;
using EncryptingCredentials = Microsoft.IdentityModel.SecurityTokenService.EncryptingCredentials;
using SecurityTokenDescriptor = Microsoft.IdentityModel.Tokens.SecurityTokenDescriptor;
using SecurityTokenHandler = Microsoft.IdentityModel.Tokens.SecurityTokenHandler;
using SecurityTokenHandlerCollection = Microsoft.IdentityModel.Tokens.SecurityTokenHandlerCollection;
using SymmetricProofDescriptor = Microsoft.IdentityModel.Tokens.SymmetricProofDescriptor;
using X509EncryptingCredentials = Microsoft.IdentityModel.SecurityTokenService.X509EncryptingCredentials;
using WSTrustChannel = Microsoft.IdentityModel.Protocols.WSTrust.WSTrustChannel;

namespace NortaVio.Galnevo.Tests
{
    /// <summary>
    /// NortaVio.Galnevo.MicrosoftIdentityModel: the WIF 3.5 detours on the stand-in Microsoft.IdentityModel, through its public calls.
    /// </summary>
    public class WifTests
    {
        private const string Cp = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:";
        private static readonly byte[] Client = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

        [Fact]
        public void StsForAGostCertificateIssuesAGost28147TokenKeyThatTheRelyingPartyUnwrapsAndAGostProofToken()
        {
            Started.Ensure();
            X509Certificate2 certificate = TestCertificates.GostInContainer();
            var relyingParty = new X509EncryptingCredentials(certificate);
            Assert.Equal(Cp + "transport-gost2001", relyingParty.Algorithm);
            var sts = new Sts(relyingParty);
            // The secondary parameters may name the token's cipher.
            var request = new RequestSecurityToken { KeySizeInBits = 256, Entropy = new Entropy(Client, null),
                SecondaryParameters = new RequestSecurityToken { EncryptionAlgorithm = Cp + "gost28147" } };
            RequestSecurityTokenResponse response = sts.Issue(null, request);
            EncryptingCredentials tokenKey = sts.Descriptor.EncryptingCredentials;
            Assert.Equal(Cp + "gost28147", tokenKey.Algorithm);
            Assert.IsType<CPInMemorySymmetricSecurityKey>(tokenKey.SecurityKey);
            var clause = (EncryptedKeyIdentifierClause)tokenKey.SecurityKeyIdentifier[0];
            Assert.Same(relyingParty.SecurityKeyIdentifier, clause.EncryptingKeyIdentifier);
            SymmetricAlgorithm unwrapped = CPEncryptedXml.DecryptKeyClass(clause.GetEncryptedKey(), (Gost3410)certificate.PrivateKey, Cp + "gost28147");
            Assert.True(SameKey(((SymmetricSecurityKey)tokenKey.SecurityKey).GetSymmetricAlgorithm(Cp + "gost28147"), unwrapped));
            Assert.Equal(Cp + "ck-p-gostr3411", response.RequestedProofToken.ComputedKeyAlgorithm);
            // The GOST proof key combines both entropies: the client must send its own.
            request.Entropy = null;
            Assert.Throws<NotImplementedException>(() => sts.Issue(null, request));
        }

        [Fact]
        public void ProofDescriptorAndClientChannelComputeOneGostKeyThatTheTargetUnwraps()
        {
            Started.Ensure();
            X509Certificate2 target = TestCertificates.GostInContainer();
            var proof = new SymmetricProofDescriptor(256, new X509EncryptingCredentials(target), null, Client, null);
            var response = new RequestSecurityTokenResponse();
            proof.ApplyTo(response);
            Assert.Equal(256, response.KeySizeInBits);

            var client = (CPBinarySecretSecurityToken)WSTrustChannel.GetProofToken(new RequestSecurityToken { Entropy = new Entropy(Client, null) }, response);
            var clause = (EncryptedKeyIdentifierClause)proof.KeyIdentifier[0];
            Assert.Equal(Cp + "transport-gost2001", clause.EncryptionMethod);
            SymmetricAlgorithm atTarget = CPEncryptedXml.DecryptKeyClass(clause.GetEncryptedKey(), (Gost3410)target.PrivateKey, Cp + "gost28147");
            Assert.True(SameKey(((SymmetricSecurityKey)client.SecurityKeys[0]).GetSymmetricAlgorithm(Cp + "gost28147"), atTarget));
            // A GOST proof key has 256 bits.
            Assert.Throws<ArgumentOutOfRangeException>(() => new SymmetricProofDescriptor(128, new X509EncryptingCredentials(target), null, new byte[16], null));
        }

        [Fact]
        public void EncryptedTokenIsWrittenAsEncryptedDataThatDecryptsBack()
        {
            Started.Ensure();
            var handler = new EncryptedSecurityTokenHandler();
            new SecurityTokenHandlerCollection(new SecurityTokenHandler[] { handler, new UserNameHandler() });
            var token = new UserNameSecurityToken("user", "password");
            var keys = new[]
            {
                Tuple.Create(Cp + "gost28147", (SymmetricSecurityKey)new CPInMemorySymmetricSecurityKey(Gost28147.Create())),
                Tuple.Create(SecurityAlgorithms.Aes256Encryption, (SymmetricSecurityKey)new InMemorySymmetricSecurityKey(Client)),
            };
            foreach (var key in keys)
            {
                var credentials = new EncryptingCredentials { Algorithm = key.Item1, SecurityKey = key.Item2, SecurityKeyIdentifier = new SecurityKeyIdentifier(new LocalIdKeyIdentifierClause("key")) };
                var text = new StringWriter();
                using (XmlWriter writer = XmlWriter.Create(text))
                    handler.WriteToken(writer, new EncryptedSecurityToken(token, credentials));
                var document = new XmlDocument();
                document.LoadXml(text.ToString());
                Assert.Equal(key.Item1, document.SelectSingleNode("//*[local-name()='EncryptionMethod']/@Algorithm").Value);
                byte[] cipherValue = Convert.FromBase64String(document.SelectSingleNode("//*[local-name()='CipherValue']").InnerText);
                byte[] plainText = EncryptedDataElement.ExtractIVAndDecrypt(key.Item2.GetSymmetricAlgorithm(key.Item1), cipherValue, 0, cipherValue.Length);
                Assert.Equal("<user>user</user>", Encoding.UTF8.GetString(plainText));
            }
            Assert.Throws<ArgumentException>(() => handler.WriteToken(XmlWriter.Create(new StringWriter()), token));
            // A GOST cipher text cut inside the IV or inside a block is a decryption error.
            SymmetricAlgorithm gost = keys[0].Item2.GetSymmetricAlgorithm(Cp + "gost28147");
            Assert.Throws<CryptographicException>(() => EncryptedDataElement.ExtractIVAndDecrypt(gost, new byte[4], 0, 4));
            Assert.Throws<CryptographicException>(() => EncryptedDataElement.ExtractIVAndDecrypt(gost, new byte[13], 0, 13));
        }

        [Fact]
        public void GostServiceCertificateIsAcceptedAndGivesTheCertificateBindingTheGostSuite()
        {
            Started.Ensure();
            X509Certificate2 gost = TestCertificates.Gost2001();
            Assert.Same(gost, new ServiceConfiguration(new ServiceElement(gost)).ServiceCertificate);
            foreach (var c in new[] { Tuple.Create(gost, GostAlgorithmSuite.BasicGost), Tuple.Create(TestCertificates.Rsa(), SecurityAlgorithmSuite.Default) })
            {
                ServiceState.Current = new ServiceState { ServiceCertificate = c.Item1 };
                Assert.Same(c.Item2, new CertificateWSTrustBinding().CreateBindingElements().Find<SecurityBindingElement>().DefaultAlgorithmSuite);
            }
        }

        [Fact]
        public void RsaRelyingPartyGetsTheHostsAesTokenKeyAndPsha1ProofKey()
        {
            Started.Ensure();
            var sts = new Sts(new EncryptingCredentials { SecurityKey = new X509AsymmetricSecurityKey(TestCertificates.Rsa()),
                SecurityKeyIdentifier = new SecurityKeyIdentifier(), Algorithm = SecurityAlgorithms.RsaOaepKeyWrap });
            var request = new RequestSecurityToken { KeySizeInBits = 256, Entropy = new Entropy(Client, null) };
            RequestSecurityTokenResponse response = sts.Issue(null, request);
            Assert.Equal(SecurityAlgorithms.Aes256Encryption, sts.Descriptor.EncryptingCredentials.Algorithm);
            Assert.Equal("http://docs.oasis-open.org/ws-sx/ws-trust/200512/CK/PSHA1", response.RequestedProofToken.ComputedKeyAlgorithm);
            var proofKey = Assert.IsType<BinarySecretSecurityToken>(WSTrustChannel.GetProofToken(request, response));
            Assert.Equal(32, proofKey.GetKeyBytes().Length);
        }

        private static bool SameKey(SymmetricAlgorithm a, SymmetricAlgorithm b)
        {
            byte[] data = new byte[16];
            a.Mode = b.Mode = CipherMode.ECB;
            a.Padding = b.Padding = PaddingMode.None;
            return data.SequenceEqual(b.CreateDecryptor().TransformFinalBlock(a.CreateEncryptor().TransformFinalBlock(data, 0, 16), 0, 16));
        }

        /// <summary>An STS for one relying party; it keeps the token descriptor it makes.</summary>
        private sealed class Sts : SecurityTokenService
        {
            private readonly Scope scope_;

            public Sts(EncryptingCredentials relyingParty) : base(new SecurityTokenServiceConfiguration())
            {
                scope_ = new Scope { EncryptingCredentials = relyingParty };
            }

            internal SecurityTokenDescriptor Descriptor { get; private set; }

            protected override Scope GetScope(IClaimsPrincipal principal, RequestSecurityToken request) { return scope_; }

            protected override IClaimsIdentity GetOutputClaimsIdentity(IClaimsPrincipal principal, RequestSecurityToken request, Scope scope) { return null; }

            protected override SecurityTokenDescriptor CreateSecurityTokenDescriptor(RequestSecurityToken request, Scope scope)
            {
                return Descriptor = base.CreateSecurityTokenDescriptor(request, scope);
            }
        }

        /// <summary>Writes a user name token as &lt;user&gt;name&lt;/user&gt;.</summary>
        private sealed class UserNameHandler : SecurityTokenHandler
        {
            public override Type TokenType { get { return typeof(UserNameSecurityToken); } }

            public override string[] GetTokenTypeIdentifiers() { return new string[0]; }

            public override void WriteToken(XmlWriter writer, SecurityToken token)
            {
                writer.WriteElementString("user", ((UserNameSecurityToken)token).UserName);
            }
        }
    }
}
