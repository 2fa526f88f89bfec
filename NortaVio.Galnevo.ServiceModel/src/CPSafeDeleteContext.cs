/*
 * Holds a SafeHandle that is expected to be a System.IdentityModel.SafeDeleteContext. That type is
 * loaded from MasterServiceModel.IdentityModelAssembly, and the wrapper reads the non-public
 * _handle field through reflection. The FieldInfo is resolved once under a shared lock and cached
 * in a static field, and the lock object is created lazily. The wrapped handle is the only
 * per-instance state. Reading _handle fetches the field value from the wrapped handle and wraps it
 * in a CPSSPIHandle.
 */
using System;
using System.IdentityModel;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Threading;

namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPSafeDeleteContext
    {
        private static object _internalSyncObject;
        private static Type _originalType;

        /// <summary>
        /// This is internal so other code can reach the wrapped handle directly. It is not
        /// validated, and a handle of another type makes GetValue throw ArgumentException.
        /// </summary>
        internal SafeHandle _this;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                {
                    return _internalSyncObject;
                }

                object o = new object();
                System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, o, null);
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

                lock (InternalSyncObject)
                {
                    Assembly assembly = MasterServiceModel.IdentityModelAssembly;
                    // Passing true makes a missing type throw rather than leave the cache null.
                    _originalType = assembly.GetType("System.IdentityModel.SafeDeleteContext", true);
                    System.Threading.Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        /// <summary>
		/// Constructor that takes the object we're wrapping.
		/// </summary>
		/// <param name="obj">Object to be wrapped.</param>
        [SecurityCritical]
        public CPSafeDeleteContext(SafeHandle obj)
        {
            _this = obj;
        }

        private static FieldInfo __handleField;

        private static FieldInfo __HandleField
        {
            get
            {
                if (__handleField != null)
                {
                    return __handleField;
                }

                lock (InternalSyncObject)
                {
                    // This searches only non-public instance fields of the SafeDeleteContext type.
                    __handleField = OriginalType.GetField("_handle", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (__handleField == null)
                    {
                        throw new System.Security.Cryptography.CryptographicException(
                            string.Format(
                                Properties.Resources.Culture,
                                Properties.Resources.Cryptography_IncompatibleFramework,
                                "SafeDeleteContext",
                                "_handle"
                                )
                            );
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return __handleField;
            }
        }

        /// <summary>
        /// The _handle that is internal on the Framework class.
        /// </summary>
        public CPSSPIHandle _handle
        {
            [SecurityCritical]
            get
            {
                // The field is read again on every access, so each call returns a new CPSSPIHandle
                // built from the current value.
                return new CPSSPIHandle(__HandleField.GetValue(_this));
            }
        }
    }
}
