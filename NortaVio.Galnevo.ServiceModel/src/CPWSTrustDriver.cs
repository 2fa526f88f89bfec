/*
 * Redirects two methods of the WCF WS-Trust driver so that token responses using the GOST
 * computed-key algorithm URIs in the code are written and read correctly. InitDetours resolves
 * three methods per redirect through lazily cached reflection lookups: the framework's method
 * (Src), its replacement in this class (Dst) and a stub that stands in for the original code
 * (Old). The replacements hand the work back to the Old stubs and only step in when a GOST
 * algorithm is involved. When writing, they temporarily swap the dictionary's computed-key URI.
 * When reading, they derive the proof key from the requestor and issuer entropy. All lookups share
 * one lock object, and the GetIssuedToken lookups must run in order because a static flag set by
 * the Src lookup picks the overload used by the other two.
 */
namespace NortaVio.Galnevo.ServiceModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IdentityModel.Policy;
    using System.IdentityModel.Selectors;
    using System.IdentityModel.Tokens;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Security;
    using System.Security.Cryptography;
    using System.ServiceModel.Security;
    using System.ServiceModel.Security.Tokens;
    using System.Threading;
    using System.Xml;
    using NortaVio.Galnevo.NetDetours;

    using R = NortaVio.Galnevo.ServiceModel.Properties.Resources;

    // Как делать наследование на .NET2 - отдельная история.
    internal class CPWSTrustDriver
    {
        /// <summary>
        /// The framework driver instance this wrapper stands for; DriverDictionary passes it to
        /// reflective calls when the current instance is a CPWSTrustDriver.
        /// </summary>
        private object _this;

        /// <summary>
        /// Set to true by SrcGetIssuedTokenMethod when the framework driver has no GetIssuedToken
        /// overload ending in a bool parameter. DstGetIssuedTokenMethod and OldGetIssuedTokenMethod
        /// read it, so they must be resolved after that lookup.
        /// </summary>
        static private bool usingFramework3 = false;

        /// <summary>
        /// Wraps an existing framework driver object so that its members can be reached through
        /// this class's reflective helpers.
        /// </summary>
        public CPWSTrustDriver(object obj)
        {
            _this = obj;
        }

        #region Detours implementation

        /// <summary>
        /// Lock object shared by every lazy lookup in this class, created on first use without
        /// taking a lock.
        /// </summary>
        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    object o = new object();
                    // If two threads race, CompareExchange keeps only the first object stored.
                    // Both then return that object, so all callers lock on the same instance.
                    Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Resolves the framework's nested type Driver inside WSTrust from the assembly exposed by
        /// MasterServiceModel.DetouredAssembly, and caches it.
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                // This unlocked read is the fast path. Once the field is set, later calls never
                // take the lock.
                if (_originalType != null)
                    return _originalType;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    Assembly service = MasterServiceModel.DetouredAssembly;
                    // With throwOnError set to true, Assembly.GetType throws instead of returning
                    // null when the type is absent, so the cache is never filled with null.
                    _originalType =
                        service.GetType(
                            "System.ServiceModel.Security.WSTrust+Driver", true);
                    // Makes the fully written value visible before another thread's unlocked read
                    // at the top of the getter. The same step closes every cached lookup below.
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

        /// <summary>
        /// The framework method that gets redirected. A missing method is reported as a
        /// CryptographicException naming the type and method, so an incompatible runtime fails at
        /// setup rather than later.
        /// </summary>
        private static MethodInfo SrcWriteRequestSecurityTokenResponseMethod
        {
            get
            {
                if (_srcWriteRequestSecurityTokenResponseMethod != null)
                    return _srcWriteRequestSecurityTokenResponseMethod;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    // This looks up the method by name only, so it relies on the framework type
                    // exposing a single method of that name that Type.GetMethod can find.
                    _srcWriteRequestSecurityTokenResponseMethod =
                        OriginalType.GetMethod("WriteRequestSecurityTokenResponse");
                    if (_srcWriteRequestSecurityTokenResponseMethod == null)
                        throw new CryptographicException(
                            string.Format(
                                R.Culture,
                                R.Cryptography_IncompatibleFramework,
                                "WSTrust+Driver", "WriteRequestSecurityTokenResponse"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _srcWriteRequestSecurityTokenResponseMethod;
            }
        }

        /// <summary>
        /// The replacement body in this class that framework calls are sent to once the redirect is
        /// installed.
        /// </summary>
        private static MethodInfo DstWriteRequestSecurityTokenResponseMethod
        {
            get
            {
                if (_dstWriteRequestSecurityTokenResponseMethod != null)
                    return _dstWriteRequestSecurityTokenResponseMethod;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    _dstWriteRequestSecurityTokenResponseMethod =
                        typeof(CPWSTrustDriver).GetMethod(
                            "WriteRequestSecurityTokenResponse");
                    if (_dstWriteRequestSecurityTokenResponseMethod == null)
                        throw new CryptographicException(
                            string.Format(
                                R.Culture,
                                R.Cryptography_IncompatibleFramework,
                                "CPWSTrustDriver", "WriteRequestSecurityTokenResponse"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _dstWriteRequestSecurityTokenResponseMethod;
            }
        }

        /// <summary>
        /// The stub that MakeOneDetourMethod receives as the slot for the original code. Calling it
        /// from the replacement reaches the framework behaviour.
        /// </summary>
        private static MethodInfo OldWriteRequestSecurityTokenResponseMethod
        {
            get
            {
                if (_oldWriteRequestSecurityTokenResponseMethod != null)
                    return _oldWriteRequestSecurityTokenResponseMethod;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    _oldWriteRequestSecurityTokenResponseMethod =
                        typeof(CPWSTrustDriver).GetMethod(
                            "WriteRequestSecurityTokenResponseOld");
                    if (_oldWriteRequestSecurityTokenResponseMethod == null)
                        throw new CryptographicException(
                            string.Format(
                                R.Culture,
                                R.Cryptography_IncompatibleFramework,
                                "CPWSTrustDriver",
                                "WriteRequestSecurityTokenResponseOld"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _oldWriteRequestSecurityTokenResponseMethod;
            }
        }

        /// <summary>
        /// Resolves the framework's GetIssuedToken by its exact parameter list. The response type
        /// comes from CPRequestSecurityTokenResponse.OriginalType because that type is not public.
        /// </summary>
        private static MethodInfo SrcGetIssuedTokenMethod
        {
            get
            {
                if (_srcGetIssuedTokenMethod != null)
                    return _srcGetIssuedTokenMethod;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    // First tries the nine-parameter overload whose last parameter is a bool.
                    _srcGetIssuedTokenMethod =
                        OriginalType.GetMethod(
                            "GetIssuedToken",
                            new Type[]
                                {
                                    CPRequestSecurityTokenResponse.OriginalType,
                                    typeof(SecurityTokenResolver),
                                    typeof(IList<SecurityTokenAuthenticator>),
                                    typeof(SecurityKeyEntropyMode),
                                    typeof(byte[]),
                                    typeof(string),
                                    typeof(ReadOnlyCollection<IAuthorizationPolicy>),
                                    typeof(int),
                                    typeof(bool)
                                });
                    // Falls back to the eight-parameter overload. For example, on a runtime whose
                    // driver has only the eight-parameter overload, the first lookup returns null,
                    // the second one succeeds and usingFramework3 becomes true.
                    if (_srcGetIssuedTokenMethod == null)
                    {
                        _srcGetIssuedTokenMethod =
                            OriginalType.GetMethod(
                                "GetIssuedToken",
                                new Type[]
                                    {
                                        CPRequestSecurityTokenResponse.OriginalType,
                                        typeof(SecurityTokenResolver),
                                        typeof(IList<SecurityTokenAuthenticator>),
                                        typeof(SecurityKeyEntropyMode),
                                        typeof(byte[]),
                                        typeof(string),
                                        typeof(ReadOnlyCollection<IAuthorizationPolicy>),
                                        typeof(int)
                                    });
                        // The flag is set before the second lookup is checked, so it is also true
                        // when neither overload exists; that case then throws just below.
                        usingFramework3 = true;
                    }
                    // Neither overload was found, so redirecting cannot go ahead.
                    if (_srcGetIssuedTokenMethod == null)
                        throw new CryptographicException(
                            string.Format(
                                R.Culture,
                                R.Cryptography_IncompatibleFramework,
                                "WSTrust+Driver",
                                "GetIssuedToken(RequestSecurityTokenResponse, " +
                                    "SecurityTokenResolver, ...)"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _srcGetIssuedTokenMethod;
            }
        }

        /// <summary>
        /// Chooses which of this class's two GetIssuedToken overloads replaces the framework one,
        /// so that both signatures match exactly.
        /// </summary>
        private static MethodInfo DstGetIssuedTokenMethod
        {
            get
            {
                if (_dstGetIssuedTokenMethod != null)
                    return _dstGetIssuedTokenMethod;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    // usingFramework3 is only correct here if SrcGetIssuedTokenMethod has already
                    // run. Otherwise it is still false and the nine-parameter overload is chosen.
                    if (usingFramework3)
                    {
                        _dstGetIssuedTokenMethod = typeof(CPWSTrustDriver).GetMethod("GetIssuedToken", new Type[]
                                        {
                                        CPRequestSecurityTokenResponse.OriginalType,
                                        typeof(SecurityTokenResolver),
                                        typeof(IList<SecurityTokenAuthenticator>),
                                        typeof(SecurityKeyEntropyMode),
                                        typeof(byte[]),
                                        typeof(string),
                                        typeof(ReadOnlyCollection<IAuthorizationPolicy>),
                                        typeof(int) }
                                       );
                    }
                    else
                    {
                        _dstGetIssuedTokenMethod = typeof(CPWSTrustDriver).GetMethod("GetIssuedToken", new Type[]
                                            {
                                        CPRequestSecurityTokenResponse.OriginalType,
                                        typeof(SecurityTokenResolver),
                                        typeof(IList<SecurityTokenAuthenticator>),
                                        typeof(SecurityKeyEntropyMode),
                                        typeof(byte[]),
                                        typeof(string),
                                        typeof(ReadOnlyCollection<IAuthorizationPolicy>),
                                        typeof(int),
                                        typeof(bool) }
                                               );
                    }

                    if (_dstGetIssuedTokenMethod == null)
                        throw new CryptographicException(
                            string.Format(
                                R.Culture,
                                R.Cryptography_IncompatibleFramework,
                                "CPWSTrustDriver",
                                "GetIssuedToken(RequestSecurityTokenResponse, " +
                                    "SecurityTokenResolver, ...)"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _dstGetIssuedTokenMethod;
            }
        }

        /// <summary>
        /// Chooses the GetIssuedTokenOld stub with the same signature as the framework method being
        /// replaced, using the same flag as DstGetIssuedTokenMethod.
        /// </summary>
        private static MethodInfo OldGetIssuedTokenMethod
        {
            get
            {
                if (_oldGetIssuedTokenMethod != null)
                    return _oldGetIssuedTokenMethod;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    if (usingFramework3)
                    {
                        _oldGetIssuedTokenMethod =
                            typeof(CPWSTrustDriver).GetMethod(
                                "GetIssuedTokenOld",
                                new Type[]
                                    {
                                        CPRequestSecurityTokenResponse.OriginalType,
                                        typeof(SecurityTokenResolver),
                                        typeof(IList<SecurityTokenAuthenticator>),
                                        typeof(SecurityKeyEntropyMode),
                                        typeof(byte[]),
                                        typeof(string),
                                        typeof(ReadOnlyCollection<IAuthorizationPolicy>),
                                        typeof(int)
                                    });
                    }
                    else
                    {
                        _oldGetIssuedTokenMethod =
                            typeof(CPWSTrustDriver).GetMethod(
                                "GetIssuedTokenOld",
                                new Type[]
                                    {
                                        CPRequestSecurityTokenResponse.OriginalType,
                                        typeof(SecurityTokenResolver),
                                        typeof(IList<SecurityTokenAuthenticator>),
                                        typeof(SecurityKeyEntropyMode),
                                        typeof(byte[]),
                                        typeof(string),
                                        typeof(ReadOnlyCollection<IAuthorizationPolicy>),
                                        typeof(int),
                                        typeof(bool)
                                    });
                    }

                    if (_oldGetIssuedTokenMethod == null)
                        throw new CryptographicException(
                            string.Format(
                                R.Culture,
                                R.Cryptography_IncompatibleFramework,
                                "CPWSTrustDriver",
                                "GetIssuedTokenOld(RequestSecurityTokenResponse, " +
                                    "SecurityTokenResolver, ...)"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _oldGetIssuedTokenMethod;
            }
        }

        /// <summary>
        /// Installs both redirects. C# evaluates the arguments left to right, so each Src property
        /// is resolved before its Dst and Old properties, which the usingFramework3 flag depends
        /// on.
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // Calls to the framework's WriteRequestSecurityTokenResponse go to this class's
            // version, and WriteRequestSecurityTokenResponseOld becomes the way back to the
            // original code.
            DetourHelper.MakeOneDetourMethod(
                SrcWriteRequestSecurityTokenResponseMethod,
                DstWriteRequestSecurityTokenResponseMethod,
                OldWriteRequestSecurityTokenResponseMethod);
            // Same pairing for GetIssuedToken. Any lookup failure throws before the success trace
            // below is written.
            DetourHelper.MakeOneDetourMethod(
                SrcGetIssuedTokenMethod,
                DstGetIssuedTokenMethod,
                OldGetIssuedTokenMethod);
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Returns what DetourHelper.GetProcAddress reports for the framework's
        /// WriteRequestSecurityTokenResponse, resolving that method first if it is not cached yet.
        /// </summary>
        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            return DetourHelper.GetProcAddress(SrcWriteRequestSecurityTokenResponseMethod);
        }

        #endregion Detours implementation

        #region wst Driver Metods

        /// <summary>
        /// Reflects the getter of the framework driver's DriverDictionary property, using the
        /// compiler-generated get_ name.
        /// </summary>
        private static MethodInfo DriverDictionaryMethod
        {
            get
            {
                if (_driverDictionaryMethod != null)
                    return _driverDictionaryMethod;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    _driverDictionaryMethod =
                        OriginalType.GetMethod("get_DriverDictionary");
                    if (_driverDictionaryMethod == null)
                        throw new CryptographicException(
                            string.Format(
                                R.Culture,
                                R.Cryptography_IncompatibleFramework,
                                "WSTrust+Driver", "get_DriverDictionary()"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _driverDictionaryMethod;
            }
        }

        /// <summary>
        /// Wraps the dictionary returned by the framework driver in a CPTrustDictionary, creating a
        /// new wrapper on each read.
        /// </summary>
        public CPTrustDictionary DriverDictionary
        {
            get
            {
                // When this code runs on an instance that is not a CPWSTrustDriver, such as the
                // driver whose method it replaces, that instance is used directly. A
                // CPWSTrustDriver instead forwards the object it wraps.
                object original = this;
                if (original is CPWSTrustDriver)
                    original = _this;
                return new CPTrustDictionary(
                    DriverDictionaryMethod.Invoke(original, new object[0]));
            }
        }

        private static MethodInfo GetEntropyMethod
        {
            get
            {
                if (_getEntropyMethod != null)
                    return _getEntropyMethod;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    _getEntropyMethod =
                        OriginalType.GetMethod(
                            "GetEntropy",
                            new Type[]
                                {
                                    CPRequestSecurityTokenResponse.OriginalType,
                                    typeof(SecurityTokenResolver)
                                });
                    if (_getEntropyMethod == null)
                        throw new CryptographicException(
                            string.Format(
                                R.Culture,
                                R.Cryptography_IncompatibleFramework,
                                "WSTrust+Driver",
                                "GetEntropy(RequestSecurityTokenResponse, " +
                                    "SecurityTokenResolver)"));
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _getEntropyMethod;
            }
        }

        /// <summary>
        /// Calls the framework driver's GetEntropy reflectively on the current instance, passing
        /// the response and resolver through unchanged.
        /// </summary>
        public SecurityToken GetEntropy(
            object rstr,
            SecurityTokenResolver resolver)
        {
            object[] param =
                new[]
                    {
                        rstr,
                        resolver
                    };
            // The result is cast to SecurityToken. Callers below then check whether it is a binary
            // secret or a wrapped key.
            return (SecurityToken)GetEntropyMethod.Invoke(this, param);
        }

        /// <summary>
        /// Replacement for the framework writer. Responses carrying a
        /// CPSecurityContextSecurityToken have their computed-key URI rewritten for the length of
        /// the original write. All other responses pass straight to the original code.
        /// </summary>
        [SecuritySafeCritical]
        public void WriteRequestSecurityTokenResponse(
            object rstr,
            XmlWriter xmlWriter)
        {
            DetourTraceHelper.Call();
            CPRequestSecurityTokenResponse cprstr = new CPRequestSecurityTokenResponse(rstr);
            // Anything other than a CPSecurityContextSecurityToken is written exactly as the
            // framework would write it.
            if (!(cprstr.RequestedSecurityToken is CPSecurityContextSecurityToken))
            {
                DetourTraceHelper.CallIgnore();
                WriteRequestSecurityTokenResponseOld(rstr, xmlWriter);
                DetourTraceHelper.CallSuccess();
                return;
            }
            // Read once, so that the same dictionary object is changed and then restored in
            // finally.
            CPTrustDictionary d = DriverDictionary;
            XmlDictionaryString srcCkP = null;
            bool lockTaken = false;
            try
            {
                // The lock on CPTrustDictionary.ComputedKeyUriSync serializes the swap, write and
                // restore. Any other code that takes the same lock never sees the temporary URI.
                Monitor.Enter(CPTrustDictionary.ComputedKeyUriSync, ref lockTaken);
                // Saved before any change so that finally can put it back. If this point is never
                // reached, srcCkP stays null and nothing is restored.
                srcCkP = d.Psha1ComputedKeyUri;
                CPInMemorySymmetricSecurityKey cpinmem =
                    cprstr.RequestedSecurityToken.SecurityKeys[0] as CPInMemorySymmetricSecurityKey;
                // Maps the key's hash algorithm to the computed-key URI the original writer will
                // emit. For example, a HashAlgorithm of gostr34112012-512 makes it write
                // ck-p-gostr3411-2012-512 in place of the dictionary's usual entry.
                switch (cpinmem.HashAlgorithm)
                {
                    case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411":
                        d.Psha1ComputedKeyUri = new XmlDictionaryString(srcCkP.Dictionary, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411", 0xFFFF);
                        break;
                    case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256":
                        d.Psha1ComputedKeyUri = new XmlDictionaryString(srcCkP.Dictionary, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-256", 0xFFFF);
                        break;
                    case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512":
                        d.Psha1ComputedKeyUri = new XmlDictionaryString(srcCkP.Dictionary, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-512", 0xFFFF);
                        break;
                    // Any other hash algorithm is written with the computed-key URI for the oldest
                    // GOST hash listed here.
                    default:
                        d.Psha1ComputedKeyUri = new XmlDictionaryString(srcCkP.Dictionary, "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411", 0xFFFF);
                        break;
                }
                // The framework writer reads Psha1ComputedKeyUri from the shared dictionary while
                // writing, so it has to run while the swapped value is in place.
                WriteRequestSecurityTokenResponseOld(rstr, xmlWriter);
            }
            finally
            {
                // Restores the original URI even if writing threw, then releases the lock, in that
                // order.
                if (srcCkP != null)
                    d.Psha1ComputedKeyUri = srcCkP;
                if (lockTaken)
                    Monitor.Exit(CPTrustDictionary.ComputedKeyUriSync);
            }
            DetourTraceHelper.CallSuccess();
        }

        [SecurityCritical]
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void WriteRequestSecurityTokenResponseOld(
            object rstr,
            XmlWriter xmlWriter)
        {
            // If this body itself runs, DetourHelper.NormalOldCalled decides whether to return
            // silently. Otherwise an OldCalledException naming the framework method is traced and
            // thrown.
            if (DetourHelper.NormalOldCalled()) return;
            OldCalledException ex =
                new OldCalledException("WSTrust+Driver.WriteRequestSecurityTokenResponse");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        /// <summary>
        /// Replacement for the nine-parameter framework GetIssuedToken. The original code always
        /// builds the token. When the response names one of the three GOST computed-key URIs, the
        /// token is rebuilt with a proof key derived locally.
        /// </summary>
        [SecuritySafeCritical]
        public GenericXmlSecurityToken GetIssuedToken(
            object rstr,
            SecurityTokenResolver resolver,
            IList<SecurityTokenAuthenticator> allowedAuthenticators,
            SecurityKeyEntropyMode keyEntropyMode,
            byte[] requestorEntropy,
            string expectedTokenType,
            ReadOnlyCollection<IAuthorizationPolicy> authorizationPolicies,
            int defaultKeySize,
            bool isBearerKeyType)
        {
            DetourTraceHelper.Call();
            GenericXmlSecurityToken token;
            CPRequestSecurityTokenResponse cprstr = new CPRequestSecurityTokenResponse(rstr);
            CPTrustDictionary d = DriverDictionary;
            // Collects every ComputedKey element in the driver dictionary's namespace anywhere in
            // the response XML.
            XmlNodeList xmlnl = cprstr.RequestSecurityTokenResponseXml.GetElementsByTagName(d.ComputedKey.Value, d.Namespace.Value);
            // Exactly one element with a known GOST URI is needed. With zero elements, two
            // elements, or one holding the PSHA1 URI, the response goes through the original
            // method untouched.
            if ((xmlnl.Count != 1) ||
                ((xmlnl[0].InnerText != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411") &&
                 (xmlnl[0].InnerText != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-256") &&
                 (xmlnl[0].InnerText != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-512")))
            {
                DetourTraceHelper.CallIgnore();
                token =
                    GetIssuedTokenOld(
                        rstr,
                        resolver,
                        allowedAuthenticators,
                        keyEntropyMode,
                        requestorEntropy,
                        expectedTokenType,
                        authorizationPolicies,
                        defaultKeySize,
                        isBearerKeyType
                    );
                DetourTraceHelper.CallSuccess();
                return token;
            }

            // The original result supplies the token XML, validity times, references and policies;
            // only its key is replaced below.
            token =
                GetIssuedTokenOld(
                    rstr,
                    resolver,
                    allowedAuthenticators,
                    keyEntropyMode,
                    requestorEntropy,
                    expectedTokenType,
                    authorizationPolicies,
                    defaultKeySize,
                    isBearerKeyType
                );

            // The issuer's entropy from the response. A binary secret gives its key bytes, and
            // anything else is cast to WrappedKeySecurityToken, whose wrapped key bytes are used.
            SecurityToken entropy = GetEntropy(rstr, resolver);
            byte[] bytes;
            // Any entropy token that is neither of these two types makes the cast throw
            // InvalidCastException.
            if (entropy is BinarySecretSecurityToken)
                bytes = ((BinarySecretSecurityToken)entropy).GetKeyBytes();
            else
                bytes = ((WrappedKeySecurityToken)entropy).GetWrappedKey();

            SecurityToken seckey;
            // Chooses the PRF by the computed-key URI. Each PRF takes the requestor entropy, an
            // empty byte array and the issuer bytes. It is disposed after DeriveKey, and the
            // result becomes a CPBinarySecretSecurityToken.
            switch (xmlnl[0].InnerText)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411":
                    using (PrfGost3411 pgost = new PrfGost3411(requestorEntropy, new byte[0], bytes))
                        seckey = new CPBinarySecretSecurityToken(pgost.DeriveKey());
                    break;
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-256":
                    using (PrfGost3411_2012_256 pgost = new PrfGost3411_2012_256(requestorEntropy, new byte[0], bytes))
                        seckey = new CPBinarySecretSecurityToken(pgost.DeriveKey());
                    break;
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-512":
                    using (PrfGost3411_2012_512 pgost = new PrfGost3411_2012_512(requestorEntropy, new byte[0], bytes))
                        seckey = new CPBinarySecretSecurityToken(pgost.DeriveKey());
                    break;
                default:
                    throw new CryptographicException(
                        string.Format(
                            R.Culture,
                            R.UnsupportedCryptoAlgorithm,
                            xmlnl[0].InnerText));
            }

            // Builds a new buffered token that combines the original token's fields with the
            // derived key and the issued-token buffer taken from the response wrapper.
            token =
                CPBufferedGenericXmlSecurityToken.ctor(
                    token.TokenXml,
                    seckey,
                    token.ValidFrom,
                    token.ValidTo,
                    token.InternalTokenReference,
                    token.ExternalTokenReference,
                    token.AuthorizationPolicies,
                    cprstr.IssuedTokenBuffer
                );
            DetourTraceHelper.CallSuccess();
            return token;
        }

        [SecurityCritical]
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public GenericXmlSecurityToken GetIssuedTokenOld(
            object rstr,
            SecurityTokenResolver resolver,
            IList<SecurityTokenAuthenticator> allowedAuthenticators,
            SecurityKeyEntropyMode keyEntropyMode,
            byte[] requestorEntropy,
            string expectedTokenType,
            ReadOnlyCollection<IAuthorizationPolicy> authorizationPolicies,
            int defaultKeySize,
            bool isBearerKeyType)
        {
            if (DetourHelper.NormalOldCalled()) return null;
            OldCalledException ex =
                new OldCalledException("WSTrust+Driver.GetIssuedToken");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        #endregion wst Driver Metods

        /// <summary>
        /// Eight-parameter variant without isBearerKeyType, installed in place of the
        /// nine-parameter one when usingFramework3 is true. Its steps match the overload above.
        /// </summary>
        [SecuritySafeCritical]
        public GenericXmlSecurityToken GetIssuedToken(
            object rstr,
            SecurityTokenResolver resolver,
            IList<SecurityTokenAuthenticator> allowedAuthenticators,
            SecurityKeyEntropyMode keyEntropyMode,
            byte[] requestorEntropy,
            string expectedTokenType,
            ReadOnlyCollection<IAuthorizationPolicy> authorizationPolicies,
            int defaultKeySize)
        {
            DetourTraceHelper.Call();
            GenericXmlSecurityToken token;
            CPRequestSecurityTokenResponse cprstr = new CPRequestSecurityTokenResponse(rstr);
            CPTrustDictionary d = DriverDictionary;
            // Same ComputedKey search as the nine-parameter overload, using the namespace and
            // element name from the driver dictionary.
            XmlNodeList xmlnl = cprstr.RequestSecurityTokenResponseXml.GetElementsByTagName(d.ComputedKey.Value, d.Namespace.Value);
            // Anything other than a single known GOST computed-key URI is passed to the original
            // eight-parameter method.
            if ((xmlnl.Count != 1) ||
                ((xmlnl[0].InnerText != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411") &&
                 (xmlnl[0].InnerText != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-256") &&
                 (xmlnl[0].InnerText != "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-512")))
            {
                DetourTraceHelper.CallIgnore();
                token =
                    GetIssuedTokenOld(
                        rstr,
                        resolver,
                        allowedAuthenticators,
                        keyEntropyMode,
                        requestorEntropy,
                        expectedTokenType,
                        authorizationPolicies,
                        defaultKeySize
                    );
                DetourTraceHelper.CallSuccess();
                return token;
            }

            // The original token is still built first so its metadata can be reused around the
            // derived key.
            token =
                GetIssuedTokenOld(
                    rstr,
                    resolver,
                    allowedAuthenticators,
                    keyEntropyMode,
                    requestorEntropy,
                    expectedTokenType,
                    authorizationPolicies,
                    defaultKeySize
                );

            // The entropy is read in the same way as in the nine-parameter overload: key bytes
            // from a binary secret, otherwise the wrapped key bytes.
            SecurityToken entropy = GetEntropy(rstr, resolver);
            byte[] bytes;
            if (entropy is BinarySecretSecurityToken)
                bytes = ((BinarySecretSecurityToken)entropy).GetKeyBytes();
            else
                bytes = ((WrappedKeySecurityToken)entropy).GetWrappedKey();

            SecurityToken seckey;
            switch (xmlnl[0].InnerText)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411":
                    using (PrfGost3411 pgost = new PrfGost3411(requestorEntropy, new byte[0], bytes))
                        seckey = new CPBinarySecretSecurityToken(pgost.DeriveKey());
                    break;
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-256":
                    using (PrfGost3411_2012_256 pgost = new PrfGost3411_2012_256(requestorEntropy, new byte[0], bytes))
                        seckey = new CPBinarySecretSecurityToken(pgost.DeriveKey());
                    break;
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-512":
                    using (PrfGost3411_2012_512 pgost = new PrfGost3411_2012_512(requestorEntropy, new byte[0], bytes))
                        seckey = new CPBinarySecretSecurityToken(pgost.DeriveKey());
                    break;
                default:
                    throw new CryptographicException(
                        string.Format(R.Culture,
                                      R.UnsupportedCryptoAlgorithm,
                                      xmlnl[0].InnerText));
            }

            // The returned token carries the derived key and the response's issued-token buffer,
            // while its XML, validity and references come from the original token.
            token =
                CPBufferedGenericXmlSecurityToken.ctor(
                    token.TokenXml,
                    seckey,
                    token.ValidFrom,
                    token.ValidTo,
                    token.InternalTokenReference,
                    token.ExternalTokenReference,
                    token.AuthorizationPolicies,
                    cprstr.IssuedTokenBuffer
                );
            DetourTraceHelper.CallSuccess();
            return token;
        }

        [SecurityCritical]
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public GenericXmlSecurityToken GetIssuedTokenOld(
            object rstr,
            SecurityTokenResolver resolver,
            IList<SecurityTokenAuthenticator> allowedAuthenticators,
            SecurityKeyEntropyMode keyEntropyMode,
            byte[] requestorEntropy,
            string expectedTokenType,
            ReadOnlyCollection<IAuthorizationPolicy> authorizationPolicies,
            int defaultKeySize)
        {
            // If this body runs, it returns null when NormalOldCalled allows it. Otherwise it
            // traces and throws OldCalledException.
            if (DetourHelper.NormalOldCalled()) return null;
            OldCalledException ex =
                new OldCalledException("WSTrust+Driver.GetIssuedToken");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        private object standardsManager;
        /// <summary>
        /// Lazily filled caches for the reflective properties above. Each is set inside the lock on
        /// InternalSyncObject and read without it once filled.
        /// </summary>
        private static object _internalSyncObject;
        private static Type _originalType;
        private static MethodInfo _srcWriteRequestSecurityTokenResponseMethod;
        private static MethodInfo _dstWriteRequestSecurityTokenResponseMethod;
        private static MethodInfo _oldWriteRequestSecurityTokenResponseMethod;
        private static MethodInfo _srcGetIssuedTokenMethod;
        private static MethodInfo _dstGetIssuedTokenMethod;
        private static MethodInfo _oldGetIssuedTokenMethod;
        private static MethodInfo _driverDictionaryMethod;
        private static MethodInfo _getEntropyMethod;
    }
}
