using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using NortaVio.Galnevo.ServiceModel.Properties;

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// Декоратор для System.ServiceModel.Security.TlsSspiNegotiation: the certificates of the TLS
    /// session, and the GOST 28147 key that WS-Trust TLSNEGO carries wrapped under the session
    /// (TLS_Wrap: the key encrypted by the negotiated security context).
    /// </summary>
    internal class CPTlsSspiNegotiation
    {
        private static object _internalSyncObject;
        private static Type _originalType;

        private readonly object _this;

        public CPTlsSspiNegotiation(object tlsSspiNegotiation)
        {
            _this = tlsSspiNegotiation;
        }

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                    Interlocked.CompareExchange(ref _internalSyncObject, new object(), null);
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;
                lock (InternalSyncObject)
                {
                    _originalType = MasterServiceModel.DetouredAssembly.GetType(
                        "System.ServiceModel.Security.TlsSspiNegotiation", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        private object Invoke(string name, params object[] args)
        {
            MethodInfo method = OriginalType.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null)
                throw new CryptographicException(string.Format(Resources.Culture,
                    Resources.Cryptography_IncompatibleFramework, "TlsSspiNegotiation", name));
            return method.Invoke(_this, args);
        }

        /// <summary>
        /// The client's certificate (null when the client sent none).
        /// </summary>
        public X509Certificate2 ClientCertificate
        {
            get { return (X509Certificate2)Invoke("get_ClientCertificate"); }
        }

        /// <summary>
        /// The server's own certificate (on the server side).
        /// </summary>
        public X509Certificate2 ServerCertificate
        {
            get { return (X509Certificate2)Invoke("get_ServerCertificate"); }
        }

        /// <summary>
        /// The peer's certificate.
        /// </summary>
        public X509Certificate2 RemoteCertificate
        {
            get { return (X509Certificate2)Invoke("get_RemoteCertificate"); }
        }

        /// <summary>
        /// Server side: a new GOST 28147 key; wrapped receives it encrypted under the TLS session.
        /// </summary>
        public Gost28147 IssueWSTrustKey(out byte[] wrapped)
        {
            Gost28147 key = new Gost28147CryptoServiceProvider();
            wrapped = (byte[])Invoke("Encrypt", key.Key);
            return key;
        }

        /// <summary>
        /// Client side: the GOST 28147 key that the server wrapped under the TLS session.
        /// </summary>
        public Gost28147 DecryptWSTrustKey(byte[] wrapped)
        {
            Gost28147 key = new Gost28147CryptoServiceProvider();
            key.Key = (byte[])Invoke("Decrypt", wrapped);
            return key;
        }
    }
}
