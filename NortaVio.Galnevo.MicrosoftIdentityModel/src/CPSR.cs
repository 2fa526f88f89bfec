/*
 * Forwards resource message lookups to the GetString(string, object[]) method of the
 * Microsoft.IdentityModel.SR type, which is found in
 * MasterMicrosoftIdentityModel.DetouredAssembly. The type and the method are each resolved once
 * under a shared lock and cached, so later calls cost only a MethodInfo.Invoke.
 */
using System;
using System.Reflection;
using System.Threading;

namespace NortaVio.Galnevo.MicrosoftIdentityModel
{
    class CPSR
    {
        #region Internal Fields
        /// <summary>
        /// Created lazily through CompareExchange, so racing threads end up locking the same
        /// object.
        /// </summary>
        private static Object _internalSyncObject;
        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    Object o = new Object();
                    System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }

                return _internalSyncObject;
            }
        }
        private static Type _originalType;
        /// <summary>
        /// Type of original class
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                // Assembly.GetType is called with throwOnError set to true, so a missing SR type
                // throws TypeLoadException instead of leaving the cache null.
                if (_originalType == null)
                {
                    Assembly assembly;
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(InternalSyncObject, ref lockTaken);
                        assembly = MasterMicrosoftIdentityModel.DetouredAssembly;
                        _originalType = assembly.GetType("Microsoft.IdentityModel.SR", true);
                        // Orders the cached type's write before readers on the unlocked null check
                        // see it.
                        Thread.MemoryBarrier();
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(InternalSyncObject);
                        }
                    }
                }
                return _originalType;
            }
        }
        private static MethodInfo _getStringMethod;
        private static MethodInfo GetStringMethod
        {
            get
            {
                if (_getStringMethod != null)
                {
                    return _getStringMethod;
                }
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    // The signature filter picks the public overload that takes a string and an
                    // object array, whether static or instance. If none matches, a
                    // CryptographicException is built from the incompatible-framework resource
                    // message.
                    _getStringMethod = OriginalType.GetMethod(
                        "GetString",
                        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public,
                        null,
                        new Type[] { typeof(string), typeof(object[]) },
                        null
                        );
                    if (_getStringMethod == null)
                    {
                        throw new System.Security.Cryptography.CryptographicException(
                            String.Format(Properties.Resources.Culture,
                                          Properties.Resources.Cryptography_IncompatibleFramework,
                                          "Microsoft.IdentitModel.SR",
                                          "GetSTring(string, object[])")
                            );
                    }
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _getStringMethod;
            }
        }
        #endregion

        #region Internal Detour Wrappers
        public static string GetString(string name, params object[] args)
        {
            // args is wrapped as one element of the outer array so that the reflected method
            // receives it as its params array. The target is null, which fits a static GetString.
            return (string)GetStringMethod.Invoke(null, new Object[] { name, args });
        }
        #endregion
    }
}
