// Stand-in for the federation server's Microsoft.IdentityServer.Service assembly (not the real host): the
// protocol generator's issued-token endpoint step, which NortaVio.Galnevo.MicrosoftIdentityServer.Service patches: a WS-Trust endpoint with the
// framework's default algorithm suite. The server's callers of that step are internal: AddIssuedTokenEndpoint
// stands for them.
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using Microsoft.IdentityModel.Protocols.WSTrust.Bindings;
using Microsoft.IdentityServer.Service.Configuration;

namespace Microsoft.IdentityServer.Service.SecurityTokenService
{
    public class ProtocolGenerator
    {
        public void AddIssuedTokenEndpoint(ServiceHost host, ServiceState serviceState, TokenIssuanceEndpoint endpoint)
        {
            CreateIssuedTokenWSTrustBinding(host, serviceState, endpoint, TrustVersion.WSTrust13, SecurityMode.Message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateIssuedTokenWSTrustBinding(ServiceHost host, ServiceState serviceState, TokenIssuanceEndpoint endpoint,
            TrustVersion trustVersion, SecurityMode securityMode)
        {
            host.Description.Endpoints.Add(new ServiceEndpoint(new ContractDescription("IWSTrust13SyncContract"),
                new IssuedTokenWSTrustBinding(), new EndpointAddress(endpoint.Address)));
        }
    }
}
