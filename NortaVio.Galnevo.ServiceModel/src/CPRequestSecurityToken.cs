/*
 * Wraps a framework RequestSecurityToken and calls its non-public GetRequestorEntropy method by
 * reflection, passing a token resolver and returning the resulting security token. The type and
 * the MethodInfo are looked up once and cached in static fields under a lock object created on
 * first use. Every instance reuses them.
 */
using System;

namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPRequestSecurityToken
    {
        private static System.Object _internalSyncObject;
        private static System.Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;

                Object o = new Object();
                // Whichever thread stores first wins; the others return the stored object, which
                // keeps one lock for the class.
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
                    // With throwOnError set to true, a missing type throws instead of being cached
                    // as null.
                    _originalType = assembly.GetType("System.ServiceModel.Security.RequestSecurityToken", true);
                    System.Threading.Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        private object _this;

        public CPRequestSecurityToken(object obj)
        {
            _this = obj;
        }

        private static System.Reflection.MethodInfo _getRequestorEntropyMethod;
        private static System.Reflection.MethodInfo GetRequestorEntropyMethod
        {
            get
            {
                if (_getRequestorEntropyMethod != null)
                    return _getRequestorEntropyMethod;

                lock (InternalSyncObject)
                {
                    // The method is non-public, so both the NonPublic and Instance flags are
                    // needed; the lookup is by name only, so the parameter list is not checked
                    // here.
                    _getRequestorEntropyMethod = OriginalType.GetMethod("GetRequestorEntropy",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (_getRequestorEntropyMethod == null)
                    {
                        // The message names the expected signature, which takes a
                        // SecurityTokenResolver.
                        throw new System.Security.Cryptography.CryptographicException(
                            String.Format(NortaVio.Galnevo.ServiceModel.Properties.Resources.Culture,
                                NortaVio.Galnevo.ServiceModel.Properties.Resources.Cryptography_IncompatibleFramework,
                                     "RequestSecurityToken", "GetRequestorEntropy(SecurityTokenResolver)"));
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _getRequestorEntropyMethod;
            }
        }
        internal System.IdentityModel.Tokens.SecurityToken GetRequestorEntropy(
            System.IdentityModel.Selectors.SecurityTokenResolver resolver)
        {
            // The resolver is passed as the single argument, so a method with a different
            // parameter count makes Invoke throw; the result is cast to SecurityToken.
            return (System.IdentityModel.Tokens.SecurityToken)GetRequestorEntropyMethod.
                Invoke(_this, new object[] { resolver });
        }
    }
}
