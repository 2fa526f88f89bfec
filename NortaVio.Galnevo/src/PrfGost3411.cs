using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using NortaVio.Galnevo.Properties;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// PRF на HMAC ГОСТ Р 34.11-94 (P_hash, как в TLS): PRF(secret, label, seed) - поток
    /// HMAC(A(i) | label | seed), A(0) = label | seed, A(i) = HMAC(A(i-1)). Секрет - ключ
    /// ГОСТ 28147-89 или его 32 байта.
    /// </summary>
    [ComVisible(true)]
    public class PrfGost3411 : IDisposable
    {
        private readonly Gost28147 secret_;
        private readonly bool ownsSecret_;
        private readonly byte[] labelSeed_;

        public PrfGost3411(byte[] secret, byte[] label, byte[] seed)
            : this(ImportSecret(secret), label, seed)
        {
            ownsSecret_ = true;
        }

        public PrfGost3411(Gost28147 secret, byte[] label, byte[] seed)
        {
            if (secret == null)
                throw new ArgumentNullException("secret");
            if (label == null)
                throw new ArgumentNullException("label");
            if (seed == null)
                throw new ArgumentNullException("seed");
            secret_ = secret;
            labelSeed_ = new byte[label.Length + seed.Length];
            Buffer.BlockCopy(label, 0, labelSeed_, 0, label.Length);
            Buffer.BlockCopy(seed, 0, labelSeed_, label.Length, seed.Length);
        }

        /// <summary>
        /// HMAC этого PRF на ключе key.
        /// </summary>
        internal virtual KeyedHashAlgorithm CreateHmac(Gost28147 key)
        {
            return new Gost3411HMAC(key);
        }

        /// <summary>
        /// Первый блок выхода PRF (размер хэша).
        /// </summary>
        public byte[] DeriveBytes()
        {
            using (KeyedHashAlgorithm hmac = CreateHmac(secret_))
                return DeriveBytes(hmac.HashSize / 8);
        }

        /// <summary>
        /// Ключ ГОСТ 28147-89 из байтов выхода PRF с 0.
        /// </summary>
        public Gost28147 DeriveKey()
        {
            return DeriveKey(0);
        }

        /// <summary>
        /// Ключ ГОСТ 28147-89 из байтов выхода PRF с offset по offset + 32.
        /// </summary>
        public Gost28147 DeriveKey(int offset)
        {
            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset", Resources.ArgumentOutOfRange_NeedNonNegNum);
            byte[] stream = DeriveBytes(offset + Gost28147.DefKeySize / 8);
            byte[] key = new byte[Gost28147.DefKeySize / 8];
            Buffer.BlockCopy(stream, offset, key, 0, key.Length);
            return ImportSecret(key);
        }

        private byte[] DeriveBytes(int length)
        {
            byte[] result = new byte[length];
            using (KeyedHashAlgorithm hmac = CreateHmac(secret_))
            {
                byte[] a = labelSeed_;
                for (int done = 0; done < length; )
                {
                    a = hmac.ComputeHash(a);
                    byte[] block = new byte[a.Length + labelSeed_.Length];
                    Buffer.BlockCopy(a, 0, block, 0, a.Length);
                    Buffer.BlockCopy(labelSeed_, 0, block, a.Length, labelSeed_.Length);
                    byte[] output = hmac.ComputeHash(block);
                    int count = Math.Min(output.Length, length - done);
                    Buffer.BlockCopy(output, 0, result, done, count);
                    done += count;
                }
            }
            return result;
        }

        private static Gost28147 ImportSecret(byte[] secret)
        {
            if (secret == null)
                throw new ArgumentNullException("secret");
            Gost28147CryptoServiceProvider key = new Gost28147CryptoServiceProvider();
            key.Key = secret;
            return key;
        }

        public void Dispose()
        {
            if (ownsSecret_)
                secret_.Dispose();
        }
    }
}
