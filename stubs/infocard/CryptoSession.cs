// Stand-in for the CardSpace service's crypto sessions (not the real host): a client's handle on a
// proof key held by the service. As the host: a Rijndael key, PSHA1 derived keys and HMAC-SHA1.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Microsoft.InfoCards
{
    public abstract class CryptoSession
    {
        private readonly Process m_process;
        private readonly DateTime m_expiration;
        private readonly WindowsIdentity m_identity;

        protected CryptoSession(Process process, DateTime expiration, WindowsIdentity identity)
        {
            m_process = process;
            m_expiration = expiration;
            m_identity = identity;
        }

        internal DateTime Expiration { get { return m_expiration; } }

        internal WindowsIdentity Identity { get { return m_identity; } }

        internal Process ProcessObj { get { return m_process; } }
    }

    public class SymmetricCryptoSession : CryptoSession
    {
        internal const string Psha1DerivedKey = "http://schemas.xmlsoap.org/ws/2005/02/sc/dk/p_sha1";

        private SymmetricAlgorithm m_alg;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SymmetricCryptoSession(Process process, DateTime expiration, WindowsIdentity identity, byte[] key)
            : base(process, expiration, identity)
        {
            m_alg = new RijndaelManaged();
            m_alg.Key = key;
        }

        /// <summary>PSHA1 of the session key on label | nonce: derivedKeyLength bytes from offset.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GenerateDerivedKey(string algorithmUri, byte[] label, byte[] nonce, int derivedKeyLength, int offset)
        {
            if (algorithmUri != Psha1DerivedKey)
                throw new InfoCardArgumentException("Unsupported key derivation algorithm: " + algorithmUri);
            byte[] seed = new byte[label.Length + nonce.Length];
            Buffer.BlockCopy(label, 0, seed, 0, label.Length);
            Buffer.BlockCopy(nonce, 0, seed, label.Length, nonce.Length);
            return Psha1(m_alg.Key, seed, derivedKeyLength, offset);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HashCryptoSession GetKeyedHash()
        {
            return new HashCryptoSession(ProcessObj, Expiration, Identity, new HMACSHA1(m_alg.Key));
        }

        /// <summary>P_SHA1 (RFC 2246): bytes offset .. offset + length of HMAC-SHA1(secret, A(i) | seed).</summary>
        internal static byte[] Psha1(byte[] secret, byte[] seed, int length, int offset)
        {
            byte[] stream = new byte[offset + length];
            using (HMACSHA1 hmac = new HMACSHA1(secret))
            {
                byte[] a = seed;
                for (int done = 0; done < stream.Length; )
                {
                    a = hmac.ComputeHash(a);
                    byte[] block = new byte[a.Length + seed.Length];
                    Buffer.BlockCopy(a, 0, block, 0, a.Length);
                    Buffer.BlockCopy(seed, 0, block, a.Length, seed.Length);
                    byte[] output = hmac.ComputeHash(block);
                    int count = Math.Min(output.Length, stream.Length - done);
                    Buffer.BlockCopy(output, 0, stream, done, count);
                    done += count;
                }
            }
            byte[] result = new byte[length];
            Buffer.BlockCopy(stream, offset, result, 0, length);
            return result;
        }
    }

    public class HashCryptoSession : CryptoSession
    {
        private readonly KeyedHashAlgorithm m_hash;

        public HashCryptoSession(Process process, DateTime expiration, WindowsIdentity identity, KeyedHashAlgorithm hash)
            : base(process, expiration, identity)
        {
            m_hash = hash;
        }

        /// <summary>Public entry for a test: the keyed hash of the data, as the service gives it to its client.</summary>
        public byte[] ComputeHash(byte[] data)
        {
            return m_hash.ComputeHash(data);
        }
    }
}
