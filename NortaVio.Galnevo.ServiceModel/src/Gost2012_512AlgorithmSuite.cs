/*
 * Supplies a WCF algorithm suite with GOST 2012 512-bit defaults, and in InitDetours hands
 * DetourHelper.MakeOneDetourMethod four triples. Each triple is an internal key-derivation method
 * of the base SecurityAlgorithmSuite, a same-named replacement here, and an "Old" stub. Lazily
 * cached reflection finds each triple: the Src getter records in the shared usingFramework3 flag
 * which overload it found, and the Dst and Old getters read that flag, so Src must be read first.
 * Replacements answer only for instances of this suite and send other instances to the Old stubs.
 * They return the GOST derivation URI or a byte length taken from the 256-bit key size.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Threading;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.ServiceModel.Properties;
using NortaVio.Galnevo.Xml;

// ReSharper disable CheckNamespace
// ReSharper disable LocalVariableHidesMember

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary> 
    /// Расширение <see cref="SecurityAlgorithmSuite"/> для работы 
    /// с алгоритмами ГОСТ Р 34.10-2012 и ГОСТ Р 34.11-2012 DH-256, DH-512.
    /// <para> Параметры алгоритмов указаны в 
    /// IETF RFC 7836 и IETF RFC 7837.
    /// </para>
    /// </summary>
    public class Gost2012_512AlgorithmSuite : SecurityAlgorithmSuite
    {
        internal const String Name = "BasicGost2012_512";

        #region Fields

        /// <summary>
        /// All four triples share this flag. Each Src getter overwrites it, and after a lookup that
        /// succeeds it is true when the base method found takes only a SecurityToken and false for
        /// the token-plus-version form. The Dst and Old getters read it to pick a one- or
        /// two-parameter overload, so it reflects only the most recent Src lookup, and its initial
        /// false selects the two-parameter form.
        /// </summary>
        private static Boolean usingFramework3 = false;

        #region ~detour

        private static Object _internalSyncObject;

        /// <summary>
        /// This is the lock object for the reflection lookups, created on first use.
        /// CompareExchange stores a new Object only while the field is still null, so racing
        /// threads that each build one all return the same stored instance.
        /// </summary>
        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                {
                    return _internalSyncObject;
                }
                Object sync = new Object();
                Interlocked.CompareExchange(ref _internalSyncObject, sync, null);
                return _internalSyncObject;
            }
        }

        #endregion ~detour

        #endregion Fields

        /// <summary>
        /// This is the base type whose non-public instance methods the Src getters look up, and
        /// whose assembly supplies the version type used in the two-parameter lookups.
        /// </summary>
        internal static Type OriginalType
        {
            get { return typeof (SecurityAlgorithmSuite); }
        }

        #region Options

        #region Public

        /// <summary> Contains the default set of security algorithms to use in WS communication.
        /// </summary>
        public static SecurityAlgorithmSuite BasicGost
        {
            get
            {
                if (_basicGost != null)
                {
                    return _basicGost;
                }
                // Creates the shared instance lazily. If two threads race, both construct a suite,
                // but CompareExchange keeps only the first one stored and both return that stored
                // instance.
                SecurityAlgorithmSuite suite = new Gost2012_512AlgorithmSuite();
                Interlocked.CompareExchange(ref _basicGost, suite, null);
                return _basicGost;
            }
        }

        #endregion Public

        #region Private

        /// <summary>
        /// The constructor is protected, so outside code gets the suite through BasicGost or
        /// through a subclass.
        /// </summary>
        protected Gost2012_512AlgorithmSuite()
        {
        }

        #endregion Private

        #endregion Options

        #region Methods

        #region ~detours

        /// <summary>
        /// Argument order matters here. C# evaluates the three property arguments left to right, so
        /// each Src getter runs and sets usingFramework3 before the Dst and Old getters that read
        /// it. A failed lookup throws CryptographicException out of this method, and any triples
        /// after it are not processed.
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours()
        {
            // The start and success traces bracket the four calls. The success trace is written
            // only if all four complete without throwing.
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper.MakeOneDetourMethod(
                SrcGetSignatureKeyDerivationAlgorithm,
                DstGetSignatureKeyDerivationAlgorithm,
                OldGetSignatureKeyDerivationAlgorithm
                );
            DetourHelper.MakeOneDetourMethod(
                SrcGetSignatureKeyDerivationLength,
                DstGetSignatureKeyDerivationLength,
                OldGetSignatureKeyDerivationLength
                );
            DetourHelper.MakeOneDetourMethod(
                SrcGetEncryptionKeyDerivationAlgorithm,
                DstGetEncryptionKeyDerivationAlgorithm,
                OldGetEncryptionKeyDerivationAlgorithm
                );
            DetourHelper.MakeOneDetourMethod(
                SrcGetEncryptionKeyDerivationLength,
                DstGetEncryptionKeyDerivationLength,
                OldGetEncryptionKeyDerivationLength
                );
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // Reading SrcGetSignatureKeyDerivationAlgorithm here resolves and caches the base
            // method, and sets usingFramework3, if InitDetours has not already done so. The
            // address comes from DetourHelper.GetProcAddress for that MethodInfo.
            return DetourHelper.GetProcAddress(SrcGetSignatureKeyDerivationAlgorithm);
        }

        #endregion  ~detours

        #region GetSignatureKeyDerivationAlgorithm

        /// <summary>
        /// Holds the cached base-class method. It stays null until a lookup succeeds, so a failed
        /// lookup is retried on the next read.
        /// </summary>
        private static MethodInfo _srcGetSignatureKeyDerivationAlgorithm;

        private static MethodInfo SrcGetSignatureKeyDerivationAlgorithm
        {
            get
            {
                if (_srcGetSignatureKeyDerivationAlgorithm != null)
                {
                    return _srcGetSignatureKeyDerivationAlgorithm;
                }
                // Once the field is set, later reads return it without taking the lock. Inside the
                // lock the token-only overload is tried first and the flag is set true
                // provisionally. Only if that overload is missing is the (SecurityToken, version)
                // overload tried, and the flag cleared.
                lock (InternalSyncObject)
                {
                    // .NET Framework 3.0 SP2:
                    _srcGetSignatureKeyDerivationAlgorithm = OriginalType.GetMethod(
                        "GetSignatureKeyDerivationAlgorithm",
                        BindingFlags.Instance | BindingFlags.NonPublic,
                        null,
                        new[] {typeof (SecurityToken)},
                        null);
                    usingFramework3 = true;
                    // .NET Framework 4.0
                    if (_srcGetSignatureKeyDerivationAlgorithm == null)
                    {
                        try
                        {
                            // Assembly.GetType with throwOnError false yields null when the
                            // version type is absent. A null entry in the parameter type array
                            // makes GetMethod throw ArgumentNullException, which is swallowed so
                            // the field stays null and the check below reports the mismatch.
                            _srcGetSignatureKeyDerivationAlgorithm = OriginalType.GetMethod(
                                "GetSignatureKeyDerivationAlgorithm",
                                BindingFlags.Instance | BindingFlags.NonPublic,
                                null,
                                new[]
                                    {
                                        typeof (SecurityToken), OriginalType.Assembly.GetType(
                                            "System.ServiceModel.Security.SecureConversationVersion", false)
                                    },
                                null);
                        }
                        catch (ArgumentNullException)
                        {
                        }
                        usingFramework3 = false;
                    }
                    if (_srcGetSignatureKeyDerivationAlgorithm == null)
                    {
                        // When neither overload is found, this throws CryptographicException,
                        // passing the suite name and the lookup label to the resource message. The
                        // field is left null.
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "Gost2012_512AlgorithmSuite",
                            "GetSignatureKeyDerivationAlgorithm src"
                            ));
                    }
                    // A full memory fence after the write, so threads reading the field on the
                    // unlocked fast path see the completed assignment.
                    Thread.MemoryBarrier();
                }
                return _srcGetSignatureKeyDerivationAlgorithm;
            }
        }

        private static MethodInfo _dstGetSignatureKeyDerivationAlgorithm;

        private static MethodInfo DstGetSignatureKeyDerivationAlgorithm
        {
            get
            {
                if (_dstGetSignatureKeyDerivationAlgorithm != null)
                {
                    return _dstGetSignatureKeyDerivationAlgorithm;
                }
                lock (InternalSyncObject)
                {
                    // Picks the replacement overload whose shape matches the base method that Src
                    // found. Example: on a runtime exposing only the two-parameter base method,
                    // Src leaves the flag false and this resolves
                    // GetSignatureKeyDerivationAlgorithm(SecurityToken, Object). The version
                    // parameter is typed Object here, not as the looked-up version type.
                    if (!usingFramework3)
                    {
                        _dstGetSignatureKeyDerivationAlgorithm =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetSignatureKeyDerivationAlgorithm",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken), typeof (Object)},
                                    null);
                    }
                    else
                    {
                        _dstGetSignatureKeyDerivationAlgorithm =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetSignatureKeyDerivationAlgorithm",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken)},
                                    null);
                    }
                    if (_dstGetSignatureKeyDerivationAlgorithm == null)
                    {
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "Gost2012_512AlgorithmSuite",
                            "GetSignatureKeyDerivationAlgorithm dst"
                            ));
                    }
                    Thread.MemoryBarrier();
                }
                return _dstGetSignatureKeyDerivationAlgorithm;
            }
        }

        private static MethodInfo _oldGetSignatureKeyDerivationAlgorithm;

        private static MethodInfo OldGetSignatureKeyDerivationAlgorithm
        {
            get
            {
                if (_oldGetSignatureKeyDerivationAlgorithm != null)
                {
                    return _oldGetSignatureKeyDerivationAlgorithm;
                }
                lock (InternalSyncObject)
                {
                    // Uses the same flag-driven overload choice as the Dst getter, but for the
                    // GetSignatureKeyDerivationAlgorithmOld stubs, so the stub in the triple has
                    // the same parameter count as the base method and the replacement.
                    if (!usingFramework3)
                    {
                        _oldGetSignatureKeyDerivationAlgorithm =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetSignatureKeyDerivationAlgorithmOld",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken), typeof (Object)},
                                    null);
                    }
                    else
                    {
                        _oldGetSignatureKeyDerivationAlgorithm =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetSignatureKeyDerivationAlgorithmOld",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken)},
                                    null);
                    }
                    if (_oldGetSignatureKeyDerivationAlgorithm == null)
                    {
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "Gost2012_512AlgorithmSuite",
                            "GetSignatureKeyDerivationAlgorithm old"
                            ));
                    }
                    Thread.MemoryBarrier();
                }
                return _oldGetSignatureKeyDerivationAlgorithm;
            }
        }

        /// <summary>
        /// Token-only replacement. For this suite it rejects a null token, sets the CPSecurityUtils
        /// flag and returns the p_sha1 derivation URI constant. It does not ask
        /// IsSupportedAlgorithm about the token.
        /// </summary>
        [SecuritySafeCritical]
        internal String GetSignatureKeyDerivationAlgorithm(SecurityToken token)
        {
            DetourTraceHelper.Call();
            Object thisObject = this;
            // The test goes through an Object copy of this so the compiler does not treat it as
            // always true. When this body runs for an instance of another SecurityAlgorithmSuite
            // type, which pairing it with the base method in InitDetours permits, the call goes to
            // the Old stub and that result is returned unchanged.
            if (!(thisObject is Gost2012_512AlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                // CallIgnore is traced before the stub call and CallSuccess after it returns. If
                // the stub throws OldCalledException, CallSuccess is skipped.
                String originalResult = GetSignatureKeyDerivationAlgorithmOld(token);
                DetourTraceHelper.CallSuccess();
                return originalResult;
            }
            // The null check comes after the type test, so a null token for another suite type
            // reaches the Old stub unchecked.
            if (token == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");
            }

            // Sets the static CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded member to
            // Gost2012_512 before returning, and this is shared by every caller of that member.
            CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2012_512;
            const String pSha1DerivationUrl = "http://schemas.xmlsoap.org/ws/2005/02/sc/dk/p_sha1";

            DetourTraceHelper.CallSuccess();
            return pSha1DerivationUrl;
        }

        /// <summary>
        /// NoInlining keeps this a separate method that callers reach through its own entry point,
        /// rather than having its body copied into them. When DetourHelper.NormalOldCalled returns
        /// true the stub returns null. Otherwise it writes a critical trace and throws
        /// OldCalledException naming the base method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        [SuppressMessage("Microsoft.Security", "CA2123:OverrideLinkDemandsShouldBeIdenticalToBase",
            Justification = "Security critical as result of different framework version, but it is not dangerous.")]
        internal String GetSignatureKeyDerivationAlgorithmOld(SecurityToken token)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }

            OldCalledException oldException = new OldCalledException(
                "SecurityAlgorithmSuite.GetSignatureKeyDerivationAlgorithm");
            DetourTraceHelper.CriticalOldCalled(oldException);
            throw oldException;
        }

        /// <summary>
        /// Two-parameter replacement. For this suite a null token throws. Otherwise it returns the
        /// GOST 2012-512 derivation URI, and sets the CPSecurityUtils flag, only when
        /// CPSecurityUtils.IsSupportedAlgorithm accepts that URI for the token. The version
        /// argument is passed on only on the pass-through path and is not inspected.
        /// </summary>
        [SecuritySafeCritical]
        internal String GetSignatureKeyDerivationAlgorithm(SecurityToken token, Object version)
        {
            DetourTraceHelper.Call();
            Object thisObject = this;
            if (!(thisObject is Gost2012_512AlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                String originalResult = GetSignatureKeyDerivationAlgorithmOld(token, version);
                DetourTraceHelper.CallSuccess();
                return originalResult;
            }
            if (token == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");
            }
            const String cpxmlsecDerivationUrl = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512";
            String result;
            if (CPSecurityUtils.IsSupportedAlgorithm(cpxmlsecDerivationUrl, token))
            {
                result = cpxmlsecDerivationUrl;
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2012_512;
            }
            else
            {
                // A null result means the token does not support the GOST derivation, and the
                // CPSecurityUtils flag is left unchanged in that case.
                result = null;
            }
            DetourTraceHelper.CallSuccess();
            return result;
        }

        /// <summary>
        /// This stub has the same null-or-throw behaviour as the token-only stub, and its version
        /// argument is not used.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        [SuppressMessage("Microsoft.Security", "CA2123:OverrideLinkDemandsShouldBeIdenticalToBase",
            Justification = "Security critical as result of different framework version, but it is not dangerous.")]
        internal String GetSignatureKeyDerivationAlgorithmOld(SecurityToken token, Object version)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }

            OldCalledException oldException = new OldCalledException(
                "SecurityAlgorithmSuite.GetSignatureKeyDerivationAlgorithm");
            DetourTraceHelper.CriticalOldCalled(oldException);
            throw oldException;
        }

        #endregion GetSignatureKeyDerivationAlgorithm

        #region GetSignatureKeyDerivationLength

        private static MethodInfo _srcGetSignatureKeyDerivationLength;

        private static MethodInfo SrcGetSignatureKeyDerivationLength
        {
            get
            {
                if (_srcGetSignatureKeyDerivationLength != null)
                {
                    return _srcGetSignatureKeyDerivationLength;
                }
                lock (InternalSyncObject)
                {
                    // The order here is the reverse of the algorithm lookups. The (SecurityToken,
                    // version) overload is tried first with the flag cleared, and the token-only
                    // overload only as a fallback.
                    usingFramework3 = false;
                    // .NET Framework 4.0
                    try
                    {
                        // If the version type is absent, the null array entry makes GetMethod
                        // throw ArgumentNullException. It is swallowed, the field stays null and
                        // the token-only lookup below runs.
                        _srcGetSignatureKeyDerivationLength = OriginalType.GetMethod(
                            "GetSignatureKeyDerivationLength",
                            BindingFlags.Instance | BindingFlags.NonPublic,
                            null,
                            new[]
                                {
                                    typeof (SecurityToken), OriginalType.Assembly.GetType(
                                        "System.ServiceModel.Security.SecureConversationVersion", false)
                                },
                            null);
                    }
                    catch (ArgumentNullException)
                    {
                    }
                    // .NET Framework 3.0 SP2:
                    if (_srcGetSignatureKeyDerivationLength == null)
                    {
                        // usingFramework3 is set only when the fallback one-argument overload is
                        // found. If the first lookup succeeds, the flag stays false.
                        _srcGetSignatureKeyDerivationLength = OriginalType.GetMethod(
                            "GetSignatureKeyDerivationLength",
                            BindingFlags.Instance | BindingFlags.NonPublic,
                            null,
                            new[] {typeof (SecurityToken)},
                            null);
                        usingFramework3 = true;
                    }
                    // If the fallback also finds nothing, the flag is left true and the exception
                    // below ends the lookup with the field still null.
                    if (_srcGetSignatureKeyDerivationLength == null)
                    {
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "Gost2012_512AlgorithmSuite",
                            "GetSignatureKeyDerivationLength"
                            ));
                    }
                    Thread.MemoryBarrier();
                }
                return _srcGetSignatureKeyDerivationLength;
            }
        }

        private static MethodInfo _dstGetSignatureKeyDerivationLength;

        private static MethodInfo DstGetSignatureKeyDerivationLength
        {
            get
            {
                if (_dstGetSignatureKeyDerivationLength != null)
                {
                    return _dstGetSignatureKeyDerivationLength;
                }
                lock (InternalSyncObject)
                {
                    // Matches the replacement's parameter count to the base method through
                    // usingFramework3. Under InitDetours, that flag was just set by
                    // SrcGetSignatureKeyDerivationLength.
                    if (!usingFramework3)
                    {
                        _dstGetSignatureKeyDerivationLength =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetSignatureKeyDerivationLength",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken), typeof (Object)},
                                    null);
                    }
                    else
                    {
                        _dstGetSignatureKeyDerivationLength =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetSignatureKeyDerivationLength",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken)},
                                    null);
                    }
                    if (_dstGetSignatureKeyDerivationLength == null)
                    {
                        // The Src, Dst and Old length getters for signatures all pass the same
                        // label without a src, dst or old suffix, so the message alone does not
                        // tell which of the three lookups failed.
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "Gost2012_512AlgorithmSuite",
                            "GetSignatureKeyDerivationLength"
                            ));
                    }
                    Thread.MemoryBarrier();
                }
                return _dstGetSignatureKeyDerivationLength;
            }
        }

        private static MethodInfo _oldGetSignatureKeyDerivationLength;

        private static MethodInfo OldGetSignatureKeyDerivationLength
        {
            get
            {
                if (_oldGetSignatureKeyDerivationLength != null)
                {
                    return _oldGetSignatureKeyDerivationLength;
                }
                lock (InternalSyncObject)
                {
                    // Chooses GetSignatureKeyDerivationLengthOld with one or two parameters by the
                    // same flag, so the stub matches the base method and the replacement.
                    if (!usingFramework3)
                    {
                        _oldGetSignatureKeyDerivationLength =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetSignatureKeyDerivationLengthOld",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken), typeof (Object)},
                                    null);
                    }
                    else
                    {
                        _oldGetSignatureKeyDerivationLength =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetSignatureKeyDerivationLengthOld",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken)},
                                    null);
                    }
                    if (_oldGetSignatureKeyDerivationLength == null)
                    {
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "Gost2012_512AlgorithmSuite",
                            "GetSignatureKeyDerivationLength"
                            ));
                    }
                    Thread.MemoryBarrier();
                }
                return _oldGetSignatureKeyDerivationLength;
            }
        }

        /// <summary>
        /// Returns a length in bytes. For this suite a null token throws. A token that
        /// IsSupportedAlgorithm rejects for the GOST 2012-512 derivation yields 0, without the
        /// success trace. Otherwise the bit length is converted to bytes.
        /// </summary>
        [SecuritySafeCritical]
        internal Int32 GetSignatureKeyDerivationLength(SecurityToken token, Object version)
        {
            DetourTraceHelper.Call();
            Object thisObject = this;
            if (!(thisObject is Gost2012_512AlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                Int32 originalResult = GetSignatureKeyDerivationLengthOld(token, version);
                DetourTraceHelper.CallSuccess();
                return originalResult;
            }
            if (token == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");
            }
            if (
                !CPSecurityUtils.IsSupportedAlgorithm(
                    "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512",
                    token)
                )
            {
                return 0; // GetKeyDerivationAlgorithmDetour not setted!
            }

            // Example: DefaultSignatureKeyDerivationLength returns DefaultSymmetricKeyLength,
            // which is 256, and 256 % 8 is 0, so 32 is returned. A subclass overriding the length
            // to 250 would throw ArgumentException here, because 250 % 8 is 2.
            Int32 PsHa1KeyLength = DefaultSignatureKeyDerivationLength;
            if (PsHa1KeyLength % 8 != 0)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(
                    new ArgumentException(
                        CPSR.GetString("Psha1KeyLengthInvalid", PsHa1KeyLength)
                        ));
            }
            Int32 ret = PsHa1KeyLength / 8;

            DetourTraceHelper.CallSuccess();
            return ret;
        }

        /// <summary>
        /// Returns 0 where the algorithm stubs return null, and otherwise traces and throws
        /// OldCalledException the same way.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        [SuppressMessage("Microsoft.Security", "CA2123:OverrideLinkDemandsShouldBeIdenticalToBase",
            Justification = "Security critical as result of different framework version, but it is not dangerous.")]
        internal Int32 GetSignatureKeyDerivationLengthOld(SecurityToken token, Object version)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return 0;
            }

            OldCalledException oldException = new OldCalledException(
                "SecurityAlgorithmSuite.GetSignatureKeyDerivationLength");
            DetourTraceHelper.CriticalOldCalled(oldException);
            throw oldException;
        }

        /// <summary>
        /// Token-only twin of the overload above, with the same checks and result: 32 bytes for the
        /// 256-bit default. Its base counterpart is the one SrcGetSignatureKeyDerivationLength
        /// falls back to.
        /// </summary>
        [SecuritySafeCritical]
        internal Int32 GetSignatureKeyDerivationLength(SecurityToken token)
        {
            DetourTraceHelper.Call();
            Object thisObject = this;
            if (!(thisObject is Gost2012_512AlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                Int32 originalResult = GetSignatureKeyDerivationLengthOld(token);
                DetourTraceHelper.CallSuccess();
                return originalResult;
            }
            if (token == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");
            }
            if (
                !CPSecurityUtils.IsSupportedAlgorithm(
                    "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512",
                    token)
                )
            {
                return 0; // GetKeyDerivationAlgorithmDetour not setted!
            }

            // Same bits-to-bytes step: a value that is not a multiple of 8 throws, and otherwise
            // bits / 8 is returned.
            Int32 PsHa1KeyLength = DefaultSignatureKeyDerivationLength;
            if (PsHa1KeyLength % 8 != 0)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(
                    new ArgumentException(
                        CPSR.GetString("Psha1KeyLengthInvalid", PsHa1KeyLength)
                        ));
            }
            Int32 ret = PsHa1KeyLength / 8;

            DetourTraceHelper.CallSuccess();
            return ret;
        }

        /// <summary>
        /// Token-only stub: returns 0 when NormalOldCalled is true, otherwise traces critically and
        /// throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        [SuppressMessage("Microsoft.Security", "CA2123:OverrideLinkDemandsShouldBeIdenticalToBase",
            Justification = "Security critical as result of different framework version, but it is not dangerous.")]
        internal Int32 GetSignatureKeyDerivationLengthOld(SecurityToken token)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return 0;
            }

            OldCalledException oldException = new OldCalledException(
                "SecurityAlgorithmSuite.GetSignatureKeyDerivationLength");
            DetourTraceHelper.CriticalOldCalled(oldException);
            throw oldException;
        }

        #endregion GetSignatureKeyDerivationLength

        #region GetEncryptionKeyDerivationAlgorithm

        private static MethodInfo _srcGetEncryptionKeyDerivationAlgorithm;

        private static MethodInfo SrcGetEncryptionKeyDerivationAlgorithm
        {
            get
            {
                if (_srcGetEncryptionKeyDerivationAlgorithm != null)
                {
                    return _srcGetEncryptionKeyDerivationAlgorithm;
                }
                // Same order as the signature-algorithm lookup: the token-only overload first with
                // the flag set true, then the (SecurityToken, version) overload with the flag
                // cleared.
                lock (InternalSyncObject)
                {
                    // .NET Framework 3.0 SP2:
                    _srcGetEncryptionKeyDerivationAlgorithm = OriginalType.GetMethod(
                        "GetEncryptionKeyDerivationAlgorithm",
                        BindingFlags.Instance | BindingFlags.NonPublic,
                        null,
                        new[] {typeof (SecurityToken)},
                        null);
                    usingFramework3 = true;
                    // .NET Framework 4.0
                    if (_srcGetEncryptionKeyDerivationAlgorithm == null)
                    {
                        try
                        {
                            // A missing version type makes GetMethod throw ArgumentNullException.
                            // It is swallowed so that the null check below raises the
                            // CryptographicException.
                            _srcGetEncryptionKeyDerivationAlgorithm = OriginalType.GetMethod(
                                "GetEncryptionKeyDerivationAlgorithm",
                                BindingFlags.Instance | BindingFlags.NonPublic,
                                null,
                                new[]
                                    {
                                        typeof (SecurityToken), OriginalType.Assembly.GetType(
                                            "System.ServiceModel.Security.SecureConversationVersion", false)
                                    },
                                null);
                        }
                        catch (ArgumentNullException)
                        {
                        }
                        usingFramework3 = false;
                    }
                    if (_srcGetEncryptionKeyDerivationAlgorithm == null)
                    {
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "Gost2012_512AlgorithmSuite",
                            "GetEncryptionKeyDerivationAlgorithm src"
                            ));
                    }
                    Thread.MemoryBarrier();
                }
                return _srcGetEncryptionKeyDerivationAlgorithm;
            }
        }

        private static MethodInfo _dstGetEncryptionKeyDerivationAlgorithm;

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
                    // Same flag-driven overload choice as the other Dst getters. Under InitDetours
                    // the flag comes from the encryption-algorithm lookup just before this one.
                    if (!usingFramework3)
                    {
                        _dstGetEncryptionKeyDerivationAlgorithm =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetEncryptionKeyDerivationAlgorithm",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken), typeof (Object)},
                                    null);
                    }
                    else
                    {
                        _dstGetEncryptionKeyDerivationAlgorithm =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetEncryptionKeyDerivationAlgorithm",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken)},
                                    null);
                    }
                    if (_dstGetEncryptionKeyDerivationAlgorithm == null)
                    {
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "Gost2012_512AlgorithmSuite",
                            "GetEncryptionKeyDerivationAlgorithm dst"
                            ));
                    }
                    Thread.MemoryBarrier();
                }
                return _dstGetEncryptionKeyDerivationAlgorithm;
            }
        }

        private static MethodInfo _oldGetEncryptionKeyDerivationAlgorithm;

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
                    // Picks the matching GetEncryptionKeyDerivationAlgorithmOld overload by the
                    // flag, so the stub's parameter count matches the base method's.
                    if (!usingFramework3)
                    {
                        _oldGetEncryptionKeyDerivationAlgorithm =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetEncryptionKeyDerivationAlgorithmOld",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken), typeof (Object)},
                                    null);
                    }
                    else
                    {
                        _oldGetEncryptionKeyDerivationAlgorithm =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetEncryptionKeyDerivationAlgorithmOld",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken)},
                                    null);
                    }
                    if (_oldGetEncryptionKeyDerivationAlgorithm == null)
                    {
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "Gost2012_512AlgorithmSuite",
                            "GetEncryptionKeyDerivationAlgorithm old"
                            ));
                    }
                    Thread.MemoryBarrier();
                }
                return _oldGetEncryptionKeyDerivationAlgorithm;
            }
        }

        /// <remarks>
        /// See also 
        /// <see cref="Gost2012_512AlgorithmSuite.GetSignatureKeyDerivationAlgorithm(System.IdentityModel.Tokens.SecurityToken)"/>
        /// </remarks>
        [SecurityCritical]
        internal String GetEncryptionKeyDerivationAlgorithm(SecurityToken token, Object version)
        {
            // Mirrors the two-parameter signature version. For a non-null token it returns the
            // GOST derivation URI and sets the CPSecurityUtils flag when IsSupportedAlgorithm
            // accepts the URI, and returns null otherwise.
            DetourTraceHelper.Call();
            Object thisObject = this;
            if (!(thisObject is Gost2012_512AlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                String originalResult = GetEncryptionKeyDerivationAlgorithmOld(token, version);
                DetourTraceHelper.CallSuccess();
                return originalResult;
            }
            if (token == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");
            }
            const String cpxmlsecDerivationUrl = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512";
            String result;
            if (CPSecurityUtils.IsSupportedAlgorithm(cpxmlsecDerivationUrl, token))
            {
                result = cpxmlsecDerivationUrl;
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2012_512;
            }
            else
            {
                // A null result leaves GetKeyDerivationAlgorithmDetourNeeded untouched.
                result = null;
            }

            DetourTraceHelper.CallSuccess();
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        [SuppressMessage("Microsoft.Security", "CA2123:OverrideLinkDemandsShouldBeIdenticalToBase",
            Justification = "Security critical as result of different framework version, but it is not dangerous.")]
        internal String GetEncryptionKeyDerivationAlgorithmOld(SecurityToken token, Object version)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }

            OldCalledException oldException = new OldCalledException(
                "SecurityAlgorithmSuite.GetEncryptionKeyDerivationAlgorithm");
            DetourTraceHelper.CriticalOldCalled(oldException);
            throw oldException;
        }

        /// <summary>
        /// For this suite, returns the p_sha1 derivation URI constant for any token, null included,
        /// and leaves GetKeyDerivationAlgorithmDetourNeeded as it is. Only the type test on this
        /// decides between this constant and the Old stub.
        /// </summary>
        [SecurityCritical]
        internal String GetEncryptionKeyDerivationAlgorithm(SecurityToken token)
        {
            DetourTraceHelper.Call();
            Object thisObject = this;
            if (!(thisObject is Gost2012_512AlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                String originalResult = GetEncryptionKeyDerivationAlgorithmOld(token);
                DetourTraceHelper.CallSuccess();
                return originalResult;
            }
            const String pSha1DerivationUrl = "http://schemas.xmlsoap.org/ws/2005/02/sc/dk/p_sha1";

            DetourTraceHelper.CallSuccess();
            return pSha1DerivationUrl;
        }

        /// <summary>
        /// Returns null when NormalOldCalled is true, and otherwise traces and throws
        /// OldCalledException naming the base encryption-algorithm method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        [SuppressMessage("Microsoft.Security", "CA2123:OverrideLinkDemandsShouldBeIdenticalToBase",
            Justification = "Security critical as result of different framework version, but it is not dangerous.")]
        internal String GetEncryptionKeyDerivationAlgorithmOld(SecurityToken token)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return null;
            }

            OldCalledException oldException = new OldCalledException(
                "SecurityAlgorithmSuite.GetEncryptionKeyDerivationAlgorithm");
            DetourTraceHelper.CriticalOldCalled(oldException);
            throw oldException;
        }

        #endregion GetEncryptionKeyDerivationAlgorithm

        #region GetEncryptionKeyDerivationLength

        private static MethodInfo _srcGetEncryptionKeyDerivationLength;

        private static MethodInfo SrcGetEncryptionKeyDerivationLength
        {
            get
            {
                if (_srcGetEncryptionKeyDerivationLength != null)
                {
                    return _srcGetEncryptionKeyDerivationLength;
                }
                // The token-only overload is tried first with the flag set true. The flag is
                // cleared only inside the try, after the two-parameter GetMethod returns. So an
                // ArgumentNullException from a missing version type leaves the flag true before
                // the exception below.
                lock (InternalSyncObject)
                {
                    // .NET Framework 3.0 SP2:
                    _srcGetEncryptionKeyDerivationLength = OriginalType.GetMethod(
                        "GetEncryptionKeyDerivationLength",
                        BindingFlags.Instance | BindingFlags.NonPublic,
                        null,
                        new[] {typeof (SecurityToken)},
                        null);
                    usingFramework3 = true;
                    // .NET Framework 4.0
                    if (_srcGetEncryptionKeyDerivationLength == null)
                    {
                        try
                        {
                            _srcGetEncryptionKeyDerivationLength = OriginalType.GetMethod(
                                "GetEncryptionKeyDerivationLength",
                                BindingFlags.Instance | BindingFlags.NonPublic,
                                null,
                                new[]
                                    {
                                        typeof (SecurityToken), OriginalType.Assembly.GetType(
                                            "System.ServiceModel.Security.SecureConversationVersion", false)
                                    },
                                null);
                            usingFramework3 = false;
                        }
                        catch (ArgumentNullException)
                        {
                        }
                    }
                    // If neither overload was found, the lookup fails with CryptographicException
                    // and the field stays null, so the next read repeats it.
                    if (_srcGetEncryptionKeyDerivationLength == null)
                    {
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "Gost2012_512AlgorithmSuite",
                            "GetEncryptionKeyDerivationLength src"
                            ));
                    }
                    Thread.MemoryBarrier();
                }
                return _srcGetEncryptionKeyDerivationLength;
            }
        }

        private static MethodInfo _dstGetEncryptionKeyDerivationLength;

        private static MethodInfo DstGetEncryptionKeyDerivationLength
        {
            get
            {
                if (_dstGetEncryptionKeyDerivationLength != null)
                {
                    return _dstGetEncryptionKeyDerivationLength;
                }
                lock (InternalSyncObject)
                {
                    // Selects the encryption-length replacement with one or two parameters
                    // according to the flag set by SrcGetEncryptionKeyDerivationLength.
                    if (!usingFramework3)
                    {
                        _dstGetEncryptionKeyDerivationLength =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetEncryptionKeyDerivationLength",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken), typeof (Object)},
                                    null);
                    }
                    else
                    {
                        _dstGetEncryptionKeyDerivationLength =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetEncryptionKeyDerivationLength",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken)},
                                    null);
                    }
                    if (_dstGetEncryptionKeyDerivationLength == null)
                    {
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "Gost2012_512AlgorithmSuite",
                            "GetEncryptionKeyDerivationLength dst"
                            ));
                    }
                    Thread.MemoryBarrier();
                }
                return _dstGetEncryptionKeyDerivationLength;
            }
        }

        private static MethodInfo _oldGetEncryptionKeyDerivationLength;

        private static MethodInfo OldGetEncryptionKeyDerivationLength
        {
            get
            {
                if (_oldGetEncryptionKeyDerivationLength != null)
                {
                    return _oldGetEncryptionKeyDerivationLength;
                }
                lock (InternalSyncObject)
                {
                    // Selects the matching GetEncryptionKeyDerivationLengthOld stub by the same
                    // flag.
                    if (!usingFramework3)
                    {
                        _oldGetEncryptionKeyDerivationLength =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetEncryptionKeyDerivationLengthOld",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken), typeof (Object)},
                                    null);
                    }
                    else
                    {
                        _oldGetEncryptionKeyDerivationLength =
                            typeof (Gost2012_512AlgorithmSuite)
                                .GetMethod("GetEncryptionKeyDerivationLengthOld",
                                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                                    new[] {typeof (SecurityToken)},
                                    null);
                    }
                    if (_oldGetEncryptionKeyDerivationLength == null)
                    {
                        throw new CryptographicException(String.Format(
                            Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework,
                            "Gost2012_512AlgorithmSuite",
                            "GetEncryptionKeyDerivationLength old"
                            ));
                    }
                    Thread.MemoryBarrier();
                }
                return _oldGetEncryptionKeyDerivationLength;
            }
        }

        /// <summary>
        /// Same checks as the signature-length replacements, but based on
        /// DefaultEncryptionKeyDerivationLength. With the 256-bit default, 256 / 8 gives 32 bytes,
        /// and a token that IsSupportedAlgorithm rejects gives 0.
        /// </summary>
        [SecurityCritical]
        internal Int32 GetEncryptionKeyDerivationLength(SecurityToken token, Object version)
        {
            DetourTraceHelper.Call();
            Object thisObject = this;
            if (!(thisObject is Gost2012_512AlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                Int32 originalResult = GetEncryptionKeyDerivationLengthOld(token, version);
                DetourTraceHelper.CallSuccess();
                return originalResult;
            }
            if (token == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");
            }
            if (
                !CPSecurityUtils.IsSupportedAlgorithm(
                    "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512",
                    token)
                )
            {
                return 0; // GetKeyDerivationAlgorithmDetour not setted!
            }
            // A subclass overriding DefaultEncryptionKeyDerivationLength to a value that is not a
            // multiple of 8 makes this throw ArgumentException. For example, 100 % 8 is 4.
            Int32 PsHa1KeyLength = DefaultEncryptionKeyDerivationLength;
            if (PsHa1KeyLength % 8 != 0)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(
                    new ArgumentException(
                        CPSR.GetString("Psha1KeyLengthInvalid", PsHa1KeyLength)
                        ));
            }
            Int32 ret = PsHa1KeyLength / 8;

            DetourTraceHelper.CallSuccess();
            return ret;
        }

        /// <summary>
        /// Returns 0 when NormalOldCalled is true, and otherwise traces and throws
        /// OldCalledException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        [SuppressMessage("Microsoft.Security", "CA2123:OverrideLinkDemandsShouldBeIdenticalToBase",
            Justification = "Security critical as result of different framework version, but it is not dangerous.")]
        internal Int32 GetEncryptionKeyDerivationLengthOld(SecurityToken token, Object version)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return 0;
            }

            OldCalledException oldException = new OldCalledException(
                "SecurityAlgorithmSuite.GetEncryptionKeyDerivationLength");
            DetourTraceHelper.CriticalOldCalled(oldException);
            throw oldException;
        }

        /// <summary>
        /// Token-only twin of the encryption-length replacement above, with identical checks and
        /// the same 32-byte result for the default.
        /// </summary>
        [SecurityCritical]
        internal Int32 GetEncryptionKeyDerivationLength(SecurityToken token)
        {
            DetourTraceHelper.Call();
            Object thisObject = this;
            if (!(thisObject is Gost2012_512AlgorithmSuite))
            {
                DetourTraceHelper.CallIgnore();
                Int32 originalResult = GetEncryptionKeyDerivationLengthOld(token);
                DetourTraceHelper.CallSuccess();
                return originalResult;
            }
            if (token == null)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperArgumentNull("token");
            }
            if (
                !CPSecurityUtils.IsSupportedAlgorithm(
                    "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512",
                    token)
                )
            {
                return 0; // GetKeyDerivationAlgorithmDetour not setted!
            }
            Int32 PsHa1KeyLength = DefaultEncryptionKeyDerivationLength;
            if (PsHa1KeyLength % 8 != 0)
            {
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(
                    new ArgumentException(
                        CPSR.GetString("Psha1KeyLengthInvalid", PsHa1KeyLength)
                        ));
            }
            Int32 ret = PsHa1KeyLength / 8;

            DetourTraceHelper.CallSuccess();
            return ret;
        }

        /// <summary>
        /// Token-only encryption-length stub, with the same 0-or-throw behaviour.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        [SuppressMessage("Microsoft.Security", "CA2123:OverrideLinkDemandsShouldBeIdenticalToBase",
            Justification = "Security critical as result of different framework version, but it is not dangerous.")]
        internal Int32 GetEncryptionKeyDerivationLengthOld(SecurityToken token)
        {
            if (DetourHelper.NormalOldCalled())
            {
                return 0;
            }

            OldCalledException oldException = new OldCalledException(
                "SecurityAlgorithmSuite.GetEncryptionKeyDerivationLength");
            DetourTraceHelper.CriticalOldCalled(oldException);
            throw oldException;
        }

        #endregion GetEncryptionKeyDerivationLength

        #endregion Methods

        #region SecurityAlgorithmSuite interface

        /// <summary>
        /// The defaults below are fixed GOST 2012 algorithm URIs. The Is...Supported checks compare
        /// against these same properties, so changing a default also changes which value is
        /// accepted.
        /// </summary>
        public override String DefaultAsymmetricKeyWrapAlgorithm
        {
            get { return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512"; }
        }

        public override String DefaultAsymmetricSignatureAlgorithm
        {
            get { return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-512"; }
        }

        public override String DefaultCanonicalizationAlgorithm
        {
            // Taken from SecurityAlgorithmSuite.Default rather than fixed here, so it follows
            // whatever that suite returns.
            get { return SecurityAlgorithmSuite.Default.DefaultCanonicalizationAlgorithm; }
        }

        public override String DefaultDigestAlgorithm
        {
            get { return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512"; }
        }

        public override String DefaultEncryptionAlgorithm
        {
            get { return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gost28147"; }
        }

        /// <summary>
        /// Both derivation lengths follow DefaultSymmetricKeyLength, 256 bits, which is the value
        /// the derivation-length replacements divide by 8 to get 32 bytes.
        /// </summary>
        public override Int32 DefaultEncryptionKeyDerivationLength
        {
            get { return DefaultSymmetricKeyLength; }
        }

        public override Int32 DefaultSignatureKeyDerivationLength
        {
            get { return DefaultSymmetricKeyLength; }
        }

        /// <summary>
        /// 256 bits, and IsSymmetricKeyLengthSupported accepts only this value, so 128 or 512
        /// return false.
        /// </summary>
        public override Int32 DefaultSymmetricKeyLength
        {
            get { return 256; }
        }

        public override String DefaultSymmetricKeyWrapAlgorithm
        {
            get { return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:kw-cp"; }
        }

        public override String DefaultSymmetricSignatureAlgorithm
        {
            get { return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:hmac-gostr3411-2012-512"; }
        }

        /// <summary>
        /// Only exactly 1024 is accepted, and any other length, such as 512 or 2048, returns false.
        /// </summary>
        public override Boolean IsAsymmetricKeyLengthSupported(Int32 length)
        {
            return (length == 1024);
        }

        public override Boolean IsSymmetricKeyLengthSupported(Int32 length)
        {
            return (length == DefaultSymmetricKeyLength);
        }
        #region IsSupported

        /// <summary>
        /// Each check is an exact, case-sensitive ordinal string comparison with the matching
        /// default property, and a null algorithm returns false.
        /// </summary>
        public override Boolean IsAsymmetricKeyWrapAlgorithmSupported(String algorithm)
        {
            return algorithm == DefaultAsymmetricKeyWrapAlgorithm;
        }

        public override Boolean IsAsymmetricSignatureAlgorithmSupported(String algorithm)
        {
            return algorithm == DefaultAsymmetricSignatureAlgorithm;
        }

        public override Boolean IsDigestAlgorithmSupported(String algorithm)
        {
            return algorithm == DefaultDigestAlgorithm;
        }

        public override Boolean IsEncryptionAlgorithmSupported(String algorithm)
        {
            return algorithm == DefaultEncryptionAlgorithm;
        }

        /// <summary>
        /// Both derivation checks accept only the GOST 2012-512 derivation URI, not the p_sha1 URI
        /// that the token-only replacements return.
        /// </summary>
        public override Boolean IsEncryptionKeyDerivationAlgorithmSupported(String algorithm)
        {
            return algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512";
        }

        public override Boolean IsSignatureKeyDerivationAlgorithmSupported(String algorithm)
        {
            return algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:dk-p-gostr3411-2012-512";
        }

        public override Boolean IsSymmetricKeyWrapAlgorithmSupported(String algorithm)
        {
            return algorithm == DefaultSymmetricKeyWrapAlgorithm;
        }

        public override Boolean IsSymmetricSignatureAlgorithmSupported(String algorithm)
        {
            return algorithm == DefaultSymmetricSignatureAlgorithm;
        }

        #endregion IsSupported

        #endregion SecurityAlgorithmSuite interface

        #region Fields

        #region Public

        /// <summary>
        /// Backing field for BasicGost, written only through CompareExchange while it is still
        /// null.
        /// </summary>
        private static SecurityAlgorithmSuite _basicGost;

        #endregion Public

        #endregion Fields
    }
}
