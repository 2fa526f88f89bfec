using System;
using System.Linq;
using Microsoft.IdentityModel.Protocols.XmlEncryption;
using System.Security.Cryptography;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using NortaVio.Galnevo.NetDetours;
using NortaVio.Galnevo.ServiceModel;

namespace NortaVio.Galnevo.MicrosoftIdentityModel
{
    /// <summary>
    /// Replaces the framework's EncryptedDataElement IV and cipher helpers, so that Gost28147 keys
    /// are processed here and every other algorithm goes to the original code.
    /// </summary>
    class CPEncryptedDataElement
    {
        private static Object _internalSyncObject;
        /// <summary>
        /// Return a static sync object_internalSyncObject
        /// </summary>
        private static Object InternalSyncObject
        {
            get
            {
                if (_internalSyncObject != null)
                    return _internalSyncObject;

                Object obj = new Object();
                Interlocked.CompareExchange(ref _internalSyncObject, obj, null);

                return _internalSyncObject;
            }
        }

        private static Type _originalType;
        /// <summary> 
        /// Internal getter returns the original EncryptedDataElement type from the detoured assembly
        /// </summary>
        internal static Type OriginalType
        {
            [SecurityCritical]
            get
            {
                // Double-checked caching of the type, which is resolved from the detoured assembly
                // because it is not public.
                if (_originalType != null)
                    return _originalType;

                lock (InternalSyncObject)
                {
                    Assembly assembly;

                    assembly = MasterMicrosoftIdentityModel.DetouredAssembly;
                    _originalType = assembly.GetType("Microsoft.IdentityModel.Protocols.XmlEncryption.EncryptedDataElement", true);
                    
                    // Thread security
                    Thread.MemoryBarrier();
                }

                return _originalType;
            }
        }

        /// <summary>
        ///  Run the one step of detour procedure
        /// </summary>
        [System.Security.SecurityCritical]
        internal static void InitDetours()
        {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            // perform the detour procedures
            DetourHelper dh = new DetourHelper(OriginalType, typeof(CPEncryptedDataElement));

            // Both methods are detoured together, so GOST data encrypted here can be decrypted by
            // the matching method.
            dh.MakeOneDetourMethod("GenerateIVAndEncrypt");
            dh.MakeOneDetourMethod("ExtractIVAndDecrypt");

            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        /// <summary>
        /// Run the one step of getting proc address
        /// </summary>
        [System.Security.SecurityCritical]
        internal static IntPtr GetDetouredProcAddress()
        {
            // Only the GenerateIVAndEncrypt address is reported. When no detour is needed, -2 is
            // returned.
            if (MasterMicrosoftIdentityModel.isDetourNeeded)
            {
                DetourHelper dh = new DetourHelper(OriginalType, typeof(CPEncryptedDataElement));
                return dh.GetProcAddress("GenerateIVAndEncrypt");

            }
            else
            {
                return new IntPtr(-2);
            }
        }
           
        [SecuritySafeCritical]
        private static void GenerateIVAndEncrypt(SymmetricAlgorithm algorithm, byte[] plainText, int offset, int length, out byte[] iv, out byte[] cipherText)
        {
            DetourTraceHelper.Call();

            // if algorithm is not GOST call the original
            Gost28147 gostAlg = algorithm as Gost28147;

            // Any algorithm that is not Gost28147, including null, goes to the original framework
            // method.
            if (gostAlg == null)
            {
                DetourTraceHelper.CallIgnore();
                GenerateIVAndEncryptOld(algorithm, plainText, offset, length, out iv, out cipherText);
                DetourTraceHelper.CallSuccess();
                return;
            }

            // A fresh IV is made for each call and returned separately, so the caller can put it
            // in front of the cipher text.
            gostAlg.GenerateIV();
            iv = gostAlg.IV;

            // PKCS7 padding with CBC mode is forced here, whatever mode or padding the caller set
            // on the algorithm.
            gostAlg.Padding = PaddingMode.PKCS7;
            gostAlg.Mode = CipherMode.CBC;

            using (ICryptoTransform cryptoTransform = gostAlg.CreateEncryptor())
            {
                cipherText = cryptoTransform.TransformFinalBlock(plainText, offset, length);
            }

            DetourTraceHelper.CallSuccess();
        }
        
        
        /// <summary>
        /// Stub for old GenerateIVAndEncrypt method
        /// Now this method is detoured
        /// The prolog of this method is copied to the aloocated memory
        ///  and JMP is added to the allocated memory
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        private static void GenerateIVAndEncryptOld(SymmetricAlgorithm algorithm, byte[] plainText, int offset, int length, out byte[] iv, out byte[] cipherText)
        {
            // The defaults are assigned only to satisfy the out parameters. When NormalOldCalled
            // is false, the relocated original did not run, and an exception is thrown.
            if (DetourHelper.NormalOldCalled())
            {
                iv = null;
                cipherText = null;
                return;
            }
            else
            {
                OldCalledException oldCalledException = new OldCalledException("CPEncryptedDataElement.GenerateIVAndEncrypt");
                DetourTraceHelper.CriticalOldCalled(oldCalledException);
                throw oldCalledException;
            }
        }
        
        [SecuritySafeCritical]
        internal static byte[] ExtractIVAndDecrypt(SymmetricAlgorithm algorithm, byte[] cipherText, int offset, int count)
        {
            DetourTraceHelper.Call();

            Gost28147 gostAlg = algorithm as Gost28147;
            byte[] plainText;

            // Argument checking done in original code
            if (gostAlg == null || cipherText == null || count < 0 || count > cipherText.Length || offset < 0 || offset > cipherText.Length - count)
            {
                DetourTraceHelper.CallIgnore();
                plainText = ExtractIVAndDecryptOld(algorithm, cipherText, offset, count);
                DetourTraceHelper.CallSuccess();
                return plainText;
            }

            // The input is IV followed by cipher text. For example, with a 64-bit BlockSize the IV
            // takes 8 bytes, so count 40 decrypts 32 bytes starting at offset + 8.
            int ivSize = gostAlg.BlockSize / 8;
            if (count < ivSize)
                throw new CryptographicException("DecryptionFailed in CPEncryptedDataElement: cipher text is shorter than the IV.");
            byte[] iv = new byte[ivSize];
            Buffer.BlockCopy(cipherText, offset, iv, 0, iv.Length);

            // Use ISO10126 padding to avoid the dependency on the content of the
            // last byte of the cipher text.
            gostAlg.Padding = PaddingMode.ISO10126;
            gostAlg.Mode = CipherMode.CBC;
            gostAlg.IV = iv;
            try
            {
                using (ICryptoTransform cryptoTransform = gostAlg.CreateDecryptor())
                {
                    plainText = cryptoTransform.TransformFinalBlock(cipherText, offset + iv.Length, count - iv.Length);
                }
            }
            catch (CryptographicException e)
            {
                // CryptographicException is rewrapped as a CryptographicException, and the original
                // exception is kept as the inner exception.
                throw new CryptographicException("DecryptionFailed in CPEncryptedDataElement: " + e.Message.ToString(), e);
            }

            DetourTraceHelper.CallSuccess();
            return plainText;
        }
        

        /// <summary>
        /// Stub for old ExtractIVAndDecrypt method
        /// Now this method is detoured
        /// The prolog of this method is copied to the aloocated memory
        ///  and JMP is added to the allocated memory
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SecurityCritical]
        internal static byte[] ExtractIVAndDecryptOld(SymmetricAlgorithm algorithm, byte[] cipherText, int offset, int count)
        {
            if (DetourHelper.NormalOldCalled())
            {
                // The null return is a placeholder. The real result comes from the relocated
                // original code.
                return null;
            }
            else
            {
                OldCalledException oldCalledException = new OldCalledException("CPEncryptedDataElement.ExtractIVAndDecrypt");
                DetourTraceHelper.CriticalOldCalled(oldCalledException);
                throw oldCalledException;
            }
        }
    }
}
