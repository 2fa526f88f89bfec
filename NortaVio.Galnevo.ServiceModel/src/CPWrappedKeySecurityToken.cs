/*
 * Extends the framework's wrapped-key token so that it exposes a GOST 28147 symmetric key as its
 * only security key, and writes private fields of the base class through reflection where the base
 * constructors give no access. Each reflected member is looked up lazily under a lock on one
 * shared sync object, cached in a static field, and reported as a CryptographicException naming
 * the member if it cannot be found. InitDetours hands DetourHelper the base type and the nested
 * Detour class, and registers one constructor detour for each ctorOld overload. The Detour
 * constructors forward to the matching ctorOld and then adjust the result: they substitute the key
 * bytes for CPWrappedKeySecurityToken instances, or replace the key list for the GOST transport
 * algorithms. GetDetouredProcAddress returns DetourHelper's address for the eight-argument Detour
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel.Security.Tokens;
using System.Threading;
using System.Xml;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.ServiceModel.Properties;

namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPWrappedKeySecurityToken : WrappedKeySecurityToken
    {
        /// <summary>
        /// Lock object shared by every lazy reflection lookup below; it is created on first use by
        /// InternalSyncObject.
        /// </summary>
        private static object _internalSyncObject;
        /// <summary>
        /// Backing list for SecurityKeys; each constructor fills it with exactly one
        /// CPInMemorySymmetricSecurityKey.
        /// </summary>
        private ReadOnlyCollection<SecurityKey> _securityKey;
        private static ConstructorInfo _srcConstructor;
        /// <summary>
        /// Each cached FieldInfo names a private instance field of WrappedKeySecurityToken and
        /// stays null until its property first runs.
        /// </summary>
        private static FieldInfo _serializeCarriedKeyNameField;
        private static FieldInfo _wrappedKeyField;
        private static FieldInfo _wrappingSecurityKeyField;
        private static FieldInfo _wrappingSspiContextField;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null) return _internalSyncObject;
                var newObject = new object();
                // CompareExchange installs newObject only while the field is still null, so
                // threads racing here all return the same instance and the losing thread's object
                // is discarded.
                Interlocked.CompareExchange(ref _internalSyncObject, newObject, null);
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Base type whose private fields are set by reflection and which is passed to
        /// DetourHelper.
        /// </summary>
        internal static Type OriginalType => typeof(WrappedKeySecurityToken);

        /// <summary>
        /// Returns this class's own one-key list rather than the list the base class built.
        /// </summary>
        public override ReadOnlyCollection<SecurityKey> SecurityKeys => _securityKey;

        internal static ConstructorInfo SrcConstructor
        {
            get
            {
                // The unlocked check is the fast path once the value is cached; a thread that
                // waited on the lock repeats the lookup and stores an equal result.
                if (_srcConstructor != null) return _srcConstructor;
                var lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    // Matches the private eight-argument Detour constructor, whose signature is
                    // the same as the first ctorOld overload.
                    _srcConstructor = typeof(Detour).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic,
                        null,
                        new Type[]
                        {
                            typeof(string), typeof(byte[]), typeof(string), typeof(XmlDictionaryString),
                            typeof(SecurityToken), typeof(SecurityKeyIdentifier), typeof(byte[]), typeof(SecurityKey)
                        },
                        null);
                    // A null result throws before anything is cached, so the next call tries the
                    // lookup again.
                    if (_srcConstructor == null)
                        throw new CryptographicException(
                            string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
                                nameof(CPWrappedKeySecurityToken), ".ctor(8)"));
                    // The full fence keeps the cached write ordered before the lock is released,
                    // which the unlocked read at the top relies on.
                    Thread.MemoryBarrier();
                }
                finally
                {
                    // Exits only if Enter actually took the lock, so a failure inside Enter does
                    // not lead to releasing a lock that is not held.
                    if (lockTaken) Monitor.Exit(InternalSyncObject);
                }
                return _srcConstructor;
            }
        }

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // DetourHelper receives both the base type and Detour; each MakeOneDetourConstructor
            // call below is given one ctorOld overload as the method to set up.
            var detourHelper = new DetourHelper(OriginalType, typeof(Detour));
            // Eight-argument overload, the same signature that SrcConstructor looks up.
            detourHelper.MakeOneDetourConstructor(typeof(Detour)
                .GetMethod("ctorOld", BindingFlags.Instance | BindingFlags.NonPublic, null,
                    new[]
                    {
                        typeof(string), typeof(byte[]), typeof(string), typeof(XmlDictionaryString),
                        typeof(SecurityToken),
                        typeof(SecurityKeyIdentifier), typeof(byte[]), typeof(SecurityKey)
                    },
                    null));
            // Four-argument overload, handled by the second Detour constructor.
            detourHelper.MakeOneDetourConstructor(typeof(Detour)
                .GetMethod("ctorOld", BindingFlags.Instance | BindingFlags.NonPublic, null,
                    new[] {typeof(string), typeof(byte[]), typeof(string), typeof(XmlDictionaryString)},
                    null));
            // Reached only if both registrations return without throwing.
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // Depends on SrcConstructor, so it throws CryptographicException if the eight-argument
            // Detour constructor cannot be found.
            return DetourHelper.GetProcAddress(SrcConstructor);
        }

        /// <summary>
        /// Same lazy, locked, cached lookup as SrcConstructor, here for the base field
        /// serializeCarriedKeyName.
        /// </summary>
        private static FieldInfo SerializeCarriedKeyNameField
        {
            get
            {
                if (_serializeCarriedKeyNameField != null) return _serializeCarriedKeyNameField;
                var lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    _serializeCarriedKeyNameField = OriginalType.GetField("serializeCarriedKeyName",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (_serializeCarriedKeyNameField == null)
                        throw new CryptographicException(
                            string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
                                nameof(WrappedKeySecurityToken), "serializeCarriedKeyName"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(InternalSyncObject);
                }
                return _serializeCarriedKeyNameField;
            }
        }

        /// <summary>
        /// Write-only wrapper that sets the base field on this instance; the first use may throw
        /// CryptographicException from the field lookup.
        /// </summary>
        private bool serializeCarriedKeyName
        {
            set => SerializeCarriedKeyNameField.SetValue(this, value);
        }

        /// <summary>
        /// Lazy cached lookup of the base field wrappedKey, following the same pattern.
        /// </summary>
        private static FieldInfo WrappedKeyField
        {
            get
            {
                if (_wrappedKeyField != null) return _wrappedKeyField;
                var lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    _wrappedKeyField = OriginalType.GetField("wrappedKey",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (_wrappedKeyField == null)
                        throw new CryptographicException(
                            string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
                                nameof(WrappedKeySecurityToken), "wrappedKey"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(InternalSyncObject);
                }
                return _wrappedKeyField;
            }
        }

        private byte[] wrappedKey
        {
            set => WrappedKeyField.SetValue(this, value);
        }

        /// <summary>
        /// Lazy cached lookup of the base field wrappingSecurityKey.
        /// </summary>
        private static FieldInfo WrappingSecurityKeyField
        {
            get
            {
                if (_wrappingSecurityKeyField != null) return _wrappingSecurityKeyField;
                var lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    _wrappingSecurityKeyField = OriginalType.GetField("wrappingSecurityKey",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (_wrappingSecurityKeyField == null)
                        throw new CryptographicException(
                            string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
                                nameof(WrappedKeySecurityToken), "wrappingSecurityKey"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(InternalSyncObject);
                }
                return _wrappingSecurityKeyField;
            }
        }

        private SecurityKey wrappingSecurityKey
        {
            set => WrappingSecurityKeyField.SetValue(this, value);
        }

        /// <summary>
        /// Lazy cached lookup of the base field wrappingSspiContext.
        /// </summary>
        private static FieldInfo WrappingSspiContextField
        {
            get
            {
                if (_wrappingSspiContextField != null) return _wrappingSspiContextField;
                var lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    _wrappingSspiContextField = OriginalType.GetField("wrappingSspiContext",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (_wrappingSspiContextField == null)
                        throw new CryptographicException(
                            string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
                                nameof(WrappedKeySecurityToken), "wrappingSspiContext"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(InternalSyncObject);
                }
                return _wrappingSspiContextField;
            }
        }

        /// <summary>
        /// Stores the object returned by GetWrappedObject, not the CPISspiNegotiation itself; a
        /// null value would throw here, which is why the constructor checks for null first.
        /// </summary>
        private CPISspiNegotiation wrappingSspiContext
        {
            set => WrappingSspiContextField.SetValue(this, value.GetWrappedObject());
        }

        /// <summary>
        /// Delegates to the seven-argument constructor with a null wrappingSecurityKey.
        /// </summary>
        internal CPWrappedKeySecurityToken(string id, Gost28147 keyToWrap, string wrappingAlgorithm,
            SecurityToken wrappingToken, SecurityKeyIdentifier wrappingTokenReference, byte[] wrappedKey) : this(id,
            keyToWrap, wrappingAlgorithm, wrappingToken, wrappingTokenReference, wrappedKey, null)
        {
        }

        /// <summary>
        /// The byte array passed to base is wrappedKey; when the eight-argument detour runs for
        /// this type, it passes the same array in both byte-array slots.
        /// </summary>
        internal CPWrappedKeySecurityToken(string id, Gost28147 keyToWrap, string wrappingAlgorithm,
            SecurityToken wrappingToken, SecurityKeyIdentifier wrappingTokenReference, byte[] wrappedKey,
            SecurityKey wrappingSecurityKey) : base(id, wrappedKey, wrappingAlgorithm, wrappingToken,
            wrappingTokenReference)
        {
            var list = new List<SecurityKey>(1);
            CPInMemorySymmetricSecurityKey cpInMemorySymmetricSecurityKey;
            // The wrapping algorithm chooses the hash URN tagged onto the key, for example
            // transport-gost2012-256 gives gostr34112012-256; any other string, and also null,
            // falls to default with no URN.
            switch (wrappingAlgorithm)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001":
                    cpInMemorySymmetricSecurityKey =
                        new CPInMemorySymmetricSecurityKey(keyToWrap, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411");
                    break;
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256":
                    cpInMemorySymmetricSecurityKey =
                        new CPInMemorySymmetricSecurityKey(keyToWrap, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256");
                    break;
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512":
                    cpInMemorySymmetricSecurityKey =
                        new CPInMemorySymmetricSecurityKey(keyToWrap, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512");
                    break;
                default:
                    cpInMemorySymmetricSecurityKey = new CPInMemorySymmetricSecurityKey(keyToWrap);
                    break;
            }
            list.Add(cpInMemorySymmetricSecurityKey);
            _securityKey = list.AsReadOnly();
            // Written after the base constructor has run, so a null from the six-argument overload
            // is stored as given.
            this.wrappingSecurityKey = wrappingSecurityKey;
        }

        /// <summary>
        /// TLS-wrap form: the base receives a one-byte placeholder array, the TLS_Wrap algorithm
        /// URI, a new BinarySecretSecurityToken and no token reference, and the real wrapped bytes
        /// and SSPI context are then written into base fields by reflection.
        /// </summary>
        internal CPWrappedKeySecurityToken(string id, Gost28147 keyToWrap, CPISspiNegotiation wrappingSspiContext,
            byte[] wrappedKey) : base(id, new byte[1], "http://schemas.xmlsoap.org/2005/02/trust/tlsnego#TLS_Wrap",
            new BinarySecretSecurityToken(256), null)
        {
            var list = new List<SecurityKey>(1)
            {
                new CPInMemorySymmetricSecurityKey(keyToWrap)
            };
            _securityKey = list.AsReadOnly();
            // The helper returns the exception and this line throws it; _securityKey is already
            // set at this point.
            if (wrappingSspiContext == null)
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull(nameof(wrappingSspiContext));
            this.wrappingSspiContext = wrappingSspiContext;
            // Overwrites the base field that the base constructor filled from the placeholder
            // array.
            this.wrappedKey = wrappedKey;
            // Written last, after the context and key bytes are in place.
            serializeCarriedKeyName = false;
        }

        public override bool MatchesKeyIdentifierClause(SecurityKeyIdentifierClause keyIdentifierClause)
        {
            // Anything the base accepts matches; otherwise only a LocalIdKeyIdentifierClause
            // matching this Id with owner type WrappedKeySecurityToken does.
            if (base.MatchesKeyIdentifierClause(keyIdentifierClause)) return true;
            return keyIdentifierClause is LocalIdKeyIdentifierClause localIdKeyIdentifierClause &&
                   localIdKeyIdentifierClause.Matches(Id, typeof(WrappedKeySecurityToken));
        }

        /// <summary>
        /// Holds the replacement constructors and the ctorOld methods given to DetourHelper; the
        /// code tests whether this is actually a token instance.
        /// </summary>
        private class Detour
        {
            [SecuritySafeCritical]
            private Detour(string id, byte[] keyToWrap, string wrappingAlgorithm,
                XmlDictionaryString wrappingAlgorithmDictionaryString, SecurityToken wrappingToken,
                SecurityKeyIdentifier wrappingTokenReference, byte[] wrappedKey, SecurityKey wrappingSecurityKey)
            {
                DetourTraceHelper.Call();
                object self = this;
                // Objects of any other type pass their arguments through unchanged.
                if (!(self is CPWrappedKeySecurityToken))
                {
                    DetourTraceHelper.CallIgnore();
                    ctorOld(id, keyToWrap, wrappingAlgorithm, wrappingAlgorithmDictionaryString, wrappingToken,
                        wrappingTokenReference, wrappedKey, wrappingSecurityKey);
                    DetourTraceHelper.CallSuccess();
                }
                else
                {
                    // For this subclass, keyToWrap is also passed in the wrappedKey slot, so both
                    // byte-array arguments reference the same array.
                    ctorOld(id, keyToWrap, wrappingAlgorithm, wrappingAlgorithmDictionaryString, wrappingToken,
                        wrappingTokenReference, keyToWrap, wrappingSecurityKey);
                    DetourTraceHelper.CallSuccess();
                }
            }

            /// <summary>
            /// NoInlining keeps calls to this method as real calls to the body handed to
            /// MakeOneDetourConstructor.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            [SecurityCritical]
            private void ctorOld(string id, byte[] keyToWrap, string wrappingAlgorithm,
                XmlDictionaryString wrappingAlgorithmDictionaryString, SecurityToken wrappingToken,
                SecurityKeyIdentifier wrappingTokenReference
                , byte[] wrappedKey, SecurityKey wrappingSecurityKey)
            {
                // Returns quietly when DetourHelper.NormalOldCalled reports true; otherwise it
                // traces and throws an OldCalledException tagged with the eight-argument
                // signature.
                if (DetourHelper.NormalOldCalled())
                    return;
                var oldCalledException = new OldCalledException("WrappedKeySecurityToken.ctor(8)");
                DetourTraceHelper.CriticalOldCalled(oldCalledException);
                throw oldCalledException;
            }

            [SecuritySafeCritical]
            private Detour(string id, byte[] keyToWrap, string wrappingAlgorithm,
                XmlDictionaryString wrappingAlgorithmDictionaryString)
            {
                DetourTraceHelper.Call();
                // The original four-argument behaviour always runs first; only the three GOST
                // transport algorithms are adjusted afterwards, and every other algorithm returns
                // with the result unchanged.
                ctorOld(id, keyToWrap, wrappingAlgorithm, wrappingAlgorithmDictionaryString);
                if (wrappingAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001" ||
                    wrappingAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256" ||
                    wrappingAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512")
                {
                    DetourTraceHelper.CallIgnore();
                    object self = this;
                    // The key list is replaced only when the object is a WrappedKeySecurityToken.
                    if (self is WrappedKeySecurityToken wrappedKeySecurityToken)
                    {
                        // Looked up on every call rather than cached, and checked for null the
                        // same way as the cached fields.
                        var fieldInfo = typeof(WrappedKeySecurityToken).GetField("securityKey",
                            BindingFlags.Instance | BindingFlags.NonPublic);
                        if (fieldInfo == null)
                            throw new CryptographicException(
                                string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
                                    nameof(WrappedKeySecurityToken), "securityKey"));
                        var list = new List<SecurityKey>(1);
                        var gost28147CryptoServiceProvider = new Gost28147CryptoServiceProvider();
                        // Each matching call gets a newly generated GOST 28147 key from a new
                        // provider instance.
                        gost28147CryptoServiceProvider.GenerateKey();
                        CPInMemorySymmetricSecurityKey cPInMemorySymmetricSecurityKey;
                        // Same algorithm-to-hash-URN mapping as the seven-argument
                        // CPWrappedKeySecurityToken constructor.
                        switch (wrappingAlgorithm)
                        {
                            case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001":
                                cPInMemorySymmetricSecurityKey = new CPInMemorySymmetricSecurityKey(gost28147CryptoServiceProvider, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411");
                                break;
                            case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256":
                                cPInMemorySymmetricSecurityKey = new CPInMemorySymmetricSecurityKey(gost28147CryptoServiceProvider, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256");
                                break;
                            case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512":
                                cPInMemorySymmetricSecurityKey = new CPInMemorySymmetricSecurityKey(gost28147CryptoServiceProvider, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512");
                                break;
                            default:
                                cPInMemorySymmetricSecurityKey = new CPInMemorySymmetricSecurityKey(gost28147CryptoServiceProvider);
                                break;
                        }

                        list.Add(cPInMemorySymmetricSecurityKey);
                        // Replaces whatever key list the original constructor stored with the
                        // one-key list built here.
                        fieldInfo.SetValue(wrappedKeySecurityToken, list.AsReadOnly());
                    }

                    DetourTraceHelper.CallSuccess();
                }
                else
                {
                    DetourTraceHelper.CallSuccess();
                }
            }

            /// <summary>
            /// Counterpart of the eight-argument ctorOld for the four-argument detour, and also
            /// kept out of inlining.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            [SecurityCritical]
            private void ctorOld(string id, byte[] keyToWrap, string wrappingAlgorithm,
                XmlDictionaryString wrappingAlgorithmDictionaryString)
            {
                if (DetourHelper.NormalOldCalled())
                    return;
                // The exception text identifies the four-argument original, which keeps its trace
                // separate from the eight-argument one.
                var oldCalledException = new OldCalledException("WrappedKeySecurityToken.ctor(4)");
                DetourTraceHelper.CriticalOldCalled(oldCalledException);
                throw oldCalledException;
            }
        }
    }
}
