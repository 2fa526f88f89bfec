// Stand-in for WIF 3.5's Microsoft.IdentityModel (not the real host): encrypting credentials, and the two
// kinds NortaVio.Galnevo.MicrosoftIdentityModel patches: a new session key wrapped by the given credentials (the host's key of the asked size
// for the asked algorithm, AES as a rule), and a certificate's credentials (RSA-OAEP key transport).
using System;
using System.IdentityModel.Tokens;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.IdentityModel.SecurityTokenService
{
    public class EncryptingCredentials
    {
        public string Algorithm { get; set; }

        public SecurityKey SecurityKey { get; set; }

        public SecurityKeyIdentifier SecurityKeyIdentifier { get; set; }
    }

    public class EncryptedKeyEncryptingCredentials : EncryptingCredentials
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public EncryptedKeyEncryptingCredentials(EncryptingCredentials wrappingCredentials, int keySizeInBits, string encryptionAlgorithm)
        {
            if (wrappingCredentials == null)
                throw new ArgumentNullException("wrappingCredentials");
            byte[] key = new byte[keySizeInBits / 8];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(key);
            SecurityKey = new InMemorySymmetricSecurityKey(key);
            SecurityKeyIdentifier = new SecurityKeyIdentifier(new EncryptedKeyIdentifierClause(
                wrappingCredentials.SecurityKey.EncryptKey(wrappingCredentials.Algorithm, key), wrappingCredentials.Algorithm, wrappingCredentials.SecurityKeyIdentifier));
            Algorithm = encryptionAlgorithm;
        }
    }

    public class X509EncryptingCredentials : EncryptingCredentials
    {
        private X509Certificate2 certificate;

        public X509EncryptingCredentials(X509Certificate2 certificate)
            : this(new X509SecurityToken(certificate))
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public X509EncryptingCredentials(X509SecurityToken token)
        {
            SecurityKey = token.SecurityKeys[0];
            SecurityKeyIdentifier = new SecurityKeyIdentifier(token.CreateKeyIdentifierClause<X509IssuerSerialKeyIdentifierClause>());
            Algorithm = SecurityAlgorithms.RsaOaepKeyWrap;
            certificate = token.Certificate;
        }

        public X509Certificate2 Certificate
        {
            get { return certificate; }
        }
    }
}
