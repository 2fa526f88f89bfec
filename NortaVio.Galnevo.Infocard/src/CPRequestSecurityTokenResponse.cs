using System;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.Infocard.Properties;

namespace NortaVio.Galnevo.Infocard
{
    /// <summary>
    /// Serves two roles over the host's private nested RequestSecurityTokenResponseHelper+
    /// RequestSecurityTokenResponse. It wraps a response passed to the constructor (the members
    /// CPRequestSecurityTokenResponseHelper reads), and its ValidateRstrContents replaces the
    /// host's, where this is itself the host's response, so that the GOST computed key passes the
    /// host's PSHA1-only check. That chooses which of the two objects the reflective members run on.
    /// </summary>
    internal class CPRequestSecurityTokenResponse
    {
        private const string GostComputedKey = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411";

        private static object _internalSyncObject;
        private static Type _originalType;
        private static MethodInfo _validateRstrContentsMethod;
        private object _this;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    object newValue = new object();
                    Interlocked.CompareExchange(ref _internalSyncObject, newValue, null);
                }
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
                    Assembly assembly = MasterInfocard.DetouredAssembly;
                    _originalType = assembly.GetType(
                        "Microsoft.InfoCards.RequestSecurityTokenResponseHelper+RequestSecurityTokenResponse", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        public CPRequestSecurityTokenResponse(object obj)
        {
            _this = obj;
        }

        /// <summary>
        /// The host's response: this in a detoured call, else the wrapped one.
        /// </summary>
        private object That
        {
            get { return OriginalType.IsAssignableFrom(GetType()) ? this : _this; }
        }

        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // The parameter is the host's internal key-type enum, so the pair is given by
            // MethodInfo: the replacement takes its int value.
            DetourHelper.MakeOneDetourMethod(
                ValidateRstrContentsMethod,
                typeof(CPRequestSecurityTokenResponse).GetMethod("ValidateRstrContents", BindingFlags.NonPublic | BindingFlags.Instance),
                typeof(CPRequestSecurityTokenResponse).GetMethod("ValidateRstrContentsOld", BindingFlags.NonPublic | BindingFlags.Instance));
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        internal static IntPtr GetDetouredProcAddress()
        {
            return DetourHelper.GetProcAddress(ValidateRstrContentsMethod);
        }

        private static MethodInfo ValidateRstrContentsMethod
        {
            get
            {
                if (_validateRstrContentsMethod != null)
                    return _validateRstrContentsMethod;
                lock (InternalSyncObject)
                {
                    _validateRstrContentsMethod = Method("ValidateRstrContents", BindingFlags.Instance);
                    Thread.MemoryBarrier();
                }
                return _validateRstrContentsMethod;
            }
        }

        /// <summary>
        /// A member of the host's response; a missing one means another host layout.
        /// </summary>
        private static MethodInfo Method(string name, BindingFlags kind)
        {
            MethodInfo method = OriginalType.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | kind);
            if (method == null)
                throw new CryptographicException(
                    string.Format(Resources.Culture, Resources.Cryptography_IncompatibleFramework,
                        "RequestSecurityTokenResponse", name));
            return method;
        }

        private object Get(string property)
        {
            return Method("get_" + property, BindingFlags.Instance).Invoke(That, null);
        }

        internal object DisplayToken { get { return Get("DisplayToken"); } }

        internal SecurityToken EntropyToken { get { return (SecurityToken)Get("EntropyToken"); } }

        internal string ComputedKeyAlgorithm { get { return (string)Get("ComputedKeyAlgorithm"); } }

        internal SecurityToken ProofToken
        {
            get { return (SecurityToken)Get("ProofToken"); }
            set { Method("set_ProofToken", BindingFlags.Instance).Invoke(That, new object[] { value }); }
        }

        internal XmlElement IssuedTokenElement { get { return (XmlElement)Get("IssuedTokenElement"); } }

        internal DateTime Created { get { return (DateTime)Get("Created"); } }

        internal DateTime Expires { get { return (DateTime)Get("Expires"); } }

        internal SecurityKeyIdentifierClause RequestedAttachedReference
        {
            get { return (SecurityKeyIdentifierClause)Get("RequestedAttachedReference"); }
        }

        internal SecurityKeyIdentifierClause RequestedUnattachedReference
        {
            get { return (SecurityKeyIdentifierClause)Get("RequestedUnattachedReference"); }
        }

        internal int GetIntelligentKeySize(bool isSymmetric, int defaultKeySize)
        {
            return (int)Method("GetIntelligentKeySize", BindingFlags.Instance).Invoke(That, new object[] { isSymmetric, defaultKeySize });
        }

        internal static byte[] ComputeCombinedKey(byte[] requestorEntropy, byte[] issuerEntropy, int keySizeInBits)
        {
            return (byte[])Method("ComputeCombinedKey", BindingFlags.Static).Invoke(null, new object[] { requestorEntropy, issuerEntropy, keySizeInBits });
        }

        /// <summary>
        /// On the wrapper: the host's check (with the detour below). As the host's method: the
        /// GOST computed key of a symmetric key (0) passes, since CPRemoteTokenFactory makes that
        /// key from the entropies; anything else goes to the host.
        /// </summary>
        internal void ValidateRstrContents(int keyType)
        {
            if (!OriginalType.IsAssignableFrom(GetType()))
            {
                MethodInfo method = ValidateRstrContentsMethod;
                method.Invoke(_this, new object[] { Enum.ToObject(method.GetParameters()[0].ParameterType, keyType) });
                return;
            }
            DetourTraceHelper.Call();
            if (keyType != 0 || ComputedKeyAlgorithm != GostComputedKey)
            {
                DetourTraceHelper.CallIgnore();
                ValidateRstrContentsOld(keyType);
                DetourTraceHelper.CallSuccess();
                return;
            }
            DetourTraceHelper.CallSuccess();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ValidateRstrContentsOld(int keyType)
        {
            if (DetourHelper.NormalOldCalled())
                return;
            OldCalledException oce = new OldCalledException("RequestSecurityTokenResponse.ValidateRstrContents");
            DetourTraceHelper.CriticalOldCalled(oce);
            throw oce;
        }
    }
}
