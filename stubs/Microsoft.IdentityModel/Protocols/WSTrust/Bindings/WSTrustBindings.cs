// Stand-in for WIF 3.5's Microsoft.IdentityModel (not the real host): the two WS-Trust bindings NortaVio.Galnevo.MicrosoftIdentityModel and NortaVio.Galnevo.MicrosoftIdentityServer.Service
// use; the certificate binding's security element (which NortaVio.Galnevo.MicrosoftIdentityModel patches) and the issued-token binding take the
// framework's default algorithm suite.
using System.Runtime.CompilerServices;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;

namespace Microsoft.IdentityModel.Protocols.WSTrust.Bindings
{
    public class CertificateWSTrustBinding : Binding
    {
        public override string Scheme
        {
            get { return "http"; }
        }

        public override BindingElementCollection CreateBindingElements()
        {
            return new BindingElementCollection(new BindingElement[] { CreateSecurityBindingElement(), new TextMessageEncodingBindingElement(), new HttpTransportBindingElement() });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected SecurityBindingElement CreateSecurityBindingElement()
        {
            return SecurityBindingElement.CreateMutualCertificateBindingElement();
        }
    }

    public class IssuedTokenWSTrustBinding : Binding
    {
        public IssuedTokenWSTrustBinding()
        {
            AlgorithmSuite = SecurityAlgorithmSuite.Default;
        }

        public SecurityAlgorithmSuite AlgorithmSuite { get; set; }

        public override string Scheme
        {
            get { return "http"; }
        }

        public override BindingElementCollection CreateBindingElements()
        {
            SecurityBindingElement security = SecurityBindingElement.CreateIssuedTokenBindingElement(new IssuedSecurityTokenParameters());
            security.DefaultAlgorithmSuite = AlgorithmSuite;
            return new BindingElementCollection(new BindingElement[] { security, new TextMessageEncodingBindingElement(), new HttpTransportBindingElement() });
        }
    }
}
