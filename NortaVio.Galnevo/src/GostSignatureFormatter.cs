/*
 * Creates GOST signatures from a precomputed hash for the standard .NET signature-formatter
 * pipeline. Like GostSignatureDeformatter, it pins the hash algorithm to the OID that CryptoConfig
 * maps for "GOST3411" and rejects any other name in SetHashAlgorithm. CreateSignature asks the
 * Gost3410 key for the signature and returns its bytes in reversed order, which
 * GostSignatureDeformatter reverses again before verifying. A key must first be set by the
 * constructor or SetKey.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Создает цифровую подпись из уже готовых хэш-кода и ключа.
    /// </summary>
    [ComVisible (true)]
    public class GostSignatureFormatter : AsymmetricSignatureFormatter
    {
        private Gost3410 gostKey_;
        /// <summary>
        /// This stays null when CryptoConfig has no mapping for "GOST3411", and CreateSignature
        /// then refuses to sign.
        /// </summary>
        private string oid_;

        /// <summary>
        /// Создает новый экземпляр класса GostSignatureFormatter.
        /// </summary>
        public GostSignatureFormatter()
        {
            oid_ = CryptoConfig.MapNameToOID("GOST3411");
        }

        /// <summary>
        /// Создает новый экземпляр класса GostSignatureFormatter с заданным ключом.
        /// </summary>
        /// <param name="key">
        /// Закрытый ключ, используемый для создания подписи.
        /// </param>
        public GostSignatureFormatter(AsymmetricAlgorithm key)
            : this()
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            Gost3410 gostKey = key as Gost3410;
            if (gostKey == null)
            {
                throw new CryptographicException
                    (NortaVio.Galnevo.Properties.Resources.Cryptography_Assymmetric_GOST3410_2001);
            }
            gostKey_ = gostKey;
        }

        #region AsymmetricSignatureFormatter Members

        /// <summary>
        /// Возвращает подпись асимметричного хэш-кода
        /// </summary>
        /// <param name="rgbHash">хэш-код.</param>
        /// <returns>
        /// Данные подписи.
        /// </returns>
        public override byte[] CreateSignature(byte[] rgbHash)
        {
            // The checks run in the order OID, key, hash, so a formatter with neither OID nor key
            // reports the missing OID first.
            if (oid_ == null)
            {
                throw new CryptographicUnexpectedOperationException
                    (NortaVio.Galnevo.Properties.Resources.Cryptography_MissingOID);
            }
            if (gostKey_ == null)
            {
                throw new CryptographicUnexpectedOperationException
                    (NortaVio.Galnevo.Properties.Resources.Cryptography_MissingKey);
            }
            if (rgbHash == null)
            {
                throw new ArgumentNullException("rgbHash");
            }
            // For compatibiiety with WCF
            // WCF signs in reverse order, which is not compatible with Gost3411
            // So we reverse back.
            byte [] rgbSignature = gostKey_.CreateSignature(rgbHash);
            // For example, if the key returns bytes 01 02 03 04, the caller receives 04 03 02 01,
            // and GostSignatureDeformatter turns them back into 01 02 03 04 before verifying.
            Array.Reverse(rgbSignature);
            return rgbSignature;
        }

        /// <summary>
        /// Задает хэш-алгоритм, используемый в подписи.
        /// </summary>
        /// <param name="strName">Алгоритм, используемый в процессе подписи.</param>
        public override void SetHashAlgorithm(string strName)
        {
            // This only checks the name. Nothing is stored, so a matching call changes nothing and
            // a mismatched one throws.
            if (CryptoConfig.MapNameToOID(strName) != oid_)
            {
                throw new CryptographicUnexpectedOperationException
                    (NortaVio.Galnevo.Properties.Resources.Cryptography_InvalidOperation);
            }
        }

        /// <summary>
        /// Задает закрытый ключ, используемый при создании подписи.
        /// </summary>
        /// <param name="key">
        /// Закрытый ключ.
        /// </param>
        public override void SetKey(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            Gost3410 gostKey = key as Gost3410;
            if (gostKey == null)
            {
                throw new CryptographicException
                    (NortaVio.Galnevo.Properties.Resources.Cryptography_Assymmetric_GOST3410_2001);
            }
            // Replaces any earlier key; the next CreateSignature uses this one.
            gostKey_ = gostKey;
        }
        #endregion
    }
}
