using System;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceModel.Security.Tokens;
using System.Threading;
using NortaVio.Galnevo.ServiceModel.Properties;

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// Декоратор для SspiNegotiationTokenAuthenticatorState: the server half's negotiation
    /// object, negotiation digest and issued service token, read on the wrapped framework state
    /// through cached reflection (as CPSspiNegotiationTokenProviderState does for the client half).
    /// </summary>
    internal class CPSspiNegotiationTokenAuthenticatorState
    {
        private static object _internalSyncObject;
        private static Type _originalType;
        private static FieldInfo _negotiationDigestField;
        private static PropertyInfo _sspiNegotiationProperty;
        private static PropertyInfo _serviceTokenProperty;

        private readonly object _this;

        // when we need our derived type
        public CPSspiNegotiationTokenAuthenticatorState(object obj, int marker)
        {
            _this = obj;
        }

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                    Interlocked.CompareExchange(ref _internalSyncObject, new object(), null);
                return _internalSyncObject;
            }
        }

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;
                lock (InternalSyncObject)
                {
                    _originalType = MasterServiceModel.DetouredAssembly.GetType(
                        "System.ServiceModel.Security.SspiNegotiationTokenAuthenticatorState", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        private static T Found<T>(T member, string name) where T : MemberInfo
        {
            if (member == null)
                throw new CryptographicException(string.Format(Resources.Culture,
                    Resources.Cryptography_IncompatibleFramework, "SspiNegotiationTokenAuthenticatorState", name));
            return member;
        }

        private static FieldInfo NegotiationDigestField
        {
            get
            {
                if (_negotiationDigestField != null)
                    return _negotiationDigestField;
                lock (InternalSyncObject)
                {
                    _negotiationDigestField = Found(OriginalType.GetField("negotiationDigest",
                        BindingFlags.Instance | BindingFlags.NonPublic), "negotiationDigest");
                    Thread.MemoryBarrier();
                }
                return _negotiationDigestField;
            }
        }

        private static PropertyInfo SspiNegotiationProperty
        {
            get
            {
                if (_sspiNegotiationProperty != null)
                    return _sspiNegotiationProperty;
                lock (InternalSyncObject)
                {
                    _sspiNegotiationProperty = Found(OriginalType.GetProperty("SspiNegotiation",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), "SspiNegotiation");
                    Thread.MemoryBarrier();
                }
                return _sspiNegotiationProperty;
            }
        }

        private static PropertyInfo ServiceTokenProperty
        {
            get
            {
                if (_serviceTokenProperty != null)
                    return _serviceTokenProperty;
                lock (InternalSyncObject)
                {
                    _serviceTokenProperty = Found(OriginalType.GetProperty("ServiceToken",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic), "ServiceToken");
                    Thread.MemoryBarrier();
                }
                return _serviceTokenProperty;
            }
        }

        /// <summary>
        /// The hash over the negotiation messages (the same object on every read).
        /// </summary>
        public HashAlgorithm negotiationDigest
        {
            get { return (HashAlgorithm)NegotiationDigestField.GetValue(_this); }
        }

        public CPISspiNegotiation SspiNegotiation
        {
            get { return new CPISspiNegotiation(SspiNegotiationProperty.GetValue(_this, null)); }
        }

        public SecurityContextSecurityToken ServiceToken
        {
            get { return (SecurityContextSecurityToken)ServiceTokenProperty.GetValue(_this, null); }
        }
    }
}
