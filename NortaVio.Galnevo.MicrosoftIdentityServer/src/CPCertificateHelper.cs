/*
 * Redirects the server's certificate-validation routine to ValidateCertificate in this class. For
 * a certificate that passes any of the three GOST checks in CryptoHelper, it checks only the
 * validity dates. Every other certificate goes to ValidateCertificateOld. InitDetours must run
 * first: it resolves the server's CertificateHelper type through OriginalType and has DetourHelper
 * redirect ValidateCertificate. Date failures surface as CpCertificateExpiredException or
 * CpCertificateNotYetValidException.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;
using NortaVio.Galnevo.NetDetours;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Microsoft.IdentityServer;
using NortaVio.Galnevo.MicrosoftIdentityServer;

namespace NortaVio.Galnevo.MicrosoftIdentityServer
{
    internal class CPCertificateHelper
    {
        /// <summary>
        /// Lock object created lazily. Racing threads all return the field rather than their own
        /// local, and CompareExchange stores only the first non-null object, so every caller gets
        /// the same instance.
        /// </summary>
        private static object _internalSyncObject;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object obj = new Object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        private static Type _originalType;

        /// <summary>
        /// Resolved once and cached. The first read takes the lock and later reads skip it. GetType
        /// is called with throwOnError true, so a server assembly without the type raises
        /// TypeLoadException instead of returning null.
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                {
                    return _originalType;
                }

                Monitor.Enter(InternalSyncObject);
                try
                {
                    Assembly assembly = MasterMicrosoftIdentityServer.DetouredAssembly;
                    _originalType = assembly.GetType("Microsoft.IdentityServer.PolicyModel.CertificateValidation.CertificateHelper", true);
                    // The barrier publishes the stored type to threads that read the field without
                    // taking the lock.
                    Thread.MemoryBarrier();
                }
                finally
                {
                    Monitor.Exit(InternalSyncObject);
                }

                return _originalType;
            }
        }

        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // Only ValidateCertificate is redirected. The trace calls bracket the setup, so a
            // failure leaves a start entry with no success entry.
            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(CPCertificateHelper));
            detourHelper.MakeOneDetourMethod("ValidateCertificate");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // isDetourNeeded is set when DetouredAssembly is first resolved, which happens inside
            // OriginalType. If the flag is read here before that, it still holds its initial true.
            if (MasterMicrosoftIdentityServer.isDetourNeeded)
            {
                DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(CPCertificateHelper));
                return detourHelper.GetProcAddress("ValidateCertificate");
            }
            // Returned when the server version is not one that is redirected.
            return new IntPtr(-2);
        }

        [System.Security.SecurityCritical]
        public static void ValidateCertificate(X509Certificate2 certificate, bool permit2048BitKey, bool permitExpired)
        {
            DetourTraceHelper.Call();
            // A GOST certificate is judged by its dates alone. Key size is never examined for it,
            // so permit2048BitKey only matters on the other branch.
            if (CryptoHelper.IsGostCertificate(certificate) ||
                CryptoHelper.IsGost2012_256Certificate(certificate) ||
                CryptoHelper.IsGost2012_512Certificate(certificate))
            {
                DetourTraceHelper.CallSuccess();
                if (certificate == null)
                {
                    throw new ArgumentNullException("certificate");
                }

                if (!permitExpired)
                {
                    // NotAfter is converted to UTC before it is compared with UtcNow. For example,
                    // a NotAfter one second before UtcNow makes Compare return less than zero and
                    // throws the expired exception, unless permitExpired is true.
                    DateTime notAfter = certificate.NotAfter;
                    if (DateTime.Compare(notAfter.ToUniversalTime(), DateTime.UtcNow) < 0)
                    {
                        throw new CpCertificateExpiredException(certificate);
                    }
                }

                // The start date is checked whatever permitExpired says, so a certificate whose
                // NotBefore is still ahead of UtcNow is rejected even when expiry is allowed.
                if (DateTime.Compare(certificate.NotBefore.ToUniversalTime(), DateTime.UtcNow) > 0)
                {
                    throw new CpCertificateNotYetValidException(certificate);
                }
            }
            else
            {
                DetourTraceHelper.CallIgnore();
                // Non-GOST certificates go to the server's own check with the arguments unchanged.
                ValidateCertificateOld(certificate, permit2048BitKey, permitExpired);
            }
            DetourTraceHelper.CallSuccess();
        }

        /// <summary>
        /// NoInlining keeps calls to this method from being folded into ValidateCertificate, so it
        /// stays a separate method for the detour machinery to act on.
        /// </summary>
        [System.Security.SecurityCritical]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ValidateCertificateOld(X509Certificate2 certificate, bool permit2048BitKey, bool permitExpired)
        {
            // Returns without doing anything when DetourHelper.NormalOldCalled reports true.
            // Otherwise the call is logged as critical and OldCalledException is thrown.
            if (DetourHelper.NormalOldCalled())
            {
                return;
            }

            OldCalledException oldCallEx = new OldCalledException("CPCertificateHelper.ValidateCertificate");

            DetourTraceHelper.CriticalOldCalled(oldCallEx);

            throw oldCallEx;
        }
    }
}
