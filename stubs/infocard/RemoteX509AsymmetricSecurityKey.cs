// Stand-in for the CardSpace service's remote X509 key and its signature formatter (not the real
// host): the certificate's private key, held by the service, signs for the client. As the host:
// RSA only.
using System;
using System.IdentityModel.Tokens;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Microsoft.InfoCards
{
    public class RemoteX509AsymmetricSecurityKey : X509AsymmetricSecurityKey
    {
        private readonly X509Certificate2 m_certificate;

        public RemoteX509AsymmetricSecurityKey(X509Certificate2 certificate)
            : base(certificate)
        {
            m_certificate = certificate;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool IsSupportedAlgorithm(string algorithm)
        {
            return algorithm == SecurityAlgorithms.RsaSha1Signature || algorithm == SecurityAlgorithms.RsaV15KeyWrap
                || algorithm == SecurityAlgorithms.RsaOaepKeyWrap;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override AsymmetricSignatureFormatter GetSignatureFormatter(string algorithm)
        {
            if (algorithm != SecurityAlgorithms.RsaSha1Signature)
                throw new NotSupportedException("Unsupported signature algorithm: " + algorithm);
            return new RemoteAsymmetricSignatureFormatter(m_certificate.PrivateKey);
        }
    }

    public class RemoteAsymmetricSignatureFormatter : AsymmetricSignatureFormatter
    {
        private AsymmetricAlgorithm m_key;
        private string m_hashAlgorithm;

        public RemoteAsymmetricSignatureFormatter(AsymmetricAlgorithm key)
        {
            SetKey(key);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void SetKey(AsymmetricAlgorithm key)
        {
            if (!(key is RSA))
                throw new NotSupportedException("The remote key is not an RSA key.");
            m_key = key;
        }

        public override void SetHashAlgorithm(string strName)
        {
            m_hashAlgorithm = strName;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override byte[] CreateSignature(byte[] rgbHash)
        {
            RSAPKCS1SignatureFormatter formatter = new RSAPKCS1SignatureFormatter(m_key);
            formatter.SetHashAlgorithm(m_hashAlgorithm);
            return formatter.CreateSignature(rgbHash);
        }
    }
}
