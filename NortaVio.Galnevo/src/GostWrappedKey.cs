using System;
using System.Runtime.InteropServices;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Зашифрованный (экспортированный) сессионный ключ ГОСТ 28147-89: UKM, зашифрованный ключ,
    /// имитовставка и OID параметров шифрования.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    public struct GostWrappedKey
    {
        public byte[] Ukm;
        public byte[] EncryptedKey;
        public byte[] Mac;
        public string EncryptionParamSet;

        /// <summary>
        /// XML-представление: UKM (8) | зашифрованный ключ (32) | имитовставка (4).
        /// </summary>
        public byte[] GetXmlWrappedKey()
        {
            byte[] result = new byte[Ukm.Length + EncryptedKey.Length + Mac.Length];
            Buffer.BlockCopy(Ukm, 0, result, 0, Ukm.Length);
            Buffer.BlockCopy(EncryptedKey, 0, result, Ukm.Length, EncryptedKey.Length);
            Buffer.BlockCopy(Mac, 0, result, Ukm.Length + EncryptedKey.Length, Mac.Length);
            return result;
        }
    }
}
