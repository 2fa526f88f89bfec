/*
 * Replaces GenerateKeyInfo of the framework's internal
 * MS.Internal.IO.Packaging.XmlDigitalSignatureProcessor type, which is located through the
 * assembly holding PackageDigitalSignatureManager. InitDetours hands that type and this class to
 * DetourHelper to redirect the single method; GetDetouredProcAddress asks DetourHelper for the
 * address under the same name. The replacement builds the KeyInfo from the signer certificate and
 * key. GenerateKeyInfoOld returns null only when DetourHelper.NormalOldCalled allows it, and
 * otherwise traces and throws.
 */
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Reflection;
using System.Security;
using System.IO.Packaging;
using System;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.WindowsBase
{
    /// <summary>
    /// Основное место детурирования GenerateKeyInfo
    /// </summary>
    class CPXmlDigitalSignatureProcessor
    {
        private static object _internalSyncObject;
        private static object InternalSyncObject
        {
            get
            {
                // Two threads may each create an object, but CompareExchange stores only the
                // first, and every caller returns the stored field, so all share one lock.
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                var o = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        private static Type _originalType;
        internal static Type OriginalType
        {
            [SecurityCritical]
            get
            {
                // Threads racing past this unlocked check each repeat the lookup inside the lock
                // and store the same type.
                if (_originalType != null)
                    return _originalType;
                Assembly asm;
                lock (InternalSyncObject)
                {
                    asm = Assembly.GetAssembly(typeof(PackageDigitalSignatureManager));
                    // Passing true makes GetType throw when the type is absent, so null is never
                    // cached here.
                    _originalType = asm.GetType("MS.Internal.IO.Packaging.XmlDigitalSignatureProcessor", true);
                    Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }

        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            var helper = new DetourHelper(OriginalType, typeof(CPXmlDigitalSignatureProcessor));
            // Only this one method name is passed, so it is the single method detoured for the
            // type.
            helper.MakeOneDetourMethod("GenerateKeyInfo");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            var helper = new DetourHelper(OriginalType, typeof(CPXmlDigitalSignatureProcessor));
            return helper.GetProcAddress("GenerateKeyInfo");
        }

        /// <summary>
        /// Производит построение KeyInfo
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <param name="signer">Сертификат</param>
        /// <returns>KeyInfo</returns>
        [SecuritySafeCritical]
        private KeyInfo GenerateKeyInfo(AsymmetricAlgorithm key, X509Certificate2 signer)
        {
            DetourTraceHelper.Call();
            var keyInfo = new KeyInfo();
            // Clauses go in a fixed order: subject name, key value, certificate data; a null
            // signer throws here before any key clause.
            keyInfo.AddClause(new KeyInfoName() { Value = signer.Subject });
            // A key that is neither RSA nor DSA gets no key-value clause, but the name and
            // certificate clauses are still added.
            if (key is RSA)
                keyInfo.AddClause(new RSAKeyValue((RSA)key));
            else if (key is DSA)
                keyInfo.AddClause(new DSAKeyValue((DSA)key));
            keyInfo.AddClause(new KeyInfoX509Data(signer));
            DetourTraceHelper.CallSuccess();
            return keyInfo;
        }
        
        /// <summary>
        /// Старый метод для вызова через Invoke
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        private KeyInfo GenerateKeyInfoOld(AsymmetricAlgorithm key, X509Certificate2 signer)
        {
            // A true result means the call is expected and returns null; otherwise an
            // OldCalledException is traced, then thrown.
            if (DetourHelper.NormalOldCalled())
                return null;
            OldCalledException ex = new OldCalledException("GenerateKeyInfo");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
	}
}
