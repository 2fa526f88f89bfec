// Stand-in for the native GOST CryptoAPI provider: GOST 28147-89 modes with CryptoPro key meshing, IMIT and the RFC 4357 key wraps, on BouncyCastle's engine.
using System;
using System.Linq;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace NortaVio.Galnevo
{
    internal static partial class UnsafeNativeMethods
    {
        // id-tc26-gost-28147-param-Z (RFC 7836): the substitution of GOST R 34.12-2015, pi0 (lowest nibble) to pi7.
        private static readonly byte[] SBoxZ =
        {
            0xC, 0x4, 0x6, 0x2, 0xA, 0x5, 0xB, 0x9, 0xE, 0x8, 0xD, 0x7, 0x0, 0x3, 0xF, 0x1,
            0x6, 0x8, 0x2, 0x3, 0x9, 0xA, 0x5, 0xC, 0x1, 0xE, 0x4, 0x7, 0xB, 0xD, 0x0, 0xF,
            0xB, 0x3, 0x5, 0x8, 0x2, 0xF, 0xA, 0xD, 0xE, 0x1, 0x7, 0x4, 0xC, 0x9, 0x6, 0x0,
            0xC, 0x8, 0x2, 0x1, 0xD, 0x4, 0xF, 0x6, 0x7, 0x0, 0xA, 0x5, 0x3, 0xE, 0x9, 0xB,
            0x7, 0xF, 0x5, 0xA, 0x8, 0x1, 0x6, 0xD, 0x0, 0x9, 0x3, 0xE, 0xB, 0x4, 0x2, 0xC,
            0x5, 0xD, 0xF, 0x6, 0x9, 0x2, 0xC, 0xA, 0xB, 0x7, 0x8, 0x1, 0x4, 0x3, 0xE, 0x0,
            0x8, 0xE, 0x2, 0x5, 0x6, 0x9, 0x1, 0xC, 0xF, 0x4, 0xB, 0x0, 0xD, 0xA, 0x3, 0x7,
            0x1, 0x7, 0xE, 0xD, 0x0, 0x5, 0x8, 0x3, 0x4, 0xF, 0xA, 0x6, 0x9, 0xC, 0xB, 0x2,
        };

        // RFC 4357 2.3.2: the constant C of CryptoPro key meshing.
        private static readonly byte[] MeshConstant =
        {
            0x69, 0x00, 0x72, 0x22, 0x64, 0xC9, 0x04, 0x23, 0x8D, 0x3A, 0xDB, 0x96, 0x46, 0xE9, 0x2A, 0xC4,
            0x18, 0xFE, 0xAC, 0x94, 0x00, 0xED, 0x07, 0x12, 0xC0, 0x86, 0xDC, 0xC2, 0xEF, 0x4C, 0xA9, 0x2B,
        };

        private static byte[] SBox(string encryptionParamSet)
        {
            switch (encryptionParamSet)
            {
                case "1.2.643.2.2.31.0": return Gost28147Engine.GetSBox("E-TEST");
                case "1.2.643.2.2.31.1": return Gost28147Engine.GetSBox("E-A");
                case "1.2.643.2.2.31.2": return Gost28147Engine.GetSBox("E-B");
                case "1.2.643.2.2.31.3": return Gost28147Engine.GetSBox("E-C");
                case "1.2.643.2.2.31.4": return Gost28147Engine.GetSBox("E-D");
                case PARAMSET_Z: return SBoxZ;
                default: throw Error(NTE_BAD_DATA);
            }
        }

        private static byte[] Ecb(byte[] key, string encryptionParamSet, bool encrypt, byte[] data)
        {
            Gost28147Engine engine = new Gost28147Engine();
            engine.Init(encrypt, new ParametersWithSBox(new KeyParameter(key), SBox(encryptionParamSet)));
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i += 8)
                engine.ProcessBlock(data, i, result, i);
            return result;
        }

        /// <summary>
        /// CryptoPro key meshing (RFC 4357 2.3.2), for every parameter set but the test one: after each 1024 bytes,
        /// K' = decryptECB(K, C) and the feedback register becomes encryptECB(K', register).
        /// </summary>
        private static void Mesh(string encryptionParamSet, ref byte[] key, ref byte[] register, ref int count)
        {
            if (count == 1024 && encryptionParamSet != "1.2.643.2.2.31.0")
            {
                key = Ecb(key, encryptionParamSet, false, MeshConstant);
                register = Ecb(key, encryptionParamSet, true, register);
                count = 0;
            }
            count += 8;
        }

        /// <summary>A key's encryption state between CryptEncrypt or CryptDecrypt calls, until a final call.</summary>
        private sealed class CipherStream
        {
            internal byte[] Key, Register, Gamma = new byte[8];
            internal int Used = 8, Count;

            internal CipherStream Clone()
            {
                CipherStream stream = (CipherStream)MemberwiseClone();
                stream.Register = (byte[])Register.Clone();
                stream.Gamma = (byte[])Gamma.Clone();
                return stream;
            }
        }

        /// <summary>Encrypts or decrypts in place in the key's KP_MODE: ECB and CBC whole blocks, CFB and CNT any length.</summary>
        private static void Crypt(Key key, bool encrypt, byte[] data, int length, bool final)
        {
            string oid = key.CipherOid;
            if (key.Stream == null)
            {
                byte[] value = Sym(key);
                key.Stream = new CipherStream { Key = value, Register = key.Mode == CRYPT_MODE_CNT ? Ecb(value, oid, true, key.Iv) : (byte[])key.Iv.Clone() };
            }
            CipherStream s = key.Stream;
            if (key.Mode == CRYPT_MODE_ECB || key.Mode == CRYPT_MODE_CBC)
            {
                if (length % 8 != 0)
                    throw Error(NTE_BAD_DATA);
                for (int i = 0; i < length; i += 8)
                {
                    byte[] block = data.Skip(i).Take(8).ToArray();
                    if (key.Mode == CRYPT_MODE_ECB)
                        block = Ecb(s.Key, oid, encrypt, block);
                    else
                    {
                        Mesh(oid, ref s.Key, ref s.Register, ref s.Count);
                        byte[] input = block;
                        block = encrypt ? Ecb(s.Key, oid, true, Xor(block, s.Register)) : Xor(Ecb(s.Key, oid, false, block), s.Register);
                        s.Register = encrypt ? block : input;
                    }
                    block.CopyTo(data, i);
                }
            }
            else
            {
                for (int i = 0; i < length; i++)
                {
                    if (s.Used == 8)
                    {
                        Mesh(oid, ref s.Key, ref s.Register, ref s.Count);
                        if (key.Mode == CRYPT_MODE_CNT)
                        {
                            // GOST 28147-89 counter: N1 += C2 mod 2^32, N2 += C1 mod 2^32 - 1.
                            uint n1 = BitConverter.ToUInt32(s.Register, 0) + 0x01010101;
                            uint n2 = BitConverter.ToUInt32(s.Register, 4) + 0x01010104;
                            if (n2 < 0x01010104)
                                n2++;
                            s.Register = BitConverter.GetBytes(n1).Concat(BitConverter.GetBytes(n2)).ToArray();
                        }
                        s.Gamma = Ecb(s.Key, oid, true, s.Register);
                        s.Used = 0;
                    }
                    byte input = data[i];
                    data[i] ^= s.Gamma[s.Used];
                    if (key.Mode == CRYPT_MODE_CFB)
                        s.Register[s.Used] = encrypt ? data[i] : input;
                    s.Used++;
                }
            }
            if (final)
                key.Stream = null;
        }

        private static byte[] Xor(byte[] a, byte[] b)
        {
            return a.Select((x, i) => (byte)(x ^ b[i])).ToArray();
        }

        /// <summary>GOST 28147-89 IMIT (4 bytes) with the start vector State (HP_HASHSTARTVECT) and key meshing.</summary>
        private sealed class Imit
        {
            private readonly string oid_;
            private readonly byte[] sbox_;
            private readonly byte[] buffer_ = new byte[8];
            private byte[] key_;
            private int used_, count_;
            internal byte[] State = new byte[8];

            internal Imit(byte[] key, string encryptionParamSet)
            {
                key_ = key;
                oid_ = encryptionParamSet;
                sbox_ = SBox(encryptionParamSet);
            }

            internal void Update(byte[] data)
            {
                foreach (byte b in data)
                {
                    if (used_ == 8)
                        Step();
                    buffer_[used_++] = b;
                }
            }

            internal byte[] Final()
            {
                Array.Clear(buffer_, used_, 8 - used_);
                Step();
                return State.Take(4).ToArray();
            }

            // The 16 rounds of the IMIT mode over State xor block.
            private void Step()
            {
                Mesh(oid_, ref key_, ref State, ref count_);
                byte[] block = Xor(State, buffer_);
                uint n1 = BitConverter.ToUInt32(block, 0), n2 = BitConverter.ToUInt32(block, 4);
                for (int round = 0; round < 16; round++)
                {
                    uint x = n1 + BitConverter.ToUInt32(key_, (round % 8) * 4), y = 0;
                    for (int i = 0; i < 8; i++)
                        y |= (uint)sbox_[16 * i + ((x >> (4 * i)) & 0xF)] << (4 * i);
                    uint t = n1;
                    n1 = n2 ^ ((y << 11) | (y >> 21));
                    n2 = t;
                }
                State = BitConverter.GetBytes(n1).Concat(BitConverter.GetBytes(n2)).ToArray();
                used_ = 0;
            }
        }

        /// <summary>
        /// RFC 4357 key wrap under a KEK whose KP_ALGID is CALG_SIMPLE_EXPORT (6.1) or CALG_PRO_EXPORT (6.3, the KEK diversified by
        /// the UKM as in 6.5): ECB(KEK, CEK) | IMIT(UKM, KEK, CEK). Unwrapping takes ENC | MAC and checks the MAC.
        /// </summary>
        private static byte[] Wrap(Key kek, byte[] ukm, byte[] data, bool wrap)
        {
            byte[] k = Sym(kek);
            string oid = kek.CipherOid;
            if (kek.AlgId == CALG_PRO_EXPORT)
                for (int i = 0; i < 8; i++)
                {
                    uint on = 0, off = 0;
                    for (int j = 0; j < 8; j++)
                        if (((ukm[i] >> j) & 1) != 0)
                            on += BitConverter.ToUInt32(k, 4 * j);
                        else
                            off += BitConverter.ToUInt32(k, 4 * j);
                    Key step = new Key { Value = k, Iv = BitConverter.GetBytes(on).Concat(BitConverter.GetBytes(off)).ToArray(), CipherOid = oid };
                    k = (byte[])k.Clone();
                    Crypt(step, true, k, 32, true);
                }
            else if (kek.AlgId != CALG_SIMPLE_EXPORT)
                throw Error(NTE_BAD_KEY);
            byte[] cek = wrap ? data : Ecb(k, oid, false, data.Take(32).ToArray());
            Imit imit = new Imit(k, oid) { State = (byte[])ukm.Clone() };
            imit.Update(cek);
            byte[] mac = imit.Final();
            if (wrap)
                return Ecb(k, oid, true, cek).Concat(mac).ToArray();
            if (!mac.SequenceEqual(data.Skip(32)))
                throw Error(NTE_BAD_DATA);
            return cek;
        }
    }
}
