/*
 * Replaces the AddContext, GetContext and UpdateContextCachingTime methods of the runtime's
 * WrappedTokenCache with the methods of this class, through DetourHelper. A security context token
 * is handled here only when one of its symmetric keys supports one of three listed derived-key
 * algorithm URIs. Such a token is wrapped in a CPSessionSecurityToken and stored in _tokenCache,
 * keyed by endpoint id, context id and key generation, to expire at its ValidTo plus the
 * configured clock skew. Lookups return the wrapped token. Any other token goes to the matching
 * *Old method. Members of the claims handler are found by reflection, cached lazily under one
 * lock, and throw SourceFunctionNotFoundException when missing.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Claims;
using System.Security.Cryptography;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Threading;
using System.Xml;
using NortaVio.Galnevo.IdentityModel;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.ServiceModel
{
    // Свой WrappedTokenCache.
    internal class CPWrappedTokenCache
    {
        /// <summary>
        /// Session token cache that holds the wrapped tokens; AddContext and
        /// UpdateContextCachingTime write to it and GetContext reads from it.
        /// </summary>
        private SessionSecurityTokenCache _tokenCache;
        /// <summary>
        /// Claims handler object whose EndpointId, SecurityTokenHandlerCollection and
        /// SetPrincipalBootstrapTokensAndBindIdfxAuthPolicy are reached through the reflected
        /// members below.
        /// </summary>
        private object _claimsHandler;
        private static object _internalSyncObject;
        private static Type _originalType;
        private static Type _claimsHandlerType;
        private static PropertyInfo _securityTokenHandlerCollectionInfo;
        private static PropertyInfo _endpointIdInfo;
        private static MethodInfo _setPrincipalBootstrapTokensAndBindIdfxAuthPolicyInfo;

        private static object InternalSyncObject
        {
            get
            {
                // CompareExchange keeps a single lock object even when threads race to create it.
                if (_internalSyncObject != null) return _internalSyncObject;
                Object o = new Object();
                Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        // Оригинальный класс.
        internal static Type OriginalType
        {
            [SecurityCritical]
            get
            {
                if (_originalType != null) return _originalType;
                lock (InternalSyncObject)
                {
                    Assembly assembly = MasterServiceModel.DetouredAssembly;
                    // throwOnError is true, so a missing type throws instead of caching null.
                    _originalType = assembly.GetType("System.ServiceModel.Security.WrappedTokenCache", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        /// <summary>
        /// Функция, инициализирующая детуры.
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours()
        {
            // Detours the three cache methods in one pass, with trace calls before and after; a
            // failure inside DetourHelper skips the success trace.
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper helper = new DetourHelper(
                OriginalType, typeof(CPWrappedTokenCache));
            helper.MakeOneDetourMethod("AddContext");
            helper.MakeOneDetourMethod("GetContext");
            helper.MakeOneDetourMethod("UpdateContextCachingTime");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            DetourHelper helper = new DetourHelper(
                OriginalType, typeof(CPWrappedTokenCache));
            // Only the address for AddContext is returned.
            return helper.GetProcAddress("AddContext");
        }

        private static Type ClaimsHandlerType
        {
            [SecurityCritical]
            get
            {
                if (_claimsHandlerType != null) return _claimsHandlerType;
                lock (InternalSyncObject)
                {
                    // The claims handler's type is taken from the declared type of the original
                    // class's private instance field _claimsHandler, so the members reflected
                    // below belong to that declared type.
                    FieldInfo fieldInfo = OriginalType.GetField(
                        "_claimsHandler", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (fieldInfo == null)
                    {
                        SourceFunctionNotFoundException source = new SourceFunctionNotFoundException(
                            "System.ServiceModel.Security.WrappedTokenCache._claimsHandlerFiled",
                            NotFoundSource.Field);
                        // The failure is traced before it is thrown, and the cache stays null, so
                        // the next access retries the lookup.
                        DetourTraceHelper.ErrorSourceNotFound(source);
                        throw source;
                    }
                    _claimsHandlerType = fieldInfo.FieldType;
                    if (_claimsHandlerType == null)
                    {
                        SourceFunctionNotFoundException source = new SourceFunctionNotFoundException(
                            "System.ServiceModel.Security.Tokens.DerivedKeySecurityToken",
                            NotFoundSource.Type);
                        DetourTraceHelper.ErrorSourceNotFound(source);
                        throw source;
                    }
                    Thread.MemoryBarrier();
                }
                return _claimsHandlerType;
            }
        }

        private static PropertyInfo SecurityTokenHandlerCollectionInfo
        {
            [SecurityCritical]
            get
            {
                if (_securityTokenHandlerCollectionInfo != null) return _securityTokenHandlerCollectionInfo;
                lock (InternalSyncObject)
                {
                    // Default binding flags, so only a public property matches; the same holds for
                    // EndpointId below.
                    _securityTokenHandlerCollectionInfo = ClaimsHandlerType.GetProperty(
                        "SecurityTokenHandlerCollection");
                    if (_securityTokenHandlerCollectionInfo == null)
                    {
                        SourceFunctionNotFoundException source = new SourceFunctionNotFoundException(
                            "System.ServiceModel.Security.Tokens.DerivedKeySecurityToken.get_SecurityTokenHandlerCollection",
                            NotFoundSource.Property);
                        DetourTraceHelper.ErrorSourceNotFound(source);
                        throw source;
                    }
                    Thread.MemoryBarrier();
                }
                return _securityTokenHandlerCollectionInfo;
            }
        }

        private static PropertyInfo EndpointIdInfo
        {
            [SecurityCritical]
            get
            {
                if (_endpointIdInfo != null) return _endpointIdInfo;
                lock (InternalSyncObject)
                {
                    _endpointIdInfo = ClaimsHandlerType.GetProperty("EndpointId");
                    if (_endpointIdInfo == null)
                    {
                        SourceFunctionNotFoundException source = new SourceFunctionNotFoundException(
                            "System.ServiceModel.Security.Tokens.get_EndpointId",
                            NotFoundSource.Property);
                        DetourTraceHelper.ErrorSourceNotFound(source);
                        throw source;
                    }
                    Thread.MemoryBarrier();
                }
                return _endpointIdInfo;
            }
        }

        private static MethodInfo SetPrincipalBootstrapTokensAndBindIdfxAuthPolicyInfo
        {
            [SecurityCritical]
            get
            {
                if (_setPrincipalBootstrapTokensAndBindIdfxAuthPolicyInfo != null) return _setPrincipalBootstrapTokensAndBindIdfxAuthPolicyInfo;
                lock (InternalSyncObject)
                {
                    // Looked up as a non-public instance method, unlike the two public properties.
                    _setPrincipalBootstrapTokensAndBindIdfxAuthPolicyInfo = ClaimsHandlerType.GetMethod(
                        "SetPrincipalBootstrapTokensAndBindIdfxAuthPolicy", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (_setPrincipalBootstrapTokensAndBindIdfxAuthPolicyInfo == null)
                    {
                        SourceFunctionNotFoundException source = new SourceFunctionNotFoundException(
                            "System.ServiceModel.Security.Tokens.DerivedKeySecurityToken.SetPrincipalBootstrapTokensAndBindIdfxAuthPolicyInfo",
                            NotFoundSource.Property);
                        DetourTraceHelper.ErrorSourceNotFound(source);
                        throw source;
                    }
                    Thread.MemoryBarrier();
                }
                return _setPrincipalBootstrapTokensAndBindIdfxAuthPolicyInfo;
            }
        }

        [SecuritySafeCritical]
        public void AddContext(SecurityContextSecurityToken token)
        {
            DetourTraceHelper.Call();
            // Only the first matching key counts: the method returns after storing the token once.
            foreach (SecurityKey key in token.SecurityKeys)
            {
                SymmetricSecurityKey skey = key as SymmetricSecurityKey;
                if (skey != null)
                {
                    if ((skey.IsSupportedAlgorithm("urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411")) ||
                        (skey.IsSupportedAlgorithm("urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256")) ||
                        (skey.IsSupportedAlgorithm("urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512")))
                    {
                        // Runs the claims handler's principal and policy binding on the token
                        // before it is cached, as it would run for any other token.
                        SetPrincipalBootstrapTokensAndBindIdfxAuthPolicyInfo.Invoke(
                            _claimsHandler, new object[] { token });
                        string endpointId = (string)EndpointIdInfo.GetValue(_claimsHandler, null);
                        SessionSecurityTokenCacheKey cacheKey = new SessionSecurityTokenCacheKey(
                            endpointId, token.ContextId, token.KeyGeneration);
                        SecurityTokenHandlerCollection securityTokenHandlerCollection =
                            (SecurityTokenHandlerCollection)SecurityTokenHandlerCollectionInfo.GetValue(
                            _claimsHandler, null);
                        // MaxClockSkew lengthens the cache lifetime so a token near its ValidTo is
                        // still found on a peer whose clock runs ahead.
                        TimeSpan tolerance = securityTokenHandlerCollection.Configuration.MaxClockSkew;
                        NortaVio.Galnevo.IdentityModel.CPSessionSecurityToken cal =
                        new NortaVio.Galnevo.IdentityModel.CPSessionSecurityToken(
                        new ClaimsPrincipal());
                        // The token must be a CPSecurityContextSecurityToken; any other type makes
                        // this cast throw InvalidCastException.
                        cal.StoreToken((CPSecurityContextSecurityToken)token);
                        // Saturating add: if ValidTo is within the skew of DateTime.MaxValue, the
                        // expiry is clamped to MaxValue instead of overflowing.
                        DateTime expirationTime = cpDateTimeUtil.Add(cal.ValidTo, tolerance);
                        // AddOrUpdate replaces any entry already stored under the same key.
                        _tokenCache.AddOrUpdate(cacheKey, cal, expirationTime);
                        DetourTraceHelper.CallSuccess();
                        return;
                    }
                }
            }
            // Reached when the token has no symmetric key with a listed algorithm, including a
            // token with no keys at all.
            DetourTraceHelper.CallIgnore();
            DetourTraceHelper.CallSuccess();
            AddContextOld(token);
        }

        /// <summary>
        /// NoInlining keeps each call going through this method itself; each *Old method has this
        /// same shape.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        public void AddContextOld(SecurityContextSecurityToken token)
        {
            // When NormalOldCalled returns true the stub returns quietly; otherwise it traces a
            // critical error and throws OldCalledException.
            if (DetourHelper.NormalOldCalled())
                return;
            OldCalledException exc = new OldCalledException(
                "CPWrapedTokenCache.AddContext");
            DetourTraceHelper.CriticalOldCalled(exc);
            throw exc;
        }

        [SecuritySafeCritical]
        public SecurityContextSecurityToken GetContext(UniqueId contextId, UniqueId generation)
        {
            DetourTraceHelper.Call();
            SessionSecurityToken cacheValue = null;
            string endpointId = (string)EndpointIdInfo.GetValue(_claimsHandler, null);
            SessionSecurityTokenCacheKey cacheKey = new SessionSecurityTokenCacheKey(
                endpointId, contextId, generation);
            // A miss returns null, which fails the type test below, so misses and entries of other
            // token types both go to GetContextOld.
            cacheValue = _tokenCache.Get(cacheKey);
            if (cacheValue is NortaVio.Galnevo.IdentityModel.CPSessionSecurityToken)
            {
                DetourTraceHelper.CallSuccess();
                // Returns the token that AddContext or UpdateContextCachingTime stored inside the
                // wrapper.
                return ((NortaVio.Galnevo.IdentityModel.CPSessionSecurityToken)cacheValue).GetStoredToken();
            }
            DetourTraceHelper.CallIgnore();
            DetourTraceHelper.CallSuccess();
            return GetContextOld(contextId, generation);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        public SecurityContextSecurityToken GetContextOld(UniqueId contextId, UniqueId generation)
        {
            // Returns null when NormalOldCalled returns true; otherwise the call ends in
            // OldCalledException.
            if (DetourHelper.NormalOldCalled())
                return null;
            OldCalledException exc = new OldCalledException(
                "CPWrapedTokenCache.GetContext");
            DetourTraceHelper.CriticalOldCalled(exc);
            throw exc;
        }

        [SecuritySafeCritical]
        public void UpdateContextCachingTime(SecurityContextSecurityToken token, DateTime expirationTime)
        {
            DetourTraceHelper.Call();
            foreach (SecurityKey key in token.SecurityKeys)
            {
                SymmetricSecurityKey skey = key as SymmetricSecurityKey;
                if (skey != null)
                {
                    if ((skey.IsSupportedAlgorithm("urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411")) ||
                        (skey.IsSupportedAlgorithm("urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-256")) ||
                        (skey.IsSupportedAlgorithm("urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512")))
                    {
                        // Compares against the requested time in UTC. A token whose ValidTo is at
                        // or before that time is left as it is, and the original method is not
                        // called. Example: ValidTo at T and a request of T plus 30 minutes returns
                        // here.
                        if (token.ValidTo <= expirationTime.ToUniversalTime())
                        {
                            return;
                        }
                        // From here the steps repeat AddContext: the entry is rewritten under the
                        // same key.
                        string endpointId = (string)EndpointIdInfo.GetValue(_claimsHandler, null);
                        SessionSecurityTokenCacheKey cacheKey = new SessionSecurityTokenCacheKey(
                            endpointId, token.ContextId, token.KeyGeneration);
                        SecurityTokenHandlerCollection securityTokenHandlerCollection =
                            (SecurityTokenHandlerCollection)SecurityTokenHandlerCollectionInfo.GetValue(
                            _claimsHandler, null);
                        TimeSpan tolerance = securityTokenHandlerCollection.Configuration.MaxClockSkew;
                        NortaVio.Galnevo.IdentityModel.CPSessionSecurityToken cal =
                        new NortaVio.Galnevo.IdentityModel.CPSessionSecurityToken(
                        new ClaimsPrincipal());
                        cal.StoreToken((CPSecurityContextSecurityToken)token);
                        // The stored expiry comes from the token's own ValidTo plus the clock
                        // skew, not from expirationTime, which only decides whether the update
                        // runs.
                        DateTime tim = cpDateTimeUtil.Add(cal.ValidTo, tolerance);
                        _tokenCache.AddOrUpdate(cacheKey, cal, tim);
                        DetourTraceHelper.CallSuccess();
                        return;
                    }
                }
            }
            DetourTraceHelper.CallIgnore();
            DetourTraceHelper.CallSuccess();
            // The original method receives the caller's expirationTime unchanged.
            UpdateContextCachingTimeOld(token, expirationTime);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        public void UpdateContextCachingTimeOld(SecurityContextSecurityToken token, DateTime expirationTime)
        {
            if (DetourHelper.NormalOldCalled())
                return;
            OldCalledException exc = new OldCalledException(
                "CPWrapedTokenCache.UpdateContextCachingTime");
            DetourTraceHelper.CriticalOldCalled(exc);
            throw exc;
        }
    }
}
