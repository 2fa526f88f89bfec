/*
 * Represents a secure conversation token whose key is a Gost28147 wrapped in
 * CPInMemorySymmetricSecurityKey. It derives from SecurityContextSecurityToken and overrides
 * SecurityKeys to return its own one-key collection. InitDetours asks DetourHelper to detour the
 * base type's Clone method to the Clone defined here. That Clone rebuilds a token of this class
 * from the same context data and a new key object built from the stored key's Gost28147, and sends
 * tokens of any other class to CloneOld. The base type's non-public ThrowIfDisposed and Clone are
 * reached through cached MethodInfo lookups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Xml;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.IdentityModel;

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// Детурченый класс <see cref="System.ServiceModel.Security.Tokens.SecurityContextSecurityToken"/>.
    /// </summary>
    internal class CPSecurityContextSecurityToken : SecurityContextSecurityToken
    {
        private static object _internalSyncObject;

        /// <summary>
        /// Every constructor sets this to a read-only list holding exactly one key, and Clone reads
        /// that key at index 0.
        /// </summary>
        private ReadOnlyCollection<SecurityKey> _securityKey;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    object obj = new object();
                    System.Threading.Interlocked.CompareExchange(
                        ref _internalSyncObject, obj, null);
                }
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Оригинальный тип.
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                // Unlike CPSecurityAlgorithmSuiteConverter, the original type is referenced
                // directly rather than loaded from MasterServiceModel.DetouredAssembly.
                return typeof (SecurityContextSecurityToken);
            }
        }

        /// <summary>
        /// Callers asking this token for keys get the key stored in _securityKey, not the key the
        /// base constructor received.
        /// </summary>
        public override ReadOnlyCollection<SecurityKey> SecurityKeys
        {
            get
            {
                return _securityKey;
            }
        }

        /// <summary>
        /// Инициализация детуров в классе.
        /// </summary>
        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();

            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(CPSecurityContextSecurityToken));

            detourHelper.MakeOneDetourMethod("Clone");

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        private static MethodInfo _throwIfDisposedMethod;
        private static MethodInfo ThrowIfDisposedMethod
        {
            get
            {
                if (_throwIfDisposedMethod != null)
                    return _throwIfDisposedMethod; 
                lock (InternalSyncObject)
                {
                    // ThrowIfDisposed is non-public on the base type, hence NonPublic | Instance;
                    // if it is missing, the CryptographicException leaves the cache null, so the
                    // next access retries.
                    _throwIfDisposedMethod = OriginalType.GetMethod("ThrowIfDisposed", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_throwIfDisposedMethod == null)
                        throw new CryptographicException(
                                   string.Format(Properties.Resources.Culture,
                                                 Properties.Resources.Cryptography_IncompatibleFramework,
                                                 "SecurityContextSecurityToken", "ThrowIfDisposed()"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _throwIfDisposedMethod;
            }
        }

        private void ThrowIfDisposed()
        {
            // An exception thrown inside the invoked method arrives wrapped in a
            // TargetInvocationException, so the inner exception is rethrown to the caller.
            try
            {
                ThrowIfDisposedMethod.Invoke(this, new object[] { });
            }
            catch (TargetInvocationException e)
            {
                if (e.InnerException != null)
                    throw e.InnerException;
                throw;
            }
        }

        /// <summary>
        /// Получить адрес функции в оригинальном классе.
        /// </summary>
        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(CPSecurityContextSecurityToken));
            // Returns the address GetProcAddress reports for Clone, for the same pair of types
            // that InitDetours uses.
            return detourHelper.GetProcAddress("Clone");
        }

        private static MethodInfo _cloneMethod;
        private static MethodInfo CloneMethod
        {
            get
            {
                if (_cloneMethod != null)
                    return _cloneMethod; 
                lock (InternalSyncObject)
                {
                    _cloneMethod = OriginalType.GetMethod("Clone", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_cloneMethod == null)
                        throw new CryptographicException(
                                   string.Format(Properties.Resources.Culture,
                                                 Properties.Resources.Cryptography_IncompatibleFramework,
                                                 "SecurityContextSecurityToken", "Clone()"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _cloneMethod;
            }
        }

        /// <summary>
        /// Invokes the base type's non-public Clone on the given token by reflection; an exception
        /// from that Clone arrives wrapped in TargetInvocationException, since nothing here unwraps
        /// it.
        /// </summary>
        internal static SecurityContextSecurityToken Clone(SecurityContextSecurityToken _this)
        {
            return (SecurityContextSecurityToken) CloneMethod.Invoke(_this, new object[] { });
        }
        /// <summary>
        /// Копирует токен.
        /// </summary>
        [System.Security.SecuritySafeCritical]
        internal SecurityContextSecurityToken Clone()
        {
            DetourTraceHelper.Call();
            // The type test on this decides the path: an instance of this class is rebuilt here,
            // and any other token goes to CloneOld.
            if (this is CPSecurityContextSecurityToken)
            {
                // The disposal check comes first, so a disposed token throws before any key or
                // policy is read.
                ThrowIfDisposed();
                // The copy receives the collection that CloneAuthorizationPoliciesIfNecessary
                // returns for the current AuthorizationPolicies.
                ReadOnlyCollection<IAuthorizationPolicy> collection = NortaVio.Galnevo.IdentityModel.CPSecurityUtils.CloneAuthorizationPoliciesIfNecessary(AuthorizationPolicies);
                CPInMemorySymmetricSecurityKey ckey = (CPInMemorySymmetricSecurityKey)_securityKey[0];
                // The first key must be a CPInMemorySymmetricSecurityKey, and a non-null algorithm
                // returned for this identifier must be a Gost28147; otherwise a cast throws
                // InvalidCastException.
                Gost28147 gkey = (Gost28147)ckey.GetSymmetricAlgorithm("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147");
                CPInMemorySymmetricSecurityKey mkey = _securityKey[0] as CPInMemorySymmetricSecurityKey;
                CPSecurityContextSecurityToken ret;
                // The copy keeps the same ContextId, Id, validity times, key generation and key
                // times, and gets a new key wrapper that carries the stored key's HashAlgorithm.
                if (mkey != null)
                    ret = new CPSecurityContextSecurityToken(
                    new CPInMemorySymmetricSecurityKey(gkey, mkey.HashAlgorithm), ContextId, Id,
                    ValidFrom, ValidTo, KeyGeneration, KeyEffectiveTime, KeyExpirationTime, collection);
                else
                    ret = new CPSecurityContextSecurityToken(
                        new CPInMemorySymmetricSecurityKey(gkey), ContextId, Id,
                        ValidFrom, ValidTo, KeyGeneration, KeyEffectiveTime, KeyExpirationTime, collection);
                DetourTraceHelper.CallSuccess();
                return ret;
            }
            else
            {
                // CallIgnore records that the replacement did not handle this token.
                DetourTraceHelper.CallIgnore();
                SecurityContextSecurityToken ret = CloneOld();
                DetourTraceHelper.CallSuccess();
                return ret;
            }
        }

        /// <summary>
        /// Вызов оригинального метода.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        internal SecurityContextSecurityToken CloneOld()
        {
            // When DetourHelper.NormalOldCalled() is true this returns null; otherwise the call is
            // traced as critical and ends in OldCalledException.
            if (DetourHelper.NormalOldCalled())
                return null;

            OldCalledException e = new OldCalledException("SecurityContextSecurityToken.Clone");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }

        /// <summary>
        /// All three constructors pass the context data unchanged to the base and then store
        /// exactly one key; this one wraps the Gost28147 in a new CPInMemorySymmetricSecurityKey.
        /// </summary>
        public CPSecurityContextSecurityToken(Gost28147 key, UniqueId contextId, string id,
            DateTime validFrom, DateTime validTo, UniqueId keyGeneration, DateTime keyEffectiveTime,
            DateTime keyExpirationTime, ReadOnlyCollection<IAuthorizationPolicy> authorizationPolicies)
            : base(contextId, id, new byte[1],
            validFrom, validTo, keyGeneration, keyEffectiveTime, keyExpirationTime, authorizationPolicies)
        {
            List<SecurityKey> securityKey = new List<SecurityKey>(1);
            securityKey.Add(new CPInMemorySymmetricSecurityKey(key));
            _securityKey = securityKey.AsReadOnly();
        }

        /// <summary>
        /// Same as above, but the new key wrapper also receives gostHashAlgorithm.
        /// </summary>
        public CPSecurityContextSecurityToken(Gost28147 key, UniqueId contextId, string id,
            DateTime validFrom, DateTime validTo, UniqueId keyGeneration, DateTime keyEffectiveTime,
            DateTime keyExpirationTime, ReadOnlyCollection<IAuthorizationPolicy> authorizationPolicies, string gostHashAlgorithm)
            : base(contextId, id, new byte[1],
            validFrom, validTo, keyGeneration, keyEffectiveTime, keyExpirationTime, authorizationPolicies)
        {
            List<SecurityKey> securityKey = new List<SecurityKey>(1);
            securityKey.Add(new CPInMemorySymmetricSecurityKey(key, gostHashAlgorithm));
            _securityKey = securityKey.AsReadOnly();
        }

        /// <summary>
        /// Stores the given wrapper object itself without wrapping it again; Clone builds its
        /// copies through this overload.
        /// </summary>
        public CPSecurityContextSecurityToken(CPInMemorySymmetricSecurityKey key, UniqueId contextId, string id,
            DateTime validFrom, DateTime validTo, UniqueId keyGeneration, DateTime keyEffectiveTime,
            DateTime keyExpirationTime, ReadOnlyCollection<IAuthorizationPolicy> authorizationPolicies)
            : base(contextId, id, new byte[1],
            validFrom, validTo, keyGeneration, keyEffectiveTime, keyExpirationTime, authorizationPolicies)
        {
            List<SecurityKey> securityKey = new List<SecurityKey>(1);
            securityKey.Add(key);
            _securityKey = securityKey.AsReadOnly();
        }

        /// <summary>
        /// A clause matches when the base type accepts it. Failing that, only a
        /// LocalIdKeyIdentifierClause whose Matches accepts this token's Id with owner type
        /// SecurityContextSecurityToken gives true.
        /// </summary>
        public override bool MatchesKeyIdentifierClause(SecurityKeyIdentifierClause keyIdentifierClause)
        {
            if (base.MatchesKeyIdentifierClause(keyIdentifierClause))
                return true;

            LocalIdKeyIdentifierClause tokenKeyIdentifierClause = keyIdentifierClause as LocalIdKeyIdentifierClause;

            return tokenKeyIdentifierClause != null && tokenKeyIdentifierClause.Matches(Id, typeof (SecurityContextSecurityToken));
        }
    }
}
