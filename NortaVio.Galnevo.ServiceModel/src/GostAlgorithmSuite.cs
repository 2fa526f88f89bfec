/*
 * Supplies a WCF SecurityAlgorithmSuite whose default URIs, key lengths and Is…Supported checks
 * name GOST-family algorithms, and exposes two shared instances that differ only in the signature
 * and digest URIs they report. InitDetours uses reflection to find four non-public key-derivation
 * members of SecurityAlgorithmSuite: the signature and encryption derivation algorithm and
 * derivation length. It picks whichever overload shape the loaded framework has and passes each
 * one, with a replacement of the same shape and an "Old" method of this class, to DetourHelper.
 * The replacements fall back to the Old method when this is not a GostAlgorithmSuite. Otherwise
 * they check the token with CPSecurityUtils.IsSupportedAlgorithm and return a derivation URI or a
 * length in bytes. Every resolved MethodInfo is cached in a static field under one lazily created
 * lock object, and the static usingFramework3 flag written by each Src getter decides which shape
 * the Dst and Old getters resolve afterwards.
 */
using System;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Threading;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.ServiceModel.Properties;

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// Задет алгоритмов.
    /// </summary>
    public class GostAlgorithmSuite : SecurityAlgorithmSuite
    {
        internal const string Name = "BasicGost";
        internal const string NameObsolete = "BasicGostObsolete";
        /// <summary>
        /// Fixed at construction. When true, DefaultAsymmetricSignatureAlgorithm and
        /// DefaultDigestAlgorithm return their obsolete-marked URIs, and
        /// IsAsymmetricSignatureAlgorithmSupported and IsDigestAlgorithmSupported compare against
        /// those URIs instead.
        /// </summary>
        private bool useOldAlgorithSuite = false;

        /// <summary>
        /// Lazily creates the single lock object shared by every MethodInfo getter below. If two
        /// threads race, each may allocate an object, but CompareExchange stores only the first
        /// one, so both end up locking on the same instance.
        /// </summary>
        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                {
                    return _internalSyncObject;
                }
                object o = new object();
                // Stores o only if the field is still null; a thread that loses the race drops its
                // own object and returns the winner's.
                Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Оригинальный тип.
        /// </summary>
        internal static Type OriginalType
        {
            // The framework base type whose non-public key-derivation members are looked up by
            // name; its assembly is also searched for the SecureConversationVersion type when the
            // two-parameter overloads are tried.
            get
            {
                return typeof (SecurityAlgorithmSuite);
            }
        }

        /// <summary>
        /// Задет алгоритмов.
        /// </summary>
        public static SecurityAlgorithmSuite BasicGost
        {
            // Returns the shared suite built with the parameterless constructor, which reports the
            // current (non-obsolete) signature and digest URIs. Racing first callers may each
            // construct a suite, but only the instance CompareExchange stores first is kept, and
            // every caller returns that one.
            get
            {
                if (_basicGost != null)
                {
                    return _basicGost;
                }

                SecurityAlgorithmSuite securityAlgorithmSuite = new GostAlgorithmSuite();
                Interlocked.CompareExchange(
                    ref _basicGost,
                    securityAlgorithmSuite,
                    null);

                return _basicGost;
            }
        }

        /// <summary>
        /// Устаревший набор алгоримов.
        /// </summary>
        public static SecurityAlgorithmSuite BasicGostObsolete
        {
            get
            {
                if (_basicGostObsolete != null)
                {
                    return _basicGostObsolete;
                }

                // Passing true makes this instance report the obsolete signature and digest URIs.
                // It is published the same first-writer-wins way as BasicGost.
                SecurityAlgorithmSuite securityAlgorithmSuite = new GostAlgorithmSuite(true);
                Interlocked.CompareExchange(
                    ref _basicGostObsolete,
                    securityAlgorithmSuite,
                    null);

                return _basicGostObsolete;
            }
        }

        /// <summary>
        /// Installs the four detours, one per framework key-derivation member. C# evaluates
        /// arguments left to right, so each Src getter runs before its Dst and Old getters and
        /// leaves usingFramework3 set for them. Calling a Dst or Old getter first, or reordering
        /// these arguments, would make it resolve against the flag left by a different lookup. A
        /// getter that cannot resolve its method throws CryptographicException, and any detours
        /// after it are not attempted.
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            
            // Подмена методов.
            DetourHelper.MakeOneDetourMethod(
                SrcGetSignatureKeyDerivationAlgorithm,
                DstGetSignatureKeyDerivationAlgorithm,
                OldGetSignatureKeyDerivationAlgorithm);

            DetourHelper.MakeOneDetourMethod(
                SrcGetSignatureKeyDerivationLength,
                DstGetSignatureKeyDerivationLength,
                OldGetSignatureKeyDerivationLength);

            DetourHelper.MakeOneDetourMethod(
                SrcGetEncryptionKeyDerivationAlgorithm,
                DstGetEncryptionKeyDerivationAlgorithm,
                OldGetEncryptionKeyDerivationAlgorithm);

            DetourHelper.MakeOneDetourMethod(
                SrcGetEncryptionKeyDerivationLength,
                DstGetEncryptionKeyDerivationLength,
                OldGetEncryptionKeyDerivationLength);

            // Reached only when all four MakeOneDetourMethod calls return without throwing.
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Returns the address DetourHelper reports for the framework's signature key-derivation
        /// algorithm method. Reading the Src property here also runs its lookup and sets
        /// usingFramework3 if the property is not cached yet.
        /// </summary>
        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            return DetourHelper.GetProcAddress(
                SrcGetSignatureKeyDerivationAlgorithm);
        }

        /// <summary>
        /// Источник, метод
        /// </summary>
        private static MethodInfo SrcGetSignatureKeyDerivationAlgorithm
        {
            // Resolves the framework's signature key-derivation algorithm method. The single
            // SecurityToken overload is tried first, then the overload that also takes
            // SecureConversationVersion. The result is cached after the first success; if neither
            // overload exists, CryptographicException is thrown and nothing is cached, so the next
            // read tries again.
            get
            {
                if (_srcGetSignatureKeyDerivationAlgorithm != null)
                {
                    return _srcGetSignatureKeyDerivationAlgorithm;
                }

                lock (InternalSyncObject)
                {
                    //
                    // в случае 4.0 SecureConversationVersion заменили на Token
                    // 
                    _srcGetSignatureKeyDerivationAlgorithm = OriginalType.GetMethod(
                    "GetSignatureKeyDerivationAlgorithm",
                    BindingFlags.NonPublic | BindingFlags.Instance,
                    Type.DefaultBinder,
                    new Type[] { typeof(SecurityToken) },
                    null);
                    // Set true right after the single-parameter attempt. It is set back to false
                    // below if that attempt found nothing, so at the end true means the
                    // one-parameter shape was resolved.
                    usingFramework3 = true;
                    if (_srcGetSignatureKeyDerivationAlgorithm == null)
                    {
                        // Assembly.GetType with false returns null when SecureConversationVersion
                        // does not exist. A null element in the types array makes GetMethod throw
                        // ArgumentNullException, which is caught here so that the
                        // missing-framework case reaches the CryptographicException below instead.
                        try
                        {
                            //
                            // в случае SecureConversationVersion версии .net 3.5 и менеее
                            // 
                            _srcGetSignatureKeyDerivationAlgorithm = OriginalType.GetMethod(
                                "GetSignatureKeyDerivationAlgorithm",
                                BindingFlags.NonPublic | BindingFlags.Instance,
                                Type.DefaultBinder,
                                new Type[]
                                    {
                                        typeof (SecurityToken),
                                        OriginalType.Assembly.GetType(
                                            "System.ServiceModel.Security.SecureConversationVersion", false)
                                    },
                                null);
                        }
                        catch (ArgumentNullException)
                        {
                            // Такого типа нет
                        }
                        // Cleared whenever the single-parameter lookup failed, whether or not the
                        // two-parameter lookup then succeeded; in the failing case the throw below
                        // follows anyway.
                        usingFramework3 = false;
                    }

                    if (_srcGetSignatureKeyDerivationAlgorithm == null)
                    {
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "GostAlgorithmSuite",
                                "GetSignatureKeyDerivationAlgorithm src"));
                    }
                    // Full fence after the field is written, so threads that read the cached field
                    // on the fast path outside the lock see a fully published MethodInfo.
                    Thread.MemoryBarrier();
                }

                return _srcGetSignatureKeyDerivationAlgorithm;
            }
        }

        /// <summary>
        /// Назначение, метод
        /// </summary>
        private static MethodInfo DstGetSignatureKeyDerivationAlgorithm
        {
            // Resolves this class's replacement for the signature derivation algorithm, choosing
            // its shape from usingFramework3. The two-parameter version types its second parameter
            // as object, so it matches the framework's two-parameter shape without naming
            // SecureConversationVersion at compile time.
            get
            {
                if (_dstGetSignatureKeyDerivationAlgorithm != null)
                {
                    return _dstGetSignatureKeyDerivationAlgorithm;
                }

                lock (InternalSyncObject)
                {
                    //
                    // в случае 4.0 SecureConversationVersion заменили на Token
                    // 
                    if (!usingFramework3)
                    {
                        _dstGetSignatureKeyDerivationAlgorithm = typeof (GostAlgorithmSuite).GetMethod(
                            "GetSignatureKeyDerivationAlgorithm",
                            BindingFlags.NonPublic | BindingFlags.Instance,
                            Type.DefaultBinder,
                            new Type[]
                                {
                                    typeof (SecurityToken),
                                    typeof (object)
                                },
                            null);
                    }
                    else
                    {
                        _dstGetSignatureKeyDerivationAlgorithm = typeof(GostAlgorithmSuite).GetMethod(
                            "GetSignatureKeyDerivationAlgorithm",
                            BindingFlags.NonPublic | BindingFlags.Instance,
                            Type.DefaultBinder,
                            new Type[]
                                {
                                    typeof (SecurityToken),
                                },
                    null);
                    }

                    // Missing only if the overloads of this class were renamed or their parameters
                    // changed; the message's "dst" suffix tells this case apart from the src
                    // failure.
                    if (_dstGetSignatureKeyDerivationAlgorithm == null)
                    {
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "GostAlgorithmSuite",
                                "GetSignatureKeyDerivationAlgorithm dst"));
                    }
                    Thread.MemoryBarrier();
                }

                return _dstGetSignatureKeyDerivationAlgorithm;
            }
        }

        /// <summary>
        /// Назначение, метод
        /// </summary>
        private static MethodInfo OldGetSignatureKeyDerivationAlgorithm
        {
            // Resolves the "Old" counterpart that is handed to DetourHelper as the third argument.
            // Its parameter shape follows usingFramework3 in the same way as the Dst getter, so
            // all three MethodInfos passed together share one shape.
            get
            {
                if (_oldGetSignatureKeyDerivationAlgorithm != null)
                {
                    return _oldGetSignatureKeyDerivationAlgorithm;
                }

                lock (InternalSyncObject)
                {
                    //
                    // в случае 4.0 SecureConversationVersion заменили на Token
                    // 
                    if (!usingFramework3)
                    {
                        _oldGetSignatureKeyDerivationAlgorithm = typeof (GostAlgorithmSuite).GetMethod(
                            "GetSignatureKeyDerivationAlgorithmOld",
                            BindingFlags.NonPublic | BindingFlags.Instance,
                            Type.DefaultBinder,
                            new Type[]
                                {
                                    typeof (SecurityToken),
                                    typeof (object)
                                },
                            null);
                    }
                    else
                    {
                        _oldGetSignatureKeyDerivationAlgorithm = typeof(GostAlgorithmSuite).GetMethod(
                            "GetSignatureKeyDerivationAlgorithmOld",
                            BindingFlags.NonPublic | BindingFlags.Instance,
                            Type.DefaultBinder,
                            new Type[]
                                {
                                    typeof (SecurityToken),
                                },
                    null);
                    }

                    // Thrown with the "old" suffix so a failure can be traced to this getter.
                    if (_oldGetSignatureKeyDerivationAlgorithm == null)
                    {
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "GostAlgorithmSuite",
                                "GetSignatureKeyDerivationAlgorithm old"));
                    }
                    Thread.MemoryBarrier();
                }

                return _oldGetSignatureKeyDerivationAlgorithm;
            }
        }

        /// <summary>
        /// Replacement for the one-parameter framework signature derivation algorithm method. For a
        /// GostAlgorithmSuite it sets the key-derivation detour mode to Gost2001 and returns the
        /// P_SHA1 derivation URI, without checking whether the token supports the GOST derivation
        /// algorithm. The two-parameter overload below performs that check.
        /// </summary>
        [SecuritySafeCritical]
        internal string GetSignatureKeyDerivationAlgorithm(SecurityToken token)
        {
            //
            // Необходимо трассировать все вызовы подмененного метода
            // 
            DetourTraceHelper.Call(); // отладочная трассировка в проверяемой сборке

            //
            // В случае, если вызов метода класса SecurityAlgorithmSuite не должен 
            // быть подменен, для сохранения производительности можно реализовать
            // проверку отдельно.
            // Но завершающий вариант - в виде выполнения не подмененного метода.
            // 
            object o = this;
            // The type test goes through object so it is evaluated at run time. It is false only
            // when this body runs with a this that is not a GostAlgorithmSuite, and in that case
            // the call is traced as ignored and handed to the Old overload.
            if (!(o is GostAlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                var res = GetSignatureKeyDerivationAlgorithmOld(token);
                DetourTraceHelper.CallSuccess();
                return res;
            }

            // A null token ends in the exception produced by the ThrowHelperArgumentNull helper.
            // This check comes after the type test, so suites of other types never reach it.
            if (token == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");
            }

            //
            // необходимо определить, должен ли быть переопределен алгоритм
            // 
            CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2001;
            // The string is fixed, so the result does not depend on the token once it is non-null.
            var algorithmSuite = "http://schemas.xmlsoap.org/ws/2005/02/sc/dk/p_sha1"; // источник должен быть всегда http://schemas.xmlsoap.org/ws/2005/02/sc/dk/p_sha1
            DetourTraceHelper.CallSuccess();
            return algorithmSuite;
        }

        /// <summary>
        /// NoInlining keeps calls from the replacement going to this method's own entry point
        /// rather than an inlined copy of its body. That entry point is the one passed to
        /// DetourHelper through OldGetSignatureKeyDerivationAlgorithm.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        internal string GetSignatureKeyDerivationAlgorithmOld(SecurityToken token)
        {
            // Returns null when DetourHelper.NormalOldCalled reports true. Otherwise it records a
            // critical trace and throws OldCalledException, which names the framework member.
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }

            /* Этого быть не должно */
            var e = new OldCalledException("SecurityAlgorithmSuite.GetSignatureKeyDerivationAlgorithm");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }

        /// <summary>
        /// Replacement for the two-parameter framework signature derivation algorithm method. The
        /// version argument is only passed through to the Old overload; the GOST path ignores it.
        /// It returns the dk-p-gostr3411 URI when the token supports it, and null when it does not.
        /// </summary>
        [SecuritySafeCritical]
        internal string GetSignatureKeyDerivationAlgorithm(SecurityToken token, object version)
        {
            //
            // Дефолтный дебаг вывод
            // 
            DetourTraceHelper.Call();

            //
            // В случае, если вызов метода класса SecurityAlgorithmSuite не должен 
            // быть подменен, для сохранения производительности можно реализовать
            // проверку отдельно.
            // Но завершающий вариант - в виде выполнения не подмененного метода.
            // 
            object o = this;
            // Same run-time type test as in the one-parameter overload: a suite of another type is
            // traced as ignored and routed to the two-parameter Old method, with version passed
            // through unchanged.
            if (!(o is GostAlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                var res = GetSignatureKeyDerivationAlgorithmOld(token, version);
                DetourTraceHelper.CallSuccess();
                return res;
            }

            // Null tokens are rejected before IsSupportedAlgorithm is called, so that method never
            // sees null from here.
            if (token == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");
            }

            ////
            //// Нужно ли менять для переко дировки в cpext 
            //// 
            const string galnevoFdAlgorithmUri = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411";
            string galnevoFdKeyDerivationAlgorithm = null;
            // Only a supported token switches the detour mode to Gost2001. An unsupported token
            // returns null and leaves GetKeyDerivationAlgorithmDetourNeeded as it was, still
            // traced as a success.
            if (CPSecurityUtils.IsSupportedAlgorithm(galnevoFdAlgorithmUri, token))
            {
                galnevoFdKeyDerivationAlgorithm = galnevoFdAlgorithmUri;
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2001;
            }
            DetourTraceHelper.CallSuccess();
            return galnevoFdKeyDerivationAlgorithm;
        }

        /// <summary>
        /// Two-parameter Old counterpart. It behaves exactly like the one-parameter one: null when
        /// NormalOldCalled is true, otherwise a critical trace and OldCalledException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        internal string GetSignatureKeyDerivationAlgorithmOld(SecurityToken token, object version)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }

            /* Этого быть не должно */
            var e = new OldCalledException("SecurityAlgorithmSuite.GetSignatureKeyDerivationAlgorithm");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }

        /// <summary>
        /// Источник, метод
        /// </summary>
        private static MethodInfo SrcGetSignatureKeyDerivationLength
        {
            // Resolves the framework's signature key-derivation length method. Unlike the other
            // three Src getters, it tries the two-parameter overload with
            // SecureConversationVersion first and the single SecurityToken overload second. The
            // usingFramework3 value it leaves therefore follows the same meaning: false for two
            // parameters, true for one.
            get
            {
                if (_srcGetSignatureKeyDerivationLength != null)
                {
                    return _srcGetSignatureKeyDerivationLength;
                }

                lock (InternalSyncObject)
                {
                    // 
                    // в 3.5 аргумент SecureConversationVersion
                    // 
                    usingFramework3 = false;
                    // When SecureConversationVersion is absent, GetType returns null and GetMethod
                    // throws ArgumentNullException for the null array element. The empty catch
                    // leaves the field null so the single-parameter lookup runs next.
                    try
                    {
                        _srcGetSignatureKeyDerivationLength = OriginalType.GetMethod(
                        "GetSignatureKeyDerivationLength",
            		    BindingFlags.NonPublic | BindingFlags.Instance,
            		    null,
            		    new Type[] { 
						    typeof(SecurityToken), 
						    OriginalType.Assembly.GetType("System.ServiceModel.Security.SecureConversationVersion", false) 
					    },
            		    null);
                    }
                    catch (ArgumentNullException)
                    {
                    }

                    //
                    // в 4.0 аргументов нет
                    // 
                    if (_srcGetSignatureKeyDerivationLength == null)
                    {
                        // Passing null as the binder makes GetMethod use the default binder, the
                        // same as Type.DefaultBinder in the other getters.
                        _srcGetSignatureKeyDerivationLength = OriginalType.GetMethod(
            			"GetSignatureKeyDerivationLength",
						BindingFlags.NonPublic | BindingFlags.Instance,
						null,
						new Type[] { typeof(SecurityToken) },
						null);
                        // Set only when the two-argument lookup failed. usingFramework3 stays
                        // false whenever the two-argument overload exists.
                        usingFramework3 = true;
                    }

                    // Reached with null only when neither shape exists. Both the src and the dst
                    // failures use the same message argument, so the message alone does not tell
                    // them apart.
                    if (_srcGetSignatureKeyDerivationLength == null)
                    {
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "GostAlgorithmSuite",
                                "GetSignatureKeyDerivationLength"));
                    }
                    // Fence after publishing, as in the other getters.
                    Thread.MemoryBarrier();
                }

                return _srcGetSignatureKeyDerivationLength;
            }
        }

        /// <summary>
        /// Назначение, метод
        /// </summary>
        private static MethodInfo DstGetSignatureKeyDerivationLength
        {
            // Resolves this class's replacement for the signature derivation length in the shape
            // matching usingFramework3. The flag must have been set by
            // SrcGetSignatureKeyDerivationLength, which InitDetours reads first.
            get
            {
                if (_dstGetSignatureKeyDerivationLength != null)
                {
                    return _dstGetSignatureKeyDerivationLength;
                }

                lock (InternalSyncObject)
                {
                    //
                    // в 3.5 аргумент SecureConversationVersion
                    // 
                    if (!usingFramework3)
                    {
                        _dstGetSignatureKeyDerivationLength = typeof (GostAlgorithmSuite).GetMethod(
                            "GetSignatureKeyDerivationLength",
                            BindingFlags.NonPublic | BindingFlags.Instance,
                            Type.DefaultBinder,
                            new Type[]
                                {
                                    typeof (SecurityToken),
                                    typeof (object)
                                },
                            null);
                    }
                    else
                    {
                        //
                        // в 4.0 аргументов нет
                        // 
                        _dstGetSignatureKeyDerivationLength = typeof(GostAlgorithmSuite).GetMethod(
                            "GetSignatureKeyDerivationLength",
                            BindingFlags.NonPublic | BindingFlags.Instance,
                            Type.DefaultBinder,
                            new Type[] { typeof(SecurityToken) },
                            null);
                    }

                    // Fails only if the replacement overloads of this class no longer match the
                    // requested parameter lists.
                    if (_dstGetSignatureKeyDerivationLength == null)
                    {
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "GostAlgorithmSuite",
                                "GetSignatureKeyDerivationLength"));
                    }
                    Thread.MemoryBarrier();
                }

                return _dstGetSignatureKeyDerivationLength;
            }
        }

        /// <summary>
        /// Назначение, метод
        /// </summary>
        private static MethodInfo OldGetSignatureKeyDerivationLength
        {
            // Resolves the Old counterpart for the signature derivation length, in the same shape
            // as the Dst getter, so the triple handed to DetourHelper stays consistent.
            get
            {
                if (_oldGetSignatureKeyDerivationLength != null)
                {
                    return _oldGetSignatureKeyDerivationLength;
                }

                lock (InternalSyncObject)
                {
                    //
                    // в 3.5 аргумент SecureConversationVersion
                    // 
                    if (!usingFramework3)
                    {
                        _oldGetSignatureKeyDerivationLength = typeof (GostAlgorithmSuite).GetMethod(
                            "GetSignatureKeyDerivationLengthOld",
                            BindingFlags.NonPublic | BindingFlags.Instance,
                            Type.DefaultBinder,
                            new Type[]
                                {
                                    typeof (SecurityToken),
                                    typeof (object)
                                },
                            null);
                    }
                    else
                    {
                        //
                        // в 4.0 аргументов нет
                        //
                        _oldGetSignatureKeyDerivationLength = typeof (GostAlgorithmSuite).GetMethod(
                            "GetSignatureKeyDerivationLengthOld",
                            BindingFlags.NonPublic | BindingFlags.Instance,
                            Type.DefaultBinder,
                            new Type[]
                                {
                                    typeof (SecurityToken),
                                },
                            null);
                    }

                    if (_oldGetSignatureKeyDerivationLength == null)
                    {
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "GostAlgorithmSuite",
                                "GetSignatureKeyDerivationLength"));
                    }
                    Thread.MemoryBarrier();
                }

                return _oldGetSignatureKeyDerivationLength;
            }
        }

        /// <summary>
        /// Two-parameter replacement for the signature derivation length. It returns the derivation
        /// key length in bytes for tokens that support the dk-p-gostr3411 algorithm, and 0 for
        /// tokens that do not. Other suite types are routed to the Old overload, and version is
        /// used only on that route.
        /// </summary>
        [SecuritySafeCritical]
        internal int GetSignatureKeyDerivationLength(SecurityToken token, object version)
        {
            //
            // Необходимо трассировать все вызовы подмененного метода
            // 
            DetourTraceHelper.Call(); // отладочная трассировка в проверяемой сборке

            //
            // В случае, если вызов метода класса SecurityAlgorithmSuite не должен 
            // быть подменен, для сохранения производительности можно реализовать
            // проверку отдельно.
            // Но завершающий вариант - в виде выполнения не подмененного метода.
            // 
            object o = this;
            // Run-time check through object: a suite that is not a GostAlgorithmSuite is traced as
            // ignored and gets the Old overload's result.
            if (!(o is GostAlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                var res = GetSignatureKeyDerivationLengthOld(token, version);
                DetourTraceHelper.CallSuccess();
                return res;
            }

            if (token == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");
            }

            string galnevoFdAlgorithmUri = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411";
            // An unsupported token returns 0 directly, without the CallSuccess trace that the
            // other exits record.
            if(!CPSecurityUtils.IsSupportedAlgorithm(galnevoFdAlgorithmUri, token))
            {
                return 0;
            }
            
            // DefaultSignatureKeyDerivationLength is in bits and must be a whole number of bytes.
            // With DefaultSymmetricKeyLength at 256, 256 % 8 is 0 and this check passes. A value
            // such as 260 would throw ArgumentException carrying the Psha1KeyLengthInvalid
            // message.
            if((DefaultSignatureKeyDerivationLength % 8) != 0)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(
                    new ArgumentException(CPSR.GetString("Psha1KeyLengthInvalid", DefaultSignatureKeyDerivationLength)));
            }

            // Converts bits to bytes: 256 / 8 gives 32.
            var derLength = (int)(DefaultSignatureKeyDerivationLength / 8);
            DetourTraceHelper.CallSuccess();
            return derLength;
        }

        /// <summary>
        /// Old counterpart for the two-parameter length. It returns 0 when NormalOldCalled reports
        /// true, and otherwise traces and throws OldCalledException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        internal int GetSignatureKeyDerivationLengthOld(SecurityToken token, object version)
        {
            if(DetourHelper.NormalOldCalled())
            {
                return 0;
            }

            /* Этого быть не должно */
            var e = new OldCalledException("SecurityAlgorithmSuite.GetSignatureKeyDerivationLength");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }

        /// <summary>
        /// One-parameter replacement for the signature derivation length, with the same logic as
        /// the two-parameter form. Supported tokens get DefaultSignatureKeyDerivationLength / 8
        /// bytes (32 for 256 bits); unsupported tokens get 0; null tokens throw.
        /// </summary>
        [SecuritySafeCritical]
        internal int GetSignatureKeyDerivationLength(SecurityToken token)
        {
            //
            // Необходимо трассировать все вызовы подмененного метода
            // 
            DetourTraceHelper.Call(); // отладочная трассировка в проверяемой сборке

            //
            // В случае, если вызов метода класса SecurityAlgorithmSuite не должен 
            // быть подменен, для сохранения производительности можно реализовать
            // проверку отдельно.
            // Но завершающий вариант - в виде выполнения не подмененного метода.
            // 
            object o = this;
            // Suites of other types are routed to the one-parameter Old method and traced as
            // ignored.
            if (!(o is GostAlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                var res = GetSignatureKeyDerivationLengthOld(token);
                DetourTraceHelper.CallSuccess();
                return res;
            }

            if (token == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");
            }

            string galnevoFdAlgorithmUri = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411";
            // Unsupported tokens return 0 before the bit-length check, so the check below runs
            // only for GOST-capable tokens.
            if (!CPSecurityUtils.IsSupportedAlgorithm(galnevoFdAlgorithmUri, token))
            {
                return 0;
            }

            // Same whole-byte requirement on the bit length as in the two-parameter overload.
            if ((DefaultSignatureKeyDerivationLength % 8) != 0)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(
                    new ArgumentException(CPSR.GetString("Psha1KeyLengthInvalid", DefaultSignatureKeyDerivationLength)));
            }

            var derLength = DefaultSignatureKeyDerivationLength / 8;
            DetourTraceHelper.CallSuccess();
            return derLength;
        }

        /// <summary>
        /// One-parameter Old counterpart for the signature derivation length. It returns 0 when
        /// NormalOldCalled reports true, and otherwise traces and throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        internal int GetSignatureKeyDerivationLengthOld(SecurityToken token)
        {
            if(DetourHelper.NormalOldCalled())
            {
                return 0;
            }

            /* Этого быть не должно */
            var e = new OldCalledException("SecurityAlgorithmSuite.GetSignatureKeyDerivationLength");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }

        /// <summary>
        /// Resolves the framework's encryption key-derivation algorithm method in the same order as
        /// the signature variant: the single SecurityToken overload first, then the two-parameter
        /// overload with SecureConversationVersion. A missing version type is absorbed by the
        /// ArgumentNullException catch, and CryptographicException is thrown if neither overload is
        /// found.
        /// </summary>
        private static MethodInfo SrcGetEncryptionKeyDerivationAlgorithm
        {
            get
            {
                if (_srcGetEncryptionKeyDerivationAlgorithm != null)
                {
                    return _srcGetEncryptionKeyDerivationAlgorithm;
                }

                lock (InternalSyncObject)
                {
                    //
                    // в случае 4.0 SecureConversationVersion заменили на Token
                    //
                    _srcGetEncryptionKeyDerivationAlgorithm = OriginalType.GetMethod(
                        "GetEncryptionKeyDerivationAlgorithm",
                        BindingFlags.NonPublic | BindingFlags.Instance,
                        Type.DefaultBinder,
                        new Type[] { typeof(SecurityToken) },
                        null);
                    // True after the single-parameter attempt; set back to false below if that
                    // attempt returned null.
                    usingFramework3 = true;
                    if (_srcGetEncryptionKeyDerivationAlgorithm == null)
                    {
                        try
                        {
                            //
                            // в случае SecureConversationVersion версии .net 3.5 и менеее
                            //
                            _srcGetEncryptionKeyDerivationAlgorithm = OriginalType.GetMethod(
                                "GetEncryptionKeyDerivationAlgorithm",
                                BindingFlags.NonPublic | BindingFlags.Instance,
                                Type.DefaultBinder,
                                new Type[]
                                    {
                                        typeof (SecurityToken),
                                        OriginalType.Assembly.GetType(
                                            "System.ServiceModel.Security.SecureConversationVersion", false)
                                    },
                                null);
                        }
                        catch (ArgumentNullException)
                        {
                            // Такого типа нет
                        }
                        // Cleared whenever the single-parameter lookup failed, regardless of the
                        // outcome of the second lookup.
                        usingFramework3 = false;
                    }

                    // The "src" suffix separates this failure from the dst and old failures of the
                    // same member.
                    if (_srcGetEncryptionKeyDerivationAlgorithm == null)
                    {
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "GostAlgorithmSuite",
                                "GetEncryptionKeyDerivationAlgorithm src"));
                    }
                    Thread.MemoryBarrier();
                }

                return _srcGetEncryptionKeyDerivationAlgorithm;
            }
        }

        /// <summary>
        /// Resolves this class's encryption derivation algorithm replacement in the shape selected
        /// by usingFramework3, which SrcGetEncryptionKeyDerivationAlgorithm must have set just
        /// before.
        /// </summary>
        private static MethodInfo DstGetEncryptionKeyDerivationAlgorithm
        {
            get
            {
                if (_dstGetEncryptionKeyDerivationAlgorithm != null)
                {
                    return _dstGetEncryptionKeyDerivationAlgorithm;
                }

                lock (InternalSyncObject)
                {
                    //
                    // в случае 4.0 SecureConversationVersion заменили на Token
                    //
                    if (!usingFramework3)
                    {
                        _dstGetEncryptionKeyDerivationAlgorithm = typeof (GostAlgorithmSuite).GetMethod(
                            "GetEncryptionKeyDerivationAlgorithm",
                            BindingFlags.NonPublic | BindingFlags.Instance,
                            Type.DefaultBinder,
                            new Type[]
                                {
                                    typeof (SecurityToken),
                                    typeof (object)
                                },
                            null);
                    }
                    else
                    {
                        _dstGetEncryptionKeyDerivationAlgorithm = typeof(GostAlgorithmSuite).GetMethod(
                           "GetEncryptionKeyDerivationAlgorithm",
                           BindingFlags.NonPublic | BindingFlags.Instance,
                           Type.DefaultBinder,
                           new Type[]
                                {
                                    typeof (SecurityToken),
                                },
                           null);
                    }

                    // Thrown with the "dst" suffix when the replacement overload of the requested
                    // shape is missing.
                    if (_dstGetEncryptionKeyDerivationAlgorithm == null)
                    {
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "GostAlgorithmSuite",
                                "GetEncryptionKeyDerivationAlgorithm dst"));
                    }
                    Thread.MemoryBarrier();
                }

                return _dstGetEncryptionKeyDerivationAlgorithm;
            }
        }

        /// <summary>
        /// Resolves the encryption derivation algorithm Old counterpart in the same shape as the
        /// Dst getter, so the three MethodInfos in the detour triple agree.
        /// </summary>
        private static MethodInfo OldGetEncryptionKeyDerivationAlgorithm
        {
            get
            {
                if (_oldGetEncryptionKeyDerivationAlgorithm != null)
                {
                    return _oldGetEncryptionKeyDerivationAlgorithm;
                }

                lock (InternalSyncObject)
                {
                    //
                    // в случае 4.0 SecureConversationVersion заменили на Token
                    //
                    if (!usingFramework3)
                    {
                        _oldGetEncryptionKeyDerivationAlgorithm = typeof (GostAlgorithmSuite).GetMethod(
                            "GetEncryptionKeyDerivationAlgorithmOld",
                            BindingFlags.NonPublic | BindingFlags.Instance,
                            Type.DefaultBinder,
                            new Type[]
                                {
                                    typeof (SecurityToken),
                                    typeof (object)
                                },
                            null);
                    }
                    else
                    {
                        _oldGetEncryptionKeyDerivationAlgorithm = typeof(GostAlgorithmSuite).GetMethod(
                           "GetEncryptionKeyDerivationAlgorithmOld",
                           BindingFlags.NonPublic | BindingFlags.Instance,
                           Type.DefaultBinder,
                           new Type[]
                                {
                                    typeof (SecurityToken),
                                },
                           null);
                    }

                    // Thrown with the "old" suffix when the Old overload of the requested shape is
                    // missing.
                    if (_oldGetEncryptionKeyDerivationAlgorithm == null)
                    {
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "GostAlgorithmSuite",
                                "GetEncryptionKeyDerivationAlgorithm old"));
                    }
                    Thread.MemoryBarrier();
                }

                return _oldGetEncryptionKeyDerivationAlgorithm;
            }
        }

        /// <summary>
        /// Two-parameter replacement for the encryption derivation algorithm. Apart from the trace
        /// text it mirrors the two-parameter signature variant: it returns the dk-p-gostr3411 URI
        /// and sets the Gost2001 detour mode for supported tokens, and returns null otherwise.
        /// </summary>
        [SecurityCritical]
        internal string GetEncryptionKeyDerivationAlgorithm(SecurityToken token, object version)
        {
            DetourTraceHelper.Call(); // отладочная трассировка в проверяемой сборке

            //
            // В случае, если вызов метода класса SecurityAlgorithmSuite не должен 
            // быть подменен, для сохранения производительности можно реализовать
            // проверку отдельно.
            // Но завершающий вариант - в виде выполнения не подмененного метода.
            // 
            object o = this;
            // Other suite types are routed to the two-parameter Old method, with version passed
            // through unchanged.
            if (!(o is GostAlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                var res = GetEncryptionKeyDerivationAlgorithmOld(token, version);
                DetourTraceHelper.CallSuccess();
                return res;
            }

            //
            // определяем правильность состояния
            //
            if (token == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");
            }

            ////
            //// Нужно ли менять для переко дировки в cpext 
            //// 
            const string galnevoFdAlgorithmUri = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411";
            string galnevoFdKeyDerivationAlgorithm = null;
            // A supported token selects the GOST derivation URI and switches the detour mode to
            // Gost2001. An unsupported token leaves both unchanged and returns null.
            if (CPSecurityUtils.IsSupportedAlgorithm(galnevoFdAlgorithmUri, token))
            {
                galnevoFdKeyDerivationAlgorithm = galnevoFdAlgorithmUri;
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2001;
            }
            DetourTraceHelper.CallSuccess();
            return galnevoFdKeyDerivationAlgorithm;
        }

        /// <summary>
        /// Old counterpart of the two-parameter encryption algorithm. It returns null when
        /// NormalOldCalled reports true, and otherwise traces and throws OldCalledException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        internal string GetEncryptionKeyDerivationAlgorithmOld(SecurityToken token, object version)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }

            /* Этого быть не должно */
            var e = new OldCalledException("SecurityAlgorithmSuite.GetEncryptionKeyDerivationAlgorithm");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }

        /// <summary>
        /// One-parameter replacement for the encryption derivation algorithm. Unlike the
        /// one-parameter signature variant, it checks neither for a null token nor for token
        /// support, and it does not set GetKeyDerivationAlgorithmDetourNeeded.
        /// </summary>
        [SecurityCritical]
        internal string GetEncryptionKeyDerivationAlgorithm(SecurityToken token)
        {
            DetourTraceHelper.Call(); // отладочная трассировка в проверяемой сборке

            //
            // В случае, если вызов метода класса SecurityAlgorithmSuite не должен 
            // быть подменен, для сохранения производительности можно реализовать
            // проверку отдельно.
            // Но завершающий вариант - в виде выполнения не подмененного метода.
            // 
            object o = this;
            // Suites of other types are routed to the one-parameter Old method and traced as
            // ignored.
            if (!(o is GostAlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                var res = GetEncryptionKeyDerivationAlgorithmOld(token);
                DetourTraceHelper.CallSuccess();
                return res;
            }

            // м.б. то же, что и в SecurityAlgorithmSuite::GetEncryptionKeyDerivationAlgorithm(SecurityToken token, SecureConversationVersion version)
            var pSha1DerivationUrl = "http://schemas.xmlsoap.org/ws/2005/02/sc/dk/p_sha1"; 
            // Every GostAlgorithmSuite call that reaches this point returns the same fixed P_SHA1
            // URI, whatever the token is.
            DetourTraceHelper.CallSuccess();
            return pSha1DerivationUrl;
        }

        /// <summary>
        /// One-parameter Old counterpart of the encryption algorithm. It returns null when
        /// NormalOldCalled reports true, and otherwise traces and throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        internal string GetEncryptionKeyDerivationAlgorithmOld(SecurityToken token)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }

            /* Этого быть не должно */
            var e = new OldCalledException("SecurityAlgorithmSuite.GetEncryptionKeyDerivationAlgorithm");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }

        /// <summary>
        /// Источник, метод
        /// </summary>
        private static MethodInfo SrcGetEncryptionKeyDerivationLength
        {
            // Resolves the framework's encryption key-derivation length method: the single
            // SecurityToken overload first, then the two-parameter overload. Here usingFramework3
            // becomes false only if the two-parameter GetMethod call returns without throwing, so
            // the flag stays true when the version type is missing. In that case the field is
            // still null and the throw below follows.
            get
            {
                if (_srcGetEncryptionKeyDerivationLength != null)
                {
                    return _srcGetEncryptionKeyDerivationLength;
                }

                lock (InternalSyncObject)
                {
                    // 
                    // в 4.0 только аргумент Token
                    // 
                    _srcGetEncryptionKeyDerivationLength = OriginalType.GetMethod(
                        "GetEncryptionKeyDerivationLength",
                        BindingFlags.NonPublic | BindingFlags.Instance,
                        Type.DefaultBinder,
                        new Type[] { typeof(SecurityToken) },
                        null);
                    // True after the single-parameter attempt; it changes only inside the try
                    // block below.
                    usingFramework3 = true;
                    if (_srcGetEncryptionKeyDerivationLength == null)
                    {
                        try
                        {
                            //
                            // в 3.5 аргумент SecureConversationVersion
                            //
                            _srcGetEncryptionKeyDerivationLength = OriginalType.GetMethod(
                                "GetEncryptionKeyDerivationLength",
                                BindingFlags.NonPublic | BindingFlags.Instance,
                                Type.DefaultBinder,
                                new Type[]
                                    {
                                        typeof (SecurityToken),
                                        OriginalType.Assembly.GetType(
                                            "System.ServiceModel.Security.SecureConversationVersion", false)
                                    },
                                null);
                            // Inside the try, so it is skipped when ArgumentNullException is
                            // thrown for a missing SecureConversationVersion type.
                            usingFramework3 = false;
                        }
                        catch (ArgumentNullException)
                        {
                        }
                    }

                    // Reached with null only when neither overload exists, and then
                    // CryptographicException carries the "src" suffix.
                    if (_srcGetEncryptionKeyDerivationLength == null)
                    {
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "GostAlgorithmSuite",
                                "GetEncryptionKeyDerivationLength src"));
                    }
                    Thread.MemoryBarrier();
                }

                return _srcGetEncryptionKeyDerivationLength;
            }
        }

        /// <summary>
        /// Назначение, метод
        /// </summary>
        private static MethodInfo DstGetEncryptionKeyDerivationLength
        {
            // Resolves this class's encryption derivation length replacement in the shape selected
            // by usingFramework3. The flag must come from SrcGetEncryptionKeyDerivationLength,
            // which InitDetours evaluates first.
            get
            {
                if (_dstGetEncryptionKeyDerivationLength != null)
                {
                    return _dstGetEncryptionKeyDerivationLength;
                }

                lock (InternalSyncObject)
                {
                    //
                    // в 3.5 аргумент SecureConversationVersion
                    // 
                    if (!usingFramework3)
                    {
                        _dstGetEncryptionKeyDerivationLength = typeof (GostAlgorithmSuite).GetMethod(
                            "GetEncryptionKeyDerivationLength",
                            BindingFlags.NonPublic | BindingFlags.Instance,
                            Type.DefaultBinder,
                            new Type[]
                                {
                                    typeof (SecurityToken),
                                    typeof (object)
                                },
                            null);
                    }
                    else
                    {
                        //
                        // в 4.0 аргументов нет
                        // 
                        _dstGetEncryptionKeyDerivationLength = typeof (GostAlgorithmSuite).GetMethod(
                            "GetEncryptionKeyDerivationLength",
                            BindingFlags.NonPublic | BindingFlags.Instance,
                            Type.DefaultBinder,
                            new Type[]
                                {
                                    typeof (SecurityToken),
                                },
                            null);
                    }

                    // Thrown with the "dst" suffix when no replacement overload of the requested
                    // shape exists.
                    if (_dstGetEncryptionKeyDerivationLength == null)
                    {
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "GostAlgorithmSuite",
                                "GetEncryptionKeyDerivationLength dst"));
                    }
                    Thread.MemoryBarrier();
                }

                return _dstGetEncryptionKeyDerivationLength;
            }
        }

        /// <summary>
        /// Назначение, метод
        /// </summary>
        private static MethodInfo OldGetEncryptionKeyDerivationLength
        {
            // Resolves the encryption derivation length Old counterpart in the same shape as the
            // Dst getter, completing the detour triple.
            get
            {
                if (_oldGetEncryptionKeyDerivationLength != null)
                {
                    return _oldGetEncryptionKeyDerivationLength;
                }

                lock (InternalSyncObject)
                {
                    //
                    // в 3.5 аргумент SecureConversationVersion
                    // 
                    if (!usingFramework3)
                    {
                        _oldGetEncryptionKeyDerivationLength = typeof (GostAlgorithmSuite).GetMethod(
                            "GetEncryptionKeyDerivationLengthOld",
                            BindingFlags.NonPublic | BindingFlags.Instance,
                            Type.DefaultBinder,
                            new Type[]
                                {
                                    typeof (SecurityToken),
                                    typeof (object)
                                },
                            null);
                    }
                    else
                    {
                        //
                        // в 4.0 аргументов нет
                        // 
                        _oldGetEncryptionKeyDerivationLength = typeof (GostAlgorithmSuite).GetMethod(
                            "GetEncryptionKeyDerivationLengthOld",
                            BindingFlags.NonPublic | BindingFlags.Instance,
                            Type.DefaultBinder,
                            new Type[]
                                {
                                    typeof (SecurityToken),
                                },
                            null);
                    }

                    // Thrown with the "old" suffix when the Old overload of the requested shape is
                    // missing.
                    if (_oldGetEncryptionKeyDerivationLength == null)
                    {
                        throw new CryptographicException(
                            String.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "GostAlgorithmSuite",
                                "GetEncryptionKeyDerivationLength old"));
                    }
                    Thread.MemoryBarrier();
                }

                return _oldGetEncryptionKeyDerivationLength;
            }
        }

        /// <summary>
        /// Two-parameter replacement for the encryption derivation length. It returns
        /// DefaultEncryptionKeyDerivationLength / 8 bytes for tokens that support the
        /// dk-p-gostr3411 algorithm and 0 for other tokens; version is used only when routing to
        /// the Old overload.
        /// </summary>
        [SecurityCritical]
        internal int GetEncryptionKeyDerivationLength(SecurityToken token, object version)
        {
            //
            // Необходимо трассировать все вызовы подмененного метода
            // 
            DetourTraceHelper.Call(); // отладочная трассировка в проверяемой сборке

            //
            // В случае, если вызов метода класса SecurityAlgorithmSuite не должен 
            // быть подменен, для сохранения производительности можно реализовать
            // проверку отдельно.
            // Но завершающий вариант - в виде выполнения не подмененного метода.
            // 
            object o = this;
            // Suites of other types are routed to the two-parameter Old method and traced as
            // ignored.
            if (!(o is GostAlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                var res = GetEncryptionKeyDerivationLengthOld(token, version);
                DetourTraceHelper.CallSuccess();
                return res;
            }

            if (token == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");
            }
            
            string galnevoFdAlgorithmUri = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411";
            // Unsupported tokens return 0 without the CallSuccess trace.
            if (!CPSecurityUtils.IsSupportedAlgorithm(galnevoFdAlgorithmUri, token))
            {
                return 0;
            }
            
            // The bit length must divide by 8. DefaultEncryptionKeyDerivationLength follows
            // DefaultSymmetricKeyLength, so 256 passes.
            if((DefaultEncryptionKeyDerivationLength % 8) != 0)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(
                    new ArgumentException(CPSR.GetString("Psha1KeyLengthInvalid", DefaultEncryptionKeyDerivationLength)));
            }

            // Worked value: 256 bits / 8 gives 32 bytes. Because both derivation lengths return
            // DefaultSymmetricKeyLength, this matches the signature derivation length.
            var lengthD = (int)(DefaultEncryptionKeyDerivationLength / 8); // для CPCSP == (256/8)  // д.б. то же, что и при подписи
            DetourTraceHelper.CallSuccess();
            return lengthD;
        }

        /// <summary>
        /// Old counterpart of the two-parameter encryption length. It returns 0 when
        /// NormalOldCalled reports true, and otherwise traces and throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        internal int GetEncryptionKeyDerivationLengthOld(SecurityToken token, object version)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return 0;
            }

            /* Этого быть не должно */
            var e = new OldCalledException("SecurityAlgorithmSuite.GetEncryptionKeyDerivationLength");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }

        /// <summary>
        /// One-parameter replacement for the encryption derivation length, with the same logic as
        /// the two-parameter form. Supported tokens get 32 bytes at the current 256-bit setting;
        /// unsupported tokens get 0; null tokens throw.
        /// </summary>
        [SecurityCritical]
        internal int GetEncryptionKeyDerivationLength(SecurityToken token)
        {
            //
            // Необходимо трассировать все вызовы подмененного метода
            // 
            DetourTraceHelper.Call(); // отладочная трассировка в проверяемой сборке

            //
            // В случае, если вызов метода класса SecurityAlgorithmSuite не должен 
            // быть подменен, для сохранения производительности можно реализовать
            // проверку отдельно.
            // Но завершающий вариант - в виде выполнения не подмененного метода.
            // 
            object o = this;
            // Suites of other types are routed to the one-parameter Old method and traced as
            // ignored.
            if (!(o is GostAlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                var res = GetEncryptionKeyDerivationLengthOld(token);
                DetourTraceHelper.CallSuccess();
                return res;
            }

            if (token == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");
            }
            
            // д.б. то же, что и SecurityAlgorithmSuite::GetEncryptionKeyDerivationLength(SecurityToken token, SecureConversationVersion version)
            string galnevoFdAlgorithmUri = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411";
            // Unsupported tokens return 0 before the bit-length check runs.
            if (!CPSecurityUtils.IsSupportedAlgorithm(galnevoFdAlgorithmUri, token))
            {
                return 0;
            }

            // Whole-byte check on the bit length, as in the two-parameter overload.
            if ((DefaultEncryptionKeyDerivationLength % 8) != 0)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(
                    new ArgumentException(CPSR.GetString("Psha1KeyLengthInvalid", DefaultEncryptionKeyDerivationLength)));
            }

            var lengthD = DefaultEncryptionKeyDerivationLength / 8;
            DetourTraceHelper.CallSuccess();
            return lengthD;
        }

        /// <summary>
        /// One-parameter Old counterpart of the encryption length. It returns 0 when
        /// NormalOldCalled reports true, and otherwise traces and throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        internal int GetEncryptionKeyDerivationLengthOld(SecurityToken token)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return 0;
            }

            /* Этого быть не должно */
            var e = new OldCalledException("SecurityAlgorithmSuite.GetEncryptionKeyDerivationLength");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }

        /// <summary>
        /// A fixed transport key-wrap URI used by both instances.
        /// IsAsymmetricKeyWrapAlgorithmSupported accepts only this exact string.
        /// </summary>
        public override string DefaultAsymmetricKeyWrapAlgorithm
        {
            get
            {
                // В отличие от SecurityAlgorithmSuite.Default.DefaultAsymmetricKeyWrapAlgorithm = "http://www.w3.org/2001/04/xmlenc#rsa-oaep-mgf1p"
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001";
            }
        }

        public override string DefaultAsymmetricSignatureAlgorithm
        {
            get
            {
                // The obsolete instance reports the older signature URI and the default instance
                // the newer one. Each instance accepts only its own URI in
                // IsAsymmetricSignatureAlgorithmSupported.
                return useOldAlgorithSuite
                    ? "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411" // устаревшая
                    : "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411";
            }
        }

        /// <summary>
        /// Алгоритм, который по умолчанию используется для нормализации.
        /// </summary>
        /// <returns>Алгоритм по умолчанию SecurityAlgorithmSuite.Default.</returns>
        public override string DefaultCanonicalizationAlgorithm
        {
            get
            {
                // Delegates to SecurityAlgorithmSuite.Default, so canonicalization matches the
                // framework's default suite rather than a GOST-specific value.
                return Default.DefaultCanonicalizationAlgorithm;
            }
        }

        /// <summary>
        /// Алгоритм, который по умолчанию используется для дайджеста.
        /// </summary>
        /// <returns>Алгоритм, который по умолчанию используется для дайджеста.</returns>
        public override string DefaultDigestAlgorithm
        {
            get
            {
                // Chosen by useOldAlgorithSuite in the same way as the signature URI.
                // IsDigestAlgorithmSupported follows whichever value this returns.
                return useOldAlgorithSuite
                    ? "http://www.w3.org/2001/04/xmldsig-more#gostr3411" // устаревшая
                    : "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411";
            }
        }

        /// <summary>
        /// Алгоритм, который по умолчанию используется для шифрования.
        /// </summary>
        /// <returns>Алгоритм, который по умолчанию используется для шифрования.</returns>
        public override string DefaultEncryptionAlgorithm
        {
            get 
            {
                // A fixed block-cipher URI shared by both instances;
                // IsEncryptionAlgorithmSupported accepts only this value.
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147";
            }
        }

        /// <summary>
        /// Длина ключа в SymmetricSecurityKey, который должен быть создан, чтобы использовать алгоритм производства ключа по умолчанию.
        /// </summary>
        /// <returns>Длина ключа в SymmetricSecurityKey, который должен быть создан, чтобы использовать алгоритм производства ключа по умолчанию.</returns>
        public override int DefaultEncryptionKeyDerivationLength
        {
            get
            {
                // In bits. The length replacements divide this by 8 and throw ArgumentException if
                // it is not a multiple of 8.
                return DefaultSymmetricKeyLength; // CP5 - 256
            }
        }

        /// <summary>
        /// Длина ключа в SymmetricSecurityKey, который должен быть создан, чтобы использовать алгоритм производства ключа по умолчанию.
        /// </summary>
        /// <returns>Длина ключа в SymmetricSecurityKey, который должен быть создан, чтобы использовать алгоритм производства ключа по умолчанию.</returns>
        public override int DefaultSignatureKeyDerivationLength
        {
            get
            {
                // In bits, tied to DefaultSymmetricKeyLength just as the encryption derivation
                // length is, so both replacements return the same byte count.
                return DefaultSymmetricKeyLength; // CP5 - 256 
            }
        }

        /// <summary>
        /// Длина ключа симметричного ключа, предоставленная сервисом службы.
        /// </summary>
        /// <returns>Длина ключа по умолчанию.</returns>
        public override int DefaultSymmetricKeyLength
        {
            get
            {
                // 256 bits. This one value drives both derivation lengths (32 bytes after division
                // by 8) and the only length IsSymmetricKeyLengthSupported accepts. Any new value
                // must remain a multiple of 8.
                return 256; // CP5 - 256
            }
        }

        /// <summary>
        /// Значение URI алгоритма ключа контрактного упаковщика.
        /// </summary>
        /// <returns>Значение URI алгоритма ключа контракта упаковщика.</returns>
        public override string DefaultSymmetricKeyWrapAlgorithm
        {
            get
            {
                // A fixed symmetric key-wrap URI; IsSymmetricKeyWrapAlgorithmSupported accepts
                // only this value.
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-cp"; // CP5
            }
        }

        /// <summary>
        /// Значение URI симметричного ключа используемого по умолчанию.
        /// </summary>
        /// <returns>Используемый по умолчанию URI симметричного ключа.</returns>
        public override string DefaultSymmetricSignatureAlgorithm
        {
            get
            {
                // A fixed HMAC URI built on the GOST hash; IsSymmetricSignatureAlgorithmSupported
                // accepts only this value.
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411"; // CP5
            }
        }

        /// <summary>
        /// Returns a value that indicates an asymmetric key length is supported.
        /// </summary>
        /// <returns>true, if the specified length and algorithm.IsAsymmetricKeyLengthSupported pair is supported; otherwise, false.</returns>
        /// <param name="length">The key length.</param>
        public override bool IsAsymmetricKeyLengthSupported(int length)
        {
            // Only 512 is accepted; every other asymmetric key length, including zero and negative
            // values, returns false.
            return length == 512; // CP5
        }

        /// <summary>
        /// Значение, указывающее, что длина симметричного ключа является поддерживаемой.
        /// </summary>
        /// <returns>true, когда указанное значение length и пара алгоритма.IsSymmetricKeyLengthSupported поддерживается; в ином случае, false.</returns>
        /// <param name="length">Длина ключа.</param>
        public override bool IsSymmetricKeyLengthSupported(int length)
        {
            // Accepts exactly DefaultSymmetricKeyLength, currently 256. For example, 128 or 512
            // returns false.
            return length == DefaultSymmetricKeyLength; // CP5
        }

        /// <summary>
        /// Значение ,указывающее, что URI асимметричного алгоритма ключа упаковщика поддерживается.
        /// </summary>
        /// <returns>true, когда указанное значение алгоритма и значение алгоритма  DefaultAsymmetricKeyWrapAlgorithm совпадают; в ином случае, false.</returns>
        /// <param name="algorithm">URI алгоритма.</param>
        public override bool IsAsymmetricKeyWrapAlgorithmSupported(string algorithm)
        {
            // String == compares ordinally and case-sensitively, so only an exact match returns
            // true; a null algorithm returns false.
            return algorithm == DefaultAsymmetricKeyWrapAlgorithm; // CP5
        }

        /// <summary>
        /// Значение, указывающее, что URI асимметричного алгоритма ключа подписи является поддерживаемым.
        /// </summary>
        /// <returns>true, когда указанное значение алгоритма и посчитанное значение asymetricSignature должны совпадать; в ином случае, false.</returns>
        /// <param name="algorithm">Algorithm.</param>
        public override bool IsAsymmetricSignatureAlgorithmSupported(string algorithm)
        {
            // The result depends on the instance: BasicGostObsolete rejects the newer signature
            // URI and BasicGost rejects the older one.
            return algorithm == DefaultAsymmetricSignatureAlgorithm; // CP5
        }

        /// <summary>
        /// Значение, указывающее, что URI алгоритма дайджеста должен быть поддерживаемым.
        /// </summary>
        /// <returns>true, когда указанный алгоритм и свойство DefaultDigestAlgorithm запроса являются одинаковыми; в ином случае, false.</returns>
        /// <param name="algorithm">URI алгоритма.</param>
        public override bool IsDigestAlgorithmSupported(string algorithm)
        {
            // Compared with the instance's own digest URI, so the two shared suites accept
            // different digest URIs.
            return algorithm == DefaultDigestAlgorithm; // CP5
        }

        /// <summary>
        /// Значение, указывающее, что URI алгоритма шифрования поддерживается.
        /// </summary>
        /// <returns>true, когда указанный алгоритм и свойство DefaultEncryptionAlgorithm запроса являются одинаковыми; в ином случае, false.</returns>
        /// <param name="algorithm">URI алгоритма.</param>
        public override bool IsEncryptionAlgorithmSupported(string algorithm)
        {
            // Exact, case-sensitive match against DefaultEncryptionAlgorithm.
            return algorithm == DefaultEncryptionAlgorithm; // CP5
        }

        /// <summary>
        /// Значение, указывающее, что URI алгоритма производства шифрования ключа поддерживается.
        /// </summary>
        /// <returns>true, когда указанный алгоритм и один из алгоритмов поддержки производства запрашиваемого шифрования ключа являются одинаковыми; в ином случае, false.</returns>
        /// <param name="algorithm">URI алгоритма.</param>
        public override bool IsEncryptionKeyDerivationAlgorithmSupported(string algorithm)
        {
            // Only the dk-p-gostr3411 URI is accepted, compared exactly and case-sensitively.
            return algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411"; // CP5
        }

        /// <summary>
        /// Значение, указывающее, что URI алгоритма производства подписи ключа поддерживается.
        /// </summary>
        /// <returns>true, когда указанный алгоритм и один из алгоритмов поддерживаемых производством запрошенного подписания ключа являются одинаковыми; в ином случае, false.</returns>
        /// <param name="algorithm">URI алгоритма.</param>
        public override bool IsSignatureKeyDerivationAlgorithmSupported(string algorithm)
        {
            // Accepts the same single derivation URI as the encryption check, compared exactly.
            return algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411"; // CP5
        }

        /// <summary>
        /// Значение, указывающее, что URI алгоритма симметричного ключа упаковщика является поддерживаемым.
        /// </summary>
        /// <returns>true, когда указанное значение алгоритма и DefaultSymmetricKeyWrapAlgorithm запроса являются одинаковыми; в ином случае, false.</returns>
        /// <param name="algorithm">URI алгоритма.</param>
        public override bool IsSymmetricKeyWrapAlgorithmSupported(string algorithm)
        {
            // Exact match against DefaultSymmetricKeyWrapAlgorithm; null returns false.
            return algorithm == DefaultSymmetricKeyWrapAlgorithm; // CP5
        }

        /// <summary>
        /// Значение, указывающее, что URI симметричного алгоритма ключа подписи является поддерживаемым.
        /// </summary>
        /// <returns>true, когда указанное значение алгоритма и DefaultSymmetricSignatureAlgorithmUri являются одинаковыми; в ином случае, false.</returns>
        /// <param name="algorithm">Algorithm.</param>
        public override bool IsSymmetricSignatureAlgorithmSupported(string algorithm)
        {
            // Exact match against DefaultSymmetricSignatureAlgorithm; null returns false.
            return algorithm == DefaultSymmetricSignatureAlgorithm; // CP5
        }

        /// <summary>
        /// Protected, so outside code obtains instances through BasicGost and BasicGostObsolete or
        /// a subclass. This constructor leaves useOldAlgorithSuite false.
        /// </summary>
        protected GostAlgorithmSuite()
        {}

        /// <summary>
        /// Passing true gives the instance returned by BasicGostObsolete; passing false behaves
        /// like the parameterless constructor.
        /// </summary>
        protected GostAlgorithmSuite(bool useOldAlgorithmSuite)
        {
            useOldAlgorithSuite = useOldAlgorithmSuite;
        }

        /// <summary>
        /// Read-only view of the flag set at construction: true only for suites built with the
        /// obsolete URIs, such as BasicGostObsolete.
        /// </summary>
        public bool IsObsoleteAlgorithSuite
        {
            get
            {
                return useOldAlgorithSuite;
            }
        }

        /// <summary>
        /// Shared by all four Src/Dst/Old groups. After a successful Src lookup it is true when the
        /// single SecurityToken overload was resolved and false for the two-parameter shape. Each
        /// Src getter overwrites it, so it only means something to the Dst and Old getters read
        /// immediately after that Src getter.
        /// </summary>
        private static bool usingFramework3 = false;
        /// <summary>
        /// Backing field for InternalSyncObject, set once by CompareExchange and never cleared.
        /// </summary>
        private static object _internalSyncObject;
        /// <summary>
        /// Backing fields for the two shared suites, each written at most once through
        /// CompareExchange.
        /// </summary>
        private static SecurityAlgorithmSuite _basicGost;
        private static SecurityAlgorithmSuite _basicGostObsolete;
        /// <summary>
        /// Twelve MethodInfo caches, three per framework member: the framework method, this class's
        /// replacement and its Old counterpart. Each is assigned only inside its own getter's lock
        /// and is not reset in this class, so a successful lookup is kept for the life of the
        /// process.
        /// </summary>
        private static MethodInfo _srcGetSignatureKeyDerivationAlgorithm;
        private static MethodInfo _dstGetSignatureKeyDerivationAlgorithm;
        private static MethodInfo _oldGetSignatureKeyDerivationAlgorithm;
        private static MethodInfo _srcGetSignatureKeyDerivationLength;
        private static MethodInfo _dstGetSignatureKeyDerivationLength;
        private static MethodInfo _oldGetSignatureKeyDerivationLength;
        private static MethodInfo _srcGetEncryptionKeyDerivationAlgorithm;
        private static MethodInfo _dstGetEncryptionKeyDerivationAlgorithm;
        private static MethodInfo _oldGetEncryptionKeyDerivationAlgorithm;
        private static MethodInfo _srcGetEncryptionKeyDerivationLength;
        private static MethodInfo _dstGetEncryptionKeyDerivationLength;
        private static MethodInfo _oldGetEncryptionKeyDerivationLength;
    }
}
