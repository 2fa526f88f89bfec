/*
 * Encodes and decodes a wrapped key as an ASN.1 SEQUENCE of the encrypted key followed by its wrap
 * parameters, both required. Decode reads them in that order, and Encode writes them in reverse
 * because the BER encode buffer fills from its end.
 */
using Com.Objsys.Asn1.Runtime;
using NortaVio.Asn1.GostR3410_EncryptionSyntax;
using NortaVio.Asn1.Gost28147_89_EncryptionSyntax;
namespace NortaVio.Asn1.Gost_xmldsig {
public class GostR3410_KeyWrap : Asn1Type {

  public Gost28147_89_EncryptedKey encryptedKey;
  public Gost28147_89_KeyWrapParameters encryptedParameters;



  public GostR3410_KeyWrap () {}

  public GostR3410_KeyWrap (Gost28147_89_EncryptedKey encryptedKey_, Gost28147_89_KeyWrapParameters encryptedParameters_) {
	this.encryptedKey = encryptedKey_;
	this.encryptedParameters = encryptedParameters_;
  }

  public void Init () {
	encryptedKey = null;
	encryptedParameters = null;
  }

  public override void Decode (Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength) {

	int totalLength = explicitTagging ? MatchTag (buffer, Asn1Tag.SEQUENCE) : implicitLength;
	Init ();
	Asn1BerDecodeContext context = new Asn1BerDecodeContext (buffer, totalLength);
	IntHolder elemLen = new IntHolder ();
	// Both members carry the universal SEQUENCE tag, so only their position tells them apart: the
	// first SEQUENCE is the key, the second the parameters.
	if (context.MatchElemTag (0, 0x20, 16, elemLen, false)) {
	  this.encryptedKey = new Gost28147_89_EncryptedKey ();
	  this.encryptedKey.Decode (buffer, true, elemLen.mValue);
	}
	else {
	  throw new Asn1MissingRequiredException (buffer);
	}


	if (context.MatchElemTag (0, 0x20, 16, elemLen, false)) {
	  this.encryptedParameters = new Gost28147_89_KeyWrapParameters ();
	  this.encryptedParameters.Decode (buffer, true, elemLen.mValue);
	  return;
	}
	else {
	  throw new Asn1MissingRequiredException (buffer);
	}

  }

  public override int Encode (Asn1BerEncodeBuffer buffer, bool explicitTagging) {

	int totalLength = 0;

	// Parameters are written before the key so the key ends up first in the output; both must be
	// non-null here.
	int encodedLength = this.encryptedParameters.Encode (buffer, true);
	totalLength += encodedLength;


	encodedLength = this.encryptedKey.Encode (buffer, true);
	totalLength += encodedLength;


	if (explicitTagging) {
	  totalLength += buffer.EncodeTagAndLength (Asn1Tag.SEQUENCE, totalLength);
	}

	return totalLength;
  }

} // End of GostR3410_KeyWrap

} // End of namespace NortaVio.Asn1.Gost_xmldsig
