/*
 * Replaces the framework's internal EncryptedDataElement methods GenerateIVAndEncrypt and
 * ExtractIVAndDecrypt. A Gost28147 algorithm is then handled here in CBC mode with a block-sized
 * IV. Any other algorithm, and for decryption a null or out-of-range buffer, goes to the matching
 * *Old method. Encryption hands back the IV and cipher text separately. Decryption expects one
 * buffer with the IV block first and the cipher text after it. The framework type is resolved
 * lazily from MasterIdentityModel.DetouredAssembly under a shared lock.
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
    internal class CPEncryptedDataElement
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
                    Interlocked.CompareExchange(ref _internalSyncObject, o, null);
                }
                return _internalSyncObject;
            }
        }

        private static Type _originalType;
        internal static Type OriginalType
        {
            [System.Security.SecurityCritical]
            get
            {
                if (_originalType != null)
                    return _originalType;

                lock (InternalSyncObject)
                {
                    Assembly ownAssembly = MasterIdentityModel.DetouredAssembly;
                    _originalType = ownAssembly.GetType("System.IdentityModel.EncryptedDataElement", true);
                    System.Threading.Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();

            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPEncryptedDataElement));
            dh.MakeOneDetourMethod("GenerateIVAndEncrypt");
            dh.MakeOneDetourMethod("ExtractIVAndDecrypt");

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // When MasterIdentityModel.isDetourNeeded is false, IntPtr(-2) is returned instead of
            // an address. Otherwise the address is taken for GenerateIVAndEncrypt only.
            if (MasterIdentityModel.isDetourNeeded == false)
                return new IntPtr(-2);

            DetourHelper tdh = new DetourHelper(OriginalType, typeof(CPEncryptedDataElement));
            return tdh.GetProcAddress("GenerateIVAndEncrypt");
        }

        [System.Security.SecuritySafeCritical]
        private static void GenerateIVAndEncrypt(SymmetricAlgorithm algorithm, byte[] plainText, int offset, int length, out byte[] iv, out byte[] cipherText)
        {
            DetourTraceHelper.Call();

            // The as-cast yields null for any other SymmetricAlgorithm and for a null algorithm,
            // either of which sends the call to GenerateIVAndEncryptOld.
            Gost28147 gost = algorithm as Gost28147;
            if (gost == null)
            {
                DetourTraceHelper.CallIgnore();
                GenerateIVAndEncryptOld(algorithm, plainText, offset, length, out iv, out cipherText);
                DetourTraceHelper.CallSuccess();
                return;
            }

            // A fresh IV is generated before the encryptor is created, so each call encrypts under
            // a new IV, and iv receives the IV property.
            gost.GenerateIV();
            iv = gost.IV;
            // Для 28147
            gost.Padding = PaddingMode.PKCS7;
            // A PKCS7 pad is also a valid ISO10126 pad, since ISO10126 fixes only the last byte.
            // That is why data padded here still decrypts under the ISO10126 setting in
            // ExtractIVAndDecrypt.
            gost.Mode = CipherMode.CBC;

            using (ICryptoTransform transform = gost.CreateEncryptor())
            {
                // With 8-byte blocks, 20 plain-text bytes become 24 cipher bytes, and 16 bytes
                // also become 24 because a whole padding block is added.
                cipherText = transform.TransformFinalBlock(plainText, offset, length);
            }

            DetourTraceHelper.CallSuccess();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        private static void GenerateIVAndEncryptOld(SymmetricAlgorithm algorithm, byte[] plainText, int offset, int length, out byte[] iv, out byte[] cipherText)
        {
            // When NormalOldCalled reports true, both outputs are set to null. Otherwise an
            // OldCalledException is traced and thrown.
            if (DetourHelper.NormalOldCalled())
            {
                iv = null;
                cipherText = null;
                return;
            }

            OldCalledException e = new OldCalledException("CPEncryptedDataElement.GenerateIVAndEncrypt");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }

        [System.Security.SecuritySafeCritical]
        internal static byte[] ExtractIVAndDecrypt(SymmetricAlgorithm algorithm, byte[] cipherText, int offset, int count)
        {
            DetourTraceHelper.Call();

            Gost28147 gost = algorithm as Gost28147;
            byte[] result;
            // offset > Length - count is used rather than offset + count > Length, so large values
            // cannot overflow. Example: Length 16, count 10 allows offsets 0 to 6.
            if ((gost == null || cipherText == null) ||
                (count < 0 || count > cipherText.Length ||
                offset < 0 || offset > cipherText.Length - count))
            {
                // этого не должно случиться, если все случаи обрабатываются выше.
                // ArgumentNulls и ArgumentOuOfRange не обрабатываем.
                DetourTraceHelper.CallIgnore();
                result = ExtractIVAndDecryptOld(algorithm, cipherText, offset, count);
                DetourTraceHelper.CallSuccess();
                return result;
            }

            // BlockSize is in bits; GOST 28147-89 uses 64-bit blocks, giving 8 bytes.
            int gostBlockSize = gost.BlockSize / 8;

            // Example: count 5 throws here. Count 8 passes and leaves zero bytes for the
            // decryptor.
            if (count < gostBlockSize)
                throw new CryptographicException("DecryptionFailed in CPEncryptedDataElement: cipher text is shorter than the IV.");

            byte[] iv = new byte[gostBlockSize];
            // The IV is the first block starting at offset. The cipher text that follows it is
            // count minus the IV length.
            Buffer.BlockCopy(cipherText, offset, iv, 0, iv.Length);

            gost.Padding = PaddingMode.ISO10126;
            gost.Mode = CipherMode.CBC;
            gost.IV = iv;

            try
            {
                using (ICryptoTransform transform = gost.CreateDecryptor())
                {
                    // The length checks above ensure count covers at least the IV block.
                    result = transform.TransformFinalBlock(cipherText, offset + iv.Length, count - iv.Length);
                }
            }
            catch (CryptographicException ce)
            {
                // Only CryptographicException is rewrapped here, as a CryptographicException that
                // keeps the original as its inner exception.
                throw new CryptographicException("DecryptionFailed in CPEncryptedDataElement: " + ce.Message.ToString(), ce);
            }

            DetourTraceHelper.CallSuccess();
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [System.Security.SecurityCritical]
        internal static byte[] ExtractIVAndDecryptOld(SymmetricAlgorithm algorithm, byte[] cipherText, int offset, int count)
        {
            // Returns null when NormalOldCalled reports true. Otherwise it traces and throws an
            // OldCalledException.
            if (DetourHelper.NormalOldCalled())
                return default(byte[]);

            OldCalledException e = new OldCalledException("CPEncryptedDataElement.ExtractIVAndDecrypt");
            DetourTraceHelper.CriticalOldCalled(e);
            throw e;
        }
    }
}
