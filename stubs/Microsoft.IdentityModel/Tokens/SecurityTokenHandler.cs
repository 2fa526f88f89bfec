// Stand-in for WIF 3.5's Microsoft.IdentityModel (not the real host): token descriptors and handlers; the
// encrypted token's handler, whose WriteToken NortaVio.Galnevo.MicrosoftIdentityModel patches, writes xenc:EncryptedData with the host's (AES)
// EncryptedDataElement.
using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.IO;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.ServiceModel.Security;
using System.Text;
using System.Xml;
using Microsoft.IdentityModel.Protocols.XmlEncryption;
using EncryptingCredentials = Microsoft.IdentityModel.SecurityTokenService.EncryptingCredentials;

namespace Microsoft.IdentityModel.Tokens
{
    public class SecurityTokenDescriptor
    {
        public string AppliesToAddress { get; set; }

        public string ReplyToAddress { get; set; }

        public SigningCredentials SigningCredentials { get; set; }

        public EncryptingCredentials EncryptingCredentials { get; set; }
    }

    public abstract class SecurityTokenHandler
    {
        protected SecurityTokenHandler()
        {
        }

        public SecurityTokenHandlerCollection ContainingCollection { get; internal set; }

        public abstract Type TokenType { get; }

        public abstract string[] GetTokenTypeIdentifiers();

        public virtual void WriteToken(XmlWriter writer, SecurityToken token)
        {
            throw new NotSupportedException();
        }
    }

    public class SecurityTokenHandlerCollection
    {
        private readonly List<SecurityTokenHandler> handlers_ = new List<SecurityTokenHandler>();

        public SecurityTokenHandlerCollection(IEnumerable<SecurityTokenHandler> handlers)
        {
            foreach (SecurityTokenHandler handler in handlers)
            {
                handler.ContainingCollection = this;
                handlers_.Add(handler);
            }
        }

        public SecurityTokenHandler this[Type tokenType]
        {
            get { return handlers_.Find(h => h.TokenType == tokenType); }
        }
    }

    public class EncryptedSecurityToken : SecurityToken
    {
        public EncryptedSecurityToken(SecurityToken token, EncryptingCredentials encryptingCredentials)
        {
            Token = token;
            EncryptingCredentials = encryptingCredentials;
        }

        public SecurityToken Token { get; private set; }

        public EncryptingCredentials EncryptingCredentials { get; private set; }

        public override string Id { get { return Token.Id; } }

        public override ReadOnlyCollection<SecurityKey> SecurityKeys { get { return Token.SecurityKeys; } }

        public override DateTime ValidFrom { get { return Token.ValidFrom; } }

        public override DateTime ValidTo { get { return Token.ValidTo; } }
    }

    public class EncryptedSecurityTokenHandler : SecurityTokenHandler
    {
        private const string XmlEncryptionNamespace = "http://www.w3.org/2001/04/xmlenc#";

        public EncryptedSecurityTokenHandler()
        {
            KeyInfoSerializer = new KeyInfoWriter();
        }

        public SecurityTokenSerializer KeyInfoSerializer { get; set; }

        public override Type TokenType
        {
            get { return typeof(EncryptedSecurityToken); }
        }

        public override string[] GetTokenTypeIdentifiers()
        {
            return new[] { XmlEncryptionNamespace + "EncryptedData" };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void WriteToken(XmlWriter writer, SecurityToken token)
        {
            EncryptedSecurityToken encryptedToken = (EncryptedSecurityToken)token;
            EncryptingCredentials credentials = encryptedToken.EncryptingCredentials;
            MemoryStream plainText = new MemoryStream();
            using (XmlDictionaryWriter tokenWriter = XmlDictionaryWriter.CreateTextWriter(plainText, Encoding.UTF8, false))
                ContainingCollection[encryptedToken.Token.GetType()].WriteToken(tokenWriter, encryptedToken.Token);
            byte[] iv, cipherText;
            SymmetricAlgorithm algorithm = ((SymmetricSecurityKey)credentials.SecurityKey).GetSymmetricAlgorithm(credentials.Algorithm);
            EncryptedDataElement.GenerateIVAndEncrypt(algorithm, plainText.GetBuffer(), 0, (int)plainText.Length, out iv, out cipherText);

            writer.WriteStartElement("xenc", "EncryptedData", XmlEncryptionNamespace);
            writer.WriteStartElement("xenc", "EncryptionMethod", XmlEncryptionNamespace);
            writer.WriteAttributeString("Algorithm", null, credentials.Algorithm);
            writer.WriteEndElement();
            KeyInfoSerializer.WriteKeyIdentifier(XmlDictionaryWriter.CreateDictionaryWriter(writer), credentials.SecurityKeyIdentifier);
            writer.WriteStartElement("xenc", "CipherData", XmlEncryptionNamespace);
            writer.WriteStartElement("xenc", "CipherValue", XmlEncryptionNamespace);
            writer.WriteBase64(iv, 0, iv.Length);
            writer.WriteBase64(cipherText, 0, cipherText.Length);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a key identifier as ds:KeyInfo around its clauses (Mono's WSSecurityTokenSerializer writes
        /// clauses but not whole key identifiers).
        /// </summary>
        private sealed class KeyInfoWriter : WSSecurityTokenSerializer
        {
            protected override void WriteKeyIdentifierCore(XmlWriter writer, SecurityKeyIdentifier keyIdentifier)
            {
                writer.WriteStartElement("KeyInfo", "http://www.w3.org/2000/09/xmldsig#");
                foreach (SecurityKeyIdentifierClause clause in keyIdentifier)
                    WriteKeyIdentifierClause(writer, clause);
                writer.WriteEndElement();
            }
        }
    }
}
