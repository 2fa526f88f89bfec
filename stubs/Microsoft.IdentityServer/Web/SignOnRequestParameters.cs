// Stand-in for the federation server's Microsoft.IdentityServer assembly (not the real host):
// 016's Master finds the host assembly through this type.
namespace Microsoft.IdentityServer.Web
{
    public class SignOnRequestParameters
    {
    }
}
