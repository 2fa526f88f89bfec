/*
 * Routes hash-algorithm creation for the framework's internal System.IdentityModel.CryptoHelper
 * type through this class. InitDetours hands both types to DetourHelper for CreateHashAlgorithm.
 * The replacement first asks HashAlgorithm.Create and falls back to CreateHashAlgorithmOld when
 * that yields null. The framework type is resolved lazily by reflection from
 * MasterIdentityModel.DetouredAssembly and cached under a lock. Each call is bracketed by
 * DetourTraceHelper events.
 */
using System;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Threading;
using NortaVio.Galnevo.IdentityModel.Properties;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.IdentityModel
{
    internal static class CPCryptoHelper
    {
        private static Object _internalSyncObject;
        private static Object InternalSyncObject
        {
            [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1802:UseLiteralsWhereAppropriate", Justification="Required for code generation.")]
            get
            {
                if (_internalSyncObject == null)
                {
                    Object o = new Object();
                    // CompareExchange stores only the first object offered, so threads that race
                    // here and each allocate one still end up locking on the same instance.
                    Interlocked.CompareExchange<Object>(ref _internalSyncObject, o, null);
                }
                return _internalSyncObject;
            }
        }

        private static Type _originalType;
        internal static Type OriginalType
        {
            get
            {
                // Unlocked fast path. A thread that sees null takes the lock and resolves the
                // type, so two racing threads can both run GetType; each gets the same Type
                // object.
                if (_originalType != null)
                    return _originalType;

                lock (InternalSyncObject)
                {
                    Assembly ownAssembly = MasterIdentityModel.DetouredAssembly;
                    // With throwOnError true, a missing type raises TypeLoadException instead of
                    // returning null, so this property never yields null.
                    _originalType = ownAssembly.GetType("System.IdentityModel.CryptoHelper", true);
                    System.Threading.Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();

            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPCryptoHelper));
            dh.MakeOneDetourMethod("CreateHashAlgorithm");

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPCryptoHelper));
            // Builds its own DetourHelper for the same type pair that InitDetours uses and returns
            // the address it reports for CreateHashAlgorithm.
            return dh.GetProcAddress("CreateHashAlgorithm");
        }

        [System.Security.SecuritySafeCritical]
        internal static HashAlgorithm CreateHashAlgorithm(string digestMethod)
        {
            DetourTraceHelper.Call();

            // HashAlgorithm.Create returns null for a name CryptoConfig does not know. For
            // example, an unregistered digest URI gives null here, and the call goes on to
            // CreateHashAlgorithmOld.
            HashAlgorithm result = HashAlgorithm.Create(digestMethod);
            if (result == null)
            {
                DetourTraceHelper.DebugMessage("HashAlgorithm.Create(\"" + digestMethod + "\") returned null");
                DetourTraceHelper.CallIgnore();
                result = CreateHashAlgorithmOld(digestMethod);
            }

            DetourTraceHelper.CallSuccess();
            return result;
        }

        /// <summary>
        /// NoInlining keeps the JIT from folding this body into callers, so it stays a distinct
        /// method at run time.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        internal static HashAlgorithm CreateHashAlgorithmOld(string digestMethod)
        {
            // When NormalOldCalled reports true this returns null. Otherwise it traces an
            // OldCalledException and throws it.
            if (DetourHelper.NormalOldCalled())
                return default(HashAlgorithm);

            OldCalledException e = new OldCalledException( "CryptoHelper.CreateHashAlgorithm" );
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }
    }
}
