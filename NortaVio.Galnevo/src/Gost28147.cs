/*
 * Defines an abstract SymmetricAlgorithm base for a cipher with 64-bit blocks and 256-bit keys,
 * and fixes those sizes in its constructor. Subclasses must supply key wrapping, unwrapping and a
 * hash computation. Create builds an instance through CryptoConfig by algorithm name.
 */
using System.Security.Cryptography;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Базовый класс для алгоритма Гост 28147-89
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public abstract class Gost28147 : SymmetricAlgorithm
    {
        internal const int DefKeySize = 256;
        internal const int DefBlockSize = 64;
        internal const int DefFeedbackSize = 64;
        internal const int IVSize = 64;

        /// <summary>
        /// Each list permits exactly one size, since minimum equals maximum with a zero skip. Only
        /// 64-bit blocks and 256-bit keys are legal.
        /// </summary>
        static private KeySizes[] legalBlockSizes_ = new KeySizes[] {
            new KeySizes(DefBlockSize, DefBlockSize, 0) };
        static private KeySizes[] legalKeySizes_ = new KeySizes[] {
            new KeySizes(DefKeySize, DefKeySize, 0) };

        public abstract byte[] Wrap(SymmetricAlgorithm alg, GostKeyWrapMethod method);

        public abstract SymmetricAlgorithm Unwrap(byte[] wrapped, GostKeyWrapMethod method);
        public abstract byte[] ComputeHash(HashAlgorithm hash);

        protected Gost28147()
        {
            // Assigns backing fields directly, so no size validation runs before the legal-size
            // lists below are set.
            KeySizeValue = Gost28147.DefKeySize;
            BlockSizeValue = Gost28147.DefBlockSize;
            FeedbackSizeValue = Gost28147.DefFeedbackSize;
            LegalBlockSizesValue = legalBlockSizes_;
            LegalKeySizesValue = legalKeySizes_;
        }

        /// <summary>
        /// Создает объект симметричного шифра
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        new static public Gost28147 Create()
        {
            // Passes this type's full name, so the result depends on what CryptoConfig maps that
            // name to.
            return Create(typeof(Gost28147).FullName);
        }

        /// <summary>
        /// Создает объект симметричного шифра по полному пути
        /// </summary>
        [System.Runtime.InteropServices.ComVisible(false)]
        new static public Gost28147 Create(string algName)
        {
            // CreateFromName returns null for an unknown name, and casting null yields null. An
            // object of an unrelated type makes the cast throw InvalidCastException.
            return (Gost28147)CryptoConfig.CreateFromName(algName);
        }
    }
}
