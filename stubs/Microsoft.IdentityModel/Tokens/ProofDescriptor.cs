// Stand-in for WIF 3.5's Microsoft.IdentityModel (not the real host): proof descriptors; the symmetric one,
// which NortaVio.Galnevo.MicrosoftIdentityModel patches, gives a PSHA1 combined key of the requestor's and its own entropy (RSA-wrapped for the
// target).
using System;
using System.IdentityModel.Tokens;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Protocols.WSTrust;
using EncryptingCredentials = Microsoft.IdentityModel.SecurityTokenService.EncryptingCredentials;

namespace Microsoft.IdentityModel.Tokens
{
    public abstract class ProofDescriptor
    {
        protected ProofDescriptor()
        {
        }

        public abstract void ApplyTo(RequestSecurityTokenResponse response);

        public abstract SecurityKeyIdentifier KeyIdentifier { get; }
    }

    public class AsymmetricProofDescriptor : ProofDescriptor
    {
        private readonly SecurityKeyIdentifier keyIdentifier_;

        public AsymmetricProofDescriptor(SecurityKeyIdentifier keyIdentifier)
        {
            keyIdentifier_ = keyIdentifier;
        }

        public override void ApplyTo(RequestSecurityTokenResponse response)
        {
        }

        public override SecurityKeyIdentifier KeyIdentifier
        {
            get { return keyIdentifier_; }
        }
    }

    public class SymmetricProofDescriptor : ProofDescriptor
    {
        // NortaVio.Galnevo.MicrosoftIdentityModel's detour (CPSymmetricProofDescriptor) runs on this object and keeps its state in fields of its
        // own: these are the same fields in the same order, so that its fields are this object's.
        private byte[] _key;
        private int _keySizeInBits;
        private EncryptingCredentials _targetWrappingCredentials;
        private EncryptingCredentials _requestorWrappingCredentials;
        private SecurityKeyIdentifier _ski;
        private byte[] _sourceEntropy;
        private byte[] _targetEntropy;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SymmetricProofDescriptor(int keySizeInBits, EncryptingCredentials targetWrappingCredentials,
            EncryptingCredentials requestorWrappingCredentials, byte[] sourceEntropy, string encryptWith)
        {
            if (sourceEntropy == null)
                throw new ArgumentNullException("sourceEntropy");
            _keySizeInBits = keySizeInBits;
            _targetWrappingCredentials = targetWrappingCredentials;
            _requestorWrappingCredentials = requestorWrappingCredentials;
            _sourceEntropy = sourceEntropy;
            _targetEntropy = new byte[keySizeInBits / 8];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(_targetEntropy);
            _key = Psha1.ComputeCombinedKey(sourceEntropy, _targetEntropy, keySizeInBits);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ApplyTo(RequestSecurityTokenResponse response)
        {
            response.RequestedProofToken = new RequestedProofToken(Psha1.ComputedKeyAlgorithm);
            response.KeySizeInBits = _keySizeInBits;
            response.Entropy = new Entropy(_targetEntropy, _requestorWrappingCredentials);
        }

        public override SecurityKeyIdentifier KeyIdentifier
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_targetWrappingCredentials == null)
                    return null;
                return new SecurityKeyIdentifier(new EncryptedKeyIdentifierClause(
                    _targetWrappingCredentials.SecurityKey.EncryptKey(_targetWrappingCredentials.Algorithm, _key),
                    _targetWrappingCredentials.Algorithm, _targetWrappingCredentials.SecurityKeyIdentifier));
            }
        }
    }
}
