/*
 * Exposes several exception helpers of Microsoft.IdentityModel's DiagnosticUtil+ExceptionUtil
 * class through reflection. OriginalType loads that nested type by name from
 * MasterMicrosoftIdentityModel.DetouredAssembly. Each helper then resolves the matching static
 * method by its exact parameter types, caches the MethodInfo in its own static field, and invokes
 * it with a null target. The helpers return the exception built by the original method rather than
 * throwing it, so callers write throw with the result. If a helper with the expected signature is
 * missing from the loaded framework, its first use fails with a CryptographicException carrying
 * the incompatible-framework message.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security;
using System.Threading;
using NortaVio.Galnevo.MicrosoftIdentityModel.Properties;

namespace NortaVio.Galnevo.MicrosoftIdentityModel
{
    static class CPDiagnosticUtil
    {
        /// <summary>
        /// Nested Class 
        /// </summary>
        public static class CPExceptionUtil
        {
            private static Object _internalSyncObject;
            /// <summary>
            /// Return a static sync object_internalSyncObject
            /// </summary>
            private static Object InternalSyncObject
            {
                get
                {
                    if (_internalSyncObject != null)
                        return _internalSyncObject;

                    Object obj = new Object();
                    // Two threads may each build a candidate object, but CompareExchange keeps
                    // only the first, so every caller locks on the same instance.
                    Interlocked.CompareExchange(ref _internalSyncObject, obj, null);

                    return _internalSyncObject;
                }
            }       

            private static Type _originalType;
            /// <summary>
            /// Internal getter    
            /// </summary>
            internal static Type OriginalType
            {
                get
                {

                    // Fast path without the lock once the type is cached. If two threads both see
                    // null, each runs the lookup under the lock in turn and stores the same Type.
                    if (_originalType != null)
                        return _originalType;

                    lock (InternalSyncObject)
                    {
                        Assembly assembly;

                        assembly = MasterMicrosoftIdentityModel.DetouredAssembly;
                        // With throwOnError set to true, GetType throws instead of returning null
                        // when the type is missing, so null is never cached here. The plus sign is
                        // the reflection syntax for a nested type.
                        _originalType = assembly.GetType("Microsoft.IdentityModel.DiagnosticUtil+ExceptionUtil", true);
                        
                        // Thread security
                        Thread.MemoryBarrier();
                    }

                    return _originalType;
                }
            }

            private static MethodInfo _throwHelperErrorMethod;
            /// <summary>
            /// Internal getter
            /// </summary>
            private static MethodInfo ThrowHelperErrorMethod
            {
                get
                {
                    if (_throwHelperErrorMethod != null)
                        return _throwHelperErrorMethod;

                    lock (InternalSyncObject)
                    {
                        // Looks for a static method, public or not, with exactly one parameter of
                        // type Exception, using the default binder. Because Instance is not in the
                        // flags, an instance method of the same name would not match.
                        _throwHelperErrorMethod = 
                            OriginalType.GetMethod("ThrowHelperError",
                            BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                            null, new Type[] { typeof(Exception) }, null);
                        if(_throwHelperErrorMethod == null)
                        {
                            // A null lookup means this framework build lacks the helper with this
                            // signature; the message names the class and the signature that were
                            // expected, and nothing is cached, so the next call tries again.
                            throw new System.Security.Cryptography.CryptographicException(String.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, new object[] { "Microsoft.IdentitModel.Diagnostic+ExceptionUtil", "throwHelperError(exception)" }));
                        }
                        // Thread security
                        Thread.MemoryBarrier();
                    }

                    return _throwHelperErrorMethod;
                }
            }

            /// <summary>
            /// Invokes the original ThrowHelperError method
            /// </summary>
            public static Exception ThrowHelperError(Exception exception)
            {
                // Invoke gets null as its target because the method is static. If the original
                // helper throws instead of returning, reflection wraps that exception in a
                // TargetInvocationException. The returned value is cast to Exception before it is
                // handed back.
                return (Exception)ThrowHelperErrorMethod.Invoke(null, new object[] { exception });
            }

            private static MethodInfo _throwHelperArgumentNullMethod;
            /// <summary>
            /// Internal getter
            /// </summary>
            private static MethodInfo ThrowHelperArgumentNullMethod
            {
                get
                {
                    if (_throwHelperArgumentNullMethod != null)
                        return _throwHelperArgumentNullMethod;

                    lock (InternalSyncObject)
                    {
                        // Same lookup pattern as ThrowHelperErrorMethod, here matching a single
                        // string parameter.
                        _throwHelperArgumentNullMethod =
                            OriginalType.GetMethod("ThrowHelperArgumentNull",
                            BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                            null, new Type[] { typeof(string) }, null);
                        if (_throwHelperArgumentNullMethod == null)
                        {
                            throw new System.Security.Cryptography.CryptographicException(String.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, new object[] { "Microsoft.IdentitModel.Diagnostic+ExceptionUtil", "throwHelperArgumentNull(string)" }));
                        }
                        // Thread security
                        Thread.MemoryBarrier();
                    }

                    return _throwHelperArgumentNullMethod;
                }
            }

            /// <summary>
            /// Invokes the original ThrowHelperArgumentNull method
            /// </summary>
            public static Exception ThrowHelperArgumentNull(string arg)
            {
                // CPEncryptedKeyEncryptingCredentials calls this when its wrapping credentials are
                // null and throws the returned exception itself.
                return (Exception)ThrowHelperArgumentNullMethod.Invoke(null, new object[] { arg });
            }

            private static MethodInfo _throwHelperArgumentMethod;
            /// <summary>
            /// Internal getter
            /// </summary>
            private static MethodInfo ThrowHelperArgumentMethod
            {
                get
                {
                    if (_throwHelperArgumentMethod != null)
                        return _throwHelperArgumentMethod;

                    lock (InternalSyncObject)
                    {
                        // Matches only the overload taking two strings, so an overload of the same
                        // name with one string would not be picked.
                        _throwHelperArgumentMethod =
                            OriginalType.GetMethod("ThrowHelperArgument",
                            BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                            null, new Type[] { typeof(string), typeof(string) }, null);
                        if (_throwHelperArgumentMethod == null)
                        {
                            throw new System.Security.Cryptography.CryptographicException(String.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, new object[] { "Microsoft.IdentitModel.Diagnostic+ExceptionUtil", "throwHelperArgument(string, string)" }));
                        }
                        // Thread security
                        Thread.MemoryBarrier();
                    }

                    return _throwHelperArgumentMethod;
                }
            }

            /// <summary>
            /// Invokes the original ThrowHelperArgument method
            /// </summary>
            public static Exception ThrowHelperArgument(string arg, string message)
            {
                // The argument array follows the order of the parameter types in the lookup, arg
                // first and then message.
                return (Exception)ThrowHelperArgumentMethod.Invoke(null, new object[] { arg, message });
            }

            private static MethodInfo _throwHelperInvalidOperationMethod;
            /// <summary>
            /// Internal getter
            /// </summary>
            private static MethodInfo ThrowHelperInvalidOperationMethod
            {
                get
                {
                    if (_throwHelperInvalidOperationMethod != null)
                        return _throwHelperInvalidOperationMethod;

                    lock (InternalSyncObject)
                    {
                        // The parameter list is the same single string as ThrowHelperArgumentNull,
                        // so only the method name tells the two lookups apart.
                        _throwHelperInvalidOperationMethod =
                            OriginalType.GetMethod("ThrowHelperInvalidOperation",
                            BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                            null, new Type[] { typeof(string) }, null);
                        if (_throwHelperInvalidOperationMethod == null)
                        {
                            throw new System.Security.Cryptography.CryptographicException(String.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, new object[] { "Microsoft.IdentitModel.Diagnostic+ExceptionUtil", "throwHelperInvalidOperation(string)" }));
                        }
                        // Thread security
                        Thread.MemoryBarrier();
                    }

                    return _throwHelperInvalidOperationMethod;
                }
            }

            /// <summary>
            /// Invokes the original ThrowHelperInvalidOperation method
            /// </summary>
            public static Exception ThrowHelperInvalidOperation(string message)
            {
                // The message is passed through unchanged to the original helper, which builds the
                // exception that is returned.
                return (Exception)ThrowHelperInvalidOperationMethod.Invoke(null, new object[] { message });
            }

            private static MethodInfo _throwHelperConfigurationErrorMethod;
            /// <summary>
            /// Internal getter
            /// </summary>
            private static MethodInfo ThrowHelperConfigurationErrorMethod
            {
                get
                {
                    if (_throwHelperConfigurationErrorMethod != null)
                        return _throwHelperConfigurationErrorMethod;

                    lock (InternalSyncObject)
                    {
                        // The three parameter types must match exactly and in this order:
                        // ConfigurationElement, string, Exception. Any other order leaves the
                        // field null and leads to the exception below.
                        _throwHelperConfigurationErrorMethod =
                            OriginalType.GetMethod("ThrowHelperConfigurationError",
                            BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public,
                            null, new Type[] { typeof(ConfigurationElement), typeof(string), typeof(Exception) }, null);
                        if (_throwHelperConfigurationErrorMethod == null)
                        {
                            throw new System.Security.Cryptography.CryptographicException(String.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, new object[] { "Microsoft.IdentitModel.Diagnostic+ExceptionUtil", "throwHelperConfigurationElement(ConfigurationElement, string, exception)" }));
                        }
                        // Thread security
                        Thread.MemoryBarrier();
                    }

                    return _throwHelperConfigurationErrorMethod;
                }
            }
            
            /// <summary>
            /// Invokes the original ThrowHelperConfigurationError method
            /// </summary>
            public static Exception ThrowHelperConfigurationError(ConfigurationElement configElement, string message, Exception exception)
            {
                // The object array must keep the lookup's parameter order; values of the wrong
                // type in any position make Invoke throw ArgumentException.
                return (Exception)ThrowHelperConfigurationErrorMethod.Invoke(null, new object[] { configElement, message, exception});
            }
        }
        
    }
}
