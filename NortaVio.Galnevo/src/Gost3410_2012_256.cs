/*
 * Implements the shared part of a GOST R 34.10-2012 256-bit asymmetric algorithm, leaving signing,
 * verification, parameter export and import, and key agreement to subclasses. The base class adds
 * factory lookup through CryptoConfig, fixed algorithm identifiers and XML round-tripping of key
 * data. FromXmlString parses a GOSTKeyValue document into Gost3410Parameters and passes it to the
 * subclass's ImportParameters. ToXmlString calls ExportParameters and serializes the result. The
 * parser and writer use the same tag names and the same "urn:oid:" prefix rule, so a change to one
 * must be made in the other.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Globalization;
using System.Security.Permissions;
using System.Security;
using NortaVio.Galnevo.Properties;

namespace NortaVio.Galnevo {

    /// <summary>
    /// Базовый класс для реализации асимметричных алгоритмов ГОСТ Р 34.10-2012-256
    /// </summary>
    [ComVisible(true)]
    public abstract class Gost3410_2012_256 : AsymmetricAlgorithm {

        /// <summary>
        /// Создание цифровой подписи
        /// </summary>
        /// <param name="hash">Хэшируемые данные</param>
        public abstract byte[] CreateSignature(byte[] hash);

        /// <summary>
        /// Проверка цифровой подписи
        /// </summary>
        /// <param name="hash">Подписываемый хэш</param>
        /// <param name="signature">Подпись</param>
        /// <returns>Подпись корректна или нет</returns>
        public abstract bool VerifySignature(byte[] hash, byte[] signature);

        /// <summary>
        /// Экспорт ключей и параметров из контейнера 
        /// </summary>
        /// <param name="includePrivateParameters">Применяется только к контейнерам, открытым в режиме FullProvider.</param>
        /// <returns>Параметры контейнера</returns>
        public abstract Gost3410Parameters ExportParameters(bool includePrivateParameters);

        /// <summary>
        /// Создание контейнера из ключей и параметров
        /// </summary>
        public abstract void ImportParameters(Gost3410Parameters parameters);

        /// <summary>
        /// Создание GostSharedSecretAlgorithm с закрытым ключом из данного контейнера и открытым ключом, взятым из параметра alg
        /// </summary>
        /// <param name="alg">Открытые параметры</param>
        /// <returns>Проинициализированный экземпляр класса</returns>
        public abstract GostSharedSecretAlgorithm CreateAgree(Gost3410Parameters alg);

        /// <summary>
        /// Конструктор
        /// </summary>
        protected Gost3410_2012_256() {
        }

        /// <summary>
        /// Создание класса - обертки (System.Security.Cryptography)
        /// </summary>
        /// <returns>Новый экземпляр класса</returns>
        [ComVisible(false)]
        new static public Gost3410_2012_256 Create() {
            // Delegates to Create(string) with the fixed name, so the instance returned is
            // whatever type CryptoConfig maps that name to.
            return Create("NortaVio.Galnevo.Gost3410_2012_256");
        }

        public override string SignatureAlgorithm {
            get {
                // Fixed identifier, the same for every key and subclass, naming signatures over a
                // GOST R 34.11-2012 256-bit hash.
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256";
            }
        }

        public override string KeyExchangeAlgorithm {
            get {
                // Fixed identifier for key transport with 2012 256-bit keys, independent of the
                // key held.
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-256";
            }
        }

        /// <summary>
        /// Метод вытаскивает параметры ключа Gost3410_2012_256 из Xml-строки
        /// </summary>
        /// <param name="xmlString">Строка Xml</param>
        [System.Security.SecurityCritical]
        internal static Gost3410Parameters ParamsFromXmlString(String xmlString) {
            // Rejects null before parsing, so callers get ArgumentNullException rather than a
            // parser error.
            if (xmlString == null) {
                throw new ArgumentNullException("xmlString");
            }
            Gost3410Parameters key = new Gost3410Parameters();
            SecurityParser parser = new SecurityParser(xmlString);
            System.Security.SecurityElement elem = parser.GetTopElement();
            // A string with no top-level element cannot hold key data, so it fails here with a
            // CryptographicException naming GOSTKeyValue.
            if (elem == null) {
                throw new CryptographicException(String.Format(CultureInfo.CurrentCulture, Resources.Cryptography_InvalidFromXmlString, "Gost3410_2012_256", "GOSTKeyValue"));
            }
            // The recursive search lets GOSTKeyValue sit nested inside a wrapper element. If it is
            // absent, the top element itself is read as the key value.
            System.Security.SecurityElement elKeyValue = SecurityParser.SearchForChildByLocalTagRecursive("GOSTKeyValue", elem);
            if (elKeyValue != null) {
                elem = elKeyValue;
            }

            // PublicKeyParameters is optional. When it is present, publicKeyParamSet and
            // digestParamSet are required and encryptionParamSet may be omitted.
            SecurityElement elPubKeyParams = SecurityParser.SearchForChildByLocalTag("PublicKeyParameters", elem);
            if (elPubKeyParams != null) {
                string pubKeyParamSet = SearchForTextByLocalTag("publicKeyParamSet", elPubKeyParams);
                string resNullable = CPUtils.DiscardWhiteSpaces(pubKeyParamSet);

                // Whitespace is removed before the prefix check, which ignores case, so "
                // URN:OID:1.2.3 " is accepted.
                if (!resNullable.StartsWith("urn:oid:", StringComparison.OrdinalIgnoreCase)) {
                    throw new CryptographicException(String.Format(CultureInfo.CurrentCulture, Resources.Cryptography_InvalidFromXmlString, "Gost3410_2012_256", "publicKeyParamSet"));
                }

                // Substring(8) drops the eight characters of "urn:oid:". For example,
                // "urn:oid:1.2.3" is stored as "1.2.3".
                key.PublicKeyParamSet = resNullable.Substring(8);

                // Passing false makes this tag required, the same as the default.
                string digestParamSet = SearchForTextByLocalTag("digestParamSet", elPubKeyParams, false);
                resNullable = CPUtils.DiscardWhiteSpaces(digestParamSet);

                if (!resNullable.StartsWith("urn:oid:", StringComparison.OrdinalIgnoreCase)) {
                    throw new CryptographicException(String.Format(CultureInfo.CurrentCulture, Resources.Cryptography_InvalidFromXmlString, "Gost3410_2012_256", "digestParamSet"));
                }

                key.DigestParamSet = resNullable.Substring(8);

                // Passing true lets a missing tag come back as null, which leaves
                // EncryptionParamSet unset instead of failing.
                string encryptionParamSet = SearchForTextByLocalTag("encryptionParamSet", elPubKeyParams, true);

                if (encryptionParamSet != null) {
                    resNullable = CPUtils.DiscardWhiteSpaces(encryptionParamSet);
                    if (!resNullable.StartsWith("urn:oid:", StringComparison.OrdinalIgnoreCase)) {
                        throw new CryptographicException(String.Format(CultureInfo.CurrentCulture, Resources.Cryptography_InvalidFromXmlString, "Gost3410_2012_256", "encryptionParamSet"));
                    }

                    key.EncryptionParamSet = resNullable.Substring(8);
                }
            }

            // PublicKey is always required. Text that is not valid Base64 makes Convert throw a
            // FormatException.
            String publicKey = SearchForTextByLocalTag("PublicKey", elem);
            key.PublicKey = Convert.FromBase64String(CPUtils.DiscardWhiteSpaces(publicKey));

            // PrivateKey is optional. Without it, the parameters passed to ImportParameters carry
            // only the public part.
            string privateKey = SearchForTextByLocalTag("PrivateKey", elem, true);
            if (privateKey != null) {
                key.PrivateKey = Convert.FromBase64String(CPUtils.DiscardWhiteSpaces(privateKey));
            }

            return key;
        }

        /// <summary>
        /// Returns the text of the first child with the given local tag. A missing tag throws
        /// unless canZero is set, in which case null is returned. An element that has child
        /// elements is rejected, so only leaf text is accepted.
        /// </summary>
        private static String SearchForTextByLocalTag(String ltag, SecurityElement elem, bool canZero = false) {
            SecurityElement key = SecurityParser.SearchForChildByLocalTag(ltag, elem);
            if (key == null) {
                if (canZero) {
                    return null;
                }
                throw new CryptographicException(String.Format(CultureInfo.CurrentCulture, Resources.Cryptography_InvalidFromXmlString, "Gost3410_2012_256", ltag));
            }
            if (key.Children != null) {
                throw new CryptographicException(String.Format(CultureInfo.CurrentCulture, Resources.Cryptography_InvalidFromXmlString, "Gost3410_2012_256", ltag));
            }
            return key.Text;
        }

        // Метод формирует Xml-строку с параметрами ключа Gost3410_2012_256
        internal static String ParamsToXmlString(Gost3410Parameters parameters) {

            StringBuilder strb = new StringBuilder();
            
            strb.Append("<GOSTKeyValue>");
            // The parameter block is written when any of the three sets is non-null.
            if (parameters.DigestParamSet != null || parameters.EncryptionParamSet != null ||
                parameters.PublicKeyParamSet != null) {
                // publicKeyParamSet and digestParamSet are written unconditionally inside the
                // block, because the parser requires both once PublicKeyParameters is present.
                strb.Append("<PublicKeyParameters>");
                strb.Append("<publicKeyParamSet>" + 
                    "urn:oid:" + parameters.PublicKeyParamSet + "</publicKeyParamSet>");
                strb.Append("<digestParamSet>" + "urn:oid:" + 
                    parameters.DigestParamSet + "</digestParamSet>");

                // encryptionParamSet is optional on both the writing and parsing sides, so it is
                // emitted only when set.
                if (parameters.EncryptionParamSet != null) {
                    strb.Append("<encryptionParamSet>" + "urn:oid:" + 
                        parameters.EncryptionParamSet + "</encryptionParamSet>");
                }
                strb.Append("</PublicKeyParameters>");
            }

            // PublicKey is always written, matching the parser's requirement for it.
            // Convert.ToBase64String throws on a null array.
            strb.Append("<PublicKey>" + Convert.ToBase64String(parameters.PublicKey) + 
                "</PublicKey>");
            // The PrivateKey element appears only when the exported parameters carry a private
            // key.
            if (parameters.PrivateKey != null) {
                strb.Append("<PrivateKey>" + Convert.ToBase64String(parameters.PrivateKey) + 
                    "</PrivateKey>");
            }
            strb.Append("</GOSTKeyValue>");
            return strb.ToString();
        }

        /// <summary>
        /// Функция для выбора алгоритмов по строкам
        /// </summary>
        /// <param name="algName">Выбираемый алгоритм</param>
        /// <returns>Экземпляр данного класса</returns>
        [ComVisible(false)]
        new static public Gost3410_2012_256 Create(string algName) {
            // CryptoConfig.CreateFromName returns null for an unknown name, and casting null
            // yields null. An object mapped to some other type makes the cast throw
            // InvalidCastException.
            return (Gost3410_2012_256)(CryptoConfig.CreateFromName(algName));
        }

        [System.Security.SecuritySafeCritical]
        [System.Security.Permissions.ReflectionPermissionAttribute(System.Security.Permissions.SecurityAction.Assert, MemberAccess = true)]
        public override void FromXmlString(String xmlString) {
            // The whole string is parsed before ImportParameters runs, so any parse error is
            // thrown before the subclass changes its key.
            Gost3410Parameters parameters = ParamsFromXmlString(xmlString);
            ImportParameters(parameters);
        }

        public override String ToXmlString(bool includePrivateParameters) {
            // includePrivateParameters only decides what ExportParameters returns. The writer
            // emits PrivateKey whenever the result contains one.
            Gost3410Parameters parameters = ExportParameters(includePrivateParameters);
            return ParamsToXmlString(parameters);
        }

    }
}
