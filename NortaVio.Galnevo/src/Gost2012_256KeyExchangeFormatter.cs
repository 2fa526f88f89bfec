/*
 * Builds the sender side of the exchange by wrapping a session key for the recipient whose public
 * GOST 2012 256-bit key is held, then packaging it as a GostKeyTransport or its DER encoding. Each
 * call creates a fresh ephemeral key pair and agrees a shared secret between the ephemeral private
 * key and the recipient's public key. It wraps the session key with that secret and stores the
 * ephemeral public parameters beside the wrapped key. All overloads funnel into
 * CreateKeyExchange(SymmetricAlgorithm, GostKeyWrapMethod), and a key must be set before any of
 * them is called.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using NortaVio.Galnevo.Properties;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Class providing the <see cref="AsymmetricKeyExchangeFormatter"/> thru methods and properties, providing
    /// the both encryption types as per Gost R 34.10-2012 base on
    /// the Gost3410_2012_256 class object.
    /// </summary>
    [ComVisible(true)]
    public class Gost2012_256KeyExchangeFormatter : AsymmetricKeyExchangeFormatter
    {
        /// <summary>
        /// Gost2012_256 key
        /// </summary>
        private Gost3410_2012_256 gostKey_;

        /// <summary>
        /// Empty constructor.
        /// </summary>
        public Gost2012_256KeyExchangeFormatter()
        {
            // empty constructor
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="Gost2012_256KeyExchangeFormatter"/> с ключом <paramref name="key"/>,
        /// используемым для кодирования при обмене ключами.
        /// </summary>
        /// <param name="key">Объект ассиметричного ключа ГОСТ 34.10-2012.</param>
        public Gost2012_256KeyExchangeFormatter(AsymmetricAlgorithm key)
        {
            // A non-null key that is not a Gost3410_2012_256 makes this cast throw
            // InvalidCastException. Only the key's public parameters are read later.
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            gostKey_ = (Gost3410_2012_256) key;
        }

        /// <summary>
        /// Создает данные ключа, зашифрованные целевым открытым ключом.
        /// </summary>
        /// <param name="data">Ключ, который шифруется для обмена.</param>
        /// <returns>Массив байт, содержащий данные ключа, зашифрованные для обмена.</returns>
        public override byte[] CreateKeyExchange(byte[] data)
        {
            // The raw key bytes are loaded into a temporary Gost28147 provider so they can be
            // wrapped as a symmetric algorithm. The provider is disposed only after the encoded
            // transport has been produced as a byte array.
            using (Gost28147CryptoServiceProvider symmetricKey = new Gost28147CryptoServiceProvider())
            {
                symmetricKey.Key = data;
                return CreateKeyExchangeData(symmetricKey);
            }
        }

        /// <summary>
        /// Создает данные ключа, зашифрованные целевым открытым ключом определенного типа.
        /// </summary>
        /// <param name="data">Ключ, который шифруется для обмена.</param>
        /// <param name="symAlgType">Тип <see cref="SymmetricAlgorithm"/>, используемый для шифрования данныx.</param>
        /// <returns>Массив байт, содержащий данные ключа, зашифрованные для обмена.</returns>
        public override byte[] CreateKeyExchange(byte[] data, Type symAlgType)
        {
            return CreateKeyExchange(data);
        }

        /// <summary>
        /// Создает сессионный ключ в виде объекта <see cref="GostKeyTransport"/>.
        /// </summary>
        /// <param name="alg">Объект алгоритма симметричного шифрования, на основании которого будет создан <see cref="GostKeyTransport"/></param>
        /// <returns>Объект <see cref="GostKeyTransport"/>.</returns>
        public GostKeyTransport CreateKeyExchange(SymmetricAlgorithm alg)
        {
            // The library's default wrap method is used, and it must be one of the two methods
            // accepted by the overload below.
            return CreateKeyExchange(alg, CPUtils.DefaultKeyWrapMethods);
        }

        /// <summary>
        /// Создает сессионный ключ в виде объекта <see cref="GostKeyTransport"/>.
        /// </summary>
        /// <param name="alg">Объект алгоритма симметричного шифрования, на основании которого будет создан <see cref="GostKeyTransport"/></param>
        /// <param name="wrapMethod">Алгоритм шифрования ключа <see cref="GostKeyWrapMethod"/>.</param>
        /// <returns>Объект <see cref="GostKeyTransport"/>.</returns>
        /// <exception cref="ArgumentNullException">Если значение симметричного ключа <paramref name="alg"/> == null.</exception>
        /// <exception cref="CryptographicException">Если метод шифрования ключа не поддерживается.</exception>
        public GostKeyTransport CreateKeyExchange(SymmetricAlgorithm alg, GostKeyWrapMethod wrapMethod)
        {
            if (alg == null)
            {
                throw new ArgumentNullException("alg");
            }

            // Only the two NortaVio wrap methods are accepted, and any other value is rejected
            // before any key material is created.
            if (wrapMethod != GostKeyWrapMethod.NortaVioKeyWrap && wrapMethod != GostKeyWrapMethod.NortaVio12KeyWrap)
            {
                throw new CryptographicException(
                    string.Format(Resources.Cryptography_UnsupportedWrapMethod, wrapMethod));
            }

            // Параметры сторонней открытой части ключа
            Gost3410Parameters externalPublicKeyParameters = gostKey_.ExportParameters(false);

            // This object collects the wrapped key and the ephemeral public parameters, and at the
            // end it is converted into the returned struct.
            GostKeyTransportObject transportObject = new GostKeyTransportObject();

            // A new ephemeral key pair is generated on every call, built with the recipient's
            // public parameters.
            using (Gost3410_2012_256EphemeralCryptoServiceProvider gost3410 =
                new Gost3410_2012_256EphemeralCryptoServiceProvider(externalPublicKeyParameters))
            {
                byte[] sessionEncryptedKey;

                // The secret comes from the ephemeral private key and the recipient's public key,
                // and the deformatter reaches the same secret from the recipient's private key and
                // the ephemeral public key.
                using (GostSharedSecretAlgorithm sa = gost3410.CreateAgree(externalPublicKeyParameters))
                {
                    sessionEncryptedKey = sa.Wrap(alg, wrapMethod);
                }

                GostWrappedKeyObject wrappedKey = new GostWrappedKeyObject();
                // The wrap result is stored in XML-wrapped form, and the deformatter reads it back
                // with GetXmlWrappedKey.
                wrappedKey.SetByXmlWrappedKey(sessionEncryptedKey);

                transportObject.sessionEncryptedKey_ = wrappedKey;

                transportObject.transportParameters_ = new Gost3410CspObject();
                // Exporting with false copies only the public part, so the ephemeral private key
                // is never placed in the transport. This step must happen before the ephemeral
                // provider is disposed at the end of the using block.
                transportObject.transportParameters_.Parameters = gost3410.ExportParameters(false);
            }

            // The Transport property turns the filled object into the GostKeyTransport struct
            // returned to the caller.
            return transportObject.Transport;
        }

        /// <summary>
        /// Создает сессионный ключ в виде объекта <see cref="GostKeyTransport"/>.
        /// </summary>
        /// <param name="alg">Объект алгоритма симметричного шифрования, на основании которого будет создан <see cref="GostKeyTransport"/></param>
        /// <param name="wrapMethod">Алгоритм шифрования ключа <see cref="GostKeyWrapMethod"/>.</param>
        /// <returns>Массив байт, представляющий собой объект <see cref="GostKeyTransport"/>.</returns>
        public byte[] CreateKeyExchangeData(SymmetricAlgorithm alg, GostKeyWrapMethod wrapMethod)
        {
            GostKeyTransport keyTransport = CreateKeyExchange(alg, wrapMethod);
            // Encode produces the ASN.1 DER bytes that DecryptKeyExchangeData decodes on the
            // recipient side.
            return keyTransport.Encode();
        }

        /// <summary>
        /// Создает сессионный ключ в виде объекта <see cref="GostKeyTransport"/>.
        /// </summary>
        /// <param name="alg">Объект алгоритма симметричного шифрования, на основании которого будет создан <see cref="GostKeyTransport"/></param>
        /// <returns>Массив байт, представляющий собой объект <see cref="GostKeyTransport"/>.</returns>
        public byte[] CreateKeyExchangeData(SymmetricAlgorithm alg)
        {
            GostKeyTransport keyTransport = CreateKeyExchange(alg, CPUtils.DefaultKeyWrapMethods);
            return keyTransport.Encode();
        }

        /// <summary>
        /// Устанавливает ключ <see cref="AsymmetricKeyExchangeFormatter"/>.
        /// </summary>
        /// <param name="key">Объект алгоритма асимметричного шифрования</param>
        public override void SetKey(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            // A non-null key that is not a Gost3410_2012_256 makes this cast throw
            // InvalidCastException, and the previously held key is kept.
            gostKey_ = (Gost3410_2012_256) key;
        }

        /// <inheritdoc cref="AsymmetricKeyExchangeFormatter"/>
        public override string Parameters { get { return null; } }
    }
}
