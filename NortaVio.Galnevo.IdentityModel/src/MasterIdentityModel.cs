using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using NortaVio.Galnevo.IdentityModel;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Для глобального управления детурированием сборки System.IdentityModel.
    /// </summary>
    internal class MasterIdentityModel
    {
        private static object _internalSyncObject;
        private static Assembly _detouredAssembly;

        /// <summary>
        /// Starts as true: every listed type is tried on any framework; a type whose host is
        /// missing fails in its own InitDetours. The .NET 4.5 detours' GetDetouredProcAddress read it too.
        /// </summary>
        internal static bool isDetourNeeded = true;

        /// <summary>
        /// Every class of this assembly that redirects framework methods.
        /// </summary>
        internal static Type[] GetDetouredTypes()
        {
            List<Type> types = new List<Type>
            {
                typeof(CPCryptoHelper),
                typeof(CPSamlAssertion),
                typeof(CPSimpleTokenResolver),
                typeof(CPSigningCredentials),
                typeof(CPX509AsymmetricSecurityKey),
                typeof(CPX509SigningCredentials),
                typeof(CPX509EncryptingCredentials),
                typeof(CPEncryptedKeyEncryptingCredentials),
                typeof(CPEncryptedDataElement),
                typeof(CPSymmetricProofDescriptor),
            };
            try
            {
                types.Add(SecurityTokenServiceDetour());
            }
            catch (TypeLoadException ex)
            {
                // CPSecurityTokenService derives from SecurityTokenService (.NET 4.5): where System.IdentityModel
                // lacks it (Mono), the class cannot load, so it is traced here and the start gets the others.
                DetourTraceHelper.ErrorSourceNotFound(ex);
            }
            return types.ToArray();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Type SecurityTokenServiceDetour()
        {
            return typeof(CPSecurityTokenService);
        }

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    object o = new object();
                    Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Ссылка на сборку System.IdentityModel.
        /// </summary>
        internal static Assembly DetouredAssembly
        {
            get
            {
                if (_detouredAssembly != null)
                    return _detouredAssembly;
                lock (InternalSyncObject)
                {
                    _detouredAssembly = typeof(SecurityToken).Assembly;
                    Thread.MemoryBarrier();
                }
                return _detouredAssembly;
            }
        }
    }
}
