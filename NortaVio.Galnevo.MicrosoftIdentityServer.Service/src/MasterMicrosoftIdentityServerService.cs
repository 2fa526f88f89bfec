using System;
using System.Reflection;
using Microsoft.IdentityServer.Service.Configuration;

namespace NortaVio.Galnevo.MicrosoftIdentityServer.Service
{
    /// <summary>
    /// Для глобального управления детурированием сборки Microsoft.IdentityServer.Service.
    /// </summary>
    internal class MasterMicrosoftIdentityServerService
    {
        static private object _internalSyncObject;
        static private Assembly _detouredAssembly;

        /// <summary>
        /// Детуринг нужен только для версий сервера 3.5.0.0, 6.3.0.0 и 10.0.0.0; выставляется при первом чтении DetouredAssembly.
        /// </summary>
        internal static bool isDetourNeeded = true;

        internal static Type[] GetDetouredTypes() {
            return new Type[] {
                typeof(CPProtocolGenerator),
                typeof(CPMSISSamlTokenHandlerUtility),
                typeof(CPMSISRsaEncryptionCookieTransform),
            };
        }

        static private object InternalSyncObject {
            get {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object newObject = new object();
                System.Threading.Interlocked.CompareExchange(ref _internalSyncObject,
                                                             newObject,
                                                              null);
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Ссылка на сборку Microsoft.IdentityServer.Service.
        /// </summary>
        internal static Assembly DetouredAssembly {
            get {
                if (_detouredAssembly != null)
                    return _detouredAssembly;
                lock (InternalSyncObject) {
                    Assembly assembly = typeof(ServiceState).Assembly;
                    Version version = assembly.GetName().Version;
                    isDetourNeeded = version == new Version("3.5.0.0") || version == new Version("6.3.0.0") || version == new Version("10.0.0.0");
                    _detouredAssembly = assembly;
                    System.Threading.Thread.MemoryBarrier();
                }
                return _detouredAssembly;
            }
        }
    }
}
