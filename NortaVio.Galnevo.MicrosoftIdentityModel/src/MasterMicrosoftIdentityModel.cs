using System;
using System.Reflection;
using System.Threading;

namespace NortaVio.Galnevo.MicrosoftIdentityModel
{
    /// <summary>
    /// Manages the detours of WIF 3.5 (Microsoft.IdentityModel) as a whole.
    /// </summary>
    internal class MasterMicrosoftIdentityModel
    {
        private static Object _internalSyncObject;
        private static Assembly _detouredAssembly;

        /// <summary>
        /// True for Microsoft.IdentityModel 3.5.0.0 only; set when DetouredAssembly is first read.
        /// </summary>
        internal static bool isDetourNeeded = true;

        /// <summary>
        /// Every class of this assembly that redirects WIF 3.5 methods.
        /// </summary>
        internal static Type[] GetDetouredTypes()
        {
            return new Type[]
            {
                typeof(CPCertificateWSTrustBinding),
                typeof(CPServiceConfiguration),
                typeof(CPEncryptedSecurityTokenHandler),
                typeof(CPEncryptedDataElement),
                typeof(CPWSTrustChannel),
                typeof(CPSecurityTokenService),
                typeof(CPEncryptedKeyEncryptingCredentials),
                typeof(CPX509EncryptingCredentials),
                typeof(CPSymmetricProofDescriptor),
            };
        }

        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    Object o = new Object();
                    Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// The WIF 3.5 assembly, Microsoft.IdentityModel.
        /// </summary>
        internal static Assembly DetouredAssembly
        {
            get
            {
                if (_detouredAssembly != null)
                    return _detouredAssembly;
                lock (InternalSyncObject)
                {
                    Assembly assembly = typeof(Microsoft.IdentityModel.Tokens.SecurityTokenHandler).Assembly;
                    isDetourNeeded = assembly.GetName().Version == new Version("3.5.0.0");
                    _detouredAssembly = assembly;
                    Thread.MemoryBarrier();
                }
                return _detouredAssembly;
            }
        }
    }
}
