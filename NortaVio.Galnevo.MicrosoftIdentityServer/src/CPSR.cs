/*
 * Gives access to the server's localized strings by reflecting on its SR class and calling its
 * GetString(string, object[]) method. The type and the method are each looked up once under a
 * shared lock and cached in static fields. GetString then invokes the cached method statically
 * with the name and the argument array. If the server build lacks that method, the first lookup
 * throws CryptographicException with an incompatible-framework message.
 */
using System;
using NortaVio.Galnevo.MicrosoftIdentityServer.Properties;
using System.Threading;
using System.Reflection;
using System.Security.Cryptography;

namespace NortaVio.Galnevo.MicrosoftIdentityServer
{
    internal class CPSR
    {
        private static object _internalSyncObject;
        private static Type _originalType;
        private static System.Reflection.MethodInfo _getStringMethod;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object obj = new Object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Resolves SR from the server assembly. Because throwOnError is true, a missing type
        /// raises TypeLoadException rather than returning null.
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                {
                    return _originalType;
                }

                Monitor.Enter(InternalSyncObject);
                try
                {
                    Assembly assembly = MasterMicrosoftIdentityServer.DetouredAssembly;

                    _originalType = assembly.GetType("Microsoft.IdentityServer.SR", true);

                    Thread.MemoryBarrier();
                }
                finally
                {
                    Monitor.Exit(InternalSyncObject);
                }

                return _originalType;
            }
        }

        private static System.Reflection.MethodInfo GetStringMethod
        {
            get
            {
                if (_getStringMethod != null)
                {
                    return _getStringMethod;
                }

                // OriginalType is read inside this lock and takes the same lock again, which
                // Monitor allows for the thread that already owns it.
                Monitor.Enter(InternalSyncObject);
                try
                {
                    // Matches (string, object[]) exactly, so an overload with other parameter
                    // types is not picked.
                    _getStringMethod = OriginalType.GetMethod("GetString", new[] { typeof(string), typeof(object[]) });

                    if (_getStringMethod == null)
                    {
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "SR", "GetString(string, object[])"));

                    }
                    Thread.MemoryBarrier();
                }
                finally
                {
                    Monitor.Exit(InternalSyncObject);
                }

                return _getStringMethod;
            }

        }

        public static string GetString(string name, params object[] args)
        {
            // args is wrapped as a single element so the reflected object[] parameter receives the
            // whole array. The null target means the method must be static. For example,
            // GetString("ADMIN0033", thumb) invokes with {"ADMIN0033", {thumb}}.
            return (string)GetStringMethod.Invoke(null, new object[] { name, args });
        }
    }
}
