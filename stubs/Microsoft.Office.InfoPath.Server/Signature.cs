// Stand-in for the forms server's form signature (not the real host): PreSign, which NortaVio.Galnevo.InfoPath.Server patches,
// does the server's plain work: an RSA-SHA1/SHA-1 signature template in a copy of the form, its
// references digested, the SHA-1 hash of SignedInfo returned for the browser to sign, and the copy,
// with an empty SignatureValue, made the form's main document; and the members NortaVio.Galnevo.InfoPath.Server calls by
// reflection.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Microsoft.Office.InfoPath.Server.SolutionLifetime;
using Microsoft.Office.InfoPath.Server.Xml;

namespace Microsoft.Office.InfoPath.Server.DocumentLifetime
{
    public class Signature
    {
        private const string TemplateXml =
            "<Signature Id=\"MySignature_{0}_{1:d3}\" xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignedInfo>" +
            "<CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" />" +
            "<SignatureMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#rsa-sha1\" />" +
            "<Reference URI=\"\"><Transforms>" +
            "<Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\" />" +
            "<Transform Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" /></Transforms>" +
            "<DigestMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#sha1\" /><DigestValue /></Reference>" +
            "</SignedInfo><SignatureValue /></Signature>";

        public Signature(Document document, SignedDataDefinition dataDefinition)
        {
            Document = document;
            DataDefinition = dataDefinition;
        }

        internal Document Document { get; private set; }

        internal SignedDataDefinition DataDefinition { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] PreSign()
        {
            if (!CanAddSignaturesOnContainer())
                throw new InvalidOperationException("The signed part '" + DataDefinition.Name + "' takes no more signatures.");
            XmlDocument mainXml = Document.MainXml;
            XmlDocument xmlDocument = new SafeXmlDocument(SafeXmlSetting.DomainTrust, Document, mainXml.NameTable);
            xmlDocument.PreserveWhitespace = true;
            using (XmlReader reader = new XmlNodeReader(mainXml))
                xmlDocument.Load(reader);
            PopulateDefaultAttributes(mainXml.DocumentElement, xmlDocument.DocumentElement, 0);
            XmlNamespaceManager nsmgr = CreateNamespaceManagerForSignatureTemplate(Document);
            XmlNode signatureContainer = DataDefinition.GetSignatureContainerNode(xmlDocument);
            XmlElement template = ConstructSignatureTemplate(signatureContainer, nsmgr, GetCounterForNewSignature(signatureContainer));
            XmlNode placeholder = signatureContainer.AppendChild(xmlDocument.ImportNode(template, true));

            SignedXml signedXml = new SignedXml(xmlDocument);
            signedXml.LoadXml((XmlElement)placeholder);
            using (RSA key = RSA.Create())
            {
                signedXml.SigningKey = key;
                signedXml.ComputeSignature();
            }
            byte[] hash = new SignatureHashHelper().ComputeHash(xmlDocument, signedXml);

            signatureContainer.ReplaceChild(xmlDocument.ImportNode(signedXml.GetXml(), true), placeholder);
            signatureContainer.SelectSingleNode("(sig:Signature/sig:SignatureValue)[last()]", nsmgr).InnerText = string.Empty;
            SetMainDocumentFromSignature(xmlDocument);
            return hash;
        }

        /// <summary>Copies the attributes the original has from defaults (not written in it) onto the copy.</summary>
        internal static void PopulateDefaultAttributes(XmlElement origElem, XmlElement copyElem, int recursiveDepth)
        {
            foreach (XmlAttribute attribute in origElem.Attributes)
                if (!attribute.Specified && !copyElem.HasAttribute(attribute.LocalName, attribute.NamespaceURI))
                    copyElem.SetAttribute(attribute.LocalName, attribute.NamespaceURI, attribute.Value);
            XmlNode copyChild = copyElem.FirstChild;
            foreach (XmlNode origChild in origElem.ChildNodes)
            {
                if (origChild is XmlElement && copyChild is XmlElement)
                    PopulateDefaultAttributes((XmlElement)origChild, (XmlElement)copyChild, recursiveDepth + 1);
                copyChild = copyChild == null ? null : copyChild.NextSibling;
            }
        }

        internal static XmlNamespaceManager CreateNamespaceManagerForSignatureTemplate(Document document)
        {
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(document.MainXml.NameTable);
            nsmgr.AddNamespace("sig", SignedXml.XmlDsigNamespaceUrl);
            return nsmgr;
        }

        /// <summary>The number of the next signature in the container: the signatures it holds, plus one.</summary>
        internal static int GetCounterForNewSignature(XmlNode signatureContainer)
        {
            int count = 1;
            foreach (XmlNode node in signatureContainer.ChildNodes)
                if (node.LocalName == "Signature" && node.NamespaceURI == SignedXml.XmlDsigNamespaceUrl)
                    count++;
            return count;
        }

        /// <summary>The server's template, the root of a document of its own.</summary>
        internal XmlElement ConstructSignatureTemplate(XmlNode signatureContainer, XmlNamespaceManager nsmgr, int countId)
        {
            XmlDocument template = new XmlDocument();
            template.LoadXml(string.Format(CultureInfo.InvariantCulture, TemplateXml, DataDefinition.Name, countId));
            return template.DocumentElement;
        }

        internal void SetMainDocumentFromSignature(XmlDocument xmlDocument)
        {
            Document.MainXml = xmlDocument;
        }

        internal bool CanAddSignaturesOnContainer()
        {
            return GetCounterForNewSignature(DataDefinition.GetSignatureContainerNode(Document.MainXml)) <= DataDefinition.MaxSignatures;
        }
    }
}
