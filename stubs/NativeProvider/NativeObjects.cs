// Stand-in for the native GOST CryptoAPI provider: the objects behind its handles, the key containers on disk, the key blobs and VKO.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace NortaVio.Galnevo
{
    internal static partial class UnsafeNativeMethods
    {
        private const string PARAMSET_A = "1.2.643.2.2.31.1";
        private const string PARAMSET_Z = "1.2.643.7.1.2.5.1.1";

        // PP_ENUMALGS_EX items: algid, default, minimum and maximum key length, name.
        private static readonly object[][] Algs =
        {
            new object[] { CALG_G28147, 256, 256, 256, "GOST 28147-89" },
            new object[] { CALG_G28147_IMIT, 32, 32, 32, "GOST 28147-89 IMIT" },
            new object[] { CALG_SIMPLE_EXPORT, 256, 256, 256, "Simple export" },
            new object[] { CALG_PRO_EXPORT, 256, 256, 256, "Pro export" },
            new object[] { CALG_GR3411, 256, 256, 256, "GOST R 34.11-94" },
            new object[] { CALG_GR3411_2012_256, 256, 256, 256, "GOST R 34.11-2012" },
            new object[] { CALG_GR3411_2012_512, 512, 512, 512, "GOST R 34.11-2012" },
            new object[] { CALG_GR3411_HMAC, 256, 256, 256, "HMAC 34.11-94" },
            new object[] { CALG_GR3411_2012_256_HMAC, 256, 256, 256, "HMAC 34.11-2012" },
            new object[] { CALG_GR3411_2012_512_HMAC, 512, 512, 512, "HMAC 34.11-2012" },
            new object[] { CALG_GR3410EL, 512, 512, 512, "GOST R 34.10-2001" },
            new object[] { CALG_GR3410_12_256, 512, 512, 512, "GOST R 34.10-2012" },
            new object[] { CALG_GR3410_12_512, 1024, 1024, 1024, "GOST R 34.10-2012" },
            new object[] { CALG_DH_EL_SF, 512, 512, 512, "VKO 34.10-2001" },
            new object[] { CALG_DH_GR3410_12_256_SF, 512, 512, 512, "VKO 34.10-2012" },
            new object[] { CALG_DH_GR3410_12_512_SF, 1024, 1024, 1024, "VKO 34.10-2012" },
        };

        private static readonly Dictionary<long, object> objects_ = new Dictionary<long, object>();
        private static long lastHandle_;
        private static readonly SecureRandom random_ = new SecureRandom();
        private static readonly MethodInfo setLastError_ =
            typeof(Marshal).GetMethod("SetLastWin32Error", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>A provider context: a key container folder, or none for CRYPT_VERIFYCONTEXT.</summary>
        private sealed class Prov
        {
            internal string Dir;
            internal bool Machine;
            internal int Refs = 1;
            internal int Enum;
            internal Pair[] Keys = new Pair[3];
        }

        /// <summary>A GOST R 34.10 key pair or public key; File (without extension) is set for a container's key.</summary>
        private sealed class Pair
        {
            internal uint AlgId;
            internal string PubOid, DigestOid, CipherOid;
            internal BigInteger D;
            internal ECPoint Q;
            internal bool Pending;
            internal byte[] Cert;
            internal string File;
        }

        /// <summary>A key handle's object: a GOST 28147 key (Value), a key pair or public key (Pair), or an agreed key (Pair and Peer).</summary>
        private sealed class Key
        {
            internal uint AlgId;
            internal byte[] Value;
            internal byte[] Iv = new byte[8];
            internal byte[] Ukm;
            internal uint Mode = CRYPT_MODE_CFB;
            internal uint Padding = 1;
            internal string CipherOid = PARAMSET_A;
            internal Pair Pair, Peer;
            internal CipherStream Stream;

            internal Key Clone()
            {
                Key key = (Key)MemberwiseClone();
                key.Iv = (byte[])Iv.Clone();
                key.Stream = Stream == null ? null : Stream.Clone();
                return key;
            }
        }

        private sealed class Hash
        {
            internal uint AlgId;
            internal Prov Prov;
            internal int Size;
            internal bool Started;
            internal byte[] Result;
            internal Imit Imit;
            internal Action<byte[]> Update;
            internal Func<byte[]> Final;

            internal byte[] Value()
            {
                if (Result == null)
                    Result = Final();
                return Result;
            }
        }

        private sealed class ProviderError : Exception
        {
            internal readonly int Code;

            internal ProviderError(int code)
            {
                Code = code;
            }
        }

        private static Exception Error(int code)
        {
            return new ProviderError(code);
        }

        private static bool Fail(Exception e)
        {
            ProviderError error = e as ProviderError;
            setLastError_.Invoke(null, new object[] { error != null ? error.Code : NTE_FAIL });
            return false;
        }

        private static IntPtr Add(object o)
        {
            lock (objects_)
            {
                objects_[++lastHandle_] = o;
                return new IntPtr(lastHandle_);
            }
        }

        private static T Get<T>(IntPtr handle) where T : class
        {
            object o;
            lock (objects_)
                objects_.TryGetValue((long)handle, out o);
            if (!(o is T))
                throw Error(ERROR_INVALID_HANDLE);
            return (T)o;
        }

        private static bool Remove<T>(IntPtr handle) where T : class
        {
            try
            {
                Get<T>(handle);
                lock (objects_)
                    objects_.Remove((long)handle);
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        /// <summary>Copies value out as CryptoAPI does: a null buffer asks for the size.</summary>
        private static bool Out(byte[] value, byte[] buffer, ref uint len)
        {
            if (buffer != null)
            {
                if (len < value.Length)
                {
                    len = (uint)value.Length;
                    throw Error(ERROR_MORE_DATA);
                }
                Array.Copy(value, buffer, value.Length);
            }
            len = (uint)value.Length;
            return true;
        }

        private static string Text(byte[] data)
        {
            if (data == null)
                throw Error(NTE_BAD_DATA);
            return Encoding.ASCII.GetString(data).TrimEnd('\0');
        }

        private static byte[] Zstring(string s)
        {
            if (s == null)
                throw Error(NTE_BAD_KEY);
            return Encoding.ASCII.GetBytes(s + "\0");
        }

        private static byte[] Random(int length)
        {
            byte[] bytes = new byte[length];
            random_.NextBytes(bytes);
            return bytes;
        }

        private static byte[] Le(BigInteger value, int length)
        {
            byte[] bytes = BigIntegers.AsUnsignedByteArray(length, value);
            Array.Reverse(bytes);
            return bytes;
        }

        private static Key KeyOf(Key key)
        {
            if (key == null)
                throw Error(NTE_BAD_KEY);
            return key;
        }

        private static Pair PairOf(Pair pair)
        {
            if (pair == null)
                throw Error(NTE_BAD_KEY);
            return pair;
        }

        private static Pair PendingPair(Pair pair)
        {
            if (PairOf(pair).D != null)
                throw Error(NTE_BAD_KEY_STATE);
            return pair;
        }

        private static IDigest NewDigest(uint algid)
        {
            if (algid == CALG_GR3411)
                return new Gost3411Digest();
            if (algid == CALG_GR3411_2012_256)
                return new Gost3411_2012_256Digest();
            return new Gost3411_2012_512Digest();
        }

        private static ECDomainParameters Domain(string publicKeyParamSet)
        {
            X9ECParameters x9 = publicKeyParamSet == null ? null : ECGost3410NamedCurves.GetByOid(new DerObjectIdentifier(publicKeyParamSet));
            if (x9 == null)
                throw Error(NTE_BAD_DATA);
            return new ECDomainParameters(x9);
        }

        private static int FieldBytes(Pair pair)
        {
            return (Domain(pair.PubOid).Curve.FieldSize + 7) / 8;
        }

        // KEY PAIRS AND CONTAINERS

        private static Pair NewPair(uint algid)
        {
            bool exchange = (algid & 0xE000) == 0xA000;
            string cryptoPro = exchange ? "1.2.643.2.2.36.0" : "1.2.643.2.2.35.1";
            switch (algid & 0x1FFF)
            {
                case CALG_GR3410EL & 0x1FFF:
                    return new Pair { AlgId = algid, PubOid = cryptoPro, DigestOid = "1.2.643.2.2.30.1", CipherOid = PARAMSET_A, Pending = true };
                case CALG_GR3410_12_256 & 0x1FFF:
                    return new Pair { AlgId = algid, PubOid = cryptoPro, DigestOid = "1.2.643.7.1.1.2.2", CipherOid = PARAMSET_Z, Pending = true };
                case CALG_GR3410_12_512 & 0x1FFF:
                    return new Pair { AlgId = algid, PubOid = "1.2.643.7.1.2.1.2.1", DigestOid = "1.2.643.7.1.1.2.3", CipherOid = PARAMSET_Z, Pending = true };
                default:
                    throw Error(NTE_BAD_ALGID);
            }
        }

        private static void Generate(Pair pair)
        {
            ECDomainParameters domain = Domain(pair.PubOid);
            BigInteger d;
            do
                d = new BigInteger(domain.N.BitLength, random_);
            while (d.SignValue == 0 || d.CompareTo(domain.N) >= 0);
            pair.D = d;
            pair.Q = domain.G.Multiply(d).Normalize();
            pair.Pending = false;
            Save(pair);
        }

        private static string StoreDir(bool machine)
        {
            string root = Environment.GetEnvironmentVariable(KEYSTORE_VARIABLE);
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nortavio", "keystore");
            return Path.Combine(root, machine ? "machine" : "user");
        }

        // A container key is kept as <spec>.key (algid, param set OIDs, private key in hex) and <spec>.cer beside it.
        private static void Save(Pair pair)
        {
            if (pair.File == null || pair.D == null)
                return;
            File.WriteAllLines(pair.File + ".key", new[] { pair.AlgId.ToString(), pair.PubOid, pair.DigestOid, pair.CipherOid ?? "", pair.D.ToString(16) });
            if (pair.Cert != null)
                File.WriteAllBytes(pair.File + ".cer", pair.Cert);
        }

        private static Pair UserPair(Prov prov, uint keySpec)
        {
            if (keySpec != AT_KEYEXCHANGE && keySpec != AT_SIGNATURE)
                throw Error(NTE_BAD_KEY);
            Pair pair = prov.Keys[keySpec];
            string file = prov.Dir == null ? null : Path.Combine(prov.Dir, keySpec.ToString());
            if (pair == null && file != null && File.Exists(file + ".key"))
            {
                string[] lines = File.ReadAllLines(file + ".key");
                pair = new Pair { AlgId = uint.Parse(lines[0]), PubOid = lines[1], DigestOid = lines[2], CipherOid = lines[3].Length == 0 ? null : lines[3], D = new BigInteger(lines[4], 16), File = file };
                pair.Q = Domain(pair.PubOid).G.Multiply(pair.D).Normalize();
                if (File.Exists(file + ".cer"))
                    pair.Cert = File.ReadAllBytes(file + ".cer");
                prov.Keys[keySpec] = pair;
            }
            if (pair == null || pair.D == null)
                throw Error(NTE_NO_KEY);
            return pair;
        }

        // PUBLICKEYBLOB: 06 20 00 00 | algid | GR3410_1_MAGIC | bit length | DER GostR3410-2001-PublicKeyParameters | key.
        // The key is X||Y, each little-endian; compressed (PUBLIC_COMPRESS) it is X big-endian followed by the SEC 1 prefix byte 02/03.

        private static byte[] PublicBlob(Pair pair, bool compress)
        {
            if (pair.Q == null)
                throw Error(NTE_BAD_KEY_STATE);
            int n = FieldBytes(pair);
            Asn1EncodableVector parameters = new Asn1EncodableVector(new DerObjectIdentifier(pair.PubOid));
            foreach (string oid in new[] { pair.DigestOid, pair.CipherOid }.Where(o => o != null))
                parameters.Add(new DerObjectIdentifier(oid));
            byte[] point;
            if (compress)
            {
                byte[] encoded = pair.Q.GetEncoded(true);
                point = encoded.Skip(1).Concat(encoded.Take(1)).ToArray();
            }
            else
                point = Le(pair.Q.AffineXCoord.ToBigInteger(), n).Concat(Le(pair.Q.AffineYCoord.ToBigInteger(), n)).ToArray();
            return new byte[] { (byte)PUBLICKEYBLOB, 0x20, 0, 0 }.Concat(BitConverter.GetBytes(pair.AlgId)).Concat(BitConverter.GetBytes(GR3410_1_MAGIC))
                .Concat(BitConverter.GetBytes(n * 16)).Concat(new DerSequence(parameters).GetEncoded()).Concat(point).ToArray();
        }

        private static Pair ReadPublicBlob(byte[] blob)
        {
            if (BitConverter.ToUInt32(blob, 8) != GR3410_1_MAGIC)
                throw Error(NTE_BAD_DATA);
            int n = (int)BitConverter.ToUInt32(blob, 12) / 16;
            Asn1Sequence parameters;
            try { parameters = Asn1Sequence.GetInstance(new Asn1InputStream(blob.Skip(16).ToArray()).ReadObject()); }
            catch (Exception) { throw Error(NTE_BAD_DATA); }
            Pair pair = new Pair { AlgId = BitConverter.ToUInt32(blob, 4), PubOid = DerObjectIdentifier.GetInstance(parameters[0]).Id };
            foreach (string oid in parameters.OfType<DerObjectIdentifier>().Skip(1).Select(o => o.Id))
            {
                if (oid.StartsWith("1.2.643.2.2.31.") || oid.StartsWith("1.2.643.7.1.2.5."))
                    pair.CipherOid = oid;
                else
                    pair.DigestOid = oid;
            }
            ECDomainParameters domain = Domain(pair.PubOid);
            byte[] point = blob.Skip(16 + parameters.GetEncoded(Asn1Encodable.Der).Length).ToArray();
            if (domain.Curve.FieldSize > n * 8 || (point.Length != 2 * n && point.Length != n + 1))
                throw Error(NTE_BAD_DATA);
            try
            {
                pair.Q = point.Length == n + 1
                    ? domain.Curve.DecodePoint(point.Skip(n).Concat(point.Take(n)).ToArray())
                    : domain.Curve.CreatePoint(new BigInteger(1, point, 0, n, false), new BigInteger(1, point, n, n, false));
            }
            catch (ArgumentException) { throw Error(NTE_BAD_PUBLIC_KEY); }
            if (!pair.Q.IsValid())
                throw Error(NTE_BAD_PUBLIC_KEY);
            return pair;
        }

        /// <summary>
        /// The 256-bit value of a GOST 28147 key. An agreed key derives it here from its last KP_IV as UKM (setting KP_IV
        /// again derives anew): VKO GOST R 34.10-2001 (RFC 4357 5.2, hash 34.11-94) or VKO_GOSTR3410_2012_256 (RFC 7836 4.3).
        /// KP_ALGID = CALG_G28147 then makes it a plain cipher key; as a KEK (CALG_SIMPLE_EXPORT, CALG_PRO_EXPORT) it wraps with that UKM.
        /// </summary>
        private static byte[] Sym(Key key)
        {
            if (key.Value == null && key.Peer != null)
            {
                key.Ukm = (byte[])key.Iv.Clone();
                byte[] ukm = key.Ukm.Any(b => b != 0) ? key.Ukm : new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 };
                ECDomainParameters domain = Domain(key.Pair.PubOid);
                ECVkoAgreement vko = new ECVkoAgreement((key.Pair.AlgId & 0x1FFF) == (CALG_GR3410EL & 0x1FFF) ? (IDigest)new Gost3411Digest() : new Gost3411_2012_256Digest());
                vko.Init(new ParametersWithUkm(new ECPrivateKeyParameters(key.Pair.D, domain), ukm));
                key.Value = new byte[vko.AgreementSize];
                vko.CalculateAgreement(new ECPublicKeyParameters(key.Peer.Q, domain), key.Value, 0);
            }
            if (key.Value == null)
                throw Error(NTE_BAD_KEY);
            return key.Value;
        }

        // SIMPLEBLOB: 01 20 00 00 | CALG_G28147 | G28147_MAGIC | CALG_G28147 | UKM 8 | encrypted key 32 | MAC 4 | DER Gost28147-89-BlobParameters.

        private static byte[] SimpleBlob(Key key, Key kek)
        {
            Sym(kek);
            byte[] ukm = kek.Ukm ?? Random(8);
            byte[] wrapped = Wrap(kek, ukm, Sym(key), true);
            return new byte[] { (byte)SIMPLEBLOB, 0x20, 0, 0 }.Concat(BitConverter.GetBytes(CALG_G28147)).Concat(BitConverter.GetBytes(G28147_MAGIC))
                .Concat(BitConverter.GetBytes(CALG_G28147)).Concat(ukm).Concat(wrapped)
                .Concat(new DerSequence(new DerObjectIdentifier(key.CipherOid)).GetEncoded()).ToArray();
        }

        private static Key ReadSimpleBlob(byte[] blob, Key kek)
        {
            if (BitConverter.ToUInt32(blob, 4) != CALG_G28147 || BitConverter.ToUInt32(blob, 8) != G28147_MAGIC || BitConverter.ToUInt32(blob, 12) != CALG_G28147)
                throw Error(NTE_BAD_DATA);
            string oid;
            try { oid = DerObjectIdentifier.GetInstance(Asn1Sequence.GetInstance(Asn1Object.FromByteArray(blob.Skip(60).ToArray()))[0]).Id; }
            catch (Exception) { throw Error(NTE_BAD_DATA); }
            SBox(oid);
            byte[] value = Wrap(kek, blob.Skip(16).Take(8).ToArray(), blob.Skip(24).Take(36).ToArray(), false);
            return new Key { AlgId = CALG_G28147, Value = value, CipherOid = oid };
        }
    }
}
