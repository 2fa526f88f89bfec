/*
 * Derives a secondary protection key from a passphrase, a key name and a certificate whose private
 * key is a GOST R 34.10 key. The constructor encodes both strings as UTF-8, keeps the certificate
 * and computes the key at once, so GetKeyValue only hands back stored bytes. SessKeyVKO masks the
 * certificate's own public key blob with a hash of the passphrase and agrees a session key against
 * the private key through TryXbyVKO, retrying with an altered blob on failure. That session key
 * handle seeds a Gost28147 provider, and ComputeKeyForHash then returns the HMAC, under that key,
 * of a buffer built from a hashed seed of key name and issuer name plus the passphrase hash.
 */
using System;
using System.Linq;
using System.Text;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Security.Cryptography;
using System.Security.Permissions;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Реализация алгоритма ComputeKey для формирования 
    /// вторичного ключа защиты информации
    /// </summary>
    public class CPComputeKey
    {
        /// <summary>
        /// Идентификатор вторичного ключа защиты информации, используемый в
        /// алгоритме ComputeKey
        /// </summary>
        private byte[] pbKeyName_;
        /// <summary>
        /// Входной пароль в виде UTF-8 строки, используемый в алгоритме
        /// ComputeKey
        /// </summary>
        private byte[] pbPassphrase_;
        /// <summary>
        /// Сертификат, используемый при формировании секретного ключа ГОСТ, 
        /// необходимо иметь доступ к закрытому ключу
        /// </summary>
        private X509Certificate2 cert_;
        /// <summary>
        /// Вторичный ключ защиты информации (КЗИ)
        /// </summary>
        private byte[] pbKeyValue_;

        /// <summary>
        /// Алгоритм ComputeKey. 
        /// </summary>
        /// <param name="passphrase">Входной пароль</param>
        /// <param name="cert">Сертификат с закрытым ключом ГОСТ для вычисления
        /// вторичного ключа защиты информации</param>
        /// <param name="keyName">Идентификатор ключа защиты информации</param>
        [SecuritySafeCritical]
        public CPComputeKey(string passphrase, X509Certificate2 cert,
            string keyName)
        {
            // Arguments are checked in the order passphrase, keyName, cert, so when several are
            // null the exception names the first of these.
            if (passphrase == null)
                throw new ArgumentNullException("passphrase");
            // passphrase должен быть в кодировке UTF-8
            this.pbPassphrase_ = Encoding.UTF8.GetBytes(passphrase);
            if (keyName == null)
                throw new ArgumentNullException("keyName");
            this.pbKeyName_ = Encoding.UTF8.GetBytes(keyName);

            // The key is derived only after all three fields are set, because the derivation reads
            // cert_, pbPassphrase_ and pbKeyName_; any exception it throws means no instance is
            // created.
            if (cert == null)
                throw new ArgumentNullException("cert");
            // В сертификате должен быть ключ ГОСТ
            this.cert_ = cert;
            // формируем вторичный ключ защиты информации
            this.pbKeyValue_ = CPComputeKeyForPassphrase();
        } // constructor CPComputeKey

        /// <summary>
        /// Получение сформированного ключа защиты информации
        /// </summary>
        /// <returns>Сформированный ключ защиты информации</returns>
        [SecuritySafeCritical]
        public byte[] GetKeyValue()
        {
            if (pbKeyValue_==null)
                throw new CryptographicException(
                    "The KeyValue is not generated");
            // Returns the stored array itself, not a copy, so a caller that changes it changes
            // what this instance returns afterwards.
            return pbKeyValue_;
        } // method GetKeyValue


        /// <summary>
        /// Вычисление вторичного ключа защиты информации для предустановленного пароля
        /// в случае, если известны параметры системы открытый/закрытый ключ (Gost3410)
        /// </summary>
        /// <returns>Сформированный ключ защиты информации</returns>
        [SecuritySafeCritical]
        private byte[] CPComputeKeyForPassphrase()
        {
            // вычисленный ключ защиты информации
            byte[] pbResult = null;

            // Если закрытый ключ не доступен, вычисление выдать недоступным
            if (cert_.PrivateKey == null)
                throw new CryptographicException(
                   "No private key is associated with the certificate");
            // The private key check above runs first, so a GOST certificate without a private key
            // fails with that message instead of this one.
            if (CryptoHelper.IsGostCertificate(cert_) == false)
                throw new CryptographicException("not Gost cert");

            // Из GostCertificate выделяем необходимые параметры открытого и закрытого ключей
            Gost3410CryptoServiceProvider prov3410 =
                cert_.PrivateKey as Gost3410CryptoServiceProvider;
            
            // 1) вычисление общего секретного ключа согласования
            // по открытой / закрытой ключевой паре и паролю
            SafeKeyHandleCP hSessionKey = SessKeyVKO(prov3410);

            // 2) Формирование ключа защиты информации
            // на основе общего секретного ключа
            using (Gost28147CryptoServiceProvider prov28147 =
                new Gost28147CryptoServiceProvider(hSessionKey, prov3410.InternalProvHandle))
            {
                // The Gost28147 provider wraps the agreed session key together with the 3410
                // provider's handle and is disposed as soon as the buffer is built.
                pbResult = ComputeKeyForHash(prov28147);
            } // prov28147

            return pbResult;

        } // CPComputeKeyForPassphrase


        /// <summary>
        /// Вычисление секретного ключа согласования
        /// </summary>
        /// <param name="prov3410">Gost3410 провайдер, содержащий закрытый ключ</param>
        /// <returns>Хэндл сессионного ключа</returns>
        [SecuritySafeCritical]
        private SafeKeyHandleCP SessKeyVKO(Gost3410CryptoServiceProvider prov3410)
        {
            // Возвращаемый идентификатор ключа
            SafeKeyHandleCP hSessionKey = null;

            // The digest is used only to hash the passphrase for masking and is disposed before
            // the session key handle is returned.
            using (Gost3411 digest = new Gost3411CryptoServiceProvider())
            {
                // буфер открытого ключа
                byte[] pbPublicBlob = prov3410.ExportCspBlob(false);
                
                // 1) импортируем открытый ключ
                SafeKeyHandleCP hPublicKey = SafeKeyHandleCP.InvalidHandle;
                // Importing the exported public blob yields a key handle, so the key can be
                // exported again through COMCryptography.ExportCspBlob into the blob that the
                // masking below writes into.
                COMCryptography.ImportCspBlob(pbPublicBlob, prov3410.InternalProvHandle,
                    CspProviderFlags.NoFlags, SafeKeyHandleCP.InvalidHandle, ref hPublicKey);

                // Экспорт открытого ключа в структуру PUBLICKEYBLOB
                pbPublicBlob = COMCryptography.ExportCspBlob(hPublicKey, SafeKeyHandleCP.InvalidHandle,
                    6, true);

                // 2) UserKey[32 октета] - маскирующий ключ:
                // хэш от пароля по ГОСТ Р 34.11-94

                // вычисление хэша
                byte[] hashPassw = digest.ComputeHash(pbPassphrase_);

                // Clears the top bit of the first hash byte, e.g. 0xC3 becomes 0x43. The hash then
                // overwrites the blob's bytes ending one byte before its end, so for a blob of
                // length L and a 32-byte hash it fills indices L-33 to L-2.
                hashPassw[0] = (byte)(hashPassw[0] & 0x7f);

                // Копируем полученный хэш в буфер открытого ключа
                Array.Copy(hashPassw, 0, pbPublicBlob,
                        pbPublicBlob.Length - hashPassw.Length - 1,
                        hashPassw.Length);

                // 3) вычислить ключ согласования.
                // Попытка может закончиться неудачей, поэтому после каждой неудачи 
                // в буфере уменьшаем на единицу байт перед хэшем
                bool bSetOk = false;
                // pos is the index where the copied hash starts, so it points at the byte whose
                // top bit was cleared; each failed attempt decrements that byte, e.g. 0x43, then
                // 0x42, then 0x41.
                int pos = pbPublicBlob.Length - hashPassw.Length - 1;
                // At most ten attempts are made, each with the blob altered one step further; the
                // first TryXbyVKO call that does not throw CryptographicException ends the loop,
                // and any other exception type propagates.
                for (int i = 0; i < 10; i++)
                {
                    try
                    {
                        hSessionKey = TryXbyVKO(prov3410,pbPublicBlob);

                        bSetOk = true;
                        break;
                    } // try
                    catch (CryptographicException)
                    {
                        // The byte wraps from 0x00 to 0xFF in the default unchecked context
                        // instead of throwing; a starting value of 0x05 reaches 0xFF after six
                        // failures.
                        pbPublicBlob[pos]--; //контрольный байт на единицу меньше
                    }  // END catch   
                } // for next try

                // After ten failures the masked blob is abandoned and a blob from the provider's
                // two-argument ExportCspBlob is used; this last TryXbyVKO is not wrapped in try,
                // so its exception reaches the caller.
                if (!bSetOk)
                {
                    byte[] simpleBlobKeyExchange = prov3410.ExportCspBlob(false, true);
                    hSessionKey = TryXbyVKO(prov3410, simpleBlobKeyExchange);
                }
            } // digest
            // The returned handle goes to CPComputeKeyForPassphrase, which hands it to the
            // Gost28147 provider.
            return hSessionKey;
        }

        /// <summary>
        /// Выполнить операцию общего секретного ключа VKO
        /// </summary>
        /// <param name="prov3410">Gost3410 провайдер, содержащий закрытый ключ</param>
        /// <param name="pbPublicBlob">Блоб открытого ключа</param>
        /// <returns>Идентификатор ключа</returns>
        [SecuritySafeCritical]
        private static SafeKeyHandleCP TryXbyVKO(Gost3410CryptoServiceProvider prov3410, byte[] pbPublicBlob)
        {
            // A null provider fails with ArgumentNullException, which the retry loop in SessKeyVKO
            // does not catch.
            if (prov3410 == null)
                throw new ArgumentNullException("prov3410");

            byte[] ProvTrans = new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 };
            int ParmTrans = 26142;
           
            // Вычислить общий секретный ключ (алгоритм CALG_SIMPLE_EXPORT)
            // Получить хэндл сессионного ключа
            SafeKeyHandleCP hTransKey = SafeKeyHandleCP.InvalidHandle;
            // Passing prov3410's own key handle as the import key is what ties the result to the
            // certificate's private key; a failure here is what SessKeyVKO retries on.
            COMCryptography.ImportCspBlob(pbPublicBlob, prov3410.InternalProvHandle,
                CspProviderFlags.NoFlags, prov3410.InternalKeyHandle, ref hTransKey);

            // Both parameters are applied on every call, so each retry produces an identically
            // configured handle from its blob.
            COMCryptography.SetKeyParamRgb(hTransKey,
                      1, ProvTrans); 
            COMCryptography.SetKeyParamDw(hTransKey,
                   7, ParmTrans);
            return hTransKey;
        }



        /// <summary>
        /// Вычислить ключ защиты информации по заданному провайдеру и паролю
        /// </summary>
        /// <param name="prov28147">Провайдер, в котором фиксируется
        /// имеющийся сеансовый ключ, используемый при вычислении имитовставки</param>
        /// <returns>Сформированный ключ защиты информации</returns>
        [SecuritySafeCritical]
        private byte[] ComputeKeyForHash(Gost28147CryptoServiceProvider prov28147)
        {
            byte[] pbResult; // вычисленный ключ

            // заготовка имитовставки
            using (Gost3411HMAC hmac
                = new Gost3411HMAC(prov28147))
            {
                // Формируем seed = HashName || KeyName || 0 || Issuer || 32
                byte[] seed;

                // pbFF holds a single zero byte and becomes the first byte of the seed.
                byte[] pbFF = new byte[1];
                byte[] pbIssuerName;

                using (MemoryStream stream = new MemoryStream())
                {
                    // Write(byte[]) emits the bytes with no length prefix, while Write(0) and
                    // Write(32) emit 4-byte little-endian ints; for key name "ab" and issuer bytes
                    // I, the seed is 00 61 62 00 00 00 00 || I || 20 00 00 00.
                    BinaryWriter binWriter = new BinaryWriter(stream);
                    binWriter.Write(pbFF); // метка первой фазы - 1 октет 0x00
                    binWriter.Write(pbKeyName_); // включаем идентификатор ключа защиты информации
                    binWriter.Write(0);

                    // The issuer bytes are the UTF-8 encoding of whatever
                    // cert_.IssuerName.ToString() returns, so that text decides part of the seed.
                    pbIssuerName = Encoding.UTF8.GetBytes(cert_.IssuerName.ToString());
                    binWriter.Write(pbIssuerName); // строковое представление IssuerName
                    binWriter.Write(32); // длина хэш-кода - 0x20 октетов

                    seed = stream.ToArray();
                }  // using stream

                using (Gost3411 digest = new Gost3411CryptoServiceProvider())
                {
                    // The seed is replaced by its GOST R 34.11 hash, so the final buffer holds a
                    // digest-length value instead of the variable-length raw seed.
                    seed = digest.ComputeHash(seed);

                    // HashPW = H(w) - хеш от входного пароля
                    byte[] HashPassw = digest.ComputeHash(pbPassphrase_);

                    // The final buffer is int 1, hashed seed, int 0, passphrase hash, int 1, int
                    // 0, with each int as 4 little-endian bytes; with 32-byte hashes it totals
                    // 4+32+4+32+4+4 = 80 bytes.
                    using (MemoryStream stream = new MemoryStream())
                    {
                        BinaryWriter binWriter = new BinaryWriter(stream);
                        binWriter.Write(1);
                        binWriter.Write(seed);
                        binWriter.Write(0);
                        binWriter.Write(HashPassw);
                        binWriter.Write(1);
                        binWriter.Write(0);

                        pbResult = stream.ToArray();
                    } // using stream

                    pbResult = hmac.ComputeHash(pbResult);
                } // digest
            } //hmac
            return pbResult;
        }
    } // end of CPComputeKey
} // end of NortaVio.Galnevo
