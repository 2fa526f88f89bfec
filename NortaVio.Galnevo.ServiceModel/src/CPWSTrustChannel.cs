/*
 * Adds support for the three ck-p-gostr3411 computed-key algorithm URIs to WSTrustChannel.
 * InitDetours pairs WSTrustChannel's private static IsPsha1 and ComputeProofKey with same-named
 * methods here and passes each pair, plus an Old stub, to DetourHelper.MakeOneDetourMethod. The
 * MethodInfo properties resolve each method by reflection once, all under one shared lock object,
 * and throw CryptographicException when a lookup finds nothing. At call time the methods here
 * handle those three URIs themselves and pass every other value to IsPsha1Old or
 * ComputeProofKeyOld.
 */
using System;
using System.Diagnostics;
using System.IdentityModel.Policy;
using System.IdentityModel.Protocols.WSTrust;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Threading;
using NortaVio.Galnevo;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.ServiceModel.Properties;
using NortaVio.Galnevo.Xml;

namespace NortaVio.Galnevo.ServiceModel
{
    /// <summary>
    /// Detour class for WsTrustChannel (detour prefix - src)
    /// </summary>
    internal class CPWSTrustChannel
    {
        #region Предкомпилированный код от virtualclass.xml// BEGIN CODE FROM FILE virtualclass.xml

        #region Самодетуры для класса WSTrustChannel (префикс детура - src)

        #region MethodInfo


        /// <summary>
        /// Cached MethodInfo of WSTrustChannel.IsPsha1, filled on the first read of
        /// SrcIsPsha1Method. The Dst and Old fields below cache this class's IsPsha1 and IsPsha1Old
        /// the same way, and the ComputeProofKey fields follow the same pattern.
        /// </summary>
        private static MethodInfo _srcIsPsha1Method = null;

        private static MethodInfo _dstIsPsha1Method = null;

        private static MethodInfo _oldIsPsha1Method = null;

        private static MethodInfo _srcComputeProofKeyMethod = null;

        private static MethodInfo _dstComputeProofKeyMethod = null;

        private static MethodInfo _oldComputeProofKeyMethod = null;


        #endregion
        #region Property Get MethodInfo

        /// <summary>
        /// The fast path reads the cached field without locking. On first use the getter looks up
        /// the non-public static IsPsha1 on OriginalType inside the lock. A null result throws
        /// instead of caching null, so the next read repeats the lookup.
        /// </summary>
        private static MethodInfo SrcIsPsha1Method
        {
            get
            {
                if (_srcIsPsha1Method != null)
                    return _srcIsPsha1Method;

                lock (InternalSyncObject)
                {
                    _srcIsPsha1Method = OriginalType.GetMethod("IsPsha1",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    if (_srcIsPsha1Method == null)
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework, "WSTrustChannel", "IsPsha1(...)"));
                    // The barrier publishes the stored MethodInfo to threads that take the
                    // unlocked fast path above.
                    Thread.MemoryBarrier();
                }

                return _srcIsPsha1Method;
            }
        }

        private static MethodInfo DstIsPsha1Method
        {
            get
            {
                if (_dstIsPsha1Method != null)
                    return _dstIsPsha1Method;

                lock (InternalSyncObject)
                {
                    // Looks up this class's own IsPsha1, which is the second argument to
                    // MakeOneDetourMethod. This lookup fails only if that method is renamed or its
                    // binding flags change.
                    _dstIsPsha1Method = typeof(CPWSTrustChannel).GetMethod("IsPsha1",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    if (_dstIsPsha1Method == null)
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework, "CPWSTrustChannel", "IsPsha1(...)"));
                    Thread.MemoryBarrier();
                }

                return _dstIsPsha1Method;
            }
        }


        private static MethodInfo OldIsPsha1Method
        {
            get
            {
                if (_oldIsPsha1Method != null)
                    return _oldIsPsha1Method;

                lock (InternalSyncObject)
                {
                    // IsPsha1Old is the third argument to MakeOneDetourMethod, and it is also the
                    // method that IsPsha1 falls back to for unhandled URIs.
                    _oldIsPsha1Method = typeof(CPWSTrustChannel).GetMethod("IsPsha1Old",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    if (_oldIsPsha1Method == null)
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework, "CPWSTrustChannel", "IsPsha1Old(...)"));
                    Thread.MemoryBarrier();
                }

                return _oldIsPsha1Method;
            }
        }


        private static MethodInfo SrcComputeProofKeyMethod
        {
            get
            {
                if (_srcComputeProofKeyMethod != null)
                    return _srcComputeProofKeyMethod;

                lock (InternalSyncObject)
                {
                    // Same lookup as SrcIsPsha1Method, but for WSTrustChannel's non-public static
                    // ComputeProofKey.
                    _srcComputeProofKeyMethod = OriginalType.GetMethod("ComputeProofKey",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    if (_srcComputeProofKeyMethod == null)
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework, "WSTrustChannel", "ComputeProofKey(...)"));
                    Thread.MemoryBarrier();
                }

                return _srcComputeProofKeyMethod;
            }
        }

        private static MethodInfo DstComputeProofKeyMethod
        {
            get
            {
                if (_dstComputeProofKeyMethod != null)
                    return _dstComputeProofKeyMethod;

                lock (InternalSyncObject)
                {
                    _dstComputeProofKeyMethod = typeof(CPWSTrustChannel).GetMethod("ComputeProofKey",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    if (_dstComputeProofKeyMethod == null)
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework, "CPWSTrustChannel", "ComputeProofKey(...)"));
                    Thread.MemoryBarrier();
                }

                return _dstComputeProofKeyMethod;
            }
        }


        private static MethodInfo OldComputeProofKeyMethod
        {
            get
            {
                if (_oldComputeProofKeyMethod != null)
                    return _oldComputeProofKeyMethod;

                lock (InternalSyncObject)
                {
                    // ComputeProofKeyOld is the fallback target of ComputeProofKey's default
                    // branch.
                    _oldComputeProofKeyMethod = typeof(CPWSTrustChannel).GetMethod("ComputeProofKeyOld",
                        BindingFlags.NonPublic | BindingFlags.Static);
                    if (_oldComputeProofKeyMethod == null)
                        throw new CryptographicException(string.Format(Resources.Culture,
                            Resources.Cryptography_IncompatibleFramework, "CPWSTrustChannel", "ComputeProofKeyOld(...)"));
                    Thread.MemoryBarrier();
                }

                return _oldComputeProofKeyMethod;
            }
        }


        #endregion

        /// <summary>
        /// Shared lock object for every lazy lookup in this class.
        /// </summary>
        private static object _internalSyncObject = null;

        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;

                object o = new object();

                // Only the first CompareExchange stores its object. A thread that loses the race
                // discards its own o and returns the stored instance, so all callers lock the same
                // object.
                Interlocked.CompareExchange(ref _internalSyncObject, o, null);

                return _internalSyncObject;
            }
        }


        private static Type _originalType = null;

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;

                lock (InternalSyncObject)
                {
                    // Reads MasterServiceModel.DetouredAssembly before fixing the type.
                    // Debug.Assert checks that it is non-null only in debug builds, so release
                    // builds proceed either way.
                    object m_loadAssembly = MasterServiceModel.DetouredAssembly;
                    Debug.Assert(m_loadAssembly != null);
                    // The type comes from a compile-time typeof, so the cached value is never
                    // null.
                    _originalType = typeof(WSTrustChannel);
                    Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }
        #region Method InitDetours
        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();


            // Constructs a DetourHelper with WSTrustChannel as both arguments, because
            // OriginalType is that same type. The instance itself is not kept.
            new DetourHelper(OriginalType, typeof(WSTrustChannel));


            // All three property arguments are resolved before each call. If ComputeProofKey's
            // lookup throws, the IsPsha1 triple has already been passed to MakeOneDetourMethod.
            DetourHelper.MakeOneDetourMethod(SrcIsPsha1Method, DstIsPsha1Method, OldIsPsha1Method);

            DetourHelper.MakeOneDetourMethod(SrcComputeProofKeyMethod, DstComputeProofKeyMethod, OldComputeProofKeyMethod);

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }



        #endregion



        #region Method GetDetouredProcAddress
        [System.Security.SecurityCritical]
        unsafe internal static IntPtr GetDetouredProcAddress()
        {
            // Returns whatever DetourHelper.GetProcAddress reports for WSTrustChannel.IsPsha1, the
            // first method handed to MakeOneDetourMethod.
            return DetourHelper.GetProcAddress(SrcIsPsha1Method);
        }


        #endregion







        #region Method Static IsPsha1(...) Src

        [System.Security.SecurityCritical]
        static private bool IsPsha1(string algorithm)
        {
            DetourTraceHelper.Call();

            // Uses exact, case-sensitive string equality. These are the same three URIs that
            // ComputeProofKey handles. For example, the -2012-256 URI returns true here without
            // reaching IsPsha1Old.
            if (algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411" ||
                algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-256" ||
                algorithm == "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-512"
                )
            {
                DetourTraceHelper.CallSuccess();
                return true;
            }
            else
            {
                // Traces the call as ignored and then successful before delegating. Any other
                // value, including null, gets IsPsha1Old's answer.
                DetourTraceHelper.CallIgnore();
                DetourTraceHelper.CallSuccess();
                return IsPsha1Old(algorithm);
            }

        }


        /// <summary>
        /// NoInlining keeps calls to this method as real calls rather than copying its body into
        /// IsPsha1. The body returns false when DetourHelper.NormalOldCalled() is true. Otherwise
        /// it traces an OldCalledException as critical and throws it.
        /// </summary>
        [System.Security.SecurityCritical]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsPsha1Old(string algorithm)
        {

            if (DetourHelper.NormalOldCalled())
                return false;

            OldCalledException ocException = new OldCalledException("CPWSTrustChannel.IsPsha1");
            DetourTraceHelper.CriticalOldCalled(ocException);
            throw ocException;
        }



        #endregion

        #region Method Static ComputeProofKey(...) Src

        [System.Security.SecurityCritical]
        private static SecurityToken ComputeProofKey(RequestSecurityToken request, RequestSecurityTokenResponse response)
        {


            DetourTraceHelper.Call();


            // A null ComputedKeyAlgorithm matches no case and goes to default. A null
            // RequestedProofToken throws NullReferenceException before the switch runs.
            switch (response.RequestedProofToken.ComputedKeyAlgorithm)
            {
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411":
                    {
                        Gost28147 gostKey;
                        // The PRF takes the request entropy first and the response entropy last,
                        // with an empty array between them. The using block disposes the PRF right
                        // after DeriveKey, while the derived Gost28147 key lives on inside the
                        // returned token. A null Entropy on either side throws
                        // NullReferenceException before any key is derived.
                        using (PrfGost3411 prf = new PrfGost3411(request.Entropy.GetKeyBytes(), new byte[0], response.Entropy.GetKeyBytes()))
                        {
                            gostKey = prf.DeriveKey();
                        }

                        CPBinarySecretSecurityToken token = new CPBinarySecretSecurityToken(gostKey);
                        DetourTraceHelper.CallSuccess();
                        return token;
                    }

                // Same steps as the case above, but the key is derived with PrfGost3411_2012_256.
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-256":
                    {
                        Gost28147 gostKey;
                        using (PrfGost3411_2012_256 prf = new PrfGost3411_2012_256(request.Entropy.GetKeyBytes(), new byte[0], response.Entropy.GetKeyBytes()))
                        {
                            gostKey = prf.DeriveKey();
                        }

                        CPBinarySecretSecurityToken token = new CPBinarySecretSecurityToken(gostKey);
                        DetourTraceHelper.CallSuccess();
                        return token;
                    }

                // Same steps again, with PrfGost3411_2012_512. The three cases differ only in the
                // PRF class used.
                case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:ck-p-gostr3411-2012-512":
                    {
                        Gost28147 gostKey;
                        using (PrfGost3411_2012_512 prf = new PrfGost3411_2012_512(request.Entropy.GetKeyBytes(), new byte[0], response.Entropy.GetKeyBytes()))
                        {
                            gostKey = prf.DeriveKey();
                        }

                        CPBinarySecretSecurityToken token = new CPBinarySecretSecurityToken(gostKey);
                        DetourTraceHelper.CallSuccess();
                        return token;
                    }
                default:
                    // Any other algorithm value is traced as ignored, and its token comes from
                    // ComputeProofKeyOld.
                    DetourTraceHelper.CallIgnore();
                    DetourTraceHelper.CallSuccess();
                    return ComputeProofKeyOld(request, response);
            }

        }



        /// <summary>
        /// Same shape as IsPsha1Old: returns null when NormalOldCalled() is true, and otherwise
        /// traces and throws an OldCalledException naming ComputeProofKey.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        private static SecurityToken ComputeProofKeyOld(RequestSecurityToken request, RequestSecurityTokenResponse response)
        {

            if (DetourHelper.NormalOldCalled())
                return null;

            OldCalledException ocException = new OldCalledException("CPWSTrustChannel.ComputeProofKey");
            DetourTraceHelper.CriticalOldCalled(ocException);
            throw ocException;



        }



        #endregion




        #endregion

        #endregion END CODE FROM FILE virtualclass.xml// Предкомпилированный код от virtualclass.xml


    }
}
