using System.Security.Cryptography;
using System.Text;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Общие вспомогательные функции.
    /// </summary>
    internal static class CPUtils
    {
        private static readonly RandomNumberGenerator random_ = new RNGCryptoServiceProvider();

        /// <summary>
        /// Способ экспорта сессионного ключа по умолчанию.
        /// </summary>
        internal static GostKeyWrapMethod DefaultKeyWrapMethods
        {
            get { return GostKeyWrapMethod.NortaVioKeyWrap; }
        }

        internal static RandomNumberGenerator StaticDefaultRandomNumberGenerator
        {
            get { return random_; }
        }

        /// <summary>
        /// Удаляет из строки пробельные символы (XML-представление ключа).
        /// </summary>
        internal static string DiscardWhiteSpaces(string value)
        {
            var result = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (!char.IsWhiteSpace(c))
                    result.Append(c);
            }
            return result.ToString();
        }

        /// <summary>
        /// Контекст провайдера без доступа к контейнеру (CRYPT_VERIFYCONTEXT).
        /// </summary>
        internal static SafeProvHandleCP AcquireProvHandle(CspParameters parameters)
        {
            SafeProvHandleCP handle = SafeProvHandleCP.InvalidHandle;
            COMCryptography.AcquireCSP(parameters, ref handle);
            return handle;
        }
    }
}
