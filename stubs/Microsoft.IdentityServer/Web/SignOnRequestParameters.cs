// Stand-in for the federation server's Microsoft.IdentityServer assembly (not the real host):
// NortaVio.Galnevo.MicrosoftIdentityServer's Master finds the host assembly through this type.
namespace Microsoft.IdentityServer.Web
{
    public class SignOnRequestParameters
    {
    }
}
