// Stand-in for the forms server's signature validation lists (not the real host): only the two
// lists NortaVio.Galnevo.InfoPath.Server replaces, holding the checks that pin the signature and digest methods to RSA-SHA1
// and SHA-1.
namespace Microsoft.Office.InfoPath.Server.DocumentLifetime
{
    internal static class SignatureStrings
    {
        internal static string[] AllSignValidateXPaths = new string[]
        {
            "self::sig:Signature/sig:SignedInfo/sig:SignatureMethod[@Algorithm='http://www.w3.org/2000/09/xmldsig#rsa-sha1'][count(*|text()) = 0][count(@*) = 1]",
            "self::sig:Signature/sig:SignedInfo/sig:Reference[1][@URI='']/sig:DigestMethod[@Algorithm='http://www.w3.org/2000/09/xmldsig#sha1'][count(*|text()) = 0][count(@*) = 1]",
        };

        internal static string[] AllSignValidateXPathsWithIdParam = new string[]
        {
            "self::sig:Signature[@Id='MySignature_{0}'][count(*|text()) >= 4]",
        };
    }
}
