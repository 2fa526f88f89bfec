/*
 * Wraps an existing instance of the internal Microsoft.InfoCards.CryptoSession type, taken from
 * the assembly returned by MasterInfocard.DetouredAssembly, and reads its non-public Expiration,
 * Identity and ProcessObj properties by reflection. The type and each getter's MethodInfo are
 * looked up once, on first use, and kept in static fields that all wrappers share. One lazily
 * created lock object guards those lookups. If the installed framework lacks a getter, a
 * CryptographicException naming it is raised the first time that property is read, not when the
 * class loads.
 */
namespace NortaVio.Galnevo.Infocard
{
    using System;
    using System.Reflection;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Principal;
    using System.Diagnostics;
    using System.Security.Cryptography;
    using System.Security;

    internal class CPCryptoSession
    {
        /// <summary>
        /// Lock object for every lookup in this class; it is created on demand by
        /// InternalSyncObject and never assigned anywhere else.
        /// </summary>
        static private object _internalSyncObject;
        static private System.Type _originalType;
        /// <summary>
        /// The wrapped CryptoSession instance; each property reads through it rather than through
        /// any copied state.
        /// </summary>
        private Object _this;
        static private System.Reflection.MethodInfo _expirationMethod;
        static private System.Reflection.MethodInfo _identityMethod;
        static private System.Reflection.MethodInfo _processObjMethod;

        static private object InternalSyncObject
        {

            get
            {

                if (_internalSyncObject != null)
                    return _internalSyncObject;

                // Two threads may each build an object here, but CompareExchange stores only the
                // first one and both return the stored field, so every caller locks on the same
                // instance.
                object o = new object();
                System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, o, null);

                return _internalSyncObject;
            }
        }

        static internal System.Type OriginalType
        {

            get
            {

                if ((_originalType != null))
                    return _originalType;

                // The null check above runs outside the lock and is not repeated inside, so racing
                // threads may both resolve the type; both store the same Type, so the result is
                // unchanged.
                lock (InternalSyncObject)
                {

                    Assembly asm = MasterInfocard.DetouredAssembly;
                    // Passing true makes a missing type throw TypeLoadException here instead of
                    // caching null and failing later.
                    _originalType = asm.GetType("Microsoft.InfoCards.CryptoSession", true);
                    System.Threading.Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        /// <summary>
        /// obj is not checked; if it is null or not a CryptoSession, the failure shows up at the
        /// first property read as a TargetException from MethodInfo.Invoke.
        /// </summary>
        public CPCryptoSession(object obj)
        {
            _this = obj;
        }

        static private System.Reflection.MethodInfo ExpirationMethod
        {

            get
            {

                if ((_expirationMethod != null))
                    return _expirationMethod;

                lock (InternalSyncObject)
                {

                    // get_Expiration is the getter of a non-public instance property, so GetMethod
                    // finds it only with NonPublic | Instance.
                    _expirationMethod = OriginalType.GetMethod("get_Expiration", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if ((_expirationMethod == null))
                    {
                        // The field still holds null when this throws, so every later read repeats
                        // the lookup and throws again for as long as the member is absent.
                        throw new System.Security.Cryptography.CryptographicException(string.Format(NortaVio.Galnevo.Infocard.Properties.Resources.Culture, NortaVio.Galnevo.Infocard.Properties.Resources.Cryptography_IncompatibleFramework, "CryptoSession", "get_Expiration()"));
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _expirationMethod;
            }
        }

        internal System.DateTime Expiration
        {
            get
            {
                // Invoke returns a boxed DateTime, which the cast unboxes; an exception raised
                // inside the getter arrives wrapped in TargetInvocationException.
                return (DateTime)(ExpirationMethod.Invoke(_this, new object[0]));
            }
        }

        static private System.Reflection.MethodInfo IdentityMethod
        {

            get
            {

                if ((_identityMethod != null))
                    return _identityMethod;

                lock (InternalSyncObject)
                {

                    // Same lookup and failure pattern as ExpirationMethod, applied to the Identity
                    // getter.
                    _identityMethod = OriginalType.GetMethod("get_Identity", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if ((_identityMethod == null))
                    {
                        throw new System.Security.Cryptography.CryptographicException(string.Format(NortaVio.Galnevo.Infocard.Properties.Resources.Culture, NortaVio.Galnevo.Infocard.Properties.Resources.Cryptography_IncompatibleFramework, "CryptoSession", "get_Identity()"));
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _identityMethod;
            }
        }

        internal System.Security.Principal.WindowsIdentity Identity
        {
            get
            {
                // A null returned by the getter passes through the cast; only a
                // non-WindowsIdentity value would raise InvalidCastException.
                return (WindowsIdentity)(IdentityMethod.Invoke(_this, new object[0]));
            }
        }

        static private System.Reflection.MethodInfo ProcessObjMethod
        {

            get
            {

                if ((_processObjMethod != null))
                    return _processObjMethod;

                lock (InternalSyncObject)
                {

                    // Same lookup and failure pattern as ExpirationMethod, applied to the
                    // ProcessObj getter.
                    _processObjMethod = OriginalType.GetMethod("get_ProcessObj", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if ((_processObjMethod == null))
                    {
                        throw new System.Security.Cryptography.CryptographicException(string.Format(NortaVio.Galnevo.Infocard.Properties.Resources.Culture, NortaVio.Galnevo.Infocard.Properties.Resources.Cryptography_IncompatibleFramework, "CryptoSession", "get_ProcessObj()"));
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _processObjMethod;
            }
        }

        internal System.Diagnostics.Process ProcessObj
        {
            get
            {
                // A null returned by the getter passes through the cast unchanged.
                return (Process)(ProcessObjMethod.Invoke(_this, new object[0]));
            }
        }
    }
}
