/*
 * Reaches the framework's internal ExceptionUtility object by reflection, so this library can
 * build exceptions through System.IdentityModel's own helpers. OriginalObject calls the non-public
 * static getter DiagnosticUtility.get_ExceptionUtility, OriginalType takes that object's runtime
 * type, and each ThrowHelper* property looks up one non-public instance method on it by exact
 * parameter list. Each public ThrowHelper* method pairs a cached MethodInfo with the cached
 * object, invokes it and returns the resulting Exception for the caller to throw. All caches share
 * one lock object and are filled on first use.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Configuration;
using System.Security.Cryptography;
using System.Security;
using NortaVio.Galnevo.IdentityModel.Properties;

namespace NortaVio.Galnevo.IdentityModel
{
    internal static class CPDiagnosticUtility
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1715:IdentifiersShouldHaveCorrectPrefix", MessageId = "T", Justification = "Nested Static class does not need 'T'")]
        public static class CPExceptionUtility
        {
            private static Object _internalSyncObject;
            private static Object InternalSyncObject
            {
                [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate", Justification = "Required for code generation.")]
                get
                {
                    if (_internalSyncObject == null)
                    {
                        Object o = new Object();
                        // Only the first object offered is stored, so every thread locks on one
                        // instance even if several allocate concurrently.
                        Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                    }
                    return _internalSyncObject;
                }
            }

            private static Object _originalObject;
            internal static Object OriginalObject
            {
                get
                {
                    // Unlocked fast path. Threads that find null take the lock and resolve the
                    // object, so two racing threads may each run the reflection call.
                    if (_originalObject != null)
                        return _originalObject;

                    lock (InternalSyncObject)
                    {
                        Assembly ownAssembly = MasterIdentityModel.DetouredAssembly;
                        // throwOnError is true, so a missing DiagnosticUtility type surfaces as
                        // TypeLoadException rather than null.
                        Type DiagnosticUtilityType = ownAssembly.GetType("System.IdentityModel.DiagnosticUtility", true);
                        // ExceptionUtility is reached through its accessor name
                        // get_ExceptionUtility with Static | NonPublic, and is invoked below with
                        // a null target and an empty argument array.
                        MethodInfo getExceptionUtilityMethod = DiagnosticUtilityType.GetMethod("get_ExceptionUtility", BindingFlags.Static | BindingFlags.NonPublic);
                        _originalObject = getExceptionUtilityMethod.Invoke(null, new object[] { });
                        System.Threading.Thread.MemoryBarrier();
                    }

                    return _originalObject;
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
                        // OriginalObject takes the same lock inside this one. Monitor locks are
                        // reentrant, so the nested acquisition on the same thread does not block.
                        _originalType = OriginalObject.GetType();
                        System.Threading.Thread.MemoryBarrier();
                    }

                    return _originalType;
                }
            }

            private static MethodInfo _throwHelperErrorMethod;
            private static MethodInfo ThrowHelperErrorMethod
            {
                get
                {
                    if (_throwHelperErrorMethod != null)
                        return _throwHelperErrorMethod;

                    lock (InternalSyncObject)
                    {
                        // Binds by the exact (Exception) signature among non-public instance
                        // methods. On null it throws without caching, so the next call repeats the
                        // lookup; the lock is released as the exception leaves the block.
                        _throwHelperErrorMethod = OriginalType.GetMethod("ThrowHelperError", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(Exception) }, null);
                        if (_throwHelperErrorMethod == null)
                            throw new CryptographicException(System.String.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, "System.IdentitModel.DiagnosticUtility.ExceptionUtility", "throwHelperError(exception)"));
                        System.Threading.Thread.MemoryBarrier();
                    }

                    return _throwHelperErrorMethod;
                }
            }

            public static Exception ThrowHelperError(Exception exception)
            {                
                // Fetches the method before the target object, filling both caches on first use.
                // MethodInfo.Invoke wraps anything the target throws in a
                // TargetInvocationException. The return value is the exception the framework
                // helper built; callers throw it themselves, as
                // CPEncryptedKeyEncryptingCredentials does with throw
                // ThrowHelperArgumentNull(...).
                MethodInfo m = ThrowHelperErrorMethod;
                object obj = OriginalObject;
                return (Exception)m.Invoke(obj, new object[] { exception });
            }

            private static MethodInfo _throwHelperArgumentNullMethod;
            private static MethodInfo ThrowHelperArgumentNullMethod
            {
                get
                {
                    if (_throwHelperArgumentNullMethod != null)
                        return _throwHelperArgumentNullMethod;

                    lock (InternalSyncObject)
                    {
                        // Same lazy pattern as ThrowHelperErrorMethod, matched on a single string
                        // parameter.
                        _throwHelperArgumentNullMethod = OriginalType.GetMethod("ThrowHelperArgumentNull", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
                        if (_throwHelperArgumentNullMethod == null)
                            throw new CryptographicException(System.String.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, "System.IdentitModel.Diagnostic.ExceptionUtility", "throwHelperArgumentNull(string)"));
                        System.Threading.Thread.MemoryBarrier();
                    }

                    return _throwHelperArgumentNullMethod;
                }
            }

            public static Exception ThrowHelperArgumentNull(string arg)
            {
                MethodInfo m = ThrowHelperArgumentNullMethod;
                object obj = OriginalObject;
                return (Exception)m.Invoke(obj, new object[] { arg });
            }

            private static MethodInfo _throwHelperArgumentMethod;
            private static MethodInfo ThrowHelperArgumentMethod
            {
                get
                {
                    if (_throwHelperArgumentMethod != null)
                        return _throwHelperArgumentMethod;

                    lock (InternalSyncObject)
                    {
                        // The (string, string) overload is matched exactly, and
                        // ThrowHelperArgument passes its values in the order arg, message.
                        _throwHelperArgumentMethod = OriginalType.GetMethod("ThrowHelperArgument", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string), typeof(string) }, null);
                        if (_throwHelperArgumentMethod == null)
                            throw new CryptographicException(System.String.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, "System.IdentitModel.Diagnostic.ExceptionUtility", "throwHelperArgument(string, string)"));
                        System.Threading.Thread.MemoryBarrier();
                    }

                    return _throwHelperArgumentMethod;
                }
            }

            public static Exception ThrowHelperArgument(string arg, string message)
            {
                MethodInfo m = ThrowHelperArgumentMethod;
                object obj = OriginalObject;
                return (Exception)m.Invoke(obj, new object[] { arg, message });
            }

            private static MethodInfo _throwHelperInvalidOperationMethod;
            private static MethodInfo ThrowHelperInvalidOperationMethod
            {
                get
                {
                    if (_throwHelperInvalidOperationMethod != null)
                        return _throwHelperInvalidOperationMethod;

                    lock (InternalSyncObject)
                    {
                        // Matched on a single string parameter, like ThrowHelperArgumentNull, but
                        // under a different method name.
                        _throwHelperInvalidOperationMethod = OriginalType.GetMethod("ThrowHelperInvalidOperation", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(string) }, null);
                        if (_throwHelperInvalidOperationMethod == null)
                            throw new CryptographicException(System.String.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, "System.IdentitModel.Diagnostic.ExceptionUtility", "throwHelperInvalidOperation(string)"));
                        System.Threading.Thread.MemoryBarrier();
                    }

                    return _throwHelperInvalidOperationMethod;
                }
            }

            public static Exception ThrowHelperInvalidOperation(string message)
            {
                MethodInfo m = ThrowHelperInvalidOperationMethod;
                object obj = OriginalObject;
                return (Exception)m.Invoke(obj, new object[] { message });
            }

            private static MethodInfo _throwHelperConfigurationErrorMethod;
            private static MethodInfo ThrowHelperConfigurationErrorMethod
            {
                get
                {
                    if (_throwHelperConfigurationErrorMethod != null)
                        return _throwHelperConfigurationErrorMethod;

                    lock (InternalSyncObject)
                    {
                        // Needs the three parameter types in exactly this order:
                        // ConfigurationElement, string, Exception. ConfigurationElement is the
                        // reason System.Configuration is imported.
                        _throwHelperConfigurationErrorMethod = OriginalType.GetMethod("ThrowHelperConfigurationError", BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(ConfigurationElement), typeof(string), typeof(Exception) }, null);
                        if (_throwHelperConfigurationErrorMethod == null)
                            throw new CryptographicException(System.String.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, "System.IdentitModel.Diagnostic.ExceptionUtility", "throwHelperConfigurationElement(ConfigurationElement, string, exception)"));
                        System.Threading.Thread.MemoryBarrier();
                    }

                    return _throwHelperConfigurationErrorMethod;
                }
            }

            public static Exception ThrowHelperConfigurationError(ConfigurationElement configElement, string message, Exception exception)
            {
                MethodInfo m = ThrowHelperConfigurationErrorMethod;
                object obj = OriginalObject;
                // The three values are forwarded unchanged in the order of the looked-up
                // signature. A null value reaches the framework method as null.
                return (Exception)m.Invoke(obj, new object[] { configElement, message, exception });
            }
        }
    }
}
