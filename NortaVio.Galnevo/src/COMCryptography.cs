/*
 * Wraps CryptoAPI calls for GOST algorithms on SafeHandle types: acquiring providers, creating
 * hashes and keys, encrypting, signing, and moving keys in and out as binary blobs. The
 * Encode/Decode methods build and parse the PUBLICKEYBLOB and SIMPLEBLOB byte layouts, and the
 * Import/Export methods pair them with CryptImportKey and CryptExportKey. Most native failures are
 * thrown as CryptographicException built from the last Win32 error. OpenCSP and GetUserKey return
 * that code instead, and VerifySign returns false. Methods that return variable-length byte arrays
 * call the API twice: once for the size and once to fill a buffer of that size. The bulk session
 * key methods move a raw 32-byte key through a temporary key, a MAC and a SIMPLEBLOB.
 */
using System;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using NortaVio.Galnevo.Properties;
using System.Collections.Generic;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Holds only constants and no fields, so all state lives in the handles and objects that
    /// callers pass in and get back through ref parameters.
    /// </summary>
    [SecurityCritical]
    internal static class COMCryptography
    {
        /// <summary>
        /// Algorithm ids passed to CryptoAPI or written into blobs; CPCspAlgorithmType selects one
        /// of the three GR3410 values in the public blob codecs, and the G28147 ones drive session
        /// key wrapping.
        /// </summary>
        private const int CALG_GR3410EL = 0x2E23;
        private const int CALG_GR3410_12_256 = 0x2E49;
        private const int CALG_GR3410_12_512 = 0x2E3D;
        private const int CALG_G28147 = 0x661E;
        private const int CALG_SIMPLE_EXPORT = 0x6620;
        private const int CALG_G28147_IMIT = 0x801F;

        /// <summary>
        /// Magic values that mark the key structure at offset 8 of a blob: GR3410_1_MAGIC in public
        /// key blobs, G28147_MAGIC in simple blobs. The decoders reject any other value.
        /// </summary>
        private const int GR3410_1_MAGIC = 0x3147414D;
        private const int G28147_MAGIC = 0x374A51FD;

        /// <summary>
        /// Error codes thrown directly or compared with the last Win32 error; unchecked keeps the
        /// high-bit values as negative ints.
        /// </summary>
        private const int NTE_BAD_HASH = unchecked((int)0x80090002);
        private const int NTE_BAD_DATA = unchecked((int)0x80090005);
        private const int NTE_BAD_ALGID = unchecked((int)0x80090008);
        private const int SCARD_E_NO_SUCH_CERTIFICATE = unchecked((int)0x8010002C);

        /// <summary>
        /// Flags for CryptAcquireContext; AcquireCSP always sets CRYPT_VERIFYCONTEXT, while
        /// MapCspProviderFlags turns CspProviderFlags into CRYPT_MACHINE_KEYSET and CRYPT_SILENT.
        /// </summary>
        private const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
        private const uint CRYPT_MACHINE_KEYSET = 0x20;
        private const uint CRYPT_SILENT = 0x40;
        /// <summary>
        /// Key flags built by MapCspKeyFlags for CryptGenKey and CryptImportKey; CRYPT_EXPORTABLE
        /// is also passed to CryptDeriveKey.
        /// </summary>
        private const uint CRYPT_EXPORTABLE = 0x1;
        private const uint CRYPT_USER_PROTECTED = 0x2;
        /// <summary>
        /// CRYPT_PREGEN has the same value as CRYPT_SILENT, but they never meet: CRYPT_PREGEN goes
        /// only to CryptGenKey and CRYPT_SILENT only to CryptAcquireContext.
        /// </summary>
        private const uint CRYPT_PREGEN = 0x40;
        private const uint CRYPT_ARCHIVABLE = 0x4000;
        /// <summary>
        /// CRYPT_FIRST starts the enumeration in SearchForAlgorithm; CRYPT_FQCN asks
        /// SelectContainer's query for a fully qualified name.
        /// </summary>
        private const uint CRYPT_FIRST = 0x1;
        private const uint CRYPT_FQCN = 0x10;

        /// <summary>
        /// HP_HASHVAL reads or sets a hash value; HP_HASHSTARTVECT seeds the CALG_G28147_IMIT hash
        /// with the 8-byte ukm_ in the bulk key methods.
        /// </summary>
        private const uint HP_HASHVAL = 0x2;
        private const uint HP_HASHSTARTVECT = 0x8;

        /// <summary>
        /// Key parameter ids for CryptGetKeyParam and CryptSetKeyParam; the bulk session key
        /// methods switch KP_MODE, KP_ALGID and KP_PADDING back and forth on one temporary key.
        /// </summary>
        private const int KP_PADDING = 3;
        private const int KP_MODE = 4;
        private const int KP_ALGID = 7;
        private const int KP_X = 14;
        private const int KP_CERTIFICATE = 26;
        private const int KP_HASHOID = 103;
        private const int KP_CIPHEROID = 104;
        private const int KP_DHOID = 106;

        /// <summary>
        /// Values for KP_PADDING and KP_MODE. The bulk key wrap uses ECB with zero padding for the
        /// 32 key bytes, and CFB before the MAC is created.
        /// </summary>
        private const int ZERO_PADDING = 3;
        private const int CRYPT_MODE_ECB = 2;
        private const int CRYPT_MODE_CFB = 4;

        /// <summary>
        /// Blob types for CryptExportKey; they equal the bType bytes that EncodeSimpleBlob (0x01)
        /// and EncodePublicBlob (0x06) write at offset 0.
        /// </summary>
        private const int SIMPLEBLOB = 1;
        private const int PUBLICKEYBLOB = 6;

        /// <summary>
        /// Provider parameter ids; SetProviderParameter swaps the two PIN ids to match the key
        /// spec.
        /// </summary>
        private const uint PP_CLIENT_HWND = 1;
        private const uint PP_ENUMALGS_EX = 22;
        private const uint PP_KEYEXCHANGE_PIN = 32;
        private const uint PP_SIGNATURE_PIN = 33;

        /// <summary>
        /// Key specs that SetProviderParameter maps to the matching PIN parameter.
        /// </summary>
        private const int AT_KEYEXCHANGE = 1;
        private const int AT_SIGNATURE = 2;

        /// <summary>
        /// Code page 0 is handed to Encoding.GetEncoding for every string exchanged with key
        /// parameters.
        /// </summary>
        private const int CP_ACP = 0;

        // функции кодирования и декодирования бинарных структур

        internal static byte[] EncodePublicBlob(Gost3410CspObject cspObject, CPCspAlgorithmType alg)
        {
            // Builds a PUBLICKEYBLOB from three parts. First a 16-byte header: type 0x06, version
            // 0x20, two zero bytes, algid, GR3410_1_MAGIC and the key bit length. Then the
            // parameters encoded by cpAsnUtils, then the raw public key. Example for Gost2012_512:
            // the bit length is 1024, so DecodePublicBlob expects the last 128 bytes to be the
            // key.
            int pubblobtype;
            int pubblobbitlen;
            // The algorithm picks both the algid and the bit length stored in the header; any
            // other CPCspAlgorithmType throws before cspObject is checked.
            switch (alg)
            {
                case CPCspAlgorithmType.Gost2001:
                    pubblobbitlen = 512;
                    pubblobtype = CALG_GR3410EL;
                    break;
                case CPCspAlgorithmType.Gost2012_256:
                    pubblobbitlen = 512;
                    pubblobtype = CALG_GR3410_12_256;
                    break;
                case CPCspAlgorithmType.Gost2012_512:
                    pubblobbitlen = 1024;
                    pubblobtype = CALG_GR3410_12_512;
                    break;
                default:
                    throw new CryptographicException(Resources.Cryptography_CSP_WrongKeySpec);
            }
            if (cspObject == null)
            {
                throw new ArgumentNullException("cspObject");
            }
            byte[] AsnParams = cpAsnUtils.EncodeParameters(cspObject, alg);
            // The total length is header plus parameters plus key. The new array starts zeroed, so
            // header bytes 2 and 3 stay zero.
            byte[] pubkeyblob = new byte[16 + AsnParams.Length + cspObject.publicKey_.Length];
            // PUBLICKEYBLOB header
            pubkeyblob[0] = 0x06;	//bType
            pubkeyblob[1] = 0x20;	//bVersion
            // Header integers are written with BitConverter, and DecodePublicBlob reads them back
            // the same way, so both sides agree on byte order.
            byte[] bre = BitConverter.GetBytes(pubblobtype);
            Array.Copy(bre, 0, pubkeyblob, 4, 4); //aiKeyAlg

            byte[] gostMagic = BitConverter.GetBytes(GR3410_1_MAGIC);
            Array.Copy(gostMagic, 0, pubkeyblob, 8, 4);
            byte[] bitLen = BitConverter.GetBytes(pubblobbitlen);
            Array.Copy(bitLen, 0, pubkeyblob, 12, 4);
            //	Now, the Gost asn params structure 
            Array.Copy(AsnParams, 0, pubkeyblob, 16, AsnParams.Length);
            //	After it, we will have a key value in little endian form
            //there is no necessity to transform endianess, it is already in little endian form
            Array.Copy(cspObject.publicKey_, 0, pubkeyblob, 16 + AsnParams.Length, cspObject.publicKey_.Length);
            return pubkeyblob;
        }

        /// <summary>
        /// Parses a PUBLICKEYBLOB into a Gost3410CspObject. The header must carry GR3410_1_MAGIC
        /// and the bit length for alg. The last bitlen/8 bytes are the key, and everything from
        /// offset 16 up to the key goes to cpAsnUtils as parameters.
        /// </summary>
        private static void DecodePublicBlob(object obj, byte[] data, CPCspAlgorithmType alg)
        {
            int pubblobbitlen;
            switch (alg)
            {
                case CPCspAlgorithmType.Gost2001:
                    pubblobbitlen = 512;
                    break;
                case CPCspAlgorithmType.Gost2012_256:
                    pubblobbitlen = 512;
                    break;
                case CPCspAlgorithmType.Gost2012_512:
                    pubblobbitlen = 1024;
                    break;
                default:
                    throw new CryptographicException(Resources.Cryptography_CSP_WrongKeySpec);
            }
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            Gost3410CspObject rgost3410 = obj as Gost3410CspObject;
            if (rgost3410 == null)
            {
                throw new CryptographicException(Resources.Cryptography_Assymmetric_GOST3410);
            }
            // The minimum is header plus key, so an empty parameter block passes this check; for
            // Gost2001 that is 16 + 64 = 80 bytes.
            if (data.Length < 16 + pubblobbitlen / 8)
            {
                throw new CryptographicException(NTE_BAD_DATA);
            }
            // Only the magic and the bit length are checked; the type, version and algid at
            // offsets 0 to 7 are not.
            uint magic = BitConverter.ToUInt32(data, 8);
            uint len = BitConverter.ToUInt32(data, 12);

            if (magic != GR3410_1_MAGIC)
            {
                // bad key structure magic 
                throw new CryptographicException(NTE_BAD_DATA);
            }
            if (len != pubblobbitlen)
            {
                // bad key structure bit length
                throw new CryptographicException(NTE_BAD_DATA);
            }
            // Example: a 100-byte Gost2001 blob gives 100 - 16 - 64 = 20 bytes of parameters at
            // offsets 16..35 and the key at 36..99.
            byte[] AsnParams = new byte[data.Length - 16 - pubblobbitlen / 8];
            Array.Copy(data, 16, AsnParams, 0, data.Length - 16 - pubblobbitlen / 8);
            // The parameters are decoded before the key is replaced, so a throw from cpAsnUtils
            // leaves publicKey_ as it was.
            cpAsnUtils.DecodeParameters(AsnParams, rgost3410, alg);
            rgost3410.publicKey_ = new byte[pubblobbitlen / 8];
            Array.Copy(data, data.Length - pubblobbitlen / 8, rgost3410.publicKey_, 0, pubblobbitlen / 8);
            return;
        }


        /// <summary>
        /// Builds a SIMPLEBLOB around a wrapped session key. The 16-byte header holds type 0x01,
        /// version 0x20, two zero bytes, algid, G28147_MAGIC and CALG_G28147. It is followed by
        /// ukm_ (8 bytes), encryptedKey_ (32), mac_ (4) and the encoded encryptionParamSet_: 60
        /// bytes plus parameters in all. The three arrays must be at least that long, or Array.Copy
        /// throws.
        /// </summary>
        internal static byte[] EncodeSimpleBlob(GostWrappedKeyObject cspObject, int algid)
        {
            if (cspObject == null)
            {
                throw new ArgumentNullException("cspObject");
            }
            byte[] gost28147params = cpAsnUtils.EncodeGost28147_89_BlobParameters(cspObject.encryptionParamSet_);
            byte[] simplekeyblob = new byte[60 + gost28147params.Length];
            int off = 0;
            simplekeyblob[off++] = 0x01;    //bType
            simplekeyblob[off++] = 0x20;   //bVersion
            // Skips the two reserved header bytes, which stay zero in the fresh array.
            off += 2;
            // algid comes from the caller, but DecodeSimpleBlob accepts only CALG_G28147 here,
            // which is the value ImportSessionWrappedKey passes.
            byte[] bre = BitConverter.GetBytes(algid);
            Array.Copy(bre, 0, simplekeyblob, off, 4);
            off += 4;
            byte[] aiEncAlg = BitConverter.GetBytes(G28147_MAGIC);
            Array.Copy(aiEncAlg, 0, simplekeyblob, off, 4);
            off += 4;

            byte[] aiAlg = BitConverter.GetBytes(CALG_G28147);
            Array.Copy(aiAlg, 0, simplekeyblob, off, 4);
            off += 4;

            Array.Copy(cspObject.ukm_, 0, simplekeyblob, off, 8);
            off += 8;
            Array.Copy(cspObject.encryptedKey_, 0, simplekeyblob, off, 32);
            off += 32;
            // Only the first 4 bytes of mac_ go into the blob, even when EndHash returned more.
            Array.Copy(cspObject.mac_, 0, simplekeyblob, off, 4);
            off += 4;
            Array.Copy(gost28147params, 0, simplekeyblob, off, gost28147params.Length);

            return simplekeyblob;
        }

        /// <summary>
        /// Reverses EncodeSimpleBlob. It checks the three header ids, then slices fixed fields from
        /// offset 16: ukm_ (8), encryptedKey_ (32), mac_ (4), with the rest as parameters. The
        /// length check covers only the header, so data shorter than 60 bytes makes Array.Copy
        /// throw ArgumentException rather than CryptographicException.
        /// </summary>
        internal static void DecodeSimpleBlob(GostWrappedKeyObject cspObject, byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (cspObject == null)
            {
                throw new ArgumentNullException("cspObject");
            }
            if (data.Length < 16)
            {
                throw new CryptographicException(NTE_BAD_DATA);
            }
            // Offset 4 must be CALG_G28147, matching what ImportSessionWrappedKey writes through
            // EncodeSimpleBlob.
            uint algid = BitConverter.ToUInt32(data, 4);
            if (algid != CALG_G28147)
            {
                throw new CryptographicException(NTE_BAD_DATA);
            }
            uint encryptAlg = BitConverter.ToUInt32(data, 8);

            if (encryptAlg != G28147_MAGIC)
            {
                throw new CryptographicException(NTE_BAD_DATA);
            }
            uint keyAlg = BitConverter.ToUInt32(data, 12);
            if (keyAlg != CALG_G28147)
            {
                throw new CryptographicException(NTE_BAD_DATA);
            }
            int off = 16;
            cspObject.ukm_ = new byte[8];
            Array.Copy(data, off, cspObject.ukm_, 0, 8);
            off += 8;
            cspObject.encryptedKey_ = new byte[32];
            Array.Copy(data, off, cspObject.encryptedKey_, 0, 32);
            off += 32;
            cspObject.mac_ = new byte[4];
            Array.Copy(data, off, cspObject.mac_, 0, 4);
            off += 4;
            // Everything from offset 60 on is the encoded parameter set, passed on as is even when
            // empty.
            byte[] gostParams = new byte[data.Length - off];
            Array.Copy(data, off, gostParams, 0, data.Length - off);
            cspObject.encryptionParamSet_ = cpAsnUtils.DecodeGost28147_89_BlobParameters(gostParams);
        }

        // ACQUIRING FUNCTIONS

        internal static void AcquireCSP(CspParameters param, ref SafeProvHandleCP hProv)
        {
            // Opens a provider context with CRYPT_VERIFYCONTEXT and adds only the machine key set
            // flag. NoPrompt is not mapped here, unlike in OpenCSP and CreateCSP, which both use
            // MapCspProviderFlags.
            uint dwFlags = CRYPT_VERIFYCONTEXT;
            if ((param.Flags & CspProviderFlags.UseMachineKeyStore) != 0)
            {
                dwFlags |= CRYPT_MACHINE_KEYSET;
            }

            // hProv is passed by ref so the native call fills the caller's handle; on failure the
            // last Win32 error becomes the exception code.
            bool result = UnsafeNativeMethods.CryptAcquireContext(ref hProv, param.KeyContainerName, param.ProviderName, (uint)param.ProviderType, dwFlags);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
        }

        internal static void CreateCSP(CspParameters param, ref SafeProvHandleCP hProv)
        {
            // CRYPT_NEWKEYSET asks CryptAcquireContext to create the named container; it is
            // combined with the machine-store and silent flags from MapCspProviderFlags.
            const uint CRYPT_NEWKEYSET = 0x00000008;
            bool result = UnsafeNativeMethods.CryptAcquireContext(ref hProv, param.KeyContainerName, param.ProviderName, (uint)param.ProviderType, CRYPT_NEWKEYSET | MapCspProviderFlags(param.Flags));
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
        }

        internal static void CreateHash(SafeProvHandleCP hProv, int algid, ref SafeHashHandleCP hHash)
        {
            // Passing SafeKeyHandleCP.InvalidHandle creates an unkeyed hash, whereas CreateImit
            // and CreateHMAC key the hash with hKey.
            bool result = UnsafeNativeMethods.CryptCreateHash(hProv, (uint)algid, SafeKeyHandleCP.InvalidHandle, 0, ref hHash);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
        }

        internal static void CreateImit(SafeKeyHandleCP hKey, SafeProvHandleCP hProv, int algid, ref SafeHashHandleCP hHash)
        {
            // Makes the same native call as CreateHMAC but throws every failure with its raw code;
            // the bulk session key methods use it with CALG_G28147_IMIT.
            bool result = UnsafeNativeMethods.CryptCreateHash(hProv, (uint)algid, hKey, 0, ref hHash);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
        }

        internal static void CreateHMAC(SafeKeyHandleCP hKey, SafeProvHandleCP hProv, int algid, ref SafeHashHandleCP hHash)
        {
            bool result = UnsafeNativeMethods.CryptCreateHash(hProv, (uint)algid, hKey, 0, ref hHash);
            if (!result)
            {
                int hr = Marshal.GetLastWin32Error();
                // NTE_BAD_ALGID becomes the Cryptography_CSP_AlgorithmNotAvailable message; every
                // other error keeps its code.
                if (hr == NTE_BAD_ALGID)
                {
                    throw new CryptographicException(Resources.Cryptography_CSP_AlgorithmNotAvailable);
                }
                else
                {
                    throw new CryptographicException(hr);
                }
            }
        }

        // CSP FUNCTIONS

        internal static void DeriveKey(SafeProvHandleCP hProv, int algid, SafeHashHandleCP hHash, ref SafeKeyHandleCP phKey)
        {
            // The derived key is always created with CRYPT_EXPORTABLE, whatever flags the caller's
            // provider was opened with.
            bool result = UnsafeNativeMethods.CryptDeriveKey(hProv, (uint)algid, hHash, CRYPT_EXPORTABLE, ref phKey);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
        }

        internal static byte[] EndHash(SafeHashHandleCP hHash)
        {
            // The first call passes a null buffer and only fills dwLen with the size; the second
            // fills a buffer of that size.
            uint dwLen = 0;
            bool result = UnsafeNativeMethods.CryptGetHashParam(hHash, HP_HASHVAL, (byte[])null, ref dwLen, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            byte[] hash = new byte[dwLen];
            result = UnsafeNativeMethods.CryptGetHashParam(hHash, HP_HASHVAL, hash, ref dwLen, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            return hash;
        }

        internal static byte[] ExportCspBlob(SafeKeyHandleCP hKey, SafeKeyHandleCP hExpKey, int blobType, bool isPublicCompress = false)
        {
            // Exports in two calls, size first and then the blob. hExpKey wraps the key for
            // SIMPLEBLOB exports; ExportPublicKey passes InvalidHandle for public key blobs.
            uint nLength = 0;
            ulong dwFlag = 0;
            if (isPublicCompress)
            {
                dwFlag = 0x0800;
            }
            bool result = UnsafeNativeMethods.CryptExportKey(hKey, hExpKey, (uint)blobType, (uint)dwFlag, null, ref nLength);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            byte[] keyBlob = new byte[nLength];
            result = UnsafeNativeMethods.CryptExportKey(hKey, hExpKey, (uint)blobType, (uint)dwFlag, keyBlob, ref nLength);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            return keyBlob;
        }

        /// <summary>
        /// Imports keyBlob with key flags from MapCspKeyFlags, using hImportKey to unwrap it where
        /// needed. It returns 1 or 2 from bits of the 32-bit algid at offset 4, so the blob must be
        /// at least 8 bytes. The import methods in this class ignore the return value.
        /// </summary>
        internal static int ImportCspBlob(byte[] keyBlob, SafeProvHandleCP hProv, CspProviderFlags flags, SafeKeyHandleCP hImportKey, ref SafeKeyHandleCP hKey)
        {
            uint cspFlags = MapCspKeyFlags(flags);

            bool result = UnsafeNativeMethods.CryptImportKey(hProv, keyBlob, (uint)keyBlob.Length, hImportKey, cspFlags, ref hKey);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            // Example: 0xA123 masked with 0xE000 gives 0xA000 and returns 1; CALG_GR3410EL
            // (0x2E23) gives 0x2000 and returns 2.
            int keyFlags = BitConverter.ToInt32(keyBlob, 4) & 0xE000;
            if (keyFlags == 0xA000)
                return 1;
            return 2;
        }

        internal static void GenerateKey(SafeProvHandleCP hProv, int algid, CspProviderFlags flags, int keySize, ref SafeKeyHandleCP hKey)
        {
            // Key flags come only from MapCspKeyFlags, so the new key is exportable unless
            // UseNonExportableKey is set.
            uint cspFlags = MapCspKeyFlags(flags);
            bool result = UnsafeNativeMethods.CryptGenKey(hProv, (uint)algid, cspFlags, ref hKey);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
        }

        internal static void GenerateKey(SafeProvHandleCP hProv, uint calg, CspProviderFlags flags, int keySize, string digestParamSet, string publicKeyParamSet, ref SafeKeyHandleCP hKey)
        {
            // The key is created with CRYPT_PREGEN, then KP_HASHOID and KP_DHOID are set from the
            // two param-set strings. Only after that is KP_X set with a null value, and this order
            // is kept.
            uint cspFlags = MapCspKeyFlags(flags) | CRYPT_PREGEN;
            bool result = UnsafeNativeMethods.CryptGenKey(hProv, calg, cspFlags, ref hKey);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            // SetKeyParamString sends the strings as code-page bytes, so a null digestParamSet or
            // publicKeyParamSet makes GetBytes throw ArgumentNullException.
            SetKeyParamString(hKey, KP_HASHOID, digestParamSet);
            SetKeyParamString(hKey, KP_DHOID, publicKeyParamSet);
            SetKeyParamRgb(hKey, KP_X, null);
        }

        internal static byte[] GetKeyParameter(SafeKeyHandleCP hKey, uint paramID)
        {
            // Reads in two calls: a null buffer first returns the needed size, then the second
            // call fills it. The raw bytes are returned unchanged.
            uint nLength = 0;
            bool result = UnsafeNativeMethods.CryptGetKeyParam(hKey, paramID, null, ref nLength, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            byte[] blob = new byte[nLength];
            result = UnsafeNativeMethods.CryptGetKeyParam(hKey, paramID, blob, ref nLength, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            return blob;
        }

        internal static string GetKeyParameterString(SafeKeyHandleCP hKey, uint paramID)
        {
            // Provider strings arrive NUL-terminated; ToLocalSecurityString decodes them and cuts
            // at the first NUL, and fails if there is none.
            byte[] blob = GetKeyParameter(hKey, paramID);
            return ToLocalSecurityString(blob);
        }

        internal static int GetKeyParamDw(SafeKeyHandleCP hKey, uint paramID)
        {
            // Reads a 32-bit parameter into a fixed 4-byte buffer; any reported length other than
            // 4 is treated as bad data.
            uint len = 4;
            byte[] blob = new byte[4];
            bool result = UnsafeNativeMethods.CryptGetKeyParam(hKey, paramID, blob, ref len, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            if (len != 4)
            {
                throw new CryptographicException(NTE_BAD_DATA);
            }
            return BitConverter.ToInt32(blob, 0);
        }

        internal static int GetUserKey(SafeProvHandleCP hProv, int keyNumber, ref SafeKeyHandleCP hKey)
        {
            // Returns 0 on success and the Win32 error otherwise instead of throwing, leaving the
            // decision to the caller.
            bool result = UnsafeNativeMethods.CryptGetUserKey(hProv, (uint)keyNumber, ref hKey);
            if (!result)
                return Marshal.GetLastWin32Error();
            return 0;
        }

        internal unsafe static void HashData(SafeHashHandleCP hHash, byte[] data, int ibStart, int cbSize)
        {
            // Pins data and passes a raw pointer at ibStart with no bounds check here, so the
            // caller must keep ibStart + cbSize within data.Length.
            fixed (byte* pbData = data)
            {
                byte* pbStart = pbData + ibStart;
                bool result = UnsafeNativeMethods.CryptHashData(hHash, pbStart, (uint)cbSize, 0);
                if (!result)
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
            }
        }

        internal static void HashSessionKey(SafeHashHandleCP hHash, SafeKeyHandleCP hKey)
        {
            // Adds the session key behind hKey to the hash, with default flags.
            bool result = UnsafeNativeMethods.CryptHashSessionKey(hHash, hKey, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
        }

        internal static int OpenCSP(CspParameters param, uint flags, ref SafeProvHandleCP hProv)
        {
            // Unlike AcquireCSP and CreateCSP, this returns 0 or the Win32 error instead of
            // throwing; the caller's extra flags are ORed over the mapped provider flags.
            uint dwFlags = MapCspProviderFlags(param.Flags) | flags;

            bool result = UnsafeNativeMethods.CryptAcquireContext(ref hProv, param.KeyContainerName, param.ProviderName, (uint)param.ProviderType, dwFlags);
            if (!result)
                return Marshal.GetLastWin32Error();
            return 0;
        }


        // FUNCTION WRAPPERS

        internal static int DecryptData(SafeKeyHandleCP hKey, byte[] data, int ib, int cb, ref byte[] outputBuffer, int outputOffset, PaddingMode PaddingMode,
            bool fDone)
        {
            // Copies cb bytes from data at ib and decrypts them in place with a non-final
            // CryptDecrypt call. When fDone is set, it strips the padding in managed code, then
            // writes the result to outputBuffer or a new array. Returns the plaintext length after
            // padding removal.
            uint dwDataLen = (uint)cb;
            if (ib < 0)
            {
                throw new ArgumentOutOfRangeException("ib", Resources.ArgumentOutOfRange_NeedNonNegNum);
            }
            if (cb < 0)
            {
                throw new ArgumentOutOfRangeException("cb", Resources.ArgumentOutOfRange_NeedNonNegNum);
            }
            // A range that ends past data.Length is rejected; cb of 0 is allowed and gives an
            // empty result unless a padding check runs.
            if (ib > data.Length || (ib + cb) > data.Length)
            {
                throw new ArgumentException(Resources.Argument_InvalidOffLen);
            }
            byte[] enc = new byte[dwDataLen];
            Array.Copy(data, ib, enc, 0, (int)dwDataLen);
            // Final is passed as false, so the padding is checked below in managed code; EndCrypt
            // ends the key's operation separately.
            if (!UnsafeNativeMethods.CryptDecrypt(hKey, SafeHashHandleCP.InvalidHandle, false, 0, enc, ref dwDataLen))
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            int realdatalen = (int)dwDataLen;
            if (fDone)
            {
                byte dataEnd = 0;
                switch (PaddingMode)
                {
                    case PaddingMode.PKCS7:
                    case PaddingMode.ANSIX923:
                    case PaddingMode.ISO10126:
                        // At least one 8-byte block is needed before the last byte can be read as
                        // a padding count.
                        if (dwDataLen < 8)
                        {
                            throw new CryptographicException(NTE_BAD_DATA);
                        }
                        dataEnd = enc[dwDataLen - 1];
                        // The last byte gives the padding length and may not exceed the 8-byte
                        // block size; a value of 0 passes and removes nothing.
                        if (dataEnd > 8)
                        {
                            throw new CryptographicException(NTE_BAD_DATA);
                        }
                        if (PaddingMode == PaddingMode.PKCS7)
                        {
                            // Example: 16 decrypted bytes ending in 03 check bytes 13 and 14 for
                            // 03 and keep 13 bytes of data; the last byte was already read.
                            int st = (int)dwDataLen - dataEnd;
                            for (uint i = (uint)st; i < dwDataLen - 1; i++)
                            {
                                if (enc[i] != dataEnd)
                                {
                                    throw new CryptographicException(NTE_BAD_DATA);
                                }
                            }
                        }
                        else if (PaddingMode == PaddingMode.ANSIX923)
                        {
                            // ANSIX923 needs zeros before the count byte. ISO10126 pads with
                            // random bytes, so that mode checks only the count.
                            int st = (int)dwDataLen - dataEnd;
                            for (uint i = (uint)st; i < dwDataLen - 1; i++)
                            {
                                if (enc[i] != 0)
                                {
                                    throw new CryptographicException(NTE_BAD_DATA);
                                }
                            }
                        }
                        realdatalen -= dataEnd;
                        break;
                    // None and Zeros keep the full decrypted length, so zero padding stays in the
                    // output.
                    case PaddingMode.None:
                    case PaddingMode.Zeros:
                        break;
                    default:
                        throw new ArgumentException(Resources.Cryptography_InvalidPaddingMode);
                }
            }
            // With no buffer, a new array of the exact size is returned through the ref parameter,
            // and outputOffset is ignored.
            if (outputBuffer == null)
            {
                outputBuffer = new byte[realdatalen];
                Array.Copy(enc, 0, outputBuffer, 0, realdatalen);
            }
            else
            {
                if (outputOffset < 0)
                {
                    throw new ArgumentOutOfRangeException("outputOffset", Resources.ArgumentOutOfRange_NeedNonNegNum);
                }
                // outputOffset + realdatalen must fit within outputBuffer.
                if (outputBuffer.Length < realdatalen || (outputBuffer.Length - realdatalen) < outputOffset)
                {
                    throw new ArgumentException(Resources.Argument_InvalidOffLen);
                }
                Array.Copy(enc, 0, outputBuffer, outputOffset, realdatalen);
            }
            return realdatalen;
        }

        internal static int EncryptData(SafeKeyHandleCP hKey, byte[] data, int ib, int cb, ref byte[] outputBuffer, int outputOffset, PaddingMode PaddingMode,
            bool fDone, bool isStream)
        {
            // Copies cb bytes into a zeroed work buffer, with 8 extra bytes when fDone is set, and
            // adds padding in managed code for the final block. It then encrypts in place with a
            // non-final CryptEncrypt call and copies dwDataLen bytes out. Returns the ciphertext
            // length.
            uint dwDataLen = (uint)cb;
            int dataLen = cb;
            if (fDone)
            {
                // The extra 8 bytes leave room for a full padding block, which PKCS7 and ANSIX923
                // need when cb is already a multiple of 8.
                dataLen += 8; //block size align
            }
            // paddingSize is cb mod 8, the bytes in the last partial block. dataEnd = 8 -
            // paddingSize is the padding length, and it is 8 when cb is block aligned.
            int paddingSize = (cb & 0x00000007);
            if (cb < 0)
            {
                throw new ArgumentOutOfRangeException("cb", Resources.ArgumentOutOfRange_NeedNonNegNum);
            }
            if (ib < 0)
            {
                throw new ArgumentOutOfRangeException("ib", Resources.ArgumentOutOfRange_NeedNonNegNum);
            }
            if (ib > data.Length)
            {
                throw new ArgumentException(Resources.Argument_InvalidOffLen);
            }
            byte[] enc = new byte[dataLen];
            // The buffer is zero-filled; those zeros are the pad bytes for Zeros and the filler
            // before the count byte in ANSIX923.
            Array.Clear(enc, 0, dataLen);
            Array.Copy(data, ib, enc, 0, cb);
            if (fDone)
            {
                byte dataEnd = (byte)(8 - paddingSize);
                switch (PaddingMode)
                {
                    case PaddingMode.None:
                        // Unpadded input must be block aligned unless isStream is set; with
                        // isStream, any length goes through as is.
                        if (paddingSize != 0 && !isStream)
                        {
                            throw new CryptographicException(Resources.Cryptography_SSE_InvalidDataSize);
                        }
                        break;
                    case PaddingMode.PKCS7:
                        // Example: cb = 13 gives paddingSize 5 and dataEnd 3, so bytes 13..15
                        // become 03 and 16 bytes are encrypted; cb = 16 adds a full block of eight
                        // 08 bytes, for 24.
                        for (int i = cb; i < dwDataLen + dataEnd; i++)
                        {
                            enc[i] = dataEnd;
                        }
                        dwDataLen += dataEnd;
                        break;
                    case PaddingMode.Zeros:
                        // Zeros pads only partial blocks: cb = 13 grows to 16 with zeros, and cb =
                        // 16 stays 16.
                        if (paddingSize != 0)
                        {
                            dwDataLen += dataEnd;
                        }
                        break;
                    case PaddingMode.ANSIX923:
                        // ANSIX923 always pads: cb = 13 becomes 16, with zeros at 13 and 14 and 03
                        // at 15; cb = 16 becomes 24, ending in 08.
                        dwDataLen += dataEnd;
                        enc[dwDataLen - 1] = dataEnd;
                        break;
                    case PaddingMode.ISO10126:
                        // Writes dataEnd - 1 random bytes from the shared generator before the
                        // count byte; for cb = 13 that is two random bytes, then 03.
                        byte[] rand = new byte[dataEnd - 1];
                        CPUtils.StaticDefaultRandomNumberGenerator.GetBytes(rand);
                        rand.CopyTo(enc, cb);
                        dwDataLen += dataEnd;
                        enc[dwDataLen - 1] = dataEnd;
                        break;
                    default:
                        throw new ArgumentException(Resources.Cryptography_InvalidPaddingMode);
                }
            }
            // The last argument is the buffer capacity dataLen; dwDataLen is the byte count to
            // encrypt and receives the output length.
            if (!UnsafeNativeMethods.CryptEncrypt(hKey, SafeHashHandleCP.InvalidHandle, false, 0, enc, ref dwDataLen, (uint)dataLen))
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            if (outputBuffer == null)
            {
                outputBuffer = new byte[dwDataLen];
                Array.Copy(enc, 0L, outputBuffer, 0L, dwDataLen);
            }
            else
            {
                if (outputOffset < 0)
                {
                    throw new ArgumentOutOfRangeException("outputOffset", Resources.ArgumentOutOfRange_NeedNonNegNum);
                }
                if (outputBuffer.Length < dwDataLen)
                {
                    throw new ArgumentException(Resources.Argument_InvalidOffLen);
                }
                // Computed in long so that subtracting the uint dwDataLen from the buffer length
                // cannot wrap.
                if (((long)outputBuffer.Length - dwDataLen) < outputOffset)
                {
                    throw new ArgumentException(Resources.Argument_InvalidOffLen);
                }
                Array.Copy(enc, 0L, outputBuffer, outputOffset, dwDataLen);
            }
            return (int)dwDataLen;
        }

        internal static void SetKeyParamDw(SafeKeyHandleCP hKey, int param, int dwValue)
        {
            // Sends the int as 4 bytes in BitConverter order, the same form GetKeyParamDw reads
            // back.
            byte[] value = BitConverter.GetBytes(dwValue);
            bool result = UnsafeNativeMethods.CryptSetKeyParam(hKey, (uint)param, value, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
        }

        internal static void SetKeyParamRgb(SafeKeyHandleCP hKey, int param, byte[] value)
        {
            // value is passed as is; the second GenerateKey overload calls this with null for
            // KP_X.
            bool result = UnsafeNativeMethods.CryptSetKeyParam(hKey, (uint)param, value, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
        }

        internal static void SetKeyParamString(SafeKeyHandleCP hKey, int param, string value)
        {
            // Encodes with code page CP_ACP; GetBytes adds no terminating NUL to the bytes sent.
            byte[] bytes = Encoding.GetEncoding(CP_ACP).GetBytes(value);
            bool result = UnsafeNativeMethods.CryptSetKeyParam(hKey, (uint)param, bytes, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
        }

        internal static void SetProviderParameter(SafeProvHandleCP hProv, int keyNumber, uint paramID, IntPtr pbData)
        {
            // Either PIN id is replaced by the one that matches keyNumber. Other ids pass through
            // with keyNumber ignored, as with the 0 that SelectContainer passes for
            // PP_CLIENT_HWND.
            if (paramID == PP_KEYEXCHANGE_PIN || paramID == PP_SIGNATURE_PIN)
            {
                if (keyNumber == AT_KEYEXCHANGE)
                {
                    paramID = PP_KEYEXCHANGE_PIN;
                }
                else if (keyNumber == AT_SIGNATURE)
                {
                    paramID = PP_SIGNATURE_PIN;
                }
                else
                {
                    throw new ArgumentException(Resources.Cryptography_CSP_WrongKeySpec);
                }
            }
            // pbData is an unmanaged pointer whose meaning depends on paramID; for PP_CLIENT_HWND,
            // SelectContainer passes the window handle itself.
            bool result = UnsafeNativeMethods.CryptSetProvParam(hProv, paramID, pbData, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
        }

        internal static bool SearchForAlgorithm(SafeProvHandleCP hProv, int algID, int keyLength)
        {
            // Enumerates the provider's algorithms with PP_ENUMALGS_EX. It returns true for an
            // entry with algID whose length range contains keyLength, or for any length when
            // keyLength is 0. The end of the list shows up as a failing call, which returns false.
            uint dwLen = 0;
            uint flags = CRYPT_FIRST;
            bool result = UnsafeNativeMethods.CryptGetProvParam(hProv, PP_ENUMALGS_EX, (byte[])null, ref dwLen, flags);
            if (!result)
            {
                return false;
            }
            byte[] blob = new byte[dwLen];
            // Each entry is read at offsets 0, 8 and 12, so a buffer under 16 bytes cannot hold
            // them.
            if (blob.Length < 16)
            {
                return false;
            }
            do
            {
                result = UnsafeNativeMethods.CryptGetProvParam(hProv, PP_ENUMALGS_EX, blob, ref dwLen, flags);
                if (!result)
                {
                    return false;
                }
                int testAlgId = BitConverter.ToInt32(blob, 0);
                int minLen = BitConverter.ToInt32(blob, 8);
                int maxLen = BitConverter.ToInt32(blob, 12);
                // After the first call, flags must be 0 so the provider continues the list;
                // keeping CRYPT_FIRST would return the first entry again on every pass.
                flags = 0;
                if (algID == testAlgId)
                {
                    if (keyLength == 0)
                    {
                        break;
                    }
                    // Example: with minLen 256 and maxLen 512, keyLength 256 matches, while 1024
                    // moves on to the next entry.
                    if (minLen <= keyLength && maxLen >= keyLength)
                    {
                        break;
                    }
                }
            } while (true);
            return true;
        }

        /// <summary>
        /// Signs a precomputed hash. SetupHashAlgorithm builds a hash object of hashAlg that holds
        /// rgbHash. CryptSignHash is then called once for the size and once for the signature,
        /// using the key chosen by keyNumber. The using block disposes the hash handle.
        /// </summary>
        internal static byte[] SignValue(SafeProvHandleCP hProv, int keyNumber, byte[] rgbHash, int dwFlags, int hashAlg)
        {
            byte[] sgblob = null;
            uint dwLen = 0;
            using (SafeHashHandleCP hHash = SetupHashAlgorithm(hProv, rgbHash, hashAlg))
            {
                // sgblob is still null on this first call, so only dwLen is filled.
                bool result = UnsafeNativeMethods.CryptSignHash(hHash, (uint)keyNumber, null, (uint)dwFlags,
                    sgblob, ref dwLen);
                if (!result)
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                sgblob = new byte[dwLen];
                result = UnsafeNativeMethods.CryptSignHash(hHash, (uint)keyNumber, null, (uint)dwFlags, sgblob, ref dwLen);
                if (!result)
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                return sgblob;
            }
        }

        /// <summary>
        /// A native error during verification is not told apart from a bad signature; both give
        /// false.
        /// </summary>
        internal static bool VerifySign(SafeProvHandleCP hProv, SafeKeyHandleCP hKey, byte[] rgbHash, byte[] signature, int dwFlags, int hashAlg)
        {
            using (SafeHashHandleCP hHash = SetupHashAlgorithm(hProv, rgbHash, hashAlg))
            {
                bool result = UnsafeNativeMethods.CryptVerifySignature(hHash, signature, (uint)signature.Length, hKey, null, (uint)dwFlags);
                return result;
            }
        }

        /// <summary>
        /// The returned handle is a separate native key and belongs to the caller.
        /// </summary>
        internal static SafeKeyHandleCP DuplicateKey(IntPtr hKeySrc)
        {
            SafeKeyHandleCP hKey = SafeKeyHandleCP.InvalidHandle;
            bool result = UnsafeNativeMethods.CryptDuplicateKey(hKeySrc, null, 0, ref hKey);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            return hKey;
        }

        /// <summary>
        /// DangerousGetHandle takes no reference, so hKeySrc must stay alive and undisposed for the
        /// duration of the call.
        /// </summary>
        internal static SafeKeyHandleCP DuplicateKey(SafeKeyHandleCP hKeySrc)
        {
            return DuplicateKey(hKeySrc.DangerousGetHandle());
        }

        internal static void EndCrypt(SafeKeyHandleCP safeKeyHandle, CPCryptoAPITransformMode mode)
        {
            // Makes a final CryptEncrypt or CryptDecrypt call with no data, which ends the
            // operation that the non-final calls in EncryptData and DecryptData left open on the
            // key.
            bool result;
            uint length = 0;
            if (mode == CPCryptoAPITransformMode.Encrypt)
            {
                // The encrypt call states a 32-byte capacity even though the length is 0; the
                // decrypt call gets an empty array.
                byte[] buff = new byte[32];
                result = UnsafeNativeMethods.CryptEncrypt(safeKeyHandle, SafeHashHandleCP.InvalidHandle, true, 0, buff, ref length, 32);
            }
            else
            {
                result = UnsafeNativeMethods.CryptDecrypt(safeKeyHandle, SafeHashHandleCP.InvalidHandle, true, 0, new byte[0], ref length);
            }
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            return;
        }

        /// <summary>
        /// Returns null when the size query reports SCARD_E_NO_SUCH_CERTIFICATE, and throws on any
        /// other error. Otherwise the usual size-then-fill pair returns the certificate bytes.
        /// </summary>
        internal static byte[] GetContainerCertificate(SafeKeyHandleCP safeKeyHandle)
        {
            uint datalen = 0;
            bool result = UnsafeNativeMethods.CryptGetKeyParam(safeKeyHandle, (uint)KP_CERTIFICATE, (byte[])null, ref datalen, 0);
            if (!result)
            {
                int hr = Marshal.GetLastWin32Error();
                if (hr == SCARD_E_NO_SUCH_CERTIFICATE)
                {
                    return null;
                }
                throw new CryptographicException(hr);
            }
            byte[] blob = new byte[datalen];
            result = UnsafeNativeMethods.CryptGetKeyParam(safeKeyHandle, (uint)KP_CERTIFICATE, blob, ref datalen, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            return blob;
        }

        /// <summary>
        /// Opens a provider of type providerId through CPUtils.AcquireProvHandle and attaches a
        /// parent window when one is given. It then reads provider parameter 110 into a
        /// StringBuilder and returns its text. The using block releases the handle.
        /// </summary>
        internal static string SelectContainer(bool fullyQualifiedContainerName, bool machine, IntPtr parent, int providerId)
        {
            CspParameters param = new CspParameters(providerId);
            if (machine)
            {
                param.Flags |= CspProviderFlags.UseMachineKeyStore;
            }
            using (SafeProvHandleCP prov = CPUtils.AcquireProvHandle(param))
            {
                if (parent != IntPtr.Zero)
                {
                    SetProviderParameter(prov, 0, PP_CLIENT_HWND, parent);
                }

                // The builder capacity is MAX_CONTAINER_NAME_UNICODE, which is twice the 1024
                // passed as dwTempSize.
                const int MAX_CONTAINER_NAME = 1024;
                const int MAX_CONTAINER_NAME_UNICODE = MAX_CONTAINER_NAME * sizeof(char);

                StringBuilder pbTemp = new StringBuilder(MAX_CONTAINER_NAME_UNICODE);
                uint dwTempSize = MAX_CONTAINER_NAME;
                uint dwFlag = 0;
                if (fullyQualifiedContainerName)
                {
                    dwFlag |= CRYPT_FQCN;
                }
                bool result = UnsafeNativeMethods.CryptGetProvParam(prov, 110, pbTemp, ref dwTempSize, dwFlag);
                if (!result)
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                return pbTemp.ToString();
            }
        }


        /// <summary>
        /// Reads a provider parameter into a fixed 4-byte buffer and returns it as an int.
        /// </summary>
        internal static int GetProvParamDw(SafeProvHandleCP prov, uint paramID)
        {
            byte[] bytes = new byte[4];
            uint value = 4;
            bool result = UnsafeNativeMethods.CryptGetProvParam(prov, paramID, bytes, ref value, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            return (BitConverter.ToInt32(bytes, 0));
        }

        /// <summary>
        /// Creates a hash of algid and replaces its value with rgbHash, so signing and verification
        /// work on a hash computed elsewhere. rgbHash must match the size the query reports, for
        /// example 32 bytes for a 256-bit hash, or NTE_BAD_HASH is thrown. The caller owns the
        /// returned handle.
        /// </summary>
        private static SafeHashHandleCP SetupHashAlgorithm(SafeProvHandleCP prov, byte[] rgbHash, int algid)
        {
            SafeHashHandleCP hHash = SafeHashHandleCP.InvalidHandle;
            CreateHash(prov, algid, ref hHash);
            uint dwHashSize = 0;
            bool result = UnsafeNativeMethods.CryptGetHashParam(hHash, HP_HASHVAL, (byte[])null, ref dwHashSize, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            if (rgbHash.Length != dwHashSize)
            {
                throw new CryptographicException(NTE_BAD_HASH);
            }
            result = UnsafeNativeMethods.CryptSetHashParam(hHash, HP_HASHVAL, rgbHash, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            return hHash;
        }

        /// <summary>
        /// Maps provider flags for CryptAcquireContext: UseMachineKeyStore gives 0x20, NoPrompt
        /// gives 0x40 and both give 0x60. All other flags are dropped.
        /// </summary>
        private static uint MapCspProviderFlags(CspProviderFlags flags)
        {
            uint num = 0;
            if ((flags & CspProviderFlags.UseMachineKeyStore) != 0)
            {
                num |= CRYPT_MACHINE_KEYSET;
            }
            if ((flags & CspProviderFlags.NoPrompt) != 0)
            {
                num |= CRYPT_SILENT;
            }
            return num;
        }

        /// <summary>
        /// Keys are exportable by default and lose that only when UseNonExportableKey is set.
        /// Example: no flags give 0x1; UseNonExportableKey with UseUserProtectedKey gives 0x2;
        /// UseArchivableKey alone gives 0x4001.
        /// </summary>
        internal static uint MapCspKeyFlags(CspProviderFlags flags)
        {
            uint result = 0;
            if ((flags & CspProviderFlags.UseNonExportableKey) == 0)
            {
                result |= CRYPT_EXPORTABLE;
            }
            if ((flags & CspProviderFlags.UseArchivableKey) != 0)
            {
                result |= CRYPT_ARCHIVABLE;
            }
            if ((flags & CspProviderFlags.UseUserProtectedKey) != 0)
            {
                result |= CRYPT_USER_PROTECTED;
            }
            return result;
        }


        /// <summary>
        /// Decodes provider bytes with code page CP_ACP and keeps the text before the first NUL.
        /// Example: bytes 'a', 'b', 0, 'x' give "ab". Input with no NUL, including an empty array,
        /// throws Cryptography_CSP_InvalidString, and decoder failures are wrapped in the same
        /// message.
        /// </summary>
        private static string ToLocalSecurityString(byte[] blob)
        {
            string _string = null;
            try
            {
                _string = Encoding.GetEncoding(CP_ACP).GetString(blob);
                int index;
                for (index = 0; index < _string.Length; index++)
                {
                    if (_string[index] == 0)
                    {
                        break;
                    }
                }
                if (index == _string.Length)
                {
                    throw new CryptographicException(Resources.Cryptography_CSP_InvalidString);
                }
                _string = _string.Substring(0, index);
            }
            catch (DecoderFallbackException inner)
            {
                throw new CryptographicException(Resources.Cryptography_CSP_InvalidString, inner);
            }
            return _string;
        }

        /// <summary>
        /// Exports hSimmKey as a SIMPLEBLOB wrapped under hExpKey. DecodeSimpleBlob then splits it
        /// into wrappedKey's ukm_, encryptedKey_, mac_ and parameter set.
        /// </summary>
        internal static void ExportSessionWrapedKey(SafeKeyHandleCP hSimmKey, SafeKeyHandleCP hExpKey, GostWrappedKeyObject wrappedKey)
        {
            if (wrappedKey == null)
            {
                throw new ArgumentNullException("wrappedKey");
            }
            byte[] keyBlob = ExportCspBlob(hSimmKey, hExpKey, SIMPLEBLOB);
            DecodeSimpleBlob(wrappedKey, keyBlob);
        }

        /// <summary>
        /// Exports the public part of hKey with no wrapping key and fills pubKey's parameters and
        /// publicKey_. alg sets the expected bit length, so a blob with a different length fails in
        /// DecodePublicBlob.
        /// </summary>
        internal static void ExportPublicKey(SafeKeyHandleCP hKey, Gost3410CspObject pubKey, CPCspAlgorithmType alg)
        {
            if (pubKey == null)
            {
                throw new ArgumentNullException("pubKey");
            }
            byte[] pubBlob = ExportCspBlob(hKey, SafeKeyHandleCP.InvalidHandle, PUBLICKEYBLOB);
            DecodePublicBlob(pubKey, pubBlob, alg);
        }

        /// <summary>
        /// Checks privKey, then always throws Cryptography_UserExportBulkKey.
        /// </summary>
        internal static void ExportBulkPrivateKey(SafeKeyHandleCP hKey, Gost3410CspObject privKey)
        {
            if (privKey == null)
            {
                throw new ArgumentNullException("privKey");
            }
            throw new CryptographicException(Resources.Cryptography_UserExportBulkKey);
        }


        /// <summary>
        /// Rebuilds a SIMPLEBLOB from cspObject with algid CALG_G28147 and imports it, using
        /// hImportKey as the key that unwraps encryptedKey_. The new key is returned in hKey.
        /// </summary>
        internal static void ImportSessionWrappedKey(SafeProvHandleCP hCSP, CspProviderFlags flags, GostWrappedKeyObject cspObject,
            SafeKeyHandleCP hImportKey, ref SafeKeyHandleCP hKey)
        {
            if (cspObject == null)
            {
                throw new ArgumentNullException("cspObject");
            }
            byte[] simkeyblob = EncodeSimpleBlob(cspObject, CALG_G28147);
            ImportCspBlob(simkeyblob, hCSP, flags, hImportKey, ref hKey);
        }

        /// <summary>
        /// Builds a PUBLICKEYBLOB from pubKey and imports it with InvalidHandle as the import key.
        /// </summary>
        internal static void ImportPublicKey(SafeProvHandleCP hCSP, CspProviderFlags flags, Gost3410CspObject pubKey,
            ref SafeKeyHandleCP hKey, CPCspAlgorithmType alg)
        {
            if (pubKey == null)
            {
                throw new ArgumentNullException("pubKey");
            }
            byte[] pubBlob = EncodePublicBlob(pubKey, alg);
            ImportCspBlob(pubBlob, hCSP, flags, SafeKeyHandleCP.InvalidHandle, ref hKey);
        }

        /// <summary>
        /// Differs from ImportPublicKey only in passing hImportKey to CryptImportKey; hKey receives
        /// the result of that keyed import.
        /// </summary>
        internal static void ImportAndMakeSharedSecret(SafeProvHandleCP hCSP, CspProviderFlags flags, Gost3410CspObject cspObject,
            SafeKeyHandleCP hImportKey, ref SafeKeyHandleCP hKey, CPCspAlgorithmType alg)
        {
            if (cspObject == null)
            {
                throw new ArgumentNullException("cspObject");
            }
            byte[] sharedBlob = EncodePublicBlob(cspObject, alg);
            ImportCspBlob(sharedBlob, hCSP, flags, hImportKey, ref hKey);
        }


        /// <summary>
        /// Like ExportBulkPrivateKey, checks its argument and then always throws.
        /// </summary>
        internal static void ImportBulkPrivateKey(SafeProvHandleCP hCSP, CspProviderFlags flags, Gost3410CspObject privKey, ref SafeKeyHandleCP hKey)
        {
            if (privKey == null)
            {
                throw new ArgumentNullException("privKey");
            }
            throw new CryptographicException(Resources.Cryptography_UserImportBulkKey);
        }

        /// <summary>
        /// Turns a raw 32-byte key into a provider key. A fresh G28147 key encrypts bulkKey in ECB.
        /// A CALG_G28147_IMIT MAC over the plain key is then taken, seeded with a random ukm. The
        /// pieces are packed into a SIMPLEBLOB and imported under the same temporary key, now
        /// switched to CALG_SIMPLE_EXPORT. Only the first 32 bytes of bulkKey are used, and fewer
        /// make Array.Copy throw.
        /// </summary>
        internal static void ImportBulkSessionKey(SafeProvHandleCP hProv, byte[] bulkKey, CspProviderFlags flags, ref SafeKeyHandleCP hKey, RNGCryptoServiceProvider rng)
        {
            if (bulkKey == null)
            {
                throw new ArgumentNullException("bulkKey");
            }
            if (rng == null)
            {
                throw new ArgumentNullException("rng");
            }
            SafeKeyHandleCP phKey = SafeKeyHandleCP.InvalidHandle;
            // Flags 0 leave out CRYPT_EXPORTABLE; this temporary key serves only to wrap and
            // unwrap.
            bool result = UnsafeNativeMethods.CryptGenKey(hProv, (uint)CALG_G28147, 0, ref phKey);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            GostWrappedKeyObject wrappedKeyObject = new GostWrappedKeyObject();
            wrappedKeyObject.encryptedKey_ = new byte[32];
            Array.Copy(bulkKey, wrappedKeyObject.encryptedKey_, 32);
            // ECB with zero padding suits the 32 key bytes, which are exactly four 8-byte blocks.
            SetKeyParamDw(phKey, KP_MODE, CRYPT_MODE_ECB);
            SetKeyParamDw(phKey, KP_ALGID, CALG_G28147);
            SetKeyParamDw(phKey, KP_PADDING, ZERO_PADDING);
            uint dataLen = 32;
            // Encrypts in place: encryptedKey_ holds the plain copy before the call and the
            // wrapped key after it, and dataLen is both the length and the capacity.
            result = UnsafeNativeMethods.CryptEncrypt(phKey, SafeHashHandleCP.InvalidHandle, true, 0, wrappedKeyObject.encryptedKey_, ref dataLen, dataLen);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            SafeHashHandleCP phHash = SafeHashHandleCP.InvalidHandle;
            // The mode is switched to CFB before CreateImit, so the MAC object is created while
            // the key is in that mode.
            SetKeyParamDw(phKey, KP_MODE, CRYPT_MODE_CFB);
            CreateImit(phKey, hProv, CALG_G28147_IMIT, ref phHash);
            wrappedKeyObject.ukm_ = new byte[8];
            // The random ukm_ is both the MAC start vector and the 8-byte field stored in the
            // blob; ExportBulkSessionKey reads it back to recompute the MAC.
            rng.GetBytes(wrappedKeyObject.ukm_);
            result = UnsafeNativeMethods.CryptSetHashParam(phHash, HP_HASHSTARTVECT, wrappedKeyObject.ukm_, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            // The MAC covers the plain bulkKey, not the encrypted bytes.
            result = UnsafeNativeMethods.CryptHashData(phHash, bulkKey, 32, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            wrappedKeyObject.mac_ = EndHash(phHash);
            // Records the temporary key's cipher parameter set, so the blob names the set the key
            // was encrypted under.
            wrappedKeyObject.encryptionParamSet_ = GetKeyParameterString(phKey, (uint)KP_CIPHEROID);
            // The wrapping key is switched to CALG_SIMPLE_EXPORT before the import, just as
            // ExportBulkSessionKey sets it before CryptExportKey.
            SetKeyParamDw(phKey, KP_ALGID, CALG_SIMPLE_EXPORT);
            SetKeyParamDw(phKey, KP_MODE, CRYPT_MODE_ECB);
            SetKeyParamDw(phKey, KP_PADDING, ZERO_PADDING);
            ImportSessionWrappedKey(hProv, flags, wrappedKeyObject, phKey, ref hKey);
        }

        /// <summary>
        /// Reverses ImportBulkSessionKey. hKey is exported as a SIMPLEBLOB under a fresh temporary
        /// key, which then decrypts encryptedKey_ in ECB. A CALG_G28147_IMIT MAC over the result,
        /// seeded with the blob's ukm_, must match the blob's 4-byte mac_ before the plain bytes
        /// are returned.
        /// </summary>
        internal static byte[] ExportBulkSessionKey(SafeProvHandleCP hProv, SafeKeyHandleCP hKey)
        {
            SafeKeyHandleCP phKey = SafeKeyHandleCP.InvalidHandle;

            bool result = UnsafeNativeMethods.CryptGenKey(hProv, (uint)CALG_G28147, 0, ref phKey);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            // CALG_SIMPLE_EXPORT must be set on the wrapping key before the export; only
            // afterwards is the key switched to plain ECB decryption.
            SetKeyParamDw(phKey, KP_ALGID, CALG_SIMPLE_EXPORT);
            GostWrappedKeyObject wrapKey = new GostWrappedKeyObject();
            ExportSessionWrapedKey(hKey, phKey, wrapKey);
            SetKeyParamDw(phKey, KP_MODE, CRYPT_MODE_ECB);
            SetKeyParamDw(phKey, KP_ALGID, CALG_G28147);
            SetKeyParamDw(phKey, KP_PADDING, ZERO_PADDING);
            uint dataLen = 32;
            // Decrypts in place, so the wrapped bytes in wrapKey.encryptedKey_ become the plain
            // key.
            result = UnsafeNativeMethods.CryptDecrypt(phKey, SafeHashHandleCP.InvalidHandle, true, 0, wrapKey.encryptedKey_, ref dataLen);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            SafeHashHandleCP phHash = SafeHashHandleCP.InvalidHandle;
            SetKeyParamDw(phKey, KP_MODE, CRYPT_MODE_CFB);
            CreateImit(phKey, hProv, CALG_G28147_IMIT, ref phHash);
            result = UnsafeNativeMethods.CryptSetHashParam(phHash, HP_HASHSTARTVECT, wrapKey.ukm_, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            // dataLen now holds the length CryptDecrypt reported, and that count is fed to the
            // MAC.
            result = UnsafeNativeMethods.CryptHashData(phHash, wrapKey.encryptedKey_, dataLen, 0);
            if (!result)
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            byte[] mac = EndHash(phHash);
            // Only four bytes are compared, matching the mac_ length DecodeSimpleBlob reads; a
            // mismatch throws NTE_BAD_DATA.
            if (mac[0] != wrapKey.mac_[0] || mac[1] != wrapKey.mac_[1] || mac[2] != wrapKey.mac_[2] || mac[3] != wrapKey.mac_[3])
            {
                throw new CryptographicException(NTE_BAD_DATA);
            }
            // The returned array is the plain session key itself.
            return wrapKey.encryptedKey_;
        }
    }
}
