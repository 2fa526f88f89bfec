/*
 * Pairs identifiers with types, and defines an Attribute SEQUENCE whose values are decoded again
 * through a table of supported attributes. Decode reads the type OID and the values SET, then
 * checkTC looks the OID up and, when found, replaces each open-type value with an instance of the
 * registered type decoded from its raw octets.
 */
using Com.Objsys.Asn1.Runtime;
using NortaVio.Asn1.PKIX1Explicit88;
using System;
namespace NortaVio.Asn1.PKIX1Explicit88 {
/// <summary>
/// Pairs an object identifier with its associated Asn1Type; both are null after the default
/// constructor.
/// </summary>
public class ALGORITHM_ID {
  public Asn1ObjectIdentifier id;
  public Asn1Type Type;

  public ALGORITHM_ID () { id = null; Type = null; }
  public ALGORITHM_ID (Asn1ObjectIdentifier id_, Asn1Type Type_) { id = id_; Type = Type_; }
}

public class Attribute: Asn1Type {

  public Asn1ObjectIdentifier type;
  public Attribute_values values;



  public Attribute () {}

  public Attribute (Asn1ObjectIdentifier type_, Attribute_values values_) {
	this.type = type_;
	this.values = values_;
  }

  public Attribute (int[] type_, Attribute_values values_) {
	this.type = new Asn1ObjectIdentifier (type_);
	this.values = values_;
  }

  public void Init () {
	type = null;
	values = null;
  }

  public override void Decode (Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength) {

	int totalLength = explicitTagging ? MatchTag (buffer, Asn1Tag.SEQUENCE) : implicitLength;
	Init ();
	Asn1BerDecodeContext context = new Asn1BerDecodeContext (buffer, totalLength);
	IntHolder elemLen = new IntHolder ();
	if (context.MatchElemTag (0, 0, 6, elemLen, false)) {
	  this.type = new Asn1ObjectIdentifier ();
	  ((Asn1Type) this.type).Decode (buffer, true, elemLen.mValue);
	}
	else {
	  throw new Asn1MissingRequiredException (buffer);
	}


	// Universal constructed tag 17 is SET, the container of the attribute values.
	if (context.MatchElemTag (0, 0x20, 17, elemLen, false)) {
	  this.values = new Attribute_values ();
	  this.values.Decode (buffer, true, elemLen.mValue);
	}
	else {
	  throw new Asn1MissingRequiredException (buffer);
	}

    // Runs only after both members are decoded, since the lookup needs type and the conversion
    // needs values.
    checkTC(true);
  }

  public override int Encode (Asn1BerEncodeBuffer buffer, bool explicitTagging) {

	int totalLength = 0;

	checkTC(false);

	int encodedLength = this.values.Encode (buffer, true);
	totalLength += encodedLength;

	encodedLength = ((Asn1Type) this.type).Encode (buffer, true);
	totalLength += encodedLength;


	if (explicitTagging) {
	  totalLength += buffer.EncodeTagAndLength (Asn1Tag.SEQUENCE, totalLength);
	}

	return totalLength;
  }

  // TABLE CONSTRAINT methods
  public void checkTC(bool decode) {
	// With decode false, only the lookup runs and nothing changes, so Encode writes values as they
	// stand; an unregistered type returns early and leaves the values as open types.
	ATTRIBUTE_CLASS attrClass = null;
	for (int i = 0; i < _PKIX1Explicit88Values.SupportedAttributes.Length; i++) {
	  if (_PKIX1Explicit88Values.SupportedAttributes[i].id.Equals(type)) {
	    attrClass = _PKIX1Explicit88Values.SupportedAttributes[i];
	    break;
	  }
	}
	if (attrClass == null) return;

	if (decode) {
	  try {
	    Asn1Type[] saveElems = new Asn1Type[values.elements.Length];
	    for (int j = 0; j < values.elements.Length; j++) {
	      // Each value must be an open type, whose raw octets are read again as a complete tagged
	      // element; Activator.CreateInstance needs the registered type to have a public
	      // parameterless constructor.
	      Asn1BerDecodeBuffer macroBuffer = new Asn1BerDecodeBuffer(((Asn1OctetString)((Asn1OpenType)values.elements[j])).mValue);
	      saveElems[j] = (Asn1Type) Activator.CreateInstance(attrClass.Type.GetType());
	      saveElems[j].Decode(macroBuffer, true, 0);
	      macroBuffer.InvokeEndElement("element", -1);
	    }
	    // The array is replaced only after every element decodes, so a failure leaves values
	    // unchanged.
	    values.elements = saveElems;
	  }
	  catch (Exception ex) {
	    Com.Objsys.Asn1.Runtime.Asn1Util.WriteStackTrace(ex,Console.Error);
	    throw new Asn1Exception("table constraint: element decode failed");
	  }
	}
  }

} // End of Attribute


} // End of namespace NortaVio.Asn1.PKIX1Explicit88
