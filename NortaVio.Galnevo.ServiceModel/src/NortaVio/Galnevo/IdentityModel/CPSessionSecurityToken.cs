/*
 * A session token built from a claims principal that can also hold a secure-conversation context
 * token. StoreToken keeps the result of token.Clone(), GetStoredToken returns it, and the result
 * is null until StoreToken runs.
 */
using System.ServiceModel.Security.Tokens;

namespace NortaVio.Galnevo.IdentityModel
{
    using System.Security.Claims;
    using NortaVio.Galnevo.ServiceModel;
    using global::System.IdentityModel.Tokens;

    class CPSessionSecurityToken : SessionSecurityToken
    {
        private System.ServiceModel.Security.Tokens.SecurityContextSecurityToken storedToken;

        public CPSessionSecurityToken(ClaimsPrincipal claimsPrincipal) : base(claimsPrincipal)
        {
        }

        public void StoreToken(CPSecurityContextSecurityToken token)
        {
            this.storedToken = token.Clone();
        }

        public SecurityContextSecurityToken GetStoredToken()
        {
            return storedToken;
        }
    }
}
