using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using NortaVio.Galnevo.Properties;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Симметричный ключ ГОСТ 28147-89 провайдера (тип 75): шифрование в режимах ECB, CBC, CFB и
    /// OFB (гаммирование), экспорт и импорт ключей, хэш ключа.
    /// </summary>
    [ComVisible(true)]
    public class Gost28147CryptoServiceProvider : Gost28147
    {
        private const int KP_IV = 1;
        private const int KP_ALGID = 7;
        private const int KP_CIPHEROID = 104;
        private const int CALG_G28147 = 0x661E;
        private const int CALG_SIMPLE_EXPORT = 0x6620;

        private SafeProvHandleCP prov_;
        private SafeKeyHandleCP key_;

        public Gost28147CryptoServiceProvider()
        {
        }

        /// <summary>
        /// Принимает ключ провайдера (копию его описателя).
        /// </summary>
        internal Gost28147CryptoServiceProvider(SafeKeyHandleCP key, SafeProvHandleCP prov)
        {
            prov_ = new SafeProvHandleCP(prov.DangerousGetHandle(), true);
            key_ = COMCryptography.DuplicateKey(key);
        }

        internal SafeKeyHandleCP KeyHandle
        {
            get
            {
                if (key_ == null)
                    GenerateKey();
                return key_;
            }
        }

        internal SafeProvHandleCP ProviderHandle
        {
            get
            {
                if (prov_ == null)
                    prov_ = CPUtils.AcquireProvHandle(new CspParameters(Gost3410CspImpl.ProviderType));
                return prov_;
            }
        }

        public override byte[] Key
        {
            get { return COMCryptography.ExportBulkSessionKey(ProviderHandle, KeyHandle); }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                if (value.Length * 8 != DefKeySize)
                    throw new CryptographicException(Resources.Cryptography_InvalidKeySize);
                SafeKeyHandleCP key = SafeKeyHandleCP.InvalidHandle;
                using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                    COMCryptography.ImportBulkSessionKey(ProviderHandle, value, CspProviderFlags.NoFlags, ref key, rng);
                SetKey(key);
            }
        }

        public override void GenerateKey()
        {
            SafeKeyHandleCP key = SafeKeyHandleCP.InvalidHandle;
            COMCryptography.GenerateKey(ProviderHandle, CALG_G28147, CspProviderFlags.NoFlags, DefKeySize, ref key);
            SetKey(key);
        }

        public override void GenerateIV()
        {
            byte[] iv = new byte[IVSize / 8];
            CPUtils.StaticDefaultRandomNumberGenerator.GetBytes(iv);
            IVValue = iv;
        }

        public override ICryptoTransform CreateEncryptor()
        {
            return new CPCryptoAPITransform(KeyHandle, Mode == CipherMode.ECB ? null : IV, Mode, Padding, CPCryptoAPITransformMode.Encrypt);
        }

        public override ICryptoTransform CreateDecryptor()
        {
            return new CPCryptoAPITransform(KeyHandle, Mode == CipherMode.ECB ? null : IV, Mode, Padding, CPCryptoAPITransformMode.Decrypt);
        }

        public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return CreateTransform(rgbKey, rgbIV, CPCryptoAPITransformMode.Encrypt);
        }

        public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
        {
            return CreateTransform(rgbKey, rgbIV, CPCryptoAPITransformMode.Decrypt);
        }

        private ICryptoTransform CreateTransform(byte[] rgbKey, byte[] rgbIV, CPCryptoAPITransformMode direction)
        {
            if (rgbKey == null)
                return new CPCryptoAPITransform(KeyHandle, rgbIV, Mode, Padding, direction);
            using (Gost28147CryptoServiceProvider other = new Gost28147CryptoServiceProvider())
            {
                other.Key = rgbKey;
                return new CPCryptoAPITransform(other.KeyHandle, rgbIV, Mode, Padding, direction);
            }
        }

        public override byte[] Wrap(SymmetricAlgorithm alg, GostKeyWrapMethod method)
        {
            using (SafeKeyHandleCP kek = COMCryptography.DuplicateKey(KeyHandle))
                return WrapKey(kek, alg, method);
        }

        public override SymmetricAlgorithm Unwrap(byte[] wrapped, GostKeyWrapMethod method)
        {
            using (SafeKeyHandleCP kek = COMCryptography.DuplicateKey(KeyHandle))
                return UnwrapKey(ProviderHandle, kek, wrapped, method);
        }

        /// <summary>
        /// Хэш самого ключа (CryptHashSessionKey) алгоритмом hash.
        /// </summary>
        public override byte[] ComputeHash(HashAlgorithm hash)
        {
            int algid;
            if (hash is Gost3411)
                algid = (int)UnsafeNativeMethods.CALG_GR3411;
            else if (hash is Gost3411_2012_256)
                algid = (int)UnsafeNativeMethods.CALG_GR3411_2012_256;
            else if (hash is Gost3411_2012_512)
                algid = (int)UnsafeNativeMethods.CALG_GR3411_2012_512;
            else
                throw new CryptographicException(Resources.Cryptography_GOSTHashRequired);
            SafeHashHandleCP handle = SafeHashHandleCP.InvalidHandle;
            COMCryptography.CreateHash(ProviderHandle, algid, ref handle);
            using (handle)
            {
                COMCryptography.HashSessionKey(handle, KeyHandle);
                return COMCryptography.EndHash(handle);
            }
        }

        /// <summary>
        /// Экспортирует ключ alg на ключе kek (UKM - случайный) в XML-представление
        /// UKM | зашифрованный ключ | имитовставка.
        /// </summary>
        internal static byte[] WrapKey(SafeKeyHandleCP kek, SymmetricAlgorithm alg, GostKeyWrapMethod method)
        {
            Gost28147CryptoServiceProvider key = alg as Gost28147CryptoServiceProvider;
            if (key == null)
                throw new CryptographicException(Resources.Cryptography_CSP_GOST28147Required);
            byte[] ukm = new byte[GostWrappedKeyObject.UkmSize];
            CPUtils.StaticDefaultRandomNumberGenerator.GetBytes(ukm);
            PrepareKek(kek, ukm, method);
            GostWrappedKeyObject wrapped = new GostWrappedKeyObject();
            COMCryptography.ExportSessionWrapedKey(key.KeyHandle, kek, wrapped);
            return wrapped.GetXmlWrappedKey();
        }

        /// <summary>
        /// Импортирует ключ из XML-представления на ключе kek.
        /// </summary>
        internal static Gost28147CryptoServiceProvider UnwrapKey(SafeProvHandleCP prov, SafeKeyHandleCP kek, byte[] wrapped, GostKeyWrapMethod method)
        {
            GostWrappedKeyObject wrappedKey = new GostWrappedKeyObject();
            wrappedKey.SetByXmlWrappedKey(wrapped);
            wrappedKey.encryptionParamSet_ = COMCryptography.GetKeyParameterString(kek, KP_CIPHEROID);
            PrepareKek(kek, wrappedKey.ukm_, method);
            SafeKeyHandleCP key = SafeKeyHandleCP.InvalidHandle;
            COMCryptography.ImportSessionWrappedKey(prov, CspProviderFlags.NoFlags, wrappedKey, kek, ref key);
            using (key)
                return new Gost28147CryptoServiceProvider(key, prov);
        }

        private static void PrepareKek(SafeKeyHandleCP kek, byte[] ukm, GostKeyWrapMethod method)
        {
            int algid;
            switch (method)
            {
                case GostKeyWrapMethod.NortaVio:
                case GostKeyWrapMethod.CP_PROXY_SIMPLE:
                    algid = CALG_SIMPLE_EXPORT;
                    break;
                case GostKeyWrapMethod.NortaVioKeyWrap:
                case GostKeyWrapMethod.NortaVio12KeyWrap:
                case GostKeyWrapMethod.NortaVioR3411_2012:
                    algid = (int)UnsafeNativeMethods.CALG_PRO_EXPORT;
                    break;
                default:
                    throw new CryptographicException(string.Format(Resources.Cryptography_UnsupportedWrapMethod, method));
            }
            COMCryptography.SetKeyParamRgb(kek, KP_IV, ukm);
            COMCryptography.SetKeyParamDw(kek, KP_ALGID, algid);
        }

        private void SetKey(SafeKeyHandleCP key)
        {
            if (key_ != null)
                key_.Dispose();
            key_ = key;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (key_ != null)
                    key_.Dispose();
                if (prov_ != null)
                    prov_.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
