// Stand-in for the federation server's Microsoft.IdentityServer assembly (not the real host): NortaVio.Galnevo.MicrosoftIdentityServer
// names this namespace in a using and uses none of its types, so it holds one empty class.
namespace Microsoft.IdentityServer.PolicyModel.Configuration
{
    public static class ConfigurationNamespace
    {
    }
}
