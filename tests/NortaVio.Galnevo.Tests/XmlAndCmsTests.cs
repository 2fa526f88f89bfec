using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using NortaVio.Galnevo.Xml;
using Xunit;

namespace NortaVio.Galnevo.Tests
{
    public class XmlAndCmsTests
    {
        [Fact]
        public void SignedXmlSignsAndVerifiesWithGost2012Uris()
        {
            Started.Ensure();
            var key = new Gost3410_2012_256CryptoServiceProvider();
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml("<order><sum>100</sum></order>");
            var signer = new SignedXml(document) { SigningKey = key };
            signer.SignedInfo.SignatureMethod = CPSignedXml2012_256.XmlDsigGost3410Url;
            var reference = new Reference("") { DigestMethod = CPSignedXml2012_256.XmlDsigGost3411Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signer.AddReference(reference);
            signer.ComputeSignature();
            document.DocumentElement.AppendChild(signer.GetXml());

            Assert.True(Verify(document, key));
            document.DocumentElement["sum"].InnerText = "1000";
            Assert.False(Verify(document, key));
        }

        private static bool Verify(XmlDocument document, AsymmetricAlgorithm key)
        {
            var verifier = new SignedXml(document);
            verifier.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            return verifier.CheckSignature(key);
        }

        [Fact]
        public void EncryptedXmlKeyTravelsToTheCertificatesPrivateKey()
        {
            Started.Ensure();
            var certificate = TestCertificates.GostInContainer("GOST3410_2012_512");
            using (Gost28147 session = Gost28147.Create())
            {
                byte[] encrypted = CPEncryptedXml.EncryptKey(session, (Gost3410_2012_512)certificate.PublicKey.Key);
                var received = CPEncryptedXml.DecryptKeyClass(encrypted, (Gost3410_2012_512)certificate.PrivateKey,
                    XmlEncryptionConstants.AlgorithmUrisGost.GostR28147);
                byte[] data = new byte[16];
                session.Mode = received.Mode = CipherMode.ECB;
                session.Padding = received.Padding = PaddingMode.None;
                Assert.Equal(data, received.CreateDecryptor().TransformFinalBlock(session.CreateEncryptor().TransformFinalBlock(data, 0, 16), 0, 16));
            }
        }
    }
}
