using System;
using System.Security.Cryptography;
using NortaVio.Galnevo.Properties;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Общая часть провайдеров ключей ГОСТ Р 34.10 (2001, 2012-256, 2012-512): контейнер ключа,
    /// подпись и проверка хэша, экспорт и импорт открытого ключа, согласование - через COMCryptography.
    /// Контейнер не задан - ключ создаётся в контексте CRYPT_VERIFYCONTEXT и не сохраняется.
    /// </summary>
    internal sealed class Gost3410CspImpl : IDisposable
    {
        internal const int ProviderType = 75;
        private const int AT_KEYEXCHANGE = 1;
        private const int PUBLICKEYBLOB = 6;

        private readonly CPCspAlgorithmType alg_;
        private readonly CspParameters parameters_;
        private SafeProvHandleCP prov_;
        private SafeKeyHandleCP key_;
        private bool publicOnly_;

        internal Gost3410CspImpl(CPCspAlgorithmType alg, CspParameters parameters)
        {
            if (parameters == null)
                throw new ArgumentNullException("parameters");
            if (parameters.ProviderType != ProviderType)
                throw new CryptographicException(Resources.Configuration_InvalidDefaultSymmetricProvType);
            alg_ = alg;
            parameters_ = parameters;
        }

        internal int KeySize
        {
            get { return alg_ == CPCspAlgorithmType.Gost2012_512 ? 1024 : 512; }
        }

        internal bool PublicOnly
        {
            get { EnsureKey(); return publicOnly_; }
        }

        internal SafeProvHandleCP ProvHandle
        {
            get { EnsureKey(); return prov_; }
        }

        internal SafeKeyHandleCP KeyHandle
        {
            get { EnsureKey(); return key_; }
        }

        internal CspKeyContainerInfo ContainerInfo
        {
            get { return new CspKeyContainerInfo(new CspParameters(ProviderType, parameters_.ProviderName, parameters_.KeyContainerName) { KeyNumber = KeyNumber }); }
        }

        private int KeyNumber
        {
            get { return parameters_.KeyNumber == -1 ? AT_KEYEXCHANGE : parameters_.KeyNumber; }
        }

        private int HashAlgId
        {
            get
            {
                switch (alg_)
                {
                    case CPCspAlgorithmType.Gost2001: return (int)UnsafeNativeMethods.CALG_GR3411;
                    case CPCspAlgorithmType.Gost2012_256: return (int)UnsafeNativeMethods.CALG_GR3411_2012_256;
                    default: return (int)UnsafeNativeMethods.CALG_GR3411_2012_512;
                }
            }
        }

        /// <summary>
        /// Открывает ключ контейнера (создаёт контейнер и ключ, если их нет и не задан UseExistingKey)
        /// или создаёт эфемерный ключ на наборах параметров по умолчанию.
        /// </summary>
        private void EnsureKey()
        {
            if (key_ != null)
                return;
            if (parameters_.KeyContainerName == null)
            {
                prov_ = CPUtils.AcquireProvHandle(parameters_);
                Generate(null);
                return;
            }
            bool existing = (parameters_.Flags & CspProviderFlags.UseExistingKey) != 0;
            SafeProvHandleCP prov = SafeProvHandleCP.InvalidHandle;
            int hr = COMCryptography.OpenCSP(parameters_, 0, ref prov);
            if (hr != 0)
            {
                if (existing)
                    throw new CryptographicException(hr);
                COMCryptography.CreateCSP(parameters_, ref prov);
            }
            prov_ = prov;
            SafeKeyHandleCP key = SafeKeyHandleCP.InvalidHandle;
            hr = COMCryptography.GetUserKey(prov_, KeyNumber, ref key);
            if (hr != 0)
            {
                if (existing)
                    throw new CryptographicException(hr);
                Generate(null);
                return;
            }
            key_ = key;
        }

        /// <summary>
        /// Создаёт ключевую пару на наборах параметров template (по умолчанию - наборы алгоритма).
        /// </summary>
        internal void Generate(Gost3410Parameters? template)
        {
            string publicKeyParamSet, digestParamSet, encryptionParamSet;
            switch (alg_)
            {
                case CPCspAlgorithmType.Gost2001:
                    publicKeyParamSet = "1.2.643.2.2.35.1"; digestParamSet = "1.2.643.2.2.30.1"; encryptionParamSet = "1.2.643.2.2.31.1";
                    break;
                case CPCspAlgorithmType.Gost2012_256:
                    publicKeyParamSet = "1.2.643.2.2.35.1"; digestParamSet = "1.2.643.7.1.1.2.2"; encryptionParamSet = "1.2.643.2.2.31.1";
                    break;
                default:
                    publicKeyParamSet = "1.2.643.7.1.2.1.2.1"; digestParamSet = "1.2.643.7.1.1.2.3"; encryptionParamSet = "1.2.643.2.2.31.1";
                    break;
            }
            if (template.HasValue)
            {
                publicKeyParamSet = template.Value.PublicKeyParamSet ?? publicKeyParamSet;
                digestParamSet = template.Value.DigestParamSet ?? digestParamSet;
                encryptionParamSet = template.Value.EncryptionParamSet ?? encryptionParamSet;
            }
            if (prov_ == null)
                prov_ = CPUtils.AcquireProvHandle(parameters_);
            SafeKeyHandleCP key = SafeKeyHandleCP.InvalidHandle;
            COMCryptography.GenerateKey(prov_, KeyAlgId, parameters_.Flags, KeySize, digestParamSet, publicKeyParamSet, ref key);
            COMCryptography.SetKeyParamString(key, 104, encryptionParamSet);
            key_ = key;
            publicOnly_ = false;
        }

        private uint KeyAlgId
        {
            get
            {
                bool exchange = KeyNumber == AT_KEYEXCHANGE;
                switch (alg_)
                {
                    case CPCspAlgorithmType.Gost2001: return exchange ? UnsafeNativeMethods.CALG_DH_EL_SF : 0x2E23;
                    case CPCspAlgorithmType.Gost2012_256: return exchange ? UnsafeNativeMethods.CALG_DH_GR3410_12_256_SF : 0x2E49;
                    default: return exchange ? UnsafeNativeMethods.CALG_DH_GR3410_12_512_SF : 0x2E3D;
                }
            }
        }

        internal byte[] SignHash(byte[] hash)
        {
            if (hash == null)
                throw new ArgumentNullException("hash");
            if (PublicOnly)
                throw new CryptographicException(Resources.Cryptography_CSP_NoPrivateKey);
            return COMCryptography.SignValue(prov_, KeyNumber, hash, 0, HashAlgId);
        }

        internal bool VerifyHash(byte[] hash, byte[] signature)
        {
            if (hash == null)
                throw new ArgumentNullException("hash");
            if (signature == null)
                throw new ArgumentNullException("signature");
            return COMCryptography.VerifySign(ProvHandle, key_, hash, signature, 0, HashAlgId);
        }

        internal Gost3410Parameters ExportParameters(bool includePrivateParameters)
        {
            Gost3410CspObject cspObject = new Gost3410CspObject();
            if (includePrivateParameters)
                COMCryptography.ExportBulkPrivateKey(KeyHandle, cspObject);
            COMCryptography.ExportPublicKey(KeyHandle, cspObject, alg_);
            return cspObject.Parameters;
        }

        /// <summary>
        /// Импорт открытого ключа; закрытый ключ COMCryptography импортировать не даёт.
        /// </summary>
        internal void ImportParameters(Gost3410Parameters parameters)
        {
            Gost3410CspObject cspObject = new Gost3410CspObject(parameters);
            SafeProvHandleCP prov = CPUtils.AcquireProvHandle(parameters_);
            SafeKeyHandleCP key = SafeKeyHandleCP.InvalidHandle;
            if (parameters.PrivateKey != null)
                COMCryptography.ImportBulkPrivateKey(prov, parameters_.Flags, cspObject, ref key);
            COMCryptography.ImportPublicKey(prov, parameters_.Flags, cspObject, ref key, alg_);
            Dispose();
            prov_ = prov;
            key_ = key;
            publicOnly_ = true;
        }

        internal byte[] ExportCspBlob(bool includePrivateParameters, bool isPublicCompress)
        {
            if (includePrivateParameters)
                COMCryptography.ExportBulkPrivateKey(KeyHandle, new Gost3410CspObject());
            return COMCryptography.ExportCspBlob(KeyHandle, SafeKeyHandleCP.InvalidHandle, PUBLICKEYBLOB, isPublicCompress);
        }

        internal GostSharedSecretAlgorithm CreateAgree(Gost3410Parameters peer)
        {
            if (PublicOnly)
                throw new CryptographicException(Resources.Cryptography_CSP_NoPrivateKey);
            return new GostSharedSecretCryptoServiceProvider(prov_, key_, peer, alg_);
        }

        public void Dispose()
        {
            if (key_ != null)
                key_.Dispose();
            if (prov_ != null)
                prov_.Dispose();
            key_ = null;
            prov_ = null;
        }
    }
}
