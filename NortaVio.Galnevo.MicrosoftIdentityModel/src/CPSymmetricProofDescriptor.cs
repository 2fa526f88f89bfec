namespace NortaVio.Galnevo.MicrosoftIdentityModel
{
    using System.IdentityModel.Tokens;

    using Microsoft.IdentityModel;
    using Microsoft.IdentityModel.Protocols.WSTrust;
    using Microsoft.IdentityModel.SecurityTokenService;
    using Microsoft.IdentityModel.Tokens;
    using EncryptingCredentials = Microsoft.IdentityModel.SecurityTokenService.EncryptingCredentials;
    using ProofDescriptor = Microsoft.IdentityModel.Tokens.ProofDescriptor;

    using NortaVio.Galnevo.NetDetours;
    using NortaVio.Galnevo.Xml;
    using System.Reflection;
    using System.Security;

    /// <summary>
    /// Stands in for the framework's symmetric proof descriptor: GOST-wrapped credentials take this
    /// class's path, while null or RSA-OAEP wrapping is handed back to the framework code through
    /// the *Old methods.
    /// </summary>
    public class CPSymmetricProofDescriptor : ProofDescriptor
    {
        internal static System.Type OriginalType { [SecurityCritical] get { return typeof(Microsoft.IdentityModel.Tokens.SymmetricProofDescriptor); } }
        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // Only the constructor, the KeyIdentifier getter and ApplyTo are redirected, so every
            // other member still runs the framework's own code against framework fields.
            DetourHelper hlp = new DetourHelper(OriginalType, typeof(CPSymmetricProofDescriptor));
            hlp.MakeOneDetourConstructor(Ctor5);
            hlp.MakeOneDetourMethod("get_KeyIdentifier");
            hlp.MakeOneDetourMethod("ApplyTo");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static System.IntPtr GetDetouredProcAddress()
        {
            // A return of -2 tells the caller that no detour was installed, so there is no
            // redirected address to give back.
            if (MasterMicrosoftIdentityModel.isDetourNeeded)
            {
                DetourHelper hlp = new DetourHelper(OriginalType, typeof(CPSymmetricProofDescriptor));
                return hlp.GetProcAddress("ApplyTo");
            }
            else
                return new System.IntPtr(-2);
        }

        private static System.Reflection.MethodInfo _ctor5;
        private static System.Reflection.MethodInfo Ctor5
        {
            get
            {
                // Double-checked lazy lookup: the fast path reads the field without the lock, and
                // the barrier before leaving the lock keeps a half-published value from being
                // seen.
                if (_ctor5 != null) return _ctor5;
                lock (InternalSyncObject)
                {
                    System.Type[] types;
                    types = new System.Type[]
                    {
                        typeof(int),
                        typeof(Microsoft.IdentityModel.SecurityTokenService.EncryptingCredentials),
                        typeof(Microsoft.IdentityModel.SecurityTokenService.EncryptingCredentials),
                        typeof(byte[]),
                        typeof(string),
                    };
                    // The lookup goes by the exact five-parameter list, so it must match the
                    // ctorOld signature; if nothing matches, a CryptographicException is thrown
                    // instead of returning null.
                    _ctor5 = typeof(CPSymmetricProofDescriptor).GetMethod("ctorOld", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                        null,
                        types, null);
                    if (_ctor5 == null)
                        throw new System.Security.Cryptography.CryptographicException(string.Format(Properties.Resources.Culture,
                            Properties.Resources.Cryptography_IncompatibleFramework, "SymmetricProofDescriptor", "ctor5()"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _ctor5;
            }
        }
        private static object InternalSyncObject
        {
            get
            {
                // CompareExchange lets only the first caller install its object, so every thread
                // ends up locking the same instance.
                if (_internalSyncObject == null)
                {
                    object o = new object();
                    System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }
                return _internalSyncObject;
            }
        }
        private static object _internalSyncObject;

        // We need to store the private fields ourselves!
        Gost28147 _key;
        /// <summary>
        /// The framework keeps these values in private fields of its own that this class cannot
        /// reach, so the redirected members store copies here.
        /// </summary>
        int _keySizeInBits;
        EncryptingCredentials _targetWrappingCredentials;
        EncryptingCredentials _requestorWrappingCredentials;
        SecurityKeyIdentifier _ski;

        byte[] _sourceEntropy;
        byte[] _targetEntropy;

        /// <summary>
        /// Перекрываем
        /// </summary>
        [SecuritySafeCritical]
        public CPSymmetricProofDescriptor(
            int keySizeInBits,
            EncryptingCredentials targetWrappingCredentials,
            EncryptingCredentials requestorWrappingCredentials,
            byte[] sourceEntropy,
            string encryptWith
            )
        {
            DetourTraceHelper.Call();
            if (sourceEntropy == null)
                throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperArgumentNull("sourceEntropy");
            if (sourceEntropy.Length == 0)
                throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperArgument("sourceEntropy", CPSR.GetString("ID2058"));

            // Null or RSA-OAEP wrapping goes to the framework constructor; only other algorithms
            // get the GOST derivation below.
            if (targetWrappingCredentials == null || targetWrappingCredentials.Algorithm.Equals(SecurityAlgorithms.RsaOaepKeyWrap, System.StringComparison.InvariantCultureIgnoreCase))
            {
                DetourTraceHelper.CallIgnore();
                ctorOld(keySizeInBits, targetWrappingCredentials, requestorWrappingCredentials, sourceEntropy, encryptWith);
                return;
            }

            // For Gost ProofDescriptor have to have strightly defined key size
            if (keySizeInBits != NortaVio.Galnevo.ServiceModel.GostAlgorithmSuite.BasicGost.DefaultSymmetricKeyLength || sourceEntropy == null ||
                sourceEntropy.Length != keySizeInBits / 8)
            {
                throw new System.ArgumentOutOfRangeException();
            }
            _keySizeInBits = keySizeInBits;
            _targetWrappingCredentials = targetWrappingCredentials;
            _requestorWrappingCredentials = requestorWrappingCredentials;
            // The target entropy has the same length as the key: keySizeInBits / 8 bytes, so 256
            // bits gives 32 bytes.
            _targetEntropy = new byte[keySizeInBits / 8];
            using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider(new System.Security.Cryptography.CspParameters(75)))
            {
                // Non-zero bytes are used because wrapping fails when the entropy contains zero bytes.
                rng.GetNonZeroBytes(_targetEntropy);
            }

            // The key is derived from the source entropy plus the fresh target entropy; the client
            // runs the same derivation in CPWSTrustChannel.ComputeProofKey.
            using (PrfGost3411 prf = new PrfGost3411(sourceEntropy, new byte[0], _targetEntropy))
            {
                _key = prf.DeriveKey();
            }
            DetourTraceHelper.CallSuccess();
        }
        /// <summary>
        /// Конструктор Microsoft.
        /// Требуется подмена, так как он вместо GetNonZeroBytes содержит GetBytes, пустые байты при оборачивании дают ошибку
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SecurityCritical]
        public void ctorOld(
            int keySizeInBits,
            EncryptingCredentials targetWrappingCredentials,
            EncryptingCredentials requestorWrappingCredentials,
            byte[] sourceEntropy,
            string encryptWith
            )
        {
            // This body only runs when the framework method is called through the detour. Any
            // other call ends in OldCalledException. NoInlining keeps the method as a separate
            // body that can be redirected.
            if (DetourHelper.NormalOldCalled())
                return;
            var inner = new OldCalledException("CPSymmetricProofDescriptor 5 arg..ctor");
            DetourTraceHelper.CriticalOldCalled(inner);
            throw inner;
        }

        [SecuritySafeCritical]
        public override void ApplyTo(RequestSecurityTokenResponse response)
        {
            DetourTraceHelper.Call();
            if (response == null)
                throw CPDiagnosticUtil.CPExceptionUtil.ThrowHelperArgumentNull("response");

            // This test must stay the same as the one in the constructor; otherwise the fields
            // read below may never have been set.
            if (_targetWrappingCredentials == null ||
                _targetWrappingCredentials.Algorithm.Equals(SecurityAlgorithms.RsaOaepKeyWrap, System.StringComparison.InvariantCultureIgnoreCase))
            {
                DetourTraceHelper.CallIgnore();
                ApplyToOld(response);
                return;
            }

            if (_targetEntropy != null)
            {
                // The computed-key algorithm URI is the same string that CPWSTrustChannel.IsPsha1
                // and ComputeProofKey look for on the client side.
                response.RequestedProofToken = new RequestedProofToken("urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411");
                response.KeySizeInBits = _keySizeInBits;
                // Only the target entropy goes back to the client; the derived key itself is never
                // placed in the response.
                response.Entropy = new Entropy(_targetEntropy, _requestorWrappingCredentials);
            }
            else
                throw new System.NotImplementedException();
            DetourTraceHelper.CallSuccess();
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SecurityCritical]
        public void ApplyToOld(RequestSecurityTokenResponse response)
        {
            if (DetourHelper.NormalOldCalled())
                return;
            var inner = new OldCalledException("ApplyToOld");
            DetourTraceHelper.CriticalOldCalled(inner);
            throw inner;
        }

        public override SecurityKeyIdentifier KeyIdentifier
        {
            [SecuritySafeCritical]
            get
            {
                DetourTraceHelper.Call();

                if (_targetWrappingCredentials == null ||
                    _targetWrappingCredentials.Algorithm.Equals(SecurityAlgorithms.RsaOaepKeyWrap, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    DetourTraceHelper.CallIgnore();
                    return get_KeyIdentifierOld();
                }

                // The casts require an X509 key whose algorithm object is Gost3410; any other key
                // type throws InvalidCastException.
                X509AsymmetricSecurityKey x509securityKey = (X509AsymmetricSecurityKey)_targetWrappingCredentials.SecurityKey;
                // The key is wrapped again every time this getter is read, so the result is
                // recomputed on each access rather than cached.
                byte[] encryptedKey = CPEncryptedXml.EncryptKey(_key, (Gost3410)x509securityKey.GetAsymmetricAlgorithm(
                        _targetWrappingCredentials.Algorithm,
                        false));
                DetourTraceHelper.CallSuccess();
                return new SecurityKeyIdentifier(new EncryptedKeyIdentifierClause(encryptedKey, _targetWrappingCredentials.Algorithm, _targetWrappingCredentials.SecurityKeyIdentifier));
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SecurityCritical]
        public SecurityKeyIdentifier get_KeyIdentifierOld()
        {
            if (DetourHelper.NormalOldCalled())
                return null;
            var inner = new OldCalledException("KeyIdentifier");
            DetourTraceHelper.CriticalOldCalled(inner);
            throw inner;
        }
    }
}
