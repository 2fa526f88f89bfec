/*
 * Replaces the framework's
 * InitiatorSessionSymmetricMessageSecurityProtocol.SetOutgoingSessionToken through DetourHelper,
 * which InitDetours sets up. When a session token holds a single CPInMemorySymmetricSecurityKey,
 * the replacement sets a static flag in CPSecurityUtils to the GOST key-derivation family that
 * matches the key's hash. It then calls SetOutgoingSessionTokenOld and clears the flag afterwards.
 * Other tokens go straight to SetOutgoingSessionTokenOld without touching the flag.
 */
namespace NortaVio.Galnevo.ServiceModel
{
using System;
using System.Security;
using System.Security.Cryptography;
using System.IdentityModel.Tokens;
using NortaVio.Galnevo.NetDetours;

    internal class CPInitiatorSessionSymmetricMessageSecurityProtocol
    {
        static private System.Object _internalSyncObject;
        static private System.Object InternalSyncObject
        { 
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;

                Object o = new Object();
                System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        static private Type _originalType;
        internal static Type OriginalType
        {
            get
            { 
                if (_originalType != null)
                    return _originalType;
                
                lock (InternalSyncObject)
                {
                    System.Reflection.Assembly assembly = MasterServiceModel.DetouredAssembly;
                    // Loaded by full name with throwOnError set to true, so a framework without
                    // this type fails here.
                    _originalType = assembly.GetType("System.ServiceModel.Security.InitiatorSessionSymmetricMessageSecurityProtocol", true);
                    System.Threading.Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // Pairs the framework type with this class and detours the single method of that name.
            var helper = new DetourHelper(OriginalType, typeof(CPInitiatorSessionSymmetricMessageSecurityProtocol));
            helper.MakeOneDetourMethod("SetOutgoingSessionToken");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            var helper = new DetourHelper(OriginalType, typeof(CPInitiatorSessionSymmetricMessageSecurityProtocol));
            // Resolves the address for the same single method name that InitDetours uses.
            return helper.GetProcAddress("SetOutgoingSessionToken");
        }

        [System.Security.SecuritySafeCritical]
        public void SetOutgoingSessionToken(SecurityToken token)
        {
            DetourTraceHelper.Call();
            // Anything other than exactly one key of the GOST key type goes straight on without
            // touching the flag, for example a token with two keys or an ordinary framework key.
            if (token.SecurityKeys == null ||
                token.SecurityKeys.Count != 1 ||
                !(token.SecurityKeys[0] is CPInMemorySymmetricSecurityKey)
            )
            {
                DetourTraceHelper.CallIgnore();
                SetOutgoingSessionTokenOld(token);
                DetourTraceHelper.CallSuccess();
                return;
            }

            CPInMemorySymmetricSecurityKey key = token.SecurityKeys[0] as CPInMemorySymmetricSecurityKey;
            // The key's hash URI picks the derivation family; an unknown URI throws before the
            // onward call and leaves the flag as it was.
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
                default:
                    throw new CryptographicException(System.String.Format(
                        Properties.Resources.Culture, Properties.Resources.UnsupportedCryptoAlgorithm, key.HashAlgorithm));
            }

            try
            {
                // The flag is static state shared by all callers; it stays set only while this
                // call runs.
                SetOutgoingSessionTokenOld(token);
            }
            finally
            {
                // The finally block clears the flag even when the onward call throws, so a failed
                // call cannot leave it set for later calls.
                CPSecurityUtils.GetKeyDerivationAlgorithmDetourNeeded = GostKeyDerivationAlgorithmDetour.None;
            }
            

            DetourTraceHelper.CallSuccess();
        }

        /// <summary>
        /// NoInlining keeps calls to this method as real calls, not copies of its body at each
        /// caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Security.SecuritySafeCritical]
        public void SetOutgoingSessionTokenOld(SecurityToken token)
        {
            // Returns quietly only when DetourHelper reports a normal old call; otherwise the call
            // is traced as critical and an OldCalledException naming the framework method is
            // thrown.
            if (DetourHelper.NormalOldCalled())
                return;
            OldCalledException ex = new OldCalledException(
                "InitiatorSessionSymmetricMessageSecurityProtocol.SetOutgoingSessionToken");
            DetourTraceHelper.CriticalOldCalled(ex);

            throw ex;
        }
    }
}
