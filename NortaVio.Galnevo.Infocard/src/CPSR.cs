/*
 * Forwards string lookups to the Microsoft.InfoCards.SR type in the assembly that defines
 * CardSpaceException, so messages come from that assembly's own resources. Each of the two
 * GetString overloads resolves its matching public static method once under a shared lock, caches
 * the MethodInfo and calls it by reflection. A missing type raises TypeLoadException, and a
 * missing method raises CryptographicException with the incompatible-framework message.
 */
using System;
using System.IdentityModel.Selectors;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

using NortaVio.Galnevo.Infocard.Properties;

namespace NortaVio.Galnevo.Infocard
{
    internal class CPSR
    {
        private static object _internalSyncObject;
        private static Type _originalType;
        private static MethodInfo _getStringMethod;
        private static MethodInfo _getString2Method;

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;

                lock (InternalSyncObject)
                {
                    // Unlike the other wrappers, the type comes from CardSpaceException's assembly
                    // rather than MasterInfocard.DetouredAssembly.
                    Assembly assembly = typeof(CardSpaceException).Assembly;
                    _originalType = assembly.GetType("Microsoft.InfoCards.SR", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }
        private static object InternalSyncObject
        {
            get
            {
                // CompareExchange keeps a single shared instance even when several threads create
                // one at once.
                if (_internalSyncObject == null)
                {
                    object newValue = new object();
                    Interlocked.CompareExchange(ref _internalSyncObject, newValue, null);
                }
                return _internalSyncObject;
            }
        }
        private static MethodInfo GetStringMethod
        {
            get
            {
                if (_getStringMethod != null)
                    return _getStringMethod;
                lock (InternalSyncObject)
                {
                    _getStringMethod =
                        OriginalType.GetMethod(
                            "GetString",
                            new Type[] { typeof(string) });
                    if (_getStringMethod == null)
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "SR",
                                "GetString(string)"));
                    Thread.MemoryBarrier();
                }
                return _getStringMethod;
            }
        }
        public static string GetString(string name)
        {
            MethodInfo methodInfo = GetStringMethod;
            return (string)methodInfo.Invoke(
                null,
                new object[] { name });
        }
        private static MethodInfo GetString2Method
        {
            get
            {
                if (_getString2Method != null)
                    return _getString2Method;
                lock (InternalSyncObject)
                {
                    _getString2Method =
                        OriginalType.GetMethod(
                            "GetString",
                            new Type[] { typeof(string), typeof(object[]) });
                    if (_getString2Method == null)
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "SR",
                                "GetString(string, ...)"));
                    Thread.MemoryBarrier();
                }
                return _getString2Method;
            }
        }
        /// <summary>
        /// args goes in as one element of the invoke array, so the reflected GetString(string,
        /// object[]) receives the whole array as its second parameter; GetString("X", 1, 2) invokes
        /// with {"X", {1, 2}}.
        /// </summary>
        public static string GetString(string name, params object[] args)
        {
            MethodInfo methodInfo = GetString2Method;
            return (string)methodInfo.Invoke(
                null,
                new object[] { name, args });
        }
    }
}
