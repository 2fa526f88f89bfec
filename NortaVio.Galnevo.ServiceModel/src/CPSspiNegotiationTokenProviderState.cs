/*
 * Reaches the framework's internal SspiNegotiationTokenProviderState and its base
 * IssuanceTokenProviderState through reflection on MasterServiceModel.DetouredAssembly, and
 * supplies a replacement for the constructor that takes an ISspiNegotiation. InitDetours passes
 * three members to DetourHelper: the framework constructor, the private object-taking constructor
 * here, and ctorOld. That constructor picks a GOST hash for the framework's private
 * negotiationDigest field, using the TLS client certificate or a per-thread override. Each Type,
 * ConstructorInfo, MethodInfo and FieldInfo is resolved on first use under one shared lock and
 * cached in a static field. Instance members go through That, which targets either this object or
 * a wrapped framework object, so the same accessors serve both uses.
 */
using System;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.IdentityModel.Tokens;
using System.Runtime.CompilerServices;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPSspiNegotiationTokenProviderState
    {
        /// <summary>
        /// Lock object shared by all the lazy accessors in this class; it is created on demand by
        /// InternalSyncObject rather than at type initialization.
        /// </summary>
        private static object _internalSyncObject;
        /// <summary>
        /// Per-thread override for the digest choice in the replacement constructor. Gost2001,
        /// Gost2012_256 or Gost2012_512 force the matching hash even without a matching client
        /// certificate, while None leaves the choice to the certificate. It is read only when the
        /// negotiation converts to a TLS one.
        /// </summary>
        [ThreadStatic]
        internal static GostCPSspiNegotiationDetour IsCtorDetourNeeded = GostCPSspiNegotiationDetour.None;

        /// <summary>
        /// Several threads may each build an object at once. Interlocked.CompareExchange stores
        /// only the first, and every caller returns the stored field, so all of them lock on the
        /// same instance.
        /// </summary>
        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object obj = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Resolves the framework type by its full name. The first null check runs without the lock
        /// as a fast path. GetType with throwOnError true raises an exception instead of returning
        /// null, so a failed lookup leaves the cache empty and the next call tries again.
        /// </summary>
        internal static Type OriginalType
        {
            get
            {
                if ((Type)null != _originalType)
                    return _originalType;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    var asm = MasterServiceModel.DetouredAssembly;
                    _originalType = asm.GetType("System.ServiceModel.Security.SspiNegotiationTokenProviderState", true);
                    // Full fence after the cache write, so readers on the unlocked fast path see
                    // the stored reference.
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


        /// <summary>
        /// Base type of the framework class; SetServiceToken is looked up here rather than on
        /// OriginalType.
        /// </summary>
        internal static Type BaseType
        {
            get
            {
                if ((Type)null != _baseType)
                    return _baseType;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    var asm = MasterServiceModel.DetouredAssembly;
                    _baseType = asm.GetType("System.ServiceModel.Security.IssuanceTokenProviderState", true);
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _baseType;
            }
        }


        private static System.Type _originalType;
        private static System.Type _baseType;

        //internal CPSspiNegotiationTokenProviderState(ISspiNegotiation sspiNegotiation)
        private static ConstructorInfo _srcConstructor;
        /// <summary>
        /// Framework constructor to be replaced; its single parameter type comes from
        /// CPISspiNegotiation.OriginalType. GetConstructor with only a type array searches public
        /// instance constructors. No match means the loaded framework lacks this overload, and it
        /// is reported as a CryptographicException with the incompatible-framework message.
        /// </summary>
        private static ConstructorInfo SrcConstructor
        {
            get
            {
                if ((ConstructorInfo)null != _srcConstructor)
                    return _srcConstructor;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    _srcConstructor = OriginalType.GetConstructor(new Type[] { CPISspiNegotiation.OriginalType });
                    if ((ConstructorInfo)null == _srcConstructor)
                    {
                        throw new CryptographicException(String.Format(Properties.Resources.Culture,
                                                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                                                       "SspiNegotiationTokenProviderState",
                                                                       ".ctor(ISspiNegotiation)"));
                    }
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _srcConstructor;
            }
        }

        private static ConstructorInfo _dstConstructor;
        /// <summary>
        /// Replacement constructor: the instance constructor of this class whose only parameter is
        /// object. That matches the private constructor below, not the two-argument wrapper
        /// constructor.
        /// </summary>
        private static ConstructorInfo DstConstructor
        {
            get
            {
                if ((ConstructorInfo)null != _dstConstructor)
                    return _dstConstructor;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    _dstConstructor = typeof(CPSspiNegotiationTokenProviderState).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[] { typeof(object) }, null);
                    if ((ConstructorInfo)null == _dstConstructor)
                    {
                        throw new InvalidOperationException("Cannot find specific constructor");
                    }
                    Thread.MemoryBarrier();

                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _dstConstructor;
            }
        }

        private static MethodInfo _oldCtorMethod;
        /// <summary>
        /// ctorOld is found by name with default binding flags, which match only public members, so
        /// ctorOld must stay public for this lookup to succeed.
        /// </summary>
        private static MethodInfo OldCtorMethod
        {
            get
            {
                if ((MethodInfo)null != _oldCtorMethod)
                    return _oldCtorMethod;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    _oldCtorMethod = typeof(CPSspiNegotiationTokenProviderState).GetMethod("ctorOld");
                    if ((MethodInfo)null == _oldCtorMethod)
                    {
                        throw new InvalidOperationException("Cannot find ctorOld");
                    }
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _oldCtorMethod;
            }
        }

        /// <summary>
        /// The three reflection properties are resolved while the arguments are evaluated. An
        /// incompatible framework therefore throws before DetourHelper.MakeOneDetourMethod is
        /// reached, and the success trace is written only if that call returns.
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper.MakeOneDetourMethod(SrcConstructor, DstConstructor, OldCtorMethod);
            DetourTraceHelper.InfoInitDetourAssemblySuccess();

        }

        /// <summary>
        /// Asks DetourHelper for the address tied to the framework constructor; SrcConstructor
        /// resolves that constructor first and throws on an incompatible framework.
        /// </summary>
        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            return (DetourHelper.GetProcAddress(SrcConstructor));
        }


        /// <summary>
        /// Replacement for the framework constructor. Every path calls ctorOld exactly once. The
        /// GOST paths then assign negotiationDigest, so the chosen hash is the field's value when
        /// construction ends.
        /// </summary>
        [SecuritySafeCritical]
        private CPSspiNegotiationTokenProviderState(object sspiNegotiation)
        {
            DetourTraceHelper.Call();
            // The raw negotiation is wrapped so it can be asked for its TLS form. A null result
            // means the negotiation is not TLS, and then both the certificate and the per-thread
            // override are ignored.
            CPISspiNegotiation cpiSspiNegotiation = new CPISspiNegotiation(sspiNegotiation);
            var tlsSspiNegotiation = cpiSspiNegotiation.ToTlsSspiNegotiation();
            if (tlsSspiNegotiation != null)
            {
                var clientCertificate2 = tlsSspiNegotiation.ClientCertificate;
                // && binds tighter than ||, so each test reads as: the certificate is present and
                // of that GOST kind, or the override equals that kind. Branches are tried in
                // order. A GOST 2001 certificate with the override set to Gost2012_512 still takes
                // this first branch and gets Gost3411.
                if (clientCertificate2 != null && CryptoHelper.IsGostCertificate(clientCertificate2) ||
                        (GostCPSspiNegotiationDetour.Gost2001 == IsCtorDetourNeeded))
                {
                    ctorOld(sspiNegotiation);
                    // Assigned after ctorOld, so this hash replaces whatever the field held after
                    // that call.
                    this.negotiationDigest = Gost3411.Create();
                    DetourTraceHelper.CallSuccess();
                }
                else if (clientCertificate2 != null && CryptoHelper.IsGost2012_256Certificate(clientCertificate2) ||
                        (GostCPSspiNegotiationDetour.Gost2012_256 == IsCtorDetourNeeded))
                {
                    ctorOld(sspiNegotiation);
                    this.negotiationDigest = Gost3411_2012_256.Create();
                    DetourTraceHelper.CallSuccess();
                }
                else if (clientCertificate2 != null && CryptoHelper.IsGost2012_512Certificate(clientCertificate2)
                      || (GostCPSspiNegotiationDetour.Gost2012_512 == IsCtorDetourNeeded))
                {
                    ctorOld(sspiNegotiation);
                    this.negotiationDigest = Gost3411_2012_512.Create();
                    DetourTraceHelper.CallSuccess();
                }
                else
                {
                    // TLS negotiation with no GOST certificate and no override: only ctorOld runs,
                    // and the trace marks the call as ignored.
                    DetourTraceHelper.CallIgnore();
                    ctorOld(sspiNegotiation);
                    DetourTraceHelper.CallSuccess();
                }
            }
            else
            {
                DetourTraceHelper.CallIgnore();
                ctorOld(sspiNegotiation);
                DetourTraceHelper.CallSuccess();
            }
        }

        /// <summary>
        /// Target of the calls from the replacement constructor. When its own body runs, it returns
        /// only if DetourHelper.NormalOldCalled() reports true; otherwise the OldCalledException is
        /// traced as critical and thrown. NoInlining keeps it a separate call that the JIT does not
        /// fold into its callers.
        /// </summary>
        [SecurityCritical]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ctorOld(object sspiNegotiation)
        {
            if (DetourHelper.NormalOldCalled())
                return;
            var eg = new OldCalledException("SspiNegotiationTokenProviderState..ctor");
            DetourTraceHelper.CriticalOldCalled(eg);
            throw eg;
        }

        // when we need our derived type
        public CPSspiNegotiationTokenProviderState(object obj, int marker) { _this = obj; }


        /// <summary>
        /// Wrapped framework instance, set by the two-argument constructor; it is left null when
        /// this object is built by the replacement constructor.
        /// </summary>
        private object _this;
        /// <summary>
        /// Object that reflective calls target. It is this when this object's runtime type is
        /// assignable to OriginalType, as in the replacement constructor. For an instance made with
        /// the two-argument constructor, it is _this.
        /// </summary>
        private object That
        {
            get
            {
                if (!OriginalType.IsAssignableFrom(this.GetType()))
                    return _this;
                return this;
            }
        }


        private static FieldInfo negotiationDigestField;
        /// <summary>
        /// Resolves the framework's non-public instance field negotiationDigest. Here the naming is
        /// reversed from the other accessors: the cache field has no underscore and the property
        /// has one.
        /// </summary>
        private static FieldInfo _negotiationDigestField
        {
            get
            {
                if ((FieldInfo)null != negotiationDigestField)
                    return negotiationDigestField;
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    negotiationDigestField = OriginalType.GetField("negotiationDigest", BindingFlags.NonPublic | BindingFlags.Instance);
                    if ((FieldInfo)null == negotiationDigestField)
                    {
                        throw new CryptographicException(String.Format(Properties.Resources.Culture,
                                                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                                                       "SspiNegotiationTokenProviderState",
                                                                       "negotiationDigest"));
                    }
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return negotiationDigestField;
            }
        }


        /// <summary>
        /// Reads and writes the framework's private field on That through reflection on every
        /// access; no value is cached here.
        /// </summary>
        public HashAlgorithm negotiationDigest
        {
            get { return ((HashAlgorithm)_negotiationDigestField.GetValue(That)); }
            set { _negotiationDigestField.SetValue(That, value); }
        }


        private static MethodInfo _setServiceTokenMethod;
        private static MethodInfo SetServiceTokenMethod
        {
            get
            {
                if ((MethodInfo)null != _setServiceTokenMethod)
                    return _setServiceTokenMethod;

                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    // GetMethod by name alone matches only public members, and throws
                    // AmbiguousMatchException if several public overloads share the name.
                    _setServiceTokenMethod = BaseType.GetMethod("SetServiceToken");

                    if ((MethodInfo)null == _setServiceTokenMethod)
                    {
                        throw new CryptographicException(String.Format(Properties.Resources.Culture,
                                                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                                                       "IssuanceTokenProviderState",
                                                                       "SetServiceToken(GenericXmlSecurityToken)"));
                    }
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _setServiceTokenMethod;
            }
        }

        /// <summary>
        /// Forwards to the base type's SetServiceToken on That. As with any MethodInfo.Invoke, an
        /// exception thrown inside the target arrives wrapped in TargetInvocationException.
        /// </summary>
        public void SetServiceToken(GenericXmlSecurityToken serviceToken)
        {
            SetServiceTokenMethod.Invoke(That, new object[] { serviceToken });
        }


        private static MethodInfo _sspiNegotiationMethod;
        private static MethodInfo SspiNegotiationMethod
        {
            get
            {
                if ((MethodInfo)null != _sspiNegotiationMethod)
                    return _sspiNegotiationMethod;

                bool lockTaken = false;
                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    // Getter of the public SspiNegotiation property, looked up by its accessor
                    // name.
                    _sspiNegotiationMethod = OriginalType.GetMethod("get_SspiNegotiation");
                    if ((MethodInfo)null == _sspiNegotiationMethod)
                    {
                        throw new CryptographicException(String.Format(Properties.Resources.Culture,
                                                                       Properties.Resources.Cryptography_IncompatibleFramework,
                                                                       "SspiNegotiationTokenProviderState",
                                                                       "get_SspiNegotiation()"));
                    }
                    Thread.MemoryBarrier();
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(InternalSyncObject);
                    }
                }
                return _sspiNegotiationMethod;
            }
        }


        /// <summary>
        /// Each read invokes the framework getter and wraps the result in a new CPISspiNegotiation,
        /// so two reads give two distinct wrapper objects.
        /// </summary>
        public CPISspiNegotiation SspiNegotiation
        {
            get
            {
                return new CPISspiNegotiation(SspiNegotiationMethod.Invoke(That, new object[] { }));
            }
        }
    }
}
