// Stand-in for WIF 3.5's Microsoft.IdentityModel (not the real host): the WS-Trust request and response
// parts that NortaVio.Galnevo.MicrosoftIdentityModel and the host read.
using System.IdentityModel.Tokens;
using EncryptingCredentials = Microsoft.IdentityModel.SecurityTokenService.EncryptingCredentials;

namespace Microsoft.IdentityModel.Protocols.WSTrust
{
    public class RequestSecurityToken
    {
        public string EncryptionAlgorithm { get; set; }

        public RequestSecurityToken SecondaryParameters { get; set; }

        public string KeyType { get; set; }

        public UseKey UseKey { get; set; }

        public int? KeySizeInBits { get; set; }

        public Entropy Entropy { get; set; }

        public string EncryptWith { get; set; }
    }

    public class RequestSecurityTokenResponse
    {
        public RequestedProofToken RequestedProofToken { get; set; }

        public int? KeySizeInBits { get; set; }

        public Entropy Entropy { get; set; }
    }

    public class RequestedProofToken
    {
        public RequestedProofToken(string computedKeyAlgorithm)
        {
            ComputedKeyAlgorithm = computedKeyAlgorithm;
        }

        public string ComputedKeyAlgorithm { get; private set; }
    }

    public class Entropy
    {
        private readonly byte[] secret_;

        public Entropy(byte[] secret, EncryptingCredentials wrappingCredentials)
        {
            secret_ = secret;
        }

        public byte[] GetKeyBytes()
        {
            return secret_;
        }
    }

    public class UseKey
    {
        public UseKey(SecurityKeyIdentifier securityKeyIdentifier)
        {
            SecurityKeyIdentifier = securityKeyIdentifier;
        }

        public SecurityKeyIdentifier SecurityKeyIdentifier { get; private set; }
    }
}
