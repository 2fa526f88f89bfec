/*
 * Verifies GOST R 34.10-2012 256-bit signatures through the AsymmetricSignatureDeformatter
 * contract. The key arrives through the constructor or SetKey and must be a Gost3410_2012_256.
 * SetHashAlgorithm only confirms that the name maps to the GOST R 34.11-2012 256-bit hash OID and
 * stores nothing. VerifySignature reverses the signature's byte order before handing it to the
 * key, which undoes the reversal Gost2012_256SignatureFormatter applies.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using NortaVio.Galnevo.Properties;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Предоставляет возможность десериализации открытого ключа
    /// и проверки подписи ГОСТ Р 34.10-2012/256 бит
    /// </summary>
    [ComVisible(true)]
    public class Gost2012_256SignatureDeformatter : AsymmetricSignatureDeformatter
    {
        /// <summary>
        /// Null until a key is given, and VerifySignature refuses to run while it is unset.
        /// </summary>
        private Gost3410_2012_256 gostKey_;
        /// <summary>
        /// The OID that every hash name passed to SetHashAlgorithm must map to; it is fixed at
        /// construction.
        /// </summary>
        private string oid_;

        /// <summary>
        /// Инициализирует новый экземпляр класса Gost2012_256SignatureDeformatter
        /// </summary>
        public Gost2012_256SignatureDeformatter()
        {
            this.oid_ = CryptoConfig.MapNameToOID("GOST3411_2012_256");
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса Gost2012_256SignatureDeformatter 
        /// с указанным ключом
        /// </summary>
        /// <param name="key">Ключ, на основе которого строится объект
        /// Gost2012_256SignatureDeformatter</param>
        public Gost2012_256SignatureDeformatter(AsymmetricAlgorithm key)
            : this()
        {
            // The parameterless constructor runs first via this(), so oid_ is already set when the
            // key is checked.
            if (key == null)
                throw new ArgumentNullException("key");
            Gost3410_2012_256 gostKey = key as Gost3410_2012_256;

            // A non-null key of another algorithm, e.g. an RSA key, fails the as-cast and is
            // rejected with CryptographicException rather than ArgumentException.
            if (gostKey == null)
                throw new CryptographicException(Resources.Cryptography_Assymmetric_GOST3410_2012_256);
            this.gostKey_ = gostKey;
        } // Gost2012_256SignatureDeformatter
        #region AsymmetricSignatureDeformatter methods

        /// <summary>
        /// Устанавливает объект хэш-функции для AsymmetricSignatureDeformatter
        /// </summary>
        /// <param name="strName">Имя хэш-функции, которая будет использоваться 
        /// в операции проверки подписи</param>
        public override void SetHashAlgorithm(string strName)
        {
            // проверяем, переданный объект - объекту ГОСТ Р 34.10-2012/256
            if (CryptoConfig.MapNameToOID(strName) != this.oid_)
                throw new CryptographicUnexpectedOperationException(Resources.Cryptography_InvalidOperation);
        } // SetHashAlgorithm

        /// <summary>
        /// Устанавливает объект ключа для AsymmetricSignatureDeformatter
        /// </summary>
        /// <param name="key">Ключ, который содержит открытый ключ,
        /// используемый для AsymmetricSignatureDeformatter</param>
        public override void SetKey(AsymmetricAlgorithm key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            Gost3410_2012_256 gostKey = key as Gost3410_2012_256;

            if (gostKey == null)
                throw new CryptographicException(Resources.Cryptography_Assymmetric_GOST3410_2012_256);
           
            // Replaces any key set earlier, so the last SetKey call wins.
            this.gostKey_ = gostKey;
        } // SetKey


        /// <summary>
        /// Проверяет подпись удостоверяющую данные по ГОСТ Р 34.10-2012/256
        /// бит
        /// </summary>
        /// <param name="rgbHash">Хэш данных, которые проверяет подпись</param>
        /// <param name="rgbSignature">Подпись, которая будет проверятся</param>
        /// <returns>Значение true, если подпись подходит данным, в противном случае false</returns>
        public override bool VerifySignature(byte[] rgbHash, 
            byte[] rgbSignature)
        {
            if (rgbHash == null)
                throw new ArgumentNullException("rgbHash");
            if (rgbSignature == null)
                throw new ArgumentNullException("rgbSignature");
            // Checked after the arguments, so null arguments are reported before a missing key.
            // The clone is reversed, not the input, so the caller's array is left as passed; e.g.
            // signature bytes 01 02 03 are checked as 03 02 01.
            if (gostKey_ == null)
                throw new CryptographicUnexpectedOperationException(Resources.Cryptography_MissingKey);
            // копия массива, к которой потом Array.Reverse - для valid проверки
            byte[] rgbCopySignature = (byte[])rgbSignature.Clone();
            // переворачиваем массив подписи
            Array.Reverse(rgbCopySignature);
            // проверяем полученную подпись
            return gostKey_.VerifySignature(rgbHash, rgbCopySignature);
        } // VerifySignature

        #endregion // AsymmetricSignatureDeformatter methods
    } // end of Gost2012_256SignatureDeformatter
}
