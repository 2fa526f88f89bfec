/*
 * Minimal SymmetricAlgorithm with a 64-bit block and feedback size whose Key accepts any length.
 */
using System.Security.Cryptography;

namespace NortaVio.Galnevo.Infocard
{
    internal partial class DummyGost28147 : SymmetricAlgorithm
    {
        public DummyGost28147()
        {
            BlockSizeValue = 64;
            FeedbackSize = 64;
        }

        public override byte[] Key
        {
            get { return base.Key; }
            // Stores a copy and derives the size in bits, e.g. 32 bytes give 256, with no
            // legal-size check.
            set
            {
                KeyValue = (byte[])value.Clone();
                KeySizeValue = value.Length * 8;
            }
        }
    }
}
