// Stand-in for WIF 3.5's Microsoft.IdentityModel (not the real host): the client channel's proof-key steps
// that NortaVio.Galnevo.MicrosoftIdentityModel patches (PSHA1 only); GetProofToken stands for the channel's Issue, which calls them.
using System;
using System.IdentityModel.Tokens;
using System.Runtime.CompilerServices;
using System.ServiceModel.Security.Tokens;

namespace Microsoft.IdentityModel.Protocols.WSTrust
{
    public class WSTrustChannel
    {
        /// <summary>The proof token of an issued token, computed from the request's and the response's entropy.</summary>
        public static SecurityToken GetProofToken(RequestSecurityToken request, RequestSecurityTokenResponse response)
        {
            if (!IsPsha1(response.RequestedProofToken.ComputedKeyAlgorithm))
                throw new NotSupportedException("The computed key algorithm " + response.RequestedProofToken.ComputedKeyAlgorithm + " is not supported.");
            return ComputeProofKey(request, response);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsPsha1(string algorithm)
        {
            return algorithm == Psha1.ComputedKeyAlgorithm;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SecurityToken ComputeProofKey(RequestSecurityToken request, RequestSecurityTokenResponse response)
        {
            return new BinarySecretSecurityToken(Psha1.ComputeCombinedKey(request.Entropy.GetKeyBytes(), response.Entropy.GetKeyBytes(), (int)response.KeySizeInBits));
        }
    }
}
