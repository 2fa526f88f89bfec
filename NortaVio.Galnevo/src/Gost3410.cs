using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Базовый класс для реализации асимметричных алгоритмов ГОСТ Р 34.10-2001
    /// </summary>
    [ComVisible(true)]
    public abstract class Gost3410 : AsymmetricAlgorithm
    {
        /// <summary>
        /// Создание цифровой подписи
        /// </summary>
        public abstract byte[] CreateSignature(byte[] hash);

        /// <summary>
        /// Проверка цифровой подписи
        /// </summary>
        public abstract bool VerifySignature(byte[] hash, byte[] signature);

        /// <summary>
        /// Экспорт ключей и параметров из контейнера
        /// </summary>
        public abstract Gost3410Parameters ExportParameters(bool includePrivateParameters);

        /// <summary>
        /// Создание контейнера из ключей и параметров
        /// </summary>
        public abstract void ImportParameters(Gost3410Parameters parameters);

        /// <summary>
        /// Создание GostSharedSecretAlgorithm с закрытым ключом из данного контейнера и открытым ключом alg
        /// </summary>
        public abstract GostSharedSecretAlgorithm CreateAgree(Gost3410Parameters alg);

        protected Gost3410()
        {
        }

        public override string SignatureAlgorithm
        {
            get { return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411"; }
        }

        public override string KeyExchangeAlgorithm
        {
            get { return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2001"; }
        }

        // XML-представление <GOSTKeyValue> то же, что у ключей ГОСТ Р 34.10-2012.
        public override void FromXmlString(string xmlString)
        {
            ImportParameters(Gost3410_2012_256.ParamsFromXmlString(xmlString));
        }

        public override string ToXmlString(bool includePrivateParameters)
        {
            return Gost3410_2012_256.ParamsToXmlString(ExportParameters(includePrivateParameters));
        }
    }
}
