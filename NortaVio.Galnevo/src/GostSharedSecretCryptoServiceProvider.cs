using System.Security.Cryptography;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Ключ согласования провайдера: открытый ключ другой стороны, импортированный на своём
    /// закрытом ключе (VKO); UKM задаётся при каждом экспорте или импорте.
    /// </summary>
    internal sealed class GostSharedSecretCryptoServiceProvider : GostSharedSecretAlgorithm
    {
        private readonly SafeProvHandleCP prov_;
        private readonly SafeKeyHandleCP agree_;

        internal GostSharedSecretCryptoServiceProvider(SafeProvHandleCP prov, SafeKeyHandleCP privateKey,
            Gost3410Parameters peer, CPCspAlgorithmType alg)
        {
            prov_ = prov;
            SafeKeyHandleCP agree = SafeKeyHandleCP.InvalidHandle;
            COMCryptography.ImportAndMakeSharedSecret(prov, CspProviderFlags.NoFlags, new Gost3410CspObject(peer), privateKey, ref agree, alg);
            agree_ = agree;
        }

        public override byte[] Wrap(SymmetricAlgorithm alg, GostKeyWrapMethod method)
        {
            return Gost28147CryptoServiceProvider.WrapKey(agree_, alg, method);
        }

        public override SymmetricAlgorithm Unwrap(byte[] wrapped, GostKeyWrapMethod method)
        {
            return Gost28147CryptoServiceProvider.UnwrapKey(prov_, agree_, wrapped, method);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                agree_.Dispose();
        }
    }
}
