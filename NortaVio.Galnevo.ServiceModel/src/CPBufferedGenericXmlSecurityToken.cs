/*
 * Builds BufferedGenericXmlSecurityToken instances through reflection. OriginalType first looks
 * for the token type in the assembly that holds X509AsymmetricSecurityKey, then in
 * MasterServiceModel.DetouredAssembly, and records which one matched. XmlBufferType uses that
 * record to pick the matching XmlBuffer type, so it is only correct once OriginalType has run.
 * CtorMethod keeps that order because it reads OriginalType, as the call's receiver, before it
 * evaluates XmlBufferType in the argument array. Each lookup is cached in a static field under one
 * shared lock, and ctor invokes the cached constructor with its eight arguments.
 */
using System;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

namespace NortaVio.Galnevo.ServiceModel
{
    // Этот класс для перехватывания вызова System.ServiceModel.Security.Tokens.BufferedGenericXmlSecurityToken
    internal class CPBufferedGenericXmlSecurityToken
    {
        private static object _internalSyncObject;

        /// <summary>
        /// CompareExchange installs the new object only while the field is still null, so racing
        /// threads all return the same instance and the losers' objects are dropped.
        /// </summary>
        private static object InternalSyncObject {
            get {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object o = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// True only when the token type was found next to X509AsymmetricSecurityKey; XmlBufferType
        /// then takes System.IdentityModel.XmlBuffer instead of System.ServiceModel.XmlBuffer.
        /// </summary>
        private static bool lookUpInSystemIdentityModel = false;

        private static Type _originalType;

        /// <summary>
        /// The unlocked null test serves the cached type; under the lock the field is not tested
        /// again, so threads that both saw null each run the lookup.
        /// </summary>
        internal static Type OriginalType {
            get {
                if (_originalType != null)
                    return _originalType;
                bool lockTaken = false;
                try {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    Assembly assemblyIdModel = Assembly.GetAssembly(typeof(X509AsymmetricSecurityKey));
                    // throwOnError is false, so a miss here gives null and moves the search on;
                    // the second GetType passes true and throws TypeLoadException if the type is
                    // absent there as well.
                    _originalType = assemblyIdModel.GetType("System.ServiceModel.Security.Tokens.BufferedGenericXmlSecurityToken",
                        false);
                    if (_originalType == null) {
                        Assembly assemblySvcModel = MasterServiceModel.DetouredAssembly;
                        _originalType = assemblySvcModel.GetType("System.ServiceModel.Security.Tokens.BufferedGenericXmlSecurityToken",
                            true);
                    } else {
                        lookUpInSystemIdentityModel = true;
                    }
                    // Full fence so the stored reference is published before other threads can
                    // reach the unlocked null test.
                    Thread.MemoryBarrier();
                } finally {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _originalType;
            }
        }

        private static Type _xmlBufferType;

        /// <summary>
        /// Read this only after OriginalType; if read first, the flag is still false and the
        /// ServiceModel XmlBuffer is chosen whichever assembly holds the token type.
        /// </summary>
        internal static Type XmlBufferType {
            get {
                if (_xmlBufferType != null)
                    return _xmlBufferType;
                bool lockTaken = false;
                try {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    if (lookUpInSystemIdentityModel) {
                        Assembly assemblyIdModel = Assembly.GetAssembly(typeof(X509AsymmetricSecurityKey));
                        _xmlBufferType = assemblyIdModel.GetType("System.IdentityModel.XmlBuffer", true);
                    } else {
                        Assembly assemblySvcModel = MasterServiceModel.DetouredAssembly;
                        _xmlBufferType = assemblySvcModel.GetType("System.ServiceModel.XmlBuffer", true);
                    }
                    Thread.MemoryBarrier();
                } finally {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _xmlBufferType;
            }
        }

        private static ConstructorInfo _ctorMethod;

        /// <summary>
        /// Looks for the public instance constructor whose eight parameter types match ctor's
        /// arguments, the last being the runtime XmlBuffer type. If there is none, a
        /// CryptographicException reports an incompatible framework and the field stays null, so
        /// the next read repeats the lookup.
        /// </summary>
        private static ConstructorInfo CtorMethod {
            get {
                if (_ctorMethod != null)
                    return _ctorMethod;
                bool lockTaken = false;
                try {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    _ctorMethod = OriginalType.
                        GetConstructor(BindingFlags.Public | BindingFlags.Instance, null,
                            new Type[] {
                                typeof(XmlElement),
                                typeof(SecurityToken),
                                typeof(DateTime),
                                typeof(DateTime),
                                typeof(SecurityKeyIdentifierClause),
                                typeof(SecurityKeyIdentifierClause),
                                typeof(ReadOnlyCollection<IAuthorizationPolicy>),
                                XmlBufferType
                            }, null);
                    if (_ctorMethod == null) {
                        throw new CryptographicException(string.Format(Properties.Resources.Culture,
                            Properties.Resources.Cryptography_IncompatibleFramework,
                            "BufferedGenericXmlSecurityToken", ".ctor(...)"));
                    }
                    Thread.MemoryBarrier();
                } finally {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _ctorMethod;
            }
        }

        /// <summary>
        /// tokenXmlBuffer is typed object because its type is only known at run time; it must be an
        /// XmlBufferType instance or null for Invoke to bind it. Exceptions thrown inside the
        /// constructor reach the caller wrapped in TargetInvocationException.
        /// </summary>
        public static GenericXmlSecurityToken ctor(XmlElement tokenXml, SecurityToken proofToken, DateTime effectiveTime,
            DateTime expirationTime, SecurityKeyIdentifierClause internalTokenReference,
            SecurityKeyIdentifierClause externalTokenReference, ReadOnlyCollection<IAuthorizationPolicy> authorizationPolicies,
            object tokenXmlBuffer)
        {
            return (GenericXmlSecurityToken)
                CtorMethod.Invoke(new object[] {
                    tokenXml, proofToken, effectiveTime, expirationTime, internalTokenReference,
                    externalTokenReference, authorizationPolicies, tokenXmlBuffer
                });
        }
    }
}
