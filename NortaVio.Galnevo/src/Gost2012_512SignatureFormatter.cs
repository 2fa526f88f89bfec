/*
 * Creates GOST R 34.10-2012 512-bit signatures through the AsymmetricSignatureFormatter contract.
 * The key comes from the constructor or SetKey and must be a Gost3410_2012_512. SetHashAlgorithm
 * only checks the name against the GOST R 34.11-2012 512-bit hash OID. CreateSignature signs the
 * given hash with that key and reverses the byte order of the result, which
 * Gost2012_512SignatureDeformatter reverses back before verifying.
 */
using System;
using System.Linq;

using System.Security.Cryptography;
using System.Runtime.InteropServices;
using NortaVio.Galnevo.Properties;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Предоставляет возможность создания цифровой подписи
    /// по ГОСТ Р 34.10-2012/512 бит
    /// </summary>
    [ComVisible(true)]
    public class Gost2012_512SignatureFormatter : AsymmetricSignatureFormatter
    {
        /// <summary>
        /// Null until a key is supplied, and CreateSignature throws while it is unset.
        /// </summary>
        private Gost3410_2012_512 gostKey_;
        /// <summary>
        /// Set once by the parameterless constructor from CryptoConfig; SetHashAlgorithm compares
        /// against it and never changes it.
        /// </summary>
        private string oid_;

        /// <summary>
        /// Инициализирует новый экземпляр класса Gost2012_512SignatureFormatter
        /// </summary>
        public Gost2012_512SignatureFormatter()
        {
            this.oid_ = CryptoConfig.MapNameToOID("GOST3411_2012_512");
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса Gost2012_512SignatureFormatter
        /// с указанным ключом
        /// </summary>
        /// <param name="key">Ключ, на основе которого строится объект
        /// Gost2012_512SignatureFormatter</param>
        public Gost2012_512SignatureFormatter(AsymmetricAlgorithm key)
            : this()
        {
            // Runs after this(), so oid_ is set before the key is validated.
            if (key == null)
                throw new ArgumentNullException("key");
            Gost3410_2012_512 gostKey = key as Gost3410_2012_512;
            
            if (gostKey == null)
                throw new CryptographicException(Resources.Cryptography_Assymmetric_GOST3410_2012_512);
            this.gostKey_ = gostKey;
        } // Gost2012_512SignatureFormatter

        /// <summary>
        /// Создает цифровую подпись с помощью закрытого ключа
        /// ГОСТ Р 34.10-2012/512 бит
        /// </summary>
        /// <param name="rgbHash">Хэш данных, которые описывает 
        /// возвращаемая подпись</param>
        /// <returns>Цифровую подпись, описывающую входные данные</returns>
        public override byte[] CreateSignature(byte[] rgbHash)
        {
            // Checks run in the order OID, key, hash, so the first missing item is the one
            // reported.
            if (this.oid_ == null)
                throw new CryptographicUnexpectedOperationException(Resources.Cryptography_MissingOID);
            if (this.gostKey_ == null)
                throw new CryptographicUnexpectedOperationException(Resources.Cryptography_MissingKey);
            // The reversal below works in place on the array the key returned, so bytes 01 02 03
            // from the key come back as 03 02 01.
            if (rgbHash == null)
                throw new ArgumentNullException("rgbHash");
            // создаем подпись для хэша данных
            byte[] pbSignature = (byte[])gostKey_.CreateSignature(rgbHash);
            // переворачиваем байты полученной подписи
            Array.Reverse(pbSignature);
            // возвращаем подпись
            return pbSignature;
        } // end of CreateSignature

        /// <summary>
        /// Устанавливает объект хеш-алгоритма 
        /// для создания подписи
        /// </summary>
        /// <param name="strName">Имя хеш-алгоритма,
        /// используемого при создании подписи</param>
        public override void SetHashAlgorithm(string strName)
        {
            // проверяем, переданный объект - объекту ГОСТ Р 34.10-2012/512
            if (CryptoConfig.MapNameToOID(strName) != this.oid_)
                throw new CryptographicUnexpectedOperationException(
                    Resources.Cryptography_InvalidOperation);
        } // SetHashAlgorithm

        /// <summary>
        /// Устанавливает действительный ключ для формирования подписи
        /// </summary> 
        /// <param name="key">AsymmetricAlgorithm, содержащий 
        /// закрытый ключ, который требуется использовать при создавании подписи</param>
        public override void SetKey(AsymmetricAlgorithm key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            Gost3410_2012_512 gostKey = key as Gost3410_2012_512;
            
            if (gostKey == null)
                throw new CryptographicException(Resources.Cryptography_Assymmetric_GOST3410_2012_512);
            
            // A later SetKey replaces the earlier key.
            this.gostKey_ = gostKey;
        } // SetKey
    } // end of Gost2012_512SignatureFormatter
}
