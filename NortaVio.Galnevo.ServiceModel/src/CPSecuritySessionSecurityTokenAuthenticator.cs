/*
 * Replaces the internal IssueToken of WCF's SecuritySessionSecurityTokenAuthenticator with this
 * class's IssueToken. The original type is found by reflection in
 * MasterServiceModel.DetouredAssembly, and IssueTokenOld stays as the route back to the original.
 * InitDetours hands the three MethodInfo objects to DetourHelper. After that, the replacement runs
 * with this being an authenticator instance, which is why the SecurityAlgorithmSuite and
 * KeyEntropyMode properties can Invoke the original type's getters on it. For non-GOST suites, or
 * when a current token is passed, the replacement just returns the original result. For the three
 * BasicGost suites it lets the original issue a context token, then builds a new one whose
 * Gost28147 key is derived from the client's entropy and fresh server entropy, and puts that
 * entropy into the response. All reflection lookups are cached in static fields guarded by one
 * lazily created lock.
 */
namespace NortaVio.Galnevo.ServiceModel
{
    using System;
    using System.Reflection;
    using System.Threading;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Security;
    using System.ServiceModel.Security.Tokens;
    using System.IdentityModel.Policy;
    using System.Collections.ObjectModel;
    using System.Security;
    using System.Security.Cryptography;
    using System.Runtime.CompilerServices;
    using NortaVio.Galnevo.IdentityModel;
    using NortaVio.Galnevo.NetDetours;
    using Resources = Properties.Resources;
    using Xml = System.Xml.XmlDictionaryString;

    internal class CPSecuritySessionSecurityTokenAuthenticator
    {
        /// <summary>
        /// Lock object shared by every lazy getter below; it is created on first use by
        /// InternalSyncObject.
        /// </summary>
        private static object _internalSyncObject;
        private static Type _originalType;
        private static MethodInfo _srcIssueTokenMethod;
        private static MethodInfo _dstIssueTokenMethod;
        private static MethodInfo _oldIssueTokenMethod;
        private static MethodInfo _securityAlgorithmSuiteMethod;
        private static MethodInfo _keyEntropyModeMethod;

        #region InitDetours

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object o = new object();
                // CompareExchange stores o only if the field is still null, so concurrent first
                // callers all get back the one object that won and the others are discarded.
                Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Тип класса детурящегося оригинального класса.
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                // Fast path reads the cached value without the lock. The write inside the lock is
                // followed by a full memory barrier, so a non-null value seen here has been
                // published.
                if (_originalType != null)
                    return _originalType;
                Assembly mscorlib;
                bool __lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref __lockTaken);
                    mscorlib = MasterServiceModel.DetouredAssembly;
                    // Passing true makes GetType throw when the type is missing, so _originalType
                    // is never cached as null.
                    _originalType = mscorlib.GetType("System.ServiceModel.Security.SecuritySessionSecurityTokenAuthenticator", true);
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (__lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _originalType;
            }
        }

        /// <summary>
        /// Метод перехватываемый детурами.
        /// </summary>
        private static MethodInfo SrcIssueTokenMethod
        {
            get
            {
                if (_srcIssueTokenMethod != null)
                    return _srcIssueTokenMethod;
                bool __lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref __lockTaken);
                    // Looks only for a non-public instance method named IssueToken. If the
                    // framework has none, the getter throws CryptographicException with the
                    // IncompatibleFramework message instead of returning null. If several
                    // overloads matched, GetMethod would throw AmbiguousMatchException.
                    _srcIssueTokenMethod = OriginalType.GetMethod("IssueToken", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (_srcIssueTokenMethod == null)
                        throw new CryptographicException(string.Format(
                            Resources.Culture, Resources.Cryptography_IncompatibleFramework,
                            "SecuritySessionSecurityTokenAuthenticator", "IssueToken(...)"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (__lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _srcIssueTokenMethod;
            }
        }

        /// <summary>
        /// Метод, который выполняется вместо перехватываемого метода.
        /// </summary>
        private static MethodInfo DstIssueTokenMethod
        {
            get
            {
                if (_dstIssueTokenMethod != null) return _dstIssueTokenMethod;
                bool __lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref __lockTaken);
                    // Resolves this class's own private IssueToken, the replacement, with the same
                    // name and binding flags used for the original.
                    _dstIssueTokenMethod = typeof(CPSecuritySessionSecurityTokenAuthenticator).GetMethod("IssueToken", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (_dstIssueTokenMethod == null)
                        throw new CryptographicException(string.Format(
                            Resources.Culture, Resources.Cryptography_IncompatibleFramework,
                            "CPSecuritySessionSecurityTokenAuthenticator", "IssueToken(...)"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (__lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _dstIssueTokenMethod;
            }
        }

        /// <summary>
        /// Метод, который не вызывается перехватываемым методом из-за детур, но который может быть вызван из метода детур.
        /// </summary>
        private static MethodInfo OldIssueTokenMethod
        {
            get
            {
                if (_oldIssueTokenMethod != null) return _oldIssueTokenMethod;
                bool __lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref __lockTaken);
                    // IssueTokenOld is the third method handed to DetourHelper; IssueToken calls
                    // it whenever it needs the original behaviour.
                    _oldIssueTokenMethod = typeof(CPSecuritySessionSecurityTokenAuthenticator).GetMethod("IssueTokenOld", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (_oldIssueTokenMethod == null)
                        throw new CryptographicException(string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
                                                                       "CPSecuritySessionSecurityTokenAuthenticator", "IssueTokenOld(...)"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (__lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _oldIssueTokenMethod;
            }
        }

        /// <summary>
        /// Инициализировать детуры метода и копий, в случае необходимости.
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();

            // Arguments are in order: intercepted method, replacement, then the method through
            // which the replacement reaches the original. Reading each property here runs its
            // reflection lookup, so a missing type or method makes InitDetours throw before
            // DetourHelper is called.
            DetourHelper.MakeOneDetourMethod(
                SrcIssueTokenMethod, DstIssueTokenMethod, OldIssueTokenMethod);

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Должен вернуть адрес перехваченной функции, если она перехвачена. Если нет перехвата, то вернет IntPtr.Zero.
        /// </summary>
        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // Uses the same cached SrcIssueTokenMethod that InitDetours passed to DetourHelper.
            return DetourHelper.GetProcAddress(SrcIssueTokenMethod);
        }

        #endregion InitDetours

        private static MethodInfo SecurityAlgorithmSuiteMethod
        {
            get
            {
                if (_securityAlgorithmSuiteMethod != null) return _securityAlgorithmSuiteMethod;
                bool __lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref __lockTaken);
                    // GetMethod without BindingFlags searches public members only, so the
                    // original's SecurityAlgorithmSuite getter has to be public for this lookup to
                    // succeed.
                    _securityAlgorithmSuiteMethod =
                        OriginalType.GetMethod("get_SecurityAlgorithmSuite");
                    if (_securityAlgorithmSuiteMethod == null)
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "SecuritySessionSecurityTokenAuthenticator", "get_SecurityAlgorithmSuite()"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (__lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _securityAlgorithmSuiteMethod;
            }
        }

        public SecurityAlgorithmSuite SecurityAlgorithmSuite
        {
            // Each read calls the original getter through reflection with this as target. It
            // therefore works only while this is really an instance of OriginalType, and it is
            // re-evaluated on every access, including each of the several reads inside IssueToken.
            get { return (SecurityAlgorithmSuite)SecurityAlgorithmSuiteMethod.Invoke(this, new object[0]); }
        }

        private static MethodInfo KeyEntropyModeMethod
        {
            get
            {
                if (_keyEntropyModeMethod != null) return _keyEntropyModeMethod;
                bool __lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref __lockTaken);
                    _keyEntropyModeMethod =
                        OriginalType.GetMethod("get_KeyEntropyMode");
                    if (_keyEntropyModeMethod == null)
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "SecuritySessionSecurityTokenAuthenticator", "get_KeyEntropyMode()"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (__lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _keyEntropyModeMethod;
            }
        }

        public SecurityKeyEntropyMode KeyEntropyMode
        {
            get { return (SecurityKeyEntropyMode)KeyEntropyModeMethod.Invoke(this, new object[0]); }
        }

        /// <summary>
        /// Метод, который выполняется вместо перехваченного метода.
        /// </summary>
        [SecuritySafeCritical]
        // ReSharper disable once InconsistentNaming
        private SecurityContextSecurityToken IssueToken(
            object rst, Message request, SecurityContextSecurityToken currentToken,
            ReadOnlyCollection<IAuthorizationPolicy> currentTokenPolicies,
            out object rstr)
        {
            DetourTraceHelper.Call();

            // Falls back to the original unchanged whenever the suite equals none of the three
            // BasicGost values, or whenever currentToken is non-null. Only a request without a
            // current token under a GOST suite reaches the key derivation below.
            if ((!(SecurityAlgorithmSuite == GostAlgorithmSuite.BasicGost
                || SecurityAlgorithmSuite == Gost2012_256AlgorithmSuite.BasicGost
                || SecurityAlgorithmSuite == Gost2012_512AlgorithmSuite.BasicGost))
                || currentToken != null)
            {
                // обычная версия функции
                DetourTraceHelper.CallIgnore();
                SecurityContextSecurityToken retGost0 =
                    IssueTokenOld(rst, request, currentToken, currentTokenPolicies, out rstr);
                DetourTraceHelper.CallSuccess();
                return retGost0;
            }

            // The GOST path combines client and server entropy, so any key entropy mode other than
            // CombinedEntropy is rejected with a CryptographicException wrapping
            // NotSupportedException.
            if (KeyEntropyMode != SecurityKeyEntropyMode.CombinedEntropy)
                throw new CryptographicException(
                    string.Format(
                        Resources.Culture, Resources.Cryptography_UnsupportedEntropyMode),
                    new NotSupportedException());

            // The original still issues the token, so its context id, id, validity window and key
            // generation data can be copied. ret is disposed when the using block ends, and only
            // the new token leaves this method.
            using (SecurityContextSecurityToken ret =
                IssueTokenOld(rst, request, currentToken, currentTokenPolicies, out rstr))
            {
                // достаем эфемерный ключ (клиента), который пришел на сервер.
                CPRequestSecurityToken rstx = new CPRequestSecurityToken(rst);
                System.IdentityModel.Tokens.SecurityToken requestorEntropy = rstx.GetRequestorEntropy(null);
                byte[] keyBytes = null;
                // When the request has no requestor entropy, keyBytes stays null and is passed to
                // the PRF as it is. An entropy token that is neither a BinarySecretSecurityToken
                // nor a WrappedKeySecurityToken makes the cast throw InvalidCastException.
                if (requestorEntropy != null)
                {
                    // в зависимости от способа генерации эфемерного ключа, либо будет
                    // BinarySecretSecurityToken, либо WrappedKeySecurityToken.
                    if (requestorEntropy is BinarySecretSecurityToken)
                        keyBytes = ((BinarySecretSecurityToken)requestorEntropy).GetKeyBytes();
                    else
                        keyBytes = ((WrappedKeySecurityToken)requestorEntropy).GetWrappedKey();
                }

                // далее, получаем задаваемую сервером энтропию
                CPRequestSecurityTokenResponse rstr_tmp = new CPRequestSecurityTokenResponse(rstr);
                // Server entropy is sized from the response's key size in bits. For example, a
                // KeySize of 256 gives 32 bytes, and integer division drops a remainder, so 260
                // also gives 32.
                byte[] combinedEntropy = new byte[rstr_tmp.KeySize/8];

                Gost28147 key;
                string keyDerivationAlgorithm;
                // The branches differ only in the CSP provider type for the random generator, the
                // PRF class and the key derivation URI recorded on the new token. GetNonZeroBytes
                // fills the whole array with random bytes, none of which is zero.
                if (SecurityAlgorithmSuite == GostAlgorithmSuite.BasicGost)
                {
                    using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider(new CspParameters(75)))
                        rng.GetNonZeroBytes(combinedEntropy);
                    // The PRF takes the client key bytes, an empty byte array and the server
                    // entropy; DeriveKey yields the Gost28147 key of the new context.
                    using (PrfGost3411 prf = new PrfGost3411(keyBytes, new byte[0], combinedEntropy))
                        key = prf.DeriveKey();
                    keyDerivationAlgorithm = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411";
                }
                else if (SecurityAlgorithmSuite == Gost2012_256AlgorithmSuite.BasicGost)
                {
                    using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider(new CspParameters(80)))
                        rng.GetNonZeroBytes(combinedEntropy);
                    using (PrfGost3411_2012_256 prf = new PrfGost3411_2012_256(keyBytes, new byte[0], combinedEntropy))
                        key = prf.DeriveKey();
                    keyDerivationAlgorithm = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256";
                }
                else if (SecurityAlgorithmSuite == Gost2012_512AlgorithmSuite.BasicGost)
                {
                    using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider(new CspParameters(81)))
                        rng.GetNonZeroBytes(combinedEntropy);
                    using (PrfGost3411_2012_512 prf = new PrfGost3411_2012_512(keyBytes, new byte[0], combinedEntropy))
                        key = prf.DeriveKey();
                    keyDerivationAlgorithm = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512";
                }
                else
                    throw new CryptographicException(string.Format(Resources.Culture,
                        Resources.UnsupportedCryptoAlgorithm, SecurityAlgorithmSuite));

                // The issued token's policies pass through CloneAuthorizationPoliciesIfNecessary
                // before being attached to the new token.
                ReadOnlyCollection<IAuthorizationPolicy> authorizationPolicies =
                    NortaVio.Galnevo.IdentityModel.CPSecurityUtils.CloneAuthorizationPoliciesIfNecessary(ret.AuthorizationPolicies);

                // с новым ключом, создаем новый контекст.
                CPSecurityContextSecurityToken cSct2 = new CPSecurityContextSecurityToken(
                    key, ret.ContextId, ret.Id, ret.ValidFrom, ret.ValidTo, ret.KeyGeneration,
                    ret.KeyEffectiveTime, ret.KeyExpirationTime, authorizationPolicies, keyDerivationAlgorithm);

                // кладем в ответы на запрос, новый контекст.
                rstr_tmp.RequestedSecurityToken = cSct2;
                // кладем в ответы на запрос, половинку эфемерного ключа.
                rstr_tmp.SetIssuerEntropy(combinedEntropy);

                // By this point the response wrapper built around rstr names cSct2 as the
                // requested token and carries the server entropy that went into the key.
                DetourTraceHelper.CallSuccess();

                // cSct2 is created inside the using block but is not the disposed object; only ret
                // is disposed on exit.
                return cSct2;
            }
        }

        /// <summary>
        /// Доступ напрямую к перехваченному методу, без вызова перехватчика.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        // ReSharper disable once InconsistentNaming
        private SecurityContextSecurityToken IssueTokenOld(
            object rst, Message request, SecurityContextSecurityToken currentToken,
            ReadOnlyCollection<IAuthorizationPolicy> currentTokenPolicies,
            out object rstr)
        {
            // NoInlining keeps each call from IssueToken a real call to this method rather than a
            // copy of this body. If execution reaches this body and NormalOldCalled reports true,
            // the method returns null with rstr set to null.
            if (DetourHelper.NormalOldCalled())
            {
                rstr = null;
                return null;
            }

            // Otherwise the call is logged as critical and OldCalledException is thrown, so
            // IssueToken cannot continue with a null token from this path.
            OldCalledException ocex = new OldCalledException(
                "SecuritySessionSecurityTokenAuthenticator.IssueToken");
            DetourTraceHelper.CriticalOldCalled(ocex);
            throw ocex;
        }
    }
}
