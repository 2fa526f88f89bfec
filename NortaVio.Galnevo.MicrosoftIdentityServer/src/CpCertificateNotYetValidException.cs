/*
 * Exception for a GOST certificate whose validity has not started yet. It derives from
 * CpCertificateInvalidException.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace NortaVio.Galnevo.MicrosoftIdentityServer
{
    [Serializable]
    internal class CpCertificateNotYetValidException : CpCertificateInvalidException
    {
        public CpCertificateNotYetValidException() { }

        /// <summary>
        /// The message is resource ADMIN0034 from the server's own strings, formatted with the
        /// certificate thumbprint.
        /// </summary>
        public CpCertificateNotYetValidException(X509Certificate2 certificate) :
            base(CPSR.GetString("ADMIN0034", new object[] { certificate.Thumbprint }))
        { }

        public CpCertificateNotYetValidException(string message) : base(message) { }

        public CpCertificateNotYetValidException(string message, Exception innerException) : base(message, innerException) { }

        protected CpCertificateNotYetValidException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        { }
    }
}
