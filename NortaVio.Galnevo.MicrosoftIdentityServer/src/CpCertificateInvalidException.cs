/*
 * Defines the exceptions raised when a GOST certificate fails its validity-date check: a general
 * invalid-certificate base and an expired subtype. The expired subtype takes its message from the
 * server's resource strings, formatted with the certificate thumbprint. Both types are
 * serializable and keep the usual set of exception constructors.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;

namespace NortaVio.Galnevo.MicrosoftIdentityServer
{
    /// <summary>
    /// Base of the expired and not-yet-valid exceptions, so a caller can catch both with one
    /// handler.
    /// </summary>
    [Serializable]
    internal class CpCertificateInvalidException : Exception
    {
        public CpCertificateInvalidException() { }

        public CpCertificateInvalidException(string message) : base(message) { }

        public CpCertificateInvalidException(string message, Exception innerException) : base(message, innerException) { }

        protected CpCertificateInvalidException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        { }
    }

    [Serializable]
    internal class CpCertificateExpiredException : CpCertificateInvalidException
    {
        public CpCertificateExpiredException() { }

        /// <summary>
        /// The message is resource ADMIN0033 formatted with the thumbprint. A null certificate
        /// throws NullReferenceException here, before the base constructor runs.
        /// </summary>
        public CpCertificateExpiredException(X509Certificate2 certificate) :
            base(CPSR.GetString("ADMIN0033", new object[] { certificate.Thumbprint }))
        { }

        public CpCertificateExpiredException(string message) : base(message) { }

        public CpCertificateExpiredException(string message, Exception innerException) : base(message, innerException) { }

        protected CpCertificateExpiredException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        { }
    }
}
