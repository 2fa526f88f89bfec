using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

///Microsoft.InfoCards.InfoCardArgumentException
namespace NortaVio.Galnevo.Infocard
{
    class CPInfoCardArgumentException
    {
        static object _internalSyncObject;
        static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null) return _internalSyncObject;
                object obj = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        static Type _originalType;
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null) return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly asm = MasterInfocard.DetouredAssembly;
                    _originalType = asm.GetType(
                        "Microsoft.InfoCards.InfoCardArgumentException", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        static ConstructorInfo _ctorMethod;

        static ConstructorInfo ctorMethod
        {
            get
            {
                if (_ctorMethod != null) return _ctorMethod;
                lock (InternalSyncObject)
                {
                    _ctorMethod = OriginalType.GetConstructor
                        (new Type[] { typeof(string) });
                    if (_ctorMethod == null)
                        throw new CryptographicException(
                              String.Format(Properties.Resources.Culture,
                                  Properties.Resources.Cryptography_IncompatibleFramework,
                                  "InfoCardArgumentException", ".ctor(string)"));
                    Thread.MemoryBarrier();
                }
                return _ctorMethod;
            }
        }

        /// <summary>
        /// Builds the host's own argument exception, so that its callers catch the type they
        /// expect.
        /// </summary>
        static public Exception ctor(string message)
        {
            return (Exception)ctorMethod.Invoke(new object[] { message });
        }
    }
}
