using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Microsoft.Rtc.Management.Deployment.Core;
using NortaVio.Galnevo.NetDetours;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using NortaVio.Galnevo;
using System.Security;

namespace NortaVio.Galnevo.Rtc
{
    /// <summary>
    /// Class CPCertificate.
    /// </summary>
    internal class CPCertificate
    {
         #region Constants

        /// <summary>
        /// Key algorithm OID compared by exact string match against GetKeyAlgorithm; only
        /// certificates reporting this value bypass the server's original handling.
        /// </summary>
        internal const string OID_CP_GOST_R3410EL = "1.2.643.2.2.19";

        #endregion

        #region detours

        private static Object _internalSyncObject;
        private static System.Type _originalType;

        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    Object o = new Object();
                    // Several threads may race here; CompareExchange lets only the first created
                    // object win, so every caller locks on the same instance.
                    Interlocked.CompareExchange<Object>(ref _internalSyncObject, o, null);
                }
                return _internalSyncObject;
            }
        }

        internal static System.Type OriginalType
        {
            [SecurityCritical]
            get
            {
                if (_originalType == null)
                {
                    bool lockTaken = false;
                    object obj = null;
                    try
                    {
                        // Passing lockTaken by ref ensures Exit runs only if Enter actually
                        // acquired the lock, even when an exception interrupts it.
                        Monitor.Enter(obj = InternalSyncObject, ref lockTaken);
                        _originalType = typeof(Certificate);
                        // Barrier publishes the assigned type before the lock is released, so
                        // threads reading the field without locking see a complete value.
                        Thread.MemoryBarrier();
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(obj);
                        }
                    }
               }
               return _originalType;
           }
        }

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // Maps methods of the server's Certificate type onto same-named methods of this class;
            // each name passed must exist on both.
            DetourHelper helper = new DetourHelper(OriginalType, typeof(CPCertificate));
            helper.MakeOneDetourMethod("GrantPermission");
            helper.MakeOneDetourMethod("RevokePermission");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            DetourHelper helper = new DetourHelper(OriginalType, typeof(CPCertificate));
            // Only the GrantPermission address is returned, not RevokePermission.
            return helper.GetProcAddress("GrantPermission");
        }


        /// <summary>
        /// Detoured method
        /// </summary>
        /// <param name="certificate">certificate</param>
        [SecuritySafeCritical]
		private void GrantPermission(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
		{
            DetourTraceHelper.Call();

            String algid = certificate.GetKeyAlgorithm();
            // A null OID or any non-matching algorithm is forwarded unchanged to the original
            // implementation.
            if (algid == null || !algid.Equals(OID_CP_GOST_R3410EL))
            {
                DetourTraceHelper.CallIgnore();
                // Вызываем базовый метод.
                GrantPermissionOld(certificate);
                // Сообщение в лог о вызове метода.
                DetourTraceHelper.CallSuccess();
                // Return here keeps the original call from falling through to the skip path below.
                return;
            }

            // Сообщение в лог о вызове метода.
            DetourTraceHelper.CallSuccess();
        }


        /// <summary>
        /// Detoured method
        /// </summary>
        /// <param name="certificate">certificate</param>
        [SecuritySafeCritical]
        private void RevokePermission(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            DetourTraceHelper.Call();

            String algid = certificate.GetKeyAlgorithm();
            // Same test as GrantPermission; the two must stay in step so granting and revoking
            // treat the same certificates alike.
            if (algid == null || !algid.Equals(OID_CP_GOST_R3410EL))
            {
                DetourTraceHelper.CallIgnore();
                // Вызываем базовый метод.
                RevokePermissionOld(certificate);
                // Сообщение в лог о вызове метода.
                DetourTraceHelper.CallSuccess();
                return;
            }

            // Сообщение в лог о вызове метода.
            DetourTraceHelper.CallGost();
        }
        

        /// <summary>
        /// Original method
        /// </summary>
        /// <param name="certificate">certificate</param>
        private void RevokePermissionOld(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            // Reaching this body normally means no original was bound; unless the helper reports a
            // normal call, the call is logged and fails loudly rather than silently doing nothing.
            if (DetourHelper.NormalOldCalled())
                return;

            OldCalledException ex = new OldCalledException("RevokePermissionOld");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }


        /// <summary>
        /// Original method
        /// </summary>
        /// <param name="certificate">certificate</param>
        private void GrantPermissionOld(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            if (DetourHelper.NormalOldCalled())
                return;

            OldCalledException ex = new OldCalledException("GrantPermissionOld");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }


        #endregion

    }
}
