// Stand-in for the communications server's deployment assembly (not the real host): only the
// Certificate methods that NortaVio.Galnevo.Rtc patches, doing the host's plain work of granting and revoking the
// server's access to a certificate's private key, here kept as a list of thumbprints.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.Rtc.Management.Deployment.Core
{
    public class Certificate
    {
        private readonly List<string> granted_ = new List<string>();

        /// <summary>Thumbprints of the certificates whose key the server may use.</summary>
        public IList<string> Granted { get { return granted_; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrantPermission(X509Certificate2 certificate)
        {
            granted_.Add(certificate.Thumbprint);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RevokePermission(X509Certificate2 certificate)
        {
            granted_.Remove(certificate.Thumbprint);
        }
    }
}
