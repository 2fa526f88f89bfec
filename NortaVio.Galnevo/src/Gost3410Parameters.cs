using System;
using System.Runtime.InteropServices;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Параметры ключа ГОСТ Р 34.10: OID наборов параметров (без префикса "urn:oid:"),
    /// открытый ключ (X||Y little-endian) и закрытый ключ.
    /// </summary>
    [Serializable]
    [ComVisible(true)]
    public struct Gost3410Parameters
    {
        public string PublicKeyParamSet;
        public string DigestParamSet;
        public string EncryptionParamSet;
        public byte[] PublicKey;
        public byte[] PrivateKey;
    }
}
