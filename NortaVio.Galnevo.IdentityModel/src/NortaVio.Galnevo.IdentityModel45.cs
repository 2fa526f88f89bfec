/*
 * Replaces SamlAssertion.BuildCryptoList and SecurityTokenService's CreateSecurityTokenDescriptor
 * and GetProofToken with versions that handle GOST transport algorithms. DetourHelper pairs each
 * framework type with a class here that declares methods of the same names. Each class finds its
 * framework type once, under a lock, and InitDetours sets up the redirection for that type. The
 * replacement methods pass cases they do not handle to the method of the same name suffixed Old.
 * The shown body of each Old method returns null when DetourHelper.NormalOldCalled is true, and
 * otherwise traces and throws OldCalledException. CPSecurityTokenResolver calls
 * TryResolveSecurityKey on a wrapped object through reflection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel;
using System.IdentityModel.Configuration;
using System.IdentityModel.Protocols.WSTrust;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Permissions;
using NortaVio.Galnevo.IdentityModel.Properties;
using System.Security;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.ServiceModel;
using System.Threading;

namespace NortaVio.Galnevo.IdentityModel
{
    /// <summary>
    /// Holds the replacement for SamlAssertion.BuildCryptoList. Its instance members read
    /// SamlAssertion's private fields through reflection, and FieldInfo.GetValue accepts only an
    /// instance of the declaring type, so they work only when the running instance is a
    /// SamlAssertion.
    /// </summary>
    internal class CPSamlAssertion
    {
        /// <summary>
        /// Created on first use and shared by every thread that initialises _originalType.
        /// </summary>
        private static object _internalSyncObject;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                {
                    return _internalSyncObject;
                }
                object value = new object();
                // CompareExchange stores value only while the field is still null. A thread that
                // loses the race drops its own object and returns the winner's, so all threads
                // lock on the same instance.
                Interlocked.CompareExchange(ref _internalSyncObject, value, null);
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Cached SamlAssertion type, taken from MasterIdentityModel.DetouredAssembly rather than
        /// from a compile-time typeof.
        /// </summary>
        private static Type _originalType = null;

        internal static Type OriginalType
        {
            get
            {
                // Fast path without the lock once the type has been cached.
                if (_originalType != null)
                {
                    return _originalType;
                }

                bool lockTaken = false;
                object lockObject = null;
                try
                {
                    // Entering with lockTaken lets the finally block release only a lock that was
                    // actually acquired.
                    Monitor.Enter(lockObject = InternalSyncObject, ref lockTaken);
                    Assembly asm = MasterIdentityModel.DetouredAssembly;
                    // throwOnError is true, so a missing type raises an exception instead of
                    // caching null and repeating the lookup on every call.
                    _originalType = asm.GetType("System.IdentityModel.Tokens.SamlAssertion", true);
                    // The barrier publishes the stored type before other threads can read it
                    // through the unlocked fast path.
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(lockObject);
                    }
                }
                return _originalType;
            }
        }

        /// <summary>
        /// Redirects BuildCryptoList, with start and success traces around it. A failure inside
        /// DetourHelper skips the success trace.
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPSamlAssertion));
            dh.MakeOneDetourMethod("BuildCryptoList");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Builds a new helper for the same type pair on every call and returns the address
        /// DetourHelper reports for BuildCryptoList.
        /// </summary>
        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPSamlAssertion));
            IntPtr ptr = dh.GetProcAddress("BuildCryptoList");
            return ptr;
        }

        /// <summary>
        /// Looked up again on each access. If the private instance field "statements" did not
        /// exist, GetField would return null and m_statements would throw NullReferenceException.
        /// </summary>
        private static FieldInfo statementsInfo
        {
            get { return OriginalType.GetField("statements", BindingFlags.NonPublic | BindingFlags.Instance); }
        }

        /// <summary>
        /// Returned as object and cast to Collection&lt;SamlStatement&gt; at each use.
        /// </summary>
        private object m_statements
        {
            get { return statementsInfo.GetValue(this); }
        }

        /// <summary>
        /// Collects the keys of the subject statements in first-seen order and drops symmetric keys
        /// that equal a key already collected.
        /// </summary>
        private ReadOnlyCollection<SecurityKey> BuildCryptoList()
        {
            DetourTraceHelper.Call();
            List<SecurityKey> cryptoList = new List<SecurityKey>();

            // The count is read again on every pass, through reflection and a cast.
            for (int i = 0; i < ((Collection<SamlStatement>)m_statements).Count; ++i)
            {
                SamlSubjectStatement subjectStmt = ((Collection<SamlStatement>)m_statements)[i] as SamlSubjectStatement;
                // Statements that are not subject statements contribute no key.
                if (subjectStmt != null)
                {
                    // Despite its name, fNewKey becomes true when an equal key is already in the
                    // list, and that keeps the current key out of the list. It starts as false for
                    // each statement.
                    bool fNewKey = false;
                    SecurityKey subjectStmtKey = null;
                    if (subjectStmt.SamlSubject != null)
                    {
                        subjectStmtKey = subjectStmt.SamlSubject.Crypto;
                    }
                    // Only in-memory symmetric keys are checked for duplicates. Any other non-null
                    // key is always added.
                    InMemorySymmetricSecurityKey subjectKeyAsInMem = subjectStmtKey as InMemorySymmetricSecurityKey;
                    if (subjectKeyAsInMem != null)
                    {
                        for (int j = 0; j < cryptoList.Count; ++j)
                        {
                            // GOST case: both keys are CP keys of the same size, and they are
                            // compared by hash rather than by raw key bytes.
                            if (cryptoList[j] is CPInMemorySymmetricSecurityKey &&
                                (cryptoList[j].KeySize == subjectKeyAsInMem.KeySize) &&
                                (subjectStmtKey is CPInMemorySymmetricSecurityKey))
                            {
                                string encMethod = string.Empty;
                                // The hash algorithm comes from the encryption method of the
                                // subject's first key identifier clause. A subject with no
                                // clauses, or with a first clause that is not an
                                // EncryptedKeyIdentifierClause, throws.
                                if (subjectStmt.SamlSubject.KeyIdentifier.Count != 0)
                                {
                                    EncryptedKeyIdentifierClause encrKey =
                                        subjectStmt.SamlSubject.KeyIdentifier[0] as EncryptedKeyIdentifierClause;
                                    if (encrKey != null)
                                    {
                                        encMethod = encrKey.EncryptionMethod;
                                    }
                                    else
                                    {
                                        throw new ArgumentNullException(nameof(EncryptedKeyIdentifierClause));
                                    }
                                }
                                else
                                {
                                    throw new Exception("EncryptedKeyIdentifierClause not found in SamlSubject");
                                }

                                string gostEncAlg = string.Empty;

                                // Maps the transport algorithm to the hash of the same family; for
                                // example, transport-gost2012-256 selects gostr34112012-256. Any
                                // other method, including null, goes to default and throws.
                                switch (encMethod)
                                {
                                    case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001":
                                        gostEncAlg = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411";
                                        break;
                                    case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256":
                                        gostEncAlg = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256";
                                        break;
                                    case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512":
                                        gostEncAlg = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512";
                                        break;
                                    default:
                                        throw new
                                            CryptographicException(string
                                                .Format(Resources.Culture,
                                                    Resources.UnsupportedCryptoAlgorithm, encMethod));
                                }

                                // Both keys are hashed with the same algorithm, so their hashes
                                // can be compared byte by byte.
                                byte[] cryptoListKey =
                                    ((CPInMemorySymmetricSecurityKey)cryptoList[j]).GetSymmetricKeyHash(gostEncAlg);
                                byte[] subjectStmtKeyAsInMem =
                                    ((CPInMemorySymmetricSecurityKey)subjectKeyAsInMem).GetSymmetricKeyHash(gostEncAlg);

                                int k = 0;
                                // The loop length is taken from the list entry's hash. For
                                // example, identical 32-byte hashes let k reach 32, so the key is
                                // a duplicate. A mismatch at byte 3 stops at k = 3, so fNewKey is
                                // false and the scan moves to the next list entry.
                                for (k = 0; k < cryptoListKey.Length; ++k)
                                {
                                    if (cryptoListKey[k] != subjectStmtKeyAsInMem[k])
                                    {
                                        break;
                                    }
                                }

                                fNewKey = (k == cryptoListKey.Length);
                            }
                            else if (cryptoList[j] is InMemorySymmetricSecurityKey &&
                                     cryptoList[j].KeySize == subjectKeyAsInMem.KeySize &&
                                     subjectStmtKey is InMemorySymmetricSecurityKey)
                            {
                                // Reached when the CP condition fails but both keys are in-memory
                                // keys of equal size. The raw symmetric key bytes are compared.
                                byte[] cryptoListKey =
                                    ((InMemorySymmetricSecurityKey)cryptoList[j]).GetSymmetricKey();
                                byte[] subjectStmtKeyAsInMem =
                                    ((InMemorySymmetricSecurityKey)subjectStmtKey).GetSymmetricKey();

                                int k = 0;
                                // Same comparison as above. k equals the length only if every byte
                                // matched.
                                for (k = 0; k < cryptoListKey.Length; ++k)
                                {
                                    if (cryptoListKey[k] != subjectStmtKeyAsInMem[k])
                                    {
                                        break;
                                    }
                                }

                                fNewKey = (k == cryptoListKey.Length);
                            }

                            // Stops scanning at the first equal key found.
                            if (fNewKey)
                            {
                                break;
                            }
                        }
                    }

                    // A null Crypto is never added. For example, two subject statements that carry
                    // the same symmetric key produce one entry, while two equal asymmetric keys
                    // produce two.
                    if (!fNewKey && subjectStmtKey != null)
                    {
                        cryptoList.Add(subjectStmtKey);
                    }
                }
            }

            DetourTraceHelper.CallSuccess();
            // Callers receive a read-only wrapper around the list.
            return cryptoList.AsReadOnly();
        }

        /// <summary>
        /// Trace-only stub. NoInlining stops the JIT from merging it into callers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        private ReadOnlyCollection<SecurityKey> BuildCryptoListOld()
        {
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }
            else
            {
                OldCalledException oldCallExp = new OldCalledException("BuildCryptoList");
                DetourTraceHelper.CriticalOldCalled(oldCallExp);
                throw oldCallExp;
            }

        }
    }

    /// <summary>
    /// Wraps an object, which must be a SecurityTokenResolver or Invoke throws, and calls its
    /// TryResolveSecurityKey through reflection.
    /// </summary>
    internal class CPSecurityTokenResolver
    {
        private static object _internalSyncObject;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                {
                    return _internalSyncObject;
                }
                object value = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, value, null);
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get { return typeof(SecurityTokenResolver); }
        }

        /// <summary>
        /// The object is stored without checks. A null target makes the later Invoke of this
        /// instance method throw TargetException.
        /// </summary>
        public CPSecurityTokenResolver(object obj)
        {
            _this = obj;
        }

        /// <summary>
        /// Lookup is cached under the same double-checked locking pattern as the type cache above.
        /// </summary>
        private static MethodInfo _tryResolveSecurityKeyMethod;

        private static MethodInfo TryResolveSecurityKeyMethod
        {
            get
            {
                if (_tryResolveSecurityKeyMethod != null)
                {
                    return _tryResolveSecurityKeyMethod;
                }

                bool lockTaken = false;
                object lockObject = null;
                try
                {
                    Monitor.Enter(lockObject = InternalSyncObject, ref lockTaken);
                    // Looked up by name among public members. If it is not found, an
                    // incompatible-framework CryptographicException is thrown and nothing is
                    // cached.
                    _tryResolveSecurityKeyMethod = OriginalType.GetMethod("TryResolveSecurityKey");
                    if (_tryResolveSecurityKeyMethod == null)
                    {
                        throw new CryptographicException(string
                            .Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
                                "SecurityTokenResolver", "TryResolveSecurityKey(...)"));
                    }

                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(lockObject);
                    }
                }

                return _tryResolveSecurityKeyMethod;
            }
        }

        private object _this;

        public bool TryResolveSecurityKey(SecurityKeyIdentifierClause keyIdentifierClause,
            out SecurityKey key)
        {
            object[] pList; //Объявление писка параметров необхдимо, что бы параметр Key можно было получить 
            bool result;
            pList = new object[]
            {
                keyIdentifierClause,
                null
            };
            // Invoke dispatches virtually, so an override on the wrapped resolver's own type runs.
            // Its boolean result comes back boxed and is unboxed here.
            result = (bool) TryResolveSecurityKeyMethod.Invoke(_this, pList);
            // Invoke writes the out argument back into the array. The key may be null when result
            // is false.
            key = (SecurityKey) pList[1];
            return result;
        }
    }

    /// <summary>
    /// Derives from SecurityTokenService so its methods match the framework signatures that
    /// DetourHelper redirects to.
    /// </summary>
    internal class CPSecurityTokenService : SecurityTokenService
    {
        private static object _internalSyncObject;

        public CPSecurityTokenService(SecurityTokenServiceConfiguration config)
            : base(config)
        {
        }

        /// <summary>
        /// GetScope and GetOutputClaimsIdentity are abstract in SecurityTokenService. These
        /// overrides only make the class concrete and supply no scope or claims.
        /// </summary>
        protected override Scope GetScope(ClaimsPrincipal principal, RequestSecurityToken request)
        {
            return null;
        }

        protected override ClaimsIdentity GetOutputClaimsIdentity(ClaimsPrincipal principal,
            RequestSecurityToken request, Scope scope)
        {
            return null;
        }

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                {
                    return _internalSyncObject;
                }
                object value = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, value, null);
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Unlike SamlAssertion, the type comes straight from typeof, so no lazy loading is needed.
        /// </summary>
        internal static Type OriginalType
        {
            [SecurityCritical]
            get { return typeof(SecurityTokenService); }
        }

        /// <summary>
        /// Both token-descriptor creation and proof-token creation are redirected. Only
        /// CreateSecurityTokenDescriptor has its address reported below.
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPSecurityTokenService));
            dh.MakeOneDetourMethod("CreateSecurityTokenDescriptor");
            dh.MakeOneDetourMethod("GetProofToken");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // When MasterIdentityModel.isDetourNeeded is false, the method returns -2 instead of
            // an address.
            if (MasterIdentityModel.isDetourNeeded)
            {
                DetourHelper dh = new DetourHelper(OriginalType, typeof(CPSecurityTokenService));
                IntPtr ptr = dh.GetProcAddress("CreateSecurityTokenDescriptor");
                return ptr;
            }
            else
            {
                return new IntPtr(-2L);
            }
        }

        /// <summary>
        /// Builds the token descriptor, choosing GOST 28147 or AES-256 session-key encryption from
        /// the scope's wrapping algorithm.
        /// </summary>
        [SecuritySafeCritical]
        protected override SecurityTokenDescriptor CreateSecurityTokenDescriptor(RequestSecurityToken request,
            Scope scope)
        {
            DetourTraceHelper.Call();
            if (request == null)
            {
                throw CPDiagnosticUtility.CPExceptionUtility.ThrowHelperArgumentNull(nameof(request));
            }

            if (scope == null)
            {
                throw CPDiagnosticUtility.CPExceptionUtility.ThrowHelperArgumentNull(nameof(scope));
            }

            // Addresses and signing credentials come from the scope.
            SecurityTokenDescriptor tokenDescriptor = new SecurityTokenDescriptor
            {
                AppliesToAddress = scope.AppliesToAddress,
                ReplyToAddress = scope.ReplyToAddress,
                SigningCredentials = scope.SigningCredentials
            };

            // Falls back to the configuration's signing credentials when the scope has none.
            if (tokenDescriptor.SigningCredentials == null)
            {
                tokenDescriptor.SigningCredentials = SecurityTokenServiceConfiguration.SigningCredentials;
            }

            // Only asymmetric wrapping credentials get encryption. With null or symmetric scope
            // credentials, the descriptor goes out with no EncryptingCredentials.
            if ((scope.EncryptingCredentials != null) &&
                (scope.EncryptingCredentials.SecurityKey is AsymmetricSecurityKey))
            {
                // A null requested algorithm passes this check. An algorithm outside this set,
                // such as AES-128, leaves the token unencrypted.
                if (request.EncryptionAlgorithm == null ||
                    request.EncryptionAlgorithm == SecurityAlgorithms.Aes256Encryption ||
                    request.EncryptionAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001" ||
                    request.EncryptionAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147" ||
                    request.EncryptionAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256" ||
                    request.EncryptionAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512")
                {
                    // An encryption algorithm in the secondary parameters also has to be AES-256,
                    // GOST 28147 or a GOST transport algorithm. Otherwise the method returns without
                    // encryption and skips the success trace.
                    if ((request.SecondaryParameters != null) &&
                        (request.SecondaryParameters.EncryptionAlgorithm != null))
                    {
                        ////Если алгоритм шифрования не совпадает с алгоритмом шифрования ГОСТ - пропуск обработки ГОСТ
                        if ((request.SecondaryParameters.EncryptionAlgorithm != SecurityAlgorithms.Aes256Encryption) &&
                            (request.SecondaryParameters.EncryptionAlgorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001") &&
                            (request.SecondaryParameters.EncryptionAlgorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147") &&
                            (request.SecondaryParameters.EncryptionAlgorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256") &&
                            (request.SecondaryParameters.EncryptionAlgorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512"))
                        {
                            return tokenDescriptor;
                        }
                    }

                    // The session-key cipher follows the scope's wrapping algorithm, not the
                    // request. For example, a request for gost28147 with RSA-OAEP scope
                    // credentials still gets AES-256.
                    if ((scope.EncryptingCredentials.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001") ||
                        (scope.EncryptingCredentials.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256") ||
                        (scope.EncryptingCredentials.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512"))
                    {
                        // EncryptedKeyEncryptingCredentials creates a new 256-bit key for GOST
                        // 28147 and wraps it with the scope's GOST credentials.
                        tokenDescriptor.EncryptingCredentials =
                            new EncryptedKeyEncryptingCredentials(scope.EncryptingCredentials, 256,
                                "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147");
                    }
                    else
                    {
                        // Any other wrapping algorithm gets an AES-256 session key and is traced
                        // as ignored.
                        DetourTraceHelper.CallIgnore();
                        tokenDescriptor.EncryptingCredentials =
                            new EncryptedKeyEncryptingCredentials(scope.EncryptingCredentials, 256,
                                SecurityAlgorithms.Aes256Encryption);
                    }
                }
            }

            DetourTraceHelper.CallSuccess();
            return tokenDescriptor;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        protected SecurityTokenDescriptor CreateSecurityTokenDescriptorOld(RequestSecurityToken request,
            Scope scope)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }
            else
            {
                OldCalledException oldCallExp = new OldCalledException("SecurityTokenService.CreateSecurityTokenDescriptor");
                DetourTraceHelper.CriticalOldCalled(oldCallExp);
                throw oldCallExp;
            }
        }

        /// <summary>
        /// Builds the proof descriptor. It handles symmetric keys wrapped with GOST and hands other
        /// symmetric cases to GetProofTokenOld.
        /// </summary>
        [SecuritySafeCritical]
        protected override ProofDescriptor GetProofToken(RequestSecurityToken request, Scope scope)
        {
            DetourTraceHelper.Call();
            if (request == null)
            {
                throw CPDiagnosticUtility.CPExceptionUtility.ThrowHelperArgumentNull(nameof(request));
            }

            if (scope == null)
            {
                throw CPDiagnosticUtility.CPExceptionUtility.ThrowHelperArgumentNull(nameof(scope));
            }

            // Computed up front but only used by the GOST symmetric branch.
            EncryptingCredentials requestorEncryptingCredentials = GetRequestorProofEncryptingCredentials(request);

            // This check runs before the key type is read, so symmetric scope credentials fail
            // every request, including asymmetric and bearer ones.
            if ((scope.EncryptingCredentials != null) &&
                !(scope.EncryptingCredentials.SecurityKey is AsymmetricSecurityKey))
            {
                throw CPDiagnosticUtility.CPExceptionUtility
                    .ThrowHelperError(new SecurityTokenException(CPSR.GetString("ID4179")));
            }

            EncryptingCredentials serviceProofEncryptingCredentials = scope.EncryptingCredentials;

            // An empty or null key type counts as symmetric.
            string keyType = string.IsNullOrEmpty(request.KeyType)
                ? KeyTypes.Symmetric
                : request.KeyType;
            
            // An asymmetric proof requires the requestor's UseKey and only references its key
            // identifier.
            if (keyType == KeyTypes.Asymmetric)
            {
                if (request.UseKey == null)
                {
                    throw CPDiagnosticUtility.CPExceptionUtility.ThrowHelperError(
                            new InvalidRequestException(CPSR.GetString("ID3091")));
                }

                return new AsymmetricProofDescriptor(request.UseKey.SecurityKeyIdentifier);
            }
            else if (keyType == KeyTypes.Symmetric)
            {
                // Fails if the scope requires symmetric key encryption but no wrapping credentials
                // exist.
                if (serviceProofEncryptingCredentials == null && scope.SymmetricKeyEncryptionRequired)
                {
                    throw CPDiagnosticUtility.CPExceptionUtility
                        .ThrowHelperError(new RequestFailedException(CPSR.GetString("ID4007")));
                }

                int? keySizeInBits = request.KeySizeInBits;
                // A key size is mandatory. For example, a request without KeySizeInBits fails with
                // ID2059 even before the algorithm is checked.
                if (!keySizeInBits.HasValue)
                {
                    throw CPDiagnosticUtility.CPExceptionUtility.ThrowHelperError(
                            new RequestFailedException(CPSR.GetString("ID2059")));
                }

                // Null credentials or a null algorithm take the fallback below.
                if (serviceProofEncryptingCredentials != null &&
                    serviceProofEncryptingCredentials.Algorithm != null)
                {
                    if (serviceProofEncryptingCredentials.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001" ||
                        serviceProofEncryptingCredentials.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256" ||
                        serviceProofEncryptingCredentials.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512")
                    {
                        // In the GOST path, the key size, both sets of credentials, the
                        // requestor's entropy bytes and EncryptWith go to
                        // CPSymmetricProofDescriptor.
                        if (request.Entropy != null)
                        {
                            return new CPSymmetricProofDescriptor(request.KeySizeInBits.Value,
                                serviceProofEncryptingCredentials,
                                requestorEncryptingCredentials, request.Entropy.GetKeyBytes(),
                                request.EncryptWith);
                        }
                        else
                        {
                            // GOST symmetric proofs have no server-only key generation path, so a
                            // request without entropy fails.
                            throw CPDiagnosticUtility.CPExceptionUtility.ThrowHelperError(
                                new NotImplementedException("Client must provide entropy \nfor gost scenario"));
                        }
                    }
                    else
                    {
                        // Non-GOST wrapping algorithms are handed to GetProofTokenOld and traced
                        // as ignored.
                        DetourTraceHelper.CallIgnore();
                        return GetProofTokenOld(request, scope);
                    }
                }
                else
                {
                    DetourTraceHelper.CallIgnore();
                    return GetProofTokenOld(request, scope);
                }
            }
            else if (StringComparer.Ordinal.Equals(keyType, KeyTypes.Bearer))
            {
                ////Bearer Keys are server generated symmetric keys used to authorize requests by possesion of a token.
                ////These keys are only trusted when SSL is enabled
                DetourTraceHelper.CallSuccess();
                // Bearer requests get no proof descriptor.
                return null;
            }

            DetourTraceHelper.CallSuccess();
            // Any unrecognised key type also returns null and is traced as a success.
            return null;
        }

        /// <summary>
        /// Trace-only stub, reached from the fallbacks in GetProofToken.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        protected ProofDescriptor GetProofTokenOld(RequestSecurityToken request, Scope scope)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }
            else
            {
                OldCalledException oldCallExp = new OldCalledException("SecurityTokenService.GetProofToken");
                DetourTraceHelper.CriticalOldCalled(oldCallExp);
                throw oldCallExp;
            }
        }
    }
}
