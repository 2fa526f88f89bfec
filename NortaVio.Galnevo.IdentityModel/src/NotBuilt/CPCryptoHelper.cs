/*
 * Replaces the framework's internal CryptoHelper.CreateHashAlgorithm so that a digest URI is first
 * resolved through HashAlgorithm.Create, which looks the name up in CryptoConfig. Only when that
 * returns null is CreateHashAlgorithmOld consulted. The internal type is found by name in
 * MasterIdentityModel.DetouredAssembly once and cached under a lazily created lock object.
 */
using System;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using NortaVio.Galnevo.IdentityModel.Properties;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.IdentityModel
{
    internal static class CPCryptoHelper
    {
        #region Внутренние переменные и функции

        private static Object _internalSyncObject;
        private static Type _originalType;

        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject == null)
                {
                    var o = new Object();
                    Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }
                return _internalSyncObject;
            }
        }

        #endregion

        #region Вспомогательные функции и переменные

        internal static Type OriginalType
        {
            get
            {
                if (_originalType != null)
                    return _originalType;

                bool lockTaken = false;

                try
                {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);

                    var assembly = MasterIdentityModel.DetouredAssembly;
                    // With throwOnError set to true, an absent type raises an exception instead of
                    // caching null.
                    _originalType = assembly.GetType("System.IdentityModel.CryptoHelper", true);
                    Thread.MemoryBarrier(); //добавили для совместимости с моно
                }
                finally
                {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }

                return _originalType;
            }
        }

        #endregion

        #region Инициализация детоуров

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            var detourHelper = new DetourHelper(OriginalType, typeof(CPCryptoHelper));
            // Redirects only the static CreateHashAlgorithm method of the framework helper.
            detourHelper.MakeOneDetourMethod("CreateHashAlgorithm");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            var detourHelper = new DetourHelper(OriginalType, typeof(CPCryptoHelper));
            return detourHelper.GetProcAddress("CreateHashAlgorithm");
        }

        #endregion

        #region Детуры методов из оригинального класса

        [SecuritySafeCritical]
        internal static HashAlgorithm CreateHashAlgorithm(string digestMethod)
        {
            DetourTraceHelper.Call();
            // HashAlgorithm.Create returns null for a name CryptoConfig does not map. For example,
            // a registered GOST digest URI yields its implementation directly, while an unknown
            // URI falls back below.
            HashAlgorithm ret = HashAlgorithm.Create(digestMethod);
            if (ret == null)
            {
                DetourTraceHelper.DebugMessage("HashAlgorithm.Create(\"" + digestMethod + "\") returned null");
                DetourTraceHelper.CallIgnore();
                // Whatever the old path returns, including null when NormalOldCalled is true, is
                // passed straight to the caller.
                ret = CreateHashAlgorithmOld(digestMethod);
            }
            DetourTraceHelper.CallSuccess();
            return ret;
        }

        #endregion

        #region Вызовы методов из оригинального класса

        [SecurityCritical]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static HashAlgorithm CreateHashAlgorithmOld(string digestMethod)
        {
            // Returns null only when DetourHelper.NormalOldCalled reports true; otherwise the call
            // is traced as critical and OldCalledException is thrown.
            if (DetourHelper.NormalOldCalled())
                return null;

            var oce = new OldCalledException("CryptoHelper.CreateHashAlgorithm");
            DetourTraceHelper.CriticalOldCalled(oce);
            throw oce;
        }

        #endregion
    }
}
