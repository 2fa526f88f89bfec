using System.Text;

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// Constants of the WS-Trust TLS negotiation (TLSNEGO) authenticator.
    /// </summary>
    internal static class WSTrustTLSNegoConstants
    {
        /// <summary>
        /// Empty input that closes the negotiation digest.
        /// </summary>
        internal static readonly byte[] EmptyBuffer = new byte[0];

        /// <summary>
        /// Label of the authenticator's pseudo-random function (WS-Trust: "AUTH-HASH").
        /// </summary>
        internal static readonly byte[] Label = Encoding.UTF8.GetBytes("AUTH-HASH");
    }
}
