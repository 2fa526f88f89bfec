/*
 * Holds the switches that decide whether raw symmetric key material or its initialization vector
 * may be read or written, and offers checks that throw when an operation is refused. Two switches
 * are compile-time constants fixed at false, so the user-class checks always throw. The other two
 * are static fields shared by every caller in the application domain. Both are false at start and
 * change only through SetSymmetryBulk, which EnableSymmetryBulk and Revert wrap. A caller that
 * needs access must enable the switches before the checked operation, and can call Revert
 * afterwards to restore the refusing default.
 */
namespace NortaVio.Galnevo
{
    using System.Security.Cryptography;
    using NortaVio.Galnevo.Properties;

    /// <summary>
    /// Данный класс используется для контроля доступа ко внутренним
    /// ключам обмена, которые соответствуют симметричному ключу шифрования.
    /// </summary>
    internal static class KeyAccessConfig
    {
        #region Пользовательские настройки доступа к методам ключей обмена.
        /// <summary>
        /// Разрешает или запрещает получение симметричного ключа и/или начального вектора
        /// из пользовательского класса.
        /// <para>По умолчанию данная настройка отключена.</para>
        /// </summary>
        private const bool enableUserExportBulkKey_ = false;

        /// <summary>
        /// Разрешает или запрещает установку симметричного ключа и/или начального вектора
        /// из пользовательского класса.
        /// <para>По умолчанию данная настройка отключена.</para>
        /// </summary>
        private const bool enableUserImportBulkKey_ = false;

        /// <summary>
        /// Разрешает или запрещает получение симметричного ключа и/или начального вектора.
        /// <para>По умолчанию данная настройка выключена.</para>
        /// </summary>
        private static bool enableSymmetryExportBulkKey_ = false;

        /// <summary>
        /// Разрешает или запрещает установку симметричного ключа и/или начального вектора.
        /// <para>По умолчанию данная настройка выключена.</para>
        /// </summary>
        private static bool enableSymmetryImportBulkKey_ = false;
        #endregion

        /// <summary>
        /// Устанавливает параметры по умолчанию: получение и установка
        /// симметричного ключа запрещены.
        /// </summary>
        internal static void Revert()
        {
            // Passing false for both restores the start state, so after Revert both CheckSymmetry
            // methods throw until the switches are set again.
            SetSymmetryBulk(false, false);
        }

        /// <summary>
        /// Устанавливает разрешения на получение и установку симметричного ключа
        /// и/или начального вектора.
        /// </summary>
        /// <param name="enableSymmetryExportBulkKey">разрешение на получение симметричного ключа
        /// или начального вектора.</param>
        /// <param name="enableSymmetryImportBulkKey">разрешение на установку симметричного ключа
        /// или начального вектора.</param>
        internal static void SetSymmetryBulk(bool enableSymmetryExportBulkKey, bool enableSymmetryImportBulkKey)
        {
            // The two switches are set independently: SetSymmetryBulk(true, false) allows reading
            // the key while CheckSymmetryImportBulkKey still throws.
            enableSymmetryExportBulkKey_ = enableSymmetryExportBulkKey;
            enableSymmetryImportBulkKey_ = enableSymmetryImportBulkKey;
        }

        /// <summary>
        /// Разрешает получение и установку симметричного ключа и/или начального вектора.
        /// </summary>
        internal static void EnableSymmetryBulk()
        {
            // This opens both directions at once. There is no counter, so one Revert undoes any
            // number of earlier enable calls.
            SetSymmetryBulk(true, true);
        }

        /// <summary>
        /// Вызывает исключение, если получение симметричного ключа и/или начального вектора
        /// не разрешено.
        /// </summary>
        internal static void CheckSymmetryExportBulkKey()
        {
            // The shared field is read at call time, so the outcome depends on the most recent
            // SetSymmetryBulk call made by any caller.
            if (!enableSymmetryExportBulkKey_)
            {
                throw new CryptographicException(Resources.Cryptography_SymmetryExportBulkKey);
            }
        }

        /// <summary>
        /// Вызывает исключение, если установка симметричного ключа и/или начального вектора
        /// не разрешена.
        /// </summary>
        internal static void CheckSymmetryImportBulkKey()
        {
            // This mirrors the export check, guarding writes of the key or vector instead of
            // reads.
            if (!enableSymmetryImportBulkKey_)
            {
                throw new CryptographicException(Resources.Cryptography_SymmetryImportBulkKey);
            }
        }

        /// <summary>
        /// Генерирует исключение, если получение симметричного ключа и/или начального вектора
        /// из пользовательского класса не разрешено.
        /// <para>По умолчанию эта функциональность всегда отключена.</para>
        /// </summary>
        internal static void CheckUserExportBulkKey()
        {
            // enableUserExportBulkKey_ is a const false and no method changes it at run time, so
            // this check always throws.
            if (!enableUserExportBulkKey_)
                throw new CryptographicException(Resources.Cryptography_UserExportBulkKey);
        }

        /// <summary>
        /// Генерирует исключение, если установка симметричного ключа и/или начального вектора
        /// из пользовательского класса не разрешена.
        /// <para>По умолчанию эта функциональность всегда отключена.</para>
        /// </summary>
        internal static void CheckUserImportBulkKey()
        {
            // This likewise always throws, because the import constant is false.
            if (!enableUserImportBulkKey_)
                throw new CryptographicException(Resources.Cryptography_UserImportBulkKey);
        }
    }
}
