using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Microsoft.Office.InfoPath.Server.DocumentLifetime;
using Microsoft.Office.InfoPath.Server.SolutionLifetime;
using Microsoft.Win32;
using NortaVio.Galnevo.InfoPath.Server.DocumentLifetime;
using Xunit;
using Signature = Microsoft.Office.InfoPath.Server.DocumentLifetime.Signature;

namespace NortaVio.Galnevo.Tests
{
    /// <summary>
    /// NortaVio.Galnevo.InfoPath.Server on the forms server stand-in (version 12): Signature.PreSign and SignatureHashHelper.ComputeHash
    /// patched, SignatureStrings replaced; the settings in the registry folder Started sets up.
    /// </summary>
    public class InfoPathTests
    {
        private const string ConfigKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\NortaVio\Galnevo\1.0\InfoPath.Server";
        private const string Dsig = SignedXml.XmlDsigNamespaceUrl;

        // The server's signing key container, made in the machine store beforehand as the server's administrator does.
        private static readonly string container_ = MachineContainer();

        [Theory]
        [InlineData(1, "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411", "http://www.w3.org/2001/04/xmldsig-more#gostr3411")]
        [InlineData(2, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411", "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411")]
        public void PreSignGivesGostTemplateAndHashThatSignedXmlVerifies(int algType, string signatureMethod, string digestMethod)
        {
            Configure(algType);
            var certificate = TestCertificates.GostInContainer();
            var form = Form(0);

            byte[] hash = PreSign(form, 1);

            XmlElement signature = LastSignature(form);
            Assert.Equal("MySignature_Approval_001", signature.GetAttribute("Id"));
            Assert.Equal(signatureMethod, Algorithm(signature, "SignatureMethod"));
            Assert.Equal(digestMethod, Algorithm(signature, "DigestMethod"));
            Assert.Equal("", signature["SignatureValue", Dsig].InnerText);
            // The browser's part: it signs the hash and adds its certificate.
            var description = (SignatureDescription)CryptoConfig.CreateFromName(signatureMethod);
            signature["SignatureValue", Dsig].InnerText = Convert.ToBase64String(description.CreateFormatter(certificate.PrivateKey).CreateSignature(hash));
            signature["KeyInfo", Dsig]["X509Data", Dsig].AppendChild(form.MainXml.CreateElement("X509Certificate", Dsig)).InnerText = Convert.ToBase64String(certificate.RawData);
            var signedXml = new SignedXml(form.MainXml);
            signedXml.LoadXml(signature);
            Assert.True(signedXml.CheckSignature(certificate.PublicKey.Key));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(3)]
        [InlineData("1")]
        public void PreSignRunsTheServersRsaSigningUnlessTheSettingIsAGostOne(object algType)
        {
            Configure(algType);
            var form = Form(0);

            byte[] hash = PreSign(form, 1);

            Assert.Equal(20, hash.Length);
            Assert.Equal(SignedXml.XmlDsigRSASHA1Url, Algorithm(LastSignature(form), "SignatureMethod"));
            Assert.Equal(SignedXml.XmlDsigSHA1Url, Algorithm(LastSignature(form), "DigestMethod"));
        }

        [Fact]
        public void PreSignLeavesAFullSignatureContainerToTheServersError()
        {
            Configure(1);
            var form = Form(1);

            Assert.Throws<InvalidOperationException>(() => PreSign(form, 1));
            Assert.Single(form.MainXml.GetElementsByTagName("Signature", Dsig).Cast<XmlNode>());
        }

        [Fact]
        public void SignatureStringsAreReplacedBelowVersion14Only()
        {
            Started.Ensure();
            Assert.Same(CPSignatureStrings.AllSignValidateXPathsDest, SignatureStrings.AllSignValidateXPaths);
            Assert.Same(CPSignatureStrings.AllSignValidateXPathsWithIdParamDest, SignatureStrings.AllSignValidateXPathsWithIdParam);

            var server = new[] { "self::sig:Signature" };
            SignatureStrings.AllSignValidateXPaths = server;
            CPSignatureStrings.InitDetours(new AssemblyName("Microsoft.Office.InfoPath.Server, Version=14.0.0.0"));
            Assert.Same(server, SignatureStrings.AllSignValidateXPaths);
            CPSignatureStrings.InitDetours(new AssemblyName("Microsoft.Office.InfoPath.Server, Version=12.0.0.0"));
            Assert.Same(CPSignatureStrings.AllSignValidateXPathsDest, SignatureStrings.AllSignValidateXPaths);
        }

        private static void Configure(object algType)
        {
            Started.Ensure();
            Registry.SetValue(ConfigKey, "AlgType", algType);
            Registry.SetValue(ConfigKey, "Container", container_);
        }

        private static string MachineContainer()
        {
            Started.Ensure();
            string name = "forms-" + Guid.NewGuid().ToString("N");
            SafeProvHandleCP prov = SafeProvHandleCP.InvalidHandle;
            Assert.True(UnsafeNativeMethods.CryptAcquireContext(ref prov, name, null, UnsafeNativeMethods.PROV_GOST, 0x8 | 0x20)); // CRYPT_NEWKEYSET | CRYPT_MACHINE_KEYSET
            prov.Dispose();
            return @"\\.\registry\" + name;
        }

        /// <summary>A form whose signed part "Approval" keeps its signatures in my:signatures.</summary>
        private static Document Form(int signatures)
        {
            var xml = new XmlDocument();
            xml.LoadXml("<my:form xmlns:my='urn:test:form'><my:amount>100</my:amount><my:signatures>" +
                string.Concat(Enumerable.Repeat("<Signature xmlns='" + Dsig + "' />", signatures)) + "</my:signatures></my:form>");
            return new Document(xml);
        }

        private static byte[] PreSign(Document form, int maxSignatures)
        {
            return new Signature(form, new SignedDataDefinition("Approval", "signatures", "urn:test:form", maxSignatures)).PreSign();
        }

        private static XmlElement LastSignature(Document form)
        {
            return form.MainXml.GetElementsByTagName("Signature", Dsig).Cast<XmlElement>().Last();
        }

        private static string Algorithm(XmlElement signature, string method)
        {
            return ((XmlElement)signature.GetElementsByTagName(method, Dsig)[0]).GetAttribute("Algorithm");
        }
    }
}
