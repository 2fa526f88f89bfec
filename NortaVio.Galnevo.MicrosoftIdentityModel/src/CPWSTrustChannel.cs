namespace NortaVio.Galnevo.MicrosoftIdentityModel
{
    using System.IdentityModel.Tokens;
    using System.Security;
    using NortaVio.Galnevo.NetDetours;
    using Microsoft.IdentityModel.Protocols.WSTrust;
    using Microsoft.IdentityModel.Tokens;
    using NortaVio.Galnevo.ServiceModel;
    using System.Reflection;

    /// <summary>
    /// Client-side half of the scheme: it makes WSTrustChannel treat the GOST computed-key URI like
    /// PSHA1 and derive the same proof key the service derived.
    /// </summary>
    internal class CPWSTrustChannel
    {
        /// Решающее - Оригинальный тип
        internal static System.Type OriginalType
        {
            get
            {
                if (_originalType != null) return _originalType;
                lock (InternalSyncObject)
                {
                    // The value of this local is never used; reading the property may still have
                    // side effects there.
                    System.Reflection.Assembly ass = MasterMicrosoftIdentityModel.DetouredAssembly;
                    _originalType = typeof(Microsoft.IdentityModel.Protocols.WSTrust.WSTrustChannel);
                    System.Threading.Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        #region Methods to detour
        /// <summary>
        /// Установка детуров
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper dethlp = new DetourHelper(OriginalType, typeof(Microsoft.IdentityModel.Protocols.WSTrust.WSTrustChannel));
            // Each detour needs three methods: the framework source, the replacement here, and the
            // *Old stub that receives the original body.
            DetourHelper.MakeOneDetourMethod(SrcIsPsha1Method, DstIsPsha1Method, OldIsPsha1Method);
            DetourHelper.MakeOneDetourMethod(SrcComputeProofKeyMethod, DstComputeProofKeyMethod, OldComputeProofKeyMethod);
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Геттер для казенного
        /// </summary>
        [SecurityCritical]
        internal static System.IntPtr GetDetouredProcAddress()
        {
            return DetourHelper.GetProcAddress(SrcIsPsha1Method);
        }
        #endregion
        #region Detoured methods

        [SecurityCritical]
        private static bool IsPsha1(string algorithm)
        {
            DetourTraceHelper.Call();
            // This is an exact, case-sensitive string comparison, unlike the case-insensitive
            // algorithm checks in CPSymmetricProofDescriptor.
            if (algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411")
            {
                DetourTraceHelper.CallSuccess();
                return true;
            }
            else
            {
                DetourTraceHelper.CallIgnore();
                DetourTraceHelper.CallSuccess();
                // Any other URI is checked by the framework's original IsPsha1 logic.
                return IsPsha1Old(algorithm);
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SecurityCritical]
        private static bool IsPsha1Old(string algorithm)
        {
            if (DetourHelper.NormalOldCalled())
                return false;
            var inner = new OldCalledException("CPWSTrustChannel.IsPsha1");
            DetourTraceHelper.CriticalOldCalled(inner);
            throw inner;
        }

        [SecurityCritical]
        private static SecurityToken ComputeProofKey(RequestSecurityToken request, RequestSecurityTokenResponse response)
        {
            DetourTraceHelper.Call();
            // Both request.Entropy and response.Entropy must be present for this algorithm; if
            // either is null, a NullReferenceException is thrown.
            if (response.RequestedProofToken.ComputedKeyAlgorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411")
            {
                Gost28147 key;
                // The argument order must match the service side: requestor entropy first, an
                // empty label, then the service entropy. Otherwise the two proof keys differ.
                using (PrfGost3411 prf = new PrfGost3411(request.Entropy.GetKeyBytes(), new byte[0], response.Entropy.GetKeyBytes()))
                {
                    key = prf.DeriveKey();
                }
                CPBinarySecretSecurityToken tk = new CPBinarySecretSecurityToken(key);
                DetourTraceHelper.CallSuccess();
                return tk;
            }
            else
            {
                DetourTraceHelper.CallIgnore();
                DetourTraceHelper.CallSuccess();
                return ComputeProofKeyOld(request, response);
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [SecurityCritical]
        private static SecurityToken ComputeProofKeyOld(RequestSecurityToken request, RequestSecurityTokenResponse response)
        {
            if (DetourHelper.NormalOldCalled())
                return null;
            var inner = new OldCalledException("CPWSTrustChannel.ComputeProofKey");
            DetourTraceHelper.CriticalOldCalled(inner);
            throw inner;
        }

        #endregion
        #region Methods to detour
        private static System.Reflection.MethodInfo SrcIsPsha1Method
        {
            get
            {
                if (_srcIsPsha1Method != null) return _srcIsPsha1Method;
                lock (InternalSyncObject)
                {
                    // Lookups by name only; if the framework ever had an overload with the same
                    // name, GetMethod would throw AmbiguousMatchException.
                    _srcIsPsha1Method = OriginalType.GetMethod("IsPsha1", BindingFlags.Static | BindingFlags.NonPublic);
                    if (_srcIsPsha1Method == null)
                        throw new System.Security.Cryptography.CryptographicException(string.Format(Properties.Resources.Culture,
                            Properties.Resources.Cryptography_IncompatibleFramework, "WSTrustChannel", "IsPsha1(...)"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _srcIsPsha1Method;
            }
        }
        private static System.Reflection.MethodInfo DstIsPsha1Method
        {
            get
            {
                if (_dstIsPsha1Method != null) return _dstIsPsha1Method;
                lock (InternalSyncObject)
                {
                    _dstIsPsha1Method = typeof(CPWSTrustChannel).GetMethod("IsPsha1", BindingFlags.Static | BindingFlags.NonPublic);
                    if (_dstIsPsha1Method == null)
                        throw new System.Security.Cryptography.CryptographicException(string.Format(Properties.Resources.Culture,
                            Properties.Resources.Cryptography_IncompatibleFramework, "CPWSTrustChannel", "IsPsha1(...)"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _dstIsPsha1Method;
            }
        }
        private static System.Reflection.MethodInfo OldIsPsha1Method
        {
            get
            {
                if (_oldIsPsha1Method != null) return _oldIsPsha1Method;
                lock (InternalSyncObject)
                {
                    _oldIsPsha1Method = typeof(CPWSTrustChannel).GetMethod("IsPsha1Old", BindingFlags.Static | BindingFlags.NonPublic);
                    if (_oldIsPsha1Method == null)
                        throw new System.Security.Cryptography.CryptographicException(string.Format(Properties.Resources.Culture,
                            Properties.Resources.Cryptography_IncompatibleFramework, "CPWSTrustChannel", "IsPsha1Old(...)"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _oldIsPsha1Method;
            }
        }
        private static System.Reflection.MethodInfo SrcComputeProofKeyMethod
        {
            get
            {
                if (_srcComputeProofKeyMethod != null) return _srcComputeProofKeyMethod;
                lock (InternalSyncObject)
                {
                    _srcComputeProofKeyMethod = OriginalType.GetMethod("ComputeProofKey", BindingFlags.Static | BindingFlags.NonPublic);
                    if (_srcComputeProofKeyMethod == null)
                        throw new System.Security.Cryptography.CryptographicException(string.Format(Properties.Resources.Culture,
                            Properties.Resources.Cryptography_IncompatibleFramework, "WSTrustChannel", "ComputeProofKey(...)"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _srcComputeProofKeyMethod;
            }
        }
        private static System.Reflection.MethodInfo DstComputeProofKeyMethod
        {
            get
            {
                if (_dstComputeProofKeyMethod != null) return _dstComputeProofKeyMethod;
                lock (InternalSyncObject)
                {
                    _dstComputeProofKeyMethod = typeof(CPWSTrustChannel).GetMethod("ComputeProofKey", BindingFlags.Static | BindingFlags.NonPublic);
                    if (_dstComputeProofKeyMethod == null)
                        throw new System.Security.Cryptography.CryptographicException(string.Format(Properties.Resources.Culture,
                            Properties.Resources.Cryptography_IncompatibleFramework, "CPWSTrustChannel", "ComputeProofKey(...)"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _dstComputeProofKeyMethod;
            }
        }
        private static System.Reflection.MethodInfo OldComputeProofKeyMethod
        {
            get
            {
                if (_oldComputeProofKeyMethod != null) return _oldComputeProofKeyMethod;
                lock (InternalSyncObject)
                {
                    _oldComputeProofKeyMethod = typeof(CPWSTrustChannel).GetMethod("ComputeProofKeyOld", BindingFlags.Static | BindingFlags.NonPublic);
                    if (_oldComputeProofKeyMethod == null)
                        throw new System.Security.Cryptography.CryptographicException(string.Format(Properties.Resources.Culture,
                            Properties.Resources.Cryptography_IncompatibleFramework, "CPWSTrustChannel", "ComputeProofKeyOld(...)"));
                    System.Threading.Thread.MemoryBarrier();
                }
                return _oldComputeProofKeyMethod;
            }
        }
        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    object o = new object();
                    System.Threading.Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }
                return _internalSyncObject;
            }
        }

        private static object _internalSyncObject;
        private static System.Type _originalType;

        private static System.Reflection.MethodInfo _srcIsPsha1Method;
        private static System.Reflection.MethodInfo _dstIsPsha1Method;
        private static System.Reflection.MethodInfo _oldIsPsha1Method;
        private static System.Reflection.MethodInfo _srcComputeProofKeyMethod;
        private static System.Reflection.MethodInfo _dstComputeProofKeyMethod;
        private static System.Reflection.MethodInfo _oldComputeProofKeyMethod;
        #endregion
    }
}
