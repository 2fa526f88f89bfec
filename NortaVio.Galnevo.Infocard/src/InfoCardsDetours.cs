/*
 * Adds GOST key derivation to several InfoCards classes, which are loaded by name from
 * MasterInfocard.DetouredAssembly and reached only by reflection. Each CP* class resolves its
 * InfoCards type and members lazily under its own lock, and its InitDetours passes them to
 * NetDetours.DetourHelper. Each replacement body calls a matching *Old stub, then changes the
 * result only when GOST-marked key material is involved. ProduceToken builds a marked seed from
 * the thread-static entropies and stores it as the token's symmetric proof. The auth-proof-token
 * and crypto-session constructors turn marked keys into derived Gost28147 keys, and
 * GenerateDerivedKey and GetKeyedHash then use those keys.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;
using System.ServiceModel.Security;
using System.ServiceModel;
using System.IdentityModel;
using System.IO.IsolatedStorage;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.Xml;
using System.Security.Principal;
using System.ServiceModel.Channels;
using System.Threading;
using System.ServiceModel.Description;
using System.Security.Cryptography.Pkcs;
using SignerInfo_ = System.Security.Cryptography.Pkcs.SignerInfo;
using System.Diagnostics.CodeAnalysis;
using System.IdentityModel.Tokens;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.ServiceModel;

///Microsoft.InfoCards.RemoteTokenFactory
namespace NortaVio.Galnevo.Infocard
{
    /// <summary>
    /// Stands in for RemoteTokenFactory.ProduceToken, adding a GOST-marked symmetric proof to the
    /// produced token when entropy has been supplied on the calling thread.
    /// </summary>
    class CPRemoteTokenFactory
    {
        /// <summary>
        /// Per-thread entropy inputs for the next ProduceToken call on the same thread. They must
        /// be set as a pair: when ClientEntropy is non-null, ServerEntropy is read without a null
        /// check. ProduceToken zeroes and clears both on every exit.
        /// </summary>
        [ThreadStatic] internal static byte[] ClientEntropy;
        [ThreadStatic] internal static byte[] ServerEntropy;

        static object _internalSyncObject;
        /// <summary>
        /// Interlocked.CompareExchange stores only the first candidate object, so all threads that
        /// race here lock on the same instance, whichever of them created it.
        /// </summary>
        static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null) return _internalSyncObject;
                object obj = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Resolved once from the detoured assembly. GetType is called with throwOnError true, so a
        /// missing type raises an exception instead of leaving the field null.
        /// </summary>
        static Type _originalType;
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null) return _originalType;
                // The lock does not check the field again, so a thread that lost the race resolves
                // the same type a second time and stores an equal value.
                lock (InternalSyncObject)
                {
                    Assembly asm = MasterInfocard.DetouredAssembly;
                    _originalType = asm.GetType(
                        "Microsoft.InfoCards.RemoteTokenFactory", true);
                    // The barrier makes the stored reference visible to other threads before they
                    // reach the unlocked null check at the top of the getter.
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        /// <summary>
        /// The InfoCards ProduceToken instance method, which may be non-public. If it is absent,
        /// the property throws a CryptographicException built from the incompatible-framework
        /// resource message.
        /// </summary>
        static MethodInfo _srcProduceTokenMethod;

        static MethodInfo SrcProduceTokenMethod
        {
            get
            {
                if (_srcProduceTokenMethod != null) return _srcProduceTokenMethod;
                lock (InternalSyncObject)
                {
                    _srcProduceTokenMethod = OriginalType.GetMethod(
                        "ProduceToken", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_srcProduceTokenMethod == null)
                        throw new CryptographicException(
                              String.Format(Properties.Resources.Culture,
                                  Properties.Resources.Cryptography_IncompatibleFramework,
                                  "RemoteTokenFactory", "ProduceToken(...)"));
                    Thread.MemoryBarrier();
                }
                return _srcProduceTokenMethod;
            }
        }

        /// <summary>
        /// This class's own ProduceToken, passed to the detour helper as the second argument.
        /// </summary>
        static MethodInfo _dstProduceTokenMethod;

        static MethodInfo DstProduceTokenMethod
        {
            get
            {
                if (_dstProduceTokenMethod != null) return _dstProduceTokenMethod;
                lock (InternalSyncObject)
                {
                    _dstProduceTokenMethod = typeof(CPRemoteTokenFactory).GetMethod(
                        "ProduceToken", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_dstProduceTokenMethod == null)
                        throw new InvalidOperationException("Cannot find CPRemoteTokenFactoryProduceToken(...)");
                    Thread.MemoryBarrier();
                }
                return _dstProduceTokenMethod;
            }
        }

        /// <summary>
        /// The ProduceTokenOld stub, passed to the detour helper as the third argument.
        /// </summary>
        static MethodInfo _oldProduceTokenMethod;

        static MethodInfo OldProduceTokenMethod
        {
            get
            {
                if (_oldProduceTokenMethod != null) return _oldProduceTokenMethod;
                lock (InternalSyncObject)
                {
                    _oldProduceTokenMethod = typeof(CPRemoteTokenFactory).GetMethod(
                        "ProduceTokenOld", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_oldProduceTokenMethod == null)
                        throw new InvalidOperationException("Cannot find CPRemoteTokenFactoryProduceTokenOld(...)");
                    Thread.MemoryBarrier();
                }
                return _oldProduceTokenMethod;
            }
        }

        /// <summary>
        /// Passes the source, replacement and old-entry methods to MakeOneDetourMethod in that
        /// order, with trace calls around it. Resolving any of the three may throw before the
        /// detour is made.
        /// </summary>
        static internal void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            NetDetours.DetourHelper.MakeOneDetourMethod(
                SrcProduceTokenMethod, DstProduceTokenMethod, OldProduceTokenMethod);
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Returns the address the detour helper reports for the InfoCards ProduceToken method.
        /// </summary>
        static internal IntPtr GetDetouredProcAddress()
        {
            return NetDetours.DetourHelper.GetProcAddress(SrcProduceTokenMethod);
        }

        /// <summary>
        /// Obtains the token from ProduceTokenOld first. With no client entropy on this thread, it
        /// returns that token unchanged. Otherwise it replaces the token's symmetric proof with a
        /// seed-keyed algorithm, and it returns the same token object either way.
        /// </summary>
        object ProduceToken(object card,
                            object parameter,
                            object credential,
                            object policy,
                            bool discloseOptional)
        {
            DetourTraceHelper.Call();
            try
            {
                // Any exception here propagates, but the finally block still wipes the thread's
                // entropy.
                object token = ProduceTokenOld(
                    card, parameter, credential, policy, discloseOptional);
                // A null ClientEntropy means nothing has been staged on this thread, so only the
                // trace marks the call as ignored.
                if (ClientEntropy == null)
                {
                    DetourTraceHelper.CallIgnore();
                    DetourTraceHelper.CallSuccess();
                    return token;
                }
                // Seed layout is ClientEntropy, then the GOST derive marker, then ServerEntropy.
                // For example, 32-byte entropies and a marker of m bytes give 64+m bytes, with the
                // marker at offset 32 and ServerEntropy at offset 32+m.
                byte[] seed = new byte[ClientEntropy.Length +
                                       ServerEntropy.Length +
                                       CPDerivedKeySecurityToken.GostDeriveKeyMarker.Length];
                Buffer.BlockCopy(ClientEntropy, 0, seed, 0, ClientEntropy.Length);
                Buffer.BlockCopy(CPDerivedKeySecurityToken.GostDeriveKeyMarker, 0,
                    seed, ClientEntropy.Length, CPDerivedKeySecurityToken.GostDeriveKeyMarker.Length);
                Buffer.BlockCopy(ServerEntropy, 0, seed,
                    ClientEntropy.Length + CPDerivedKeySecurityToken.GostDeriveKeyMarker.Length, ServerEntropy.Length);
                // The seed is used whole as the Key of a DummyGost28147, so the marker carries
                // through to the consumers of the proof.
                SymmetricAlgorithm alg = new DummyGost28147();
                alg.Key = seed;
                // The descriptor wrapper writes the proof into the token object's m_symmetricProof
                // field and clears any previous proof first.
                CPTokenDescriptor tokenNew = new CPTokenDescriptor(token);
                tokenNew.SymmetricProof = alg;
                return token;
            }
            finally
            {
                // Runs on success, on the ignore path and on exceptions alike. The entropy bytes
                // are overwritten with zeros before the references are dropped, so later calls on
                // this thread see null.
                if (ClientEntropy != null)
                {
                    for (int index = 0; index < ClientEntropy.Length; index++)
                        ClientEntropy[index] = 0x00;
                    ClientEntropy = null;
                }
                if (ServerEntropy != null)
                {
                    for (int index = 0; index < ServerEntropy.Length; index++)
                        ServerEntropy[index] = 0x00;
                    ServerEntropy = null;
                }
            }
        }

        /// <summary>
        /// NoInlining keeps each call from ProduceToken a real call to this method rather than a
        /// copy of its body, because this method is handed to the detour helper as the old-entry
        /// method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        object ProduceTokenOld(object card,
                               object parameter,
                               object credential,
                               object policy,
                               bool discloseOptional)
        {
            // When the helper reports a normal old call, it returns null. Otherwise it traces an
            // OldCalledException as critical and throws it.
            if (NetDetours.DetourHelper.NormalOldCalled())
            {
                return null;
            }
            var ex = new NetDetours.OldCalledException(
                "RemoteTokenFactory.ProduceToken");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
    }
}
///Microsoft.InfoCards.SelfIssuedAuthProofToken
namespace NortaVio.Galnevo.Infocard
{
    /// <summary>
    /// Stands in for the SelfIssuedAuthProofToken constructor. When the symmetric key carries the
    /// GOST derive marker, it swaps the token's key fields for a GOST-derived key.
    /// </summary>
    class CPSelfIssuedAuthProofToken
    {
        /// <summary>
        /// These write-only properties set private fields of the InfoCards type through reflection.
        /// FieldInfo.SetValue requires this to be an instance of the type that declares the field.
        /// </summary>
        object m_securityKey
        {
            set { M_SecurityKeyFieldInfo.SetValue(this, value); }
        }
        object m_securityKeys
        {
            set { M_SecurityKeysFieldInfo.SetValue(this, value); }
        }
        static object _internalSyncObject;
        /// <summary>
        /// Same single-lock-object pattern as the other wrappers, kept separately for each class.
        /// </summary>
        static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null) return _internalSyncObject;
                object obj = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        static Type _originalType;
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null) return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly asm = MasterInfocard.DetouredAssembly;
                    _originalType = asm.GetType(
                    "Microsoft.InfoCards.SelfIssuedAuthProofToken", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        /// <summary>
        /// The public InfoCards constructor taking (InMemorySymmetricSecurityKey, DateTime), which
        /// is the one whose address GetDetouredProcAddress reports.
        /// </summary>
        static ConstructorInfo _srcConstructor;

        static ConstructorInfo SrcConstructor
        {
            get
            {
                if (_srcConstructor != null) return _srcConstructor;
                lock (InternalSyncObject)
                {
                    _srcConstructor = OriginalType.GetConstructor(
                        new Type[] { 
                        typeof(InMemorySymmetricSecurityKey), typeof(DateTime)
                    });
                    if (_srcConstructor == null)
                        throw new InvalidOperationException(
                            "Cannot find specific constructor (srcConstructor): " + OriginalType.ToString());
                    Thread.MemoryBarrier();
                }
                return _srcConstructor;
            }
        }

        static ConstructorInfo _dstConstructor;

        static ConstructorInfo DstConstructor
        {
            get
            {
                if (_dstConstructor != null) return _dstConstructor;
                lock (InternalSyncObject)
                {
                    _dstConstructor = typeof(CPSelfIssuedAuthProofToken).GetConstructor(
                        new Type[] { 
                        typeof(InMemorySymmetricSecurityKey), typeof(DateTime)
                    });
                    if (_dstConstructor == null)
                        throw new InvalidOperationException(
                            "Cannot find specific constructor (dstConstructor): CPSelfIssuedAuthProofToken");
                    Thread.MemoryBarrier();
                }
                return _dstConstructor;
            }
        }

        /// <summary>
        /// The ctorOld stub, looked up among non-public instance methods. It throws if it is not
        /// found.
        /// </summary>
        static MethodInfo _oldCtorMethod;

        static MethodInfo OldCtorMethod
        {
            get
            {
                if (_oldCtorMethod != null) return _oldCtorMethod;
                lock (InternalSyncObject)
                {
                    _oldCtorMethod = typeof(CPSelfIssuedAuthProofToken).GetMethod(
                        "ctorOld", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_oldCtorMethod == null)
                        throw new InvalidOperationException(
                            "Cannot find ctorOld");
                    Thread.MemoryBarrier();
                }
                return _oldCtorMethod;
            }
        }

        /// <summary>
        /// Unlike the cached members, this one and the two FieldInfo properties below run a new
        /// reflection lookup on every access, and they return null rather than throwing when the
        /// member is missing.
        /// </summary>
        static MethodInfo InitCrypto
        {
            get
            {
                return OriginalType.GetMethod(
                    "InitCrypto", BindingFlags.NonPublic | BindingFlags.Instance);
            }
        }

        static FieldInfo M_SecurityKeyFieldInfo
        {
            get
            {
                return OriginalType.GetField(
                    "m_securityKey", BindingFlags.NonPublic | BindingFlags.Instance);
            }
        }

        static FieldInfo M_SecurityKeysFieldInfo
        {
            get
            {
                return OriginalType.GetField(
                    "m_securityKeys", BindingFlags.NonPublic | BindingFlags.Instance);
            }
        }

        /// <summary>
        /// Builds a DetourHelper for the InfoCards type and this class, and lets it pair the
        /// constructors.
        /// </summary>
        static internal void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            var detourHelper = new NetDetours.DetourHelper(OriginalType, typeof(CPSelfIssuedAuthProofToken));
            detourHelper.MakeOneDetourConstructor();
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        static internal IntPtr GetDetouredProcAddress()
        {
            return NetDetours.DetourHelper.GetProcAddress(SrcConstructor);
        }

        /// <summary>
        /// The original constructor body runs first through ctorOld, so the fields it fills can be
        /// overwritten afterwards. Keys without the marker are left exactly as the original
        /// constructor set them.
        /// </summary>
        internal CPSelfIssuedAuthProofToken(InMemorySymmetricSecurityKey symKey, DateTime expiration)
        {
            DetourTraceHelper.Call();

            // Must precede the field writes below. Otherwise the original initialisation would
            // replace the derived key.
            ctorOld(symKey, expiration);

            // Use GOST key derivation only if the key has
            // the GOST derive marker.
            if (!CPDerivedKeySecurityToken.IsGostDeriveKeyMaterial(
                symKey.GetSymmetricKey()))
            {
                DetourTraceHelper.CallIgnore();
                return;
            }
            // The raw marked key is derived with the dk-p-gostr3411 algorithm into the algorithm
            // that backs the replacement key.
            var alg = CPDerivedKeySecurityToken.DeriveKey(
                symKey.GetSymmetricKey(), "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411");
            // Use new-born secret to protect integrity of further message exchange.
            // We must modify original token wrapping fields before further actions.
            var derivedKey = new CPInMemorySymmetricSecurityKey(alg);
            // The single-key field and the key collection are both updated so that they agree on
            // the derived key.
            m_securityKey = derivedKey;
            // Capacity 1 because the collection holds exactly the derived key. AsReadOnly exposes
            // it as a read-only wrapper.
            List<SecurityKey> skl = new List<SecurityKey>(1);
            skl.Add(derivedKey);
            m_securityKeys = skl.AsReadOnly();
            DetourTraceHelper.CallSuccess();
        }

        /// <summary>
        /// Placeholder for the original constructor. It returns quietly when the helper reports a
        /// normal old call and otherwise throws OldCalledException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ctorOld(InMemorySymmetricSecurityKey symKey, DateTime expiration)
        {
            if (NetDetours.DetourHelper.NormalOldCalled())
            {
                return;
            }
            var ex = new NetDetours.OldCalledException(
                "SelfIssuedAuthProofToken..ctor");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
    }
}
///Microsoft.InfoCards.SymmetricCryptoSession
namespace NortaVio.Galnevo.Infocard
{
    /// <summary>
    /// Stands in for the SymmetricCryptoSession constructor, GenerateDerivedKey and GetKeyedHash. A
    /// session built from marked key material holds a Gost28147 in m_alg, and the two methods
    /// switch to GOST behaviour only in that case.
    /// </summary>
    class CPSymmetricCryptoSession
    {
        static object _internalSyncObject;
        static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null) return _internalSyncObject;
                object obj = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        static Type _originalType;
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null) return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly asm = MasterInfocard.DetouredAssembly;
                    _originalType = asm.GetType(
                        "Microsoft.InfoCards.SymmetricCryptoSession", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        /// <summary>
        /// Three members are paired through one helper: the constructor and the two methods given
        /// by name. All three must resolve for the detours to be complete.
        /// </summary>
        static internal void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            var dh = new NetDetours.DetourHelper(OriginalType, typeof(CPSymmetricCryptoSession));
            dh.MakeOneDetourConstructor();
            dh.MakeOneDetourMethod("GenerateDerivedKey");
            dh.MakeOneDetourMethod("GetKeyedHash");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// The reported address is that of the constructor, not of either method.
        /// </summary>
        static internal IntPtr GetDetouredProcAddress()
        {
            NetDetours.DetourHelper objDetourHelper = new NetDetours.DetourHelper(
                OriginalType, typeof(CPSymmetricCryptoSession));
            return objDetourHelper.GetConstructorProcAddress();
        }

        /// <summary>
        /// Cached handle to the private m_alg field. If it is missing, the property throws a
        /// CryptographicException with the incompatible-framework message.
        /// </summary>
        static FieldInfo _m_algField;

        static FieldInfo m_algField
        {
            get
            {
                if (_m_algField != null) return _m_algField;
                lock (InternalSyncObject)
                {
                    _m_algField = OriginalType.GetField(
                        "m_alg", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_m_algField == null)
                        throw new CryptographicException(
                              String.Format(Properties.Resources.Culture,
                                  Properties.Resources.Cryptography_IncompatibleFramework,
                                  "SymmetricCryptoSession", "m_alg"));
                    Thread.MemoryBarrier();
                }
                return _m_algField;
            }
        }

        /// <summary>
        /// Reads and writes the InfoCards session's m_alg through reflection. The cast in the
        /// getter throws if the field holds something other than a SymmetricAlgorithm.
        /// </summary>
        SymmetricAlgorithm m_alg
        {
            get { return (SymmetricAlgorithm)m_algField.GetValue(this); }
            set { m_algField.SetValue(this, value); }
        }

        public CPSymmetricCryptoSession(Process process, DateTime expiration, WindowsIdentity identity, byte[] key)
        {
            DetourTraceHelper.Call();
            // The check reads the raw key bytes, so a key built by ProduceToken's seed layout is
            // routed to the GOST branch.
            if (!CPDerivedKeySecurityToken.IsGostDeriveKeyMaterial(key))
            {
                DetourTraceHelper.CallIgnore();
                ctorOld(process, expiration, identity, key);
                DetourTraceHelper.CallSuccess();
                return;
            }
            // Basic256 has a 256-bit default symmetric key length, so the random key is 256 / 8 =
            // 32 bytes. GetNonZeroBytes fills all of it with non-zero values.
            byte[] localKey = new byte[(SecurityAlgorithmSuite.Basic256.DefaultSymmetricKeyLength / 8)];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                rng.GetNonZeroBytes(localKey);
            // The original constructor sees only the random key, never the marked material.
            ctorOld(process, expiration, identity, localKey);
            // Must come after ctorOld, which sets m_alg itself. Assigning first would lose the
            // derived algorithm.
            m_alg = CPDerivedKeySecurityToken.DeriveKey(key, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411");
            DetourTraceHelper.CallSuccess();
        }

        /// <summary>
        /// Original-constructor placeholder. It returns when the helper reports a normal old call
        /// and throws OldCalledException otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ctorOld(Process process, DateTime expiration, WindowsIdentity identity, byte[] key)
        {
            if (NetDetours.DetourHelper.NormalOldCalled())
            {
                return;
            }
            var ex = new NetDetours.OldCalledException(
                "SymmetricCryptoSession..ctor");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        /// <summary>
        /// Falls back to GenerateDerivedKeyOld when m_alg is not a Gost28147. In the GOST case it
        /// accepts only the dk-p-gostr3411 URI and returns a wrapped key, not raw key bytes.
        /// </summary>
        [SuppressMessage("Microsoft.Design",
            "CA1054:UriParametersShouldNotBeStrings",
            MessageId = "1#", Justification = "@CPXsd framework")]
        public byte[] GenerateDerivedKey(
            string algorithmUri, byte[] label, byte[] nonce, int derivedKeyLength, int offset)
        {
            DetourTraceHelper.Call();
            Gost28147 session = m_alg as Gost28147;
            // alg object could be DummyAlgorithm instance.
            if (session == null)
            {
                DetourTraceHelper.CallIgnore();
                byte[] key = GenerateDerivedKeyOld(
                algorithmUri, label, nonce, derivedKeyLength, offset);
                DetourTraceHelper.CallSuccess();
                return key;
            }
            // Any other algorithm URI is rejected with an InfoCard argument exception, raised
            // through the trace helper's warning path.
            if (algorithmUri != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411")
            {
                throw CPInfoCardTrace.ThrowHelperWarning(
                CPInfoCardArgumentException.ctor(CPSR.GetString(
                    "ServiceUnsupportedKeyDerivationAlgorithm", algorithmUri)));
            }
            // The first PRF is keyed by the session algorithm over the label and nonce, and
            // derives the key at the caller's offset.
            using (PrfGost3411 p = new PrfGost3411(session, label, nonce))
            using (Gost28147 key = p.DeriveKey(offset))
            {
                // The nonce is repeated twice to form the seed. For example, a 16-byte nonce gives
                // a 32-byte seed with the nonce at offsets 0 and 16.
                byte[] seed = new byte[2 * nonce.Length];
                Buffer.BlockCopy(nonce, 0, seed, 0, nonce.Length);
                Buffer.BlockCopy(nonce, 0, seed, nonce.Length, nonce.Length);
                using (PrfGost3411 pp = new PrfGost3411(seed, label, new byte[0]))
                {
                    using (Gost28147 key2 = pp.DeriveKey())
                    {
                        // The offset key is wrapped under the seed-derived key2 using the
                        // CP_PROXY_SIMPLE method. The using blocks dispose key2, pp, key and p
                        // after these bytes are produced.
                        byte[] localKey = key2.Wrap(key, GostKeyWrapMethod.CP_PROXY_SIMPLE);
                        DetourTraceHelper.CallSuccess();
                        return localKey;
                    }
                }
            }
        }

        /// <summary>
        /// Placeholder for the original method. It returns null on a normal old call and throws
        /// OldCalledException otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GenerateDerivedKeyOld(
            string algorithmUri, byte[] label, byte[] nonce, int derivedKeyLength, int offset)
        {
            if (NetDetours.DetourHelper.NormalOldCalled())
            {
                return null;
            }
            var ex = new NetDetours.OldCalledException(
                "SymmetricCryptoSession.GenerateDerivedKey");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        /// <summary>
        /// Falls back to GetKeyedHashOld unless m_alg is a Gost28147. In the GOST case it returns a
        /// hash crypto session built with a GOST 34.11 HMAC.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        public object GetKeyedHash()
        {
            DetourTraceHelper.Call();
            if (!(m_alg is Gost28147))
            {
                DetourTraceHelper.CallIgnore();
                object o = GetKeyedHashOld();
                DetourTraceHelper.CallSuccess();
                return o;
            }
            // Use m_alg as key material for KeyedHashAlgorithm.
            CPCryptoSession cs = new CPCryptoSession(this);
            KeyedHashAlgorithm keyedHash = new Gost3411HMAC((Gost28147)m_alg);
            keyedHash.Initialize();
            // CPCryptoSession supplies the process, expiration and identity of this session, so
            // the new hash session gets the same values. The initialised HMAC is handed over to
            // it.
            var res = CPHashCryptoSession.ctor(cs.ProcessObj, cs.Expiration, cs.Identity, keyedHash);
            DetourTraceHelper.CallSuccess();
            return res;
        }

        /// <summary>
        /// Placeholder for the original method. It returns null on a normal old call and throws
        /// OldCalledException otherwise.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public object GetKeyedHashOld()
        {
            if (NetDetours.DetourHelper.NormalOldCalled())
            {
                return null;
            }
            var ex = new NetDetours.OldCalledException(
                "SymmetricCryptoSession.GetKeyedHash");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
    }
}
///Microsoft.InfoCards.TokenDescriptor
namespace NortaVio.Galnevo.Infocard
{
    /// <summary>
    /// Thin wrapper over an InfoCards TokenDescriptor instance held in _this, giving write access
    /// to its private m_symmetricProof field.
    /// </summary>
    class CPTokenDescriptor
    {
        static object _internalSyncObject;
        static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null) return _internalSyncObject;
                object obj = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        static Type _originalType;
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null) return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly asm = MasterInfocard.DetouredAssembly;
                    _originalType = asm.GetType(
                        "Microsoft.InfoCards.TokenDescriptor", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        /// <summary>
        /// The object is stored as given, with no type check. A wrong type fails only when
        /// SymmetricProof is set and the reflection call rejects it.
        /// </summary>
        public CPTokenDescriptor(object obj)
        {
            _this = obj;
        }

        object _this;

        static FieldInfo _symmetricProofField;

        static FieldInfo SymmetricProofField
        {
            get
            {
                if (_symmetricProofField != null) return _symmetricProofField;
                lock (InternalSyncObject)
                {
                    _symmetricProofField = OriginalType.GetField(
                        "m_symmetricProof", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_symmetricProofField == null)
                        throw new CryptographicException(
                              String.Format(Properties.Resources.Culture,
                                  Properties.Resources.Cryptography_IncompatibleFramework,
                                  "TokenDescriptor", "m_symmetricProof"));
                    Thread.MemoryBarrier();
                }
                return _symmetricProofField;
            }
        }

        /// <summary>
        /// Clear is called on the previous proof, if any, before the new one is stored, so the
        /// replaced key material is released rather than left attached to the token.
        /// </summary>
        public SymmetricAlgorithm SymmetricProof
        {
            set
            {
                SymmetricAlgorithm old = (SymmetricAlgorithm)SymmetricProofField.GetValue(_this);
                if (old != null)
                {
                    old.Clear();
                }
                 SymmetricProofField.SetValue(_this, value);
            }
        }
    }
}
///Microsoft.InfoCards.TrustExchangeException
namespace NortaVio.Galnevo.Infocard
{
    /// <summary>
    /// Builds InfoCards TrustExchangeException instances through reflection.
    /// </summary>
    class CPTrustExchangeException
    {
        static object _internalSyncObject;
        static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null) return _internalSyncObject;
                object obj = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        static Type _originalType;
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null) return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly asm = MasterInfocard.DetouredAssembly;
                    _originalType = asm.GetType(
                        "Microsoft.InfoCards.TrustExchangeException", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        static ConstructorInfo _ctorMethod;

        /// <summary>
        /// The public (string) constructor. If it is absent, the property throws a
        /// CryptographicException naming .ctor(string).
        /// </summary>
        static ConstructorInfo ctorMethod
        {
            get
            {
                if (_ctorMethod != null) return _ctorMethod;
                lock (InternalSyncObject)
                {
                    _ctorMethod = OriginalType.GetConstructor
                        (new Type[] { typeof(string) });
                    if (_ctorMethod == null)
                        throw new CryptographicException(
                              String.Format(Properties.Resources.Culture,
                                  Properties.Resources.Cryptography_IncompatibleFramework,
                                  "TrustExchangeException", ".ctor(string)"));

                    Thread.MemoryBarrier();
                }
                return _ctorMethod;
            }
        }

        /// <summary>
        /// Returns the exception without throwing it, so callers decide where to throw. An
        /// exception inside the constructor arrives wrapped in a TargetInvocationException by
        /// ConstructorInfo.Invoke.
        /// </summary>
        static public Exception ctor(string message)
        {
            return (Exception)ctorMethod.Invoke(new object[] { message });
        }
    }
}
///Microsoft.InfoCards.ProtocolProfile
namespace NortaVio.Galnevo.Infocard
{
    /// <summary>
    /// Only resolves the InfoCards ProtocolProfile type, lazily and under its own lock, in the same
    /// way as the other wrappers.
    /// </summary>
    class CPProtocolProfile
    {
        static object _internalSyncObject;
        static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null) return _internalSyncObject;
                object obj = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        static Type _originalType;
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null) return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly asm = MasterInfocard.DetouredAssembly;
                    _originalType = asm.GetType(
                        "Microsoft.InfoCards.ProtocolProfile", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }
    }
}
