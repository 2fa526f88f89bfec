/*
 * Replaces a non-public binding-setup method of a host-assembly type so that, after the normal
 * setup, IssuedTokenWSTrustBinding endpoints get a GOST algorithm suite that matches the service
 * certificate. The source, replacement and fallback methods are found as MethodInfo objects with
 * exact parameter lists. Each is cached once under the shared lock, and InitDetours hands all
 * three to DetourHelper. The replacement calls CreateIssuedTokenWSTrustBindingOld first and only
 * then walks the host's endpoint descriptions.
 */
using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Channels;
using Microsoft.IdentityModel.Web.Configuration;
using Microsoft.IdentityModel.Web;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Claims;
using Microsoft.IdentityModel.SecurityTokenService;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.IdentityModel.Protocols.WSTrust.Bindings;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using NortaVio.Galnevo.ServiceModel;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.MicrosoftIdentityServer.Service
{
    class CPProtocolGenerator
    {

        static private object _internalSyncObject;
        static private Type _originalType;
        static private MethodInfo _srcCreateIssuedTokenWSTrustBinding;
        static private MethodInfo _dstCreateIssuedTokenWSTrustBinding;
        static private MethodInfo _oldCreateIssuedTokenWSTrustBinding;


        /// <summary>
        /// Lazily creates the shared lock with CompareExchange, so all threads use the one object
        /// that won the race. It guards all four cached reflection results.
        /// </summary>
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

        #region Отражение класса-оригинала. 
        /// <summary>
        /// Resolves the host type once and caches it; GetType with true throws instead of caching
        /// null.
        /// </summary>
        internal static Type OriginalType {
            get {
                if (_originalType != null)
                    return _originalType;
                lock (InternalSyncObject) {
                    Assembly detouredAssembly = MasterMicrosoftIdentityServerService.DetouredAssembly;
                    _originalType = detouredAssembly.GetType("Microsoft.IdentityServer.Service.SecurityTokenService.ProtocolGenerator", true);
                    System.Threading.Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }
        #endregion
        #region Включение детурингов
        /// <summary>
        /// All three MethodInfo arguments are evaluated before the call, so a missing signature
        /// throws CryptographicException before any routing is attempted.
        /// </summary>
        internal static void InitDetours() {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper helper = new DetourHelper(OriginalType, typeof(CPProtocolGenerator));
            DetourHelper.MakeOneDetourMethod(SrcCreateIssuedTokenWSTrustBinding,
                                             DstCreateIssuedTokenWSTrustBinding,
                                             OldCreateIssuedTokenWSTrustBinding);
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        #endregion
        #region Получение адреса таблицы ссылок детурящего метода
        /// <summary>
        /// Resolves the source method's address only when detouring is needed; otherwise it returns
        /// an IntPtr of -2 without resolving anything.
        /// </summary>
        internal static IntPtr GetDetouredProcAddress() {
            if (MasterMicrosoftIdentityServerService.isDetourNeeded) {
                return DetourHelper.GetProcAddress(SrcCreateIssuedTokenWSTrustBinding);
            }
            return new IntPtr(-2L);
        }
        #endregion
        #region MethodInfo

        /// <summary>
        /// Looks up the host's private instance method by its full five-parameter signature. Two of
        /// the parameter types are host-internal and are loaded by name, throwing if absent. A null
        /// result, meaning no method with exactly these types, becomes a CryptographicException
        /// tagged "ProtocolGenerator src".
        /// </summary>
        static private MethodInfo SrcCreateIssuedTokenWSTrustBinding {
            get {
                if (_srcCreateIssuedTokenWSTrustBinding != null)
                    return _srcCreateIssuedTokenWSTrustBinding;
                lock (InternalSyncObject) {
                    _srcCreateIssuedTokenWSTrustBinding =
                        OriginalType.GetMethod("CreateIssuedTokenWSTrustBinding",
                                               BindingFlags.NonPublic |
                                               BindingFlags.Instance,
                                               Type.DefaultBinder,
                                               new Type[] { typeof(ServiceHost),
                                                            OriginalType.Assembly.GetType("Microsoft.IdentityServer.Service.Configuration.ServiceState", true),
                                                            OriginalType.Assembly.GetType("Microsoft.IdentityServer.Service.Configuration.TokenIssuanceEndpoint", true),
                                                            typeof(TrustVersion),
                                                            typeof(SecurityMode) },
                                                null);
                    if (_srcCreateIssuedTokenWSTrustBinding == null)
                        throw new CryptographicException(string.Format(Properties.Resources.Culture,
                                                         Properties.Resources.Cryptography_IncompatibleFramework,
                                                         "NortaVio.Galnevo.MicrosoftIdentityServer.Service", "ProtocolGenerator src"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _srcCreateIssuedTokenWSTrustBinding;
            }
        }

        /// <summary>
        /// Finds this class's replacement by name and signature. The two host-internal parameters
        /// are declared as object because those types are only reachable through reflection, so
        /// parameter count and order must stay aligned with the source method.
        /// </summary>
        static private MethodInfo DstCreateIssuedTokenWSTrustBinding {
            get {
                if (_dstCreateIssuedTokenWSTrustBinding != null)
                    return _dstCreateIssuedTokenWSTrustBinding;
                lock (InternalSyncObject) {
                    _dstCreateIssuedTokenWSTrustBinding =
                        Type.GetType("NortaVio.Galnevo.MicrosoftIdentityServer.Service.CPProtocolGenerator", true).GetMethod("CreateIssuedTokenWSTrustBinding",
                                               BindingFlags.NonPublic |
                                               BindingFlags.Instance,
                                               Type.DefaultBinder,
                                               new Type[] { typeof(ServiceHost),
                                                            typeof(object),
                                                            typeof(object),
                                                            typeof(TrustVersion),
                                                            typeof(SecurityMode) },
                                                null);
                    if (_dstCreateIssuedTokenWSTrustBinding == null)
                        throw new CryptographicException(string.Format(Properties.Resources.Culture,
                                                         Properties.Resources.Cryptography_IncompatibleFramework,
                                                         "NortaVio.Galnevo.MicrosoftIdentityServer.Service", "ProtocolGenerator dst"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _dstCreateIssuedTokenWSTrustBinding;
            }
        }

        /// <summary>
        /// Does the same lookup for CreateIssuedTokenWSTrustBindingOld. It must keep the identical
        /// object-typed signature, or the lookup fails with "ProtocolGenerator old".
        /// </summary>
        static private MethodInfo OldCreateIssuedTokenWSTrustBinding {
            get {
                if (_oldCreateIssuedTokenWSTrustBinding != null)
                    return _oldCreateIssuedTokenWSTrustBinding;
                lock (InternalSyncObject) {
                    _oldCreateIssuedTokenWSTrustBinding =
                        Type.GetType("NortaVio.Galnevo.MicrosoftIdentityServer.Service.CPProtocolGenerator", true).GetMethod("CreateIssuedTokenWSTrustBindingOld",
                                               BindingFlags.NonPublic |
                                               BindingFlags.Instance,
                                               Type.DefaultBinder,
                                               new Type[] { typeof(ServiceHost),
                                                            typeof(object),
                                                            typeof(object),
                                                            typeof(TrustVersion),
                                                            typeof(SecurityMode) },
                                                null);
                    if (_oldCreateIssuedTokenWSTrustBinding == null)
                        throw new CryptographicException(string.Format(Properties.Resources.Culture,
                                                         Properties.Resources.Cryptography_IncompatibleFramework,
                                                         "NortaVio.Galnevo.MicrosoftIdentityServer.Service", "ProtocolGenerator old"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _oldCreateIssuedTokenWSTrustBinding;
            }
        }
        #endregion

        #region Методы детурящие методы оригинала

        /// <summary>
        /// Delegates to CreateIssuedTokenWSTrustBindingOld first, so the loops below see whatever
        /// endpoints exist after that call. Only the AlgorithmSuite of IssuedTokenWSTrustBinding
        /// bindings is changed; other bindings and non-GOST certificates are left as they are.
        /// </summary>
        private void CreateIssuedTokenWSTrustBinding(ServiceHost host,
                                                     object serviceState,
                                                     object endpoint,
                                                     TrustVersion trustVersion,
                                                     SecurityMode securityMode) {

            DetourTraceHelper.Call();
            CreateIssuedTokenWSTrustBindingOld(host, serviceState, endpoint, trustVersion, securityMode);
            // Отдельно обработаем случай, когда серверный сертификат ГОСТ.
            if (CryptoHelper.IsGostCertificate(CPServiceState.CurrentServiceCertificate)) {
                foreach (ServiceEndpoint se in ((ServiceHost)host).Description.Endpoints) {
                    if (se.Binding is IssuedTokenWSTrustBinding) {
                        // Замена алгоритма на - GOST-Basic
                        ((IssuedTokenWSTrustBinding)se.Binding).AlgorithmSuite = GostAlgorithmSuite.BasicGost;
                    }
                }
            }
            // Отдельно обработаем случай, когда серверный сертификат ГОСТ2012_256.
            if (CryptoHelper.IsGost2012_256Certificate(CPServiceState.CurrentServiceCertificate)) {
                foreach (ServiceEndpoint se in ((ServiceHost)host).Description.Endpoints) {
                    if (se.Binding is IssuedTokenWSTrustBinding) {
                        // Замена алгоритма на - GOST-Basic
                        ((IssuedTokenWSTrustBinding)se.Binding).AlgorithmSuite = Gost2012_256AlgorithmSuite.BasicGost;
                    }
                }
            }
            // Отдельно обработаем случай, когда серверный сертификат ГОСТ2012_512.
            if (CryptoHelper.IsGost2012_512Certificate(CPServiceState.CurrentServiceCertificate)) {
                foreach (ServiceEndpoint se in ((ServiceHost)host).Description.Endpoints) {
                    if (se.Binding is IssuedTokenWSTrustBinding) {
                        // Замена алгоритма на - GOST-Basic
                        ((IssuedTokenWSTrustBinding)se.Binding).AlgorithmSuite = Gost2012_512AlgorithmSuite.BasicGost;
                    }
                }
            }
            DetourTraceHelper.CallSuccess();
        }

        /// <summary>
        /// Follows the same NoInlining fallback pattern: it returns at once when NormalOldCalled
        /// reports true, and otherwise logs and throws OldCalledException.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CreateIssuedTokenWSTrustBindingOld(ServiceHost host, object serviceState, object endpoint, TrustVersion trustVersion, SecurityMode securityMode) {
            if (DetourHelper.NormalOldCalled())
                return;
            OldCalledException ex = new OldCalledException("CreateIssuedTokenWSTrustBinding");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
        #endregion
    }
}
