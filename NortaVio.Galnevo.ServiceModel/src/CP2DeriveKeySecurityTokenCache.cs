/*
 * Gives typed, read-only access to an object whose type is only known at run time, taken from
 * CPDerivedKeySecurityTokenCache.OriginalType. Each accessor first gets a FieldInfo or MethodInfo
 * for a fixed member name from a static, lazily filled cache. It then reads that field, or invokes
 * that method, on the wrapped object and casts the result. The static caches are shared by all
 * instances and are filled under one common lock, so each member is looked up at most once after a
 * successful lookup. A member that cannot be found is traced through DetourTraceHelper and thrown
 * as SourceFunctionNotFoundException on every access.
 */
using System;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Security;
using System.Threading;

using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.ServiceModel
{
    internal class CP2DeriveKeySecurityTokenCache
    {
        /// <summary>
        /// Lock object shared by every lookup in this class; it is created on first use by
        /// InternalSyncObject, not in a static constructor.
        /// </summary>
        private static object _internalSyncObject;
        /// <summary>
        /// Stays null until a lookup succeeds, so a failed lookup is repeated, and throws again, on
        /// each later access.
        /// </summary>
        private static FieldInfo cachedTokenField_;
        private static MethodInfo labelMethodInfo_;
        private static MethodInfo lengthMethodInfo_;
        private static MethodInfo offsetMethodInfo_;
        private static MethodInfo generationMethodInfo_;
        private static MethodInfo nonceMethodInfo_;
        private static MethodInfo securityKeysMethodInfo_;
        private static MethodInfo keyDerivationAlgorithmMethodInfo_;
        private static MethodInfo isSourceKeyEqualMethodInfo_;

        /// <summary>
        /// The wrapped instance that every instance member reads from or invokes on.
        /// </summary>
        private object that;

        /// <summary>
        /// The argument is not checked against OriginalType here; a wrong or null object first
        /// fails inside the reflection call of whichever accessor is used.
        /// </summary>
        [SecuritySafeCritical]
        public CP2DeriveKeySecurityTokenCache(object cachedToken)
        {
            this.that = cachedToken;
        }

        /// <summary>
        /// CompareExchange stores a new object only while the field is still null. When two threads
        /// race, the loser's candidate is dropped and both return the winner, so all threads lock
        /// the same instance.
        /// </summary>
        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object newInternalSyncObject = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, newInternalSyncObject, null);
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Delegating keeps this wrapper bound to the same reflected type that
        /// CPDerivedKeySecurityTokenCache resolves.
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                return CPDerivedKeySecurityTokenCache.OriginalType;
            }
        }

        /// <summary>
        /// Double-checked lookup: the unlocked read serves the common case, and the second null
        /// test inside the lock stops two threads from both doing the lookup.
        /// </summary>
        private static FieldInfo CachedTokenField
        {
            get
            {
                if (cachedTokenField_ != null)
                    return cachedTokenField_;

                SourceFunctionNotFoundException e;
                lock (InternalSyncObject)
                {
                    if (cachedTokenField_ == null)
                    {
                        // GetField(string) uses the default binding flags, so only a public field
                        // named exactly "cachedToken" is found.
                        cachedTokenField_ = OriginalType.GetField("cachedToken");
                        // The barrier makes the stored reference visible to other threads before
                        // they can take the unlocked fast path.
                        Thread.MemoryBarrier();
                    }

                    // Reached when the lookup returned null; the failure is traced before the
                    // throw so it is logged even if the caller swallows the exception.
                    if (cachedTokenField_ == null)
                    {
                        e = new SourceFunctionNotFoundException(OriginalType.FullName + ".cachedToken");
                        DetourTraceHelper.ErrorSourceNotFound(e);
                        throw e;
                    }
                }
                return cachedTokenField_;
            }
        }

        internal object cachedToken
        {
            get
            {
                // Returns the field value as a plain object, with no cast, so its type is left to
                // the caller.
                return CachedTokenField.GetValue(this.that);
            }
        }

        private static MethodInfo LabelMethodInfo
        {
            get
            {
                if (labelMethodInfo_ != null)
                    return labelMethodInfo_;

                SourceFunctionNotFoundException e;
                lock (InternalSyncObject)
                {
                    if (labelMethodInfo_ == null)
                    {
                        // DeclaredOnly limits the search to a public instance getter declared on
                        // OriginalType itself, so an inherited Label getter is not accepted.
                        labelMethodInfo_ = OriginalType.GetMethod("get_Label",
                            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                        Thread.MemoryBarrier();
                    }

                    if (labelMethodInfo_ == null)
                    {
                        e = new SourceFunctionNotFoundException(OriginalType.FullName + ".get_Label()");
                        DetourTraceHelper.ErrorSourceNotFound(e);
                        throw e;
                    }
                }
                return labelMethodInfo_;
            }
        }

        internal string Label
        {
            get
            {
                // An exception raised by the getter reaches the caller wrapped in
                // TargetInvocationException, as with every Invoke call in this class.
                return (string)LabelMethodInfo.Invoke(this.that, null);
            }
        }

        private static MethodInfo LengthMethodInfo
        {
            get
            {
                if (lengthMethodInfo_ != null)
                    return lengthMethodInfo_;

                SourceFunctionNotFoundException e;
                lock (InternalSyncObject)
                {
                    if (lengthMethodInfo_ == null)
                    {
                        lengthMethodInfo_ = OriginalType.GetMethod("get_Length",
                            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                        Thread.MemoryBarrier();
                    }

                    if (lengthMethodInfo_ == null)
                    {
                        e = new SourceFunctionNotFoundException(OriginalType.FullName + ".get_Length()");
                        DetourTraceHelper.ErrorSourceNotFound(e);
                        throw e;
                    }
                }
                return lengthMethodInfo_;
            }
        }

        internal int Length
        {
            get
            {
                // The boxed result is unboxed to int; a null return makes this throw instead of
                // yielding zero.
                return (int)LengthMethodInfo.Invoke(this.that, null);
            }
        }

        private static MethodInfo OffsetMethodInfo
        {
            get
            {
                if (offsetMethodInfo_ != null)
                    return offsetMethodInfo_;

                SourceFunctionNotFoundException e;
                lock (InternalSyncObject)
                {
                    if (offsetMethodInfo_ == null)
                    {
                        // Same lookup pattern as LabelMethodInfo, for the Offset getter.
                        offsetMethodInfo_ = OriginalType.GetMethod("get_Offset",
                            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                        Thread.MemoryBarrier();
                    }

                    if (offsetMethodInfo_ == null)
                    {
                        e = new SourceFunctionNotFoundException(OriginalType.FullName + ".get_Offset()");
                        DetourTraceHelper.ErrorSourceNotFound(e);
                        throw e;
                    }
                }
                return offsetMethodInfo_;
            }
        }

        internal int Offset
        {
            get
            {
                return (int)OffsetMethodInfo.Invoke(this.that, null);
            }
        }

        private static MethodInfo GenerationMethodInfo
        {
            get
            {
                if (generationMethodInfo_ != null)
                    return generationMethodInfo_;

                SourceFunctionNotFoundException e;
                lock (InternalSyncObject)
                {
                    if (generationMethodInfo_ == null)
                    {
                        generationMethodInfo_ = OriginalType.GetMethod("get_Generation",
                            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                        Thread.MemoryBarrier();
                    }

                    if (generationMethodInfo_ == null)
                    {
                        e = new SourceFunctionNotFoundException(OriginalType.FullName + ".get_Generation()");
                        DetourTraceHelper.ErrorSourceNotFound(e);
                        throw e;
                    }
                }
                return generationMethodInfo_;
            }
        }

        internal int Generation
        {
            get
            {
                // Unboxed like Length, so Generation has no default value when the getter returns
                // null.
                return (int)GenerationMethodInfo.Invoke(this.that, null);
            }
        }

        private static MethodInfo NonceMethodInfo
        {
            get
            {
                if (nonceMethodInfo_ != null)
                    return nonceMethodInfo_;

                SourceFunctionNotFoundException e;
                lock (InternalSyncObject)
                {
                    if (nonceMethodInfo_ == null)
                    {
                        nonceMethodInfo_ = OriginalType.GetMethod("get_Nonce",
                            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                        Thread.MemoryBarrier();
                    }

                    if (nonceMethodInfo_ == null)
                    {
                        e = new SourceFunctionNotFoundException(OriginalType.FullName + ".get_Nonce()");
                        DetourTraceHelper.ErrorSourceNotFound(e);
                        throw e;
                    }
                }
                return nonceMethodInfo_;
            }
        }

        internal byte[] Nonce
        {
            get
            {
                // The array object returned by the getter is passed back unchanged by this
                // wrapper.
                return (byte[])NonceMethodInfo.Invoke(this.that, null);
            }
        }

        private static MethodInfo SecurityKeysMethodInfo
        {
            get
            {
                if (securityKeysMethodInfo_ != null)
                    return securityKeysMethodInfo_;

                SourceFunctionNotFoundException e;
                lock (InternalSyncObject)
                {
                    if (securityKeysMethodInfo_ == null)
                    {
                        securityKeysMethodInfo_ = OriginalType.GetMethod("get_SecurityKeys",
                            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                        Thread.MemoryBarrier();
                    }

                    if (securityKeysMethodInfo_ == null)
                    {
                        e = new SourceFunctionNotFoundException(OriginalType.FullName + ".get_SecurityKeys()");
                        DetourTraceHelper.ErrorSourceNotFound(e);
                        throw e;
                    }
                }
                return securityKeysMethodInfo_;
            }
        }

        internal ReadOnlyCollection<SecurityKey> SecurityKeys
        {
            get
            {
                // The cast requires exactly ReadOnlyCollection<SecurityKey>; any other collection
                // type returned by the getter raises InvalidCastException.
                return (ReadOnlyCollection<SecurityKey>)SecurityKeysMethodInfo.Invoke(this.that, null);
            }
        }

        private static MethodInfo KeyDerivationAlgorithmMethodInfo
        {
            get
            {
                if (keyDerivationAlgorithmMethodInfo_ != null)
                    return keyDerivationAlgorithmMethodInfo_;

                SourceFunctionNotFoundException e;
                lock (InternalSyncObject)
                {
                    if (keyDerivationAlgorithmMethodInfo_ == null)
                    {
                        keyDerivationAlgorithmMethodInfo_ = OriginalType.GetMethod("get_KeyDerivationAlgorithm",
                            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                        Thread.MemoryBarrier();
                    }

                    if (keyDerivationAlgorithmMethodInfo_ == null)
                    {
                        e = new SourceFunctionNotFoundException(OriginalType.FullName + ".get_KeyDerivationAlgorithm()");
                        DetourTraceHelper.ErrorSourceNotFound(e);
                        throw e;
                    }
                }
                return keyDerivationAlgorithmMethodInfo_;
            }
        }

        internal string KeyDerivationAlgorithm
        {
            get
            {
                return (string)KeyDerivationAlgorithmMethodInfo.Invoke(this.that, null);
            }
        }

        private static MethodInfo IsSourceKeyEqualMethodInfo
        {
            get
            {
                if (isSourceKeyEqualMethodInfo_ != null)
                    return isSourceKeyEqualMethodInfo_;

                SourceFunctionNotFoundException e;
                lock (InternalSyncObject)
                {
                    if (isSourceKeyEqualMethodInfo_ == null)
                    {
                        // Looked up by name alone, so an overload of IsSourceKeyEqual declared on
                        // OriginalType would make GetMethod throw AmbiguousMatchException.
                        isSourceKeyEqualMethodInfo_ = OriginalType.GetMethod("IsSourceKeyEqual",
                            BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public);
                        Thread.MemoryBarrier();
                    }

                    if (isSourceKeyEqualMethodInfo_ == null)
                    {
                        e = new SourceFunctionNotFoundException(OriginalType.FullName + "IsSourceKeyEqual");
                        DetourTraceHelper.ErrorSourceNotFound(e);
                        throw e;
                    }
                }
                return isSourceKeyEqualMethodInfo_;
            }
        }

        public bool IsSourceKeyEqual(SecurityToken token)
        {
            // The token, which may be null, is passed as the single argument, and the boxed result
            // is unboxed to bool.
            return (bool)IsSourceKeyEqualMethodInfo.Invoke(this.that, new object[] { token });
        }
    }
}
