using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using NortaVio.Galnevo.NetDetours;

///Microsoft.InfoCards.RemoteX509AsymmetricSecurityKey
namespace NortaVio.Galnevo.Infocard
{
    /// <summary>
    /// Replaces IsSupportedAlgorithm and GetSignatureFormatter of the host's remote X509 key, which
    /// knows RSA only, so that the key of a GOST certificate takes the GOST signature URI of its
    /// kind and signs through the host's formatter (see CPRemoteAsymmetricSignatureFormatter).
    /// </summary>
    class CPRemoteX509AsymmetricSecurityKey
    {
        static object _internalSyncObject;
        static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null) return _internalSyncObject;
                object obj = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        static Type _originalType;
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null) return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly asm = MasterInfocard.DetouredAssembly;
                    _originalType = asm.GetType(
                        "Microsoft.InfoCards.RemoteX509AsymmetricSecurityKey", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        static internal void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            var dh = new NetDetours.DetourHelper(OriginalType, typeof(CPRemoteX509AsymmetricSecurityKey));
            dh.MakeOneDetourMethod("IsSupportedAlgorithm");
            dh.MakeOneDetourMethod("GetSignatureFormatter");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        static internal IntPtr GetDetouredProcAddress()
        {
            var dh = new NetDetours.DetourHelper(OriginalType, typeof(CPRemoteX509AsymmetricSecurityKey));
            return dh.GetProcAddress("IsSupportedAlgorithm");
        }

        static FieldInfo M_CertificateFieldInfo
        {
            get
            {
                FieldInfo field = OriginalType.GetField("m_certificate", BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null)
                    throw new CryptographicException(
                          String.Format(Properties.Resources.Culture,
                              Properties.Resources.Cryptography_IncompatibleFramework,
                              "RemoteX509AsymmetricSecurityKey", "m_certificate"));
                return field;
            }
        }

        X509Certificate2 m_certificate
        {
            get { return (X509Certificate2)M_CertificateFieldInfo.GetValue(this); }
        }

        /// <summary>
        /// The signature URI of the certificate's GOST key, or null for any other key.
        /// </summary>
        static string GostSignatureAlgorithm(X509Certificate2 certificate)
        {
            if (CryptoHelper.IsGostCertificate(certificate))
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411";
            if (CryptoHelper.IsGost2012_256Certificate(certificate))
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256";
            if (CryptoHelper.IsGost2012_512Certificate(certificate))
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-512";
            return null;
        }

        public bool IsSupportedAlgorithm(string algorithm)
        {
            DetourTraceHelper.Call();
            string gost = GostSignatureAlgorithm(m_certificate);
            if (gost == null)
            {
                DetourTraceHelper.CallIgnore();
                bool result = IsSupportedAlgorithmOld(algorithm);
                DetourTraceHelper.CallSuccess();
                return result;
            }
            DetourTraceHelper.CallSuccess();
            return algorithm == gost;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsSupportedAlgorithmOld(string algorithm)
        {
            if (NetDetours.DetourHelper.NormalOldCalled())
            {
                return false;
            }
            var ex = new NetDetours.OldCalledException(
                "RemoteX509AsymmetricSecurityKey.IsSupportedAlgorithm");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        /// <summary>
        /// The private key of a GOST certificate stays with the host's formatter, which the
        /// detour lets sign with it.
        /// </summary>
        public AsymmetricSignatureFormatter GetSignatureFormatter(string algorithm)
        {
            DetourTraceHelper.Call();
            X509Certificate2 certificate = m_certificate;
            string gost = GostSignatureAlgorithm(certificate);
            if (gost == null)
            {
                DetourTraceHelper.CallIgnore();
                AsymmetricSignatureFormatter result = GetSignatureFormatterOld(algorithm);
                DetourTraceHelper.CallSuccess();
                return result;
            }
            if (algorithm != gost)
                throw new NotSupportedException(algorithm);
            AsymmetricSignatureFormatter formatter = CPRemoteAsymmetricSignatureFormatter.ctor(certificate.PrivateKey);
            DetourTraceHelper.CallSuccess();
            return formatter;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public AsymmetricSignatureFormatter GetSignatureFormatterOld(string algorithm)
        {
            if (NetDetours.DetourHelper.NormalOldCalled())
            {
                return null;
            }
            var ex = new NetDetours.OldCalledException(
                "RemoteX509AsymmetricSecurityKey.GetSignatureFormatter");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
    }
}
