/*
 * Defines certificate structures that each read themselves from a BER decode buffer and write
 * themselves to an encode buffer. Decoding opens a context over the element's content length. It
 * matches each component's universal tag in order and throws when a required one is missing.
 * Encoding writes components last to first and then prepends the outer tag and length, so the
 * returned total counts the whole element. AttributeTypeAndValue resolves its open value against
 * the supported-attribute table after decoding, the two list types require at least one element in
 * both directions, and the two choice types pick their alternative by peeking at the next tag.
 */
using System;
using Com.Objsys.Asn1.Runtime;

namespace NortaVio.Asn1.PKIX1Explicit88
{

  /// <summary>
  /// A SEQUENCE of an object identifier and a value whose concrete type depends on that identifier;
  /// value_ holds raw open-type bytes until checkTC replaces it.
  /// </summary>
  public class AttributeTypeAndValue : Asn1Type 
  {
    public Asn1ObjectIdentifier type;
    public Asn1Type value_;
    public AttributeTypeAndValue() {}
    public AttributeTypeAndValue (Asn1ObjectIdentifier type_, Asn1OpenType value__) {
      type = type_;
      value_ = value__;
    }
    public AttributeTypeAndValue (int[] type_, Asn1Type value__) {
      type =new Asn1ObjectIdentifier(type_);
      value_ = value__;
    }
    /// <summary>
    /// Resets both fields so a reused instance does not keep components from a previous decode.
    /// </summary>
    public void Init() {
      type = null;
      value_ = null;
    }
    public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
    {
      // With explicit tagging the outer SEQUENCE tag is consumed here and its length bounds the
      // context; otherwise the caller has already consumed the tag and passes the content length.
      int vlen = explicitTagging ? MatchTag (buffer, Asn1Tag.SEQUENCE) : implicitLength;

      Init ();
      Asn1BerDecodeContext context = new Asn1BerDecodeContext (buffer, vlen);
      IntHolder elemLen = new IntHolder ();
      // Universal primitive tag 6 is OBJECT IDENTIFIER; the type is required and must come first.
      if (context.MatchElemTag ((short)0, (short)0, 6, elemLen, false)) {
        type = new Asn1ObjectIdentifier();
        type.Decode (buffer, true, elemLen.mValue);
      }
      else {
        throw new Asn1MissingRequiredException (buffer);
      }

      // The value may carry any tag, so it is taken as an open type whenever content remains; an
      // empty remainder means the value is missing.
      if (!context.Expired()) {
        value_ = new Asn1OpenType();
        value_.Decode (buffer, true, 0);
      }
      else {
        throw new Asn1MissingRequiredException (buffer);
      }
      // Runs only after type is known, because the table lookup keys on it.
      checkTC(true);
    }
    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int total = 0;
      checkTC(false);

      // Components are written in reverse, value then identifier, so that once the SEQUENCE header
      // is added they read identifier then value.
      int encodeLen = value_.Encode (buffer, true);
      total += encodeLen;
  
      encodeLen = type.Encode (buffer, true);
      total += encodeLen;
  
      if (explicitTagging) {
        total += buffer.EncodeTagAndLength (Asn1Tag.SEQUENCE, total);
      }
  
      return total;
    }


    /// <summary>
    /// Looks up type in SupportedAttributes; with no match the value stays an opaque open type and
    /// nothing fails. On decode with a match, the captured raw bytes are decoded again as a fresh
    /// instance of the runtime class of the entry's Type, replacing value_. On encode the lookup
    /// result is unused.
    /// </summary>
    public void checkTC (bool decode) {
      ATTRIBUTE_CLASS tc = null;
      for (int i = 0; i < _PKIX1Explicit88Values.SupportedAttributes.Length; i++) {
        if (_PKIX1Explicit88Values.SupportedAttributes[i].id.Equals(type)) {
          tc = _PKIX1Explicit88Values.SupportedAttributes[i];
          break;
        }
      }

      if (tc == null) {
        return;
      }

      if (decode) {
        try {
          // The cast holds only right after Decode, when value_ is still the Asn1OpenType set
          // there.
          Asn1BerDecodeBuffer decodeBuffer = new Asn1BerDecodeBuffer (((Asn1OpenType)value_).mValue);
          value_ = (Asn1Type) Activator.CreateInstance (tc.Type.GetType());
          value_.Decode (decodeBuffer, true, 0);
          decodeBuffer.InvokeEndElement ("value_", -1);
        } catch (Exception e) {
          Asn1Util.WriteStackTrace (e, Console.Error);
          throw new Asn1Exception ("table constraint: value_ decode failed");
        }
      }
    }
  }

  /// <summary>
  /// One row of the attribute table: an identifier and a prototype instance whose runtime class is
  /// used to decode values carrying that identifier.
  /// </summary>
  public class ATTRIBUTE_CLASS 
  {
    public Asn1Type Type;
    public Asn1ObjectIdentifier id;
  
    public ATTRIBUTE_CLASS() {
      Type =null;
      id =null;
    }
  
    public ATTRIBUTE_CLASS (Asn1Type Type_, Asn1ObjectIdentifier id_) {
      Type =Type_;
      id =id_;
    }
  }

  /// <summary>
  /// A SET OF open-type values that must hold at least one element.
  /// </summary>
  public class Attribute_values : Asn1Type
  {
    public Asn1Type[] elements;
    public Attribute_values() 
    {
      elements = null;
    }
    
    public Attribute_values(int numRecords) 
    {
      elements = new Asn1Type[numRecords];
    }
    
    public Attribute_values(Asn1Type[] elements_) 
    {
      elements = elements_;
    }
    public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
    {
      int vlen  = explicitTagging ? MatchTag(buffer, Asn1Tag.SET) : implicitLength;

      System.Collections.ArrayList mElements = new System.Collections.ArrayList()  ;
      Asn1BerDecodeContext context = new Asn1BerDecodeContext (buffer, vlen);
      Asn1OpenType element;
      int elemIndex = 0;

      // Elements are read until the context's length is used up; an empty set reaches the count
      // check below and throws.
      while (!context.Expired()) {
        element =new Asn1OpenType ();
        element.Decode (buffer, true, elemIndex);
        mElements.Add (element);
      }
      elements = new Asn1OpenType[mElements.Count];
      Asn1Util.ToArray (mElements, elements);

      if (elements.Length < 1) {
        throw new Asn1ConsVioException ("elements.Length", elements.Length);
      }
    }

    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int total = 0;
      if (elements.Length < 1) {
        throw new Asn1ConsVioException ("elements.Length", elements.Length);
      }
  

      int encodeLen;
      // Each element is encoded alone into a scratch DER buffer so its bytes can be captured and
      // compared; the caller's buffer is restored afterwards.
      Asn1BerEncodeBuffer old = buffer;
      buffer = new Asn1DerEncodeBuffer ();
      Asn1OctetString[] encodedElems = new Asn1OctetString[elements.Length];
      for (int elemInd = elements.Length - 1; elemInd >= 0; elemInd--) { 
        encodeLen = elements[elemInd].Encode (buffer, true);
        total += encodeLen;
        // MsgCopy captures this element's bytes and Reset clears the scratch buffer for the next
        // one; total already counts these bytes, so the second pass adds nothing to it.
        encodedElems [elemInd] = new Asn1OctetString (buffer.MsgCopy);
        buffer.Reset ();
      }

      buffer = old;
      // Sorting the encodings gives the ascending order DER requires for a SET OF. Writing from
      // the highest index down into the back-filled buffer leaves the smallest first: encodings
      // sorted as A, B, C are written C, B, A and read A, B, C.
      System.Array.Sort (encodedElems);
      for (int elemInd = elements.Length - 1; elemInd >= 0; elemInd--)
        encodedElems [elemInd].Encode (buffer, false);

      if (explicitTagging) {
        total += buffer.EncodeTagAndLength (Asn1Tag.SET, total);
      }
  
      return total;

    }
  }

  /// <summary>
  /// Certificate extension: an identifier, an optional criticality flag defaulting to false, and
  /// the extension value as octets.
  /// </summary>
  public class Extension : Asn1Type 
  {
    public Asn1ObjectIdentifier extnID;
    public Asn1Boolean critical;
    public Asn1OctetString extnValue;
    public Extension() {
      critical = new Asn1Boolean(false);
    }
    public Extension (Asn1ObjectIdentifier extnID_, Asn1Boolean critical_, Asn1OctetString extnValue_) {
      extnID = extnID_;
      critical = critical_;
      extnValue = extnValue_;
    }
    public Extension (Asn1ObjectIdentifier extnID_, Asn1OctetString extnValue_) {
      extnID = extnID_;
      critical = new Asn1Boolean (false);
      extnValue = extnValue_;
    }
    public Extension (int[] extnID_, bool critical_, byte[] extnValue_) {
      extnID =new Asn1ObjectIdentifier(extnID_);
      critical = new Asn1Boolean (critical_);
      extnValue = new Asn1OctetString(extnValue_);
    }
    public Extension (int[] extnID_, byte[] extnValue_) {
      extnID =new Asn1ObjectIdentifier(extnID_);
      critical = new Asn1Boolean (false);
      extnValue =new Asn1OctetString(extnValue_);
    }
    /// <summary>
    /// critical is reset to false rather than null, so an extension decoded without the flag
    /// reports the default and Encode can still call Equals on it.
    /// </summary>
    public void Init() {
      extnID = null;
      critical = new Asn1Boolean (false);
      extnValue = null;
    }
    public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
    {
      int vlen = explicitTagging ? MatchTag (buffer, Asn1Tag.SEQUENCE) : implicitLength;

      Init ();
      Asn1BerDecodeContext context = new Asn1BerDecodeContext (buffer, vlen);
      IntHolder elemLen = new IntHolder ();
      if (context.MatchElemTag ((short)0, (short)0, 6, elemLen, false)) {
        extnID = new Asn1ObjectIdentifier();
        extnID.Decode (buffer, true, elemLen.mValue);
      }
      else {
        throw new Asn1MissingRequiredException (buffer);
      }

      // BOOLEAN (tag 1) is optional; if the next tag is not 1 the default stays and matching moves
      // on to the OCTET STRING (tag 4), which is required.
      if (context.MatchElemTag ((short)0, (short)0, 1, elemLen, false)) {
        critical = new Asn1Boolean();
        critical.Decode (buffer, true, elemLen.mValue);
      }
      if (context.MatchElemTag ((short)0, (short)0, 4, elemLen, false)) {
        extnValue = new Asn1OctetString();
        extnValue.Decode (buffer, true, elemLen.mValue);
      }
      else {
        throw new Asn1MissingRequiredException (buffer);
      }
      checkTC(true);
    }
    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int total = 0;
      checkTC(false);

      int encodeLen = extnValue.Encode (buffer, true);
      total += encodeLen;
  
      // A false flag is left out, so an extension decoded without the flag encodes back to the
      // same bytes.
      if (!critical.Equals(false)) { 
        encodeLen = critical.Encode (buffer, true);
        total += encodeLen;
      }
  
      encodeLen = extnID.Encode (buffer, true);
      total += encodeLen;
  
      if (explicitTagging) {
        total += buffer.EncodeTagAndLength (Asn1Tag.SEQUENCE, total);
      }
  
      return total;
    }


    /// <summary>
    /// Has no body, so the calls from Decode and Encode have no effect.
    /// </summary>
    public void checkTC (bool decode) {
    }
  }

  /// <summary>
  /// A SEQUENCE OF Extension with at least one element; unlike Attribute_values, the elements keep
  /// their given order.
  /// </summary>
  public class Extensions : Asn1Type
  {
    public Extension[] elements;
    public Extensions() 
    {
      elements = null;
    }
    
    public Extensions(int numRecords) 
    {
      elements = new Extension[numRecords];
    }
    
    public Extensions(Extension[] elements_) 
    {
      elements = elements_;
    }
    public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
    {
      int vlen  = explicitTagging ? MatchTag(buffer, Asn1Tag.SEQUENCE) : implicitLength;

      System.Collections.ArrayList mElements = new System.Collections.ArrayList()  ;
      Asn1BerDecodeContext context = new Asn1BerDecodeContext (buffer, vlen);
      Extension element;
      int elemIndex = 0;

      // Each element decodes its own SEQUENCE header; the loop stops once the outer length is
      // consumed.
      while (!context.Expired()) {
        element =new Extension ();
        element.Decode (buffer, true, elemIndex);
        mElements.Add (element);
      }
      elements = new Extension[mElements.Count];
      Asn1Util.ToArray (mElements, elements);

      if (elements.Length < 1) {
        throw new Asn1ConsVioException ("elements.Length", elements.Length);
      }
    }

    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int total = 0;
      if (elements.Length < 1) {
        throw new Asn1ConsVioException ("elements.Length", elements.Length);
      }
  
      // Written last to first so that, once the header is prepended, the output lists the elements
      // in array order.
      for (int elemInd = elements.Length - 1; elemInd >= 0; elemInd--) { 
        int encodeLen = elements[elemInd].Encode (buffer, true);
        total += encodeLen;
      }
  
      if (explicitTagging) {
        total += buffer.EncodeTagAndLength (Asn1Tag.SEQUENCE, total);
      }
  
      return total;

    }
  }

  /// <summary>
  /// Pairs an extension identifier with a prototype of its value type, in the same shape as
  /// ATTRIBUTE_CLASS.
  /// </summary>
  public class EXTENSION_CLASS 
  {
    public Asn1ObjectIdentifier id;
    public Asn1Type ExtnType;
  
    public EXTENSION_CLASS() {
      id =null;
      ExtnType =null;
    }
  
    public EXTENSION_CLASS (Asn1ObjectIdentifier id_, Asn1Type ExtnType_) {
      id =id_;
      ExtnType =ExtnType_;
    }
  }

  /// <summary>
  /// An OBJECT IDENTIFIER with no added behaviour; the int array constructor passes the arcs to the
  /// base.
  /// </summary>
  public class ID : Asn1ObjectIdentifier
  {
    public ID() {}
    public ID (int[] value_) : base(value_) {}
  }


  /// <summary>
  /// ASN.1 NULL, used as the parameter-less alternative of the two choice types below.
  /// </summary>
  public class NULLParams : Asn1Null {
    public NULLParams() {}
  }

  /// <summary>
  /// Public key with its algorithm: an AlgorithmIdentifier SEQUENCE followed by a BIT STRING, both
  /// required.
  /// </summary>
  public class SubjectPublicKeyInfo : Asn1Type 
  {
    public AlgorithmIdentifier algorithm;
    public Asn1BitString subjectPublicKey;
    public SubjectPublicKeyInfo() {}
    public SubjectPublicKeyInfo (AlgorithmIdentifier algorithm_, Asn1BitString subjectPublicKey_) {
      algorithm = algorithm_;
      subjectPublicKey = subjectPublicKey_;
    }
    public void Init() {
      algorithm = null;
      subjectPublicKey = null;
    }
    public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
    {
      int vlen = explicitTagging ? MatchTag (buffer, Asn1Tag.SEQUENCE) : implicitLength;

      Init ();
      Asn1BerDecodeContext context = new Asn1BerDecodeContext (buffer, vlen);
      IntHolder elemLen = new IntHolder ();
      // Class 0 with form 32 and tag 0x10 is a constructed universal SEQUENCE, which is how
      // AlgorithmIdentifier is encoded.
      if (context.MatchElemTag ((short)0, (short)32, (short)0x10, elemLen, false)) {
        algorithm = new AlgorithmIdentifier();
        algorithm.Decode (buffer, true, elemLen.mValue);
      }
      else {
        throw new Asn1MissingRequiredException (buffer);
      }
      // BIT STRING is universal tag 3.
      if (context.MatchElemTag ((short)0, (short)0, 3, elemLen, false)) {
        subjectPublicKey =new Asn1BitString();
        subjectPublicKey.Decode (buffer, true, elemLen.mValue);
      }
      else {
        throw new Asn1MissingRequiredException (buffer);
      }

    }
    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int total = 0;

      // No table lookup runs here, so subjectPublicKey is written as given, whatever the
      // algorithm.
      int encodeLen = subjectPublicKey.Encode (buffer, true);
      total += encodeLen;
  
      encodeLen = algorithm.Encode (buffer, true);
      total += encodeLen;
  
      if (explicitTagging) {
        total += buffer.EncodeTagAndLength (Asn1Tag.SEQUENCE, total);
      }
  
      return total;
    }
  }

  /// <summary>
  /// Choice between NULL and GostR3410_2001_PublicKeyParameters; the constants are the choice ids
  /// stored by SetElement and switched on by ElemName and Encode.
  /// </summary>
  public  class _gost2001DHPubKey_Type : Asn1Choice 
  {
    public const byte _NULL_ = 1;
    public const byte _PARAMS_ = 2;
    
    public _gost2001DHPubKey_Type() {}
    public _gost2001DHPubKey_Type(byte choiceId_, Asn1Type element_) {
      SetElement ((int)choiceId_, element_);
    }

    /// <summary>
    /// Returns the element name of the current choice, or UNDEFINED when nothing has been set.
    /// </summary>
    public override string ElemName { 
      get { switch(choiceID) {
          case _NULL_: return "null_";
          case _PARAMS_: return "params_";
          default: return "UNDEFINED";
          }
      } 
    }

    public void Set_null_(NULLParams value) {
      SetElement (_NULL_, value);
    }
    
    public void Set_params_(NortaVio.Asn1.GostR3410_2001_PKISyntax.GostR3410_2001_PublicKeyParameters value) {
      SetElement (_PARAMS_, value);
    }
    
    public override void Decode(Asn1BerDecodeBuffer buffer, 
                                bool explicitTagging, 
                                int implicitLength)
    {
      Asn1Tag tag = new Asn1Tag();

      // The tag is read only to choose the alternative; Reset rewinds to the mark so the chosen
      // element decodes its own tag and length with explicit tagging.
      buffer.Mark ();
      int elemLen = buffer.DecodeTagAndLength (tag);
      // Universal tag 5 selects NULL and a constructed SEQUENCE selects the parameters; any other
      // tag throws.
      if (tag.Equals((short)0, (short)0, 5)) {
        buffer.Reset();
        NULLParams element =new NULLParams();
        // The element is stored before it decodes, so if decoding throws, the choice still holds
        // the partly filled element.
        SetElement (_NULL_, element);
        element.Decode (buffer, true, elemLen);
      }
      else if (tag.Equals((short)0, (short)32, (short)0x10)) {
        buffer.Reset();
        var element =new NortaVio.Asn1.GostR3410_2001_PKISyntax.GostR3410_2001_PublicKeyParameters();
        SetElement (_PARAMS_, element);
        element.Decode (buffer, true, elemLen);
      }
      else {
        throw new Asn1InvalidChoiceOptionException (buffer, tag);
      }

    } 

    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging) 
    {
      int total =0;

      int encodeLen;
      // With no alternative set, the id matches neither case and encoding throws; the choice adds
      // no tag of its own, so its bytes are exactly those of the element.
      switch(choiceID) {
      case _NULL_: 
        NULLParams null_ = (NULLParams)GetElement ();
        encodeLen = null_.Encode (buffer, true);
        total += encodeLen;
        break;
      case _PARAMS_: 
        var params_ = (NortaVio.Asn1.GostR3410_2001_PKISyntax.GostR3410_2001_PublicKeyParameters)GetElement ();
        encodeLen = params_.Encode (buffer, true);
        total += encodeLen;
        break;
      default: throw new Asn1InvalidChoiceOptionException ();
      }
      
      return total;
    }
  }

  /// <summary>
  /// Same two alternatives and the same tag-based selection as _gost2001DHPubKey_Type; the two
  /// classes differ only in name.
  /// </summary>
  public  class _gost2001PubKey_Type : Asn1Choice
  {
    public const byte _NULL_ = 1;
    public const byte _PARAMS_ = 2;

    public _gost2001PubKey_Type() {}
    public _gost2001PubKey_Type(byte choiceId_, Asn1Type element_) {
      SetElement ((int)choiceId_, element_);
    }

    public override string ElemName { 
      get { switch(choiceID) {
          case _NULL_: return "null_";
          case _PARAMS_: return "params_";
          default: return "UNDEFINED";
          }
      } 
    }

    public void Set_null_(NULLParams value) {
      SetElement (_NULL_, value);
    }
    
    public void Set_params_(NortaVio.Asn1.GostR3410_2001_PKISyntax.GostR3410_2001_PublicKeyParameters value) {
      SetElement (_PARAMS_, value);
    }
    
    public override void Decode(Asn1BerDecodeBuffer buffer, 
                                bool explicitTagging, 
                                int implicitLength)
    {
      Asn1Tag tag = new Asn1Tag();

      buffer.Mark ();
      int elemLen = buffer.DecodeTagAndLength (tag);
      // Same dispatch as above: NULL (tag 5) or a constructed SEQUENCE, otherwise an
      // invalid-option exception.
      if (tag.Equals((short)0, (short)0, 5)) {
        buffer.Reset();
        NULLParams element =new NULLParams();
        SetElement (_NULL_, element);
        element.Decode (buffer, true, elemLen);
      }
      else if (tag.Equals((short)0, (short)32, (short)0x10)) {
        buffer.Reset();
        var element =new NortaVio.Asn1.GostR3410_2001_PKISyntax.GostR3410_2001_PublicKeyParameters();
        SetElement (_PARAMS_, element);
        element.Decode (buffer, true, elemLen);
      }
      else {
        throw new Asn1InvalidChoiceOptionException (buffer, tag);
      }

    } 

    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging) 
    {
      int total =0;

      int encodeLen;
      // The casts follow the stored id, so an element of the wrong class given to the two-argument
      // constructor fails here with an invalid cast.
      switch(choiceID) {
      case _NULL_: 
        NULLParams null_ = (NULLParams)GetElement ();
        encodeLen = null_.Encode (buffer, true);
        total += encodeLen;
        break;
      case _PARAMS_: 
        var params_ = (NortaVio.Asn1.GostR3410_2001_PKISyntax.GostR3410_2001_PublicKeyParameters)GetElement ();
        encodeLen = params_.Encode (buffer, true);
        total += encodeLen;
        break;
      default: throw new Asn1InvalidChoiceOptionException ();
      }
      
      return total;
    }
  }

}
