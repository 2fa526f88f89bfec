/*
 * Wraps an instance of the platform's internal ExceptionUtility type and forwards four helper
 * calls to it by reflection, so argument, error and warning exceptions are built the way the
 * platform builds them. The type is found by scanning the references of
 * MasterServiceModel.DetouredAssembly for an SMDiagnostics assembly, loading it by full name and
 * fetching the type. This lookup and each helper's MethodInfo are resolved lazily under one shared
 * lock and cached statically, while each instance holds only the target object it was given. Each
 * wrapper casts and returns the platform method's result and never throws it itself.
 */
namespace NortaVio.Galnevo.ServiceModel
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Security;
    using System.Security.Cryptography;
    using System.Threading;
    using NortaVio.Galnevo.ServiceModel.Properties;

    internal class CPExceptionUtility
    {
        /// <summary>
        /// Lock shared by all five lazy lookups in this class. It is separate from the one in
        /// CPDiagnosticUtility.
        /// </summary>
        private static object _internalSyncObject;

        // ExceptionUtility class in SMDiagnostics. Initialized via reflection
        private static Type _originalType;

        /// <summary>
        /// Target of every forwarded call; the looked-up helpers are instance members, so this must
        /// be an instance of OriginalType.
        /// </summary>
        private object _this;

        // Reference to OriginalType.ThrowHelperArgumentNull. Initialized via reflection
        private static MethodInfo _throwHelperArgumentNullMethod;

        // Reference to OriginalType.ThrowHelperArgument. Initialized via reflection
        private static MethodInfo _throwHelperArgumentMethod;

        // Reference to OriginalType.ThrowHelperError. Initialized via reflection
        private static MethodInfo _throwHelperErrorMethod;

        // Reference to OriginalType.ThrowHelperWarning. Initialized via reflection
        private static MethodInfo _throwHelperWarningMethod;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    object value = new Object();
                    Interlocked.CompareExchange<object>(ref _internalSyncObject, value, null);
                }
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get
            {
                if (_originalType == null)
                {
                    AssemblyName[] assems;
                    string name;
                    Assembly smdiagnosticsAssembly;
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(InternalSyncObject, ref lockTaken);
                        // The name is taken from the detoured assembly's references so that
                        // Assembly.Load receives the exact full display name that assembly
                        // references, version and public key token included.
                        assems = MasterServiceModel.DetouredAssembly.GetReferencedAssemblies();
                        name = "";
                        foreach (AssemblyName assem in assems)
                        {
                            // The first reference whose full name contains the substring wins; the
                            // comparison is case-sensitive.
                            if (assem.FullName.Contains("SMDiagnostics"))
                            {
                                name = assem.FullName;
                                break;
                            }
                        }
                        // If no reference matched, name is still unchanged, so loading stops with
                        // FileNotFoundException before Assembly.Load is tried.
                        if (name == "")
                            throw new FileNotFoundException("Unable to load SMDiagnostics");
                        smdiagnosticsAssembly = Assembly.Load(name);
                        // Passing true makes a missing type throw TypeLoadException instead of
                        // caching null.
                        _originalType = smdiagnosticsAssembly.GetType("System.ServiceModel.Diagnostics.ExceptionUtility", true);
                        // Full fence so the cached Type is visible to threads that skip the lock
                        // on the fast path.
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

        public CPExceptionUtility(object obj)
        {
            // Stored as given with no type or null check; a mismatch only shows up when a helper
            // is invoked.
            _this = obj;
        }

        private static MethodInfo ThrowHelperArgumentNullMethod
        {
            get
            {
                if (_throwHelperArgumentNullMethod == null)
                {
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(InternalSyncObject, ref lockTaken);
                        // Restricting the search to instance, non-public methods with exactly one
                        // string parameter picks that overload and ignores any others with the
                        // same name.
                        _throwHelperArgumentNullMethod = OriginalType.GetMethod("ThrowHelperArgumentNull", BindingFlags.Instance | BindingFlags.NonPublic, 
                            null, new Type[] { typeof(string) }, null);
                        if (_throwHelperArgumentNullMethod == null)
                        {
                            throw new CryptographicException(string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, 
                                "ExceptionUtility", "ThrowHelperArgumentNull(string)"));
                        }
                        Thread.MemoryBarrier();
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(InternalSyncObject);
                    }
                }
                return _throwHelperArgumentNullMethod;
            }
        }

        public ArgumentNullException ThrowHelperArgumentNull(string paramName)
        {
            // Invoke wraps anything the platform method throws in TargetInvocationException. The
            // cast throws InvalidCastException if the result is not an ArgumentNullException.
            return (ArgumentNullException)ThrowHelperArgumentNullMethod.Invoke(_this, new object[] { paramName });
        }

        private static MethodInfo ThrowHelperArgumentMethod
        {
            get
            {
                if (_throwHelperArgumentMethod == null)
                {
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(InternalSyncObject, ref lockTaken);
                        // Same pattern as the argument-null lookup; here the single string
                        // parameter carries the message text rather than a parameter name.
                        _throwHelperArgumentMethod = OriginalType.GetMethod("ThrowHelperArgument", BindingFlags.Instance | BindingFlags.NonPublic,
                            null, new Type[] { typeof(string) }, null);
                        if (_throwHelperArgumentMethod == null)
                        {
                            throw new CryptographicException(string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, 
                                "ExceptionUtility", "ThrowHelperArgument(string)"));
                        }
                        Thread.MemoryBarrier();
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(InternalSyncObject);
                    }
                }
                return _throwHelperArgumentMethod;
            }
        }

        public ArgumentException ThrowHelperArgument(string message)
        {
            // The message passes through unchanged to the platform helper, and its result is cast
            // to ArgumentException.
            return (ArgumentException)ThrowHelperArgumentMethod.Invoke(_this, new object[] { message });
        }

        private static MethodInfo ThrowHelperErrorMethod
        {
            get
            {
                if (_throwHelperErrorMethod == null)
                {
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(InternalSyncObject, ref lockTaken);
                        // No parameter types are given, so matching is by name alone; if several
                        // non-public instance overloads share the name, GetMethod throws
                        // AmbiguousMatchException rather than returning null.
                        _throwHelperErrorMethod = OriginalType.GetMethod("ThrowHelperError", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (_throwHelperErrorMethod == null)
                        {
                            throw new CryptographicException(string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
                                "ExceptionUtility", "ThrowHelperError(Exception)"));
                        }
                        Thread.MemoryBarrier();
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(InternalSyncObject);
                    }
                }
                return _throwHelperErrorMethod;
            }
        }

        internal Exception ThrowHelperError(Exception exception)
        {
            // The supplied exception is passed to the platform helper, and whatever Exception it
            // returns comes back to the caller.
            return (Exception)ThrowHelperErrorMethod.Invoke(_this, new object[] { exception });
        }

        private static MethodInfo ThrowHelperWarningMethod
        {
            get
            {
                if (_throwHelperWarningMethod == null)
                {
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(InternalSyncObject, ref lockTaken);
                        // Name-only lookup, as for ThrowHelperError, with the same ambiguity rule
                        // for overloads.
                        _throwHelperWarningMethod = OriginalType.GetMethod("ThrowHelperWarning", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (_throwHelperWarningMethod == null)
                        {
                            throw new CryptographicException(string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
                                "ExceptionUtility", "ThrowHelperWarning(Exception)"));
                        }
                        Thread.MemoryBarrier();
                    }
                    finally
                    {
                        if (lockTaken)
                            Monitor.Exit(InternalSyncObject);
                    }
                }
                return _throwHelperWarningMethod;
            }
        }

        internal Exception ThrowHelperWarning(Exception exception)
        {
            // Mirrors ThrowHelperError but routes through the warning helper; the returned object
            // is whatever the platform method produced.
            return (Exception)ThrowHelperWarningMethod.Invoke(_this, new object[] { exception });
        }
    }
}
