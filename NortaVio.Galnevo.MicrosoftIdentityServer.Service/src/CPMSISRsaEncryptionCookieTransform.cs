/*
 * Replaces the cookie Encode and Decode methods of a host-assembly type, found by reflection, so
 * that cookies are wrapped with GOST keys when the current encryption certificate is a GOST one.
 * InitDetours routes the host's two methods to the instance methods here. Each method either
 * handles the data itself or passes it untouched to EncodeOld or DecodeOld. Encode writes a marker
 * string, a hash of the transport public key, a length-prefixed blob holding the wrapped symmetric
 * key and IV, and the length-prefixed ciphertext. Decode reads that layout back and picks the
 * private key whose public-key hash matches. Certificates are read from CPServiceState on every
 * call.
 */
using System;
using System.Reflection;
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Collections.Generic;
using NortaVio.Galnevo.NetDetours;

namespace NortaVio.Galnevo.MicrosoftIdentityServer.Service
{
    class CPMSISRsaEncryptionCookieTransform
    {
        static private object _internalSyncObject;
        static private Type _originalType;

        /// <summary>
        /// Creates the lock object without taking a lock: CompareExchange installs newObject only
        /// while the field is still null, so racing threads all return the single object that won.
        /// </summary>
        static private object InternalSyncObject {
            get {
                if (_internalSyncObject != null)
                    return _internalSyncObject;
                object newObject = new object();
                System.Threading.Interlocked.CompareExchange(ref _internalSyncObject,
                                                             newObject,
                                                              null);
                return _internalSyncObject;
            }
        }

        #region Отражение класса-оригинала. 
        /// <summary>
        /// Resolves the host type by name once and caches it. GetType with true throws rather than
        /// returning null, so null is never cached. The barrier publishes the store before other
        /// threads take the unlocked fast path.
        /// </summary>
        internal static Type OriginalType {
            get {
                if (_originalType != null)
                    return _originalType;
                lock (InternalSyncObject) {
                    Assembly detouredAssembly = MasterMicrosoftIdentityServerService.DetouredAssembly;
                    _originalType = detouredAssembly.GetType("Microsoft.IdentityServer.Service.Tokens.MSISRsaEncryptionCookieTransform", true);
                    System.Threading.Thread.MemoryBarrier();
                }
                return _originalType;
            }
        }
        #endregion
        #region Включение детурингов
        /// <summary>
        /// Routes the host type's Encode and Decode to the same-named methods below, so renaming
        /// either method here means changing these strings too.
        /// </summary>
        internal static void InitDetours() {
            DetourTraceHelper.InfoInitDetourAssemblyStart();
            DetourHelper helper = new DetourHelper(OriginalType, typeof(CPMSISRsaEncryptionCookieTransform));
            helper.MakeOneDetourMethod("Encode");
            helper.MakeOneDetourMethod("Decode");
            DetourTraceHelper.InfoInitDetourAssemblySuccess();
        }

        #endregion
        #region Получение адреса таблицы ссылок детурящего метода
        /// <summary>
        /// Looks up the host's Encode address only when the master service reports that detouring
        /// is needed; otherwise it returns an IntPtr of -2 without touching reflection.
        /// </summary>
        internal static IntPtr GetDetouredProcAddress() {
            if (MasterMicrosoftIdentityServerService.isDetourNeeded) {
                DetourHelper helper = new DetourHelper(OriginalType, typeof(CPMSISRsaEncryptionCookieTransform));
                return helper.GetProcAddress("Encode");
            }
            return new IntPtr(-2L);
        }
        #endregion
        #region Methods

        /// <summary>
        /// Gives the public key of the current encryption certificate. It throws with the MSIS3054
        /// text when no certificate is set, and yields null for a non-Gost3410 key, which Encode
        /// turns into the MSIS3128 error.
        /// </summary>
        protected Gost3410 EncryptionKey {
            get {
                X509Certificate2 cert = CPServiceState.CurrentEncryptionCertificate;
                if (cert == null)
                    throw new InvalidOperationException(CPSR.GetString("MSIS3054")); 
                return cert.PublicKey.Key as Gost3410;
            }
        }

        /// <summary>
        /// Builds a fresh list on every read, with the current certificate's private key first and
        /// then each additional certificate's key. Decode tries the keys in this order.
        /// </summary>
        protected ReadOnlyCollection<AsymmetricAlgorithm> DecryptionKeys {
            get {
                List<AsymmetricAlgorithm> keys = new List<AsymmetricAlgorithm>();
                keys.Add(CPServiceState.CurrentEncryptionCertificate.PrivateKey);
                foreach (X509Certificate2 additionalCert in CPServiceState.CurrentAdditionalEncryptionCertificates) {
                    keys.Add(additionalCert.PrivateKey);
                }
                return keys.AsReadOnly();
            }
        }
        #endregion
        #region Low Lewel Methods

        //Сравнение двух массивов на равенство элементов
        protected bool AreArraysEqual(byte[] a, byte[] b) {
            // Two nulls are equal and a single null is not. The same reference skips the loop and
            // returns true; otherwise lengths and then bytes must match, so {1,2} vs {1,3} fails
            // at index 1.
            if (a == null || b == null)
                return a == null && null == b;
            //есть одинаковые ссылки
            if (!Object.ReferenceEquals(a, b)) {
                if (a.Length != b.Length)
                    return false;
                for (int i = 0; i < a.Length; i++)
                    if (a[i] != b[i])
                        return false;
            }
            return true;
        }
        #endregion
        #region Методы детурящие методы оригинала

        /// <summary>
        /// Uses the GOST layout only when an encryption certificate exists and is GOST. Only on
        /// that path is null or empty input rejected.
        /// </summary>
        public byte[] Encode(byte[] value) {
            DetourTraceHelper.Call();

            X509Certificate2 encryptingCert = CPServiceState.CurrentEncryptionCertificate;
            //мы должны шифровать левую часть только в том случае, если правая часть - ГОСТ
            if (encryptingCert != null &&
                CryptoHelper.IsGostCertificate(encryptingCert)) {

                if (value == null)
                    throw new ArgumentNullException("value");
                if (value.Length == 0)
                    throw new ArgumentException(CPSR.GetString("MSIS3060"));

                //Используем для шифрования ГОСТ35 PublicKey (Gost3410)
                Gost3410 transportKeyForEncrypting = EncryptionKey;
                if (transportKeyForEncrypting == null)
                    throw new InvalidOperationException(CPSR.GetString("MSIS3128"));
                //Вычислим хэш
                byte[] metadataHash;
                // Hashes the UTF-8 XML of the public key alone (ToXmlString(false)), which Decode
                // recomputes from each private key's public part, so matching hashes identify the
                // certificate.
                using (HashAlgorithm hmp = HashAlgorithm.Create("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411")) {
                    metadataHash = hmp.ComputeHash(Encoding.UTF8.GetBytes(transportKeyForEncrypting.ToXmlString(false)));
                }
                byte[] encryptedKeyForEncryptedValue;
                byte[] encryptedValue;
                // Encrypts the whole value in one TransformFinalBlock call. The same provider is
                // then given to the key exchange formatter, so the wrapped key is the one actually
                // used.
                using (SymmetricAlgorithm encryptingSymmetricKey = new Gost28147CryptoServiceProvider()) {
                    using (ICryptoTransform encryptor = encryptingSymmetricKey.CreateEncryptor()) {
                        encryptedValue = encryptor.TransformFinalBlock(value, 0, value.Length);
                    }
                    //Создаем объект
                    GostKeyExchangeFormatter keyEx = new GostKeyExchangeFormatter(transportKeyForEncrypting);
                    byte[] encryptedSymmetricKey = keyEx.CreateKeyExchangeData(encryptingSymmetricKey);

                    // Writes the inner blob, which Decode reads in the same order: an Int32 key
                    // length, the wrapped key, an Int32 IV length and the IV. Each Int32 takes
                    // four bytes, so a 10-byte key and a 4-byte IV give 22 bytes.
                    using (MemoryStream ms = new MemoryStream()) {
                        using (BinaryWriter writer = new BinaryWriter(ms)) {
                            writer.Write(encryptedSymmetricKey.Length);
                            writer.Write(encryptedSymmetricKey);
                            writer.Write(encryptingSymmetricKey.IV.Length);
                            writer.Write(encryptingSymmetricKey.IV);
                        }
                        encryptedKeyForEncryptedValue = ms.ToArray();
                    }
                }
                // Writes the marker as a length-prefixed string and then the hash with no length
                // before it; Decode derives its size from the hash algorithm. The inner blob and
                // the ciphertext follow, each after its Int32 length.
                using (MemoryStream ms = new MemoryStream()) {
                    using (BinaryWriter writer = new BinaryWriter(ms)) {
                        writer.Write(CPServiceState.PassiveGostMarker);
                        writer.Write(metadataHash);
                        writer.Write(encryptedKeyForEncryptedValue.Length);
                        writer.Write(encryptedKeyForEncryptedValue);
                        writer.Write(encryptedValue.Length);
                        writer.Write(encryptedValue);
                        writer.Flush();
                    }
                    DetourTraceHelper.CallSuccess();
                    return ms.ToArray();
                }
            }

            DetourTraceHelper.CallIgnore();
            return EncodeOld(value);
        }

        /// <summary>
        /// NoInlining keeps this a separate method body that the JIT will not fold into callers.
        /// When the body runs, it returns null if NormalOldCalled reports true, and otherwise logs
        /// and throws OldCalledException.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public byte[] EncodeOld(byte[] value) {
            if (DetourHelper.NormalOldCalled())
                return null;
            OldCalledException ex = new OldCalledException("CPMSISRsaEncryptionCookieTransform.Encode");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }

        /// <summary>
        /// Peeks at the leading string first. An input too short for it, or one with a bad length
        /// prefix, counts as non-GOST and goes to DecodeOld, as does any other marker.
        /// </summary>
        public byte[] Decode(byte[] encoded) {

            DetourTraceHelper.Call();

            string marker;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(encoded))) {
                try {
                    marker = reader.ReadString();
                } catch (FormatException) {
                    DetourTraceHelper.CallIgnore();
                    return DecodeOld(encoded);
                } catch (EndOfStreamException) {
                    DetourTraceHelper.CallIgnore();
                    return DecodeOld(encoded);
                }
            }
            // Compares markers ignoring case under the current culture, so a marker that differs
            // only in case still takes the GOST path.
            if (marker.Equals(CPServiceState.PassiveGostMarker, StringComparison.CurrentCultureIgnoreCase)) {

                if (encoded == null)
                    throw new ArgumentNullException("encoded");
                if (encoded.Length == 0) {
                    throw new ArgumentException(CPSR.GetString("MSIS3061"));
                }

                ReadOnlyCollection<AsymmetricAlgorithm> decryptionKeys = DecryptionKeys;
                if (decryptionKeys.Count == 0)
                    throw new InvalidOperationException(CPSR.GetString("MSIS3062"));

                byte[] keyAndIVSeparateEncryptedData;
                byte[] encryptedValue;
                Gost3410 assymetricKey = null;
                using (HashAlgorithm sg = HashAlgorithm.Create("urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411")) {
                    // HashSize is in bits, so a 256-bit hash means 32 bytes after the marker are
                    // read as the stored hash.
                    int hashSize = sg.HashSize / 8;
                    byte[] hash;
                    using (BinaryReader reader = new BinaryReader(new MemoryStream(encoded))) {
                        reader.ReadString();
                        hash = reader.ReadBytes(hashSize);

                        int keyAndIVSeparateEncryptedDataSize = reader.ReadInt32();
                        // Checks each stored length before ReadBytes. A negative value, or one
                        // larger than the whole input (for example 5000 against 300 bytes), is
                        // logged and thrown as a FormatException.
                        if (keyAndIVSeparateEncryptedDataSize < 0) {
                            CPDebugLog.SecurityTokenServiceTraceLog.Error("Value of encryptedKeyandIVSize is negative: '{0}'", keyAndIVSeparateEncryptedDataSize);
                            throw new System.FormatException();   // To conform with the error handling expected by the caller of this method, throw an exception here               
                        }
                        if (keyAndIVSeparateEncryptedDataSize > encoded.Length) {
                            CPDebugLog.SecurityTokenServiceTraceLog.Error("Value of encryptedKeyandIVSize is too large: '{0}'", keyAndIVSeparateEncryptedDataSize);
                            throw new System.FormatException();   // To conform with the error handling expected by the caller of this method, throw an exception here               
                        }
                        keyAndIVSeparateEncryptedData = reader.ReadBytes(keyAndIVSeparateEncryptedDataSize);
                        int encryptedValueSize = reader.ReadInt32();
                        if (encryptedValueSize < 0) {
                            CPDebugLog.SecurityTokenServiceTraceLog.Error("Encrypted data size is negative: '{0}'", encryptedValueSize);
                            throw new System.FormatException();   // To conform with the error handling expected by the caller of this method, throw an exception here               
                        }
                        if (encryptedValueSize > encoded.Length) {
                            CPDebugLog.SecurityTokenServiceTraceLog.Error("Encrypted data size is too large: '{0}'", encryptedValueSize);
                            throw new System.FormatException();   // To conform with the error handling expected by the caller of this method, throw an exception here               
                        }
                        encryptedValue = reader.ReadBytes(encryptedValueSize);
                    }
                    // The first key whose public-key hash matches wins. If that key is not a
                    // Gost3410, the cast yields null and MSIS3063 follows, the same as when no key
                    // matches.
                    foreach (AsymmetricAlgorithm key in decryptionKeys) {
                        byte[] metadataHash = sg.ComputeHash(Encoding.UTF8.GetBytes(key.ToXmlString(false)));
                        if (AreArraysEqual(metadataHash, hash)) {
                            assymetricKey = key as Gost3410;
                            break;
                        }
                    }
                }
                if (assymetricKey == null)
                    throw new InvalidOperationException(CPSR.GetString("MSIS3063"));
                GostKeyExchangeDeformatter keyExchange = new GostKeyExchangeDeformatter(assymetricKey);

                // Unwraps the key exchange data with the matched private key, applies the stored
                // IV and decrypts the whole ciphertext in one call.
                using (MemoryStream ms = new MemoryStream(keyAndIVSeparateEncryptedData)) {
                    using (BinaryReader reader = new BinaryReader(ms)) {
                        int length = reader.ReadInt32();
                        byte[] encryptedKey = reader.ReadBytes(length);
                        using (SymmetricAlgorithm decryptingKey = keyExchange.DecryptKeyExchangeData(encryptedKey)) {
                            int ivLength = reader.ReadInt32();
                            byte[] encryptedIV = reader.ReadBytes(ivLength);
                            // The IV must be set before CreateDecryptor, which takes the IV the
                            // algorithm holds at that moment.
                            decryptingKey.IV = encryptedIV;
                            using (ICryptoTransform decryptor = decryptingKey.CreateDecryptor()) {
                                byte[] output = decryptor.TransformFinalBlock(encryptedValue, 0, encryptedValue.Length);
                                DetourTraceHelper.CallSuccess();
                                return output;
                            }
                        }
                    }
                }
            }

            DetourTraceHelper.CallIgnore();
            return DecodeOld(encoded);
        }
        /// <summary>
        /// Follows the same fallback pattern as EncodeOld: it returns null when NormalOldCalled
        /// reports true, and otherwise logs and throws.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public byte[] DecodeOld(byte[] value) {
            if (DetourHelper.NormalOldCalled())
                return null;
            OldCalledException ex = new OldCalledException("CPMSISRsaEncryptionCookieTransform.Decode");
            DetourTraceHelper.CriticalOldCalled(ex);
            throw ex;
        }
        #endregion
    }
}
