// Stand-in for WIF 3.5's Microsoft.IdentityModel (not the real host): the claims types that the abstract
// members of SecurityTokenService name.
namespace Microsoft.IdentityModel.Claims
{
    public interface IClaimsPrincipal
    {
    }

    public interface IClaimsIdentity
    {
    }
}
