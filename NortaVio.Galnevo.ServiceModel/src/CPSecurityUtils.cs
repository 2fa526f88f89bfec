/*
 * Replaces three private methods of the framework type System.ServiceModel.Security.SecurityUtils
 * with versions that handle GOST keys and certificates. It also calls other private methods of
 * that type through reflection. The type comes from MasterServiceModel.DetouredAssembly.
 * InitDetours pairs each original method with its replacement here and with its *Old stub, which
 * the DetourHelper uses to reach the original code. Each replacement handles GOST input itself and
 * passes all other input on through its Old stub. If a stub's own body runs, it throws
 * OldCalledException unless DetourHelper.NormalOldCalled accepts the call. The resolved Type and
 * MethodInfo objects are cached in static fields and created under one shared lock object.
 * GetKeyDerivationAlgorithm reads a thread-static flag to pick a GOST key-derivation URI.
 */
using System;
using System.Diagnostics;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Threading;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.ServiceModel.Properties;
using NortaVio.Galnevo.Xml;

namespace NortaVio.Galnevo.ServiceModel
{
    // CPSecurityUtils.
    internal class CPSecurityUtils
    {
        #region Задетуренные методы.

        #region CreateTokenFromEncryptedKeyClause.

        /// <summary>CPSecurityUtils.CreateTokenFromEncryptedKeyClause.</summary>
        [System.Security.SecuritySafeCritical]
        public static WrappedKeySecurityToken CreateTokenFromEncryptedKeyClause(EncryptedKeyIdentifierClause keyClause, SecurityToken unwrappingToken)
        {
            System.ServiceModel.Security.Tokens.WrappedKeySecurityToken
                token;
            NortaVio.Galnevo.NetDetours.DetourTraceHelper.Call();
            // Only the first key of the unwrapping token is inspected; an empty SecurityKeys
            // collection makes this indexer throw before any algorithm check.
            SecurityKey securityKey =
                unwrappingToken.SecurityKeys[0];
            // The GOST path is taken only when that key is an X509AsymmetricSecurityKey and the
            // method is one of the seven listed URIs. Anything else goes to the original code
            // through the Old stub, wrapped in CallIgnore and CallSuccess traces. Four of the
            // seven URIs (gost28147, kw-gost, kw-cp, kw-cp12) pass this filter but are not
            // decrypted below, so they end in the CryptographicException.
            if (!(securityKey is X509AsymmetricSecurityKey x509SecKeyIET41
                  && (keyClause.EncryptionMethod
                      == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001"
                      || keyClause.EncryptionMethod
                      == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256"
                      || keyClause.EncryptionMethod
                      == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512"
                      || keyClause.EncryptionMethod
                      == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147"
                      || keyClause.EncryptionMethod
                      == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-gost"
                      || keyClause.EncryptionMethod
                      == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-cp"
                      || keyClause.EncryptionMethod
                      == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-cp12")))
            {
                // Это не ГОСТ добавлено в пакет 4.1.5.8289.
                NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallIgnore();
                token = CreateTokenFromEncryptedKeyClauseOld(keyClause, unwrappingToken);
                NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallSuccess();
                return token;
            }

            // These values are read before decryption because the resulting token keeps the
            // encrypted key bytes and the encrypting key identifier next to the unwrapped key.
            var encryptingKeyIdentifier = keyClause.EncryptingKeyIdentifier;
            var encryptedKey = keyClause.GetEncryptedKey();
            var algorithm = keyClause.EncryptionMethod;

            // Each transport branch asks the certificate key for the asymmetric algorithm that
            // matches the URI. It casts that algorithm to the matching Gost3410 class and hands it
            // to CPEncryptedXml.DecryptKeyClass, which yields the symmetric Gost28147 key. A key
            // object of another class fails the cast with InvalidCastException.
            Gost28147 key;
            if (algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001")
            {
                key = (Gost28147)CPEncryptedXml.DecryptKeyClass(
                    encryptedKey,
                    (Gost3410)x509SecKeyIET41.GetAsymmetricAlgorithm(
                        algorithm,
                        true),
                    "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147");
            }
            else if (algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256")
            {
                // Same as the 2001 branch, but the cast is to the 256-bit GOST 2012 class, so the
                // certificate key must provide that algorithm type.
                key = (Gost28147) CPEncryptedXml.DecryptKeyClass(
                    encryptedKey, 
                    (Gost3410_2012_256) x509SecKeyIET41.GetAsymmetricAlgorithm(
                        algorithm, 
                        true), 
                    "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147");
            }
            else if (algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512")
            {
                // Same as the 2001 branch, but the cast is to the 512-bit GOST 2012 class.
                key = (Gost28147) CPEncryptedXml.DecryptKeyClass(
                    encryptedKey, 
                    (Gost3410_2012_512) x509SecKeyIET41.GetAsymmetricAlgorithm(
                        algorithm, 
                        true), 
                    "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147");
            }
            else
            {
                    // Reached for the four non-transport URIs accepted by the filter above; the
                    // message names the rejected algorithm.
                    throw new CryptographicException(
                        string.Format(
                            Resources.Culture,
                            Resources.UnsupportedCryptoAlgorithm,
                            algorithm));
            }
            // GenerateId calls the framework's private SecurityUtils.GenerateId through reflection
            // to give the token a new id. The token also receives the first certificate key
            // checked above.
            return new CPWrappedKeySecurityToken(GenerateId(), key, algorithm, unwrappingToken, encryptingKeyIdentifier, encryptedKey, securityKey);
        }

        /// <summary>SecurityUtils.CreateTokenFromEncryptedKeyClause.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        public static WrappedKeySecurityToken CreateTokenFromEncryptedKeyClauseOld(EncryptedKeyIdentifierClause keyClause, SecurityToken unwrappingToken)
        {
            // This body has no logic of its own. When NormalOldCalled accepts the call, null is
            // returned; otherwise the call is traced as critical and OldCalledException is thrown,
            // so the caller never gets a silent null.
            if (DetourHelper.NormalOldCalled())
            {
                // Тест старой функции.
                return null;
            }

            // The exception carries the framework method name so the trace shows which original
            // was not reached.
            OldCalledException ex = new OldCalledException("SecurityUtils.CreateTokenFromEncryptedKeyClause");
            NortaVio.Galnevo.NetDetours.DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        #endregion

        #region EnsureCertificateCanDoKeyExchange.

        /// <summary>CPSecurityUtils.EnsureCertificateCanDoKeyExchange.</summary>
        [System.Security.SecuritySafeCritical]
        internal static void EnsureCertificateCanDoKeyExchange(X509Certificate2 certificate)
        {
            // Entry is traced before the certificate is classified, so non-GOST calls are traced
            // as well.
            NortaVio.Galnevo.NetDetours.DetourTraceHelper.Call();

            // A certificate that is none of the three GOST kinds is checked by the original
            // framework code through the Old stub.
            if (!CryptoHelper.IsGostCertificate(certificate) && !CryptoHelper.IsGost2012_256Certificate(certificate) && !CryptoHelper.IsGost2012_512Certificate(certificate))
            {
                // Сертификат не из ГОСТ провайдера/
                // Это не ГОСТ добавлено в пакет 4.1.5.8289.
                NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallIgnore();
                EnsureCertificateCanDoKeyExchangeOld(certificate);
                NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallSuccess();
                return;
            }

            // A GOST certificate without a private key passes with no check at all, and the method
            // returns normally.
            if (certificate.HasPrivateKey)
            {
                // For each GOST kind, the private key is read as the matching provider class, and
                // CallSuccess is traced only when the container key is an exchange key. A
                // signature key, a different provider class or an exception while reading
                // PrivateKey is swallowed, and the method still returns without error.
                if (CryptoHelper.IsGostCertificate(certificate))
                {
                    // ГОСТ сертификат.
                    try
                    {
                        Gost3410CryptoServiceProvider gost3410CSP = certificate.PrivateKey as Gost3410CryptoServiceProvider;
                        // KeyNumber.Exchange marks a container key meant for key exchange; a
                        // signature key only skips the success trace here.
                        if (gost3410CSP != null && gost3410CSP.CspKeyContainerInfo.KeyNumber == KeyNumber.Exchange)
                        {
                            NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallSuccess();
                        }
                    }
                    catch
                    {
                        // Не удалось получить доступ к закрытому ключу сертификата.
                    }
                }
                else if (CryptoHelper.IsGost2012_256Certificate(certificate))
                {
                    // ГОСТ 2012 256 битный сертификат.
                    try
                    {
                        Gost3410_2012_256CryptoServiceProvider gost3410_2012_256CSP = certificate.PrivateKey as Gost3410_2012_256CryptoServiceProvider;
                        // Same exchange-key test for the 256-bit GOST 2012 provider.
                        if (gost3410_2012_256CSP != null && gost3410_2012_256CSP.CspKeyContainerInfo.KeyNumber == KeyNumber.Exchange)
                        {
                            NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallSuccess();
                        }
                    }
                    catch
                    {
                        // Не удалось получить доступ к закрытому ключу сертификата.
                    }
                }
                else if (CryptoHelper.IsGost2012_512Certificate(certificate))
                {
                    // ГОСТ 2012 512 битный сертификат.
                    try
                    {
                        Gost3410_2012_512CryptoServiceProvider gost3410_2012_512CSP = certificate.PrivateKey as Gost3410_2012_512CryptoServiceProvider;
                        // Same exchange-key test for the 512-bit GOST 2012 provider.
                        if (gost3410_2012_512CSP != null && gost3410_2012_512CSP.CspKeyContainerInfo.KeyNumber == KeyNumber.Exchange)
                        {
                            NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallSuccess();
                        }
                    }
                    catch
                    {
                        // Не удалось получить доступ к закрытому ключу сертификата.
                    }
                }
                else
                {
                    CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(new ArgumentOutOfRangeException("value", CPSR.GetString("SslCertMayNotDoKeyExchange", certificate.SubjectName.Name)));
                }
            }
        }

        /// <summary>SecurityUtils.EnsureCertificateCanDoKeyExchange.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        internal static void EnsureCertificateCanDoKeyExchangeOld(X509Certificate2 certificate)
        {
            // Same stub pattern as CreateTokenFromEncryptedKeyClauseOld, except that an accepted
            // call returns with nothing to return.
            if (DetourHelper.NormalOldCalled())
            {
                // Тест старой функции.
                return;
            }

            // Names the framework method in the exception so the critical trace identifies it.
            OldCalledException ex = new OldCalledException("SecurityUtils.EnsureCertificateCanDoKeyExchange");
            NortaVio.Galnevo.NetDetours.DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        #endregion

        #region GetKeyDerivationAlgorithm.

        /// <summary>
        /// Признак, что надо применить детуринг GetKeyDerivationAlgorithm.
        /// </summary>
        [ThreadStatic]
        internal static GostKeyDerivationAlgorithmDetour GetKeyDerivationAlgorithmDetourNeeded
            = GostKeyDerivationAlgorithmDetour.None;

        /// <summary>SecurityUtils.GetKeyDerivationAlgorithm.</summary>
        [System.Security.SecuritySafeCritical]
        internal static string GetKeyDerivationAlgorithm(object version)
        {
            // Entry is traced before the thread-static flag is read, so calls that fall back to
            // the original are traced too.
            NortaVio.Galnevo.NetDetours.DetourTraceHelper.Call();
            // The flag is copied to a local so the caller checks below can turn it off for this
            // call only; the thread-static value itself is never changed here.
            var derivAlg = GetKeyDerivationAlgorithmDetourNeeded;

            // На первом уровне не делаем эти действия.
            if (derivAlg != GostKeyDerivationAlgorithmDetour.None)
            {
                // Frame 0 is this method, so frame 1 is the method that asked for the derivation
                // algorithm.
                StackTrace st = new StackTrace();
                // Фрейм 1 start, end, 2 sig, 3 derive.
                MethodBase mb = st.GetFrame(1).GetMethod();
                // A caller from CPSendSecurityHeader.OriginalType keeps the GOST choice only when
                // it is SignWithSupportingTokens, StartSignature or StartEncryption. Example: with
                // the flag at Gost2012_256, a StartEncryption caller gets the
                // dk-p-gostr3411-2012-256 URI, while any other method of that type gets the
                // framework default.
                if (mb.DeclaringType == CPSendSecurityHeader.OriginalType
                    && mb.Name != "SignWithSupportingTokens"
                    && mb.Name != "StartSignature"
                    && mb.Name != "StartEncryption"
                )
                {
                    derivAlg = GostKeyDerivationAlgorithmDetour.None;
                }
                // Callers from the initiator or acceptor session protocol types keep the GOST
                // choice only inside SetOutgoingSessionToken.
                if ((mb.DeclaringType == CPInitiatorSessionSymmetricMessageSecurityProtocol.OriginalType
                     || mb.DeclaringType == CPAcceptorSessionSymmetricMessageSecurityProtocol.OriginalType)
                    && mb.Name != "SetOutgoingSessionToken"
                )
                {
                    derivAlg = GostKeyDerivationAlgorithmDetour.None;
                }
            }
            // Each GOST value maps to one derivation URI of the matching hash size, and every such
            // return is traced as a success.
            switch (derivAlg)
            {
                case GostKeyDerivationAlgorithmDetour.Gost2001:
                    NortaVio.Galnevo.NetDetours.DetourTraceHelper
                        .CallSuccess();
                    return
                        "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411";
                case GostKeyDerivationAlgorithmDetour.Gost2012_256:
                    NortaVio.Galnevo.NetDetours.DetourTraceHelper
                        .CallSuccess();
                    return
                        "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256";
                case GostKeyDerivationAlgorithmDetour.Gost2012_512:
                    NortaVio.Galnevo.NetDetours.DetourTraceHelper
                        .CallSuccess();
                    return
                        "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512";
                // None, and a flag cleared by the caller checks, both take the framework's own
                // algorithm through the Old stub.
                default:
                    {
                        NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallIgnore();
                        // The version object is passed on untouched; the replacement declares it
                        // as object, so the framework's version type is never referenced directly.
                        var keyDeriv = GetKeyDerivationAlgorithmOld(version);
                        NortaVio.Galnevo.NetDetours.DetourTraceHelper.CallSuccess();
                        return keyDeriv;
                    }
            }
        }

        /// <summary>SecurityUtils.GetKeyDerivationAlgorithm.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        internal static string GetKeyDerivationAlgorithmOld(object version)
        {
            // Same stub pattern; an accepted call returns null instead of an algorithm URI.
            if (DetourHelper.NormalOldCalled())
            {
                // Тест старой функции.
                return null;
            }

            // The exception text names the framework method that was not reached.
            OldCalledException ex = new OldCalledException("SecurityUtils.GetKeyDerivationAlgorithm");
            NortaVio.Galnevo.NetDetours.DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        #endregion

        #endregion

        #region Работа с методами.

        #region Source.

        /// <summary>Объект синхронизации.</summary>
        private static object _internalSyncObject;

        /// <summary>Тип.</summary>
        private static Type _originalType;

        #endregion

        #region Специфичные.

        #region GenerateId.

        /// <summary>Метод.</summary>
        private static MethodInfo _generateIdMethod;

        #endregion

        #region GetSecurityKey<T>.

        /// <summary>Метод.</summary>
        private static MethodInfo _getSecurityKeyMethod;

        #endregion

        #region IsSupportedAlgorithm.

        /// <summary>Метод.</summary>
        private static MethodInfo _isSupportedAlgorithmMethod;

        #endregion

        #region GetKeyDerivationAlgorithm.

        /// <summary>Метод.</summary>
        private static MethodInfo _GetKeyDerivationAlgorithmMethod;

        /// <summary>Исходный метод.</summary>
        private static MethodInfo _srcGetKeyDerivationAlgorithm;

        /// <summary>Замещающий метод.</summary>
        private static MethodInfo _dstGetKeyDerivationAlgorithm;

        /// <summary>Метод для вызова исходного.</summary>
        private static MethodInfo _oldGetKeyDerivationAlgorithm;

        #endregion

        #endregion

        #endregion

        #region Детуринг.

        /// <summary>Поиск ии инициализация задетуренных методов.</summary>
        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            // The start and success traces frame the whole setup, so a failure in between leaves
            // only the start entry.
            NortaVio.Galnevo.NetDetours.DetourTraceHelper.InfoInitDetourAssemblyStart();
            // Building the helper reads OriginalType, which loads the framework type or throws
            // TypeLoadException.
            NetDetours.DetourHelper helper = new NortaVio.Galnevo.NetDetours.DetourHelper(OriginalType, typeof(CPSecurityUtils));
            // The helper matches methods by name between the framework type and this class, so
            // both replacements must keep the framework names.
            helper.MakeOneDetourMethod("CreateTokenFromEncryptedKeyClause");
            helper.MakeOneDetourMethod("EnsureCertificateCanDoKeyExchange");
            // Чтобы в 35 framework не было ошибки. В нем нет метода.
            if (GetKeyDerivationAlgorithmMethod != null)
            {
                // The three-argument overload pairs source, replacement and Old stub explicitly,
                // because the replacement takes object instead of the framework's parameter type.
                NortaVio.Galnevo.NetDetours.DetourHelper.MakeOneDetourMethod(SrcGetKeyDerivationAlgorithm, DstGetKeyDerivationAlgorithm, OldGetKeyDerivationAlgorithm);
            }

            NortaVio.Galnevo.NetDetours.DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Возвращает адрес экземпляра делегата для замещения.
        /// </summary>
        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // Заменяемый метод.
            var dst = new NortaVio.Galnevo.NetDetours.DetourHelper(OriginalType, typeof(CPSecurityUtils));
            // Only the address for the EnsureCertificateCanDoKeyExchange replacement is returned;
            // the helper is built the same way as in InitDetours.
            return dst.GetProcAddress("EnsureCertificateCanDoKeyExchange");
        }

        #endregion

        #region Работа с методами.

        #region Source.

        /// <summary>Объект синхронизации.</summary>
        private static object InternalSyncObject
        {
            get
            {
                // The fast path returns the existing lock object without any synchronisation.
                if (_internalSyncObject != null)
                {
                    return _internalSyncObject;
                }
                object syncObject = new object();
                // Only the first thread to reach this line stores its object; a later thread's
                // object is dropped. The method therefore returns the field and not the local, so
                // all threads lock on the same object.
                Interlocked.CompareExchange(ref _internalSyncObject, syncObject, null);
                return _internalSyncObject;
            }
        }

        /// <summary>Тип System.ServiceModel.Security.SecurityUtils.</summary>
        internal static Type OriginalType
        {
            get
            {
                // Concurrent first callers can all pass this check; each then resolves the type
                // again inside the lock and stores the same Type.
                if (_originalType != null)
                {
                    return _originalType;
                }
                lock (InternalSyncObject)
                {
                    Assembly assembly = MasterServiceModel.DetouredAssembly;
                    // The true argument makes a missing type throw TypeLoadException instead of
                    // caching null.
                    _originalType = assembly.GetType("System.ServiceModel.Security.SecurityUtils", true);
                    Thread.MemoryBarrier(); // Write memory fence.
                }
                return _originalType;
            }
        }

        /// <summary>GenerateId.</summary>
        private static MethodInfo GenerateIdMethod
        {
            get
            {
                if (_generateIdMethod != null)
                {
                    return _generateIdMethod;
                }
                lock (InternalSyncObject)
                {
                    // BindingFlags.NonPublic finds the private static method; it is looked up by
                    // name with no parameter types.
                    _generateIdMethod = OriginalType.GetMethod("GenerateId", BindingFlags.Static | BindingFlags.NonPublic);
                    // A missing method throws and leaves the field null, so the next access tries
                    // the lookup again.
                    if (_generateIdMethod == null)
                    {
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "SecurityUtils", "GenerateId()"));
                    }
                    Thread.MemoryBarrier(); // Write memory fence.
                }
                return _generateIdMethod;
            }
        }

        /// <summary>
        /// Получить значение свойства или метода в классе System.ServiceModel.Security.SecurityUtils.
        /// </summary>
        /// <returns>Значение.</returns>
        public static string GenerateId()
        {
            // The static call passes a null target and no arguments; errors raised inside
            // GenerateId arrive wrapped in TargetInvocationException.
            return (string)GenerateIdMethod.Invoke(null, new object[] { });
        }

        /// <summary>GetSecurityKey.</summary>
        private static MethodInfo GetSecurityKeyMethod
        {
            get
            {
                if (_getSecurityKeyMethod != null)
                {
                    return _getSecurityKeyMethod;
                }
                lock (InternalSyncObject)
                {
                    // The cached method is the open generic definition; GetSecurityKey closes it
                    // over T on every call.
                    _getSecurityKeyMethod = OriginalType.GetMethod("GetSecurityKey", BindingFlags.Static | BindingFlags.NonPublic);
                    if (_getSecurityKeyMethod == null)
                    {
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "SecurityUtils", "GetSecurityKey<T>(SecurityToken)"));
                    }
                    Thread.MemoryBarrier(); // Write memory fence.
                }
                return _getSecurityKeyMethod;
            }
        }

        /// <summary>
        /// Получить значение свойства или метода в классе System.ServiceModel.Security.SecurityUtils.
        /// </summary>
        /// <typeparam name="T">Тип.</typeparam>
        /// <param name="token">Token.</param>
        /// <returns>Значение.</returns>
        internal static T GetSecurityKey<T>(SecurityToken token) where T : SecurityKey
        {
            // MakeGenericMethod builds a new closed method each time, because only the generic
            // definition is cached.
            MethodInfo gen = GetSecurityKeyMethod.MakeGenericMethod(typeof(T));
            // The result is cast to T, so a key of another type ends in InvalidCastException.
            return (T)gen.Invoke(null, new object[] { token });
        }

        /// <summary>IsSupportedAlgorithm.</summary>
        private static MethodInfo IsSupportedAlgorithmMethod
        {
            get
            {
                if (_isSupportedAlgorithmMethod != null)
                {
                    return _isSupportedAlgorithmMethod;
                }
                lock (InternalSyncObject)
                {
                    // Looked up by name alone, like GenerateId, so it relies on the framework
                    // having one method with this name.
                    _isSupportedAlgorithmMethod = OriginalType.GetMethod("IsSupportedAlgorithm", BindingFlags.Static | BindingFlags.NonPublic);
                    if (_isSupportedAlgorithmMethod == null)
                    {
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "SecurityUtils", "IsSupportedAlgorithm(string, SecurityToken)"));
                    }
                    Thread.MemoryBarrier(); // Write memory fence.
                }
                return _isSupportedAlgorithmMethod;
            }
        }

        /// <summary>
        /// Получить вызов метода в классе System.ServiceModel.Security.SecurityUtils.
        /// </summary>
        /// <param name="algorithm">Алгоритм.</param>
        /// <param name="token">Токен.</param>
        /// <returns>Признак поддержки алгоритма.</returns>
        public static bool IsSupportedAlgorithm(string algorithm, SecurityToken token)
        {
            // The boxed result of the framework check is unboxed to bool.
            return (bool)IsSupportedAlgorithmMethod.Invoke(null, new object[] { algorithm, token });
        }

        /// <summary>GetKeyDerivationAlgorithm в 45 OriginalType.</summary>
        private static MethodInfo GetKeyDerivationAlgorithmMethod
        {
            get
            {
                try
                {
                    // Unlike the other accessors, this one is not cached and repeats the lookup on
                    // every access. If SecureConversationVersion is absent, GetType with false
                    // returns null. A null entry in the types array makes GetMethod throw
                    // ArgumentNullException, which is turned into a null result, and InitDetours
                    // then skips this detour.
                    _GetKeyDerivationAlgorithmMethod = OriginalType.GetMethod("GetKeyDerivationAlgorithm", BindingFlags.Static | BindingFlags.NonPublic
                        , Type.DefaultBinder
                        , new Type[] { OriginalType.Assembly.GetType("System.ServiceModel.Security.SecureConversationVersion", false) }
                        , null);
                }
                catch (ArgumentNullException)
                {
                    // Метода нет, что нет ошибки.
                    return null;
                }
                // A present parameter type with no matching method also yields null here.
                return _GetKeyDerivationAlgorithmMethod;
            }
        }

        /// <summary>Исходный GetKeyDerivationAlgorithm в OriginalType.</summary>
        private static MethodInfo SrcGetKeyDerivationAlgorithm
        {
            get
            {
                if (_srcGetKeyDerivationAlgorithm != null)
                {
                    return _srcGetKeyDerivationAlgorithm;
                }
                lock (InternalSyncObject)
                {
                    // This lookup does not catch the null parameter type, so it is only safe to
                    // reach after GetKeyDerivationAlgorithmMethod has returned a method.
                    _srcGetKeyDerivationAlgorithm = OriginalType.GetMethod("GetKeyDerivationAlgorithm", BindingFlags.Static | BindingFlags.NonPublic
                        , null
                        , new Type[] { OriginalType.Assembly.GetType("System.ServiceModel.Security.SecureConversationVersion", false) }
                        , null);
                    Thread.MemoryBarrier(); // Write memory fence.
                }
                return _srcGetKeyDerivationAlgorithm;
            }
        }

        /// <summary>Замещающий GetKeyDerivationAlgorithm.</summary>
        private static MethodInfo DstGetKeyDerivationAlgorithm
        {
            get
            {
                if (_dstGetKeyDerivationAlgorithm != null)
                {
                    return _dstGetKeyDerivationAlgorithm;
                }
                lock (InternalSyncObject)
                {
                    // Selects this class's GetKeyDerivationAlgorithm overload that takes object,
                    // which is the replacement target.
                    _dstGetKeyDerivationAlgorithm = typeof(CPSecurityUtils).GetMethod("GetKeyDerivationAlgorithm", BindingFlags.Static | BindingFlags.NonPublic
                        , Type.DefaultBinder
                        , new Type[] { typeof(object) }
                        , null);
                    Thread.MemoryBarrier(); // Write memory fence.
                }
                return _dstGetKeyDerivationAlgorithm;
            }
        }

        /// <summary>GetKeyDerivationAlgorithmOld для вызова исходного метода.</summary>
        private static MethodInfo OldGetKeyDerivationAlgorithm
        {
            get
            {
                if (_oldGetKeyDerivationAlgorithm != null)
                {
                    return _oldGetKeyDerivationAlgorithm;
                }
                lock (InternalSyncObject)
                {
                    // Selects the Old stub by the same object signature, so the DetourHelper can
                    // route calls to the original through it.
                    _oldGetKeyDerivationAlgorithm = typeof(CPSecurityUtils).GetMethod("GetKeyDerivationAlgorithmOld", BindingFlags.Static | BindingFlags.NonPublic
                        , Type.DefaultBinder
                        , new Type[] { typeof(object) }
                        , null);
                    Thread.MemoryBarrier(); // Write memory fence.
                }
                return _oldGetKeyDerivationAlgorithm;
            }
        }

        #endregion

        #endregion
    }
}
