/*
 * Replaces the symmetric proof-key step of the infocard assembly's
 * Microsoft.InfoCards.RequestSecurityTokenResponseHelper.ProcessSymmetricTokenData with this
 * class's own version, which treats the ck-p-gostr3411 computed-key algorithm URI separately.
 * MethodInfo properties are resolved lazily under one shared lock: the original method, this
 * class's matching replacement, and its ProcessSymmetricTokenDataOld stub. InitDetours hands those
 * three methods to DetourHelper. The Src lookup must run first, because it sets usingFramework3,
 * and that flag picks the signature the Dst and Old lookups search for. At run time the
 * replacement reads the response through the original ReadRequestSecurityTokenResponse by
 * reflection, settles the proof token and returns a GenericXmlSecurityToken.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.ServiceModel.Security.Tokens;
using System.Threading;
using System.Xml;

using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.Infocard.Properties;

namespace NortaVio.Galnevo.Infocard
{
    internal class CPRequestSecurityTokenResponseHelper
    {
        /// <summary>
        /// Lock target shared by every lazy lookup in this class; InternalSyncObject creates it on
        /// first use.
        /// </summary>
        private static object _internalSyncObject;
        private static Type _originalType;
        private static MethodInfo _readRequestSecurityTokenResponseMethod;
        private static MethodInfo _srcProcessSymmetricTokenData;
        private static MethodInfo _dstProcessSymmetricTokenData;
        private static MethodInfo _oldProcessSymmetricTokenData;

        private static object InternalSyncObject
        {
            get
            {
                // Two threads may both build an object here, but CompareExchange stores only the
                // first one, so every caller locks on the same instance.
                if (_internalSyncObject == null)
                {
                    object newValue = new object();
                    Interlocked.CompareExchange(ref _internalSyncObject, newValue, null);
                }
                return _internalSyncObject;
            }
        }
        internal static Type OriginalType
        {
            get
            {
                // Fast path without the lock; the barrier below makes a value stored by another
                // thread visible here.
                if (_originalType != null)
                    return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly assembly = MasterInfocard.DetouredAssembly;
                    // GetType with throwOnError true raises TypeLoadException instead of returning
                    // null, so callers never receive a null type.
                    _originalType = assembly.GetType("Microsoft.InfoCards.RequestSecurityTokenResponseHelper", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }
        /// <summary>
        /// Argument order matters: SrcProcessSymmetricTokenData is evaluated first and sets
        /// usingFramework3, which the Dst and Old getters then read. A failed lookup throws
        /// CryptographicException before MakeOneDetourMethod runs, so the success trace is not
        /// written.
        /// </summary>
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper.MakeOneDetourMethod(
                SrcProcessSymmetricTokenData,
                DstProcessSymmetricTokenData,
                OldProcessSymmetricTokenData);
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }
        /// <summary>
        /// Resolves the original infocard method on first use, which also sets usingFramework3, and
        /// returns the address DetourHelper reports for it.
        /// </summary>
        internal static IntPtr GetDetouredProcAddress()
        {
            return DetourHelper.GetProcAddress(SrcProcessSymmetricTokenData);
        }

        /// <summary>
        /// Non-public static ReadRequestSecurityTokenResponse of the original helper; if it is
        /// missing, the getter reports an incompatible framework through CryptographicException.
        /// </summary>
        private static MethodInfo ReadRequestSecurityTokenResponseMethod
        {
            get
            {
                if (_readRequestSecurityTokenResponseMethod != null)
                    return _readRequestSecurityTokenResponseMethod;
                lock (InternalSyncObject)
                {
                    _readRequestSecurityTokenResponseMethod =
                        OriginalType.GetMethod(
                            "ReadRequestSecurityTokenResponse",
                            BindingFlags.NonPublic | BindingFlags.Static);
                    if (_readRequestSecurityTokenResponseMethod == null)
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "infocard",
                                "ReadRequestSecurityTokenResponse(...)"));
                    Thread.MemoryBarrier();
                }
                return _readRequestSecurityTokenResponseMethod;
            }
        }
        /// <summary>
        /// Invokes the original reader with four arguments first. If the found method takes only
        /// three, Invoke throws TargetParameterCountException and the call is retried without
        /// profile. The raw object returned is wrapped in CPRequestSecurityTokenResponse, and
        /// exceptions raised inside the original arrive wrapped in TargetInvocationException.
        /// </summary>
        private static CPRequestSecurityTokenResponse ReadRequestSecurityTokenResponse(
            XmlDictionaryReader reader,
            SecurityTokenSerializer tokenSerializer,
            SecurityTokenResolver resolver,
            object profile)
        {
            CPRequestSecurityTokenResponse result;
            try
            {
                MethodInfo methodInfo = ReadRequestSecurityTokenResponseMethod;
                result = new CPRequestSecurityTokenResponse(
                    methodInfo.Invoke(
                        null,
                        new object[] { reader, tokenSerializer, resolver, profile }));
            }
            catch (TargetParameterCountException)
            {
                MethodInfo methodInfo = ReadRequestSecurityTokenResponseMethod;
                result = new CPRequestSecurityTokenResponse(
                    methodInfo.Invoke(
                        null,
                        new object[] { reader, tokenSerializer, resolver }));
            }
            return result;
        }
        /// <summary>
        /// True when the original method has the five-parameter signature without ProtocolProfile,
        /// false when only the six-parameter one exists; meaningful only after
        /// SrcProcessSymmetricTokenData has run.
        /// </summary>
        private static bool usingFramework3 = false;

        private static MethodInfo SrcProcessSymmetricTokenData
        {
            get
            {
                if (_srcProcessSymmetricTokenData != null)
                    return _srcProcessSymmetricTokenData;
                lock (InternalSyncObject)
                {
                    // First candidate: the five-parameter public static overload whose last
                    // parameter is DisplayToken passed by reference.
                    _srcProcessSymmetricTokenData = OriginalType.GetMethod(
                        "ProcessSymmetricTokenData",
                        BindingFlags.Public | BindingFlags.Static,
                        Type.DefaultBinder,
                        new Type[] { 
                            typeof(XmlDictionaryReader),
                            typeof(SecurityTokenSerializer),
                            typeof(SecurityTokenResolver),
                            typeof(byte[]),
                            OriginalType.Assembly.GetType("Microsoft.InfoCards.DisplayToken", true).
                                MakeByRefType() },
                        null
                        );
                    // Set before the success check; the fallback resets it to false, so the flag
                    // describes whichever overload was tried last.
                    usingFramework3 = true;
                    if (_srcProcessSymmetricTokenData == null)
                    {
                        // Second candidate: the six-parameter overload that adds
                        // Microsoft.InfoCards.ProtocolProfile before the by-reference
                        // DisplayToken.
                        _srcProcessSymmetricTokenData = OriginalType.GetMethod(
                            "ProcessSymmetricTokenData",
                            BindingFlags.Public | BindingFlags.Static,
                            Type.DefaultBinder,
                            new Type[]
                                { 
                                    typeof(XmlDictionaryReader),
                                    typeof(SecurityTokenSerializer),
                                    typeof(SecurityTokenResolver),
                                    typeof(byte[]),
                                    OriginalType.Assembly.GetType("Microsoft.InfoCards.ProtocolProfile", true),
                                    OriginalType.Assembly.GetType("Microsoft.InfoCards.DisplayToken", true).MakeByRefType() },
                            null
                            );
                        usingFramework3 = false;
                    }
                    // Neither signature matched.
                    if (_srcProcessSymmetricTokenData == null)
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "CPRequestSecurityTokenResponseHelper",
                                "ProcessSymmetricTokenData src"));
                    Thread.MemoryBarrier();
                }
                return _srcProcessSymmetricTokenData;
            }
        }
        /// <summary>
        /// Picks this class's ProcessSymmetricTokenData overload that mirrors the original. With
        /// usingFramework3 it takes the five-parameter form whose display token is an out object;
        /// otherwise it searches with the ProtocolProfile and DisplayToken types for the
        /// six-parameter form.
        /// </summary>
        private static MethodInfo DstProcessSymmetricTokenData
        {
            get
            {
                if (_dstProcessSymmetricTokenData != null)
                    return _dstProcessSymmetricTokenData;
                lock (InternalSyncObject)
                {
                    // Type.GetType with the full class name and throwOnError true resolves this
                    // class itself.
                    if (!usingFramework3)
                        _dstProcessSymmetricTokenData = Type.GetType(
                            "NortaVio.Galnevo.Infocard.CPRequestSecurityTokenResponseHelper",
                            true).GetMethod(
                                "ProcessSymmetricTokenData",
                                BindingFlags.Public | BindingFlags.Static,
                                Type.DefaultBinder,
                                new Type[] { 
                                    typeof(XmlDictionaryReader),
                                    typeof(SecurityTokenSerializer),
                                    typeof(SecurityTokenResolver),
                                    typeof(byte[]),
                                    OriginalType.Assembly.GetType("Microsoft.InfoCards.ProtocolProfile", false),
                                    OriginalType.Assembly.GetType("Microsoft.InfoCards.DisplayToken", true).
                                        MakeByRefType() },
                                null
                            );
                    else
                        _dstProcessSymmetricTokenData = Type.GetType(
                            "NortaVio.Galnevo.Infocard.CPRequestSecurityTokenResponseHelper",
                            true).GetMethod(
                                "ProcessSymmetricTokenData",
                                new Type[] { 
                                    typeof(XmlDictionaryReader),
                                    typeof(SecurityTokenSerializer),
                                    typeof(SecurityTokenResolver),
                                    typeof(byte[]),
                                    typeof(object).MakeByRefType()

                        });
                    
                    if (_dstProcessSymmetricTokenData == null)
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "CPRequestSecurityTokenResponseHelper",
                                "ProcessSymmetricTokenData dst"));
                    Thread.MemoryBarrier();
                }
                return _dstProcessSymmetricTokenData;
            }
        }
        /// <summary>
        /// Resolves the ProcessSymmetricTokenDataOld stub with the same signature choice as
        /// DstProcessSymmetricTokenData.
        /// </summary>
        private static MethodInfo OldProcessSymmetricTokenData
        {
            get
            {
                if (_oldProcessSymmetricTokenData != null)
                    return _oldProcessSymmetricTokenData;
                lock (InternalSyncObject)
                {
                    if (!usingFramework3)
                    {
                        // ProtocolProfile is looked up with throwOnError false, so a null entry
                        // can reach GetMethod, which throws ArgumentNullException. That exception
                        // is swallowed here and reported by the null check below as
                        // CryptographicException.
                        try
                        {
                            _oldProcessSymmetricTokenData = typeof(CPRequestSecurityTokenResponseHelper).GetMethod(
                                "ProcessSymmetricTokenDataOld",
                                BindingFlags.Public | BindingFlags.Static,
                                Type.DefaultBinder,
                                new Type[] { 
                                    typeof(XmlDictionaryReader),
                                    typeof(SecurityTokenSerializer),
                                    typeof(SecurityTokenResolver),
                                    typeof(byte[]),
                                    OriginalType.Assembly.GetType("Microsoft.InfoCards.ProtocolProfile", false),
                                    OriginalType.Assembly.GetType("Microsoft.InfoCards.DisplayToken", true).
                                        MakeByRefType() },
                                null
                            );
                        }
                        catch (ArgumentNullException)
                        {
                        }
                    }
                    else
                        _oldProcessSymmetricTokenData = typeof(CPRequestSecurityTokenResponseHelper).GetMethod(
                            "ProcessSymmetricTokenDataOld",
                            BindingFlags.Public | BindingFlags.Static,
                            Type.DefaultBinder,
                            new Type[] { 
                                typeof(XmlDictionaryReader),
                                typeof(SecurityTokenSerializer),
                                typeof(SecurityTokenResolver),
                                typeof(byte[]),
                                OriginalType.Assembly.GetType("Microsoft.InfoCards.DisplayToken", true).
                                    MakeByRefType() },
                            null
                        );

                    if (_oldProcessSymmetricTokenData == null)
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "CPRequestSecurityTokenResponseHelper",
                                "ProcessSymmetricTokenData old"));
                    Thread.MemoryBarrier();
                }
                return _oldProcessSymmetricTokenData;
            }
        }

        /// <summary>
        /// Replacement for the six-parameter original. It reads and validates the response, then
        /// settles the proof token in one of three ways: combines server entropy with client
        /// entropy; uses client entropy alone when the response has neither entropy nor a proof
        /// token; or keeps an existing ProofToken unchanged. The GOST computed-key URI changes the
        /// first two cases.
        /// </summary>
        public static GenericXmlSecurityToken ProcessSymmetricTokenData(
            XmlDictionaryReader reader,
            SecurityTokenSerializer tokenSerializer,
            SecurityTokenResolver resolver,
            byte[] clientEntropyForSymmetric,
            object profile,
            out object displayToken)
        {
            DetourTraceHelper.Call();
            CPRequestSecurityTokenResponse response =
                ReadRequestSecurityTokenResponse(
                    reader,
                    tokenSerializer,
                    resolver,
                    profile);

            // Falls back to a new CPDisplayToken when the response carries none, so this path
            // never returns a null displayToken.
            displayToken =
                response.DisplayToken ??
                CPDisplayToken.ctor();
            response.ValidateRstrContents(0);

            // Server entropy present: it must be a binary secret, and the key is either combined
            // from both entropies or, for GOST, handed to CPRemoteTokenFactory.
            if (response.EntropyToken != null)
            {
                BinarySecretSecurityToken serverEntropySecurityToken =
                    response.EntropyToken as BinarySecretSecurityToken;
                if (serverEntropySecurityToken == null)
                    throw CPInfoCardTrace.ThrowHelperError(
                        CPTrustExchangeException.ctor(
                            CPSR.GetString(
                                "InvalidEntropyContents")));

                // The key size in bits follows the client entropy length: 32 bytes give 256, and
                // the response's key size must equal that or InvalidOperationException is thrown.
                // A null clientEntropyForSymmetric fails here with NullReferenceException.
                int keySize = clientEntropyForSymmetric.Length * 8;
                if (response.GetIntelligentKeySize(true, keySize) != keySize)
                    throw CPInfoCardTrace.ThrowHelperError(
                        new InvalidOperationException("SymmetricProofKeyLengthMismatch"));

                // For every algorithm URI other than the GOST one, ComputeCombinedKey derives a
                // keySize-bit proof key from both entropies.
                if (response.ComputedKeyAlgorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411")
                {
                    byte[] fixedProofToken = CPRequestSecurityTokenResponse.ComputeCombinedKey(
                            clientEntropyForSymmetric,
                            serverEntropySecurityToken.GetKeyBytes(),
                            keySize);
                    response.ProofToken = new BinarySecretSecurityToken(fixedProofToken);
                }
                else
                {
                    // GOST case: both entropies are stored in static CPRemoteTokenFactory
                    // properties, which each call on this path overwrites. The proof token gets
                    // random non-zero bytes of the client entropy's length, e.g. 32 bytes for a
                    // 256-bit key.
                    CPRemoteTokenFactory.ClientEntropy = clientEntropyForSymmetric;
                    CPRemoteTokenFactory.ServerEntropy = serverEntropySecurityToken.GetKeyBytes();
                    byte[] stubKey = new byte[clientEntropyForSymmetric.Length];
                    using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                        rng.GetNonZeroBytes(stubKey);
                    response.ProofToken = new BinarySecretSecurityToken(stubKey);
                }
            }
            else if (response.ProofToken == null)
            {
                // No entropy and no proof token. Outside GOST the client entropy itself becomes
                // the proof key; for the GOST URI this mode throws CryptographicException wrapping
                // NotSupportedException.
                if (response.ComputedKeyAlgorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411")
                {
                    byte[] clientEntropyKey = clientEntropyForSymmetric;
                    response.ProofToken = new BinarySecretSecurityToken(clientEntropyKey);
                }
                else
                    throw new CryptographicException(
                        string.Format(
                            Resources.Culture,
                            Resources.Cryptography_UnsupportedEntropyMode),
                        new NotSupportedException());
            }
            // A ProofToken supplied by the response is used as is when neither branch replaced it;
            // the final null passes no authorization policies.
            return
                new GenericXmlSecurityToken(
                    response.IssuedTokenElement,
                    response.ProofToken,
                    response.Created,
                    response.Expires,
                    response.RequestedAttachedReference,
                    response.RequestedUnattachedReference,
                    null);
        }
        /// <summary>
        /// Stub with the original's six-parameter signature; NoInlining keeps it a distinct method
        /// for DetourHelper. When NormalOldCalled reports true it returns null with a null
        /// displayToken; otherwise it writes a critical trace and throws OldCalledException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GenericXmlSecurityToken ProcessSymmetricTokenDataOld(
           XmlDictionaryReader reader,
           SecurityTokenSerializer tokenSerializer,
           SecurityTokenResolver resolver,
           byte[] clientEntropyForSymmetric,
           object profile,
           out object displayToken)
        {
            if (DetourHelper.NormalOldCalled())
            {
                displayToken = null;
                return null;
            }
            else
            {
                OldCalledException oce = 
                    new OldCalledException(
                        "RequestSecurityTokenResponseHelper.ProcessSymmetricTokenData");
                DetourTraceHelper.CriticalOldCalled(oce);
                throw oce;
            }
        }

        /// <summary>
        /// Counterpart for the original overload without ProtocolProfile. It follows the same steps
        /// as the six-parameter method and passes a null profile, so
        /// ReadRequestSecurityTokenResponse still tries the four-argument call first.
        /// </summary>
        public static GenericXmlSecurityToken ProcessSymmetricTokenData(
            XmlDictionaryReader reader,
            SecurityTokenSerializer tokenSerializer,
            SecurityTokenResolver resolver,
            byte[] clientEntropyForSymmetric,
            out object displayToken)
        {
            DetourTraceHelper.Call();
            CPRequestSecurityTokenResponse response = ReadRequestSecurityTokenResponse(
                reader,
                tokenSerializer,
                resolver,
                null);

            displayToken =
                response.DisplayToken ??
                CPDisplayToken.ctor();
            response.ValidateRstrContents(0);

            if (response.EntropyToken != null)
            {
                BinarySecretSecurityToken serverEntropySecurityToken =
                    response.EntropyToken as BinarySecretSecurityToken;
                if (serverEntropySecurityToken == null)
                    throw CPInfoCardTrace.ThrowHelperError(
                        CPTrustExchangeException.ctor(
                            CPSR.GetString(
                                "InvalidEntropyContents")));

                // The same bit-length rule applies: the client entropy length times eight must
                // match the response's key size.
                int keySize = clientEntropyForSymmetric.Length * 8;
                if (response.GetIntelligentKeySize(true, keySize) != keySize)
                    throw CPInfoCardTrace.ThrowHelperError(
                        new InvalidOperationException("SymmetricProofKeyLengthMismatch"));

                if (response.ComputedKeyAlgorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411")
                {
                    byte[] fixedProofToken = CPRequestSecurityTokenResponse.ComputeCombinedKey(
                            clientEntropyForSymmetric,
                            serverEntropySecurityToken.GetKeyBytes(),
                            keySize);
                    response.ProofToken = new BinarySecretSecurityToken(fixedProofToken);
                }
                else
                {
                    // The same GOST deferral applies: CPRemoteTokenFactory receives both entropies
                    // and the proof token holds random bytes.
                    CPRemoteTokenFactory.ClientEntropy = clientEntropyForSymmetric;
                    CPRemoteTokenFactory.ServerEntropy = serverEntropySecurityToken.GetKeyBytes();
                    byte[] stubKey = new byte[clientEntropyForSymmetric.Length];
                    using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                        rng.GetNonZeroBytes(stubKey);
                    response.ProofToken = new BinarySecretSecurityToken(stubKey);
                }
            }
            else if (response.ProofToken == null)
            {
                // Client entropy serves as the key only for non-GOST algorithms; GOST without
                // entropy is rejected.
                if (response.ComputedKeyAlgorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411")
                {
                    byte[] clientEntropyKey = clientEntropyForSymmetric;
                    response.ProofToken = new BinarySecretSecurityToken(clientEntropyKey);
                }
                else
                    throw new CryptographicException(
                        string.Format(
                            Resources.Culture,
                            Resources.Cryptography_UnsupportedEntropyMode),
                        new NotSupportedException());
            }

            return
                new GenericXmlSecurityToken(
                    response.IssuedTokenElement,
                    response.ProofToken,
                    response.Created,
                    response.Expires,
                    response.RequestedAttachedReference,
                    response.RequestedUnattachedReference,
                    null);
        }
        /// <summary>
        /// Five-parameter stub paired with the overload above, with the same NormalOldCalled check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GenericXmlSecurityToken ProcessSymmetricTokenDataOld(
           XmlDictionaryReader reader,
           SecurityTokenSerializer tokenSerializer,
           SecurityTokenResolver resolver,
           byte[] clientEntropyForSymmetric,
           out object displayToken)
        {
            if (DetourHelper.NormalOldCalled())
            {
                displayToken = null;
                return null;
            }
            else
            {
                OldCalledException oce = 
                    new OldCalledException(
                        "RequestSecurityTokenResponseHelper.ProcessSymmetricTokenData");
                DetourTraceHelper.CriticalOldCalled(oce);
                throw oce;
            }
        }

    }
}
