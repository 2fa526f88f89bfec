using System;
using System.Security.Cryptography;
using NortaVio.Galnevo.Properties;

namespace NortaVio.Galnevo.Xml
{
    /// <summary>
    /// Зашифрование и расшифрование ключа ГОСТ 28147-89 для XML Encryption: транспорт на ключе
    /// получателя ГОСТ Р 34.10 (transport-gost2001, -2012-256, -2012-512; GostKeyTransport в DER)
    /// и экспорт на симметричном ключе (kw-gost, kw-cp, kw-cp12; UKM | ключ | имитовставка).
    /// </summary>
    public static class CPEncryptedXml
    {
        public static byte[] EncryptKey(SymmetricAlgorithm key, Gost3410 publicKey)
        {
            return new GostKeyExchangeFormatter(publicKey).CreateKeyExchangeData(key);
        }

        public static byte[] EncryptKey(SymmetricAlgorithm key, Gost3410_2012_256 publicKey)
        {
            return new Gost2012_256KeyExchangeFormatter(publicKey).CreateKeyExchangeData(key, GostKeyWrapMethod.NortaVio12KeyWrap);
        }

        public static byte[] EncryptKey(SymmetricAlgorithm key, Gost3410_2012_512 publicKey)
        {
            return GostKeyExchangeFormatter.CreateTransport(CPCspAlgorithmType.Gost2012_512, publicKey.ExportParameters(false),
                key, GostKeyWrapMethod.NortaVio12KeyWrap).Encode();
        }

        public static SymmetricAlgorithm DecryptKeyClass(byte[] encryptedKey, Gost3410 privateKey, string symmetricAlgorithm)
        {
            return new GostKeyExchangeDeformatter(privateKey).DecryptKeyExchangeData(encryptedKey);
        }

        public static SymmetricAlgorithm DecryptKeyClass(byte[] encryptedKey, Gost3410_2012_256 privateKey, string symmetricAlgorithm)
        {
            return new Gost2012_256KeyExchangeDeformatter(privateKey).DecryptKeyExchangeData(encryptedKey);
        }

        public static SymmetricAlgorithm DecryptKeyClass(byte[] encryptedKey, Gost3410_2012_512 privateKey, string symmetricAlgorithm)
        {
            GostKeyTransport transport = new GostKeyTransport();
            transport.Decode(encryptedKey);
            using (GostSharedSecretAlgorithm agree = privateKey.CreateAgree(transport.TransportParameters))
                return agree.Unwrap(transport.SessionEncryptedKey.GetXmlWrappedKey(), GostKeyWrapMethod.NortaVio12KeyWrap);
        }

        public static SymmetricAlgorithm DecryptKeyClass(byte[] encryptedKey, SymmetricAlgorithm keyEncryptionKey, string symmetricAlgorithm, string wrapAlgorithm)
        {
            Gost28147 kek = keyEncryptionKey as Gost28147;
            if (kek == null)
                throw new CryptographicException(Resources.Cryptography_CSP_GOST28147Required);
            return kek.Unwrap(encryptedKey, WrapMethod(wrapAlgorithm));
        }

        private static GostKeyWrapMethod WrapMethod(string wrapAlgorithm)
        {
            switch (wrapAlgorithm)
            {
                case XmlEncryptionConstants.AlgorithmUrisGost.WrapGost: return GostKeyWrapMethod.NortaVio;
                case XmlEncryptionConstants.AlgorithmUrisGost.WrapNortaVio: return GostKeyWrapMethod.NortaVioKeyWrap;
                case XmlEncryptionConstants.AlgorithmUrisGost.WrapNortaVio12: return GostKeyWrapMethod.NortaVio12KeyWrap;
                default: throw new CryptographicException(string.Format(Resources.Cryptography_UnsupportedWrapMethod, wrapAlgorithm));
            }
        }
    }
}
