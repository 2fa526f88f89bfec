using System;
using System.Security.Cryptography;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Изменяемое представление GostWrappedKey для COMCryptography (поля SIMPLEBLOB).
    /// </summary>
    internal class GostWrappedKeyObject
    {
        internal const int UkmSize = 8;
        internal const int KeySize = 32;
        internal const int MacSize = 4;

        internal byte[] ukm_;
        internal byte[] encryptedKey_;
        internal byte[] mac_;
        internal string encryptionParamSet_;

        internal GostWrappedKey WrappedKey
        {
            get
            {
                GostWrappedKey key;
                key.Ukm = ukm_;
                key.EncryptedKey = encryptedKey_;
                key.Mac = mac_;
                key.EncryptionParamSet = encryptionParamSet_;
                return key;
            }
            set
            {
                ukm_ = value.Ukm;
                encryptedKey_ = value.EncryptedKey;
                mac_ = value.Mac;
                encryptionParamSet_ = value.EncryptionParamSet;
            }
        }

        internal byte[] GetXmlWrappedKey()
        {
            return WrappedKey.GetXmlWrappedKey();
        }

        /// <summary>
        /// Заполняет поля из XML-представления UKM | зашифрованный ключ | имитовставка.
        /// </summary>
        internal void SetByXmlWrappedKey(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            if (data.Length != UkmSize + KeySize + MacSize)
                throw new CryptographicException(Properties.Resources.Cryptography_InvalidKeySize);
            ukm_ = new byte[UkmSize];
            encryptedKey_ = new byte[KeySize];
            mac_ = new byte[MacSize];
            Buffer.BlockCopy(data, 0, ukm_, 0, UkmSize);
            Buffer.BlockCopy(data, UkmSize, encryptedKey_, 0, KeySize);
            Buffer.BlockCopy(data, UkmSize + KeySize, mac_, 0, MacSize);
        }
    }
}
