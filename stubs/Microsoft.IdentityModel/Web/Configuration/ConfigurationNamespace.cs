// Stand-in for WIF 3.5's Microsoft.IdentityModel (not the real host): NortaVio.Galnevo.MicrosoftIdentityServer.Service names this namespace in a using and
// uses none of its types, so it holds one empty class.
namespace Microsoft.IdentityModel.Web.Configuration
{
    public static class ConfigurationNamespace
    {
    }
}
