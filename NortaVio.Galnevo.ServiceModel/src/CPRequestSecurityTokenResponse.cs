/*
 * Wraps an object of a non-public framework type, found by name in the assembly given by
 * MasterServiceModel.DetouredAssembly, and exposes its members through reflection. Each exposed
 * member has a static MethodInfo cache that its private accessor property fills on first use,
 * under a shared lock object, and returns on every later call. The public or internal member then
 * invokes that cached MethodInfo on the wrapped instance and casts the result. The wrapped object
 * is the only per-instance state, while the Type, the lock and every MethodInfo are static and
 * shared by all instances. If a member cannot be found, a CryptographicException carrying a
 * formatted incompatible-framework message is thrown before any call is made.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Xml;
using NortaVio.Galnevo.ServiceModel.Properties;

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// Forwards each call to the wrapped instance, so callers get the framework's own behaviour and
    /// its own exceptions, wrapped the way reflection wraps them.
    /// </summary>
    internal class CPRequestSecurityTokenResponse
    {
        /// <summary>
        /// Created lazily by InternalSyncObject and used as the lock for every lookup in this
        /// class.
        /// </summary>
        private static object _internalSyncObject;
        /// <summary>
        /// Cached framework Type. It is null until OriginalType resolves it for the first time.
        /// </summary>
        private static Type _originalType;
        /// <summary>
        /// The wrapped framework instance. It is not checked, so a null or wrong-typed object only
        /// fails later, when Invoke throws TargetException.
        /// </summary>
        private object _this;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                {
                    return _internalSyncObject;
                }

                object o = new object();
                // Only the first thread to get here stores its object. Any thread that loses the
                // race drops its own object and returns the stored one, so every caller locks on
                // the same instance.
                System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get
            {
                // This fast path skips the lock once the Type is cached.
                if (_originalType != null)
                {
                    return _originalType;
                }

                lock (InternalSyncObject)
                {
                    Assembly assembly = MasterServiceModel.DetouredAssembly;
                    // Passing true makes GetType throw when the type is absent instead of
                    // returning null, so the field is never left null after a lookup that returns
                    // normally. The field is not rechecked inside the lock, so a thread that
                    // waited repeats the lookup and stores the same Type again.
                    _originalType = assembly.GetType("System.ServiceModel.Security.RequestSecurityTokenResponse", true);
                    // The barrier orders the store before later accesses. Threads on the unlocked
                    // fast path then read a fully published value.
                    System.Threading.Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        /// <summary>
        /// These are per-member reflection caches, all null until first use. Each one is filled by
        /// the matching private property below and then never changes.
        /// </summary>
        private static MethodInfo _appliesToMethod;
        private static MethodInfo _appliesToSerializerMethod;
        private static MethodInfo _appliesToTypeMethod;
        private static MethodInfo _contextMethod;
        private static MethodInfo _getAuthenticatorMethod;
        private static MethodInfo _getIssuedTokenMethod;
        private static MethodInfo _isReceiverMethod;
        private static MethodInfo _issuedTokenBufferMethod;
        private static MethodInfo _keySizeMethod;
        private static MethodInfo _onWriteCustomAttributesMethod;
        private static MethodInfo _getRequestedSecurityTokenMethod;
        private static MethodInfo _setRequestedSecurityTokenMethod;
        private static MethodInfo _requestSecurityTokenResponseXmlMethod;
        private static MethodInfo _setIssuerEntropyMethod;
        private static MethodInfo _tokenTypeMethod;

        /// <summary>
        /// Constructor that takes the object we're wrapping.
        /// </summary>
        /// <param name="obj">Object to be wrapped.</param>
        public CPRequestSecurityTokenResponse(object obj)
        {
            _this = obj;
        }

        private static MethodInfo AppliesToMethod
        {
            get
            {
                if (_appliesToMethod != null)
                {
                    return _appliesToMethod;
                }

                lock (InternalSyncObject)
                {
                    // The NonPublic and Instance flags match only a non-public instance getter. A
                    // public or static member with this name would not be found and would lead to
                    // the exception below.
                    _appliesToMethod = OriginalType.GetMethod("get_AppliesTo", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_appliesToMethod == null)
                    {
                        // The message is built from the resource format string, the framework type
                        // name and the missing member's signature. That tells the user which
                        // member the running framework lacks.
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "RequestSecurityTokenResponse",
                                "get_AppliesTo()"
                                )
                            );
                    }
                    // This follows the same publication pattern as OriginalType. It is repeated in
                    // every accessor below.
                    System.Threading.Thread.MemoryBarrier();
                }

                return _appliesToMethod;
            }
        }

        internal object AppliesTo
        {
            get
            {
                // An empty argument array is passed because the getter takes no parameters. The
                // result is returned as a plain object, because its real type is not a public type
                // that can be named here.
                return AppliesToMethod.Invoke(_this, new object[0]);
            }
        }

        private static MethodInfo AppliesToSerializerMethod
        {
            get
            {
                if (_appliesToSerializerMethod != null)
                {
                    return _appliesToSerializerMethod;
                }

                lock (InternalSyncObject)
                {
                    _appliesToSerializerMethod = OriginalType.GetMethod("get_AppliesToSerializer", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_appliesToSerializerMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "RequestSecurityTokenResponse",
                                "get_AppliesToSerializer()"
                                )
                            );
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _appliesToSerializerMethod;
            }
        }

        internal XmlObjectSerializer AppliesToSerializer
        {
            get
            {
                // The cast throws InvalidCastException if the framework getter returns a non-null
                // object that is not an XmlObjectSerializer.
                return (XmlObjectSerializer)AppliesToSerializerMethod.Invoke(_this, new object[0]);
            }
        }

        private static MethodInfo AppliesToTypeMethod
        {
            get
            {
                if (_appliesToTypeMethod != null)
                {
                    return _appliesToTypeMethod;
                }

                lock (InternalSyncObject)
                {
                    _appliesToTypeMethod = OriginalType.GetMethod("get_AppliesToType", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_appliesToTypeMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "RequestSecurityTokenResponse",
                                "get_AppliesToType()"
                                )
                            );
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _appliesToTypeMethod;
            }
        }

        internal Type AppliesToType
        {
            get
            {
                // The framework reports a Type object. It is cast and returned without any further
                // checks.
                return (Type)AppliesToTypeMethod.Invoke(_this, new object[0]);
            }
        }

        private static MethodInfo ContextMethod
        {
            get
            {
                if (_contextMethod != null)
                {
                    return _contextMethod;
                }

                lock (InternalSyncObject)
                {
                    // Called without binding flags, GetMethod searches only public members. This
                    // differs from the private getters above, which use NonPublic.
                    _contextMethod = OriginalType.GetMethod("get_Context");
                    if (_contextMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "RequestSecurityTokenResponse",
                                "get_Context()"
                                )
                            );
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _contextMethod;
            }
        }

        public string Context
        {
            get
            {
                // The value is cast to string, and a null result passes through unchanged.
                return (string)ContextMethod.Invoke(_this, new object[0]);
            }
        }

        private static MethodInfo GetAuthenticatorMethod
        {
            get
            {
                if (_getAuthenticatorMethod != null)
                {
                    return _getAuthenticatorMethod;
                }

                lock (InternalSyncObject)
                {
                    // This looks up a non-public instance method that takes no arguments.
                    _getAuthenticatorMethod = OriginalType.GetMethod("GetAuthenticator", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_getAuthenticatorMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "RequestSecurityTokenResponse",
                                "GetAuthenticator()"
                                )
                            );
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _getAuthenticatorMethod;
            }
        }

        internal byte[] GetAuthenticator()
        {
            // The returned byte array is cast and handed to the caller as-is.
            return (byte[])GetAuthenticatorMethod.Invoke(_this, new object[0]);
        }

        private static MethodInfo GetIssuedTokenMethod
        {
            get
            {
                if (_getIssuedTokenMethod != null)
                {
                    return _getIssuedTokenMethod;
                }

                lock (InternalSyncObject)
                {
                    // This first tries the eight-parameter overload, whose last parameter is a
                    // bool. The parameter types must match exactly for GetMethod to find it.
                    _getIssuedTokenMethod = OriginalType.GetMethod("GetIssuedToken",
                        new Type[] { typeof(SecurityTokenResolver), typeof(IList<SecurityTokenAuthenticator>), typeof(SecurityKeyEntropyMode), typeof(byte[]), typeof(string), typeof(ReadOnlyCollection<IAuthorizationPolicy>), typeof(int), typeof(bool) });

                    if (_getIssuedTokenMethod == null)
                    {
                        // This falls back to the seven-parameter overload, which has no bool
                        // parameter, when the framework does not have the eight-parameter form.
                        _getIssuedTokenMethod = OriginalType.GetMethod("GetIssuedToken",
                            new Type[] { typeof(SecurityTokenResolver), typeof(IList<SecurityTokenAuthenticator>), typeof(SecurityKeyEntropyMode), typeof(byte[]), typeof(string), typeof(ReadOnlyCollection<IAuthorizationPolicy>), typeof(int) });
                    }

                    // The exception is raised only when neither overload exists. After that, the
                    // cache holds whichever overload was found.
                    if (_getIssuedTokenMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "RequestSecurityTokenResponse",
                                "GetIssuedToken(...)"
                                )
                            );
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _getIssuedTokenMethod;
            }
        }

        /// <summary>
        /// Create a GenericSecurityToken based on the serliazed XML and issuer entropy.
        /// </summary>
        /// <param name="resolver">SecurityTokenResolver for resolving wrapping tokens or cryptographic references.</param>
        /// <param name="allowedAuthenticators">Collection of allowedAuthenticators.</param>
        /// <param name="keyEntropyMode">Mode that describes how keys should be exchanged.</param>
        /// <param name="requestorEntropy">Entorpy that the requestor would like to use.</param>
        /// <param name="expectedTokenType">Expected token type (or null).</param>
        /// <param name="authorizationPolicies">AuthorizationPolicies that govern this token.</param>
        /// <param name="defaultKeySize">Default key size that was requested.</param>
        /// <param name="isBearerKeyType">Is this a bearer KeyType</param>
        /// <returns>GenericSecurityToken</returns>
        public virtual GenericXmlSecurityToken GetIssuedToken(SecurityTokenResolver resolver
                                                , IList<SecurityTokenAuthenticator> allowedAuthenticators
                                                , SecurityKeyEntropyMode keyEntropyMode
                                                , byte[] requestorEntropy
                                                , string expectedTokenType
                                                , ReadOnlyCollection<IAuthorizationPolicy> authorizationPolicies
                                                , int defaultKeySize
                                                , bool isBearerKeyType
                                                )
        {
            // Works with either overload cached by GetIssuedTokenMethod. Callers always pass
            // isBearerKeyType, even though it is dropped when only the seven-parameter form
            // exists.
            GenericXmlSecurityToken gensectoken;
            try
            {
                // Eight arguments are always tried first. If the cached method is the
                // seven-parameter overload, Invoke throws TargetParameterCountException before the
                // framework method runs.
                gensectoken = (GenericXmlSecurityToken)GetIssuedTokenMethod.Invoke(_this, new object[] { resolver, allowedAuthenticators, keyEntropyMode, requestorEntropy, expectedTokenType, authorizationPolicies, defaultKeySize, isBearerKeyType });
            }
            catch (TargetParameterCountException)
            {
                // This retries with the first seven arguments, so isBearerKeyType is ignored. On
                // such a framework every call goes through one failed Invoke before this retry.
                gensectoken = (GenericXmlSecurityToken)GetIssuedTokenMethod.Invoke(_this, new object[] { resolver, allowedAuthenticators, keyEntropyMode, requestorEntropy, expectedTokenType, authorizationPolicies, defaultKeySize });
            }

            return gensectoken;
        }

        private static MethodInfo IsReceiverMethod
        {
            get
            {
                if (_isReceiverMethod != null)
                {
                    return _isReceiverMethod;
                }

                lock (InternalSyncObject)
                {
                    // This looks up a non-public instance getter that takes no arguments.
                    _isReceiverMethod = OriginalType.GetMethod("get_IsReceiver", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_isReceiverMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "RequestSecurityTokenResponse",
                                "get_IsReceiver()"
                                )
                            );
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _isReceiverMethod;
            }
        }

        internal bool IsReceiver
        {
            get
            {
                // The result is unboxed to bool, so a null return would throw here.
                return (bool)IsReceiverMethod.Invoke(_this, new object[0]);
            }
        }

        private static MethodInfo IssuedTokenBufferMethod
        {
            get
            {
                if (_issuedTokenBufferMethod != null)
                {
                    return _issuedTokenBufferMethod;
                }

                lock (InternalSyncObject)
                {
                    // This looks up a non-public instance getter. Its return type is not public,
                    // so it is handled only as an object.
                    _issuedTokenBufferMethod = OriginalType.GetMethod("get_IssuedTokenBuffer", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_issuedTokenBufferMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "RequestSecurityTokenResponse",
                                "get_IssuedTokenBuffer()"
                                )
                            );
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _issuedTokenBufferMethod;
            }
        }

        internal object IssuedTokenBuffer
        {
            get
            {
                // The buffer object is returned untyped. Callers must use reflection or a matching
                // wrapper to use it.
                return IssuedTokenBufferMethod.Invoke(_this, new object[0]);
            }
        }

        private static MethodInfo KeySizeMethod
        {
            get
            {
                if (_keySizeMethod != null)
                {
                    return _keySizeMethod;
                }

                lock (InternalSyncObject)
                {
                    // A public getter is looked up, so no binding flags are passed.
                    _keySizeMethod = OriginalType.GetMethod("get_KeySize");
                    if (_keySizeMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "RequestSecurityTokenResponse",
                                "get_KeySize()"
                                )
                            );
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _keySizeMethod;
            }
        }

        public int KeySize
        {
            get
            {
                // The boxed result is unboxed to int.
                return (int)KeySizeMethod.Invoke(_this, new object[0]);
            }
        }

        private static MethodInfo OnWriteCustomAttributesMethod
        {
            get
            {
                if (_onWriteCustomAttributesMethod != null)
                {
                    return _onWriteCustomAttributesMethod;
                }

                lock (InternalSyncObject)
                {
                    // This looks up a non-public instance method, found by name only, that takes a
                    // single XmlWriter.
                    _onWriteCustomAttributesMethod = OriginalType.GetMethod("OnWriteCustomAttributes", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (_onWriteCustomAttributesMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "RequestSecurityTokenResponse",
                                "OnWriteCustomAttributes(XmlWriter)"
                                )
                            );
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _onWriteCustomAttributesMethod;
            }
        }

        /// <summary>
        /// Subclasses may override this method. The base version forwards the writer to the
        /// framework's own OnWriteCustomAttributes on the wrapped instance.
        /// </summary>
        protected internal virtual void OnWriteCustomAttributes(XmlWriter writer)
        {
            OnWriteCustomAttributesMethod.Invoke(_this, new object[] { writer });
        }

        private static MethodInfo GetRequestedSecurityTokenMethod
        {
            get
            {
                if (_getRequestedSecurityTokenMethod != null)
                {
                    return _getRequestedSecurityTokenMethod;
                }

                lock (InternalSyncObject)
                {
                    // The getter and the setter are cached separately. Reading the property
                    // resolves only the getter, and writing it resolves only the setter.
                    _getRequestedSecurityTokenMethod = OriginalType.GetMethod("get_RequestedSecurityToken");
                    if (_getRequestedSecurityTokenMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "RequestSecurityTokenResponse",
                                "get_RequestedSecurityToken()"
                                )
                            );
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _getRequestedSecurityTokenMethod;
            }
        }

        private static MethodInfo SetRequestedSecurityTokenMethod
        {
            get
            {
                if (_setRequestedSecurityTokenMethod != null)
                {
                    return _setRequestedSecurityTokenMethod;
                }

                lock (InternalSyncObject)
                {
                    // This looks up the public setter by name, so binding flags are not needed.
                    _setRequestedSecurityTokenMethod = OriginalType.GetMethod("set_RequestedSecurityToken");
                    if (_setRequestedSecurityTokenMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "RequestSecurityTokenResponse",
                                "set_RequestedSecurityToken(SecurityToken)"
                                )
                            );
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _setRequestedSecurityTokenMethod;
            }
        }

        public SecurityToken RequestedSecurityToken
        {
            get
            {
                return (SecurityToken)GetRequestedSecurityTokenMethod.Invoke(_this, new object[0]);
            }
            set
            {
                // The value is passed through unchanged, and the framework setter applies its own
                // rules to it.
                SetRequestedSecurityTokenMethod.Invoke(_this, new object[] { value });
            }
        }

        private static MethodInfo RequestSecurityTokenResponseXmlMethod
        {
            get
            {
                if (_requestSecurityTokenResponseXmlMethod != null)
                {
                    return _requestSecurityTokenResponseXmlMethod;
                }

                lock (InternalSyncObject)
                {
                    // A public getter is looked up. It returns the response element as XML.
                    _requestSecurityTokenResponseXmlMethod = OriginalType.GetMethod("get_RequestSecurityTokenResponseXml");
                    if (_requestSecurityTokenResponseXmlMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "RequestSecurityTokenResponse",
                                "get_RequestSecurityTokenResponseXml()"
                                )
                            );
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _requestSecurityTokenResponseXmlMethod;
            }
        }

        public XmlElement RequestSecurityTokenResponseXml
        {
            get
            {
                // The XML element comes straight from the framework object and is not copied.
                return (XmlElement)RequestSecurityTokenResponseXmlMethod.Invoke(_this, new object[0]);
            }
        }

        private static MethodInfo SetIssuerEntropyMethod
        {
            get
            {
                if (_setIssuerEntropyMethod != null)
                {
                    return _setIssuerEntropyMethod;
                }

                lock (InternalSyncObject)
                {
                    // This looks up a public method by name only, with no parameter types given.
                    _setIssuerEntropyMethod = OriginalType.GetMethod("SetIssuerEntropy");
                    if (_setIssuerEntropyMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "RequestSecurityTokenResponse",
                                "SetIssuerEntropy(byte[])"
                                )
                            );
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _setIssuerEntropyMethod;
            }
        }

        public void SetIssuerEntropy(byte[] issuerEntropy)
        {
            // The entropy array is passed to the framework method as a single argument.
            SetIssuerEntropyMethod.Invoke(_this, new object[] { issuerEntropy });
        }

        private static MethodInfo TokenTypeMethod
        {
            get
            {
                if (_tokenTypeMethod != null)
                {
                    return _tokenTypeMethod;
                }

                lock (InternalSyncObject)
                {
                    // This looks up a public getter that takes no arguments.
                    _tokenTypeMethod = OriginalType.GetMethod("get_TokenType");
                    if (_tokenTypeMethod == null)
                    {
                        throw new CryptographicException(
                            string.Format(
                                Resources.Culture,
                                Resources.Cryptography_IncompatibleFramework,
                                "RequestSecurityTokenResponse",
                                "get_TokenType()"
                                )
                            );
                    }
                    System.Threading.Thread.MemoryBarrier();
                }

                return _tokenTypeMethod;
            }
        }

        public string TokenType
        {
            get
            {
                // The token type is cast to string, and a null result passes through unchanged.
                return (string)TokenTypeMethod.Invoke(_this, new object[0]);
            }
        }

    }
}
