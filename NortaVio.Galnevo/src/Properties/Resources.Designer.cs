namespace NortaVio.Galnevo.Properties
{
    using System;
    
    
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Чтобы добавить или удалить член, измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Возврат кэшированного экземпляра ResourceManager, используемого этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("NortaVio.Galnevo.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Перезаписывает свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Это значение флага не определено.
        /// </summary>
        internal static string Argument_InvalidFlag {
            get {
                return ResourceManager.GetString("Argument_InvalidFlag", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Смещение или длина выходят за пределы диапазона для этого массива.
        /// </summary>
        internal static string Argument_InvalidOffLen {
            get {
                return ResourceManager.GetString("Argument_InvalidOffLen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Указанное значение недействительно..
        /// </summary>
        internal static string Argument_InvalidValue {
            get {
                return ResourceManager.GetString("Argument_InvalidValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Число неотрицательное и не может быть равно нулю..
        /// </summary>
        internal static string ArgumentOutOfRange_NeedNonNegNum {
            get {
                return ResourceManager.GetString("ArgumentOutOfRange_NeedNonNegNum", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на ASN1: Error decoding AlgorithmIdentifier.
        /// </summary>
        internal static string Cryptography_ASN1_Decode_Alg {
            get {
                return ResourceManager.GetString("Cryptography_ASN1_Decode_Alg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Error decoding {0}..
        /// </summary>
        internal static string Cryptography_ASN1_DecodeWithException {
            get {
                return ResourceManager.GetString("Cryptography_ASN1_DecodeWithException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Error encoding "{0}"..
        /// </summary>
        internal static string Cryptography_ASN1_EncodeWithException {
            get {
                return ResourceManager.GetString("Cryptography_ASN1_EncodeWithException", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Error encoding "{0}" with value "{1}"..
        /// </summary>
        internal static string Cryptography_ASN1_EncodeWithValue {
            get {
                return ResourceManager.GetString("Cryptography_ASN1_EncodeWithValue", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ГОСТ Р 34.10.
        /// </summary>
        internal static string Cryptography_Assymmetric_GOST3410 {
            get {
                return ResourceManager.GetString("Cryptography_Assymmetric_GOST3410", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ГОСТ Р 34.10-2001.
        /// </summary>
        internal static string Cryptography_Assymmetric_GOST3410_2001 {
            get {
                return ResourceManager.GetString("Cryptography_Assymmetric_GOST3410_2001", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ГОСТ Р 34.10-2012-256.
        /// </summary>
        internal static string Cryptography_Assymmetric_GOST3410_2012_256 {
            get {
                return ResourceManager.GetString("Cryptography_Assymmetric_GOST3410_2012_256", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ГОСТ Р 34.10-2012-512.
        /// </summary>
        internal static string Cryptography_Assymmetric_GOST3410_2012_512 {
            get {
                return ResourceManager.GetString("Cryptography_Assymmetric_GOST3410_2012_512", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Запрашиваемый алгоритм недоступен..
        /// </summary>
        internal static string Cryptography_CSP_AlgorithmNotAvailable {
            get {
                return ResourceManager.GetString("Cryptography_CSP_AlgorithmNotAvailable", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на The requested CFB feedback size is not supported by this cryptographic service provider (CSP)..
        /// </summary>
        internal static string Cryptography_CSP_CFBSizeNotSupported {
            get {
                return ResourceManager.GetString("Cryptography_CSP_CFBSizeNotSupported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на The requested cipher feedback (CFB) mode is not supported by this cryptographic service provider (CSP)..
        /// </summary>
        internal static string Cryptography_CSP_CTSNotSupported {
            get {
                return ResourceManager.GetString("Cryptography_CSP_CTSNotSupported", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на ГОСТ Р 34.10-2001 Cryptographic Service Provider требуется для работы с симметричными ключами. Используйте методы класса Gost28147 для доступа к алгоритму ГОСТ 28147-89.
        /// </summary>
        internal static string Cryptography_CSP_GOST28147Required {
            get {
                return ResourceManager.GetString("Cryptography_CSP_GOST28147Required", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Parameter contains invalid Base64 data..
        /// </summary>
        internal static string Cryptography_CSP_InvalidString {
            get {
                return ResourceManager.GetString("Cryptography_CSP_InvalidString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на There is no private key to export..
        /// </summary>
        internal static string Cryptography_CSP_NoPrivateKey {
            get {
                return ResourceManager.GetString("Cryptography_CSP_NoPrivateKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на The provided cryptographic service provider (CSP) key blob is missing required property or data..
        /// </summary>
        internal static string Cryptography_CSP_WrongKeySpec {
            get {
                return ResourceManager.GetString("Cryptography_CSP_WrongKeySpec", resourceCulture);
            }
        }


        /// <summary>
        ///   Ищет локализованную строку, похожую на The key was marked ephemeral, no cryptographic service provider (CSP) operation or persistence of the key is allowed..
        /// </summary>
        internal static string Cryptography_EphemKeyOperationNotSupported {
            get {
                return ResourceManager.GetString("Cryptography_EphemKeyOperationNotSupported", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ГОСТ Р 34.11-2012 Cryptographic Service Provider requred for working with 256 bit.
        /// </summary>
        internal static string Cryptography_GOST3411_2012_256Required {
            get {
                return ResourceManager.GetString("Cryptography_GOST3411_2012_256Required", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ГОСТ Р 34.11-2012 Cryptographic Service Provider requred for working with 512 bit.
        /// </summary>
        internal static string Cryptography_GOST3411_2012_512Required {
            get {
                return ResourceManager.GetString("Cryptography_GOST3411_2012_512Required", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на ГОСТ Р 34.11 Cryptographic Service Provider требуется.
        /// </summary>
        internal static string Cryptography_GOST3411Required {
            get {
                return ResourceManager.GetString("Cryptography_GOST3411Required", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на ГОСТ Р 34.11-2001 Cryptographic Service Provider требуется для использования этого метода. Если этот метод используется для невстроенных хеш-алгоритмов, необходимо использовать возможности расширяемости класса HashAlgorithm..
        /// </summary>
        internal static string Cryptography_GOSTHashRequired {
            get {
                return ResourceManager.GetString("Cryptography_GOSTHashRequired", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Запрашиваемое действие несовместимо с текущей версией .NET Framework..
        /// </summary>
        internal static string Cryptography_IncompatibleFramework {
            get {
                return ResourceManager.GetString("Cryptography_IncompatibleFramework", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Параметр недопустимый XML..
        /// </summary>
        internal static string Cryptography_InvalidFromXmlString {
            get {
                return ResourceManager.GetString("Cryptography_InvalidFromXmlString", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Длина хэш-значения неверна..
        /// </summary>
        internal static string Cryptography_InvalidHashSize {
            get {
                return ResourceManager.GetString("Cryptography_InvalidHashSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на IV должен быть в имеющемся распоряжении установить свойства..
        /// </summary>
        internal static string Cryptography_InvalidIVSize {
            get {
                return ResourceManager.GetString("Cryptography_InvalidIVSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Недопустимый параметр ключа..
        /// </summary>
        internal static string Cryptography_InvalidKeyParameter {
            get {
                return ResourceManager.GetString("Cryptography_InvalidKeyParameter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Длина ключа недействительна. Длина ключа GOST28147 256 бит..
        /// </summary>
        internal static string Cryptography_InvalidKeySize {
            get {
                return ResourceManager.GetString("Cryptography_InvalidKeySize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Недопустимая операция..
        /// </summary>
        internal static string Cryptography_InvalidOperation {
            get {
                return ResourceManager.GetString("Cryptography_InvalidOperation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Режим дополнения не является допустимым значением перечисления..
        /// </summary>
        internal static string Cryptography_InvalidPaddingMode {
            get {
                return ResourceManager.GetString("Cryptography_InvalidPaddingMode", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на System.Security.Cryptography.HashAlgorithm.Key не установлен. Используйте конкретный класс HashAlgorithm..
        /// </summary>
        internal static string Cryptography_MissingKey {
            get {
                return ResourceManager.GetString("Cryptography_MissingKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Object {0} не содержит значение OID..
        /// </summary>
        internal static string Cryptography_MissingOID {
            get {
                return ResourceManager.GetString("Cryptography_MissingOID", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на {0} не может быть использован до присваивания свойствам {1} и {2}..
        /// </summary>
        internal static string Cryptography_NotInteractive {
            get {
                return ResourceManager.GetString("Cryptography_NotInteractive", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Недопустимые данные для ключа. Размер входного блока 8 байтов (64 бита)..
        /// </summary>
        internal static string Cryptography_SSD_InvalidDataSize {
            get {
                return ResourceManager.GetString("Cryptography_SSD_InvalidDataSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Недопустимый размер массива. Массив должен содержать 8 байт (64 бита)..
        /// </summary>
        internal static string Cryptography_SSE_InvalidDataSize {
            get {
                return ResourceManager.GetString("Cryptography_SSE_InvalidDataSize", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Поставщик шифрования этого алгоритма не поддерживает экспорт ключа. Чтобы получить доступ к ключу используйте методы класса Gost28147ManagedStream.KeyEntropy..
        /// </summary>
        internal static string Cryptography_SymmetryExportBulkKey {
            get {
                return ResourceManager.GetString("Cryptography_SymmetryExportBulkKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Поставщик шифрования этого алгоритма не поддерживает импорт ключа. Чтобы установить ключ, используйте методы класса Gost28147ManagedStream.InitKPS..
        /// </summary>
        internal static string Cryptography_SymmetryImportBulkKey {
            get {
                return ResourceManager.GetString("Cryptography_SymmetryImportBulkKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на ЭКОЕ данных позвольте только для симметричных ключей..
        /// </summary>
        internal static string Cryptography_UserExportBulkBlob {
            get {
                return ResourceManager.GetString("Cryptography_UserExportBulkBlob", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на To export a key, use the Export methods of the key class in the Microsoft Security CryptoAPI..
        /// </summary>
        internal static string Cryptography_UserExportBulkKey {
            get {
                return ResourceManager.GetString("Cryptography_UserExportBulkKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на To import a symmetric key, use the Gost28147ManagedStream.InitKPS methods. To import a private key, use the GostPrivateKeyCtxBlob method..
        /// </summary>
        internal static string Cryptography_UserImportBulkBlob {
            get {
                return ResourceManager.GetString("Cryptography_UserImportBulkBlob", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на To import a key, use the Import methods on the key class in the CryptoAPI..
        /// </summary>
        internal static string Cryptography_UserImportBulkKey {
            get {
                return ResourceManager.GetString("Cryptography_UserImportBulkKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на Данный метод работает только для Gost возвращаемых CryptoAPI..
        /// </summary>
        internal static string UnsupportedCryptoAlgorithm {
            get {
                return ResourceManager.GetString("UnsupportedCryptoAlgorithm", resourceCulture);
            }
        }
    }
}
