/*
 * Wraps an instance of the framework's IssuanceTokenProviderBase, closed over
 * SspiNegotiationTokenProviderState, and reads two of its properties by reflection:
 * SecurityAlgorithmSuite with default binding and SecurityContextTokenUri with non-public binding.
 * The type and both getters are resolved once and cached in static fields. All instances share one
 * lock object that is created on first use. If the framework lacks either getter, the first access
 * to that property throws a CryptographicException that reports the framework as incompatible.
 */
using System;

namespace NortaVio.Galnevo.ServiceModel
{
    // IssuanceTokenProviderBase<SspiNegotiationTokenProviderState>
    internal class CPIssuanceTokenProviderBase
    {
        private static Object _internalSyncObject;
        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;

                Object o = new Object();
                // Only the first CompareExchange stores its object; all threads return the stored
                // object, so every lock below uses the same monitor.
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
                    // A closed generic name: "`1" marks one type parameter and the bracketed name
                    // is its argument; a name that does not resolve throws, since throwOnError is
                    // true.
                    _originalType = assembly.GetType("System.ServiceModel.Security.IssuanceTokenProviderBase`1[System.ServiceModel.Security.SspiNegotiationTokenProviderState]", true);
                    System.Threading.Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        private object _this;

        public CPIssuanceTokenProviderBase(object obj)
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
                    // Default binding only finds public members.
                    _securityAlgorithmSuiteMethod = OriginalType.GetMethod("get_SecurityAlgorithmSuite");
                    if (_securityAlgorithmSuiteMethod == null)
                    {
                        throw new System.Security.Cryptography.CryptographicException(
                            String.Format(NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                                NortaVio.Galnevo.ServiceModel.Properties.Resources.Cryptography_IncompatibleFramework,
                                     "IssuanceTokenProviderBase", "get_SecurityAlgorithmSuite()"));
                    }
                    // Publishes the cached MethodInfo before the lock is released, so the unlocked
                    // check above sees it fully set.
                    System.Threading.Thread.MemoryBarrier();
                }

                return _securityAlgorithmSuiteMethod;
            }
        }

        public System.ServiceModel.Security.SecurityAlgorithmSuite SecurityAlgorithmSuite
        {
            get
            {
                // Invoke runs the getter on the wrapped object; an exception thrown inside the
                // getter arrives wrapped in a TargetInvocationException.
                return (System.ServiceModel.Security.SecurityAlgorithmSuite)
                    SecurityAlgorithmSuiteMethod.Invoke(_this, new object[0]);
            }
        }

        private static System.Reflection.MethodInfo _securityContextTokenUriMethod;
        private static System.Reflection.MethodInfo SecurityContextTokenUriMethod
        {
            get
            {
                if (_securityContextTokenUriMethod != null)
                    return _securityContextTokenUriMethod;

                lock (InternalSyncObject)
                {
                    // This lookup asks for non-public instance members; without these flags
                    // GetMethod searches public members only, a non-public getter would come back
                    // null, and the incompatibility error below would be thrown.
                    _securityContextTokenUriMethod = OriginalType.GetMethod("get_SecurityContextTokenUri",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (_securityContextTokenUriMethod == null)
                    {
                        throw new System.Security.Cryptography.CryptographicException(
                            String.Format(NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                                NortaVio.Galnevo.ServiceModel.Properties.Resources.Cryptography_IncompatibleFramework,
                                     "IssuanceTokenProviderBase", "get_SecurityContextTokenUri()"));
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _securityContextTokenUriMethod;
            }
        }

        protected internal string SecurityContextTokenUri
        {
            get
            {
                // Returns the URI string from the wrapped provider with a direct cast.
                return (string)SecurityContextTokenUriMethod.Invoke(_this, new object[0]);
            }
        }        
    }
}
