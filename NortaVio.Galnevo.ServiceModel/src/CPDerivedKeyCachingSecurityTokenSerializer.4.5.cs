/*
 * Swaps the framework's internal DerivedKeyCachingSecurityTokenSerializer.GetCachedToken for this
 * class's GetCachedToken at runtime through DetourHelper. The framework type, its private
 * cachedTokens field and its IsMatch method are found lazily by reflection against
 * MasterServiceModel.DetouredAssembly, all under one shared lock. The replacement walks the
 * serializer's cachedTokens array, tests each non-null entry with its own IsMatch, and on the
 * first match builds a new derived-key token seeded with that entry's keys; with no match it
 * returns null. InitDetours installs the swap, and GetDetouredProcAddress asks a DetourHelper for
 * the address of the same method.
 */
using System;
using System.Collections.ObjectModel;
using System.IdentityModel;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Threading;
using NortaVio.Galnevo.Xml;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPDerivedKeyCachingSecurityTokenSerializer
    {
        /// <summary>
        /// Resolved framework type used by the reflection lookups below; null until MSType is first
        /// read.
        /// </summary>
        private static Type msType_ = null;
        private const string FullClassName =
            "System.ServiceModel.Security.DerivedKeyCachingSecurityTokenSerializer";

        /// <summary>
        /// Lock object shared by every lazy lookup in this class, created on first use by
        /// InternalSyncObject.
        /// </summary>
        private static object internalSyncObject_;
        /// <summary>
        /// Cache for OriginalType, kept apart from msType_ though both come from the same name and
        /// assembly.
        /// </summary>
        private static Type _originalType;

        private static Type MSType
        {
            get
            {
                // The check runs outside the lock, so threads that see a set value skip locking
                // entirely.
                if (msType_ == null)
                {
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(InternalSyncObject, ref lockTaken);
                        // Passing true makes GetType throw if the type cannot be loaded from the
                        // detoured assembly.
                        msType_ = MasterServiceModel.DetouredAssembly.GetType(
                            FullClassName, true);
                        if (msType_ == null)
                        {
                            SourceFunctionNotFoundException ex =
                                new SourceFunctionNotFoundException(FullClassName,
                                    NotFoundSource.Type);
                            DetourTraceHelper.ErrorSourceNotFound(ex);
                            throw ex;
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(InternalSyncObject);
                        }
                    }
                }
                return msType_;
            }
        }

        /// <summary>
        /// Type handed to DetourHelper as the method source; after the first read it returns the
        /// cached value without locking.
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    Assembly mcs = MasterServiceModel.DetouredAssembly;
                    _originalType = mcs.GetType(FullClassName, true);
                    // The barrier makes the stored type visible to other threads before they can
                    // read it through the unlocked fast path.
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _originalType;
            }
        }

        private static object InternalSyncObject
        {
            get
            {
                if (internalSyncObject_ == null)
                {
                    object o = new object();
                    // Only the first thread's object is stored; a thread that loses the race drops
                    // its own object and returns the stored one, so every caller locks on the same
                    // instance.
                    Interlocked.CompareExchange(ref internalSyncObject_, o, null);
                }
                return internalSyncObject_;
            }
        }

        private static FieldInfo cachedTokensFieldInfo_ = null;
        /// <summary>
        /// Private instance field cachedTokens of the framework serializer, looked up once with
        /// double-checked locking.
        /// </summary>
        private static FieldInfo CachedTokensFieldInfo
        {
            get
            {
                if (cachedTokensFieldInfo_ == null)
                {
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(InternalSyncObject, ref lockTaken);
                        if (cachedTokensFieldInfo_ == null)
                        {
                            cachedTokensFieldInfo_ = MSType.GetField(
                                "cachedTokens",
                                BindingFlags.Instance | BindingFlags.NonPublic);
                            Thread.MemoryBarrier();
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(InternalSyncObject);
                        }
                    }
                    // Checked after the lock is released, so a missing field is traced and thrown
                    // on every read while the cache stays null.
                    if (cachedTokensFieldInfo_ == null)
                    {
                        SourceFunctionNotFoundException ex =
                            new SourceFunctionNotFoundException(
                                "System.ServiceModel.Security." + 
                                "DerivedKeyCachingSecurityTokenSerializer.cachedTokens",
                                NotFoundSource.FieldInfo);
                        DetourTraceHelper.ErrorSourceNotFound(ex);
                        throw ex;
                    }
                }
                return cachedTokensFieldInfo_;
            }
        }

        /// <summary>
        /// When this class's GetCachedToken runs as the detoured body, this is the framework
        /// serializer, so the field is read from it by reflection.
        /// </summary>
        private object[] cachedTokens
        {
            get
            {
                return (object[])CachedTokensFieldInfo.GetValue(this);
            }
        }

        private static MethodInfo isMatchMethodInfo_ = null;
        /// <summary>
        /// Framework IsMatch method found the same way as the field; this class uses its own
        /// IsMatch instead.
        /// </summary>
        private static MethodInfo IsMatchMethodInfo
        {
            get
            {
                if (isMatchMethodInfo_ == null)
                {
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(InternalSyncObject, ref lockTaken);
                        if (isMatchMethodInfo_ == null)
                        {
                            isMatchMethodInfo_ = MSType.GetMethod(
                                "IsMatch",
                                BindingFlags.Instance | BindingFlags.NonPublic);
                            Thread.MemoryBarrier();
                        }
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(InternalSyncObject);
                        }
                    }
                    // Throws SourceFunctionNotFoundException after tracing when the lookup found
                    // nothing.
                    if (isMatchMethodInfo_ == null)
                    {
                        SourceFunctionNotFoundException ex =
                            new SourceFunctionNotFoundException(
                                "System.ServiceModel.Security." +
                                "DerivedKeyCachingSecurityTokenSerializer.IsMatch");
                        DetourTraceHelper.ErrorSourceNotFound(ex);
                        throw ex;
                    }
                }
                return isMatchMethodInfo_;
            }
        }

        /// <summary>
        /// Wraps the raw cache entry and rejects it unless every derivation parameter, the source
        /// key and the nonce agree; id is passed but not compared.
        /// </summary>
        [SecuritySafeCritical]
        private bool IsMatch(
            object cachedTokenMs,
            string id,
            int generation,
            int offset,
            int length,
            string label,
            byte[] nonce,
            SecurityToken tokenToDerive,
            string derivationAlgorithm)
        {
            CP2DeriveKeySecurityTokenCache cpc =
                new CP2DeriveKeySecurityTokenCache(cachedTokenMs);
            // Cheap scalar and string checks come first, so most mismatches return before the
            // source key or nonce is touched.
            if (cpc.Generation != generation ||
                cpc.Offset != offset ||
                cpc.Length != length ||
                cpc.Label != label ||
                cpc.KeyDerivationAlgorithm != derivationAlgorithm)
            {
                return false;
            }
            if (!cpc.IsSourceKeyEqual(tokenToDerive))
                return false;

            // Even a full parameter match is refused when the entry has no keys, since
            // GetCachedToken would have nothing to copy.
            return IsEqual(cpc.Nonce, nonce) && cpc.SecurityKeys != null;
        }

        /// <summary>
        /// Byte-by-byte equality where null never matches: {1,2} vs {1,2} gives true, {1,2} vs
        /// {1,3} fails at i=1, and null vs {} gives false.
        /// </summary>
        internal static bool IsEqual(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; ++i)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Detour body for the framework method of the same name; returns the first matching entry
        /// rebuilt as a new token, or null on a cache miss.
        /// </summary>
        [SecuritySafeCritical]
        private object GetCachedToken(
            string id,
            int generation,
            int offset,
            int length,
            string label,
            byte[] nonce,
            SecurityToken tokenToDerive,
            SecurityKeyIdentifierClause tokenToDeriveIdentifier,
            string derivationAlgorithm)
        {
            // The array is fetched through reflection on each access to cachedTokens, and empty
            // slots are skipped.
            for (int i = 0; i < cachedTokens.Length; ++i)
            {
                object o = cachedTokens[i];
                if (o != null && IsMatch(o, id, generation, offset, length,
                    label, nonce, tokenToDerive, derivationAlgorithm))
                {
                    // A fresh token is built from the caller's arguments rather than returning the
                    // cached object.
                    object cpDerivedToken = CPDerivedKeySecurityToken.Create9(
                        generation, offset, length, label, nonce,
                        tokenToDerive, tokenToDeriveIdentifier,
                        derivationAlgorithm, id);

                    ReadOnlyCollection<SecurityKey> cpDerivedKeys =
                        CPDerivedKeySecurityTokenCache.get_SecurityKeys(o);

                    // The new token receives the cached keys, so no key derivation is done on a
                    // hit.
                    CPDerivedKeySecurityToken.InitializeDerivedKeyStatic(
                        cpDerivedToken, cpDerivedKeys);
                    return cpDerivedToken;
                }
            }
            // Null tells the caller nothing matched.
            return null; 
        }

        /// <summary>
        /// NoInlining keeps this method a separate body for the detour machinery; it returns null
        /// only when DetourHelper.NormalOldCalled() is true and otherwise traces and throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        private object GetCachedTokenOld(
            string id,
            int generation,
            int offset,
            int length,
            string label,
            byte[] nonce,
            SecurityToken tokenToDerive,
            SecurityKeyIdentifierClause tokenToDeriveIdentifier,
            string derivationAlgorithm)
        {
            if (DetourHelper.NormalOldCalled())
                return null;
            OldCalledException ex = new OldCalledException(
                "CPDerivedKeyCachingSecurityTokenSerializer.GetCachedTokenOld");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        /// <summary>
        /// The start's form: the assembly is System.ServiceModel, which the parameter names.
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours()
        {
            // Forwards the detoured assembly's own name to the overload below.
            InitDetours(MasterServiceModel.DetouredAssembly.GetName());
        }

        /// <summary>
        /// The assemblyName argument is not read; the target type comes from OriginalType.
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours(AssemblyName assemblyName)
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();

            // Pairs the framework type as the source with this class as the holder of the
            // same-named replacement.
            DetourHelper detourHelper = new DetourHelper(
                OriginalType, typeof(CPDerivedKeyCachingSecurityTokenSerializer));

            // Only GetCachedToken is swapped, so the other framework members of the serializer
            // keep their own code.
            detourHelper.MakeOneDetourMethod("GetCachedToken");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Builds a helper on the same pair as InitDetours and returns the address it reports for
        /// GetCachedToken, without installing anything itself.
        /// </summary>
        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress(
            AssemblyName assemblyName)
        {
            DetourHelper detourHelper = new DetourHelper(
                OriginalType, typeof(CPDerivedKeyCachingSecurityTokenSerializer));
            DetourTraceHelper.DebugMessage("helper success");

            return detourHelper.GetProcAddress("GetCachedToken");
        }
    }
}
