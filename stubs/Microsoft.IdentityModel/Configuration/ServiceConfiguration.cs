// Stand-in for WIF 3.5's Microsoft.IdentityModel (not the real host): the service's configuration and the
// service certificate it takes from its configuration element, with the host's RSA-only check (which NortaVio.Galnevo.MicrosoftIdentityModel
// patches).
using System;
using System.Configuration;
using System.IdentityModel.Tokens;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.IdentityModel.Configuration
{
    public class ServiceCertificateElement : ConfigurationElement
    {
        private readonly X509Certificate2 certificate_;

        public ServiceCertificateElement(X509Certificate2 certificate)
        {
            certificate_ = certificate;
        }

        internal X509Certificate2 GetCertificate()
        {
            return certificate_;
        }
    }

    public class ServiceElement : ConfigurationElement
    {
        public ServiceElement(X509Certificate2 serviceCertificate)
        {
            ServiceCertificate = new ServiceCertificateElement(serviceCertificate);
        }

        public ServiceCertificateElement ServiceCertificate { get; private set; }
    }

    public class ServiceConfiguration
    {
        public ServiceConfiguration()
        {
        }

        public ServiceConfiguration(ServiceElement element)
        {
            ServiceCertificate = GetServiceCertificate(element);
        }

        public X509Certificate2 ServiceCertificate { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static X509Certificate2 GetServiceCertificate(ServiceElement element)
        {
            X509Certificate2 certificate = element.ServiceCertificate.GetCertificate();
            if (certificate != null && !(certificate.PublicKey.Key is RSA))
                throw DiagnosticUtil.ExceptionUtil.ThrowHelperConfigurationError(element, "serviceCertificate",
                    new ArgumentException("The service certificate's key is not an RSA key."));
            return certificate;
        }
    }

    public class SecurityTokenServiceConfiguration : ServiceConfiguration
    {
        public SigningCredentials SigningCredentials { get; set; }
    }
}
