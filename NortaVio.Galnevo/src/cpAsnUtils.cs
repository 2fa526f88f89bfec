using System;
using System.Linq;
using System.Security.Cryptography;
using Com.Objsys.Asn1.Runtime;
using NortaVio.Asn1.Gost28147_89_EncryptionSyntax;
using NortaVio.Asn1.GostR3410_2001_PKISyntax;
using NortaVio.Asn1.GostR3410_EncryptionSyntax;
using NortaVio.Asn1.GostR3411_94_DigestSyntax;
using NortaVio.Asn1.PKIX1Explicit88;
using NortaVio.Galnevo.Properties;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Кодирование и декодирование ASN.1 DER структур ГОСТ (классы NortaVio.Asn1): параметры
    /// открытого ключа, параметры блоба ГОСТ 28147-89, транспорт ключа (RFC 4490).
    /// </summary>
    internal static class cpAsnUtils
    {
        internal static byte[] EncodeParameters(Gost3410CspObject cspObject, CPCspAlgorithmType alg)
        {
            return Encode(PublicKeyParameters(cspObject));
        }

        internal static void DecodeParameters(byte[] data, Gost3410CspObject cspObject, CPCspAlgorithmType alg)
        {
            GostR3410_2001_PublicKeyParameters parameters = new GostR3410_2001_PublicKeyParameters();
            Decode(parameters, data);
            SetParameters(cspObject, parameters);
        }

        internal static byte[] EncodeGost28147_89_BlobParameters(string encryptionParamSet)
        {
            return Encode(new Gost28147_89_BlobParameters(ToOid(encryptionParamSet)));
        }

        internal static string DecodeGost28147_89_BlobParameters(byte[] data)
        {
            Gost28147_89_BlobParameters parameters = new Gost28147_89_BlobParameters();
            Decode(parameters, data);
            return ToString(parameters.encryptionParamSet);
        }

        /// <summary>
        /// Открытый ключ из OCTET STRING (содержимое BIT STRING SubjectPublicKeyInfo).
        /// </summary>
        internal static byte[] DecodePublicKey(byte[] data)
        {
            GostR3410_2001_PublicKey key = new GostR3410_2001_PublicKey();
            Decode(key, data);
            return key.mValue;
        }

        internal static byte[] EncodeGostKeyTransport(GostKeyTransportObject transport)
        {
            GostWrappedKeyObject wrapped = transport.sessionEncryptedKey_;
            Gost3410CspObject ephemeral = transport.transportParameters_;
            byte[] publicKey = Encode(new GostR3410_2001_PublicKey(ephemeral.publicKey_));
            SubjectPublicKeyInfo keyInfo = new SubjectPublicKeyInfo(
                new AlgorithmIdentifier(new Asn1ObjectIdentifier(ToOid(KeyAlgorithm(ephemeral))),
                    OpenType(Encode(PublicKeyParameters(ephemeral)))),
                new Asn1BitString(publicKey.Length * 8, publicKey));
            string encryptionParamSet = ephemeral.encryptionParamSet_ ?? wrapped.encryptionParamSet_;
            return Encode(new GostR3410_KeyTransport(
                new Gost28147_89_EncryptedKey(wrapped.encryptedKey_, wrapped.mac_),
                new GostR3410_TransportParameters(ToOid(encryptionParamSet), keyInfo, wrapped.ukm_)));
        }

        internal static void DecodeGostKeyTransport(byte[] data, GostKeyTransportObject transport)
        {
            GostR3410_KeyTransport keyTransport = new GostR3410_KeyTransport();
            Decode(keyTransport, data);
            GostR3410_TransportParameters parameters = keyTransport.transportParameters;
            if (parameters == null || parameters.ephemeralPublicKey == null)
                throw new CryptographicException(Resources.Cryptography_ASN1_DecodeWithException);
            GostWrappedKeyObject wrapped = new GostWrappedKeyObject();
            wrapped.encryptedKey_ = keyTransport.sessionEncryptedKey.encryptedKey.mValue;
            wrapped.mac_ = keyTransport.sessionEncryptedKey.macKey.mValue;
            wrapped.ukm_ = parameters.ukm.mValue;
            wrapped.encryptionParamSet_ = ToString(parameters.encryptionParamSet);
            Gost3410CspObject ephemeral = new Gost3410CspObject();
            DecodeParameters(((Asn1OpenType)parameters.ephemeralPublicKey.algorithm.parameters).mValue, ephemeral, CPCspAlgorithmType.Gost2001);
            ephemeral.encryptionParamSet_ = ephemeral.encryptionParamSet_ ?? wrapped.encryptionParamSet_;
            ephemeral.publicKey_ = DecodePublicKey(parameters.ephemeralPublicKey.subjectPublicKey.mValue);
            transport.sessionEncryptedKey_ = wrapped;
            transport.transportParameters_ = ephemeral;
        }

        private static GostR3410_2001_PublicKeyParameters PublicKeyParameters(Gost3410CspObject cspObject)
        {
            GostR3410_2001_PublicKeyParameters parameters = new GostR3410_2001_PublicKeyParameters(
                ToOid(cspObject.publicKeyParamSet_), ToOid(cspObject.digestParamSet_));
            if (cspObject.encryptionParamSet_ != null)
                parameters.encryptionParamSet = new Gost28147_89_ParamSet(ToOid(cspObject.encryptionParamSet_));
            return parameters;
        }

        private static void SetParameters(Gost3410CspObject cspObject, GostR3410_2001_PublicKeyParameters parameters)
        {
            cspObject.publicKeyParamSet_ = ToString(parameters.publicKeyParamSet);
            cspObject.digestParamSet_ = ToString(parameters.digestParamSet);
            cspObject.encryptionParamSet_ = parameters.encryptionParamSet == null ? null : ToString(parameters.encryptionParamSet);
        }

        /// <summary>
        /// OID алгоритма ключа по набору параметров хэширования.
        /// </summary>
        private static string KeyAlgorithm(Gost3410CspObject cspObject)
        {
            switch (cspObject.digestParamSet_)
            {
                case "1.2.643.7.1.1.2.2": return "1.2.643.7.1.1.1.1";
                case "1.2.643.7.1.1.2.3": return "1.2.643.7.1.1.1.2";
                default: return "1.2.643.2.2.19";
            }
        }

        private static Asn1OpenType OpenType(byte[] encoded)
        {
            Asn1OpenType open = new Asn1OpenType();
            open.mValue = encoded;
            return open;
        }

        private static byte[] Encode(Asn1Type value)
        {
            try
            {
                Asn1BerEncodeBuffer buffer = new Asn1BerEncodeBuffer();
                value.Encode(buffer, true);
                return buffer.MsgCopy;
            }
            catch (Asn1Exception e)
            {
                throw new CryptographicException(Resources.Cryptography_ASN1_EncodeWithException, e);
            }
        }

        private static void Decode(Asn1Type value, byte[] data)
        {
            try
            {
                value.Decode(new Asn1BerDecodeBuffer(data), true, 0);
            }
            catch (Asn1Exception e)
            {
                throw new CryptographicException(Resources.Cryptography_ASN1_DecodeWithException, e);
            }
        }

        private static int[] ToOid(string oid)
        {
            if (oid == null)
                throw new CryptographicException(Resources.Cryptography_MissingOID);
            return oid.Split('.').Select(int.Parse).ToArray();
        }

        private static string ToString(Asn1ObjectIdentifier oid)
        {
            return string.Join(".", oid.mValue);
        }
    }
}
