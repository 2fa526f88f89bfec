using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using NortaVio.Galnevo.IdentityModel.Properties;

namespace NortaVio.Galnevo.IdentityModel
{
    /// <summary>
    /// Reflection proxy for the framework's internal string table, System.IdentityModel.SR, so that
    /// error texts match those the framework itself produces.
    /// </summary>
    internal class CPSR
    {
        private static object _internalSyncObject;
        private static MethodInfo _getStringMethod;

        private static object InternalSyncObject
        {
            get
            {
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
                    // SR and its GetString(string) are internal to System.IdentityModel.
                    Type sr = MasterIdentityModel.DetouredAssembly.GetType("System.IdentityModel.SR", true);
                    _getStringMethod = sr.GetMethod("GetString", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic,
                        null, new Type[] { typeof(string) }, null);
                    if (_getStringMethod == null)
                        throw new CryptographicException(String.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework, "SR", "GetString(string)"));
                    Thread.MemoryBarrier();
                }
                return _getStringMethod;
            }
        }

        public static string GetString(string name)
        {
            return (string)GetStringMethod.Invoke(null, new object[] { name });
        }
    }
}
