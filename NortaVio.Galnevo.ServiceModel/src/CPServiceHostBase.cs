/*
 * Switches a service host's default message-security algorithms to GOST ones when its service
 * certificate is a GOST certificate. The framework's ServiceHostBase.OnOpen is replaced by the
 * OnOpen method here. It checks the certificate, passes every endpoint binding to
 * SetGostAlgorithmSuite and only then calls the OnOpenOld stub. SetGostAlgorithmSuite handles the
 * standard bindings and custom bindings. It also follows issuer bindings found by
 * TryFindInnerBinding and secure-conversation bootstrap elements, so that nested channels get the
 * same suite. At each level, the suite is replaced only where it still equals
 * SecurityAlgorithmSuite.Default.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;

namespace NortaVio.Galnevo.ServiceModel
{
    using NetDetours;
    using System;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.ServiceModel;
    using System.ServiceModel.Configuration;

    internal class CPServiceHostBase : ServiceHost
    {
        /// <summary>
        /// The framework type here is public, so typeof is enough, and no reflection lookup or lock
        /// is needed as in the other detoured types.
        /// </summary>
        internal static Type OriginalType
        {
            get{ return typeof(System.ServiceModel.ServiceHostBase);}
        }

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();

            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(CPServiceHostBase));
            // Only OnOpen is intercepted. The private method below has the same name and takes a
            // single TimeSpan parameter.
            detourHelper.MakeOneDetourMethod("OnOpen");

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // Builds a new helper over the same two types and returns the address it reports for
            // OnOpen.
            return new DetourHelper(OriginalType, typeof (CPServiceHostBase)).GetProcAddress("OnOpen");
        }

        [SecuritySafeCritical]
        private void OnOpen(TimeSpan timeout)
        {
            DetourTraceHelper.Call();
            // Because && binds tighter than ||, this reads: credentials are null, or all three
            // GOST checks fail. For example, a certificate for which every check returns false
            // sends the call to the stub, and no binding is changed.
            if (this.Credentials == null 
                || !CryptoHelper.IsGostCertificate(this.Credentials.ServiceCertificate.Certificate) 
                && !CryptoHelper.IsGost2012_256Certificate(this.Credentials.ServiceCertificate.Certificate)
                && !CryptoHelper.IsGost2012_512Certificate(this.Credentials.ServiceCertificate.Certificate))
            {
                DetourTraceHelper.CallIgnore();
                OnOpenOld(timeout);
                DetourTraceHelper.CallSuccess();
                return;
            }
            // The bindings are changed in place before OnOpenOld runs, so the host opens with the
            // GOST suites already set.
            foreach (var endpoint in this.Description.Endpoints)
            {
                SetGostAlgorithmSuite(endpoint.Binding);
            }
            OnOpenOld(timeout);
            DetourTraceHelper.CallSuccess();
        }

        [SecurityCritical]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnOpenOld(TimeSpan timeout)
        {
            // Returns normally only when DetourHelper.NormalOldCalled() reports true. Otherwise
            // the call is traced as critical and an OldCalledException naming
            // ServiceHostBase.OnOpen is thrown.
            if (DetourHelper.NormalOldCalled()) return;
            var ex = new OldCalledException("ServiceHostBase.OnOpen");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        /// <summary>
        /// Finds the binding used to reach a token issuer so that it can be given the same suite.
        /// The result is true only when innerBinding may be handed on to SetGostAlgorithmSuite.
        /// </summary>
        private bool TryFindInnerBinding(Binding originalBinding, out Binding innerBinding)
        {
            innerBinding = null;
            var wsFederationHttpBinding = originalBinding as WSFederationHttpBinding;
            // WS2007FederationHttpBinding derives from WSFederationHttpBinding, so the cast on the
            // next line works for both types, and the issuer binding comes from Security.Message.
            if (wsFederationHttpBinding != null || originalBinding is WS2007FederationHttpBinding)
            {
                innerBinding = (originalBinding as WSFederationHttpBinding).Security.Message.IssuerBinding;
                if (innerBinding == null) return false;
                return true;
            }
            var customBinding = originalBinding as CustomBinding;
            if (customBinding == null) return false;
            var securityBindingElement = customBinding.Elements.Find<SecurityBindingElement>();
            // Only endpoint-level supporting tokens are examined. Operation-level ones are not.
            SupportingTokenParameters supportingTokenParameters = securityBindingElement.EndpointSupportingTokenParameters;
            // A custom binding qualifies only with no signed and no signed-endorsing tokens and at
            // least one signed-encrypted or endorsing token. For example, Signed 0,
            // SignedEncrypted 0, Endorsing 1 and SignedEndorsing 0 pass this test and take the
            // Endorsing branch below, while Signed 1 returns false at once.
            if (supportingTokenParameters.Signed.Count != 0
                || (supportingTokenParameters.SignedEncrypted.Count == 0 && supportingTokenParameters.Endorsing.Count == 0)
                || supportingTokenParameters.SignedEndorsing.Count != 0)
                return false;
            IssuedSecurityTokenParameters issuedSecurityTokenParameters = null;
            if (supportingTokenParameters.SignedEncrypted.Count == 1
                && supportingTokenParameters.Endorsing.Count == 0)
            {
                // A single signed-encrypted token must be an IssuedSecurityTokenParameters with an
                // IssuerBinding. Otherwise there is nothing to follow.
                issuedSecurityTokenParameters =
                    supportingTokenParameters.SignedEncrypted[0] as
                        IssuedSecurityTokenParameters;
                if (issuedSecurityTokenParameters == null || issuedSecurityTokenParameters.IssuerBinding == null) return false;
                innerBinding = issuedSecurityTokenParameters.IssuerBinding;
            }
            else if (supportingTokenParameters.Endorsing.Count == 1
                && supportingTokenParameters.SignedEncrypted.Count == 0)
            {
                issuedSecurityTokenParameters = supportingTokenParameters.Endorsing[0] as
                    IssuedSecurityTokenParameters;
                if (issuedSecurityTokenParameters == null || issuedSecurityTokenParameters.IssuerBinding == null) return false;
                innerBinding = issuedSecurityTokenParameters.IssuerBinding;
            }
            // When the counts fit neither single-token branch, true is still returned with
            // innerBinding null. An example is one signed-encrypted token together with one
            // endorsing token. SetGostAlgorithmSuite then matches no binding type and changes
            // nothing.
            return true;
        }

        /// <summary>
        /// Sets the GOST suite on one binding according to its concrete type. The types are checked
        /// in a fixed order, and the method returns after the first standard binding that matches
        /// with a default suite. Within each branch the three certificate checks are separate ifs,
        /// so if more than one were true, the last assignment (Gost2012_512) would stay. Every
        /// replacement is the BasicGost member of the matching suite class.
        /// </summary>
        private void SetGostAlgorithmSuite(Binding originalBinding)
        {
            BasicHttpBinding basicHttpBinding = originalBinding as BasicHttpBinding;
            // A BasicHttpBinding whose suite is not the default fails this test and falls through.
            // Every later check casts to an unrelated type, so the binding is left unchanged.
            if (basicHttpBinding != null
                && basicHttpBinding.Security.Message.AlgorithmSuite == SecurityAlgorithmSuite.Default)
            {
                if (CryptoHelper.IsGostCertificate(this.Credentials.ServiceCertificate.Certificate))
                {
                    basicHttpBinding.Security.Message.AlgorithmSuite = GostAlgorithmSuite.BasicGost;
                }
                if (CryptoHelper.IsGost2012_256Certificate(this.Credentials.ServiceCertificate.Certificate))
                {
                    basicHttpBinding.Security.Message.AlgorithmSuite = Gost2012_256AlgorithmSuite.BasicGost;
                }
                if (CryptoHelper.IsGost2012_512Certificate(this.Credentials.ServiceCertificate.Certificate))
                {
                    basicHttpBinding.Security.Message.AlgorithmSuite = Gost2012_512AlgorithmSuite.BasicGost;
                }
                // CallSuccess is traced once for each binding handled here, on top of the trace
                // OnOpen writes after the host opens.
                DetourTraceHelper.CallSuccess();
                return;
            }
            // For NetTcpBinding the suite is likewise replaced only when it is the default, and
            // the same three certificate checks decide the replacement.
            NetTcpBinding netTcpBinding = originalBinding as NetTcpBinding;
            if (netTcpBinding != null
                && netTcpBinding.Security.Message.AlgorithmSuite == SecurityAlgorithmSuite.Default)
            {
                if (CryptoHelper.IsGostCertificate(this.Credentials.ServiceCertificate.Certificate))
                {
                    netTcpBinding.Security.Message.AlgorithmSuite = GostAlgorithmSuite.BasicGost;
                }
                if (CryptoHelper.IsGost2012_256Certificate(this.Credentials.ServiceCertificate.Certificate))
                {
                    netTcpBinding.Security.Message.AlgorithmSuite = Gost2012_256AlgorithmSuite.BasicGost;
                }
                if (CryptoHelper.IsGost2012_512Certificate(this.Credentials.ServiceCertificate.Certificate))
                {
                    netTcpBinding.Security.Message.AlgorithmSuite = Gost2012_512AlgorithmSuite.BasicGost;
                }
                DetourTraceHelper.CallSuccess();
                return;
            }
            // The duplex HTTP binding follows the same rule: a default suite only, and the last
            // matching certificate check wins.
            WSDualHttpBinding wsDualHttpBinding = originalBinding as WSDualHttpBinding;
            if (wsDualHttpBinding != null
                && wsDualHttpBinding.Security.Message.AlgorithmSuite == SecurityAlgorithmSuite.Default)
            {
                if (CryptoHelper.IsGostCertificate(this.Credentials.ServiceCertificate.Certificate))
                {
                    wsDualHttpBinding.Security.Message.AlgorithmSuite = GostAlgorithmSuite.BasicGost;
                }
                if (CryptoHelper.IsGost2012_256Certificate(this.Credentials.ServiceCertificate.Certificate))
                {
                    wsDualHttpBinding.Security.Message.AlgorithmSuite = Gost2012_256AlgorithmSuite.BasicGost;
                }
                if (CryptoHelper.IsGost2012_512Certificate(this.Credentials.ServiceCertificate.Certificate))
                {
                    wsDualHttpBinding.Security.Message.AlgorithmSuite = Gost2012_512AlgorithmSuite.BasicGost;
                }
                DetourTraceHelper.CallSuccess();
                return;
            }
            // WS2007HttpBinding derives from WSHttpBinding, so it is handled by this branch as
            // well.
            WSHttpBinding wsHttpBinding = originalBinding as WSHttpBinding;
            if (wsHttpBinding != null
                && wsHttpBinding.Security.Message.AlgorithmSuite == SecurityAlgorithmSuite.Default)
            {
                if (CryptoHelper.IsGostCertificate(this.Credentials.ServiceCertificate.Certificate))
                {
                    wsHttpBinding.Security.Message.AlgorithmSuite = GostAlgorithmSuite.BasicGost;
                }
                if (CryptoHelper.IsGost2012_256Certificate(this.Credentials.ServiceCertificate.Certificate))
                {
                    wsHttpBinding.Security.Message.AlgorithmSuite = Gost2012_256AlgorithmSuite.BasicGost;
                }
                if (CryptoHelper.IsGost2012_512Certificate(this.Credentials.ServiceCertificate.Certificate))
                {
                    wsHttpBinding.Security.Message.AlgorithmSuite = Gost2012_512AlgorithmSuite.BasicGost;
                }
                DetourTraceHelper.CallSuccess();
                return;
            }
            // Federation is the only standard binding whose nested issuer binding is followed.
            // After its own suite is set, the issuer binding goes through this same method, with
            // the same certificate checks.
            WSFederationHttpBinding wsFederationHttpBinding = originalBinding as WSFederationHttpBinding;
            if (wsFederationHttpBinding != null
                && wsFederationHttpBinding.Security.Message.AlgorithmSuite == SecurityAlgorithmSuite.Default)
            {
                if (CryptoHelper.IsGostCertificate(this.Credentials.ServiceCertificate.Certificate))
                {
                    wsFederationHttpBinding.Security.Message.AlgorithmSuite = GostAlgorithmSuite.BasicGost;
                }
                if (CryptoHelper.IsGost2012_256Certificate(this.Credentials.ServiceCertificate.Certificate))
                {
                    wsFederationHttpBinding.Security.Message.AlgorithmSuite = Gost2012_256AlgorithmSuite.BasicGost;
                }
                if (CryptoHelper.IsGost2012_512Certificate(this.Credentials.ServiceCertificate.Certificate))
                {
                    wsFederationHttpBinding.Security.Message.AlgorithmSuite = Gost2012_512AlgorithmSuite.BasicGost;
                }
                DetourTraceHelper.CallSuccess();
                Binding innerBinding = null;
                if (TryFindInnerBinding(originalBinding, out innerBinding)) SetGostAlgorithmSuite(innerBinding);
                return;
            }
            // Custom bindings keep the suite in their SecurityBindingElement's
            // DefaultAlgorithmSuite. A custom binding without such an element, or with a suite
            // that is not the default, is left unchanged, and none of its nested parts are
            // visited.
            CustomBinding customBinding = originalBinding as
                CustomBinding;
            if (customBinding != null)
            {
                SecurityBindingElement securityBindingElement = customBinding.Elements.Find<SecurityBindingElement>();
                if (securityBindingElement != null
                    && securityBindingElement.DefaultAlgorithmSuite == SecurityAlgorithmSuite.Default)
                {
                    if (CryptoHelper.IsGostCertificate(this.Credentials.ServiceCertificate.Certificate))
                    {
                        securityBindingElement.DefaultAlgorithmSuite = GostAlgorithmSuite.BasicGost;
                    }
                    if (CryptoHelper.IsGost2012_256Certificate(this.Credentials.ServiceCertificate.Certificate))
                    {
                        securityBindingElement.DefaultAlgorithmSuite = Gost2012_256AlgorithmSuite.BasicGost;
                    }
                    if (CryptoHelper.IsGost2012_512Certificate(this.Credentials.ServiceCertificate.Certificate))
                    {
                        securityBindingElement.DefaultAlgorithmSuite = Gost2012_512AlgorithmSuite.BasicGost;
                    }
                    Binding innerBinding = null;
                    // The recursive call handles the issuer binding of a single issued supporting
                    // token. For example, a custom binding with one endorsing
                    // IssuedSecurityTokenParameters whose IssuerBinding is a WSHttpBinding gets
                    // that WSHttpBinding switched too.
                    if (TryFindInnerBinding(originalBinding, out innerBinding)) SetGostAlgorithmSuite(innerBinding);
                    SymmetricSecurityBindingElement symmetricSecurityBindingElement = securityBindingElement as 
                        SymmetricSecurityBindingElement;
                    // With symmetric security, secure conversation shows up as the protection
                    // token. Its bootstrap security binding element then gets the GOST suite as
                    // well. Unlike the outer element, its current suite is not compared with the
                    // default first.
                    if (symmetricSecurityBindingElement != null)
                    {
                        SecureConversationSecurityTokenParameters secureConversationSecurityTokenParameters
                            = symmetricSecurityBindingElement
                                .ProtectionTokenParameters as
                                    SecureConversationSecurityTokenParameters;
                        if (secureConversationSecurityTokenParameters != null
                            && secureConversationSecurityTokenParameters.BootstrapSecurityBindingElement != null)
                        {
                            if (CryptoHelper.IsGostCertificate(this.Credentials.ServiceCertificate.Certificate))
                            {
                                secureConversationSecurityTokenParameters.BootstrapSecurityBindingElement
                                    .DefaultAlgorithmSuite =
                                    GostAlgorithmSuite.BasicGost;
                            }
                            if (CryptoHelper.IsGost2012_256Certificate(this.Credentials.ServiceCertificate.Certificate))
                            {
                                secureConversationSecurityTokenParameters.BootstrapSecurityBindingElement
                                    .DefaultAlgorithmSuite =
                                    Gost2012_256AlgorithmSuite.BasicGost;
                            }
                            if (CryptoHelper.IsGost2012_512Certificate(this.Credentials.ServiceCertificate.Certificate))
                            {
                                secureConversationSecurityTokenParameters.BootstrapSecurityBindingElement
                                    .DefaultAlgorithmSuite =
                                    Gost2012_512AlgorithmSuite.BasicGost;
                            }
                        }
                    }
                    TransportSecurityBindingElement transportSecurityBindingElement = securityBindingElement as
                        TransportSecurityBindingElement;
                    // With transport security, secure conversation shows up as an endorsing
                    // supporting token rather than as a protection token. Each such token's
                    // bootstrap element is updated in the same way.
                    if (transportSecurityBindingElement != null)
                    {
                        foreach (
                            SecurityTokenParameters endorsingSecurityTokenParameters in
                                transportSecurityBindingElement.EndpointSupportingTokenParameters.Endorsing)
                        {
                            SecureConversationSecurityTokenParameters secureConversationSecurityTokenParameters
                                = endorsingSecurityTokenParameters
                                    as
                                        SecureConversationSecurityTokenParameters;
                            if (secureConversationSecurityTokenParameters != null
                                && secureConversationSecurityTokenParameters.BootstrapSecurityBindingElement != null)
                            {
                                if (CryptoHelper.IsGostCertificate(this.Credentials.ServiceCertificate.Certificate))
                                {
                                    secureConversationSecurityTokenParameters.BootstrapSecurityBindingElement
                                        .DefaultAlgorithmSuite =
                                        GostAlgorithmSuite.BasicGost;
                                }
                                if (CryptoHelper.IsGost2012_256Certificate(this.Credentials.ServiceCertificate.Certificate))
                                {
                                    secureConversationSecurityTokenParameters.BootstrapSecurityBindingElement
                                        .DefaultAlgorithmSuite =
                                        Gost2012_256AlgorithmSuite.BasicGost;
                                }
                                if (CryptoHelper.IsGost2012_512Certificate(this.Credentials.ServiceCertificate.Certificate))
                                {
                                    secureConversationSecurityTokenParameters.BootstrapSecurityBindingElement
                                        .DefaultAlgorithmSuite =
                                        Gost2012_512AlgorithmSuite.BasicGost;
                                }
                            }
                        }
                    }
                    // This is traced only when the custom binding's security element was actually
                    // updated.
                    DetourTraceHelper.CallSuccess();
                }
            }
        }
    }
}
