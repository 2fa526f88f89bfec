// Stand-in for the CardSpace service's RequestSecurityTokenResponseHelper (not the real host): reads
// an STS's WS-Trust response (RSTR) and gives the issued token with its symmetric proof key. As the
// host, it knows one computed-key algorithm only, PSHA1 (the WS-Trust combined key).
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Runtime.CompilerServices;
using System.ServiceModel.Security.Tokens;
using System.Xml;

namespace Microsoft.InfoCards
{
    /// <summary>The WS-* versions a card speaks; the reader here needs none of it.</summary>
    public class ProtocolProfile
    {
    }

    /// <summary>The claims the STS shows the user.</summary>
    public class DisplayToken
    {
    }

    internal enum SecurityKeyTypeInternal
    {
        SymmetricKey = 0
    }

    public static class RequestSecurityTokenResponseHelper
    {
        internal const string Psha1ComputedKey = "http://schemas.xmlsoap.org/ws/2005/02/trust/CK/PSHA1";

        /// <summary>
        /// The issued token with its proof key: the combined key of both entropies when the STS
        /// sends entropy, else the proof token it sends, else the client's entropy.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GenericXmlSecurityToken ProcessSymmetricTokenData(XmlDictionaryReader reader, SecurityTokenSerializer tokenSerializer,
            SecurityTokenResolver resolver, byte[] clientEntropyForSymmetric, ProtocolProfile profile, out DisplayToken displayToken)
        {
            RequestSecurityTokenResponse response = ReadRequestSecurityTokenResponse(reader, tokenSerializer, resolver, profile);
            displayToken = response.DisplayToken ?? new DisplayToken();
            response.ValidateRstrContents(SecurityKeyTypeInternal.SymmetricKey);
            if (response.EntropyToken != null)
            {
                int keySize = response.GetIntelligentKeySize(true, clientEntropyForSymmetric.Length * 8);
                response.ProofToken = new BinarySecretSecurityToken(RequestSecurityTokenResponse.ComputeCombinedKey(
                    clientEntropyForSymmetric, ((BinarySecretSecurityToken)response.EntropyToken).GetKeyBytes(), keySize));
            }
            else if (response.ProofToken == null)
                response.ProofToken = new BinarySecretSecurityToken(clientEntropyForSymmetric);
            return new GenericXmlSecurityToken(response.IssuedTokenElement, response.ProofToken, response.Created, response.Expires,
                response.RequestedAttachedReference, response.RequestedUnattachedReference, null);
        }

        /// <summary>
        /// The RSTR's parts, found by local name (any WS-Trust version); key identifiers through the
        /// token serializer when one is given.
        /// </summary>
        private static RequestSecurityTokenResponse ReadRequestSecurityTokenResponse(XmlDictionaryReader reader,
            SecurityTokenSerializer tokenSerializer, SecurityTokenResolver resolver, ProtocolProfile profile)
        {
            XmlDocument document = new XmlDocument();
            document.Load(reader);
            XmlElement rstr = document.DocumentElement;
            XmlElement entropy = Child(Child(rstr, "Entropy"), "BinarySecret");
            XmlElement proof = Child(rstr, "RequestedProofToken");
            XmlElement keySize = Child(rstr, "KeySize");
            XmlElement lifetime = Child(rstr, "Lifetime");
            return new RequestSecurityTokenResponse
            {
                IssuedTokenElement = FirstElement(Child(rstr, "RequestedSecurityToken")),
                EntropyToken = entropy == null ? null : new BinarySecretSecurityToken(Convert.FromBase64String(entropy.InnerText)),
                ProofToken = Child(proof, "BinarySecret") == null ? null : new BinarySecretSecurityToken(Convert.FromBase64String(Child(proof, "BinarySecret").InnerText)),
                ComputedKeyAlgorithm = Child(proof, "ComputedKey") == null ? null : Child(proof, "ComputedKey").InnerText.Trim(),
                KeySize = keySize == null ? 0 : XmlConvert.ToInt32(keySize.InnerText),
                Created = Child(lifetime, "Created") == null ? DateTime.UtcNow : XmlConvert.ToDateTime(Child(lifetime, "Created").InnerText, XmlDateTimeSerializationMode.Utc),
                Expires = Child(lifetime, "Expires") == null ? DateTime.MaxValue : XmlConvert.ToDateTime(Child(lifetime, "Expires").InnerText, XmlDateTimeSerializationMode.Utc),
                RequestedAttachedReference = Clause(Child(rstr, "RequestedAttachedReference"), tokenSerializer),
                RequestedUnattachedReference = Clause(Child(rstr, "RequestedUnattachedReference"), tokenSerializer),
                DisplayToken = Child(rstr, "RequestedDisplayToken") == null ? null : new DisplayToken()
            };
        }

        private static XmlElement Child(XmlElement parent, string localName)
        {
            if (parent != null)
                foreach (XmlNode node in parent.ChildNodes)
                    if (node is XmlElement && node.LocalName == localName)
                        return (XmlElement)node;
            return null;
        }

        private static XmlElement FirstElement(XmlElement parent)
        {
            if (parent != null)
                foreach (XmlNode node in parent.ChildNodes)
                    if (node is XmlElement)
                        return (XmlElement)node;
            return null;
        }

        private static SecurityKeyIdentifierClause Clause(XmlElement reference, SecurityTokenSerializer tokenSerializer)
        {
            return reference == null || tokenSerializer == null ? null : tokenSerializer.ReadKeyIdentifierClause(new XmlNodeReader(FirstElement(reference)));
        }

        private sealed class RequestSecurityTokenResponse
        {
            internal XmlElement IssuedTokenElement { get; set; }
            internal SecurityToken EntropyToken { get; set; }
            internal SecurityToken ProofToken { get; set; }
            internal string ComputedKeyAlgorithm { get; set; }
            internal int KeySize { get; set; }
            internal DateTime Created { get; set; }
            internal DateTime Expires { get; set; }
            internal SecurityKeyIdentifierClause RequestedAttachedReference { get; set; }
            internal SecurityKeyIdentifierClause RequestedUnattachedReference { get; set; }
            internal DisplayToken DisplayToken { get; set; }

            /// <summary>A symmetric key may be computed by PSHA1 only.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void ValidateRstrContents(SecurityKeyTypeInternal keyType)
            {
                if (keyType == SecurityKeyTypeInternal.SymmetricKey && ComputedKeyAlgorithm != null && ComputedKeyAlgorithm != Psha1ComputedKey)
                    throw new TrustExchangeException("Only the PSHA1 computed key is supported: " + ComputedKeyAlgorithm);
            }

            /// <summary>The key size the STS names, else the given default for a symmetric key.</summary>
            internal int GetIntelligentKeySize(bool isSymmetric, int defaultKeySize)
            {
                return KeySize != 0 ? KeySize : isSymmetric ? defaultKeySize : 0;
            }

            /// <summary>P_SHA1 with the requestor's entropy as the secret and the issuer's as the seed.</summary>
            internal static byte[] ComputeCombinedKey(byte[] requestorEntropy, byte[] issuerEntropy, int keySizeInBits)
            {
                return SymmetricCryptoSession.Psha1(requestorEntropy, issuerEntropy, keySizeInBits / 8, 0);
            }
        }
    }
}
