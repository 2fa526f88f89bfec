using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using NortaVio.Galnevo.Properties;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Отправитель обмена ключом ГОСТ Р 34.10-2001: сессионный ключ зашифровывается на ключе
    /// согласования эфемерного ключа отправителя и открытого ключа получателя (GostKeyTransport).
    /// </summary>
    [ComVisible(true)]
    public class GostKeyExchangeFormatter : AsymmetricKeyExchangeFormatter
    {
        private Gost3410 gostKey_;

        public GostKeyExchangeFormatter()
        {
        }

        public GostKeyExchangeFormatter(AsymmetricAlgorithm key)
        {
            SetKey(key);
        }

        public override byte[] CreateKeyExchange(byte[] data)
        {
            using (Gost28147CryptoServiceProvider symmetricKey = new Gost28147CryptoServiceProvider())
            {
                symmetricKey.Key = data;
                return CreateKeyExchangeData(symmetricKey);
            }
        }

        public override byte[] CreateKeyExchange(byte[] data, Type symAlgType)
        {
            return CreateKeyExchange(data);
        }

        public GostKeyTransport CreateKeyExchange(SymmetricAlgorithm alg)
        {
            if (gostKey_ == null)
                throw new CryptographicUnexpectedOperationException(Resources.Cryptography_MissingKey);
            return CreateTransport(CPCspAlgorithmType.Gost2001, gostKey_.ExportParameters(false), alg, GostKeyWrapMethod.NortaVioKeyWrap);
        }

        public byte[] CreateKeyExchangeData(SymmetricAlgorithm alg)
        {
            return CreateKeyExchange(alg).Encode();
        }

        public override void SetKey(AsymmetricAlgorithm key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            Gost3410 gostKey = key as Gost3410;
            if (gostKey == null)
                throw new CryptographicException(Resources.Cryptography_Assymmetric_GOST3410_2001);
            gostKey_ = gostKey;
        }

        public override string Parameters
        {
            get { return null; }
        }

        /// <summary>
        /// Транспорт ключа alg получателю с открытым ключом recipient: эфемерная пара на его наборах параметров.
        /// </summary>
        internal static GostKeyTransport CreateTransport(CPCspAlgorithmType type, Gost3410Parameters recipient, SymmetricAlgorithm alg, GostKeyWrapMethod method)
        {
            if (alg == null)
                throw new ArgumentNullException("alg");
            GostKeyTransportObject transport = new GostKeyTransportObject();
            using (Gost3410CspImpl ephemeral = new Gost3410CspImpl(type, new CspParameters(Gost3410CspImpl.ProviderType)))
            {
                ephemeral.Generate(recipient);
                transport.sessionEncryptedKey_ = new GostWrappedKeyObject();
                using (GostSharedSecretAlgorithm agree = ephemeral.CreateAgree(recipient))
                    transport.sessionEncryptedKey_.SetByXmlWrappedKey(agree.Wrap(alg, method));
                transport.transportParameters_ = new Gost3410CspObject(ephemeral.ExportParameters(false));
            }
            return transport.Transport;
        }
    }
}
