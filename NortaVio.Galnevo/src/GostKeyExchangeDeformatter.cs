/*
 * Turns an encoded GOST key-exchange message back into the session key it carries. The byte-array
 * entry points decode the message into a GostKeyTransport and pass it to the transport overload.
 * That overload builds a shared-secret agreement from the stored Gost3410 key and the sender's
 * transport parameters, then unwraps the encrypted session key with
 * GostKeyWrapMethod.NortaVioKeyWrap. A key must be set through the key constructor or SetKey
 * before any decryption call.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using NortaVio.Galnevo.Properties;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Implements Gost Key Exchange Deformatter
    /// </summary>
    [ComVisible (true)]
    public class GostKeyExchangeDeformatter : AsymmetricKeyExchangeDeformatter
    {
        /// <summary>
        /// Recipient key used to build the key agreement; it is null until the key constructor or
        /// SetKey sets it.
        /// </summary>
        private Gost3410 gostKey_;

        /// <summary>
        /// Creates a new instance of the GostKeyExchangeDeformatter class.
        /// </summary>
        public GostKeyExchangeDeformatter()
        {
        }

        /// <summary>
        /// Creates a new instance of the GostKeyExchangeDeformatter class.
        /// </summary>
        /// <param name="key">The asymmetric algorithm to be used as the key exchange key.</param>
        public GostKeyExchangeDeformatter(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            // This is a direct cast, so a key that is not a Gost3410 fails here with an
            // InvalidCastException, whereas SetKey reports the same case as a
            // CryptographicException.
            gostKey_ = (Gost3410)key;
        }

        public override byte[] DecryptKeyExchange(byte[] rgb)
        {
            if (rgb == null)
            {
                throw new ArgumentNullException("rgb");
            }

            // Only the raw key bytes of the unwrapped symmetric algorithm are returned; callers
            // who need the algorithm object itself can call DecryptKeyExchangeData instead.
            SymmetricAlgorithm symmetricKey = DecryptKeyExchangeData(rgb);

            return symmetricKey.Key;
        }

        /// <summary>
        /// Метод используется, если известен объект, производящий обмен.
        /// </summary>
        /// <param name="transport">Объект, содержащий данные о ключах.</param>
        public SymmetricAlgorithm DecryptKeyExchange(GostKeyTransport transport)
        {
            // Устанавливаем ключ согласования
            using (GostSharedSecretAlgorithm secretKey = gostKey_.CreateAgree(transport.TransportParameters))
            {
                // Расшифровываем сессионный ключ.
                return secretKey.Unwrap(
                    transport.SessionEncryptedKey.GetXmlWrappedKey(),
                    GostKeyWrapMethod.NortaVioKeyWrap);
            }
        }

        public SymmetricAlgorithm DecryptKeyExchangeData(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            // Создаем объект для обмена.
            GostKeyTransport gostKeyTransport = new GostKeyTransport();

            // Декодируем сообщение.
            gostKeyTransport.Decode(data);

            // Decoding and unwrapping are kept apart, so callers who already hold a decoded
            // GostKeyTransport can go straight to the transport overload.
            return DecryptKeyExchange(gostKeyTransport);
        }

        public override void SetKey(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            Gost3410 gostKey = key as Gost3410;
            if (gostKey == null)
            {
                throw new CryptographicException
                    (Resources.Cryptography_Assymmetric_GOST3410_2001);
            }
            // Replaces any key set earlier; the next decryption uses this one.
            gostKey_ = gostKey;
        }

        /// <summary>
        /// Получает или задает параметры для формата обмена ключами.
        /// </summary>
        public override string Parameters
        {
            get
            {
                // По смыслу, Parameters - это информация, которую надо записывать в гостовский сертификат.
                return null;
            }
            set
            {
            }
        }
    }
}
