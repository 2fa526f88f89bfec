using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Text;
using Microsoft.IdentityModel.Protocols.WSTrust.Bindings;
using Microsoft.IdentityServer.Service.Configuration;
using Microsoft.IdentityServer.Service.SecurityTokenService;
using Microsoft.IdentityServer.Service.Tokens;
using NortaVio.Galnevo.MicrosoftIdentityServer.Service;
using NortaVio.Galnevo.ServiceModel;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace NortaVio.Galnevo.Tests
{
    /// <summary>
    /// NortaVio.Galnevo.MicrosoftIdentityServer.Service: the federation server's service detours on the stand-in Microsoft.IdentityServer.Service, through
    /// its public calls (the tests run one at a time: ServiceState.Current is shared with WifTests).
    /// </summary>
    public class FederationServiceTests
    {
        [Fact]
        public void IssuedTokenEndpointsTakeTheSuiteOfTheServiceCertificate()
        {
            Started.Ensure();
            var cases = new[]
            {
                Tuple.Create(TestCertificates.Gost2001(), GostAlgorithmSuite.BasicGost),
                Tuple.Create(TestCertificates.GostInContainer("GOST3410_2012_256"), Gost2012_256AlgorithmSuite.BasicGost),
                Tuple.Create(TestCertificates.GostInContainer("GOST3410_2012_512"), Gost2012_512AlgorithmSuite.BasicGost),
                Tuple.Create(TestCertificates.Rsa(), SecurityAlgorithmSuite.Default),
            };
            foreach (var c in cases)
            {
                ServiceState.Current = new ServiceState { ServiceCertificate = c.Item1 };
                var host = new ServiceHost(typeof(object));
                new ProtocolGenerator().AddIssuedTokenEndpoint(host, ServiceState.Current, new TokenIssuanceEndpoint(new Uri("http://localhost/trust/13/issuedtoken")));
                Assert.Same(c.Item2, ((IssuedTokenWSTrustBinding)host.Description.Endpoints.Single().Binding).AlgorithmSuite);
            }
        }

        [Fact]
        public void GostSignaturePassesTheStrengthCheckAndRsaMeetsTheHostsRule()
        {
            Started.Ensure();
            const string RsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            Assert.True(MSISSamlTokenHandlerUtility.DoesSignatureAlgorithmStrengthMatch(RsaSha256, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411"));
            Assert.False(MSISSamlTokenHandlerUtility.DoesSignatureAlgorithmStrengthMatch(RsaSha256, "http://www.w3.org/2000/09/xmldsig#rsa-sha1"));
        }

        [Fact]
        public void GostCookieDecodesWithTheCurrentOrAnAdditionalCertificate()
        {
            Started.Ensure();
            X509Certificate2 first = TestCertificates.GostInContainer(), second = TestCertificates.GostInContainer();
            byte[] cookie = Encoding.UTF8.GetBytes("<SecurityContextToken/>");
            var transform = new MSISRsaEncryptionCookieTransform();
            ServiceState.Current = new ServiceState { EncryptionCertificate = first };
            byte[] encoded = transform.Encode(cookie);
            Assert.Equal(CPServiceState.PassiveGostMarker, new BinaryReader(new MemoryStream(encoded)).ReadString());
            Assert.Equal(cookie, transform.Decode(encoded));

            // After a change of certificate the cookie decodes only while the old one is an additional certificate.
            ServiceState.Current = new ServiceState { EncryptionCertificate = second };
            Assert.Equal("No decryption key matches the encoded value.", Assert.Throws<InvalidOperationException>(() => transform.Decode(encoded)).Message);
            ServiceState.Current.AdditionalEncryptionCertificates.Add(first);
            Assert.Equal(cookie, transform.Decode(encoded));
        }

        [Fact]
        public void RsaCookieGoesToTheHostsTransform()
        {
            Started.Ensure();
            var rsa = new RSACryptoServiceProvider(1024);
            X509Certificate2 certificate = TestCertificates.Make(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(DotNetUtilities.GetRsaPublicKey(rsa)),
                "CN=RSA cookies", DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1));
            certificate = certificate.CopyWithPrivateKey(rsa);
            ServiceState.Current = new ServiceState { EncryptionCertificate = certificate };
            var transform = new MSISRsaEncryptionCookieTransform();
            byte[] cookie = { 1, 2, 3 };
            byte[] encoded = transform.Encode(cookie);
            Assert.NotEqual(CPServiceState.PassiveGostMarker, new BinaryReader(new MemoryStream(encoded)).ReadString());
            Assert.Equal(cookie, transform.Decode(encoded));
        }
    }
}
