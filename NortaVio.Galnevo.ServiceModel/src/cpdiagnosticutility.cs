/*
 * Finds the platform's internal DiagnosticUtility type by reflection in the assembly from
 * MasterServiceModel.DetouredAssembly, calls its non-public static get_ExceptionUtility accessor,
 * and wraps the result in a CPExceptionUtility. The Type and the accessor's MethodInfo are each
 * looked up once, on first use, under one shared lock object, then cached in static fields. The
 * ExceptionUtility property still invokes the accessor on every read. A missing accessor raises a
 * CryptographicException carrying the incompatible-framework message.
 */
namespace NortaVio.Galnevo.ServiceModel
{
    using System;
    using System.Reflection;
    using System.Security;
    using System.Security.Cryptography;
    using System.Threading;
    using NortaVio.Galnevo.ServiceModel.Properties;

    internal class CPDiagnosticUtility
    {
        /// <summary>
        /// Lock object shared by both lazy lookups in this class, created on first use.
        /// </summary>
        private static object _internalSyncObject;

        // Reference to OriginalType.get_ExceptionUtility. Initialized via reflection
        private static MethodInfo _exceptionUtilityMethod;

        // DiagnosticUtility class in the detoured assembly. Initialized via reflection
        private static Type _originalType;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    object value = new Object();
                    // CompareExchange installs the new object only while the field is still null,
                    // so racing threads all end up locking the same object; a losing thread's
                    // object is discarded.
                    Interlocked.CompareExchange<object>(ref _internalSyncObject, value, null);
                }
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get
            {
                // The unlocked null check is the fast path once cached; two threads that both see
                // null each repeat the lookup under the lock and store the same Type.
                if (_originalType == null)
                {
                    Assembly systemCoreAssembly;
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(InternalSyncObject, ref lockTaken);
                        systemCoreAssembly = MasterServiceModel.DetouredAssembly;
                        // Passing true makes a missing type throw TypeLoadException instead of
                        // leaving the field null.
                        _originalType = systemCoreAssembly.GetType("System.ServiceModel.DiagnosticUtility", true);
                        // Full fence so the cached reference is visible to threads that read the
                        // field without taking the lock.
                        Thread.MemoryBarrier();
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(InternalSyncObject);
                    }
                }
                return _originalType;
            }
        }

        private static MethodInfo ExceptionUtilityMethod
        {
            get
            {
                if (_exceptionUtilityMethod == null)
                {
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(InternalSyncObject, ref lockTaken);
                        // Static plus NonPublic binding matches the getter of a static internal
                        // property; null here means the installed framework lacks that accessor.
                        _exceptionUtilityMethod = OriginalType.GetMethod("get_ExceptionUtility", BindingFlags.Static | BindingFlags.NonPublic);
                        if (_exceptionUtilityMethod == null)
                        {
                            throw new CryptographicException(string.Format(Resources.Culture,
                                                                            Resources.Cryptography_IncompatibleFramework, "DiagnosticUtility",
                                                                            "get_ExceptionUtility()"));
                        }
                        Thread.MemoryBarrier();
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(InternalSyncObject);
                    }
                }
                return _exceptionUtilityMethod;
            }
        }

        public static CPExceptionUtility ExceptionUtility
        {
            // The accessor is static, so the target is null and the argument array is empty; each
            // read creates a fresh wrapper rather than caching one.
            get { return new CPExceptionUtility(ExceptionUtilityMethod.Invoke(null, new object[] { })); }
        }
    }
}
