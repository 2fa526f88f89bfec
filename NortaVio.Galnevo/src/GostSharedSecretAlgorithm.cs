using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Ключ согласования (VKO ГОСТ Р 34.10): экспорт и импорт сессионного ключа ГОСТ 28147-89.
    /// </summary>
    [ComVisible(true)]
    public abstract class GostSharedSecretAlgorithm : IDisposable
    {
        /// <summary>
        /// Зашифровывает ключ alg; результат - XML-представление (UKM | ключ | имитовставка).
        /// </summary>
        public abstract byte[] Wrap(SymmetricAlgorithm alg, GostKeyWrapMethod method);

        /// <summary>
        /// Расшифровывает ключ из XML-представления.
        /// </summary>
        public abstract SymmetricAlgorithm Unwrap(byte[] wrapped, GostKeyWrapMethod method);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
