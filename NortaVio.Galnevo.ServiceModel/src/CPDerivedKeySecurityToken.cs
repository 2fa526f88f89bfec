/*
 * Redirects the framework's derived-key token setup to GOST key derivation, and reads the
 * framework token's non-public members by reflection. InitDetours gives DetourHelper the framework
 * DerivedKeySecurityToken type and this class, and registers both InitializeDerivedKeyOld stubs
 * and Initialize. Each InitializeDerivedKey overload checks the derivation algorithm URI. Non-GOST
 * URIs go to the matching Old stub. The three GOST URIs either derive a Gost28147 key through a
 * PrfGost3411 variant or keep the given keys, and store the result in securityKeys. All reflection
 * metadata is looked up lazily under one shared lock and cached in static fields, and static
 * helpers unpack and derive keys from marked GOST key material.
 */
using System.Security;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.ServiceModel.Properties;
using System;
using System.Collections.Generic;

namespace NortaVio.Galnevo.ServiceModel {
    /// <summary>
    /// Serves two roles. It is the body of detoured methods, where this is itself a framework
    /// token, and it wraps a framework token passed to the constructor. That chooses which of the
    /// two objects the reflective getters run on.
    /// </summary>
    public class CPDerivedKeySecurityToken {
        /// <summary>
        /// Marker placed between the key part and the data part of GOST key material.
        /// IsGostDeriveKeyMaterial compares bytes against it and DeriveKey skips over it. Its 23
        /// ASCII characters give 23 bytes, which enter the expected material length.
        /// </summary>
        public static readonly byte[] GostDeriveKeyMarker =
            Encoding.Default.GetBytes("PrfGost3411_KeyMaterial");

        /// <summary>
        /// Basic GOST symmetric key length converted from bits to bytes, for example 256 bits gives
        /// 32. It sizes both the leading key part and the trailing data part of marked key
        /// material.
        /// </summary>
        private static int symKeyByteLen
            = GostAlgorithmSuite.BasicGost.DefaultSymmetricKeyLength / 8;
        #region private fields
        private static readonly byte[] ThisDefaultLabel;
        /// <summary>
        /// Instance state used by the detoured methods. InitializeDerivedKey reads
        /// keyDerivationAlgorithm, label, nonce and tokenToDerive directly and writes key and
        /// securityKeys; nothing else in this class assigns them.
        /// </summary>
        private string id;
        private byte[] key;
        private string keyDerivationAlgorithm;
        private string label;
        private int length;
        private byte[] nonce;
        private int offset;
        private int generation;
        private SecurityToken tokenToDerive;
        private SecurityKeyIdentifierClause tokenToDeriveIdentifier;
        private ReadOnlyCollection<SecurityKey> securityKeys;
        #endregion
        #region internal signleton
        /// <summary>
        /// Lazily created lock shared by every cached-reflection getter in this class.
        /// </summary>
        private static object _internalSyncObject = null;
        /// <summary>
        /// Reflection caches. Each is filled once by its getter while holding InternalSyncObject,
        /// and after that it is returned without locking.
        /// </summary>
        private static Type _originalType = null;
        private static MethodInfo _oldInitializeDerivedKeyIntMethod = null;
        private static MethodInfo _oldInitializeDerivedKeyCollMethod = null;
        private static MethodInfo _originalInitializeDerivedKeyCollMethod = null;

        /// <summary>
        /// Instance of the proxy class for constructing
        /// </summary>
        private object _this = null;

        /// <summary>
        /// Object for synchronization
        /// </summary>
        private static object InternalSyncObject
        {
            get
            {
                // Fast path once the lock object exists.
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object o = new object();

                // CompareExchange stores o only if no other thread stored one first. Every caller
                // therefore ends up sharing the same lock object, and a losing allocation is
                // simply dropped.
                Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// OriginalType
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                // Unlocked read first; the lookup below runs only while the cache is empty.
                if (_originalType != null)
                {
                    return _originalType;
                }

                // PrepareConstrainedRegions together with Monitor.Enter(ref lockTaken) lets the
                // finally block release the lock only when it was really acquired, even if an
                // asynchronous exception interrupts the enter.
                bool lockTaken = false; System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // The framework type comes from the assembly MasterServiceModel exposes.
                    // Passing true makes GetType throw TypeLoadException instead of returning null
                    // when the type is missing.
                    Assembly a = MasterServiceModel.DetouredAssembly;
                    _originalType = a.GetType("System.ServiceModel.Security.Tokens.DerivedKeySecurityToken", true);

                    // The barrier stops the cached write from being reordered past later writes,
                    // so threads on the unlocked fast path see a fully published value.
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _originalType;
            }
        }

        private static MethodInfo OldInitializeDerivedKeyIntMethod
        {
            get
            {
                if (_oldInitializeDerivedKeyIntMethod != null)
                {
                    return _oldInitializeDerivedKeyIntMethod;
                }

                bool lockTaken = false;
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // Looks up this class's own public InitializeDerivedKeyOld stub by exact
                    // signature. The int overload and the collection overload are separate
                    // methods, so the parameter type array picks between them.
                    _oldInitializeDerivedKeyIntMethod = typeof (CPDerivedKeySecurityToken)
                        .GetMethod("InitializeDerivedKeyOld", new[] {typeof (int)});
                    if (_oldInitializeDerivedKeyIntMethod == null)
                    {
                        throw new InvalidOperationException("Cannot find InitializeDerivedKeyOld(int)");
                    }

                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _oldInitializeDerivedKeyIntMethod;
            }
        }
        private static MethodInfo OldInitializeDerivedKeyCollMethod
        {
            get
            {
                if (_oldInitializeDerivedKeyCollMethod != null)
                {
                    return _oldInitializeDerivedKeyCollMethod;
                }

                bool lockTaken = false;
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // Same lookup for the collection overload of the stub; a missing stub surfaces
                    // as InvalidOperationException at first use.
                    _oldInitializeDerivedKeyCollMethod = typeof (CPDerivedKeySecurityToken)
                        .GetMethod("InitializeDerivedKeyOld",
                            new[] {typeof (ReadOnlyCollection<SecurityKey>)});
                    if (_oldInitializeDerivedKeyCollMethod == null)
                    {
                        throw new InvalidOperationException(
                            "Cannot find InitializeDerivedKeyOld(ReadOnlyCollection<SecurityKey>)");
                    }

                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _oldInitializeDerivedKeyCollMethod;
            }
        }
        private static MethodInfo OriginalInitializeDerivedKeyCollMethod
        {
            get
            {
                if (_originalInitializeDerivedKeyCollMethod != null)
                {
                    return _originalInitializeDerivedKeyCollMethod;
                }

                bool lockTaken = false;
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    // OriginalType takes the same lock again. Monitor is reentrant, so this nested
                    // acquisition on the same thread does not deadlock.
                    Type type = OriginalType;
                    // Finds the framework's own non-public instance
                    // InitializeDerivedKey(ReadOnlyCollection<SecurityKey>).
                    // InitializeDerivedKeyStatic invokes it by reflection.
                    _originalInitializeDerivedKeyCollMethod = type.GetMethod("InitializeDerivedKey",
                        BindingFlags.NonPublic | BindingFlags.Instance, null,
                        new[] {typeof (ReadOnlyCollection<SecurityKey>)}, null);
                    if (_originalInitializeDerivedKeyCollMethod == null)
                    {
                        throw new InvalidOperationException(
                            "Cannot find InitializeDerivedKey(ReadOnlyCollection<SecurityKey>)");
                    }

                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _originalInitializeDerivedKeyCollMethod;
            }
        }

        private object That
        {
            // When this object is an instance of the framework type, as in a detoured call, the
            // getters run on this. Otherwise they run on the instance given to the constructor,
            // which stays null for a detoured call on a non-framework object.
            get { return OriginalType.IsAssignableFrom(GetType()) ? this : _this; }
        }
        #endregion

        #region Initialize detours

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // DetourHelper pairs the framework type with this class, and each MakeOneDetourMethod
            // call registers one method. First come the two Old stubs by MethodInfo, then
            // Initialize by name. A stub that cannot be resolved throws before the success trace
            // is written.
            DetourHelper h = new DetourHelper(OriginalType, typeof (CPDerivedKeySecurityToken));
            h.MakeOneDetourMethod(OldInitializeDerivedKeyIntMethod);
            h.MakeOneDetourMethod(OldInitializeDerivedKeyCollMethod);
            h.MakeOneDetourMethod("Initialize");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // Address of the int-parameter InitializeDerivedKeyOld stub, obtained through
            // DetourHelper.
            return DetourHelper.GetProcAddress(OldInitializeDerivedKeyIntMethod);
        }

        #endregion

        #region Static proxy fields in original

        private static FieldInfo _defaultLabelField = null;
        private static FieldInfo DefaultLabelField
        {
            get
            {
                if (_defaultLabelField != null)
                {
                    return _defaultLabelField;
                }

                bool lockTaken = false; System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // DefaultLabel is a private static field of the framework token. If it is
                    // missing, the framework build is treated as incompatible and a
                    // CryptographicException with the type and member names is raised.
                    _defaultLabelField = OriginalType.GetField("DefaultLabel",  BindingFlags.Static | BindingFlags.NonPublic);
                    if (_defaultLabelField == null)
                    {
                        throw new CryptographicException(
                            String.Format(Resources.Culture,
                                          Resources.Cryptography_IncompatibleFramework,
                                          "DerivedKeySecurityToken", "DefaultLabel"));
                    }

                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _defaultLabelField;
            }
        }
        private static byte[] DefaultLabel
        {
            // The FieldInfo is cached but the value is read on every call; GetValue gets null
            // because the field is static.
            get { return ((byte[])DefaultLabelField.GetValue(null)); }
        }
        #endregion

        #region (9) Constructor

        private static ConstructorInfo _ctor9;
        private static ConstructorInfo Ctor9
        {
            get
            {
                if (_ctor9 != null)
                {
                    return _ctor9;
                }

                bool lockTaken = false; System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // Order must match the framework's non-public nine-argument constructor
                    // exactly: generation, offset, length, label, nonce, token to derive, its
                    // identifier clause, derivation algorithm, id.
                    Type[] types = new[] {
                    typeof(int),

                        typeof(int),
                        typeof(int),
                    
                        typeof(string),

                        typeof(byte[]),

                        typeof(SecurityToken),
                        typeof(SecurityKeyIdentifierClause),
                        typeof(string),
                        typeof(string)
                    };
                    _ctor9 = OriginalType.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, types, null);
                    if (_ctor9 == null)
                    {
                        throw new CryptographicException(
                            String.Format(Resources.Culture,
                                          Resources.Cryptography_IncompatibleFramework,
                                          "DerivedKeySecurityToken", "ctor9()"));
                    }

                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _ctor9;
            }
        }

        //Internal call
        internal static object Create9(int generation, int offset, int length, string label, byte[] nonce,
                                       SecurityToken tokenToDerive, SecurityKeyIdentifierClause tokenToDeriveIdentifier,
                                       string derivationAlgorithm, string id)
        {
            // Builds a real framework token, not this proxy, from the nine values in the same
            // order. Errors raised inside the constructor arrive wrapped in
            // TargetInvocationException.
            ConstructorInfo ctor = Ctor9;
            return ctor.Invoke(new object[] {
    
                generation,
                offset,
                length,
         
                label,

                nonce,

                tokenToDerive,
                tokenToDeriveIdentifier,
                derivationAlgorithm,
                id
            });
        }
        #endregion

        #region SecurityKeys

        private static MethodInfo securityKeysMethodInfo_;
        private static MethodInfo SecurityKeysMethodInfo
        {
            get
            {
                if (securityKeysMethodInfo_ != null)
                {
                    return securityKeysMethodInfo_;
                }

                bool lockTaken = false; System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // Unlike the other getters, this one checks the cache again inside the lock,
                    // so a thread that waited does not repeat the lookup.
                    if (securityKeysMethodInfo_ == null)
                    {
                        // Looked up by name only, so an overload of SecurityKeys on the framework
                        // type would make GetMethod throw AmbiguousMatchException.
                        securityKeysMethodInfo_ = OriginalType.GetMethod("SecurityKeys", BindingFlags.NonPublic | BindingFlags.Instance);
                        Thread.MemoryBarrier();
                    }

                    if (securityKeysMethodInfo_ == null)
                    {
                        // A missing method is reported with SourceFunctionNotFoundException and
                        // traced before it is thrown, not as the CryptographicException the other
                        // getters use.
                        SourceFunctionNotFoundException ex = new SourceFunctionNotFoundException(OriginalType.FullName + ".SecurityKeys");
                        DetourTraceHelper.ErrorSourceNotFound(ex);
                        throw ex;
                    }
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return securityKeysMethodInfo_;
            }
        }
        public Object SecurityKeys
        {
            get
            {
                // Invoked on this rather than That, so this object must itself be a framework
                // token; on a wrapper, Invoke throws TargetException.
                return SecurityKeysMethodInfo.Invoke(this, null);
            }
        }

        #endregion

        #region Generation and KeyDerivationAlgorithm

        private static MethodInfo _generationMethod;
        private static MethodInfo GenerationMethod
        {
            get
            {
                if (_generationMethod != null)
                {
                    return _generationMethod;
                }

                bool lockTaken = false; System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // Public instance accessor found by its compiled name, get_Generation; the
                    // result is unboxed by the caller below.
                    _generationMethod = OriginalType.GetMethod("get_Generation");
                    if (_generationMethod == null)
                    {
                        throw new CryptographicException(
                            String.Format(Resources.Culture,
                                          Resources.Cryptography_IncompatibleFramework,
                                          "DerivedKeySecurityToken", "get_Generation()"));
                    }

                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _generationMethod;
            }
        }
        public int Generation
        {
            get
            {
                // Each read goes through reflection on That, so it always reflects the framework
                // token's current value.
                return (int)GenerationMethod.Invoke(That, new object[] { });
            }
        }


        private static MethodInfo _keyDerivationAlgorithmMethod;
        private static MethodInfo KeyDerivationAlgorithmMethod
        {
            get
            {
                if (_keyDerivationAlgorithmMethod != null)
                {
                    return _keyDerivationAlgorithmMethod;
                }

                bool lockTaken = false; System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // Public accessor looked up by compiled name, like the other public getters.
                    _keyDerivationAlgorithmMethod = OriginalType.GetMethod("get_KeyDerivationAlgorithm");
                    if (_keyDerivationAlgorithmMethod == null)
                    {
                        throw new CryptographicException(
                            String.Format(Resources.Culture,
                                          Resources.Cryptography_IncompatibleFramework,
                                          "DerivedKeySecurityToken", "get_KeyDerivationAlgorithm()"));
                    }

                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _keyDerivationAlgorithmMethod;
            }
        }
        public string KeyDerivationAlgorithm
        {
            get
            {
                // Returns the framework token's derivation algorithm URI, which may differ from
                // the private field read by the detoured methods when running as a wrapper.
                return (string)KeyDerivationAlgorithmMethod.Invoke(That, new object[] { });
            }
        }

        #endregion

        #region Label

        private static MethodInfo _labelMethod;
        private static MethodInfo LabelMethod
        {
            get
            {
                if (_labelMethod != null)
                {
                    return _labelMethod;
                }

                bool lockTaken = false; System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // Public get_Label accessor of the framework token.
                    _labelMethod = OriginalType.GetMethod("get_Label");
                    if (_labelMethod == null)
                    {
                        throw new CryptographicException(
                            String.Format(Resources.Culture,
                                          Resources.Cryptography_IncompatibleFramework,
                                          "DerivedKeySecurityToken", "get_Label()"));
                    }

                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _labelMethod;
            }
        }
        public string Label
        {
            get
            {
                // Returns the label string as the framework holds it; InitializeDerivedKey uses
                // the private label field and DefaultLabel instead.
                return (string)LabelMethod.Invoke(That, new object[] { });
            }
        }

        #endregion

        #region Length

        private static MethodInfo _lengthMethod;
        private static MethodInfo LengthMethod
        {
            get
            {
                if (_lengthMethod != null)
                {
                    return _lengthMethod;
                }

                bool lockTaken = false; System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // Public get_Length accessor of the framework token.
                    _lengthMethod = OriginalType.GetMethod("get_Length");
                    if (_lengthMethod == null)
                    {
                        throw new CryptographicException(
                            String.Format(Resources.Culture,
                                          Resources.Cryptography_IncompatibleFramework,
                                          "DerivedKeySecurityToken", "get_Length()"));
                    }

                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _lengthMethod;
            }
        }
        public int Length
        {
            get
            {
                // Length is what InitializeDerivedKey compares against maxKeyLength and passes to
                // GenerateDerivedKey.
                return (int)LengthMethod.Invoke(That, new object[] { });
            }
        }

        #endregion

        #region Nonce

        private static MethodInfo _nonceMethod;
        private static MethodInfo NonceMethod
        {
            get
            {
                if (_nonceMethod != null)
                {
                    return _nonceMethod;
                }

                bool lockTaken = false; System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // The Nonce, TokenToDerive and TokenToDeriveIdentifier getters are non-public
                    // on the framework type, so they need NonPublic | Instance; the public ones
                    // use the default public lookup.
                    _nonceMethod = OriginalType.GetMethod("get_Nonce", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_nonceMethod == null)
                    {
                        throw new CryptographicException(
                            String.Format(Resources.Culture,
                                          Resources.Cryptography_IncompatibleFramework,
                                          "DerivedKeySecurityToken", "get_Nonce()"));
                    }

                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _nonceMethod;
            }
        }
        internal byte[] Nonce
        {
            get
            {
                // Returns the framework token's nonce array as its getter gives it.
                return (byte[])NonceMethod.Invoke(That, new object[] { });
            }
        }

        #endregion

        #region Offset

        private static MethodInfo _offsetMethod;
        private static MethodInfo OffsetMethod
        {
            get
            {
                if (_offsetMethod != null)
                {
                    return _offsetMethod;
                }

                bool lockTaken = false; System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // Public get_Offset accessor of the framework token.
                    _offsetMethod = OriginalType.GetMethod("get_Offset");
                    if (_offsetMethod == null)
                    {
                        throw new CryptographicException(
                            String.Format(Resources.Culture,
                                          Resources.Cryptography_IncompatibleFramework,
                                          "DerivedKeySecurityToken", "get_Offset()"));
                    }

                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _offsetMethod;
            }
        }

        public int Offset
        {
            get
            {
                // A non-negative Offset is passed both to GenerateGostDerivedKey and to
                // GenerateDerivedKey during derivation.
                return (int)OffsetMethod.Invoke(That, new object[] { });
            }
        }

        #endregion

        #region TokenToDerive

        private static MethodInfo _tokenToDeriveMethod;
        private static MethodInfo TokenToDeriveMethod
        {
            get
            {
                if (_tokenToDeriveMethod != null)
                {
                    return _tokenToDeriveMethod;
                }

                bool lockTaken = false; System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // Non-public accessor for the token whose key is derived from.
                    _tokenToDeriveMethod = OriginalType.GetMethod("get_TokenToDerive", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_tokenToDeriveMethod == null)
                    {
                        throw new CryptographicException(
                            String.Format(Resources.Culture,
                                          Resources.Cryptography_IncompatibleFramework,
                                          "DerivedKeySecurityToken", "get_TokenToDerive()"));
                    }

                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _tokenToDeriveMethod;
            }
        }
        internal SecurityToken TokenToDerive
        {
            get
            {
                // Read through That, so it returns the wrapped or current framework token's source
                // token.
                return (SecurityToken)TokenToDeriveMethod.Invoke(That, new object[] { });
            }
        }

        #endregion

        #region TokenToDeriveIdentifier

        private static MethodInfo _tokenToDeriveIdentifierMethod;
        private static MethodInfo TokenToDeriveIdentifierMethod
        {
            get
            {
                if (_tokenToDeriveIdentifierMethod != null)
                {
                    return _tokenToDeriveIdentifierMethod;
                }

                bool lockTaken = false; System.Runtime.CompilerServices.RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // Non-public accessor for the identifier clause of the source token.
                    _tokenToDeriveIdentifierMethod = OriginalType.GetMethod("get_TokenToDeriveIdentifier", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_tokenToDeriveIdentifierMethod == null)
                    {
                        throw new CryptographicException(
                            String.Format(Resources.Culture,
                                          Resources.Cryptography_IncompatibleFramework,
                                          "DerivedKeySecurityToken", "get_TokenToDeriveIdentifier()"));
                    }

                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _tokenToDeriveIdentifierMethod;
            }
        }

        internal SecurityKeyIdentifierClause TokenToDeriveIdentifier
        {
            get
            {
                // Unwraps the clause returned by the framework getter; a missing getter has
                // already thrown during lookup.
                return (SecurityKeyIdentifierClause)TokenToDeriveIdentifierMethod.Invoke(That, new object[] { });
            }
        }

        #endregion
        #region InitializeDerivedKey(int)
        [SecuritySafeCritical]
        internal void InitializeDerivedKey(int maxKeyLength)
        {
            DetourTraceHelper.Call();
            // Only the three GOST derivation URIs take the GOST path. Any other value, including
            // null, goes to the old stub with traces around it and returns.
            if (keyDerivationAlgorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411"
                && keyDerivationAlgorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256"
                && keyDerivationAlgorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512")
            {
                DetourTraceHelper.CallIgnore();
                InitializeDerivedKeyOld(maxKeyLength);
                DetourTraceHelper.CallSuccess();
                return;
            }
            // Derivation runs once per token. Afterwards key is a non-null empty array, so any
            // later call skips straight to the success trace.
            if (this.key == null)
            {
                // Length limit check done before any key work; for example, Length 64 against
                // maxKeyLength 32 throws an argument exception built from the
                // DerivedKeyLengthTooLong resource.
                if (this.Length > maxKeyLength)
                { 
                    throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgument(CPSR.GetString("DerivedKeyLengthTooLong", new object[]
					{
						this.Length,
						maxKeyLength
					})); 
                }
                // Key is set to an empty array rather than real key bytes; the derived key is
                // exposed only through securityKeys.
                this.key = new byte[0];
                // A null label falls back to the framework's DefaultLabel bytes read by
                // reflection; a non-null label is encoded as UTF-8.
                byte[] label = (this.label != null) ? Encoding.UTF8.GetBytes(this.label) : DefaultLabel;
                int offset;
                if (this.Offset < 0)
                {
                    int num = this.Generation;
                    int length = this.Length;
                    offset = num * length;
                }
                else
                {
                    offset = this.Offset;
                }
                // Gets the symmetric key of the source token. The branch below depends on whether
                // it is this library's in-memory key type.
                var tokenToDeriveKey = CPSecurityUtils.GetSecurityKey<SymmetricSecurityKey>(this.tokenToDerive);
                var inMemoryKey = tokenToDeriveKey as CPInMemorySymmetricSecurityKey;
                CPInMemorySymmetricSecurityKey gostDerivedKey;
                // An in-memory key derives the GOST key itself from the algorithm URI, label,
                // nonce and offset; Length is not passed on this path.
                if (inMemoryKey != null)
                {
                    gostDerivedKey = inMemoryKey.GenerateGostDerivedKey(this.keyDerivationAlgorithm, label, this.nonce, offset); 
                }
                else
                { 
                    // Otherwise, the bytes GenerateDerivedKey produces for Length and offset
                    // become the wrapped key that the GOST key-encryption key unwraps below.
                    byte[] existingKeyBytes = tokenToDeriveKey.GenerateDerivedKey(this.keyDerivationAlgorithm, label, this.nonce, (int)this.Length, offset);
                    // The PRF seed is the nonce written twice back to back. For example, a 16-byte
                    // nonce gives a 32-byte seed holding the nonce at offsets 0 and 16. A null
                    // nonce throws NullReferenceException here.
                    byte[] data = new byte[2*this.nonce.Length];
                    Buffer.BlockCopy(this.nonce, 0, data, 0, this.nonce.Length);
                    Buffer.BlockCopy(this.nonce, 0, data, this.nonce.Length, this.nonce.Length);
                    // Each GOST URI selects a matching PRF class and key-wrap method. The plain
                    // GOST R 34.11 URI uses the basic wrap, while both 2012 variants use the 2012
                    // wrap.
                    switch (keyDerivationAlgorithm)
                    {
                        case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411":
                            // The PRF, seeded with the doubled nonce and the label, derives a
                            // key-encryption key, which unwraps existingKeyBytes into a Gost28147
                            // key. The PRF and the unwrapping key are disposed at the end of the
                            // using statements.
                            using (var prfDerive = new PrfGost3411(data, label, new byte[0]))
                            using (var derivedKeyWrap = prfDerive.DeriveKey())
                                gostDerivedKey = new CPInMemorySymmetricSecurityKey((Gost28147)derivedKeyWrap.Unwrap(existingKeyBytes, GostKeyWrapMethod.NortaVio));
                            // Asks for the key hash using the hash URI that belongs to the
                            // derivation URI; the result is not kept here.
                            gostDerivedKey.GetSymmetricKeyHash(GetGostHashAlgorithm(keyDerivationAlgorithm));
                            break;
                        case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256":
                            using (var prfDerive = new PrfGost3411_2012_256(data, label, new byte[0]))
                            using (var derivedKeyWrap = prfDerive.DeriveKey())
                                gostDerivedKey = new CPInMemorySymmetricSecurityKey((Gost28147)derivedKeyWrap.Unwrap(existingKeyBytes, GostKeyWrapMethod.NortaVioR3411_2012));
                            gostDerivedKey.GetSymmetricKeyHash(GetGostHashAlgorithm(keyDerivationAlgorithm));
                            break;
                        case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512":
                            using (var prfDerive = new PrfGost3411_2012_512(data, label, new byte[0]))
                            using (var derivedKeyWrap = prfDerive.DeriveKey())
                                gostDerivedKey = new CPInMemorySymmetricSecurityKey((Gost28147)derivedKeyWrap.Unwrap(existingKeyBytes, GostKeyWrapMethod.NortaVioR3411_2012));
                            gostDerivedKey.GetSymmetricKeyHash(GetGostHashAlgorithm(keyDerivationAlgorithm));
                            break;
                        // Cannot be reached through the guard at the top, which admits only the
                        // three URIs handled above.
                        default:
                            throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgument(CPSR.GetString("DerivedKeyLengthTooLong", new object[] {
                            this.Length,
                            maxKeyLength
                            })); 
                    }
                }
                // Both paths end with exactly one key, published as a read-only list in
                // securityKeys.
                var keys = new List<SecurityKey>(1);
                keys.Add(gostDerivedKey);
                this.securityKeys = keys.AsReadOnly(); 
            }
            DetourTraceHelper.CallSuccess();
        }

        #region Old (private main)

        /// <summary>
        /// This method will call when old code will invoke.
        /// </summary>
        /// <param name="maxKeyLength"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        public void InitializeDerivedKeyOld(int maxKeyLength)
        {
            // Returns quietly only when DetourHelper reports a normal old-method call. Any other
            // call is traced as critical and raises OldCalledException.
            if (DetourHelper.NormalOldCalled())
            {
                return;
            }

            OldCalledException ex = new OldCalledException("DerivedKeySecurityToken.InitializeDerivedKey");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        #endregion
        #endregion

        #region InitializeDerivedKey(ReadOnlyCollection<SecurityKey>)

        #region New (detour main)

        [SecuritySafeCritical]
        internal void InitializeDerivedKey(ReadOnlyCollection<SecurityKey> securityKeys)
        {
            DetourTraceHelper.Call();
            // Same GOST test as the int overload; non-GOST algorithms go to the old collection
            // stub and return.
            if (keyDerivationAlgorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411" 
                && KeyDerivationAlgorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256" 
                && KeyDerivationAlgorithm != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512")
            {
                DetourTraceHelper.CallIgnore();
                InitializeDerivedKeyOld(securityKeys);
                DetourTraceHelper.CallSuccess();
                return;
            }

            // For GOST algorithms the supplied keys are kept as they are. Setting key to an empty
            // array makes a later int-overload call on the same token skip derivation.
            this.key = new byte[0]; 
            this.securityKeys = securityKeys;
            DetourTraceHelper.CallSuccess();
        }

        /// <summary>
        /// Calls the framework's own InitializeDerivedKey(collection) on any framework token by
        /// reflection. Exceptions thrown inside it arrive wrapped in TargetInvocationException.
        /// </summary>
        internal static void InitializeDerivedKeyStatic(object this_,
                                                        ReadOnlyCollection<SecurityKey> securityKeys)
        {
            MethodInfo mi = OriginalInitializeDerivedKeyCollMethod;

            object[] par = {
			                securityKeys
		                   };

            mi.Invoke(this_, par);
        }

        #endregion

        #region Old (private main)

        /// <summary>
        /// Original method from System.ServiceModel.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        public void InitializeDerivedKeyOld(ReadOnlyCollection<SecurityKey> securityKeys)
        {
            // Same guard as the int stub: a normal old-method call returns, anything else is
            // traced and throws.
            if (DetourHelper.NormalOldCalled())
            {
                return;
            }

            OldCalledException ex = new OldCalledException("DerivedKeySecurityToken.InitializeDerivedKey");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        #endregion

        #endregion

        #region Initialize

        [SecuritySafeCritical]
        private void Initialize(string id, int generation, int offset, int length, string label, byte[] nonce,
                                SecurityToken tokenToDerive, SecurityKeyIdentifierClause tokenToDeriveIdentifier,
                                string derivationAlgorithm, bool initializeDerivedKey)
        {
            DetourTraceHelper.Call();
            try
            {
                // First tries the old Initialize with the caller's algorithm, always passing true
                // for initializeDerivedKey whatever the caller gave.
                InitializeOld(id, generation, offset, length, label, nonce, tokenToDerive, tokenToDeriveIdentifier,
                derivationAlgorithm, true);
            }
            catch (ArgumentException)
            {
                // If that throws an ArgumentException, or a subclass such as
                // ArgumentNullException, it retries once with the basic GOST derivation URI. An
                // exception from the retry propagates and skips the success trace.
                InitializeOld(id, generation, offset, length, label, nonce, tokenToDerive, tokenToDeriveIdentifier,
                  "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411", true);
            }
            DetourTraceHelper.CallSuccess();
        }

        #region Old (private main)

        /// <summary>
        /// Original method from System.ServiceModel
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        private void InitializeOld(string id, int generation, int offset, int length, string label, byte[] nonce,
                                SecurityToken tokenToDerive, SecurityKeyIdentifierClause tokenToDeriveIdentifier,
                                string derivationAlgorithm, bool initializeDerivedKey)
        {
            // Stub guard: returns only for a normal old-method call, otherwise traces and throws
            // OldCalledException.
            if (DetourHelper.NormalOldCalled())
            {
                return;
            }

            OldCalledException ex = new OldCalledException("DerivedKeySecurityToken.Initialize");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        #endregion

        #endregion

        #region Constructor

        /// <summary>
        /// Standard call when creating an instance of this proxy class
        /// </summary>
        /// <param name="obj">The instance of the proxy class object</param>
        public CPDerivedKeySecurityToken(object obj)
        {
            // Stores the framework token that the reflective getters use through That when this
            // object is not one itself.
            _this = obj;
        }

        #endregion

        /// <summary>
        /// True when a bit length equals two symmetric keys plus the marker. For example, with
        /// 256-bit keys and the 23-byte marker, 256*2 + 23*8 = 696 bits, which is 87 bytes.
        /// </summary>
        public static bool IsGostDeriveKeyMaterialLength(int length)
        {
            return length == GostAlgorithmSuite.BasicGost.DefaultSymmetricKeyLength * 2 + GostDeriveKeyMarker.Length * 8;
        }

        /// <summary>
        /// Checks the layout key part, marker, data part. Only the total length and the marker
        /// bytes are compared, for example marker bytes at indexes 32 through 54 of an 87-byte
        /// array; a null array throws.
        /// </summary>
        public static bool IsGostDeriveKeyMaterial(byte[] key)
        {
            if (!IsGostDeriveKeyMaterialLength(key.Length * 8))
                return false;

            for (int i = 0; i < GostDeriveKeyMarker.Length; i++)
            {
                if (key[i + symKeyByteLen] != GostDeriveKeyMarker[i])
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Does not check the marker, and an array shorter than the layout makes BlockCopy throw
        /// ArgumentException. With 32-byte parts, bytes 0 to 31 become the key and bytes 55 to 86
        /// the data, skipping the marker.
        /// </summary>
        public static Gost28147 DeriveKey(byte[] gostDeriveKeyMaterial, string algorithm)
        {
            byte[] existingKeyBytes = new byte[symKeyByteLen];
            Buffer.BlockCopy(gostDeriveKeyMaterial, 0, existingKeyBytes, 0, symKeyByteLen);
            byte[] data = new byte[symKeyByteLen];
            Buffer.BlockCopy(gostDeriveKeyMaterial, symKeyByteLen + GostDeriveKeyMarker.Length, data, 0, symKeyByteLen);
            switch (algorithm)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411":
                    // Here the key part seeds the PRF, the label is empty and the data part is the
                    // third argument; InitializeDerivedKey instead passes the doubled nonce, the
                    // label and an empty third argument. The PRF is disposed on return, while the
                    // Gost28147 key goes to the caller.
                    using (var prfDerive = new PrfGost3411(existingKeyBytes, new byte[0], data))
                        return prfDerive.DeriveKey();
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256":
                    using (var prfDerive = new PrfGost3411_2012_256(existingKeyBytes, new byte[0], data))
                        return prfDerive.DeriveKey();
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512":
                    using (var prfDerive = new PrfGost3411_2012_512(existingKeyBytes, new byte[0], data))
                        return prfDerive.DeriveKey();
            }
            // Any other URI, including null, matches no case and ends in CryptographicException.
            throw new CryptographicException(string.Format(Resources.Culture, Resources.UnsupportedCryptoAlgorithm, algorithm));
        }

        /// <summary>
        /// Maps each GOST derivation URI to the hash URI of the same family, used when asking the
        /// derived key for its hash; any other value throws CryptographicException.
        /// </summary>
        private string GetGostHashAlgorithm(string algorithm)
        {
            switch (algorithm)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411":
                    return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411"; 
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256": 
                    return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256"; 
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512":
                    return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512"; 
            }
            throw new CryptographicException(string.Format(Resources.Culture, Resources.UnsupportedCryptoAlgorithm, algorithm));
        }
    }
}
