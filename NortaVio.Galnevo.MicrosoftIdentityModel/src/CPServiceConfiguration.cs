/*
 * Replaces the framework ServiceConfiguration's static GetServiceCertificate so that a GOST
 * certificate configured on a ServiceElement is returned directly. Framework types are found by
 * name in MasterMicrosoftIdentityModel.DetouredAssembly: ServiceConfiguration is cached under a
 * lock, while ServiceCertificateElement is looked up again on each access. GetServiceCertificate
 * calls the element's non-public GetCertificate through reflection and passes a non-GOST
 * certificate on to GetServiceCertificateOld.
 */
using NortaVio.Galnevo.NetDetours;
using Microsoft.IdentityModel.Configuration;
using System;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace NortaVio.Galnevo.MicrosoftIdentityModel
{
    /// <summary>
    /// Describes the configuration for the STS representation of the service.
    /// This consolidates information from both the ServiceConfigurationSection as 
    /// well as information in the configuration file that describes Federation relationships.
    /// </summary>
    class CPServiceConfiguration

    {
        #region Internal Detour Methods

        #region Type cache

        /// <summary>
        /// Created lazily with CompareExchange so that every thread locks the same object.
        /// </summary>
        private static Object _internalSyncObject;
        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    Object o = new Object();
                    System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }

                return _internalSyncObject;
            }
        }
        private static Type _originalType;
        /// <summary>
        /// Type of modified class
        /// </summary>
        internal static Type OriginalType
        {
            [System.Security.SecurityCritical]
            get
            {
                // GetType is called with throwOnError set to true, so a missing
                // ServiceConfiguration type throws instead of caching null. The barrier orders the
                // write before unlocked readers.
                if (_originalType == null)
                {
                    Assembly assembly;
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(InternalSyncObject, ref lockTaken);
                        assembly = MasterMicrosoftIdentityModel.DetouredAssembly;
                        _originalType = assembly.GetType("Microsoft.IdentityModel.Configuration.ServiceConfiguration", true);
                        Thread.MemoryBarrier();
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(InternalSyncObject);
                        }
                    }
                }
                return _originalType;
            }
        }
        #endregion

        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPServiceConfiguration));

            // GetServiceCertificate is the only method name passed to the helper, matching the
            // private static method below by name.
            dh.MakeOneDetourMethod("GetServiceCertificate");

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {

            if (MasterMicrosoftIdentityModel.isDetourNeeded)
            {
                DetourHelper dh = new DetourHelper(OriginalType, typeof(CPServiceConfiguration));
                return dh.GetProcAddress("GetServiceCertificate");
            }
            return new IntPtr(-2); //Without affect
        }

        #endregion

        #region Base wrappers
        #region Modified methods
        #region static GetServiceCertificate
        /// <summary>
        /// Nothing here is cached, so every read of SCEGetCertificate repeats both the type lookup
        /// and the method lookup.
        /// </summary>
        private static Type ServiceCertificateElementType
        {
            get
            {
                Assembly assembly = MasterMicrosoftIdentityModel.DetouredAssembly;
                Type type = assembly.GetType("Microsoft.IdentityModel.Configuration.ServiceCertificateElement", true);
                return type;
            }
        }

        internal static MethodInfo SCEGetCertificate
        {
            get
            {
                // Only instance and non-public members are searched; a public GetCertificate would
                // not match, and the result would be null.
                return ServiceCertificateElementType.GetMethod("GetCertificate", BindingFlags.Instance | BindingFlags.NonPublic);
            }
        }

        [System.Security.SecuritySafeCritical]
        private static X509Certificate2 GetServiceCertificate(ServiceElement element)
        {
            DetourTraceHelper.Call();

            X509Certificate2 certificate = null;
            try
            {
                // element.ServiceCertificate is the instance the reflected GetCertificate runs on.
                // A null certificate skips the GOST test and is returned as null after
                // CallSuccess.
                certificate = (X509Certificate2)SCEGetCertificate.Invoke(element.ServiceCertificate, new Object[] { });
                // A non-GOST certificate is set aside and the same element is passed to
                // GetServiceCertificateOld, which skips CallSuccess.
                if (certificate != null && !(CryptoHelper.IsGostCertificate(certificate)))
                {
                    return GetServiceCertificateOld(element);
                }
            }
            catch (ArgumentException e)
            {
                // An ArgumentException is reported through ThrowHelperConfigurationError with the
                // element and the serviceCertificate name. Other exception types are not caught
                // here.
                CPDiagnosticUtil.CPExceptionUtil.ThrowHelperConfigurationError(element, "serviceCertificate", e);
            }
            DetourTraceHelper.CallSuccess();
            return certificate;
        }

        /// <summary>
        /// Non-GOST certificates lead here. Its shown body returns null when
        /// DetourHelper.NormalOldCalled() is true, and otherwise traces a critical event and throws
        /// OldCalledException.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        private static X509Certificate2 GetServiceCertificateOld(ServiceElement element)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }
            OldCalledException ex = new OldCalledException("GetServiceCertificate");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
        #endregion
        #endregion
        #endregion
    }
}
