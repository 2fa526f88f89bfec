/*
 * Issues GOST-based symmetric proof keys for WS-Trust token responses and falls back to the
 * framework's SymmetricProofDescriptor behaviour for other cases. When the target wrapping
 * credentials use one of three GOST transport algorithms, the constructor creates random server
 * entropy and derives a Gost28147 key from it and the requestor's entropy. ApplyTo then writes the
 * matching computed-key URI, the key size and that entropy into the response, and KeyIdentifier
 * wraps the derived key under the target's GOST public key. When the credentials are null or use
 * RSA-OAEP, each entry point calls its *Old counterpart instead. InitDetours registers the
 * constructor, KeyIdentifier getter and ApplyTo with DetourHelper against
 * SymmetricProofDescriptor.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.IdentityModel;
using System.IdentityModel.Tokens;
using System.Text;
using System.IdentityModel.Protocols.WSTrust;
using NortaVio.Galnevo.Xml;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.IdentityModel.Properties;
using NortaVio.Galnevo.ServiceModel;

namespace NortaVio.Galnevo.IdentityModel {
    public class CPSymmetricProofDescriptor : ProofDescriptor
    {
        /// <summary>
        /// Derived symmetric key, set only on the GOST constructor path; KeyIdentifier wraps it for
        /// the target.
        /// </summary>
        Gost28147 _key;
        int _keySizeInBits;
        EncryptingCredentials _requestorWrappingCredentials;
        SecurityKeyIdentifier _ski;
        byte[] _sourceEntropy;
        /// <summary>
        /// Server-side entropy of keySizeInBits / 8 bytes (256 bits gives 32 bytes), set only on
        /// the GOST path; ApplyTo sends it to the requestor.
        /// </summary>
        byte[] _targetEntropy;
        EncryptingCredentials _targetWrappingCredentials;
        /// <summary>
        /// Lock object shared by the lazy lookup in Ctor5, created on first use.
        /// </summary>
        static object _internalSyncObject;

        #region Detour

        static object InternalSyncObject {
            get {
                // Two threads may both see null here; CompareExchange stores only the first
                // object, so every caller gets the same lock.
                if (_internalSyncObject == null) {
                    object obj = new Object();
                    Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                }
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType {
            [SecurityCritical]
            get {
                return typeof(SymmetricProofDescriptor);
            }
        }

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // Pairs the framework type with this class so members can be matched by name or
            // signature.
            DetourHelper helper = new DetourHelper(OriginalType, typeof(CPSymmetricProofDescriptor));
            // The constructor is registered through the MethodInfo for ctorOld, because
            // constructors cannot be looked up by a plain method name like the two calls below.
            helper.MakeOneDetourConstructor(Ctor5);
            helper.MakeOneDetourMethod("get_KeyIdentifier");
            helper.MakeOneDetourMethod("ApplyTo");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // When no detour is needed, no lookup is done and a pointer holding -2 is returned.
            if (MasterIdentityModel.isDetourNeeded) {
                DetourHelper helper = new DetourHelper(OriginalType, typeof(CPSymmetricProofDescriptor));
                return helper.GetProcAddress("ApplyTo");
            }
            return new IntPtr(-2);
        }

        private static MethodInfo _ctor5;
        /// <summary>
        /// Looks up ctorOld once by its exact five-parameter signature and caches the result in
        /// _ctor5.
        /// </summary>
        private static MethodInfo Ctor5
        {
            get
            {
                if (_ctor5 == null)
                {
                    bool condition = false;
                    Type[] typeArray;
                    // The ref bool becomes true only if the lock was actually taken, so the
                    // finally block releases it only in that case.
                    Monitor.Enter(InternalSyncObject, ref condition);
                    try
                    {
                        // The types and order must match ctorOld's parameters exactly; otherwise
                        // GetMethod returns null and the exception below is thrown.
                        typeArray = new Type[5];
                        typeArray[0] = typeof(Int32);
                        typeArray[1] = typeof(EncryptingCredentials);
                        typeArray[2] = typeof(EncryptingCredentials);
                        typeArray[3] = typeof(byte[]);
                        typeArray[4] = typeof(String);
                        _ctor5 = typeof(CPSymmetricProofDescriptor).GetMethod("ctorOld", BindingFlags.Public | BindingFlags.Instance, null, typeArray, null);
                        if (_ctor5 == null)
                        {
                            // Случай неудачной детуры
                            throw new CryptographicException(String.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework, "SymmetricProofDescriptor", "ctor5()"));
                        }
                        // Completes the write of _ctor5 before the lock is released and other
                        // threads read it without locking.
                        Thread.MemoryBarrier();
                    }
                    finally
                    {
                        if (condition)
                        {
                            Monitor.Exit(InternalSyncObject);
                        }
                    }
                    
                }
                return _ctor5;
            }
        }
        #endregion

        [SecuritySafeCritical]
        public CPSymmetricProofDescriptor( Int32 keySizeInBits,
                                         EncryptingCredentials targetWrappingCredentials,
                                         EncryptingCredentials requestorWrappingCredentials,
                                         byte[]                sourceEntropy,
                                         String                encryptWith)
        {
            DetourTraceHelper.Call();
            // Entropy is checked before the fallback test, so the fallback path also rejects null
            // or empty entropy.
            if ( sourceEntropy == null ) {
                throw CPDiagnosticUtility.CPExceptionUtility.ThrowHelperArgumentNull( "sourceEntropy" );
            }

            if ( sourceEntropy.Length == 0 ) {
                throw CPDiagnosticUtility.CPExceptionUtility.ThrowHelperArgument( "sourceEntropy", CPSR.GetString( "ID2058" ) ); 
            }

            // Null or RSA-OAEP (case-insensitive) credentials go to ctorOld and no fields are set.
            // ApplyTo and KeyIdentifier then see a null _targetWrappingCredentials and take their
            // fallback paths too.
            if ((targetWrappingCredentials == null) ||
                (targetWrappingCredentials.Algorithm.Equals(SecurityAlgorithms.RsaOaepKeyWrap, StringComparison.InvariantCultureIgnoreCase))) 
            {
                DetourTraceHelper.CallIgnore();
                ctorOld(keySizeInBits, targetWrappingCredentials, 
                    requestorWrappingCredentials, 
                    sourceEntropy, encryptWith);
                return;
            }

            // ГОСТ: При использовании алгоритмов ГОСТ 34.10 ключ всегда
            // определенного размера (256 бит)
            if ((keySizeInBits != GostAlgorithmSuite.BasicGost.DefaultSymmetricKeyLength)
                || (sourceEntropy == null) || (sourceEntropy.Length != (keySizeInBits >> 3)))
            {
                throw new ArgumentOutOfRangeException();
            }

            _keySizeInBits = keySizeInBits;
            _targetWrappingCredentials = targetWrappingCredentials;
            _requestorWrappingCredentials = requestorWrappingCredentials;

            // Sized like sourceEntropy, so both PRF inputs have the same length.
            _targetEntropy = new byte[keySizeInBits >> 3];
            // The switch compares case-sensitively, unlike the RSA-OAEP test above, so a GOST URI
            // written in different case reaches the default branch.
            switch (targetWrappingCredentials.Algorithm)
            {
                // Используется ГОСТ Р 34.10-2001
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001":
                    // Fills the target entropy with non-zero random bytes from a CSP of type 75.
                    // It then derives the key with the GOST R 34.11-94 PRF over sourceEntropy, an
                    // empty label and that entropy.
                    using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider(new CspParameters(75)))
                        rng.GetNonZeroBytes(_targetEntropy);
                    using (PrfGost3411 prfGost = new PrfGost3411(sourceEntropy, new byte[0], _targetEntropy))
                        _key = prfGost.DeriveKey();
                    break;

                // Используется ГОСТ Р 34.10-2012 256 бит
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256":
                    // Same steps with CSP type 80 and the GOST R 34.11-2012 256-bit PRF.
                    using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider(new CspParameters(80)))
                        rng.GetNonZeroBytes(_targetEntropy);
                    using (PrfGost3411_2012_256 prfGost = new PrfGost3411_2012_256(sourceEntropy, new byte[0], _targetEntropy))
                        _key = prfGost.DeriveKey();
                    break;

                // Используется ГОСТ Р 34.10-2012 512 бит
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512":
                    // Same steps with CSP type 81 and the GOST R 34.11-2012 512-bit PRF.
                    using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider(new CspParameters(81)))
                        rng.GetNonZeroBytes(_targetEntropy);
                    using (PrfGost3411_2012_512 prfGost = new PrfGost3411_2012_512(sourceEntropy, new byte[0], _targetEntropy))
                        _key = prfGost.DeriveKey();
                    break;

                // Any other algorithm throws here, so construction fails without a key.
                default:
                    throw new CryptographicException(String.Format(
                        Resources.Culture,
                        Resources.UnsupportedCryptoAlgorithm, targetWrappingCredentials.Algorithm));
            }
            DetourTraceHelper.CallSuccess();
        }

        [MethodImpl(MethodImplOptions.NoInlining), SecurityCritical]
        public void ctorOld(Int32 keySizeInBits,
                                         EncryptingCredentials targetWrappingCredentials,
                                         EncryptingCredentials requestorWrappingCredentials,
                                         byte[] sourceEntropy,
                                         String encryptWith)
        {
            // Returns quietly when DetourHelper reports a normal call of the replaced member; any
            // other call is traced and throws OldCalledException.
            if (DetourHelper.NormalOldCalled()) {
                return;
            }

            OldCalledException exception = new OldCalledException("CPSymmetricProofDescriptor 5 arg..ctor");
            DetourTraceHelper.CriticalOldCalled(exception);
            throw exception;
        }

        [ SecuritySafeCritical ]
        public override void ApplyTo(RequestSecurityTokenResponse response)
        {
            DetourTraceHelper.Call();
            if (response == null) {
                throw CPDiagnosticUtility.CPExceptionUtility.ThrowHelperArgumentNull("response");
            }

            // Uses the same test as the constructor, so a descriptor built on the fallback path is
            // also applied on the fallback path.
            if ((_targetWrappingCredentials == null) ||
                (_targetWrappingCredentials.Algorithm.Equals(SecurityAlgorithms.RsaOaepKeyWrap, StringComparison.InvariantCultureIgnoreCase))) 
            {
                DetourTraceHelper.CallIgnore();
                ApplyToOld(response);
                return;
            }

            // On the GOST path the constructor always fills _targetEntropy, so this branch holds
            // for every object built that way.
            if (_targetEntropy != null) {
                // Maps each transport algorithm to the computed-key URI of the hash the
                // constructor used for its PRF, so the requestor can derive the same key.
                switch (_targetWrappingCredentials.Algorithm)
                {
                    case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001":
                        response.RequestedProofToken = new RequestedProofToken("urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411");
                        break;
                    case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256":
                        response.RequestedProofToken = new RequestedProofToken("urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-256");
                        break;
                    case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512":
                        response.RequestedProofToken = new RequestedProofToken("urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-512");
                        break;
                    default:
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.UnsupportedCryptoAlgorithm, _targetWrappingCredentials.Algorithm));
                }
                // The requestor receives the key size and the server entropy, wrapped with the
                // requestor credentials. Together with its own sourceEntropy, these are the inputs
                // the constructor gave the PRF.
                response.KeySizeInBits = _keySizeInBits;
                response.Entropy = new Entropy( _targetEntropy,                                                 
                                                _requestorWrappingCredentials );
            }
            else {
                throw new NotSupportedException();
            }

            DetourTraceHelper.CallSuccess();

        }

        [MethodImpl(MethodImplOptions.NoInlining), SecurityCritical]
        public void ApplyToOld(RequestSecurityTokenResponse response)
        {
            // Same guard as ctorOld: a normal call falls through, anything else is traced and
            // throws.
            if (!DetourHelper.NormalOldCalled())
            {
                OldCalledException exception = new OldCalledException("ApplyToOld");
                DetourTraceHelper.CriticalOldCalled(exception);
                throw exception;
            }
        }

        public override SecurityKeyIdentifier KeyIdentifier
        {
            [SecuritySafeCritical]
            get
            {
                DetourTraceHelper.Call();
                // Uses the same fallback test as the constructor and ApplyTo.
                if ((_targetWrappingCredentials == null) ||
                (_targetWrappingCredentials.Algorithm.Equals(SecurityAlgorithms.RsaOaepKeyWrap, StringComparison.InvariantCultureIgnoreCase))) 
                {
                    DetourTraceHelper.CallIgnore();
                    return get_KeyIdentifierOld();
                }

                // The target key must be an X509AsymmetricSecurityKey; any other key type raises
                // InvalidCastException here.
                X509AsymmetricSecurityKey asymKey = (X509AsymmetricSecurityKey)_targetWrappingCredentials.SecurityKey;
                byte[] keyWrapped;
                // The false argument requests the public key only, which is enough to wrap _key
                // for the certificate's owner.
                if (_targetWrappingCredentials.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001")
                {
                    keyWrapped = CPEncryptedXml.EncryptKey(_key, (Gost3410)asymKey.GetAsymmetricAlgorithm(_targetWrappingCredentials.Algorithm, false));
                }
                else if (_targetWrappingCredentials.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256")
                {
                    keyWrapped = CPEncryptedXml.EncryptKey(_key, (Gost3410_2012_256)asymKey.GetAsymmetricAlgorithm(_targetWrappingCredentials.Algorithm, false));
                }
                else if (_targetWrappingCredentials.Algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512")
                {
                    keyWrapped = CPEncryptedXml.EncryptKey(_key, (Gost3410_2012_512)asymKey.GetAsymmetricAlgorithm(_targetWrappingCredentials.Algorithm, false));
                }
                else
                {
                    throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.UnsupportedCryptoAlgorithm, _targetWrappingCredentials.Algorithm));
                }
                DetourTraceHelper.CallSuccess();

                // Each read of this property wraps the key again and returns a single
                // encrypted-key clause. The clause carries the wrapped bytes, the transport
                // algorithm and the target's own key identifier.
                return new SecurityKeyIdentifier(new SecurityKeyIdentifierClause[1] 
                                          { new EncryptedKeyIdentifierClause(keyWrapped, 
                                                                             _targetWrappingCredentials.Algorithm,
                                                                             _targetWrappingCredentials.SecurityKeyIdentifier) });

            }
        }

        [ MethodImpl( MethodImplOptions.NoInlining )]
        [SecurityCritical]
        public SecurityKeyIdentifier get_KeyIdentifierOld()
        {
            // Returns null on a normal call; any other call is traced and throws
            // OldCalledException.
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }

            OldCalledException exception = new OldCalledException("KeyIdentifier");
            DetourTraceHelper.CriticalOldCalled(exception);
            throw exception;
        }

    } // class CPSymmetricProofDescriptor
} // namespace NortaVio.Galnevo.IdentityModel
