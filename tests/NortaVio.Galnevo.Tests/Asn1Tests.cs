using System.Linq;
using Com.Objsys.Asn1.Runtime;
using NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions;
using NortaVio.Asn1.Gost28147_89_EncryptionSyntax;
using NortaVio.Asn1.GostR3410_2001_PKISyntax;
using NortaVio.Asn1.GostR3410_EncryptionSyntax;
using NortaVio.Asn1.PKIX1Explicit88;
using Xunit;
using Bc = Org.BouncyCastle.Asn1;

namespace NortaVio.Galnevo.Tests
{
    /// <summary>
    /// NortaVio.Asn1's generated classes on the ASN.1 runtime stand-in, checked against DER built with
    /// BouncyCastle in the layouts of RFC 4491 and RFC 4490.
    /// </summary>
    public class Asn1Tests
    {
        // GOST R 34.10-2001 parameter set A, GOST R 34.11-94 parameter set, GOST 28147-89 parameter set A.
        private static readonly int[] PublicKeyParamSet = { 1, 2, 643, 2, 2, 35, 1 };
        private static readonly int[] DigestParamSet = { 1, 2, 643, 2, 2, 30, 1 };
        private static readonly int[] EncryptionParamSet = { 1, 2, 643, 2, 2, 31, 1 };

        private static byte[] Der(Asn1Type value)
        {
            var buffer = new Asn1BerEncodeBuffer();
            value.Encode(buffer, true);
            return buffer.MsgCopy;
        }

        private static T Decode<T>(byte[] der) where T : Asn1Type, new()
        {
            var value = new T();
            value.Decode(new Asn1BerDecodeBuffer(der), true, 0);
            return value;
        }

        private static Bc.DerObjectIdentifier Oid(int[] arcs) { return new Bc.DerObjectIdentifier(string.Join(".", arcs)); }

        private static byte[] Bytes(int count, int first) { return Enumerable.Range(first, count).Select(i => (byte)i).ToArray(); }

        [Fact]
        public void PublicKeyParametersEncodeToTheRfcDerAndDecodeBack()
        {
            byte[] der = Der(new GostR3410_2001_PublicKeyParameters(PublicKeyParamSet, DigestParamSet, EncryptionParamSet));

            Assert.Equal(new Bc.DerSequence(Oid(PublicKeyParamSet), Oid(DigestParamSet), Oid(EncryptionParamSet)).GetEncoded(), der);
            var decoded = Decode<GostR3410_2001_PublicKeyParameters>(der);
            Assert.Equal(PublicKeyParamSet, decoded.publicKeyParamSet.mValue);
            Assert.Equal(DigestParamSet, decoded.digestParamSet.mValue);
            Assert.Equal(EncryptionParamSet, decoded.encryptionParamSet.mValue);
            Assert.Null(Decode<GostR3410_2001_PublicKeyParameters>(
                Der(new GostR3410_2001_PublicKeyParameters(PublicKeyParamSet, DigestParamSet))).encryptionParamSet);
        }

        [Fact]
        public void KeyTransportEncodesToTheRfc4490DerAndDecodesBack()
        {
            byte[] key = Bytes(32, 0x70), mac = Bytes(4, 1), ukm = Bytes(8, 0xF0), publicKey = Bytes(64, 0x40);
            byte[] publicKeyDer = Der(new GostR3410_2001_PublicKey(publicKey));
            int[] algorithm = _GostR3410_2001_PKISyntaxValues.id_GostR3410_2001;
            var transport = new GostR3410_KeyTransport(
                new Gost28147_89_EncryptedKey(key, mac),
                new GostR3410_TransportParameters(EncryptionParamSet,
                    new SubjectPublicKeyInfo(
                        new AlgorithmIdentifier(algorithm, new GostR3410_2001_PublicKeyParameters(PublicKeyParamSet, DigestParamSet)),
                        new Asn1BitString(publicKeyDer.Length * 8, publicKeyDer)),
                    ukm));

            byte[] der = Der(transport);

            var expected = new Bc.DerSequence(
                new Bc.DerSequence(new Bc.DerOctetString(key), new Bc.DerOctetString(mac)),
                new Bc.DerTaggedObject(false, 0, new Bc.DerSequence(
                    Oid(EncryptionParamSet),
                    new Bc.DerTaggedObject(false, 0, new Bc.DerSequence(
                        new Bc.DerSequence(Oid(algorithm), new Bc.DerSequence(Oid(PublicKeyParamSet), Oid(DigestParamSet))),
                        new Bc.DerBitString(new Bc.DerOctetString(publicKey).GetEncoded()))),
                    new Bc.DerOctetString(ukm))));
            Assert.Equal(expected.GetEncoded(), der);

            var decoded = Decode<GostR3410_KeyTransport>(der);
            Assert.Equal(key, decoded.sessionEncryptedKey.encryptedKey.mValue);
            Assert.Null(decoded.sessionEncryptedKey.maskKey);
            Assert.Equal(mac, decoded.sessionEncryptedKey.macKey.mValue);
            GostR3410_TransportParameters parameters = decoded.transportParameters;
            Assert.Equal(EncryptionParamSet, parameters.encryptionParamSet.mValue);
            Assert.Equal(ukm, parameters.ukm.mValue);
            AlgorithmIdentifier decodedAlgorithm = parameters.ephemeralPublicKey.algorithm;
            Assert.Equal(algorithm, decodedAlgorithm.algorithm.mValue);
            Assert.Equal(PublicKeyParamSet, Decode<GostR3410_2001_PublicKeyParameters>(
                ((Asn1OpenType)decodedAlgorithm.parameters).mValue).publicKeyParamSet.mValue);
            Assert.Equal(publicKey, Decode<GostR3410_2001_PublicKey>(parameters.ephemeralPublicKey.subjectPublicKey.mValue).mValue);
        }

        [Fact]
        public void TruncatedOrMistaggedInputFailsWithTheDecodeException()
        {
            byte[] der = Der(new GostR3410_KeyTransport(new Gost28147_89_EncryptedKey(Bytes(32, 0), Bytes(4, 0)), null));
            byte[] outerSet = (byte[])der.Clone(), innerBitString = (byte[])der.Clone();
            outerSet[0] = 0x31;
            innerBitString[4] = 0x03;

            Assert.ThrowsAny<Asn1Exception>(() => Decode<GostR3410_KeyTransport>(der.Take(der.Length - 1).ToArray()));
            Assert.ThrowsAny<Asn1Exception>(() => Decode<GostR3410_KeyTransport>(outerSet));
            Assert.ThrowsAny<Asn1Exception>(() => Decode<GostR3410_KeyTransport>(innerBitString));
        }
    }
}
