/*
 * Replaces three CryptoHelper methods so that message security can hash and encrypt with GOST
 * algorithms. CreateHashAlgorithm first asks HashAlgorithm.Create and only falls back to
 * CreateHashAlgorithmOld when that gives null. The encrypt and decrypt replacements handle only
 * Gost28147 instances and pass every other algorithm, and any out-of-range decrypt arguments, to
 * their ...Old counterparts. ExtractIVAndDecrypt expects one block of IV at the start of its
 * segment, followed by CBC ciphertext, which matches the iv and cipherText pair that
 * GenerateIVAndEncrypt produces.
 */
using System;
using System.ServiceModel.Security;
using NortaVio.Galnevo.NetDetours;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Threading;


namespace NortaVio.Galnevo.ServiceModel
{
    internal static class CPCryptoHelper
    {
        private static object _internalSyncObject;

        /// <summary>
        /// Lazily created lock shared by the type lookup; CompareExchange makes all racing threads
        /// return the same instance.
        /// </summary>
        private static object InternalSyncObject {
            get {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object o = new object();
                Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                return _internalSyncObject;
            }
        }

        private static Type _originalType;

        /// <summary>
        /// Resolved only in the detoured assembly; throwOnError true makes a missing type throw
        /// instead of caching null.
        /// </summary>
        internal static Type OriginalType {
            get {
                if (_originalType != null)
                    return _originalType;
                bool lockTaken = false;
                try {
                    Monitor.Enter(InternalSyncObject, ref lockTaken);
                    Assembly assemblySvcModel = MasterServiceModel.DetouredAssembly;
                    _originalType = assemblySvcModel.GetType("System.ServiceModel.Security.CryptoHelper", true);
                    Thread.MemoryBarrier();
                } finally {
                    if (lockTaken)
                        Monitor.Exit(InternalSyncObject);
                }
                return _originalType;
            }
        }



        /// <summary>
        /// Инициализирует перехват методов CryptoHelper.CreateHashAlgorithm, CryptoHelper.GenerateIVAndEncrypt и
        /// CryptoHelper.ExtractIVAndDecrypt
        /// </summary>
        [SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // Each of the three names is also a method defined in this class with a matching
            // signature.
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPCryptoHelper));
            dh.MakeOneDetourMethod("CreateHashAlgorithm");
            dh.MakeOneDetourMethod("GenerateIVAndEncrypt");
            dh.MakeOneDetourMethod("ExtractIVAndDecrypt");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // Only CreateHashAlgorithm's address is returned, although InitDetours registers three
            // methods.
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPCryptoHelper));
            return dh.GetProcAddress("CreateHashAlgorithm");
        }

        /// <summary>
        /// digestMethod is passed as a name to HashAlgorithm.Create, which looks it up in
        /// CryptoConfig's mappings. The fallback's result, which can be null when NormalOldCalled
        /// is true, is returned as is.
        /// </summary>
        [SecuritySafeCritical]
        internal static HashAlgorithm CreateHashAlgorithm(string digestMethod)
        {
            DetourTraceHelper.Call();
            HashAlgorithm hashAlg = HashAlgorithm.Create(digestMethod);
            if (hashAlg == null) {
                DetourTraceHelper.DebugMessage("HashAlgorithm.Create(\"" + digestMethod + "\") returned null");
                DetourTraceHelper.CallIgnore();
                hashAlg = CreateHashAlgorithmOld(digestMethod);
            }
            DetourTraceHelper.CallSuccess();
            return hashAlg;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        internal static HashAlgorithm CreateHashAlgorithmOld(string digestMethod)
        {
            if (DetourHelper.NormalOldCalled())
                return null;
            OldCalledException ex = new OldCalledException("CryptoHelper.CreateHashAlgorithm");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        /// <summary>
        /// For Gost28147 it uses a fresh IV on each call, PKCS7 padding and CBC, and encrypts the
        /// whole segment in one TransformFinalBlock. With an 8-byte block, 20 bytes of plain text
        /// become 24 bytes, and 16 become 24, because PKCS7 always adds at least one byte. Padding
        /// and Mode stay changed on the caller's algorithm object afterwards.
        /// </summary>
        [SecuritySafeCritical]
        internal static void GenerateIVAndEncrypt(SymmetricAlgorithm algorithm, ArraySegment<byte> plainText, out byte[] iv, out byte[] cipherText)
        {
            DetourTraceHelper.Call();
            Gost28147 symGost = algorithm as Gost28147;
            if (symGost == null) {
                DetourTraceHelper.CallIgnore();
                GenerateIVAndEncryptOld(algorithm, plainText, out iv, out cipherText);
                DetourTraceHelper.CallSuccess();
                return;
            }
            symGost.GenerateIV();
            iv = symGost.IV;
            symGost.Padding = PaddingMode.PKCS7;
            symGost.Mode = CipherMode.CBC;
            using (ICryptoTransform encrypt = symGost.CreateEncryptor()) {
                cipherText = encrypt.TransformFinalBlock(plainText.Array, plainText.Offset, plainText.Count);
            }
            DetourTraceHelper.CallSuccess();
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        internal static void GenerateIVAndEncryptOld(SymmetricAlgorithm algorithm, ArraySegment<byte> plainText, out byte[] iv, out byte[] cipherText)
        {
            // The out parameters must be assigned before returning, so both are set to null on
            // this path.
            if (DetourHelper.NormalOldCalled()) {
                iv = null;
                cipherText = null;
                return;
            }
            OldCalledException ex = new OldCalledException("CryptoHelper.GenerateIVAndEncrypt");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        [SecuritySafeCritical]
        internal static byte[] ExtractIVAndDecrypt(SymmetricAlgorithm algorithm, byte[] cipherText, int offset, int count)
        {

            DetourTraceHelper.Call();
            Gost28147 symGost = algorithm as Gost28147;
            // Only valid ranges reach the GOST path. For example, on a 44-byte array, offset 4
            // with count 40 passes, while offset 5 with count 40 fails because 5 > 44 - 40 and
            // goes to the Old path.
            if (symGost == null || cipherText == null || count < 0 || count > cipherText.Length || offset < 0 || offset > cipherText.Length - count) {
                DetourTraceHelper.CallIgnore();
                byte[] retOld = ExtractIVAndDecryptOld(algorithm, cipherText, offset, count);
                DetourTraceHelper.CallSuccess();
                return retOld;
            }
            // BlockSize is in bits, so a 64-bit block gives 8 here; a count below one block cannot
            // hold the IV and throws DecryptionFailed before any copy.
            int blockSizeBytes = symGost.BlockSize / 8;
            if (count < blockSizeBytes)
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(new MessageSecurityException(CPSR.GetString("DecryptionFailed")));
            byte[] iv = new byte[blockSizeBytes];
            Buffer.BlockCopy(cipherText, offset, iv, 0, iv.Length);
            // ISO 10126 unpadding reads only the final byte as the pad length, so it also strips
            // the PKCS7 padding written by GenerateIVAndEncrypt.
            symGost.Padding = PaddingMode.ISO10126;
            symGost.Mode = CipherMode.CBC;
            symGost.IV = iv;
            byte[] plainText;
            try {
                using (ICryptoTransform decrypt = symGost.CreateDecryptor()) {
                    // Decrypts everything after the IV. With offset 4, count 40 and an 8-byte
                    // block, the IV is bytes 4 to 11 and 32 bytes of ciphertext start at 12.
                    plainText = decrypt.TransformFinalBlock(cipherText, offset + iv.Length, count - iv.Length);
                }
            } catch (CryptographicException cryptoException) {
                // Wraps the CryptographicException in a MessageSecurityException with the
                // DecryptionFailed text and keeps the original as its inner exception.
                throw CPDiagnosticUtility.ExceptionUtility.ThrowHelperError(new MessageSecurityException(CPSR.GetString("DecryptionFailed"), cryptoException));
            }
            
            DetourTraceHelper.CallSuccess();
            
            return plainText;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecuritySafeCritical]
        internal static byte[] ExtractIVAndDecryptOld(SymmetricAlgorithm algorithm, byte[] cipherText, int offset, int count)
        {
            // Returns null when NormalOldCalled is true; otherwise it traces and throws
            // OldCalledException naming CryptoHelper.ExtractIVAndDecrypt.
            if (DetourHelper.NormalOldCalled())
                return null;
            OldCalledException ex = new OldCalledException("CryptoHelper.ExtractIVAndDecrypt");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
    }
}
