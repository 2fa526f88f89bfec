/*
 * Holds the identifier strings for 256-bit GOST R 34.11-2012 hashing, GOST R 34.10-2012 signing
 * with that hash, and HMAC, for XML signatures.
 */
namespace NortaVio.Galnevo.Xml
{
    public static class CPSignedXml2012_256
    {
        public const string XmlDsigGost3411Url = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256";

        public const string XmlDsigGost3410Url = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256";

        public const string XmlDsigGost3411HMACUrl = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411-2012-256";
    }
}
