/*
 * Redirects the framework's internal SecurityContextTokenCache methods GetContext and
 * TryAddContext to the same-named methods below, so that context tokens of the CP-derived type are
 * stored and returned through this code. The entries are still keyed by the framework's own
 * private GetHashKey, which is reached by reflection. OriginalType resolves the framework type
 * once from the detoured assembly, and InitDetours builds the redirections from it. Inside a
 * redirected method the code treats `this` as the framework cache instance: it passes `this` to
 * the reflected GetHashKey and wraps it in CPTimeBoundedCache. TryAddContext hands any token that
 * is not CP-derived to the original implementation through TryAddContextOld.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Diagnostics;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Threading;
using System.Xml;
using NortaVio.Galnevo.NetDetours;


namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPSecurityContextTokenCache
    {
        /// <summary>
        /// Lock object shared by the lazy getters of OriginalType and GetHashKeyMethod; it is
        /// created on first use rather than in a static initializer.
        /// </summary>
        private static object _internalSyncObject;
        private static Type _originalType;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                {
                    return _internalSyncObject;
                }
                var obj = new object();
                // CompareExchange installs obj only while the field is still null, so racing
                // threads all return the one winning object and the losing objects are dropped.
                Interlocked.CompareExchange(
                    ref _internalSyncObject,
                    obj,
                    null);
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get
            {
                // After the first successful lookup the lock is skipped entirely.
                if (_originalType != null)
                {
                    return _originalType;
                }
                bool taken = false;
                Assembly asm;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref taken);
                    asm = MasterServiceModel.DetouredAssembly;
                    // The lookup passes true for throwOnError, so a missing type raises an
                    // exception instead of caching null.
                    _originalType = asm.GetType(
                        "System.ServiceModel.Security.SecurityContextTokenCache", true);
                    // Full fence so the stored reference is visible to threads that read the field
                    // on the lock-free path above.
                    Thread.MemoryBarrier();
                }
                finally
                {
                    // taken is true only if Enter actually acquired the lock, so a failure inside
                    // Enter never leads to exiting a lock that is not held.
                    if (taken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _originalType;
            }
        }

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // Only GetContext and TryAddContext are redirected; GetHashKey is invoked, not
            // replaced.
            var helper = new DetourHelper(OriginalType, typeof(CPSecurityContextTokenCache));
            helper.MakeOneDetourMethod("GetContext");
            helper.MakeOneDetourMethod("TryAddContext");     
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // Only the GetContext address is reported here.
            var helper = new DetourHelper(OriginalType, typeof(CPSecurityContextTokenCache));
            var detouredProc = helper.GetProcAddress("GetContext");
            return detouredProc;
        }

        private static MethodInfo _getHashKeyMethod;

        private static MethodInfo GetHashKeyMethod
        {
            get
            {
                if (_getHashKeyMethod != null)
                {
                    return _getHashKeyMethod;
                }
                bool taken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref taken);
                    // The search is by name among non-public instance members of the framework
                    // type. A missing method fails at first use with the framework-incompatibility
                    // message, not when the detours are installed.
                    _getHashKeyMethod = OriginalType
                        .GetMethod("GetHashKey", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (_getHashKeyMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(
                                Properties.Resources.Culture, Properties.Resources.Cryptography_IncompatibleFramework,
                                "SecurityContextTokenCache", "GetHashKey(UniqueId, UniqueId)"));
                    }
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (taken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _getHashKeyMethod;
            }
        }


        private object GetHashKey(UniqueId contextId, UniqueId generation)
        {
            // GetContext and TryAddContext both derive keys here, so a token added under
            // (contextId, generation) is found again by a lookup with the same pair.
            return GetHashKeyMethod.Invoke(this, new object[] {contextId, generation});
        }

        [SecuritySafeCritical]
        public SecurityContextSecurityToken GetContext(UniqueId contextId, UniqueId generation)
        {
            DetourTraceHelper.Call();

            // Only contextId is checked; a null generation is passed on to GetHashKey as is.
            if (contextId == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("contextId");
            }

            var key = GetHashKey(contextId, generation);
            // The wrapper is built per call around this cache instance rather than kept in a
            // field.
            var cache = new CPTimeBoundedCache(this);
            var item = (SecurityContextSecurityToken) cache.GetItem(key);
            // A miss, or an item that casts to null, yields null instead of an exception.
            if (item == null)
            {
                DetourTraceHelper.CallSuccess();
                return null;
            }
            DetourTraceHelper.CallSuccess();
            // The caller receives a clone made by CPSecurityContextSecurityToken.Clone, never the
            // object held in the cache.
            return CPSecurityContextSecurityToken.Clone(item);
        }

        /// <summary>
        /// GetContext так, как она реализована в .net, метод для вызова через указатель на метод
        /// Для внутреннегикского вызова использовать GetContext
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        public SecurityContextSecurityToken GetContextOld(UniqueId contextId, UniqueId generation)
        {
            // Returns null only when the helper reports a normal call of the original; any other
            // path traces and throws OldCalledException.
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }
            var ex = new OldCalledException("SecurityContextTokenCache.GetContext");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        

        [SecuritySafeCritical]
        private bool TryAddContext(SecurityContextSecurityToken token, bool throwOnFailure)
        {
            DetourTraceHelper.Call();
            // Tokens that are not CP-derived, null included, go to the original implementation and
            // are traced as ignored.
            if (!(token is CPSecurityContextSecurityToken))
            {
                DetourTraceHelper.CallIgnore();
                var rstr = TryAddContextOld(token, throwOnFailure);
                DetourTraceHelper.CallSuccess();
                return rstr;
            }
           
            if (token == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");
            }

            // The time is read once, so both window checks below use the same instant.
            var utcNow = DateTime.UtcNow;
            // Bounds are inclusive. With ValidFrom 10:00 and ValidTo 11:00, a time of 11:00
            // passes, while 11:05 throws an ArgumentException.
            if (utcNow < token.ValidFrom || utcNow > token.ValidTo)
            {
                // The message variant depends on whether a key generation exists, because the
                // other message also formats KeyGeneration.
                if (token.KeyGeneration == null)
                {
                    throw CPDiagnosticUtility.ExceptionUtility
                        .ThrowHelperArgument(CPSR.GetString("SecurityContextExpiredNoKeyGeneration", token.ContextId));
                }
                throw CPDiagnosticUtility.ExceptionUtility.
                    ThrowHelperArgument(CPSR.GetString("SecurityContextExpired",
                    token.ContextId, token.KeyGeneration.ToString() ));
            }

            // The key lifetime is checked only after the token lifetime, so a token outside both
            // windows reports token expiry.
            if (utcNow < token.KeyEffectiveTime || utcNow > token.KeyExpirationTime)
            {
                if (token.KeyGeneration == null)
                {
                    throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgument(CPSR.GetString(
                        "SecurityContextKeyExpiredNoKeyGeneration", token.ContextId));
                }
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgument(CPSR.GetString(
                    "SecurityContextKeyExpired", token.ContextId, token.KeyGeneration.ToString()));
            }

            // Uses the same key derivation as GetContext, so the stored entry can be looked up
            // later.
            object key = GetHashKey(token.ContextId, token.KeyGeneration);

            var cache = new CPTimeBoundedCache(this);
            
            // A clone is stored, not the caller's token.
            var result = cache.TryAddItem(key, CPSecurityContextSecurityToken.Clone(token), false);
            // An exception is thrown only when the add failed and throwOnFailure is true. For
            // example, a duplicate key with throwOnFailure false simply returns false.
            if (result || !throwOnFailure)
            {
                DetourTraceHelper.CallSuccess();
                return result;
            }

            // Duplicate registration raises InvalidOperationException, while the expiry cases
            // above raise ArgumentException.
            if (token.KeyGeneration == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(
                    new InvalidOperationException(CPSR.GetString("ContextAlreadyRegisteredNoKeyGeneration",
                    token.ContextId)));
            }
            throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(new InvalidOperationException(
                CPSR.GetString("ContextAlreadyRegistered", token.ContextId, token.KeyGeneration.ToString())));
        }


        /// <summary>
        /// TryAddContext так, как она реализована в .net, метод для вызова через указатель на метод
        /// Для внутреннегикского вызова использовать TryAddContext
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        private bool TryAddContextOld(SecurityContextSecurityToken token, bool throwOnFailure)
        {
            // Returns false only when the helper reports a normal call; otherwise it traces and
            // throws OldCalledException.
            if (DetourHelper.NormalOldCalled())
            {
                return false;
            }
            var ex = new OldCalledException("SecurityContextTokenCache.TryAddContext");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
        
    }
}
