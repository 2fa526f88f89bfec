// Stand-in for the native GOST CryptoAPI provider (provider type 75): the Crypt* functions the callers use, done in managed code on BouncyCastle.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace NortaVio.Galnevo
{
    internal static partial class UnsafeNativeMethods
    {
        // Values of this stand-in that COMCryptography does not define; the CSP classes use these.
        internal const uint CALG_GR3411 = 0x8061;
        internal const uint CALG_GR3411_2012_256 = 0x8062;
        internal const uint CALG_GR3411_2012_512 = 0x8063;
        internal const uint CALG_GR3411_HMAC = 0x8064;
        internal const uint CALG_GR3411_2012_256_HMAC = 0x8065;
        internal const uint CALG_GR3411_2012_512_HMAC = 0x8066;
        internal const uint CALG_PRO_EXPORT = 0x6661;
        internal const uint CALG_DH_EL_SF = 0xAE23;
        internal const uint CALG_DH_GR3410_12_256_SF = 0xAE49;
        internal const uint CALG_DH_GR3410_12_512_SF = 0xAE3D;
        internal const uint CRYPT_MODE_CBC = 1;
        internal const uint CRYPT_MODE_CNT = 3;
        internal const uint PP_ENUMCONTAINERS = 2;
        internal const uint PP_SELECT_CONTAINER = 110;
        internal const uint PP_DELETEKEY = 125;
        internal const uint PROV_GOST = 75;
        internal const int NTE_BAD_KEY = unchecked((int)0x80090003);
        internal const int NTE_BAD_LEN = unchecked((int)0x80090004);
        internal const int NTE_BAD_SIGNATURE = unchecked((int)0x80090006);
        internal const int NTE_BAD_TYPE = unchecked((int)0x8009000A);
        internal const int NTE_BAD_KEY_STATE = unchecked((int)0x8009000B);
        internal const int NTE_BAD_HASH_STATE = unchecked((int)0x8009000C);
        internal const int NTE_NO_KEY = unchecked((int)0x8009000D);
        internal const int NTE_EXISTS = unchecked((int)0x8009000F);
        internal const int NTE_BAD_PROV_TYPE = unchecked((int)0x80090014);
        internal const int NTE_BAD_PUBLIC_KEY = unchecked((int)0x80090015);
        internal const int NTE_BAD_KEYSET = unchecked((int)0x80090016);
        internal const int NTE_FAIL = unchecked((int)0x80090020);
        internal const int ERROR_INVALID_HANDLE = 6;
        internal const int ERROR_MORE_DATA = 234;
        internal const int ERROR_NO_MORE_ITEMS = 259;
        internal const int ERROR_CANCELLED = 1223;
        internal const string KEYSTORE_VARIABLE = "NORTAVIO_KEYSTORE";
        internal const string FQCN_PREFIX = @"\\.\KEYSTORE\";

        // Values that COMCryptography and CPComputeKey also use.
        private const uint CALG_GR3410EL = 0x2E23, CALG_GR3410_12_256 = 0x2E49, CALG_GR3410_12_512 = 0x2E3D;
        private const uint CALG_G28147 = 0x661E, CALG_SIMPLE_EXPORT = 0x6620, CALG_G28147_IMIT = 0x801F;
        private const uint GR3410_1_MAGIC = 0x3147414D, G28147_MAGIC = 0x374A51FD;
        private const int NTE_BAD_HASH = unchecked((int)0x80090002), NTE_BAD_DATA = unchecked((int)0x80090005);
        private const int NTE_BAD_ALGID = unchecked((int)0x80090008), SCARD_E_NO_SUCH_CERTIFICATE = unchecked((int)0x8010002C);
        private const uint CRYPT_VERIFYCONTEXT = 0xF0000000, CRYPT_NEWKEYSET = 0x8, CRYPT_MACHINE_KEYSET = 0x20;
        private const uint CRYPT_PREGEN = 0x40, CRYPT_FIRST = 0x1, CRYPT_FQCN = 0x10, PUBLIC_COMPRESS = 0x800;
        private const uint HP_HASHVAL = 2, HP_HASHSTARTVECT = 8;
        private const uint KP_IV = 1, KP_PADDING = 3, KP_MODE = 4, KP_ALGID = 7, KP_X = 14, KP_CERTIFICATE = 26;
        private const uint KP_HASHOID = 103, KP_CIPHEROID = 104, KP_DHOID = 106;
        private const uint CRYPT_MODE_ECB = 2, CRYPT_MODE_CFB = 4;
        private const uint SIMPLEBLOB = 1, PUBLICKEYBLOB = 6;
        private const uint PP_CLIENT_HWND = 1, PP_ENUMALGS_EX = 22, PP_KEYEXCHANGE_PIN = 32, PP_SIGNATURE_PIN = 33;
        private const uint AT_KEYEXCHANGE = 1, AT_SIGNATURE = 2;

        internal static bool CryptAcquireContext(ref SafeProvHandleCP hProv, string container, string provider, uint provType, uint flags)
        {
            try
            {
                if (provType != PROV_GOST)
                    throw Error(NTE_BAD_PROV_TYPE);
                Prov prov = new Prov { Machine = (flags & CRYPT_MACHINE_KEYSET) != 0 };
                if ((flags & CRYPT_VERIFYCONTEXT) != CRYPT_VERIFYCONTEXT)
                {
                    string name = string.IsNullOrEmpty(container) ? Environment.UserName : container;
                    if (name.StartsWith(@"\\.\"))
                        name = name.Substring(name.LastIndexOf('\\') + 1);
                    prov.Dir = Path.Combine(StoreDir(prov.Machine), Uri.EscapeDataString(name));
                    bool exists = Directory.Exists(prov.Dir);
                    if ((flags & CRYPT_NEWKEYSET) == 0 && !exists)
                        throw Error(NTE_BAD_KEYSET);
                    if ((flags & CRYPT_NEWKEYSET) != 0 && exists)
                        throw Error(NTE_EXISTS);
                    Directory.CreateDirectory(prov.Dir);
                }
                hProv = new SafeProvHandleCP(Add(prov));
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptContextAddRef(IntPtr hProv, uint[] reserved, uint flags)
        {
            try
            {
                lock (objects_)
                    Get<Prov>(hProv).Refs++;
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptReleaseContext(IntPtr hProv, uint flags)
        {
            try
            {
                lock (objects_)
                    if (--Get<Prov>(hProv).Refs == 0)
                        objects_.Remove((long)hProv);
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptSetProvParam(SafeProvHandleCP hProv, uint param, IntPtr data, uint flags)
        {
            try
            {
                Get<Prov>(hProv.DangerousGetHandle());
                if (param != PP_CLIENT_HWND && param != PP_KEYEXCHANGE_PIN && param != PP_SIGNATURE_PIN)
                    throw Error(NTE_BAD_TYPE);
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptSetProvParam2(IntPtr hProv, uint param, byte[] data, uint flags)
        {
            try
            {
                Prov prov = Get<Prov>(hProv);
                if (param != PP_DELETEKEY)
                    throw Error(NTE_BAD_TYPE);
                if (prov.Dir != null && Directory.Exists(prov.Dir))
                    Directory.Delete(prov.Dir, true);
                prov.Keys = new Pair[3];
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptGetProvParam(SafeProvHandleCP hProv, uint param, byte[] data, ref uint len, uint flags)
        {
            try
            {
                Prov prov = Get<Prov>(hProv.DangerousGetHandle());
                if ((flags & CRYPT_FIRST) != 0)
                    prov.Enum = 0;
                if (param == PP_ENUMCONTAINERS)
                {
                    // Container names of the store, by name, each as a NUL-terminated ANSI string.
                    string dir = StoreDir(prov.Machine);
                    string[] names = Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(d => Uri.UnescapeDataString(Path.GetFileName(d)))
                        .OrderBy(n => n, StringComparer.Ordinal).ToArray() : new string[0];
                    if (prov.Enum >= names.Length)
                        throw Error(ERROR_NO_MORE_ITEMS);
                    Out(Encoding.ASCII.GetBytes(names[prov.Enum] + "\0"), data, ref len);
                    if (data != null)
                        prov.Enum++;
                    return true;
                }
                if (param != PP_ENUMALGS_EX)
                    throw Error(NTE_BAD_TYPE);
                if (prov.Enum >= Algs.Length)
                    throw Error(ERROR_NO_MORE_ITEMS);
                // PROV_ENUMALGS_EX: algid, default, min and max length, protocols, name length, name[20], long name length, long name[40].
                object[] alg = Algs[prov.Enum];
                byte[] item = new byte[88];
                for (int i = 0; i < 4; i++)
                    BitConverter.GetBytes(Convert.ToUInt32(alg[i])).CopyTo(item, i * 4);
                byte[] name = Encoding.ASCII.GetBytes((string)alg[4]);
                BitConverter.GetBytes(name.Length + 1).CopyTo(item, 20);
                name.CopyTo(item, 24);
                BitConverter.GetBytes(name.Length + 1).CopyTo(item, 44);
                name.CopyTo(item, 48);
                Out(item, data, ref len);
                if (data != null)
                    prov.Enum++;
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptGetProvParam(SafeProvHandleCP hProv, uint param, StringBuilder data, ref uint len, uint flags)
        {
            try
            {
                // No dialog here: the selection is the first container of the store, by name.
                Prov prov = Get<Prov>(hProv.DangerousGetHandle());
                string dir = StoreDir(prov.Machine);
                if (param != PP_SELECT_CONTAINER)
                    throw Error(NTE_BAD_TYPE);
                string first = Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(d => Uri.UnescapeDataString(Path.GetFileName(d)))
                    .OrderBy(n => n, StringComparer.Ordinal).FirstOrDefault() : null;
                if (first == null)
                    throw Error(ERROR_CANCELLED);
                string name = (flags & CRYPT_FQCN) != 0 ? FQCN_PREFIX + first : first;
                if (len < name.Length + 1)
                {
                    len = (uint)name.Length + 1;
                    throw Error(ERROR_MORE_DATA);
                }
                data.Clear().Append(name);
                len = (uint)name.Length + 1;
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptGenKey(SafeProvHandleCP hProv, uint algid, uint flags, ref SafeKeyHandleCP hKey)
        {
            try
            {
                Prov prov = Get<Prov>(hProv.DangerousGetHandle());
                Key key;
                if (algid == CALG_G28147)
                    key = new Key { AlgId = algid, Value = Random(32) };
                else
                {
                    uint alg = algid == AT_KEYEXCHANGE ? CALG_DH_EL_SF : algid == AT_SIGNATURE ? CALG_GR3410EL : algid;
                    int spec = (alg & 0xE000) == 0xA000 ? 1 : 2;
                    Pair pair = NewPair(alg);
                    if (prov.Dir != null)
                        pair.File = Path.Combine(prov.Dir, spec.ToString());
                    prov.Keys[spec] = pair;
                    if ((flags & CRYPT_PREGEN) == 0)
                        Generate(pair);
                    key = new Key { AlgId = alg, Pair = pair };
                }
                hKey = new SafeKeyHandleCP(Add(key));
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptGetUserKey(SafeProvHandleCP hProv, uint keySpec, ref SafeKeyHandleCP hKey)
        {
            try
            {
                Pair pair = UserPair(Get<Prov>(hProv.DangerousGetHandle()), keySpec);
                hKey = new SafeKeyHandleCP(Add(new Key { AlgId = pair.AlgId, Pair = pair }));
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptDuplicateKey(IntPtr hKey, uint[] reserved, uint flags, ref SafeKeyHandleCP hNewKey)
        {
            try
            {
                hNewKey = new SafeKeyHandleCP(Add(Get<Key>(hKey).Clone()));
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptDestroyKey(IntPtr hKey)
        {
            return Remove<Key>(hKey);
        }

        internal static bool CryptDeriveKey(SafeProvHandleCP hProv, uint algid, SafeHashHandleCP hHash, uint flags, ref SafeKeyHandleCP hKey)
        {
            try
            {
                Get<Prov>(hProv.DangerousGetHandle());
                if (algid != CALG_G28147)
                    throw Error(NTE_BAD_ALGID);
                byte[] value = Get<Hash>(hHash.DangerousGetHandle()).Value();
                if (value.Length < 32)
                    throw Error(NTE_BAD_HASH);
                hKey = new SafeKeyHandleCP(Add(new Key { AlgId = algid, Value = value.Take(32).ToArray() }));
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptSetKeyParam(SafeKeyHandleCP hKey, uint param, byte[] data, uint flags)
        {
            try
            {
                Key key = Get<Key>(hKey.DangerousGetHandle());
                Pair pair = key.Peer == null ? key.Pair : null;
                key.Stream = null;
                switch (param)
                {
                    case KP_IV:
                        if (data == null || data.Length != 8)
                            throw Error(NTE_BAD_DATA);
                        key.Iv = (byte[])data.Clone();
                        if (key.Peer != null)
                            key.Value = null;
                        break;
                    case KP_MODE:
                        uint mode = BitConverter.ToUInt32(data, 0);
                        if (mode < CRYPT_MODE_CBC || mode > CRYPT_MODE_CFB)
                            throw Error(NTE_BAD_DATA);
                        key.Mode = mode;
                        break;
                    case KP_PADDING:
                        key.Padding = BitConverter.ToUInt32(data, 0);
                        break;
                    case KP_ALGID:
                        uint alg = BitConverter.ToUInt32(data, 0);
                        if (alg != CALG_G28147 && alg != CALG_SIMPLE_EXPORT && alg != CALG_PRO_EXPORT)
                            throw Error(NTE_BAD_ALGID);
                        Sym(key);
                        key.AlgId = alg;
                        if (alg == CALG_G28147)
                            key.Pair = key.Peer = null;
                        break;
                    case KP_CIPHEROID:
                        string oid = Text(data);
                        SBox(oid);
                        if (pair != null)
                        {
                            pair.CipherOid = oid;
                            Save(pair);
                        }
                        else
                            key.CipherOid = oid;
                        break;
                    case KP_HASHOID:
                        PendingPair(pair).DigestOid = Text(data);
                        break;
                    case KP_DHOID:
                        PendingPair(pair).PubOid = Text(data);
                        Domain(pair.PubOid);
                        break;
                    case KP_X:
                        if (data != null)
                            throw Error(NTE_BAD_DATA);
                        Generate(PendingPair(pair));
                        break;
                    case KP_CERTIFICATE:
                        if (pair == null || data == null)
                            throw Error(NTE_BAD_KEY);
                        pair.Cert = (byte[])data.Clone();
                        Save(pair);
                        break;
                    default:
                        throw Error(NTE_BAD_TYPE);
                }
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptGetKeyParam(SafeKeyHandleCP hKey, uint param, byte[] data, ref uint len, uint flags)
        {
            try
            {
                Key key = Get<Key>(hKey.DangerousGetHandle());
                Pair pair = key.Peer == null ? key.Pair : null;
                byte[] value;
                switch (param)
                {
                    case KP_IV: value = key.Iv; break;
                    case KP_MODE: value = BitConverter.GetBytes(key.Mode); break;
                    case KP_PADDING: value = BitConverter.GetBytes(key.Padding); break;
                    case KP_ALGID: value = BitConverter.GetBytes(key.AlgId); break;
                    case KP_CIPHEROID: value = Zstring(pair != null ? pair.CipherOid : key.CipherOid); break;
                    case KP_HASHOID: value = Zstring(PairOf(pair).DigestOid); break;
                    case KP_DHOID: value = Zstring(PairOf(pair).PubOid); break;
                    case KP_CERTIFICATE:
                        value = PairOf(pair).Cert;
                        if (value == null)
                            throw Error(SCARD_E_NO_SUCH_CERTIFICATE);
                        break;
                    default: throw Error(NTE_BAD_TYPE);
                }
                return Out(value, data, ref len);
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptExportKey(SafeKeyHandleCP hKey, SafeKeyHandleCP hExpKey, uint blobType, uint flags, byte[] data, ref uint len)
        {
            try
            {
                Key key = Get<Key>(hKey.DangerousGetHandle());
                byte[] blob;
                if (blobType == PUBLICKEYBLOB)
                    blob = PublicBlob(PairOf(key.Peer == null ? key.Pair : null), (flags & PUBLIC_COMPRESS) != 0);
                else if (blobType == SIMPLEBLOB)
                    blob = SimpleBlob(key, Get<Key>(hExpKey.DangerousGetHandle()));
                else
                    throw Error(NTE_BAD_TYPE);
                return Out(blob, data, ref len);
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptImportKey(SafeProvHandleCP hProv, byte[] data, uint len, SafeKeyHandleCP hImportKey, uint flags, ref SafeKeyHandleCP hKey)
        {
            try
            {
                Get<Prov>(hProv.DangerousGetHandle());
                byte[] blob = data.Take((int)len).ToArray();
                Key import = hImportKey.IsInvalid ? null : Get<Key>(hImportKey.DangerousGetHandle());
                Key key;
                if (blob.Length > 16 && blob[0] == PUBLICKEYBLOB)
                {
                    Pair peer = ReadPublicBlob(blob);
                    if (import == null)
                        key = new Key { AlgId = peer.AlgId, Pair = peer };
                    else
                    {
                        // Key agreement: an agreed key takes KP_IV as its UKM (see Sym).
                        Pair own = import.Peer == null ? import.Pair : null;
                        if (own == null || own.D == null || !Domain(own.PubOid).Equals(Domain(peer.PubOid)))
                            throw Error(NTE_BAD_PUBLIC_KEY);
                        key = new Key { AlgId = own.AlgId, Pair = own, Peer = peer, CipherOid = own.CipherOid ?? PARAMSET_A };
                    }
                }
                else if (blob.Length > 60 && blob[0] == SIMPLEBLOB && import != null)
                    key = ReadSimpleBlob(blob, import);
                else
                    throw Error(NTE_BAD_TYPE);
                hKey = new SafeKeyHandleCP(Add(key));
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptCreateHash(SafeProvHandleCP hProv, uint algid, SafeKeyHandleCP hKey, uint flags, ref SafeHashHandleCP hHash)
        {
            try
            {
                Hash hash = new Hash { AlgId = algid, Prov = Get<Prov>(hProv.DangerousGetHandle()) };
                Key key = hKey.IsInvalid ? null : Get<Key>(hKey.DangerousGetHandle());
                switch (algid)
                {
                    case CALG_GR3411:
                    case CALG_GR3411_2012_256:
                    case CALG_GR3411_2012_512:
                        IDigest digest = NewDigest(algid);
                        hash.Size = digest.GetDigestSize();
                        hash.Update = b => digest.BlockUpdate(b, 0, b.Length);
                        hash.Final = () => { byte[] r = new byte[hash.Size]; digest.DoFinal(r, 0); return r; };
                        break;
                    case CALG_GR3411_HMAC:
                    case CALG_GR3411_2012_256_HMAC:
                    case CALG_GR3411_2012_512_HMAC:
                        // Each HMAC algid is its digest's algid plus 3.
                        HMac hmac = new HMac(NewDigest(algid - (CALG_GR3411_HMAC - CALG_GR3411)));
                        hmac.Init(new KeyParameter(Sym(KeyOf(key))));
                        hash.Size = hmac.GetMacSize();
                        hash.Update = b => hmac.BlockUpdate(b, 0, b.Length);
                        hash.Final = () => { byte[] r = new byte[hash.Size]; hmac.DoFinal(r, 0); return r; };
                        break;
                    case CALG_G28147_IMIT:
                        Imit imit = new Imit(Sym(KeyOf(key)), KeyOf(key).CipherOid);
                        hash.Size = 4;
                        hash.Imit = imit;
                        hash.Update = imit.Update;
                        hash.Final = imit.Final;
                        break;
                    default:
                        throw Error(NTE_BAD_ALGID);
                }
                hHash = new SafeHashHandleCP(Add(hash));
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static unsafe bool CryptHashData(SafeHashHandleCP hHash, byte* data, uint len, uint flags)
        {
            byte[] copy = new byte[len];
            for (int i = 0; i < len; i++)
                copy[i] = data[i];
            return CryptHashData(hHash, copy, len, flags);
        }

        internal static bool CryptHashData(SafeHashHandleCP hHash, byte[] data, uint len, uint flags)
        {
            try
            {
                Hash hash = Get<Hash>(hHash.DangerousGetHandle());
                if (hash.Result != null)
                    throw Error(NTE_BAD_HASH_STATE);
                hash.Started = true;
                hash.Update(data.Take((int)len).ToArray());
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptHashSessionKey(SafeHashHandleCP hHash, SafeKeyHandleCP hKey, uint flags)
        {
            byte[] value;
            try { value = Sym(Get<Key>(hKey.DangerousGetHandle())); }
            catch (Exception e) { return Fail(e); }
            return CryptHashData(hHash, value, (uint)value.Length, 0);
        }

        internal static bool CryptGetHashParam(SafeHashHandleCP hHash, uint param, byte[] data, ref uint len, uint flags)
        {
            try
            {
                Hash hash = Get<Hash>(hHash.DangerousGetHandle());
                if (param != HP_HASHVAL)
                    throw Error(NTE_BAD_TYPE);
                return Out(data == null ? new byte[hash.Size] : hash.Value(), data, ref len);
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptSetHashParam(SafeHashHandleCP hHash, uint param, byte[] data, uint flags)
        {
            try
            {
                Hash hash = Get<Hash>(hHash.DangerousGetHandle());
                if (param == HP_HASHVAL && data != null && data.Length == hash.Size)
                    hash.Result = (byte[])data.Clone();
                else if (param == HP_HASHSTARTVECT && hash.Imit != null && !hash.Started && data != null && data.Length == 8)
                    hash.Imit.State = (byte[])data.Clone();
                else
                    throw Error(param == HP_HASHVAL || param == HP_HASHSTARTVECT ? NTE_BAD_DATA : NTE_BAD_TYPE);
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptSignHash(SafeHashHandleCP hHash, uint keySpec, string description, uint flags, byte[] signature, ref uint len)
        {
            try
            {
                Hash hash = Get<Hash>(hHash.DangerousGetHandle());
                Pair pair = UserPair(hash.Prov, keySpec);
                int n = FieldBytes(pair);
                if (signature == null)
                    return Out(new byte[2 * n], null, ref len);
                ECGost3410Signer signer = new ECGost3410Signer();
                signer.Init(true, new ECPrivateKeyParameters(pair.D, Domain(pair.PubOid)));
                BigInteger[] rs = signer.GenerateSignature(hash.Value());
                // r then s, each little-endian: the byte-reverse of the s||r big-endian wire form.
                return Out(Le(rs[0], n).Concat(Le(rs[1], n)).ToArray(), signature, ref len);
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptVerifySignature(SafeHashHandleCP hHash, byte[] signature, uint len, SafeKeyHandleCP hPubKey, string description, uint flags)
        {
            try
            {
                Hash hash = Get<Hash>(hHash.DangerousGetHandle());
                Key key = Get<Key>(hPubKey.DangerousGetHandle());
                Pair pair = PairOf(key.Peer == null ? key.Pair : null);
                int n = FieldBytes(pair);
                if (len != 2 * n)
                    throw Error(NTE_BAD_SIGNATURE);
                ECGost3410Signer signer = new ECGost3410Signer();
                signer.Init(false, new ECPublicKeyParameters(pair.Q, Domain(pair.PubOid)));
                BigInteger r = new BigInteger(1, signature, 0, n, false);
                BigInteger s = new BigInteger(1, signature, n, n, false);
                if (!signer.VerifySignature(hash.Value(), r, s))
                    throw Error(NTE_BAD_SIGNATURE);
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptDestroyHash(IntPtr hHash)
        {
            return Remove<Hash>(hHash);
        }

        internal static bool CryptEncrypt(SafeKeyHandleCP hKey, SafeHashHandleCP hHash, bool final, uint flags, byte[] data, ref uint len, uint bufLen)
        {
            try
            {
                if (len > bufLen || len > data.Length)
                    throw Error(NTE_BAD_LEN);
                Crypt(Get<Key>(hKey.DangerousGetHandle()), true, data, (int)len, final);
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }

        internal static bool CryptDecrypt(SafeKeyHandleCP hKey, SafeHashHandleCP hHash, bool final, uint flags, byte[] data, ref uint len)
        {
            try
            {
                if (len > data.Length)
                    throw Error(NTE_BAD_LEN);
                Crypt(Get<Key>(hKey.DangerousGetHandle()), false, data, (int)len, final);
                return true;
            }
            catch (Exception e) { return Fail(e); }
        }
    }
}
