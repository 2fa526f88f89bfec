using System;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.ServiceModel;
using System.Threading;

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// Для глобального управления детурированием сборки System.ServiceModel.
    /// </summary>
    internal class MasterServiceModel
    {
        private static object _internalSyncObject;
        private static Assembly _detouredAssembly;
        private static Assembly _identityModelAssembly;

        /// <summary>
        /// Starts as true: every listed type is tried on any framework; a type whose host is
        /// missing fails in its own InitDetours.
        /// </summary>
        internal static bool isDetourNeeded = true;

        /// <summary>
        /// Every class of this assembly that redirects framework methods.
        /// </summary>
        internal static Type[] GetDetouredTypes()
        {
            return new Type[]
            {
                typeof(GostAlgorithmSuite),
                typeof(Gost2012_256AlgorithmSuite),
                typeof(Gost2012_512AlgorithmSuite),
                typeof(CPSecurityAlgorithmSuiteConverter),
                typeof(CPWSSecurityPolicy),
                typeof(CPSecurityPolicy11),
                typeof(CPChannelFactory),
                typeof(CPServiceHostBase),
                typeof(CPSecurityUtils),
                typeof(CPCryptoHelper),
                typeof(CPSendSecurityHeader),
                typeof(CPInitiatorSessionSymmetricMessageSecurityProtocol),
                typeof(CPAcceptorSessionSymmetricMessageSecurityProtocol),
                typeof(CPSymmetricSecurityProtocol),
                typeof(CPAggregateSecurityHeaderTokenResolver),
                typeof(CPWrappedKeyTokenEntry),
                typeof(CPWrappedKeySecurityToken),
                typeof(CPDerivedKeySecurityToken),
                typeof(CPDerivedKeyCachingSecurityTokenSerializer),
                typeof(CPSecurityContextSecurityToken),
                typeof(CPSecurityContextTokenCache),
                typeof(CPWrappedTokenCache),
                typeof(CPSecuritySessionSecurityTokenAuthenticator),
                typeof(CPSecuritySessionSecurityTokenProvider),
                typeof(CPWSTrustDriver),
                typeof(CPWSTrustChannel),
                typeof(CPSspiNegotiationTokenAuthenticator),
                typeof(CPSspiNegotiationTokenProviderState),
            };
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
        /// Ссылка на сборку System.ServiceModel.
        /// </summary>
        internal static Assembly DetouredAssembly
        {
            get
            {
                if (_detouredAssembly != null)
                    return _detouredAssembly;
                lock (InternalSyncObject)
                {
                    _detouredAssembly = typeof(ServiceHost).Assembly;
                    Thread.MemoryBarrier();
                }
                return _detouredAssembly;
            }
        }

        /// <summary>
        /// Ссылка на сборку System.IdentityModel.
        /// </summary>
        internal static Assembly IdentityModelAssembly
        {
            get
            {
                if (_identityModelAssembly != null)
                    return _identityModelAssembly;
                lock (InternalSyncObject)
                {
                    _identityModelAssembly = typeof(SecurityToken).Assembly;
                    Thread.MemoryBarrier();
                }
                return _identityModelAssembly;
            }
        }
    }
}
