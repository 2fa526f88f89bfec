/*
 * Defines the GOST R 34.10-2001 public key structures of RFC 4491: the parameters SEQUENCE carried
 * in the AlgorithmIdentifier of a SubjectPublicKeyInfo, and the public key, an OCTET STRING whose
 * encoding is the contents of the SubjectPublicKeyInfo's BIT STRING. Decode matches the components
 * in order and throws when a required one is missing; Encode writes them last to first because the
 * encode buffer fills from its end.
 */
using Com.Objsys.Asn1.Runtime;
using NortaVio.Asn1.GostR3411_94_DigestSyntax;
using NortaVio.Asn1.Gost28147_89_EncryptionSyntax;

namespace NortaVio.Asn1.GostR3410_2001_PKISyntax
{

  /// <summary>
  /// A SEQUENCE of three object identifiers, the last optional: the public key parameter set, the
  /// digest parameter set and the encryption parameter set.
  /// </summary>
  public class GostR3410_2001_PublicKeyParameters : Asn1Type 
  {
    public Asn1ObjectIdentifier publicKeyParamSet;
    public GostR3411_94_DigestParameters digestParamSet;
    public Gost28147_89_ParamSet encryptionParamSet;
    public GostR3410_2001_PublicKeyParameters() {}
    public GostR3410_2001_PublicKeyParameters (Asn1ObjectIdentifier publicKeyParamSet_, GostR3411_94_DigestParameters digestParamSet_, Gost28147_89_ParamSet encryptionParamSet_) {
      publicKeyParamSet = publicKeyParamSet_;
      digestParamSet = digestParamSet_;
      encryptionParamSet = encryptionParamSet_;
    }
    public GostR3410_2001_PublicKeyParameters (int[] publicKeyParamSet_, int[] digestParamSet_, int[] encryptionParamSet_) {
      publicKeyParamSet =new Asn1ObjectIdentifier(publicKeyParamSet_);
      digestParamSet =new GostR3411_94_DigestParameters(digestParamSet_);
      encryptionParamSet =new Gost28147_89_ParamSet(encryptionParamSet_);
    }
    public GostR3410_2001_PublicKeyParameters (int[] publicKeyParamSet_, int[] digestParamSet_) {
      publicKeyParamSet =new Asn1ObjectIdentifier(publicKeyParamSet_);
      digestParamSet =new GostR3411_94_DigestParameters(digestParamSet_);
    }
    public void Init() {
      publicKeyParamSet = null;
      digestParamSet = null;
      encryptionParamSet = null;
    }
    public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
    {
      int vlen = explicitTagging ? MatchTag (buffer, Asn1Tag.SEQUENCE) : implicitLength;

      Init ();
      Asn1BerDecodeContext context = new Asn1BerDecodeContext (buffer, vlen);
      IntHolder elemLen = new IntHolder ();
      // All three are OBJECT IDENTIFIERs (universal tag 6), so only their position tells them apart.
      if (context.MatchElemTag ((short)0, (short)0, 6, elemLen, false)) {
        publicKeyParamSet = new Asn1ObjectIdentifier();
        publicKeyParamSet.Decode (buffer, true, elemLen.mValue);
      }
      else {
        throw new Asn1MissingRequiredException (buffer);
      }
      if (context.MatchElemTag ((short)0, (short)0, 6, elemLen, false)) {
        digestParamSet = new GostR3411_94_DigestParameters();
        digestParamSet.Decode (buffer, true, elemLen.mValue);
      }
      else {
        throw new Asn1MissingRequiredException (buffer);
      }
      if (context.MatchElemTag ((short)0, (short)0, 6, elemLen, false)) {
        encryptionParamSet = new Gost28147_89_ParamSet();
        encryptionParamSet.Decode (buffer, true, elemLen.mValue);
      }
    }
    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int total = 0;
      int encodeLen;

      if (encryptionParamSet != null) {
        encodeLen = encryptionParamSet.Encode (buffer, true);
        total += encodeLen;
      }

      encodeLen = digestParamSet.Encode (buffer, true);
      total += encodeLen;

      encodeLen = publicKeyParamSet.Encode (buffer, true);
      total += encodeLen;
  
      if (explicitTagging) {
        total += buffer.EncodeTagAndLength (Asn1Tag.SEQUENCE, total);
      }
  
      return total;
    }
  }

  /// <summary>
  /// The public key as an OCTET STRING: 64 octets for 2001 and 2012-256 keys, 128 for 2012-512, so
  /// no size is enforced.
  /// </summary>
  public class GostR3410_2001_PublicKey : Asn1OctetString
  {
    public GostR3410_2001_PublicKey() : base() {}

    public GostR3410_2001_PublicKey(byte[] data) : base(data) {}
  }

  public class _GostR3410_2001_PKISyntaxValues
  {
    public static readonly int[] id_GostR3410_2001 = new int[]{1, 2, 643, 2, 2, 19};
  }

}
