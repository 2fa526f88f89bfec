/*
 * Wraps the framework's NegotiationTokenAuthenticator, closed over
 * SspiNegotiationTokenAuthenticatorState, and exposes its SecurityAlgorithmSuite through
 * reflection. The type and the getter are resolved once and cached in static fields, guarded by a
 * lock object created on first use; later calls go straight to the cached MethodInfo.
 */
using System;

namespace NortaVio.Galnevo.ServiceModel
{
    // NegotiationTokenAuthenticator<SspiNegotiationTokenAuthenticatorState>
    internal class CPNegotiationTokenAuthenticator
    {
        private static Object _internalSyncObject;
        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;

                Object o = new Object();
                // Racing threads each offer an object, but only the first store sticks, so they
                // all lock the same one.
                System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        private static Type _originalType;
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;

                lock (InternalSyncObject)
                {
                    System.Reflection.Assembly assembly = MasterServiceModel.DetouredAssembly;
                    // "`1" and the bracketed argument name the closed generic type; with
                    // throwOnError set to true, a missing type throws instead of being cached as
                    // null.
                    _originalType = assembly.GetType("System.ServiceModel.Security.NegotiationTokenAuthenticator`1[System.ServiceModel.Security.SspiNegotiationTokenAuthenticatorState]", true);
                    System.Threading.Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        private object _this;

        public CPNegotiationTokenAuthenticator(object obj)
        {
            _this = obj;
        }

        private static System.Reflection.MethodInfo _securityAlgorithmSuiteMethod;
        private static System.Reflection.MethodInfo SecurityAlgorithmSuiteMethod
        {
            get
            {
                if (_securityAlgorithmSuiteMethod != null)
                    return _securityAlgorithmSuiteMethod;

                lock (InternalSyncObject)
                {
                    // Public binding only; a null result means this framework build lacks the
                    // getter.
                    _securityAlgorithmSuiteMethod = OriginalType.GetMethod("get_SecurityAlgorithmSuite");
                    if (_securityAlgorithmSuiteMethod == null)
                    {
                        // Nothing is cached when this throws, so each later call retries the
                        // lookup and throws again.
                        throw new System.Security.Cryptography.CryptographicException(
                            String.Format(NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                                NortaVio.Galnevo.ServiceModel.Properties.Resources.Cryptography_IncompatibleFramework,
                                     "NegotiationTokenAuthenticator", "get_SecurityAlgorithmSuite()"));
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _securityAlgorithmSuiteMethod;
            }
        }

        public System.ServiceModel.Security.SecurityAlgorithmSuite SecurityAlgorithmSuite
        {
            get
            {
                // The empty argument array matches the parameterless getter, and the result is
                // cast straight to the WCF suite type.
                return (System.ServiceModel.Security.SecurityAlgorithmSuite)
                    SecurityAlgorithmSuiteMethod.Invoke(_this, new object[0]);
            }
        }
    }
}
