// Stand-in for the federation server's Microsoft.IdentityServer.Service assembly (not the real host): the
// signature strength check that NortaVio.Galnevo.MicrosoftIdentityServer.Service patches, RSA only: RSA-SHA256 meets any expectation, RSA-SHA1 only an
// expected RSA-SHA1.
using System;
using System.Runtime.CompilerServices;

namespace Microsoft.IdentityServer.Service.Tokens
{
    public static class MSISSamlTokenHandlerUtility
    {
        private const string RsaSha1 = "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
        private const string RsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool DoesSignatureAlgorithmStrengthMatch(string expectedSignatureAlgorithm, string messageSignatureAlgorithm)
        {
            if (string.Equals(messageSignatureAlgorithm, RsaSha256, StringComparison.Ordinal))
                return true;
            return string.Equals(messageSignatureAlgorithm, RsaSha1, StringComparison.Ordinal)
                && string.Equals(expectedSignatureAlgorithm, RsaSha1, StringComparison.Ordinal);
        }
    }
}
