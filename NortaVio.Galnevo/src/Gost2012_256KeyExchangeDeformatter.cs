/*
 * Recovers a symmetric session key on the recipient side from a DER-encoded key transport. The
 * bytes are decoded into a GostKeyTransport, and the sender's ephemeral public parameters inside
 * it are combined with the held private GOST 2012 256-bit key to form a shared secret. That secret
 * then unwraps the session key. A key must be supplied through the constructor or SetKey before
 * any decryption call, because every path uses gostKey_.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using NortaVio.Galnevo.Properties;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Класс предоставляет возможность <see cref="System.Security.Cryptography.AsymmetricKeyExchangeDeformatter"/>
    /// через методы и свойства, а также обеспечивает расшифрование ключей обмена по ГОСТ Р 34.10-2012
    /// на основе объекта класса Gost3410_2012_256.
    /// </summary>
    [ComVisible(true)]
    public class Gost2012_256KeyExchangeDeformatter : AsymmetricKeyExchangeDeformatter
    {
        /// <summary>
        /// Ключ ГОСТ Р 34.10-2012 256.
        /// </summary>
        private Gost3410_2012_256 gostKey_;

        /// <summary>
        /// Пустой конструктор.
        /// </summary>
        public Gost2012_256KeyExchangeDeformatter()
        {
            // empty constructor
        }

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="Gost2012_256KeyExchangeDeformatter"/> с ключом <paramref name="key"/>,
        /// используемым для декодирования.
        /// </summary>
        /// <param name="key">Объект ассиметричного ключа ГОСТ.</param>
        public Gost2012_256KeyExchangeDeformatter(AsymmetricAlgorithm key)
        {
            // Besides the null check, a non-null key that is not a Gost3410_2012_256 makes the
            // cast below throw InvalidCastException.
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            gostKey_ = (Gost3410_2012_256) key;
        }

        /// <summary>
        /// Расшифровывает данные ключа симметрического алгоритма шифрования.
        /// </summary>
        /// <param name="rgb">Данные, которые должны быть расшифрованы.</param>
        /// <returns>Массив байт, содержащий расшифрованные данные.</returns>
        public override byte[] DecryptKeyExchange(byte[] rgb)
        {
            if (rgb == null)
            {
                throw new ArgumentNullException("rgb");
            }

            // Decoding, agreement and unwrapping all happen in DecryptKeyExchangeData, and only
            // the raw key bytes of the resulting symmetric algorithm are returned.
            SymmetricAlgorithm symm = DecryptKeyExchangeData(rgb);

            return symm.Key;
        }

        /// <summary>
        /// Расшифровывает симметричный ключ по данным <see cref="GostKeyTransport"/>.
        /// </summary>
        /// <param name="transport">Сессионный ключ в формате <see cref="GostKeyTransport"/>.</param>
        /// <returns>Объект расшифрованного симметричного ключа.</returns>
        public SymmetricAlgorithm DecryptKeyExchange(GostKeyTransport transport)
        {
            // The agreement pairs the held private key with the sender's ephemeral public
            // parameters. The sender computed the same secret from its ephemeral private key and
            // this key's public part, so both sides derive the same wrapping key.
            using (GostSharedSecretAlgorithm sa = gostKey_.CreateAgree(transport.TransportParameters))
            {
                // The wrapped bytes are read back in the XML-wrapped form the sender stored them in.
                // They are always unwrapped with NortaVio12KeyWrap, so the sender must have wrapped
                // with that method.
                return sa.Unwrap(transport.SessionEncryptedKey.GetXmlWrappedKey(), GostKeyWrapMethod.NortaVio12KeyWrap);
            }
        }

        /// <summary>
        /// Расшифровывает симметричный ключ по данным, закодированным <paramref name="data"/>.
        /// </summary>
        /// <param name="data">Массив байт, представляющий собой ключ <see cref="GostKeyTransport"/>.</param>
        /// <returns>Объект расшифрованного симметричного ключа.</returns>
        public SymmetricAlgorithm DecryptKeyExchangeData(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            GostKeyTransport transport = new GostKeyTransport();
            // Decode fills this local struct in place by replacing its fields, so the transport
            // passed on holds the decoded key and parameters.
            transport.Decode(data);

            return DecryptKeyExchange(transport);
        }

        /// <summary>
        /// Устанавливает ассиметричный ключ.
        /// </summary>
        /// <param name="key">Объект <see cref="AsymmetricAlgorithm"/>.</param>
        public override void SetKey(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            // The as-cast lets a wrong key type be reported as a CryptographicException, and the
            // previously held key stays unchanged in that case.
            Gost3410_2012_256 gostKey = key as Gost3410_2012_256;
            if (gostKey == null)
            {
                throw new CryptographicException(Resources.Cryptography_Assymmetric_GOST3410_2012_256);
            }

            gostKey_ = gostKey;
        }

        /// <inheritdoc cref="AsymmetricKeyExchangeDeformatter"/>
        public override string Parameters
        {
            // No parameter string is exposed, and assigned values are discarded.
            get { return null; }
            set { }
        }
    }
}
