/*
 * Swaps two non-public members of the WCF SspiNegotiationTokenAuthenticator, IssueServiceToken and
 * ComputeAuthenticator, for versions that use GOST keys and PRFs when the negotiation is TLS-based
 * and GOST applies, and hands every other case back to the framework path. Every reflected member
 * is looked up once, lazily, under one shared lock, and cached in a static field. InitDetours
 * passes each framework method, its replacement and its *Old stub to
 * DetourHelper.MakeOneDetourMethod. The replacements call the *Old stubs for the framework
 * behaviour. The stubs' own bodies do nothing but throw OldCalledException, or return defaults
 * when DetourHelper.NormalOldCalled() is true.
 */
using System;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.IdentityModel.Tokens;
using System.Reflection;

using System.Runtime.CompilerServices;
using System.Security;
using System.ServiceModel.Security;
using System.Security.Cryptography;
using System.ServiceModel.Security.Tokens;

using System.Threading;
using NortaVio.Galnevo.ServiceModel.Properties;
using NortaVio.Galnevo.IdentityModel;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPSspiNegotiationTokenAuthenticator
    {
        /// <summary>
        /// Backing field for the shared lock object; it stays null until the first property access
        /// creates it.
        /// </summary>
        private static object _internalSyncObject = null;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;

                // Several threads may each build a candidate object here; CompareExchange stores
                // only the first, and every caller returns the stored field, so all threads lock
                // on the same instance.
                object o = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, o, null);

                return _internalSyncObject;
            }
        }

        private static Type _originalType = null;

        /// <summary>
        /// Resolved by name from MasterServiceModel.DetouredAssembly rather than through typeof,
        /// because the type is not public; every Src* and KeyEntropyMode lookup goes through this
        /// property.
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;

                lock (InternalSyncObject)
                {
                    Assembly serviceModelFx = MasterServiceModel.DetouredAssembly;

                    // With throwOnError set, a missing type raises a load exception here instead
                    // of storing null, so callers never see a null type.
                    _originalType = serviceModelFx.GetType("System.ServiceModel.Security.SspiNegotiationTokenAuthenticator", throwOnError: true);
                    // Flushes the field store so threads that read it outside the lock see the
                    // finished value.
                    Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        private static MethodInfo _srcIssueServiceTokenMethod = null;

        /// <summary>
        /// Instance, non-public IssueServiceToken on the framework type; this is the method that
        /// InitDetours and GetDetouredProcAddress target.
        /// </summary>
        private static MethodInfo SrcIssueServiceTokenMethod
        {
            get
            {
                if (_srcIssueServiceTokenMethod != null)
                    return _srcIssueServiceTokenMethod;

                lock (InternalSyncObject)
                {
                    _srcIssueServiceTokenMethod = OriginalType.GetMethod(
                        "IssueServiceToken",
                        BindingFlags.Instance | BindingFlags.NonPublic
                    );

                    // A null result means the framework build does not expose the expected member,
                    // so detour setup stops with a CryptographicException that names the type and
                    // method.
                    if (_srcIssueServiceTokenMethod == null)
                    {
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "SspiNegotiationTokenAuthenticator",
                            "IssueServiceToken(...)"
                        ));
                    }

                    Thread.MemoryBarrier();
                }

                return _srcIssueServiceTokenMethod;
            }
        }

        private static MethodInfo _dstIssueServiceTokenMethod = null;

        /// <summary>
        /// The replacement method, found by the same name and binding flags on this class, so its
        /// signature must keep matching the framework's for the detour to line up.
        /// </summary>
        private static MethodInfo DstIssueServiceTokenMethod
        {
            get
            {
                if (_dstIssueServiceTokenMethod != null)
                    return _dstIssueServiceTokenMethod;

                lock (InternalSyncObject)
                {
                    _dstIssueServiceTokenMethod = typeof(CPSspiNegotiationTokenAuthenticator).GetMethod(
                        "IssueServiceToken",
                        BindingFlags.Instance | BindingFlags.NonPublic
                    );

                    if (_dstIssueServiceTokenMethod == null)
                    {
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "CPSspiNegotiationTokenAuthenticator",
                            "IssueServiceToken(...)"
                        ));
                    }

                    Thread.MemoryBarrier();
                }

                return _dstIssueServiceTokenMethod;
            }
        }

        private static MethodInfo _oldIssueServiceTokenMethod = null;

        /// <summary>
        /// The stub that the replacement calls for the framework behaviour; renaming
        /// IssueServiceTokenOld breaks this lookup.
        /// </summary>
        private static MethodInfo OldIssueServiceTokenMethod
        {
            get
            {
                if (_oldIssueServiceTokenMethod != null)
                    return _oldIssueServiceTokenMethod;

                lock (InternalSyncObject)
                {
                    _oldIssueServiceTokenMethod = typeof(CPSspiNegotiationTokenAuthenticator).GetMethod(
                        "IssueServiceTokenOld",
                        BindingFlags.Instance | BindingFlags.NonPublic
                    );

                    if (_oldIssueServiceTokenMethod == null)
                    {
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "CPSspiNegotiationTokenAuthenticator",
                            "IssueServiceTokenOld(...)"
                        ));
                    }

                    Thread.MemoryBarrier();
                }

                return _oldIssueServiceTokenMethod;
            }
        }

        private static MethodInfo _srcComputeAuthenticatorMethod = null;

        /// <summary>
        /// ComputeAuthenticator is static on both sides, so this lookup and the Dst/Old ones use
        /// BindingFlags.Static rather than Instance.
        /// </summary>
        private static MethodInfo SrcComputeAuthenticatorMethod
        {
            get
            {
                if (_srcComputeAuthenticatorMethod != null)
                    return _srcComputeAuthenticatorMethod;

                lock (InternalSyncObject)
                {
                    _srcComputeAuthenticatorMethod = OriginalType.GetMethod(
                        "ComputeAuthenticator",
                        BindingFlags.Static | BindingFlags.NonPublic
                    );

                    if (_srcComputeAuthenticatorMethod == null)
                    {
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "SspiNegotiationTokenAuthenticator",
                            "ComputeAuthenticator(...)"
                        ));
                    }

                    Thread.MemoryBarrier();
                }

                return _srcComputeAuthenticatorMethod;
            }
        }

        private static MethodInfo _dstComputeAuthenticatorMethod = null;

        private static MethodInfo DstComputeAuthenticatorMethod
        {
            get
            {
                if (_dstComputeAuthenticatorMethod != null)
                    return _dstComputeAuthenticatorMethod;

                lock (InternalSyncObject)
                {
                    _dstComputeAuthenticatorMethod = typeof(CPSspiNegotiationTokenAuthenticator).GetMethod(
                        "ComputeAuthenticator",
                        BindingFlags.Static | BindingFlags.NonPublic
                    );

                    if (_dstComputeAuthenticatorMethod == null)
                    {
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "CPSspiNegotiationTokenAuthenticator",
                            "ComputeAuthenticator(...)"
                        ));
                    }

                    Thread.MemoryBarrier();
                }

                return _dstComputeAuthenticatorMethod;
            }
        }

        private static MethodInfo _oldComputeAuthenticatorMethod = null;

        private static MethodInfo OldComputeAuthenticatorMethod
        {
            get
            {
                if (_oldComputeAuthenticatorMethod != null)
                    return _oldComputeAuthenticatorMethod;

                lock (InternalSyncObject)
                {
                    _oldComputeAuthenticatorMethod = typeof(CPSspiNegotiationTokenAuthenticator).GetMethod(
                        "ComputeAuthenticatorOld",
                        BindingFlags.Static | BindingFlags.NonPublic
                    );

                    if (_oldComputeAuthenticatorMethod == null)
                    {
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "CPSspiNegotiationTokenAuthenticator",
                            "ComputeAuthenticatorOld(...)"
                        ));
                    }

                    Thread.MemoryBarrier();
                }

                return _oldComputeAuthenticatorMethod;
            }
        }

        /// <summary>
        /// Resolving the Src, Dst and Old properties here triggers all the lazy lookups; if any
        /// lookup throws, the later detours and the success trace are skipped.
        /// </summary>
        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();

            // IssueServiceToken
            DetourHelper.MakeOneDetourMethod(
                SrcIssueServiceTokenMethod,
                DstIssueServiceTokenMethod,
                OldIssueServiceTokenMethod
            );

            // ComputeAuthenticator
            DetourHelper.MakeOneDetourMethod(
                SrcComputeAuthenticatorMethod,
                DstComputeAuthenticatorMethod,
                OldComputeAuthenticatorMethod
            );

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Resolves the framework IssueServiceToken (loading the type if needed) and returns the
        /// address DetourHelper reports for it.
        /// </summary>
        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            return DetourHelper.GetProcAddress(SrcIssueServiceTokenMethod);
        }

        private static MethodInfo _keyEntropyModeMethod = null;
        /// <summary>
        /// Getter of the public KeyEntropyMode property on the framework type; GetMethod with no
        /// flags finds only public members.
        /// </summary>
        private static MethodInfo KeyEntropyModeMethod
        {
            get
            {
                if (_keyEntropyModeMethod != null)
                    return _keyEntropyModeMethod;

                lock (InternalSyncObject)
                {
                    _keyEntropyModeMethod = OriginalType.GetMethod("get_KeyEntropyMode");

                    if (_keyEntropyModeMethod == null)
                    {
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "SecuritySessionSecurityTokenAuthenticator",
                            "get_KeyEntropyMode()"
                        ));
                    }

                    Thread.MemoryBarrier();
                }

                return _keyEntropyModeMethod;
            }
        }

        /// <summary>
        /// Reflection Invoke with this as the target succeeds only when the runtime object is an
        /// instance of the framework type; otherwise it throws TargetException.
        /// </summary>
        public SecurityKeyEntropyMode KeyEntropyMode
        {
            get { return (SecurityKeyEntropyMode)KeyEntropyModeMethod.Invoke(this, new object[]{}); }
        }

        #region Детур IssueServiceToken
        /// <summary>
        /// Runs in place of the framework method: it always calls the stub first to get the
        /// framework tokens, and for GOST suites over TLS it rebuilds both tokens around a GOST
        /// 28147 key taken from the TLS negotiation.
        /// </summary>
        [SecuritySafeCritical]
        protected void IssueServiceToken(object sspiState, ReadOnlyCollection<IAuthorizationPolicy> authorizationPolicies, out SecurityContextSecurityToken serviceToken, out WrappedKeySecurityToken proofToken, out int issuedKeySize)
        {
            DetourTraceHelper.Call();

            // The wrapper over this instance supplies the algorithm suite that decides the path
            // below.
            CPNegotiationTokenAuthenticator auth = 
                new CPNegotiationTokenAuthenticator(this);

            // Набор алгоритмов (шифр-хеш).
            SecurityAlgorithmSuite suite = auth.SecurityAlgorithmSuite;

            // The wrapper exposes the negotiation object held in the untyped sspiState.
            CPSspiNegotiationTokenAuthenticatorState stateD = 
                new CPSspiNegotiationTokenAuthenticatorState(sspiState, 0);

            CPISspiNegotiation sspiNego = stateD.SspiNegotiation;
            // A null here means the negotiation is not TLS-based, which sends the call to the
            // framework path below. The suite test compares references, so only the three shared
            // BasicGost instances count as GOST; an equal but separate suite object does not.
            CPTlsSspiNegotiation tlsSspiNego = sspiNego.ToTlsSspiNegotiation();

            // Если хоть одно из этих условий не выполняется работаем как всегда.
            if (((object)suite != (object)GostAlgorithmSuite.BasicGost
                && (object)suite != (object)Gost2012_256AlgorithmSuite.BasicGost
                && (object)suite != (object)Gost2012_512AlgorithmSuite.BasicGost)
                || tlsSspiNego == null)
            {
                // Работаем в штатном режиме.
                DetourTraceHelper.CallIgnore();

                // The framework path fills all three out parameters; the method returns right
                // after, with nothing changed.
                IssueServiceTokenOld(sspiState, authorizationPolicies, out serviceToken, out proofToken, out issuedKeySize);

                DetourTraceHelper.CallSuccess();
                return;
            }

            // Работаем в штатном режиме
            IssueServiceTokenOld(sspiState, authorizationPolicies, out serviceToken, out proofToken, out issuedKeySize);

            // Загружаем ключ.
            byte[] sKey;
            // The key comes back both as a Gost28147 object and, through sKey, as bytes; the bytes
            // are then given to the wrapped proof token.
            Gost28147 key = tlsSspiNego.IssueWSTrustKey(out sKey);
            // The policies are taken from the framework token, not from the authorizationPolicies
            // argument, so the new context token carries the same policy set.
            ReadOnlyCollection<IAuthorizationPolicy> aps = NortaVio.Galnevo.IdentityModel.CPSecurityUtils.CloneAuthorizationPoliciesIfNecessary(serviceToken.AuthorizationPolicies);
            // Нужен для создания WrappedKeySecurityToken и CPSecurityContextSecurityToken
            CPInMemorySymmetricSecurityKey cpSec = new CPInMemorySymmetricSecurityKey(key);
            
            // URN алгоритма
            string wrapgost = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147";

            // Gets a Gost28147 instance for this URI from the in-memory key; the cast assumes that
            // is the type the key returns for it.
            Gost28147 sk = (Gost28147)cpSec.GetSymmetricAlgorithm(wrapgost);

            // Every identity and lifetime field is copied from the framework token, so only the
            // key differs; issuedKeySize keeps the value the framework path set.
            CPSecurityContextSecurityToken ncst = new CPSecurityContextSecurityToken(
                cpSec,
                serviceToken.ContextId,
                serviceToken.Id,
                serviceToken.ValidFrom,
                serviceToken.ValidTo,
                serviceToken.KeyGeneration,
                serviceToken.KeyEffectiveTime,
                serviceToken.KeyExpirationTime,
                aps);

            // Built with an empty id, the GOST algorithm, the negotiation and the raw key bytes
            // from IssueWSTrustKey.
            CPWrappedKeySecurityToken nodskt = new CPWrappedKeySecurityToken(
            String.Empty,
            sk,
            sspiNego,
            sKey);

            // Both out parameters are replaced only after both new tokens are built, so an
            // exception above leaves the caller with no result at all.
            serviceToken = ncst;
            proofToken = nodskt;

            DetourTraceHelper.CallSuccess();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        protected void IssueServiceTokenOld(object sspiState, ReadOnlyCollection<IAuthorizationPolicy> authorizationPolicies, out SecurityContextSecurityToken serviceToken, out WrappedKeySecurityToken proofToken, out int issuedKeySize)
        {
            // When NormalOldCalled is true the out parameters get default values, but the
            // exception below is still created, traced and thrown in both cases.
            if (DetourHelper.NormalOldCalled())
            {
                //
                // Типы нужно правильно проинициализировать, иначе будет ошибка компиляции
                //
                serviceToken = null;
                proofToken = null;
                issuedKeySize = 0;
            }

            // The message names the framework method, so the trace shows which stub body actually
            // ran.
            OldCalledException e = new OldCalledException(
                "SspiNegotiationTokenAuthenticator.IssueServiceToken");

            DetourTraceHelper.CriticalOldCalled(e);

            throw e;
        }
        #endregion

        #region Детур ComputeAuthenticator
        /// <summary>
        /// Replaces the framework's static ComputeAuthenticator. For a TLS negotiation whose server
        /// certificate is GOST, it derives the authenticator with a GOST R 34.11 PRF keyed by the
        /// service token's symmetric key; otherwise it returns the stub's result.
        /// </summary>
        [SecuritySafeCritical]
        private static byte[] ComputeAuthenticator(object sspiState, byte[] key)
        {
            DetourTraceHelper.Call();

            // The static method has no instance, so the untyped state is wrapped again to reach
            // the negotiation, the digest and the service token.
            CPSspiNegotiationTokenAuthenticatorState stateD = new 
                CPSspiNegotiationTokenAuthenticatorState(
                sspiState, 0);

            // As in IssueServiceToken, a null here marks a non-TLS negotiation and sends the call
            // to the framework path.
            CPTlsSspiNegotiation tlsSspiNego = stateD.SspiNegotiation.ToTlsSspiNegotiation();
            byte[] result = null;

            // The GOST path needs the certificate to match at least one of the three GOST checks;
            // the key argument is used only on the framework path.
            if (tlsSspiNego == null
                || (!CryptoHelper.IsGostCertificate(tlsSspiNego.ServerCertificate)
                && (!CryptoHelper.IsGost2012_256Certificate(tlsSspiNego.ServerCertificate))
                && (!CryptoHelper.IsGost2012_512Certificate(tlsSspiNego.ServerCertificate))
                    ))
            {
                // Работаем со стандартным алгоритмом.
                DetourTraceHelper.CallIgnore();
                result = ComputeAuthenticatorOld(sspiState, key);
                DetourTraceHelper.CallSuccess();
                return result;
            }

            byte[] digest;
            // Locks on the digest object so that finishing the hash and reading Hash happen
            // together when threads share the state.
            lock (stateD.negotiationDigest)
            {
                // The empty final block adds no data; it only closes the running hash of the
                // negotiation messages so Hash can be read.
                stateD.negotiationDigest.TransformFinalBlock(
                    WSTrustTLSNegoConstants.EmptyBuffer, 0, 0);
                digest = stateD.negotiationDigest.Hash;
            }
            // ключ контекста.
            SymmetricSecurityKey sy = CPSecurityUtils.GetSecurityKey<SymmetricSecurityKey>(
                stateD.ServiceToken);

            // The PRFs below take this as a Gost28147; the using block disposes it once the
            // derived bytes are returned.
            SymmetricAlgorithm sk = sy.GetSymmetricAlgorithm("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147");

            using (sk)
            {
                // Если GOST, то используем мастер-ключ из Gost89.
                if (CryptoHelper.IsGostCertificate(tlsSspiNego.ServerCertificate))
                {
                    // The PRF is chosen from the certificate: GOST R 34.11-94, then 2012-256, then
                    // 2012-512; each branch takes the same key, label and digest.
                    using (PrfGost3411 prf = new PrfGost3411(
                        (Gost28147) sk,
                        WSTrustTLSNegoConstants.Label, digest))
                    {
                        result = prf.DeriveBytes();
                        DetourTraceHelper.CallSuccess();
                        return result;
                    }
                }

                // Если GOST, то используем мастер-ключ из Gost2012_256.
                if (CryptoHelper.IsGost2012_256Certificate(tlsSspiNego.ServerCertificate))
                {
                    // Reached only if the certificate failed the GOST R 34.11-94 check above.
                    using (PrfGost3411_2012_256 prf = new PrfGost3411_2012_256(
                        (Gost28147) sk,
                        WSTrustTLSNegoConstants.Label, digest))
                    {
                        result = prf.DeriveBytes();
                        DetourTraceHelper.CallSuccess();
                        return result;
                    }
                }

                // Если GOST, то используем мастер-ключ из Gost2012_512.
                using (PrfGost3411_2012_512 prf = new PrfGost3411_2012_512(
                    (Gost28147) sk,
                    WSTrustTLSNegoConstants.Label, digest))
                {
                    // Only a certificate that passes IsGost2012_512Certificate reaches this
                    // branch: the guard above needed one of the three checks to pass, and the
                    // first two already failed.
                    result = prf.DeriveBytes();
                    DetourTraceHelper.CallSuccess();
                    return result;
                }
            }
        }

        /// <summary>
        /// NoInlining stops the JIT from copying this body into callers, so each call goes through
        /// the method's own entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        private static byte[] ComputeAuthenticatorOld(object sspiState, byte[] key)
        {
            // Returns null instead of throwing only when NormalOldCalled says so; otherwise the
            // call is logged as critical and fails with OldCalledException.
            if (DetourHelper.NormalOldCalled())
                return null;

            OldCalledException e = new OldCalledException(
                "SspiNegotiationTokenAuthenticator.ComputeAuthenticator");

            DetourTraceHelper.CriticalOldCalled(e);

            throw e;
        }
        #endregion
    }
}
