// Stand-in for the federation server's Microsoft.IdentityServer.Service assembly (not the real host): the
// service's current state with the certificates NortaVio.Galnevo.MicrosoftIdentityServer.Service reads through CPServiceState, and a token-issuance
// endpoint.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.IdentityServer.Service.Configuration
{
    public class ServiceState
    {
        public static ServiceState Current { get; set; }

        /// <summary>The certificate the service signs with and shows to its clients.</summary>
        public X509Certificate2 ServiceCertificate { get; set; }

        /// <summary>The certificate that encrypts (and, with its private key, decrypts) the sign-in cookies.</summary>
        public X509Certificate2 EncryptionCertificate { get; set; }

        /// <summary>Older encryption certificates whose cookies are still decrypted.</summary>
        public List<X509Certificate2> AdditionalEncryptionCertificates { get; } = new List<X509Certificate2>();
    }

    public class TokenIssuanceEndpoint
    {
        public TokenIssuanceEndpoint(Uri address)
        {
            Address = address;
        }

        public Uri Address { get; private set; }
    }
}
