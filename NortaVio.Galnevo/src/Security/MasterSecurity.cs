/*
 * Finds the System.Security assembly through the type ProtectedMemory, caches it in
 * DetouredAssembly under a lock object created on first use, and uses it to decide which classes
 * take part in detouring. GetDetouredTypes depends on that property, and
 * CPX509CertificateExtensions.OriginalType reads the same assembly to find the type it replaces.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading;

namespace NortaVio.Galnevo.Security
{
    /// <summary>
    /// Класс предоставляет полезные методы для работы с CAPI1 
    /// в сборке System.Security
    /// </summary>
    internal class MasterSecurity
    {
        #region Public methods
        /// <summary>
        /// Leaves CPX509CertificateExtensions out when System.Security lacks X509CertificateExtensions,
        /// so that detour is not installed on that framework; CPCmsSigner is always listed.
        /// </summary>
        internal static Type[] GetDetouredTypes()
        {
            // This GetType overload returns null instead of throwing when the type is absent,
            // which lets the check choose between the two arrays.
            if ((
                    null != DetouredAssembly.GetType("System.Security.Cryptography.X509Certificates.X509CertificateExtensions")
                 ))
            {
                return new Type[] {                                                                        
                                      typeof(CPX509CertificateExtensions),
                                      typeof(Pkcs.CPCmsSigner)
                                  };
            }
            else
            {
                return new Type[] { typeof(Pkcs.CPCmsSigner) };
            }
        }
        #endregion
        #region Properties
        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    Object newInternalSyncObject = new Object();
                    // The exchange publishes only the first object created, so every caller locks
                    // on the same instance.
                    Interlocked.CompareExchange(
                        ref _internalSyncObject, newInternalSyncObject, null);
                }
                return _internalSyncObject;
            }
        }
        /// <summary>
        /// Ссылка на сборку System.Security
        /// </summary>
        internal static Assembly DetouredAssembly
        {
            get
            {
                // Once the assembly is cached it is returned without locking. Two threads making
                // the first call may each run the locked block, but both assign the same assembly.
                if (_detouredAssembly != null)
                {
                    return _detouredAssembly;
                }
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    // ProtectedMemory is defined in System.Security, so its assembly is the one
                    // whose types are looked up and replaced.
                    _detouredAssembly = Assembly.GetAssembly(typeof(ProtectedMemory));
                    Thread.MemoryBarrier();
                    _detouredAssembly.GetName();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _detouredAssembly;
            }
        }
        #endregion
        #region Private fields
        private static object _internalSyncObject;
        private static Assembly _detouredAssembly;
        internal static bool isDetourNeeded = true;
        #endregion
    }
}
