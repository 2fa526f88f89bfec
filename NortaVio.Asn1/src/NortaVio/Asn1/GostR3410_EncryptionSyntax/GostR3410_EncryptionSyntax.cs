/*
 * Defines the key wrap parameters of RFC 4357 and the key transport structures of RFC 4490 4.2.1:
 * a session key encrypted under GOST 28147-89 together with the parameters the recipient needs to
 * unwrap it (the parameter set, the sender's ephemeral public key and the UKM). Decode matches the
 * components in order and throws when a required one is missing or a size is wrong; Encode writes
 * them last to first because the encode buffer fills from its end. [0] IMPLICIT components replace
 * the SEQUENCE tag of their type, so they are decoded and encoded with explicitTagging false.
 */
using Com.Objsys.Asn1.Runtime;
using NortaVio.Asn1.Gost28147_89_EncryptionSyntax;
using NortaVio.Asn1.PKIX1Explicit88;

namespace NortaVio.Asn1.GostR3410_EncryptionSyntax
{

  /// <summary>
  /// A SEQUENCE of the encryption parameter set and an optional 8-octet UKM.
  /// </summary>
  public class Gost28147_89_KeyWrapParameters : Asn1Type 
  {
    public Gost28147_89_ParamSet encryptionParamSet;
    public Asn1OctetString ukm;
    public Gost28147_89_KeyWrapParameters() {}
    public Gost28147_89_KeyWrapParameters (Gost28147_89_ParamSet encryptionParamSet_, Asn1OctetString ukm_) {
      encryptionParamSet = encryptionParamSet_;
      ukm = ukm_;
    }
    public Gost28147_89_KeyWrapParameters (int[] encryptionParamSet_, byte[] ukm_) {
      encryptionParamSet =new Gost28147_89_ParamSet(encryptionParamSet_);
      ukm =new Asn1OctetString(ukm_);
    }
    public void Init() {
      encryptionParamSet = null;
      ukm = null;
    }
    public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
    {
      int vlen = explicitTagging ? MatchTag (buffer, Asn1Tag.SEQUENCE) : implicitLength;

      Init ();
      Asn1BerDecodeContext context = new Asn1BerDecodeContext (buffer, vlen);
      IntHolder elemLen = new IntHolder ();
      if (context.MatchElemTag ((short)0, (short)0, 6, elemLen, false)) {
        encryptionParamSet = new Gost28147_89_ParamSet();
        encryptionParamSet.Decode (buffer, true, elemLen.mValue);
      }
      else {
        throw new Asn1MissingRequiredException (buffer);
      }
      if (context.MatchElemTag ((short)0, (short)0, 4, elemLen, false)) {
        ukm = new Asn1OctetString();
        ukm.Decode (buffer, true, elemLen.mValue);
        if (ukm.Length != 8) {
          throw new Asn1ConsVioException ("ukm.Length", ukm.Length);
        }
      }
    }
    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int total = 0;
      int encodeLen;

      if (ukm != null) {
        if (ukm.Length != 8) {
          throw new Asn1ConsVioException ("ukm.Length", ukm.Length);
        }
        encodeLen = ukm.Encode (buffer, true);
        total += encodeLen;
      }

      encodeLen = encryptionParamSet.Encode (buffer, true);
      total += encodeLen;
  
      if (explicitTagging) {
        total += buffer.EncodeTagAndLength (Asn1Tag.SEQUENCE, total);
      }
  
      return total;
    }
  }

  /// <summary>
  /// A SEQUENCE of the encryption parameter set, the sender's ephemeral public key under [0]
  /// IMPLICIT (optional) and the 8-octet UKM.
  /// </summary>
  public class GostR3410_TransportParameters : Asn1Type 
  {
    public Gost28147_89_ParamSet encryptionParamSet;
    public SubjectPublicKeyInfo ephemeralPublicKey;
    public Asn1OctetString ukm;
    public GostR3410_TransportParameters() {}
    public GostR3410_TransportParameters (Gost28147_89_ParamSet encryptionParamSet_, SubjectPublicKeyInfo ephemeralPublicKey_, Asn1OctetString ukm_) {
      encryptionParamSet = encryptionParamSet_;
      ephemeralPublicKey = ephemeralPublicKey_;
      ukm = ukm_;
    }
    public GostR3410_TransportParameters (int[] encryptionParamSet_, SubjectPublicKeyInfo ephemeralPublicKey_, byte[] ukm_) {
      encryptionParamSet =new Gost28147_89_ParamSet(encryptionParamSet_);
      ephemeralPublicKey = ephemeralPublicKey_;
      ukm =new Asn1OctetString(ukm_);
    }
    public void Init() {
      encryptionParamSet = null;
      ephemeralPublicKey = null;
      ukm = null;
    }
    public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
    {
      int vlen = explicitTagging ? MatchTag (buffer, Asn1Tag.SEQUENCE) : implicitLength;

      Init ();
      Asn1BerDecodeContext context = new Asn1BerDecodeContext (buffer, vlen);
      IntHolder elemLen = new IntHolder ();
      if (context.MatchElemTag ((short)0, (short)0, 6, elemLen, false)) {
        encryptionParamSet = new Gost28147_89_ParamSet();
        encryptionParamSet.Decode (buffer, true, elemLen.mValue);
      }
      else {
        throw new Asn1MissingRequiredException (buffer);
      }
      if (context.MatchElemTag ((short)0x80, (short)0x20, 0, elemLen, true)) {
        ephemeralPublicKey = new SubjectPublicKeyInfo();
        ephemeralPublicKey.Decode (buffer, false, elemLen.mValue);
      }
      if (context.MatchElemTag ((short)0, (short)0, 4, elemLen, false)) {
        ukm = new Asn1OctetString();
        ukm.Decode (buffer, true, elemLen.mValue);
        if (ukm.Length != 8) {
          throw new Asn1ConsVioException ("ukm.Length", ukm.Length);
        }
      }
      else {
        throw new Asn1MissingRequiredException (buffer);
      }
    }
    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int total = 0;
      int encodeLen;

      if (ukm.Length != 8) {
        throw new Asn1ConsVioException ("ukm.Length", ukm.Length);
      }
      encodeLen = ukm.Encode (buffer, true);
      total += encodeLen;

      if (ephemeralPublicKey != null) {
        encodeLen = ephemeralPublicKey.Encode (buffer, false);
        total += encodeLen;
        total += buffer.EncodeTagAndLength ((short)0x80, (short)0x20, 0, encodeLen);
      }

      encodeLen = encryptionParamSet.Encode (buffer, true);
      total += encodeLen;
  
      if (explicitTagging) {
        total += buffer.EncodeTagAndLength (Asn1Tag.SEQUENCE, total);
      }
  
      return total;
    }
  }

  /// <summary>
  /// GostR3410-KeyTransport: the encrypted session key and, under [0] IMPLICIT (optional), the
  /// transport parameters.
  /// </summary>
  public class GostR3410_KeyTransport : Asn1Type 
  {
    public Gost28147_89_EncryptedKey sessionEncryptedKey;
    public GostR3410_TransportParameters transportParameters;
    public GostR3410_KeyTransport() {}
    public GostR3410_KeyTransport (Gost28147_89_EncryptedKey sessionEncryptedKey_, GostR3410_TransportParameters transportParameters_) {
      sessionEncryptedKey = sessionEncryptedKey_;
      transportParameters = transportParameters_;
    }
    public void Init() {
      sessionEncryptedKey = null;
      transportParameters = null;
    }
    public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
    {
      int vlen = explicitTagging ? MatchTag (buffer, Asn1Tag.SEQUENCE) : implicitLength;

      Init ();
      Asn1BerDecodeContext context = new Asn1BerDecodeContext (buffer, vlen);
      IntHolder elemLen = new IntHolder ();
      if (context.MatchElemTag ((short)0, (short)0x20, 16, elemLen, false)) {
        sessionEncryptedKey = new Gost28147_89_EncryptedKey();
        sessionEncryptedKey.Decode (buffer, true, elemLen.mValue);
      }
      else {
        throw new Asn1MissingRequiredException (buffer);
      }
      if (context.MatchElemTag ((short)0x80, (short)0x20, 0, elemLen, true)) {
        transportParameters = new GostR3410_TransportParameters();
        transportParameters.Decode (buffer, false, elemLen.mValue);
      }
    }
    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int total = 0;
      int encodeLen;

      if (transportParameters != null) {
        encodeLen = transportParameters.Encode (buffer, false);
        total += encodeLen;
        total += buffer.EncodeTagAndLength ((short)0x80, (short)0x20, 0, encodeLen);
      }

      encodeLen = sessionEncryptedKey.Encode (buffer, true);
      total += encodeLen;
  
      if (explicitTagging) {
        total += buffer.EncodeTagAndLength (Asn1Tag.SEQUENCE, total);
      }
  
      return total;
    }
  }

}
