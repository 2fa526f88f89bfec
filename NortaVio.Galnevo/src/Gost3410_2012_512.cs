/*
 * Abstract base for GOST R 34.10-2012 512-bit key algorithms. Concrete providers supply signing,
 * verification, parameter import and export, and key agreement. This class adds creation through
 * CryptoConfig, fixed algorithm URNs, and XML serialization. FromXmlString parses a GOSTKeyValue
 * document into Gost3410Parameters and passes them to ImportParameters, while ToXmlString writes
 * ExportParameters output using the same tag names and urn:oid: prefix that the parser expects.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security;
using System.Security.Permissions;
using NortaVio.Galnevo.Properties;
using System.Globalization;


namespace NortaVio.Galnevo
{
    /// <summary>
    /// Derived classes implement the five abstract members, and the XML methods below call
    /// ExportParameters and ImportParameters, so their results depend on those implementations.
    /// </summary>
    [ComVisible(true)]
    public abstract class Gost3410_2012_512 : AsymmetricAlgorithm
    {
        public abstract byte[] CreateSignature(byte[] hash);

        public abstract bool VerifySignature(byte[] hash, byte[] signature);

        public abstract Gost3410Parameters ExportParameters(bool includePrivateParameters);

        public abstract void ImportParameters(Gost3410Parameters parameters);

        public abstract GostSharedSecretAlgorithm CreateAgree(Gost3410Parameters alg);

        /// <summary>
        /// Конструктор класса.
        /// </summary>
        protected Gost3410_2012_512()
        {
        }

        [ComVisible(false)]
        public static new Gost3410_2012_512 Create()
        {
            // Resolves the class's full name through CryptoConfig, so it returns whatever type is
            // registered under that name.
            return Create(typeof(Gost3410_2012_512).FullName);
        }

        [ComVisible(false)]
        public static new Gost3410_2012_512 Create(string algName)
        {
            // CryptoConfig.CreateFromName returns null for an unregistered name, which gives null
            // here; a registered object of another type makes the cast throw InvalidCastException.
            return (Gost3410_2012_512)CryptoConfig.CreateFromName(algName);
        }

        [SecuritySafeCritical, ReflectionPermission(SecurityAction.Assert, MemberAccess = true)]
        public override void FromXmlString(string xmlString)
        {
            // Parsing finishes before ImportParameters is called, so malformed XML throws without
            // reaching ImportParameters.
            Gost3410Parameters parameters = ParamsFromXmlString(xmlString);
            ImportParameters(parameters);
        }

        public override string ToXmlString(bool includePrivateParameters)
        {
            // includePrivateParameters only controls what ExportParameters returns;
            // ParamsToXmlString writes PrivateKey whenever the exported parameters carry one.
            Gost3410Parameters parameters = ExportParameters(includePrivateParameters);
            return ParamsToXmlString(parameters);

        }

        public override string SignatureAlgorithm
        {
            get
            {
                // Constant URN that does not depend on the key's parameters.
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-512";
            }
        }

        public override string KeyExchangeAlgorithm
        {
            get
            {
                return "urn:ietf:params:xml:ns:cpxmlsec:algorithms:transport-gost2012-512";
            }
        }

        #region Семантический разбор


        /// <summary>
        /// Разбор параметров ключа из XML строки
        /// </summary>
        /// <param name="xmlString">XML строка с параметрами ключа</param>
        /// <remarks>
        /// Часть 'имясекции/значение параметра:'Имя Xml тэга
        ///<PublicKeyParameters>
        ///<publicKeyParamSet>urn:oid:b_gost_3410_2012_512_paramSetA</publicKeyParamSet>  
        ///<digestParamSet>urn:oid:1.2.643.7.1.1.2.3</digestParamSet>  
        ///<encryptionParamSet>urn:oid:1.2.643.7.1.1.5.1.7</encryptionParamSet>  
        ///</PublicKeyParameters> 
        ///<PublicKey>Значение параметра в BASE-64 представлении</PublicKey>
        ///<PrivateKey>Значение параметра в BASE-64 представлении</PrivateKey>
        ///</remarks>         
        [SecurityCritical]
        private static Gost3410Parameters ParamsFromXmlString(string xmlString)
        {
            if (xmlString == null)
                throw new ArgumentNullException("xmlString");         

            Gost3410Parameters gostParams = new Gost3410Parameters();

            // The whole string is parsed into a SecurityElement tree; a string with no top element
            // fails with the GOSTKeyValue message.
            SecurityParser sp = new SecurityParser(xmlString);

            SecurityElement el = sp.GetTopElement();
            if (el == null)
            {
                throw new CryptographicException(
                    string.Format(
                        CultureInfo.CurrentCulture,
                        Resources.Cryptography_InvalidFromXmlString,
                        typeof(Gost3410_2012_512).Name,
                        "GOSTKeyValue"));
            }

            // открываем первый тэг
            SecurityElement openTag = SecurityParser.SearchForChildByLocalTagRecursive(
                "GOSTKeyValue", el);
            
            // When the recursive search returns null, all further lookups continue in the top
            // element itself.
            if (openTag != null)
                el = openTag;

            // <PublicKeyParameters>
            SecurityElement pkpe = SecurityParser.SearchForChildByLocalTag(
                "PublicKeyParameters", el);
            // PublicKeyParameters is optional; when present, publicKeyParamSet and digestParamSet
            // inside it are required, and encryptionParamSet is optional.
            if (pkpe != null)
            {
                // получаем publicKeyParamSet - 'обязательное значение
                string pkpsStr = SearchForTextByLocalTag(
                    "publicKeyParamSet", pkpe, false);
           
                string pkpsCheckRes = CPUtils.DiscardWhiteSpaces(pkpsStr);

                // The prefix check ignores case, so "URN:OID:1.2.3" passes, and Substring(8) drops
                // exactly those eight characters, leaving "1.2.3".
                if (!pkpsCheckRes.StartsWith(
                    "urn:oid:", StringComparison.OrdinalIgnoreCase))
                {
                    throw new CryptographicException(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            Resources.Cryptography_InvalidFromXmlString,
                            typeof(Gost3410_2012_512).Name,
                            "publicKeyParamSet"));
                }
                // заносим в gostParams
                gostParams.PublicKeyParamSet = pkpsCheckRes.Substring(8);

                // digestParamSet - обязательное значение
                string dpsStr = SearchForTextByLocalTag(
                   "digestParamSet", pkpe, false);
                string dpsCheckRes = CPUtils.DiscardWhiteSpaces(dpsStr);

                if (!dpsCheckRes.StartsWith(
                    "urn:oid:", StringComparison.OrdinalIgnoreCase))
                {
                    throw new CryptographicException(
                        string.Format(
                            CultureInfo.CurrentCulture,
                            Resources.Cryptography_InvalidFromXmlString,
                            typeof(Gost3410_2012_512).Name,
                            "digestParamSet"));
                }
                // заносим в gostParams
                gostParams.DigestParamSet = dpsCheckRes.Substring(8);

                


                // encryptionParamSet - опциональный (может отсутствовать)
                string epsStr = SearchForTextByLocalTag(
                    "encryptionParamSet", pkpe, true);
                // A missing encryptionParamSet leaves EncryptionParamSet unassigned; a present one
                // must carry the same urn:oid: prefix.
                if (epsStr != null)
                {
                    string epsCheckRes = CPUtils.DiscardWhiteSpaces(epsStr);

                    if (!epsCheckRes.StartsWith("urn:oid:",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        throw new CryptographicException(
                            string.Format(
                                CultureInfo.CurrentCulture,
                                Resources.Cryptography_InvalidFromXmlString,
                                typeof(Gost3410_2012_512).Name,
                                "encryptionParamSet"));
                    }
                    // заносим в gostParams
                    gostParams.EncryptionParamSet = epsCheckRes.Substring(
                        8);
                }
            } // end of Параметры в тэге <PublicKeyParameters>

            // Открытый ключ - значение тэга <PublicKey>
            string xmlStrPublicKey = SearchForTextByLocalTag(
                "PublicKey", el, false);
            // переводим в массив байтов base64 строку
            gostParams.PublicKey = Convert.FromBase64String(
                CPUtils.DiscardWhiteSpaces(xmlStrPublicKey));

            // Закрытый ключ - значение тэга <PrivateKey>, если есть
            string xmlStrPrivateKey = SearchForTextByLocalTag(
                "PrivateKey", el, true);
            // PublicKey was required above and throws when absent; PrivateKey is optional and
            // stays unassigned when its tag is missing. Invalid base64 in either makes
            // Convert.FromBase64String throw FormatException.
            if (xmlStrPrivateKey != null)
            {
                // переводим в массив байтов base64 строку
                gostParams.PrivateKey = Convert.FromBase64String(
                    CPUtils.DiscardWhiteSpaces(xmlStrPrivateKey));
            }
   
            return gostParams;       
        }// end of ParamsFromXmlString

        /// <summary>
        /// Найти значение тэга
        /// </summary>
        /// <param name="ltag">Тэг хранения параметра без пространства имен</param>
        /// <param name="elem">Секция поиска</param>
        /// <param name="canZero">Допустимость отсутствия параметра</param>
        /// <returns>Значение тэга, если тэг найден</returns>
        private static string SearchForTextByLocalTag(string ltag,
            SecurityElement elem, bool canZero)
        {
            SecurityElement sec_tmp = SecurityParser.SearchForChildByLocalTag(ltag, elem);
            // A missing tag returns null only when canZero is true; otherwise it raises a
            // CryptographicException naming ltag.
            if (sec_tmp == null)
            {
                if (canZero)
                    return null;
                throw new CryptographicException(
                   string.Format(
                       CultureInfo.CurrentCulture,
                       Resources.Cryptography_InvalidFromXmlString,
                       typeof(Gost3410_2012_512).Name,
                       ltag));

            }
            // A tag with child elements is rejected, so <PublicKey><x/></PublicKey> fails even
            // though the tag exists.
            if (sec_tmp.Children != null)//смысл - свойство не должно быть объектом 
            {
                throw new CryptographicException(
                   string.Format(
                       CultureInfo.CurrentCulture,
                       Resources.Cryptography_InvalidFromXmlString,
                       typeof(Gost3410_2012_512).Name,
                       ltag));
            }
            return sec_tmp.Text;
        }




        private static string ParamsToXmlString(Gost3410Parameters parameters)
        {
            // сериализация в XML
            StringBuilder sb = new StringBuilder();
            // The wrapper and tag names match those ParamsFromXmlString reads, so output from this
            // method goes back through FromXmlString's parser.
            sb.Append("<GOSTKeyValue>"); // начало тэга
                                             // Вполне достаточно хотя бы одного параметра
            if (parameters.PublicKeyParamSet != null ||
                parameters.DigestParamSet != null ||
                parameters.EncryptionParamSet != null)
            {
                sb.Append("<PublicKeyParameters>");// начало секции тэга
                                                     // открытый ключ

                sb.Append(
                    "<publicKeyParamSet>" + "urn:oid:"
                    + parameters.PublicKeyParamSet + "</publicKeyParamSet>");
                // для хэширования
                sb.Append(
                    "<digestParamSet>" + "urn:oid:"
                    + parameters.DigestParamSet + "</digestParamSet>");
                // МИ спец. параметры
                if (parameters.EncryptionParamSet != null)
                {
                    // encryptionParamSet is written only when set, matching the parser's treatment
                    // of it as optional.
                    sb.Append(
                        "<encryptionParamSet>" + "urn:oid:"
                        + parameters.EncryptionParamSet + "</encryptionParamSet>");
                }
                sb.Append("</PublicKeyParameters>"); // закрытие секции
            }

            // PublicKey is required
            sb.Append("<PublicKey>" +
                Convert.ToBase64String(parameters.PublicKey) +
                "</PublicKey>");
            // PublicKey must be non-null because it is always written and Convert.ToBase64String
            // throws ArgumentNullException on null; PrivateKey is written only when present.
            if (parameters.PrivateKey != null)
            {
                sb.Append("<PrivateKey>" +
                    Convert.ToBase64String(parameters.PrivateKey) +
                    "</PrivateKey>");
            }
            sb.Append("</GOSTKeyValue>"); // закрытие тэга
            return sb.ToString();
        }// end of ParamsToXmlString

        #endregion
    }// end of Gost3410_2012_512
} // end of NortaVio.Galnevo
