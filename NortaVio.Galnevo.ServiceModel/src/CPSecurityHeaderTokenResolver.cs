/*
 * Wraps an instance of the framework's internal SecurityHeaderTokenResolver so that its
 * ExpectedWrapper getter and its CheckExternalWrapperMatch method can be called through
 * reflection. Every MethodInfo is looked up lazily under one static lock and cached in a static
 * field, so the cost is paid once per process rather than per wrapper. A member that cannot be
 * found raises a CryptographicException naming the type and the member, at the first call that
 * needs it. Each wrapper only holds the object passed to its constructor, and calls are forwarded
 * to that object.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Diagnostics;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Threading;


namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPSecurityHeaderTokenResolver
    {
        private static object _internalSyncObject;
        private static Type _originalType;

        /// <summary>
        /// The target instance for every reflected call; it is not validated when stored.
        /// </summary>
        private object _this;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                {
                    return _internalSyncObject;
                }
                var obj = new object();
                // Only the first non-null value survives, so every thread locks on the same
                // object.
                Interlocked.CompareExchange(
                    ref _internalSyncObject,
                    obj,
                    null);
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                {
                    return _originalType;
                }
                bool taken = false;
                Assembly asm;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref taken);
                    asm = MasterServiceModel.DetouredAssembly;
                    // Passing true makes a missing type throw rather than leave the field null.
                    _originalType = asm.GetType(
                        "System.ServiceModel.Security.SecurityHeaderTokenResolver", true);
                    // Makes the cached type visible to readers on the lock-free fast path.
                    Thread.MemoryBarrier();
                }
                finally
                {
                    // Exit runs only if Enter succeeded, so an exception before acquisition does
                    // not release a lock this thread does not hold.
                    if (taken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _originalType;
            }
        }

        public CPSecurityHeaderTokenResolver(object obj)
        {
            _this = obj;
        }


        private static MethodInfo _expectedWrapperMethod;

        private static MethodInfo ExpectedWrapperMethod
        {
            get
            {
                if (_expectedWrapperMethod != null)
                {
                    return _expectedWrapperMethod;
                }
                bool taken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref taken);
                    // No binding flags means only a public getter is found.
                    _expectedWrapperMethod = OriginalType.GetMethod(
                        "get_ExpectedWrapper");
                    if (_expectedWrapperMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(Properties.Resources.Culture,
                            Properties.Resources.Cryptography_IncompatibleFramework,
                            "SecurityHeaderTokenResolver", "get_ExpectedWrapper()"));
                    }
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (taken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _expectedWrapperMethod;
            }
        }

        public SecurityToken ExpectedWrapper
        {
            get
            {
                // A null result from the framework property is returned as null.
                return (SecurityToken)ExpectedWrapperMethod.Invoke(_this, new object[0]);
            }
        }

        private static MethodInfo _checkExternalWrapperMatchMethod;

        private static MethodInfo CheckExternalWrapperMatchMethod
        {
            get
            {
                if (_checkExternalWrapperMatchMethod != null)
                {
                    return _checkExternalWrapperMatchMethod;
                }
                bool taken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref taken);
                    // Non-public instance members are tried first and public instance members
                    // second, so the lookup succeeds whichever of the two accessibilities the
                    // framework type declares.
                    _checkExternalWrapperMatchMethod = OriginalType.GetMethod(
                        "CheckExternalWrapperMatch", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (_checkExternalWrapperMatchMethod == null)
                    {
                        _checkExternalWrapperMatchMethod = OriginalType.GetMethod(
                            "CheckExternalWrapperMatch", BindingFlags.Instance | BindingFlags.Public);
                        // The exception is raised only after both searches fail.
                        if (_checkExternalWrapperMatchMethod == null)
                        {
                            throw new CryptographicException(
                                string.Format(Properties.Resources.Culture,
                                Properties.Resources.Cryptography_IncompatibleFramework,
                                "SecurityHeaderTokenResolver", "CheckExternalWrapperMatch(SecurityKeyIdentifier)"));
                        }
                    }
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (taken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _checkExternalWrapperMatchMethod;
            }
        }

        internal bool CheckExternalWrapperMatch(SecurityKeyIdentifier keyIdentifier)
        {
            // The argument is boxed into an array, and the boxed bool result is unboxed by the
            // cast.
            return (bool)CheckExternalWrapperMatchMethod.Invoke(_this, new object[] { keyIdentifier });
        }
    }
}
