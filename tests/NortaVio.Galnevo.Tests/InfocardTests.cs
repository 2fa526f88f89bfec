using System;
using System.Diagnostics;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Principal;
using System.Xml;
using Microsoft.InfoCards;
using NortaVio.Galnevo.ServiceModel;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace NortaVio.Galnevo.Tests
{
    /// <summary>
    /// NortaVio.Galnevo.Infocard: the CardSpace detours on the stand-in host "infocard", through its public calls.
    /// </summary>
    public class InfocardTests
    {
        private const string Cp = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:";
        private static readonly byte[] Data = { 1, 2, 3, 4, 5 };
        private static readonly byte[] Client = Bytes(32, 1);
        private static readonly byte[] Server = Bytes(32, 2);

        private static byte[] Bytes(int length, int seed)
        {
            byte[] bytes = new byte[length];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        /// <summary>Key material of a GOST computed key: client entropy, the GOST marker, server entropy.</summary>
        private static byte[] GostMaterial()
        {
            return Client.Concat(CPDerivedKeySecurityToken.GostDeriveKeyMarker).Concat(Server).ToArray();
        }

        private static Gost28147 GostSessionKey()
        {
            return new PrfGost3411(Client, new byte[0], Server).DeriveKey();
        }

        private static XmlElement Rstr(string computedKey, byte[] serverEntropy)
        {
            var document = new XmlDocument();
            document.LoadXml("<t:RequestSecurityTokenResponse xmlns:t='http://schemas.xmlsoap.org/ws/2005/02/trust' " +
                "xmlns:wsu='http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd'>" +
                "<t:RequestedSecurityToken><token/></t:RequestedSecurityToken>" +
                (serverEntropy == null ? "" : "<t:Entropy><t:BinarySecret>" + Convert.ToBase64String(serverEntropy) + "</t:BinarySecret></t:Entropy>") +
                "<t:RequestedProofToken><t:ComputedKey>" + computedKey + "</t:ComputedKey></t:RequestedProofToken>" +
                "<t:Lifetime><wsu:Created>2020-01-01T00:00:00Z</wsu:Created><wsu:Expires>2040-01-01T00:00:00Z</wsu:Expires></t:Lifetime>" +
                "</t:RequestSecurityTokenResponse>");
            return document.DocumentElement;
        }

        [Fact]
        public void GostComputedKeyGivesAProofSessionOnTheGostPrfOfBothEntropies()
        {
            Started.Ensure();
            // A copy: the detour zeroes the client's entropy once the token is made.
            TokenDescriptor token = new RemoteTokenFactory().GetToken("card", Rstr(Cp + "ck-p-gostr3411", Server), (byte[])Client.Clone());
            HashCryptoSession hash = token.CreateProofSession().GetKeyedHash();
            using (Gost28147 key = GostSessionKey())
                Assert.Equal(new Gost3411HMAC(key).ComputeHash(Data), hash.ComputeHash(Data));
        }

        [Fact]
        public void GostProofSessionGivesDerivedKeysWrappedUnderTheNonceAndNoOtherDerivation()
        {
            Started.Ensure();
            var session = new SymmetricCryptoSession(Process.GetCurrentProcess(), DateTime.MaxValue, WindowsIdentity.GetCurrent(), GostMaterial());
            byte[] label = { 7, 7 }, nonce = Bytes(16, 3);
            byte[] wrapped = session.GenerateDerivedKey(Cp + "dk-p-gostr3411", label, nonce, 32, 32);
            using (Gost28147 key = GostSessionKey())
            using (Gost28147 expected = new PrfGost3411(key, label, nonce).DeriveKey(32))
            using (Gost28147 kek = new PrfGost3411(nonce.Concat(nonce).ToArray(), label, new byte[0]).DeriveKey())
                Assert.Equal(expected.Key, kek.Unwrap(wrapped, GostKeyWrapMethod.CP_PROXY_SIMPLE).Key);
            // The refusal looks its text up in Microsoft.InfoCards.SR, which Mono's System.IdentityModel.Selectors lacks.
            Assert.Throws<TypeLoadException>(() => session.GenerateDerivedKey("http://schemas.xmlsoap.org/ws/2005/02/sc/dk/p_sha1", label, nonce, 32, 0));
        }

        [Fact]
        public void Psha1ComputedKeyAndUnmarkedKeysStayWithTheHost()
        {
            Started.Ensure();
            TokenDescriptor token = new RemoteTokenFactory().GetToken("card", Rstr("http://schemas.xmlsoap.org/ws/2005/02/trust/CK/PSHA1", Server), Client);
            SymmetricCryptoSession session = token.CreateProofSession();
            Assert.Equal(20, session.GetKeyedHash().ComputeHash(Data).Length); // HMAC-SHA1
            Assert.Equal(32, session.GenerateDerivedKey("http://schemas.xmlsoap.org/ws/2005/02/sc/dk/p_sha1", new byte[1], new byte[16], 32, 0).Length);
        }

        [Fact]
        public void GostComputedKeyNeedsServerEntropyAndOtherComputedKeysReachTheHostsCheck()
        {
            Started.Ensure();
            var factory = new RemoteTokenFactory();
            Assert.Throws<CryptographicException>(() => factory.GetToken("card", Rstr(Cp + "ck-p-gostr3411", null), (byte[])Client.Clone()));
            var ex = Assert.Throws<TargetInvocationException>(() => factory.GetToken("card", Rstr("urn:example:other-ck", Server), Client));
            Assert.IsType<TrustExchangeException>(ex.InnerException);
        }

        [Fact]
        public void SelfIssuedProofTokenOfGostMaterialHoldsTheDerivedGostKey()
        {
            Started.Ensure();
            var token = new SelfIssuedAuthProofToken(new InMemorySymmetricSecurityKey(GostMaterial()), DateTime.MaxValue);
            var key = (SymmetricSecurityKey)token.SecurityKeys.Single();
            using (Gost28147 expected = GostSessionKey())
                Assert.Equal(new Gost3411HMAC(expected).ComputeHash(Data), key.GetKeyedHashAlgorithm(Cp + "hmac-gostr3411").ComputeHash(Data));
            byte[] plain = Bytes(32, 4);
            var plainToken = new SelfIssuedAuthProofToken(new InMemorySymmetricSecurityKey(plain), DateTime.MaxValue);
            Assert.Equal(plain, ((SymmetricSecurityKey)plainToken.SecurityKeys.Single()).GetSymmetricKey());
        }

        [Fact]
        public void RemoteKeyOfAGostCertificateSignsWithItsGostKey()
        {
            Started.Ensure();
            X509Certificate2 certificate = TestCertificates.GostInContainer("GOST3410_2012_256");
            var key = new RemoteX509AsymmetricSecurityKey(certificate);
            string uri = Cp + "gostr34102012-gostr34112012-256";
            Assert.True(key.IsSupportedAlgorithm(uri));
            Assert.False(key.IsSupportedAlgorithm(SecurityAlgorithms.RsaSha1Signature));
            byte[] hash = Gost3411_2012_256.Create().ComputeHash(Data);
            byte[] signature = key.GetSignatureFormatter(uri).CreateSignature(hash);
            Assert.True(new Gost2012_256SignatureDeformatter(certificate.PublicKey.Key).VerifySignature(hash, signature));
        }

        [Fact]
        public void RsaRemoteKeyAndFormatterStayWithTheHost()
        {
            Started.Ensure();
            var key = new RemoteX509AsymmetricSecurityKey(TestCertificates.Rsa());
            Assert.True(key.IsSupportedAlgorithm(SecurityAlgorithms.RsaSha1Signature));
            Assert.False(key.IsSupportedAlgorithm(Cp + "gostr34102001-gostr3411"));
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                var formatter = new RemoteAsymmetricSignatureFormatter(rsa);
                formatter.SetHashAlgorithm("SHA1");
                byte[] hash = SHA1.Create().ComputeHash(Data);
                var deformatter = new RSAPKCS1SignatureDeformatter(rsa);
                deformatter.SetHashAlgorithm("SHA1");
                Assert.True(deformatter.VerifySignature(hash, formatter.CreateSignature(hash)));
            }
        }

        /// <summary>A card file: an enveloping signature whose Object holds the card.</summary>
        private static string SignedCard(AsymmetricAlgorithm key, X509Certificate2 certificate, string signatureMethod, string digestMethod)
        {
            var card = new XmlDocument();
            card.LoadXml("<InformationCard xmlns='http://schemas.xmlsoap.org/ws/2005/05/identity'>card</InformationCard>");
            var signer = new SignedXml { SigningKey = key };
            signer.AddObject(new DataObject("_Object_InformationCard", null, null, card.DocumentElement));
            signer.SignedInfo.SignatureMethod = signatureMethod;
            signer.AddReference(new Reference("#_Object_InformationCard") { DigestMethod = digestMethod });
            signer.KeyInfo = new KeyInfo();
            signer.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signer.ComputeSignature();
            return signer.GetXml().OuterXml;
        }

        private static XmlElement Read(InfoCardXmlSerializer serializer, string cardFile)
        {
            return serializer.ReadCard(XmlReader.Create(new StringReader(cardFile)));
        }

        [Fact]
        public void GostSignedCardIsReadWithItsIssuerAndAForgedOneIsRefused()
        {
            Started.Ensure();
            X509Certificate2 certificate = TestCertificates.GostInContainer("GOST3410");
            string cardFile = SignedCard(certificate.PrivateKey, certificate, Cp + "gostr34102001-gostr3411", Cp + "gostr3411");
            var serializer = new InfoCardXmlSerializer(true);
            Assert.Equal("card", Read(serializer, cardFile).InnerText);
            Assert.Equal(certificate, serializer.Issuer);
            // The refusal looks its text up in Microsoft.InfoCards.SR, which Mono's System.IdentityModel.Selectors lacks.
            Assert.Throws<TypeLoadException>(() => Read(new InfoCardXmlSerializer(true), cardFile.Replace(">card<", ">forged<")));
        }

        [Fact]
        public void RsaSignedCardStaysWithTheHost()
        {
            Started.Ensure();
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                X509Certificate2 certificate = TestCertificates.Make(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(DotNetUtilities.GetRsaPublicKey(rsa)),
                    "CN=RSA card issuer", DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1));
                string cardFile = SignedCard(rsa, certificate, SignedXml.XmlDsigRSASHA1Url, SignedXml.XmlDsigSHA1Url);
                var serializer = new InfoCardXmlSerializer(true);
                Assert.Equal("card", Read(serializer, cardFile).InnerText);
                Assert.Equal(certificate, serializer.Issuer);
                Assert.Throws<IdentityValidationException>(() => Read(new InfoCardXmlSerializer(true), cardFile.Replace(">card<", ">forged<")));
            }
        }
    }
}
