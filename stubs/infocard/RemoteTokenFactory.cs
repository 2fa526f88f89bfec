// Stand-in for the CardSpace service's RemoteTokenFactory and TokenDescriptor (not the real host):
// the token of a managed card with its symmetric proof key, and the proof-key session a client
// gets. The exchange with the STS is left out: its response comes in as a parameter.
using System;
using System.Diagnostics;
using System.IdentityModel.Tokens;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceModel.Security.Tokens;
using System.Xml;

namespace Microsoft.InfoCards
{
    public class RemoteTokenFactory
    {
        /// <summary>
        /// Public entry for a test: the token for the card from the STS's response to a request
        /// that carried the client's entropy.
        /// </summary>
        public TokenDescriptor GetToken(string card, XmlElement response, byte[] clientEntropy)
        {
            return ProduceToken(card, response, clientEntropy, new ProtocolProfile(), false);
        }

        /// <summary>The proof key is a Rijndael key of the proof token's bytes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private TokenDescriptor ProduceToken(string card, XmlElement response, byte[] clientEntropy, ProtocolProfile profile, bool discloseOptional)
        {
            DisplayToken displayToken;
            GenericXmlSecurityToken token = RequestSecurityTokenResponseHelper.ProcessSymmetricTokenData(
                XmlDictionaryReader.CreateDictionaryReader(new XmlNodeReader(response)), null, null, clientEntropy, profile, out displayToken);
            SymmetricAlgorithm proof = new RijndaelManaged();
            proof.Key = ((BinarySecretSecurityToken)token.ProofToken).GetKeyBytes();
            return new TokenDescriptor(token, proof);
        }
    }

    public class TokenDescriptor
    {
        private readonly GenericXmlSecurityToken m_token;
        private SymmetricAlgorithm m_symmetricProof;

        internal TokenDescriptor(GenericXmlSecurityToken token, SymmetricAlgorithm symmetricProof)
        {
            m_token = token;
            m_symmetricProof = symmetricProof;
        }

        /// <summary>Public entry for a test: the client's session on the proof key, until the token expires.</summary>
        public SymmetricCryptoSession CreateProofSession()
        {
            return new SymmetricCryptoSession(Process.GetCurrentProcess(), m_token.ValidTo, WindowsIdentity.GetCurrent(), m_symmetricProof.Key);
        }
    }
}
