// Stand-in for the forms server's signature hash helper (not the real host): ComputeHash, which
// NortaVio.Galnevo.InfoPath.Server patches, gives the SHA-1 hash of the canonical SignedInfo (with the form's namespaces) that
// the browser signs; and the static helpers NortaVio.Galnevo.InfoPath.Server calls by reflection.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Microsoft.Office.InfoPath.Server.DocumentLifetime
{
    public class SignatureHashHelper
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal byte[] ComputeHash(XmlDocument xmlDocument, SignedXml signedXml)
        {
            string baseUri = xmlDocument.BaseURI;
            XmlResolver resolver = new XmlSecureResolver(new XmlUrlResolver(), baseUri);
            XmlDocument document = PreProcessElementInput(signedXml.SignedInfo.GetXml(), resolver, baseUri);
            AddNamespaces(document.DocumentElement, GetPropagatedAttributes(xmlDocument.DocumentElement));
            Transform canonicalization = signedXml.SignedInfo.CanonicalizationMethodObject;
            canonicalization.Resolver = resolver;
            canonicalization.LoadInput(document);
            using (SHA1 sha1 = SHA1.Create())
                return canonicalization.GetDigestedOutput(sha1);
        }

        /// <summary>A copy of the element as a document of its own, whitespace kept.</summary>
        internal static XmlDocument PreProcessElementInput(XmlElement elem, XmlResolver xmlResolver, string baseUri)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true, XmlResolver = xmlResolver };
            XmlReaderSettings settings = new XmlReaderSettings { XmlResolver = xmlResolver };
            using (XmlReader reader = XmlReader.Create(new StringReader(elem.OuterXml), settings, baseUri))
                document.Load(reader);
            return document;
        }

        /// <summary>The namespace declarations in scope at the element, the nearest of each name.</summary>
        internal static List<XmlAttribute> GetPropagatedAttributes(XmlElement elem)
        {
            List<XmlAttribute> namespaces = new List<XmlAttribute>();
            for (XmlElement element = elem; element != null; element = element.ParentNode as XmlElement)
                foreach (XmlAttribute attribute in element.Attributes)
                    if ((attribute.Prefix == "xmlns" || attribute.Name == "xmlns") && !namespaces.Exists(a => a.Name == attribute.Name))
                        namespaces.Add(attribute);
            return namespaces;
        }

        /// <summary>Declares the namespaces on the element, except those it declares itself.</summary>
        internal static void AddNamespaces(XmlElement elem, List<XmlAttribute> namespaces)
        {
            foreach (XmlAttribute attribute in namespaces)
                if (!elem.HasAttribute(attribute.Name) && !(attribute.Name == "xmlns" && elem.Prefix.Length == 0))
                    elem.SetAttribute(attribute.Name, attribute.Value);
        }
    }
}
