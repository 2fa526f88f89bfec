/*
 * Replaces ChannelFactory's OnOpen and EnsureSecurityCredentialsManager with versions that switch
 * an endpoint's binding to a GOST algorithm suite when its certificates are GOST ones. InitDetours
 * hands both method names to DetourHelper together with the ChannelFactory type found in
 * MasterServiceModel.DetouredAssembly. Each replacement does its GOST step and calls its ...Old
 * counterpart, which does no work of its own when DetourHelper.NormalOldCalled reports true. The
 * certificate checks run in the order GOST, GOST 2012-256, GOST 2012-512, and the first that
 * matches picks the suite. SetGostAlgorithmSuite changes only suites still at the default and
 * recurses into issuer bindings of federation and custom bindings.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using NortaVio.Galnevo.NetDetours;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;


namespace NortaVio.Galnevo.ServiceModel
{
    // Этот класс для перехватывания вызова System.ServiceModel.ChannelFactory
    internal class CPChannelFactory : ChannelFactory
    {
        private static object _internalSyncObject;

        /// <summary>
        /// One lock object shared by every reflective lookup in this class; it is created lazily
        /// and published with CompareExchange so all threads see the same instance.
        /// </summary>
        private static object InternalSyncObject {
            get {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object o = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        private static Type _originalType;

        /// <summary>
        /// Found only in the detoured assembly; GetType with throwOnError true raises
        /// TypeLoadException rather than returning null.
        /// </summary>
        internal static Type OriginalType {
            get {
                if (_originalType != null)
                    return _originalType;
                bool lockTaken = false;
                try {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    Assembly assemblySvcModel = MasterServiceModel.DetouredAssembly;
                    _originalType = assemblySvcModel.GetType("System.ServiceModel.ChannelFactory", true);
                    Thread.MemoryBarrier();
                } finally {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _originalType;
            }
        }

        /// <summary>
        /// Инициализирует перехват всех методов в подменяемом типе.
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // Both names passed here are also methods defined in this class, paired with the
            // ChannelFactory methods of the same name.
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPChannelFactory));
            dh.MakeOneDetourMethod("OnOpen");
            dh.MakeOneDetourMethod("EnsureSecurityCredentialsManager");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // Only OnOpen's address is returned, although InitDetours also registers
            // EnsureSecurityCredentialsManager.
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPChannelFactory));
            return dh.GetProcAddress("OnOpen");
        }

        private static MethodInfo _ServiceEndpointMethodInfo;

        /// <summary>
        /// Reflects the public Endpoint getter; the error text names OnOpen because OnOpen is where
        /// this getter is read.
        /// </summary>
        private static MethodInfo ServiceEndpointMethodInfo {
            get {
                if (_ServiceEndpointMethodInfo != null)
                    return _ServiceEndpointMethodInfo;
                bool lockTaken = false;
                try {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    _ServiceEndpointMethodInfo = OriginalType.GetMethod("get_Endpoint",
                        BindingFlags.Instance | BindingFlags.Public);
                    if (_ServiceEndpointMethodInfo == null) {
                        throw new CryptographicException(string.Format(Properties.Resources.Culture,
                            Properties.Resources.Cryptography_IncompatibleFramework,
                            "ChannelFactory", "OnOpen(TimeSpan timeout)"));
                    }
                    Thread.MemoryBarrier();
                } finally {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _ServiceEndpointMethodInfo;
            }
        }

        /// <summary>
        /// Every read is a fresh reflective Invoke on this instance, so OnOpen can make up to four
        /// calls to the getter.
        /// </summary>
        private ServiceEndpoint EndpointD {
            get {
                return (ServiceEndpoint)ServiceEndpointMethodInfo.Invoke(
                    this, new object[] {});
            }
        }

        /// <summary>
        /// The Old call runs first, so the checks, which also look at the endpoint's
        /// SecurityCredentialsManager behavior, see the state that call leaves behind. A null
        /// Binding skips every branch and nothing changes.
        /// </summary>
        [SecuritySafeCritical]
        private void EnsureSecurityCredentialsManager(ServiceEndpoint endpoint)
        {
            DetourTraceHelper.CallIgnore();
            EnsureSecurityCredentialsManagerOld(endpoint);
            // The first check that returns true wins; a certificate that passes both the GOST test
            // and a 2012 test gets GostAlgorithmSuite.BasicGost.
            if (endpoint.Binding != null && IsGostIdentity(endpoint))
                SetGostAlgorithmSuite(endpoint.Binding, GostAlgorithmSuite.BasicGost);
            else if (endpoint.Binding != null && IsGost2012_256Identity(endpoint))
                SetGostAlgorithmSuite(endpoint.Binding, Gost2012_256AlgorithmSuite.BasicGost);
            else if (endpoint.Binding != null && IsGost2012_512Identity(endpoint))
                SetGostAlgorithmSuite(endpoint.Binding, Gost2012_512AlgorithmSuite.BasicGost);
            DetourTraceHelper.CallSuccess();
        }

        /// <summary>
        /// NoInlining keeps this a separate call target. When NormalOldCalled returns true it
        /// returns at once; otherwise it writes a critical trace and throws OldCalledException
        /// naming ChannelFactory.EnsureSecurityCredentialsManager.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        private void EnsureSecurityCredentialsManagerOld(ServiceEndpoint endpoint)
        {
            if (DetourHelper.NormalOldCalled())
                return;
            OldCalledException ex = new OldCalledException("ChannelFactory.EnsureSecurityCredentialsManager");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        /// <summary>
        /// Unlike EnsureSecurityCredentialsManager, the suite is set before OnOpenOld runs, so the
        /// open that follows already sees the GOST suite. A non-null endpoint with a null Binding
        /// still reaches SetGostAlgorithmSuite, which returns at once for null. When no check
        /// matches, the call is traced as ignored and OnOpenOld runs unchanged.
        /// </summary>
        [SecuritySafeCritical]
        protected void OnOpen(TimeSpan timeout)
        {
            DetourTraceHelper.Call();
            if (EndpointD != null && IsGostIdentity(EndpointD)) {
                DetourTraceHelper.Call();
                SetGostAlgorithmSuite(EndpointD.Binding, GostAlgorithmSuite.BasicGost);
            } else if (EndpointD != null && IsGost2012_256Identity(EndpointD)) {
                DetourTraceHelper.Call();
                SetGostAlgorithmSuite(EndpointD.Binding, Gost2012_256AlgorithmSuite.BasicGost);
            } else if (EndpointD != null && IsGost2012_512Identity(EndpointD)) {
                DetourTraceHelper.Call();
                SetGostAlgorithmSuite(EndpointD.Binding, Gost2012_512AlgorithmSuite.BasicGost);
            } else {
                DetourTraceHelper.CallIgnore();
            }
            OnOpenOld(timeout);
            DetourTraceHelper.CallSuccess();
        }

        /// <summary>
        /// Same pattern as EnsureSecurityCredentialsManagerOld: it returns quietly when
        /// NormalOldCalled is true, and otherwise traces and throws OldCalledException naming
        /// ChannelFactory.OnOpen.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        protected void OnOpenOld(TimeSpan timeout)
        {
            if (DetourHelper.NormalOldCalled())
                return;
            OldCalledException ex = new OldCalledException("ChannelFactory.OnOpen");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
        
        /// <summary>
        /// ChannelFactory declares CreateDescription abstract, so this class must override it; this
        /// override returns null.
        /// </summary>
        protected override ServiceEndpoint CreateDescription()
        {
            return null;
        }

        /// <summary>
        /// Если endpoint является GOST-идентичностью, возвращает true.
        /// </summary>
        private bool IsGostIdentity(ServiceEndpoint endpoint)
        {
            if (endpoint.Address != null && endpoint.Address.Identity != null &&
                endpoint.Address.Identity is X509CertificateEndpointIdentity) {
                X509CertificateEndpointIdentity x509Id = endpoint.Address.Identity as X509CertificateEndpointIdentity;
                foreach (X509Certificate2 cer in x509Id.Certificates) {
                    if (CryptoHelper.IsGostCertificate(cer))
                        return true;
                }
            }
            // Find is called twice, once for the test and once to fetch the same behavior.
            if (endpoint.Behaviors.Find<SecurityCredentialsManager>() != null) {
                SecurityCredentialsManager scm = endpoint.Behaviors.Find<SecurityCredentialsManager>();
                if (scm is ClientCredentials &&
                    CryptoHelper.IsGostCertificate((scm as ClientCredentials).ClientCertificate.Certificate))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same two-step test as IsGostIdentity, using CryptoHelper.IsGost2012_256Certificate.
        /// </summary>
        private bool IsGost2012_256Identity(ServiceEndpoint endpoint)
        {
            if (endpoint.Address != null && endpoint.Address.Identity != null &&
                endpoint.Address.Identity is X509CertificateEndpointIdentity) {
                X509CertificateEndpointIdentity x509Id = endpoint.Address.Identity as X509CertificateEndpointIdentity;
                foreach (X509Certificate2 cer in x509Id.Certificates) {
                    if (CryptoHelper.IsGost2012_256Certificate(cer))
                        return true;
                }
            }
            if (endpoint.Behaviors.Find<SecurityCredentialsManager>() != null) {
                SecurityCredentialsManager scm = endpoint.Behaviors.Find<SecurityCredentialsManager>();
                if (scm is ClientCredentials &&
                    CryptoHelper.IsGost2012_256Certificate((scm as ClientCredentials).ClientCertificate.Certificate))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same two-step test as IsGostIdentity, using CryptoHelper.IsGost2012_512Certificate.
        /// </summary>
        private bool IsGost2012_512Identity(ServiceEndpoint endpoint)
        {
            if (endpoint.Address != null && endpoint.Address.Identity != null &&
                endpoint.Address.Identity is X509CertificateEndpointIdentity) {
                X509CertificateEndpointIdentity x509Id = endpoint.Address.Identity as X509CertificateEndpointIdentity;
                foreach (X509Certificate2 cer in x509Id.Certificates) {
                    if (CryptoHelper.IsGost2012_512Certificate(cer))
                        return true;
                }
            }
            if (endpoint.Behaviors.Find<SecurityCredentialsManager>() != null) {
                SecurityCredentialsManager scm = endpoint.Behaviors.Find<SecurityCredentialsManager>();
                if (scm is ClientCredentials &&
                    CryptoHelper.IsGost2012_512Certificate((scm as ClientCredentials).ClientCertificate.Certificate))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gives the binding used to reach the token issuer. For federation bindings that is
        /// Security.Message.IssuerBinding; for a custom binding it is the IssuerBinding of its
        /// single issued-token parameter. Any other binding type returns false.
        /// </summary>
        private bool TryFindInnerBinding(Binding b, out Binding innerBinding)
        {
            innerBinding = null;
            if (b is WSFederationHttpBinding || b is WS2007FederationHttpBinding) {
                // NOTE : the reason we do not check for null and return false here is because the default WSFederationHttpBinding in
                // config does not set the IssuerBinding. However, the IssuerBinding will get set later during EndpointLoader.LoadEndpoint
                // through ApplyConfiguration. There is a check later on that would make sure that the IssuerBinding is not null through
                // ValidateClientCredentialsSecurityMode
                innerBinding = (b as WSFederationHttpBinding).Security.Message.IssuerBinding;
                if (innerBinding == null) {
                    return false;
                }
            } else if (b is CustomBinding) {
                // look inside for a security binding element to see if the factory holding it provided a custom binding
                SecurityBindingElement sbe = (b as CustomBinding).Elements.Find<SecurityBindingElement>();
                SupportingTokenParameters st = sbe.EndpointSupportingTokenParameters;

                // unable to find an inner binding if the service is using signed or endorsing tokens
                if (st.Signed.Count != 0 ||
                    ((st.SignedEncrypted.Count == 0) && (st.Endorsing.Count == 0)) ||
                    (st.SignedEndorsing.Count != 0)) {
                    return false;
                }

                // the federated bindings store their information as CustomBindingElements with IssuedSecurityTokenParameters
                IssuedSecurityTokenParameters ist = null;
                // If both lists hold tokens, or either holds more than one, neither branch runs
                // and the method returns true with innerBinding still null. SetGostAlgorithmSuite
                // then returns at once for that null.
                if (st.SignedEncrypted.Count == 1 && st.Endorsing.Count == 0) {
                    ist = st.SignedEncrypted[0] as IssuedSecurityTokenParameters;
                    if (ist == null || ist.IssuerBinding == null) {
                        return false;
                    }

                    innerBinding = ist.IssuerBinding;
                } else if (st.Endorsing.Count == 1 && st.SignedEncrypted.Count == 0) {
                    ist = st.Endorsing[0] as IssuedSecurityTokenParameters;
                    if (ist == null || ist.IssuerBinding == null) {
                        return false;
                    }

                    innerBinding = ist.IssuerBinding;
                }
            } else {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces the suite only while it still equals SecurityAlgorithmSuite.Default, so a suite
        /// set in config or code is kept. The first matching binding type handles the call and
        /// returns; a non-default suite on a standard binding falls through the later tests without
        /// any change.
        /// </summary>
        private void SetGostAlgorithmSuite(Binding b, SecurityAlgorithmSuite gostAlgorithmSuite)
        {
            if (b == null) {
                return;
            }

            // Each standard binding sets Security.Message.AlgorithmSuite and returns, with no
            // issuer binding to follow.
            if (b is BasicHttpBinding && (b as BasicHttpBinding).Security.Message.AlgorithmSuite == SecurityAlgorithmSuite.Default) {
                (b as BasicHttpBinding).Security.Message.AlgorithmSuite = gostAlgorithmSuite;
                DetourTraceHelper.CallSuccess();
                return;
            }

            if (b is NetTcpBinding && (b as NetTcpBinding).Security.Message.AlgorithmSuite == SecurityAlgorithmSuite.Default) {
                (b as NetTcpBinding).Security.Message.AlgorithmSuite = gostAlgorithmSuite;
                DetourTraceHelper.CallSuccess();
                return;
            }

            if (b is WSDualHttpBinding && (b as WSDualHttpBinding).Security.Message.AlgorithmSuite == SecurityAlgorithmSuite.Default) {
                (b as WSDualHttpBinding).Security.Message.AlgorithmSuite = gostAlgorithmSuite;
                DetourTraceHelper.CallSuccess();
                return;
            }

            // WS2007HttpBinding derives from WSHttpBinding, so it is handled here too.
            if (b is WSHttpBinding && (b as WSHttpBinding).Security.Message.AlgorithmSuite == SecurityAlgorithmSuite.Default) {
                (b as WSHttpBinding).Security.Message.AlgorithmSuite = gostAlgorithmSuite;
                DetourTraceHelper.CallSuccess();
                return;
            }

            Binding innerBinding = null;
            // Also covers WS2007FederationHttpBinding. After the outer suite is set, the issuer
            // binding gets the same suite through a recursive call, which applies the same
            // default-only rule.
            if (b is WSFederationHttpBinding && (b as WSFederationHttpBinding).Security.Message.AlgorithmSuite == SecurityAlgorithmSuite.Default) {
                (b as WSFederationHttpBinding).Security.Message.AlgorithmSuite = gostAlgorithmSuite;
                DetourTraceHelper.CallSuccess();
                if (TryFindInnerBinding(b, out innerBinding)) {
                    SetGostAlgorithmSuite(innerBinding, gostAlgorithmSuite);
                }
                return;
            }

            // For a custom binding, the SecurityBindingElement's DefaultAlgorithmSuite is what
            // changes. The method returns here whether or not an element was found or changed.
            if (b is CustomBinding) {
                SecurityBindingElement sbe = (b as CustomBinding).Elements.Find<SecurityBindingElement>();
                if (sbe != null) {
                    // we hit this deep within the case where you have federation binding in config with a customized security binding 
                    // at this point all security elements were ripped out of the inner binding so we need to make this change too
                    if (sbe.DefaultAlgorithmSuite == SecurityAlgorithmSuite.Default) {
                        sbe.DefaultAlgorithmSuite = gostAlgorithmSuite;
                        if (TryFindInnerBinding(b, out innerBinding)) {
                            SetGostAlgorithmSuite(innerBinding, gostAlgorithmSuite);
                        }
                        DetourTraceHelper.CallSuccess();
                    }
                }
                return;
            }
        }
    }
}
