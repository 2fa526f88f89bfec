/*
 * Holds a wrapped session key together with the sender's public parameters, and converts the pair
 * to and from ASN.1 DER. Both Encode and Decode go through a GostKeyTransportObject helper rather
 * than handling the bytes directly.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Структура содержит закодированные открытые параметры отправителя и сессионный ключ.
    /// </summary>
    /// <remarks>
    /// Равносильно SEQUENCE { SessionEncryptedKey <see cref="GostWrappedKey"/>, TransportParameters <see cref="Gost3410Parameters"/> } в ASN.1 нотации.
    /// </remarks>
    [Serializable]
    [ComVisible(true)]
    public struct GostKeyTransport
    {
        /// <summary>
        /// Закодированное значение симметричного ключа <see cref="GostWrappedKey"/>.
        /// </summary>
        public GostWrappedKey SessionEncryptedKey;

        /// <summary>
        /// Открытые параметры <see cref="Gost3410Parameters"/>, используемые для вычисления общего секрета.
        /// </summary>
        public Gost3410Parameters TransportParameters;

        /// <summary>
        /// Кодирует текущий объект <see cref="GostKeyTransport"/> в формате ASN.1 DER.
        /// </summary>
        /// <returns>Закодированный массив байт на основании объекта <see cref="GostKeyTransport"/>.</returns>
        public byte[] Encode()
        {
            GostKeyTransportObject obj = new GostKeyTransportObject();
            obj.Transport = this;

            return cpAsnUtils.EncodeGostKeyTransport(obj);
        }

        /// <summary>
        /// Декодирует данные в формате ASN.1 DER
        /// </summary>
        /// <param name="data">Закодированное представление объекта <see cref="GostKeyTransport"/>.</param>
        public void Decode(byte[] data)
        {
            GostKeyTransportObject obj = new GostKeyTransportObject();
            // The decoder fills the helper object from the bytes, and its Transport property then
            // reads them out as a struct.
            cpAsnUtils.DecodeGostKeyTransport(data, obj);
            // Assigning to this replaces every field of the struct, so Decode must be called on a
            // variable, as the deformatter does with a local. Calling it on a copy leaves the
            // original value unchanged.
            this = obj.Transport;
        }
    }
}
