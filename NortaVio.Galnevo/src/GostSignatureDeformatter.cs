/*
 * Verifies GOST signatures against a precomputed hash for the standard .NET signature-deformatter
 * pipeline. The constructor fixes the hash algorithm to the OID that CryptoConfig maps for
 * "GOST3411", and SetHashAlgorithm accepts only names that map to that same OID. A Gost3410 key,
 * given through the constructor or SetKey, makes the actual check. Before that check,
 * VerifySignature reverses the byte order of the incoming signature, undoing the reversal done by
 * GostSignatureFormatter.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Проверяет подпись по алгоритму ГОСТ Р 34.10–2001 или ГОСТ Р 34.10–94.
    /// </summary>
    [ComVisible (true)]
    public class GostSignatureDeformatter: AsymmetricSignatureDeformatter
    {
        private Gost3410 gostKey_;
        /// <summary>
        /// OID of the only hash algorithm accepted; it is null if CryptoConfig has no mapping for
        /// "GOST3411".
        /// </summary>
        private string oid_;

        /// <summary>
        /// Создает новый экземпляр класса GostSignatureDeformatter.
        /// </summary>
        public GostSignatureDeformatter()
        {
            oid_ = CryptoConfig.MapNameToOID("GOST3411");
        }

        /// <summary>
        /// Создает новый экземпляр класса GostSignatureDeformatter с заданным объектом "алгоритм с закрытым/открытым ключом" 
        /// </summary>
        /// <param name="key">
        ///Объект "алгоритм с закрытым/открытым ключом", используемый для проверки подписи. Это должен быть экземпляр объекта Gost3410CryptoServiceProvider.
        /// </param>
        public GostSignatureDeformatter(AsymmetricAlgorithm key)
            : this()
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            // The 'as' cast lets a non-GOST key end in a CryptographicException rather than an
            // InvalidCastException.
            Gost3410 gostKey = key as Gost3410;
            if (gostKey == null)
            {
                throw new CryptographicException
                    (NortaVio.Galnevo.Properties.Resources.Cryptography_Assymmetric_GOST3410_2001);
            }
            gostKey_ = gostKey;
        }

        #region AsymmetricSignatureDeformatter Members

        /// <summary>
        /// Задает хэш-алгоритм, используемый при проверке открытого ключа.
        /// </summary>
        /// <param name="strName">Алгоритм, используемый в процессе проверки.</param>
        /// <exception cref="CryptographicUnexpectedOperationException">Хэш-алгоритм не может быть задан, так как он содержится в создаваемой подписи.</exception>
        public override void SetHashAlgorithm(string strName)
        {
            // The names are compared by OID rather than as text, so any name CryptoConfig maps to
            // the GOST3411 OID passes. Nothing is stored, because the hash algorithm cannot
            // change.
            if (CryptoConfig.MapNameToOID(strName) != oid_)
            {
                throw new CryptographicUnexpectedOperationException
                    (NortaVio.Galnevo.Properties.Resources.Cryptography_InvalidOperation);
            }
        }

        /// <summary>
        /// Задает ключ, используемый при проверке открытого ключа.
        /// Этот метод всегда должен вызываться до проверки открытого ключа. 
        /// </summary>
        /// <param name="key">Открытый ключ.</param>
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
            gostKey_ = gostKey;
        }
        /// <summary>
        /// Проверяет, что хэш-код соответствует создается подпись.
        /// </summary>
        /// <param name="rgbHash">
        /// Хэш-код.
        /// </param>
        /// <param name="rgbSignature">
        /// Данные подписи.
        /// </param>
        /// <returns>
        /// <b>true</b> если подпись совпадает с указанным хэш-кодом, в противном случае - <b>false</b>.
        /// </returns>
        /// <exception cref="CryptographicUnexpectedOperationException">
        /// Ключ не задан.
        /// </exception>
        public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
        {
            if (rgbHash == null)
            {
                throw new ArgumentNullException("rgbHash");
            }

            if (rgbSignature == null)
            {
                throw new ArgumentNullException("rgbSignature");
            }

            // This runs after the argument checks, so a missing key is reported only once both
            // hash and signature are non-null.
            if (gostKey_ == null)
            {
                throw new CryptographicUnexpectedOperationException
                    (NortaVio.Galnevo.Properties.Resources.Cryptography_MissingKey);
            }
            // For compatibiiety with WCF
            // WCF signs in reverse order, which is not compatible with Gost3411
            // So we reverse back.
            byte[]  refSignature = (byte[]) rgbSignature.Clone();
            // The reversal works on a clone, so the caller's signature array stays unchanged. For
            // example, if the key produced 01 02 03 04, the formatter emitted 04 03 02 01, and
            // this step turns it back into 01 02 03 04 before the key checks it.
            Array.Reverse (refSignature);
            // The hash goes to the Gost3410 key unchanged, and the key makes the decision.
            return gostKey_.VerifySignature(rgbHash, refSignature);
        }
        #endregion
    }
}
