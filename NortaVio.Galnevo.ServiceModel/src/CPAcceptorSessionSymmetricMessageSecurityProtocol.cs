/*
 * Redirects the framework's
 * AcceptorSessionSymmetricMessageSecurityProtocol.SetOutgoingSessionToken to
 * SetOutgoingSessionToken in this class, using DetourHelper. InitDetours installs the redirection,
 * and GetDetouredProcAddress reports the address for the same method name. At call time, a token
 * carrying a single CPInMemorySymmetricSecurityKey has its hash algorithm URI mapped to a value on
 * CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded. That value is set around the call to
 * SetOutgoingSessionTokenOld and reset afterwards. Other tokens go to SetOutgoingSessionTokenOld
 * untouched.
 */
using System;
using System.Security.Cryptography;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;

using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.ServiceModel
{
    internal class CPAcceptorSessionSymmetricMessageSecurityProtocol
    {
        private static object _internalSyncObject;
        private static Type _originalType;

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

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;

                lock (InternalSyncObject)
                {
                    Assembly assembly = MasterServiceModel.DetouredAssembly;
                    // throwOnError is true, so a missing type fails here with an exception rather
                    // than leaving OriginalType null.
                    _originalType = assembly.GetType("System.ServiceModel.Security.AcceptorSessionSymmetricMessageSecurityProtocol", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();

            // Pairs the reflected framework type with this class and redirects the single method
            // named "SetOutgoingSessionToken".
            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(CPAcceptorSessionSymmetricMessageSecurityProtocol));
            detourHelper.MakeOneDetourMethod("SetOutgoingSessionToken");

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // A new DetourHelper is built on each call; nothing from InitDetours is reused.
            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(CPAcceptorSessionSymmetricMessageSecurityProtocol));

            return detourHelper.GetProcAddress("SetOutgoingSessionToken");
        }

        [SecuritySafeCritical]
        public void SetOutgoingSessionToken(SecurityToken token)
        {
            DetourTraceHelper.Call();
            // A null key list, a count other than one, or a key of any other type all take the
            // pass-through path with no flag set.
            if (token.SecurityKeys == null || token.SecurityKeys.Count != 1 ||
                !(token.SecurityKeys[0] is CPInMemorySymmetricSecurityKey))
            {
                DetourTraceHelper.CallIgnore();
                SetOutgoingSessionTokenOld(token);
                DetourTraceHelper.CallSuccess();
                return;
            }

            CPInMemorySymmetricSecurityKey key = (token.SecurityKeys[0] as CPInMemorySymmetricSecurityKey);
            // Example: HashAlgorithm
            // "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256" selects Gost2012_256
            // before the call below.
            switch (key.HashAlgorithm)
            {
            case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411":
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2001;
                break;
            case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256":
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2012_256;
                break;
            case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512":
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.Gost2012_512;
                break;
            // An unlisted URI throws before the flag is changed or SetOutgoingSessionTokenOld is
            // reached.
            default:
                throw new CryptographicException(
                    String.Format(Properties.Resources.Culture,
                        Properties.Resources.UnsupportedCryptoAlgorithm,
                        key.HashAlgorithm));
            }
            try
            {
                SetOutgoingSessionTokenOld(token);
            }
            finally
            {
                // Resetting in finally means an exception from the call cannot leave the static
                // flag set for later, unrelated calls.
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.None;
            }
            DetourTraceHelper.CallSuccess();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        public void SetOutgoingSessionTokenOld(SecurityToken token)
        {
            // If the call lands in this body, it returns quietly when
            // DetourHelper.NormalOldCalled() reports true; otherwise it traces and throws
            // OldCalledException.
            if (DetourHelper.NormalOldCalled())
                return;
            OldCalledException e = new OldCalledException("AcceptorSessionSymmetricMessageSecurityProtocol.SetOutgoingSessionToken");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }
    }
}
