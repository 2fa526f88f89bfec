using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Ключ ГОСТ Р 34.10-2012 (512 бит) в контейнере провайдера (тип 75).
    /// </summary>
    [ComVisible(true)]
    public class Gost3410_2012_512CryptoServiceProvider : Gost3410_2012_512
    {
        private readonly Gost3410CspImpl impl_;

        public Gost3410_2012_512CryptoServiceProvider()
            : this(new CspParameters(Gost3410CspImpl.ProviderType))
        {
        }

        public Gost3410_2012_512CryptoServiceProvider(CspParameters parameters)
        {
            impl_ = new Gost3410CspImpl(CPCspAlgorithmType.Gost2012_512, parameters);
            KeySizeValue = impl_.KeySize;
            LegalKeySizesValue = new[] { new KeySizes(KeySizeValue, KeySizeValue, 0) };
        }

        public CspKeyContainerInfo CspKeyContainerInfo { get { return impl_.ContainerInfo; } }

        internal SafeProvHandleCP InternalProvHandle { get { return impl_.ProvHandle; } }

        internal SafeKeyHandleCP InternalKeyHandle { get { return impl_.KeyHandle; } }

        public override byte[] CreateSignature(byte[] hash) { return impl_.SignHash(hash); }

        public override bool VerifySignature(byte[] hash, byte[] signature) { return impl_.VerifyHash(hash, signature); }

        public override Gost3410Parameters ExportParameters(bool includePrivateParameters) { return impl_.ExportParameters(includePrivateParameters); }

        public override void ImportParameters(Gost3410Parameters parameters) { impl_.ImportParameters(parameters); }

        public override GostSharedSecretAlgorithm CreateAgree(Gost3410Parameters alg) { return impl_.CreateAgree(alg); }

        public byte[] ExportCspBlob(bool includePrivateParameters) { return impl_.ExportCspBlob(includePrivateParameters, false); }

        public byte[] ExportCspBlob(bool includePrivateParameters, bool isPublicCompress) { return impl_.ExportCspBlob(includePrivateParameters, isPublicCompress); }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                impl_.Dispose();
            base.Dispose(disposing);
        }
    }
}
