/*
 * Creates instances of Microsoft.InfoCards.IdentityValidationException by reflection, looking the
 * type up by name in MasterInfocard.DetouredAssembly. OriginalType resolves the type and
 * ctorMethod finds its string constructor. Each caches its result in a static field, set under a
 * lock on a lazily created shared object. The static ctor method triggers both lookups on first
 * use.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Security.Cryptography;
using NortaVio.Galnevo.Infocard.Properties;

namespace NortaVio.Galnevo.Infocard
{
    internal class CPIdentityValidationException
    {
        private static object _internalSyncObject;
        private static Type _originalType;
        private static ConstructorInfo _ctorMethod;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object obj = new object();
                // CompareExchange stores obj only while the field is still null, so racing callers
                // all return the same lock object.
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly assembly;
                    assembly = MasterInfocard.DetouredAssembly;
                    // Passing true makes GetType throw when the type is absent instead of caching
                    // null.
                    _originalType = assembly.GetType("Microsoft.InfoCards.IdentityValidationException", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        private static ConstructorInfo ctorMethod
        {
            get
            {
                if (_ctorMethod != null)
                    return _ctorMethod;
                lock (InternalSyncObject)
                {
                    _ctorMethod = OriginalType.GetConstructor(new Type[]
                    {
                        typeof (string)
                    });
                    // A missing constructor becomes a CryptographicException naming the expected
                    // signature, so a null never reaches Invoke.
                    if (_ctorMethod == null)
                        throw new CryptographicException(string.Format((IFormatProvider) Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework, "IdentityValidationException", ".ctor(string)"));
                    Thread.MemoryBarrier();
                }
                return _ctorMethod;
            }
        }

        public CPIdentityValidationException()
        {
        }

        public static Exception ctor(string message)
        {
            // The message is the only constructor argument; the new exception is returned, not
            // thrown.
            return (Exception) ctorMethod.Invoke(new object[1]
            {
                (object) message
            });
        }
    }
}
