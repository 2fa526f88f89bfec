/*
 * Wraps an object of the framework's internal SecurityStandardsManager type, which is loaded by
 * name from MasterServiceModel.DetouredAssembly, and reads three of its property getters through
 * reflection. Each getter's MethodInfo is looked up on first use and cached in a static field, so
 * all wrapper instances share it, and it is invoked on the object held in _this. The type and
 * method lookups share one lazily created lock object. If a getter cannot be found, a
 * CryptographicException with an incompatible-framework message is thrown instead of returning
 * null. The trust driver that comes back is itself wrapped in a CPWSTrustDriver.
 */
using System;
using System.Reflection;
using System.Threading;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.IdentityModel.Selectors;
using System.Security.Cryptography;

using NortaVio.Galnevo.ServiceModel.Properties;

namespace NortaVio.Galnevo.ServiceModel
{
    // This class stubs for the SecurityStandardsManager class in System.ServiceModel.
    class CPSecurityStandardsManager
    {
        private static Object _internalSyncObject; // object on which to synchronization.
        private static Object InternalSyncObject
        {
            get
            {
                // No lock is taken here: if two threads race, CompareExchange stores only the
                // first object, so every caller returns the same instance and the other object is
                // discarded.
                if (_internalSyncObject == null)
                {
                    Object o = new Object();
                    Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }
                return _internalSyncObject;
            }
        }

         #region Fields
        // cache off the type
        private static Type _originalType;

        // parameter this
        private Object _this;

        // delegated methods
        private static MethodInfo _securityTokenSerializerMethod;
        private static MethodInfo messageSecurityVersionMethod_;
        private static MethodInfo _trustDriverMethod;
        #endregion

        #region Properties
        internal static Type OriginalType
        {
            get
            {
                if (_originalType == null)
                {
                    lock (InternalSyncObject)
                    {
                        Assembly asm = MasterServiceModel.DetouredAssembly;
                        // Passing true makes GetType throw when the name is missing from the
                        // assembly, so a call that returns normally never leaves _originalType
                        // null.
                        _originalType = asm.GetType("System.ServiceModel.Security.SecurityStandardsManager", true);
                        // The full fence publishes the cached field before other threads read it
                        // in the unlocked null check above.
                        Thread.MemoryBarrier();
                    }
                }

                return _originalType;
            }
        }
        #endregion 

        #region Constructors
        /// <summary>
        /// obj is expected to be an instance of OriginalType; nothing checks this here, and a wrong
        /// object fails only when a getter invokes its MethodInfo on it.
        /// </summary>
        public CPSecurityStandardsManager(Object obj)
        {
            _this = obj;
        }

        #endregion

        #region Methods and Properties

        #region SecurityTokenSerializer

        private static MethodInfo SecurityTokenSerializerMethod
        {
            get
            {
                if (_securityTokenSerializerMethod == null)
                {
                    lock (InternalSyncObject)
                    {
                        // GetMethod with only a name searches public members, so this lookup
                        // depends on the getter being public on the framework type.
                        _securityTokenSerializerMethod = OriginalType.GetMethod("get_SecurityTokenSerializer");
                        if (_securityTokenSerializerMethod == null)
                            throw new CryptographicException(String.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, "SecurityStandardsManager", "get_SecurityTokenSerializer()"));
                        Thread.MemoryBarrier();
                    }
                }
                return _securityTokenSerializerMethod;
            }
        }

        internal SecurityTokenSerializer SecurityTokenSerializer
        {
            get
            {
                // The getter takes no parameters, so an empty argument array is passed.
                return (SecurityTokenSerializer)SecurityTokenSerializerMethod.Invoke(_this, new Object[] { });
            }
        }
        #endregion

        #region MessageSecurityVersion

        private static MethodInfo MessageSecurityVersionMethod
        {
            get
            {
                if (messageSecurityVersionMethod_ == null)
                {
                    lock (InternalSyncObject)
                    {
                        messageSecurityVersionMethod_ = OriginalType.GetMethod("get_MessageSecurityVersion");
                        if (messageSecurityVersionMethod_ == null)
                            throw new CryptographicException(String.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, "SecurityStandardsManager", "get_MessageSecurityVersion()"));
                        Thread.MemoryBarrier();
                    }
                }
                return messageSecurityVersionMethod_;
            }
        }

        internal MessageSecurityVersion MessageSecurityVersion
        {
            get
            {
                // Passing null instead of an empty array is accepted for a parameterless method.
                return (MessageSecurityVersion)MessageSecurityVersionMethod.Invoke(_this, null);
            }
        }
        #endregion

        #region WSTrustDriver

        static MethodInfo TrustDriverMethod
        {
            get
            {
                if (_trustDriverMethod == null)
                {
                    lock (InternalSyncObject)
                    {
                        // This getter is non-public, so the lookup needs NonPublic | Instance; a
                        // name-only GetMethod, as used above, would not find it.
                        _trustDriverMethod = OriginalType.GetMethod("get_TrustDriver", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (_trustDriverMethod == null)
                            throw new CryptographicException(String.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, "SecurityStandardsManager", "get_TrustDriver()"));
                        Thread.MemoryBarrier();
                    }
                }

                return _trustDriverMethod;
            }
        }

        internal CPWSTrustDriver TrustDriver
        {
            get
            {
                // Each read builds a new CPWSTrustDriver around the returned object, so two reads
                // do not give the same wrapper reference.
                return new CPWSTrustDriver(TrustDriverMethod.Invoke(_this, new Object[] { }));
            }
        }
        #endregion

        #endregion
    }
}
