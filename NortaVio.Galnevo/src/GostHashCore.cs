using System;
using System.Security.Cryptography;
using NortaVio.Galnevo.Properties;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Хэш (или HMAC на ключе ГОСТ 28147-89) провайдера для классов хэширования.
    /// </summary>
    internal sealed class GostHashCore : IDisposable
    {
        private readonly int algid_;
        private readonly Gost28147CryptoServiceProvider key_;
        private SafeProvHandleCP prov_;
        private SafeHashHandleCP hash_;

        internal GostHashCore(uint algid, Gost28147 key)
        {
            algid_ = (int)algid;
            if (key != null)
            {
                key_ = key as Gost28147CryptoServiceProvider;
                if (key_ == null)
                    throw new CryptographicException(Resources.Cryptography_CSP_GOST28147Required);
            }
        }

        private SafeHashHandleCP Handle
        {
            get
            {
                if (hash_ == null)
                {
                    SafeHashHandleCP hash = SafeHashHandleCP.InvalidHandle;
                    if (key_ != null)
                    {
                        COMCryptography.CreateHMAC(key_.KeyHandle, key_.ProviderHandle, algid_, ref hash);
                    }
                    else
                    {
                        if (prov_ == null)
                            prov_ = CPUtils.AcquireProvHandle(new CspParameters(Gost3410CspImpl.ProviderType));
                        COMCryptography.CreateHash(prov_, algid_, ref hash);
                    }
                    hash_ = hash;
                }
                return hash_;
            }
        }

        internal void Reset()
        {
            if (hash_ != null)
                hash_.Dispose();
            hash_ = null;
        }

        internal void HashData(byte[] data, int start, int size)
        {
            COMCryptography.HashData(Handle, data, start, size);
        }

        internal byte[] End()
        {
            byte[] value = COMCryptography.EndHash(Handle);
            Reset();
            return value;
        }

        public void Dispose()
        {
            Reset();
            if (prov_ != null)
                prov_.Dispose();
        }
    }
}
