using System;
using System.Security.Cryptography;
using NortaVio.Galnevo.Properties;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Зашифрование и расшифрование ГОСТ 28147-89 на копии ключа провайдера; дополнение - в
    /// COMCryptography. При расшифровании с дополнением последний блок ждёт TransformFinalBlock.
    /// </summary>
    internal sealed class CPCryptoAPITransform : ICryptoTransform
    {
        private const int BlockSize = 8;
        private const int KP_IV = 1;
        private const int KP_MODE = 4;

        private readonly SafeKeyHandleCP key_;
        private readonly PaddingMode padding_;
        private readonly CPCryptoAPITransformMode direction_;
        private readonly bool isStream_;
        private byte[] depad_ = new byte[0];

        internal CPCryptoAPITransform(SafeKeyHandleCP key, byte[] iv, CipherMode mode, PaddingMode padding, CPCryptoAPITransformMode direction)
        {
            int kpMode;
            switch (mode)
            {
                case CipherMode.ECB: kpMode = 2; break;
                case CipherMode.CBC: kpMode = (int)UnsafeNativeMethods.CRYPT_MODE_CBC; break;
                case CipherMode.CFB: kpMode = 4; break;
                case CipherMode.OFB: kpMode = (int)UnsafeNativeMethods.CRYPT_MODE_CNT; break;
                default: throw new CryptographicException(Resources.Cryptography_CSP_CTSNotSupported);
            }
            if (mode != CipherMode.ECB && (iv == null || iv.Length != BlockSize))
                throw new CryptographicException(Resources.Cryptography_InvalidIVSize);
            key_ = COMCryptography.DuplicateKey(key);
            COMCryptography.SetKeyParamDw(key_, KP_MODE, kpMode);
            if (mode != CipherMode.ECB)
                COMCryptography.SetKeyParamRgb(key_, KP_IV, iv);
            padding_ = padding;
            direction_ = direction;
            isStream_ = mode == CipherMode.CFB || mode == CipherMode.OFB;
        }

        public int InputBlockSize { get { return BlockSize; } }

        public int OutputBlockSize { get { return BlockSize; } }

        public bool CanTransformMultipleBlocks { get { return true; } }

        public bool CanReuseTransform { get { return false; } }

        private bool HoldsLastBlock
        {
            get
            {
                return direction_ == CPCryptoAPITransformMode.Decrypt &&
                    (padding_ == PaddingMode.PKCS7 || padding_ == PaddingMode.ANSIX923 || padding_ == PaddingMode.ISO10126);
            }
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            if (direction_ == CPCryptoAPITransformMode.Encrypt)
                return COMCryptography.EncryptData(key_, inputBuffer, inputOffset, inputCount, ref outputBuffer, outputOffset, padding_, false, isStream_);
            byte[] data = Join(inputBuffer, inputOffset, inputCount);
            int count = data.Length - (HoldsLastBlock ? BlockSize : 0);
            int written = 0;
            if (count > 0)
                written = COMCryptography.DecryptData(key_, data, 0, count, ref outputBuffer, outputOffset, PaddingMode.None, false);
            depad_ = new byte[data.Length - Math.Max(count, 0)];
            Buffer.BlockCopy(data, data.Length - depad_.Length, depad_, 0, depad_.Length);
            return written;
        }

        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            byte[] output = null;
            if (direction_ == CPCryptoAPITransformMode.Encrypt)
            {
                COMCryptography.EncryptData(key_, inputBuffer, inputOffset, inputCount, ref output, 0, padding_, true, isStream_);
            }
            else
            {
                byte[] data = Join(inputBuffer, inputOffset, inputCount);
                depad_ = new byte[0];
                COMCryptography.DecryptData(key_, data, 0, data.Length, ref output, 0, padding_, true);
            }
            COMCryptography.EndCrypt(key_, direction_);
            return output;
        }

        private byte[] Join(byte[] input, int offset, int count)
        {
            byte[] data = new byte[depad_.Length + count];
            Buffer.BlockCopy(depad_, 0, data, 0, depad_.Length);
            Buffer.BlockCopy(input, offset, data, depad_.Length, count);
            return data;
        }

        public void Dispose()
        {
            key_.Dispose();
        }
    }
}
