/*
 * Replaces the relay server's two passphrase-to-key methods with the same-named static methods of
 * Crypto. Master finds the server assembly among those already loaded in the current AppDomain,
 * and Crypto.OriginalType resolves the server's Microsoft.Rtc.MRAS.Crypto type from it.
 * InitDetours then hands both types to DetourHelper by method name. Each replacement checks the
 * certificate and either builds a CPComputeKey or falls through to its matching Old method. Both
 * cached lookups use the same lazy lock pattern, so the server assembly must be loaded before the
 * first call.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using NortaVio.Galnevo;
using NortaVio.Galnevo.NetDetours;
using System.Security.Cryptography;

namespace NortaVio.NET.MRAS
{
    /// <summary>
    /// Holds the replacement methods and the cached reflection handle to the server type they stand
    /// in for; method names here must match the server's, since DetourHelper pairs them by name.
    /// </summary>
    class Crypto
    {
        private static object _internalSyncObject;
        /// <summary>
        /// Lazily creates the lock object; CompareExchange keeps only the first object stored, so
        /// racing threads all read back and lock on that same instance.
        /// </summary>
        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;

                Object o = new Object();
                Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        private static Type _originalType;
        /// <summary>
        /// Cached after the first successful lookup; later reads skip the lock.
        /// </summary>
        internal static Type OriginalType
        {
            [System.Security.SecurityCritical]
            get
            {
                if (_originalType != null)
                    return _originalType;

                lock (InternalSyncObject)
                {
                    // GetType with throwOnError true throws if the type is missing, and if
                    // DetouredAssembly is null because the assembly is not loaded yet, this call
                    // fails with a null reference.
                    _originalType = Master.DetouredAssembly.GetType("Microsoft.Rtc.MRAS.Crypto", true);
                    // Publishes the assigned reference before other threads can read it through
                    // the unlocked fast path.
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        #region Detour initialization

        /// <summary>
        /// Detour initialization
        /// </summary>
        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();

            // Both methods are paired by name between the server type and this class, so renaming
            // either side breaks the detour.
            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(Crypto));
            detourHelper.MakeOneDetourMethod("ComputeKeyForPassPhrase");
            detourHelper.MakeOneDetourMethod("ComputeKeyForPassPhraseSHA256");

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        #endregion


        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            DetourHelper detourHelper = new DetourHelper(OriginalType, typeof(Crypto));

            // Returns the address for the plain variant only, not for the SHA256 one.
            return detourHelper.GetProcAddress("ComputeKeyForPassPhrase");
        }


        #region ComputeKeyForPassPhrase detoured implementation
        /// <summary>
        /// Produce a symmetric key given a password. For a GOST certificate with a private key the key is computed by CPComputeKey, otherwise the original method is called.
        /// </summary>
        /// <param name="passPhrase">The password</param>
        /// <param name="cert">The mras certificate (which contains key for generating encryption key)</param>
        /// <returns>The symmetric key</returns>
        [System.Security.SecuritySafeCritical]
        static byte[] ComputeKeyForPassPhrase(String passPhrase, X509Certificate2 cert)
        {
            DetourTraceHelper.Call();

            //если сертификат не ГОСТ или на нем не установлен закрытый ключ, то вызываем оригинальный метод
            if ((!CryptoHelper.IsGostCertificate(cert)) || (!cert.HasPrivateKey))
            {
                DetourTraceHelper.CallIgnore();
                byte[] keyResultOld = ComputeKeyForPassPhraseOld(passPhrase, cert);
                DetourTraceHelper.CallSuccess();
                return keyResultOld;
            }

            // The plain variant has no caller key name, so it passes an empty one, unlike the
            // SHA256 variant.
            CPComputeKey cpComputeKey = new CPComputeKey(passPhrase, cert, "");
            byte[] keyResult = cpComputeKey.GetKeyValue();
            DetourTraceHelper.CallSuccess();

            return keyResult;
        }


        /// <summary>
        /// Вызов исходного не задетоуренгого метода
        /// </summary>
        /// <param name="passPhrase">идентификатор встречи</param>
        /// <param name="cert">сертификат</param>
        /// <returns>null</returns>
        [System.Security.SecuritySafeCritical]
        internal static byte[] ComputeKeyForPassPhraseOld(String passPhrase, X509Certificate2 cert)
        {
            #region Detour release code
            // When DetourHelper reports a normal call, this body yields null; otherwise it traces
            // the call as critical and throws.
            if (DetourHelper.NormalOldCalled())
                return null;

            OldCalledException e = new OldCalledException("ComputeKeyForPassPhraseOld");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
            #endregion
        }
        #endregion

        #region ComputeKeyForPassPhraseSHA256 detoured implementation
        /// <summary>
        /// Produce a symmetric key given a password. For a GOST certificate with a private key the key is computed by CPComputeKey, otherwise the original method is called.
        /// </summary>
        /// <param name="keyName">имя ключа</param>
        /// <param name="passPhrase">строковый идентификатор</param>
        /// <param name="cert">сертификат</param>
        /// <returns>симметричный ключ</returns>
        [System.Security.SecuritySafeCritical]
        static byte[] ComputeKeyForPassPhraseSHA256(string keyName, string passPhrase, X509Certificate2 cert)
        {
            DetourTraceHelper.Call();

            //если сертификат не ГОСТ или на нем не установлен закрытый ключ, то вызываем оригинальный метод
            if ((!CryptoHelper.IsGostCertificate(cert)) || (!cert.HasPrivateKey))
            {
                DetourTraceHelper.CallIgnore();
                byte[] keyResultOld = ComputeKeyForPassPhraseSHA256Old(keyName, passPhrase, cert);
                DetourTraceHelper.CallSuccess();
                return keyResultOld;
            }

            // Same path as the plain variant, except the caller's keyName is forwarded to
            // CPComputeKey.
            CPComputeKey cpComputeKey = new CPComputeKey(passPhrase, cert, keyName);
            byte[] keyResult = cpComputeKey.GetKeyValue();
            DetourTraceHelper.CallSuccess();

            return keyResult;
        }

        /// <summary>
        /// Вызов исходного не задетоуренгого метода
        /// </summary>
        /// <param name="keyName">имя ключа</param>
        /// <param name="passPhrase">строковый идентификатор</param>
        /// <param name="cert">сертификат</param>
        /// <returns>null</returns>
        [System.Security.SecuritySafeCritical]
        internal static byte[] ComputeKeyForPassPhraseSHA256Old(string keyName, String passPhrase, X509Certificate2 cert)
        {
            #region Detour release code
            // Mirrors ComputeKeyForPassPhraseOld: null on a normal call, otherwise a traced
            // OldCalledException.
            if (DetourHelper.NormalOldCalled())
                return null;

            OldCalledException e = new OldCalledException("ComputeKeyForPassPhraseOld");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
            #endregion
        }

        #endregion
    }

    /// <summary>
    /// Supplies the list of detoured types and the shared handle to the loaded server assembly.
    /// </summary>
    public class Master
    {
        /// <summary>
        /// Returns an array that contains the detoured types.
        /// </summary>
        internal static Type[] GetDetouredTypes()
        {
            // Only Crypto is listed, so only its methods are replaced.
            return new Type[] { typeof(Crypto) };
        }

        #region Detour support
        private static object _internalSyncObject;
        private static object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;

                Object o = new Object();
                Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        /// <summary>
        /// Remains null, and is looked up again on every read, until the server assembly appears in
        /// the AppDomain.
        /// </summary>
        private static Assembly _detouredAssembly;
        /// <summary>
        /// Get the reference to loaded Microsoft.Rtc.MRAS assembly
        /// </summary>
        internal static Assembly DetouredAssembly
        {
            get
            {
                if (_detouredAssembly != null)
                    return _detouredAssembly;

                lock (InternalSyncObject)
                {
                    // SingleOrDefault returns null when no loaded assembly has this simple name
                    // and throws if two do, for example one copy loaded twice into different load
                    // contexts.
                    _detouredAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(assembly => assembly.GetName().Name == "Microsoft.Rtc.MRAS");
                    Thread.MemoryBarrier();
                }

                return _detouredAssembly;
            }
        } 
        #endregion
    }
}
