// Stand-in for the CardSpace service's card reader (not the real host): a signed card file is an
// enveloping XML signature whose Object holds the card. As the host: RSA-SHA1 signatures only.
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Microsoft.InfoCards
{
    public class InfoCardXmlSerializer
    {
        private readonly bool m_checkSignature;
        private X509Certificate2 m_issuer;
        private X509Certificate2Collection m_additionalIssuerCerts;
        private bool m_isIssuerChainTrusted;

        public InfoCardXmlSerializer(bool checkSignature)
        {
            m_checkSignature = checkSignature;
        }

        public X509Certificate2 Issuer { get { return m_issuer; } }

        /// <summary>Public entry for a test: the card of a signed card file.</summary>
        public XmlElement ReadCard(XmlReader reader)
        {
            return RetrieveIssuerAndCheckSign(reader);
        }

        /// <summary>
        /// The first certificate of the signature's KeyInfo is the issuer, the others may help
        /// build its chain.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private XmlElement RetrieveIssuerAndCheckSign(XmlReader reader)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.Load(reader);
            XmlNamespaceManager names = XmlNames.CreateNamespaceManager(document.NameTable);
            SignedXml signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)document.SelectSingleNode("/ds:Signature", names));
            if (signedXml.SignatureMethod != SignedXml.XmlDsigRSASHA1Url)
                throw new IdentityValidationException("Unsupported signature algorithm: " + signedXml.SignatureMethod);
            X509Certificate2Collection certificates = new X509Certificate2Collection();
            foreach (KeyInfoClause clause in signedXml.KeyInfo)
                if (clause is KeyInfoX509Data)
                    foreach (X509Certificate certificate in ((KeyInfoX509Data)clause).Certificates)
                        certificates.Add(new X509Certificate2(certificate));
            if (certificates.Count == 0)
                throw new IdentityValidationException("No certificate found in the signature.");
            m_issuer = certificates[0];
            certificates.RemoveAt(0);
            m_additionalIssuerCerts = certificates;
            if (m_checkSignature && !signedXml.CheckSignature(m_issuer.PublicKey.Key))
                throw new IdentityValidationException("The signature is not valid.");
            InfoCardX509Validator.ValidateChainOrPeer(m_issuer, m_additionalIssuerCerts, out m_isIssuerChainTrusted);
            return (XmlElement)document.SelectSingleNode("/ds:Signature/ds:Object/*", names);
        }
    }

    public static class XmlNames
    {
        public static XmlNamespaceManager CreateNamespaceManager(XmlNameTable nameTable)
        {
            XmlNamespaceManager names = new XmlNamespaceManager(nameTable);
            names.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            return names;
        }
    }

    public static class InfoCardX509Validator
    {
        /// <summary>
        /// Whether the certificate's chain builds; one whose chain does not is taken as a peer
        /// (the user decides on it). A chain the platform cannot check (Mono's X509Chain knows
        /// neither GOST keys nor GOST-signed certificates) counts as not built.
        /// </summary>
        public static void ValidateChainOrPeer(X509Certificate2 certificate, X509Certificate2Collection supportingCertificates, out bool chainTrustPassed)
        {
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.ExtraStore.AddRange(supportingCertificates);
            try
            {
                chainTrustPassed = chain.Build(certificate);
            }
            catch (Exception)
            {
                chainTrustPassed = false;
            }
        }
    }
}
