/*
 * Decodes and encodes, in BER, a group of ASN.1 structures for a private-key container: a
 * non-empty SEQUENCE OF IA5 strings, a key-transfer blob with its MAC, the transfer content with
 * its IV, encrypted key and optional parameters, a SET OF open types, a bounded UTF-8 name, two
 * bit-flag types, a key triple and a mask triple. Each Asn1Type class exposes its components as
 * public fields. Decode in the sequence types first clears those fields with Init. It then reads
 * the outer tag, unless the caller says the tag was implicit, and matches each component tag in
 * declared order inside a length-bounded context. Encode writes components last-first and adds the
 * outer tag and length only afterward, returning the number of bytes written. Nested types call
 * each other's Decode and Encode: GostKeyTransfer drives GostKeyTransferContent, which drives
 * GostPrivateKeyParameters and, through it, GostPrivateKeyAttributes.
 */
using System;
using System.Collections;
using global::Com.Objsys.Asn1.Runtime;
using NortaVio.Asn1.Gost28147_89_EncryptionSyntax;
using NortaVio.Asn1.PKIX1Explicit88;

namespace NortaVio.Asn1.Gost_NortaVio_PrivateKey {
//
// GostKeyPartInfo_containers
//
public class GostKeyPartInfo_containers : Asn1Type {
    /// <summary>
    /// Components in wire order. Decode replaces the whole array, and Encode requires it to be
    /// non-null with at least one entry.
    /// </summary>
    public Asn1IA5String[] elements;

    public GostKeyPartInfo_containers() {
      this.elements = null;
    }

    /// <summary>
    /// Allocates numRecords null slots. Every slot must be filled before Encode, which calls Encode
    /// on each entry.
    /// </summary>
    public GostKeyPartInfo_containers (int numRecords) {
      this.elements = new Asn1IA5String[numRecords];
    }

    public GostKeyPartInfo_containers (Asn1IA5String [] elements_) {
      this.elements = elements_;
    }


  public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
       {
    // With explicit tagging, the outer SEQUENCE tag is read here and its length is used. Otherwise
    // the caller has already consumed a tag and passes the content length in implicitLength.
    int len = explicitTagging?
      MatchTag (buffer, Asn1Tag.SEQUENCE)
      :implicitLength;




    ArrayList l_elements = new ArrayList ();
    // The context ends the loop once len bytes have been consumed, so elements are read only up to
    // the end of this SEQUENCE.
    Asn1BerDecodeContext context2 = new Asn1BerDecodeContext (buffer, len);
    Asn1IA5String elem_elements;

    while (!context2.Expired ()) {
      {
        elem_elements  = new Asn1IA5String ();
        // Each element carries its own IA5String tag, so it is decoded with explicit tagging and
        // length -1 and reads its own length.
        elem_elements.Decode (buffer, true, -1);
        l_elements.Add (elem_elements);
      }
    }

    this.elements = new Asn1IA5String [l_elements.Count];
    Asn1Util.ToArray (l_elements, this.elements);
    // Enforces a lower size bound of one. An empty SEQUENCE decodes into a zero-length array and
    // then throws.
    if (this.elements.Length < 1)
    {
      throw new Asn1ConsVioException ("elements.Length", this.elements.Length);
    }




  }

      public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
      {
    int codeLength = 0;
    int encodeLength;


    // Applies the same size rule on encode and checks it before anything is written, so a failing
    // call adds nothing to the buffer.
    if(this.elements.Length < 1)
    {
      throw new Asn1ConsVioException ("elements.Length", this.elements.Length);
    }
    // Runs from the last element because the tag and length are prefixed only once the content
    // length is known, so the buffer fills from its end toward its start. Writing in reverse
    // leaves the elements in forward order.
    for(int i = this.elements.Length - 1; i >= 0; i--){
      encodeLength = this.elements[i].Encode(buffer, true);
      codeLength += encodeLength;
    }

    if (explicitTagging) {
      // Example: three elements totalling 40 bytes get a SEQUENCE tag plus a one-byte short-form
      // length, so the method returns 42.
      codeLength += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, codeLength);
    }
    return codeLength;
  }


} // class GostKeyPartInfo_containers

//
// GostKeyTransfer
//
public class GostKeyTransfer : Asn1Type {
    /// <summary>
    /// Required first component, decoded as a constructed SEQUENCE.
    /// </summary>
    public GostKeyTransferContent keyTransferContent;
    /// <summary>
    /// Required MAC that follows the transfer content, carried as an OCTET STRING.
    /// </summary>
    public Gost28147_89_MAC hmacKeyTransferContent;

    public GostKeyTransfer () {
    }

    public GostKeyTransfer (
      GostKeyTransferContent keyTransferContent_ ,
      Gost28147_89_MAC hmacKeyTransferContent_ )

    {
      this.keyTransferContent = keyTransferContent_;
      this.hmacKeyTransferContent = hmacKeyTransferContent_;
    }

    public GostKeyTransfer (
      GostKeyTransferContent keyTransferContent_ ,
      byte [] hmacKeyTransferContent_ )

    {
      this.keyTransferContent = keyTransferContent_;
      this.hmacKeyTransferContent = new Gost28147_89_MAC (hmacKeyTransferContent_);
    }



    /// <summary> Initialize all components</summary>
    public void Init()
    {
      keyTransferContent = null;
      hmacKeyTransferContent = null;
    }


  public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
       {
    int len = explicitTagging?
      MatchTag (buffer, Asn1Tag.SEQUENCE)
      :implicitLength;


    // Clears both fields so that a reused instance cannot keep components from an earlier decode
    // if this one throws partway.
    Init();


    Asn1BerDecodeContext context2 = new Asn1BerDecodeContext (buffer, len);
    IntHolder elemLen2 = new IntHolder();


    // Matches universal class, constructed form, tag 16 (SEQUENCE). The matched content length
    // goes into elemLen2 and is handed to the component's Decode.
    if (context2.MatchElemTag ((short)(0), (short)(32), 16, elemLen2, false)) {
      keyTransferContent = new GostKeyTransferContent ();
      keyTransferContent.Decode (buffer, true, elemLen2.mValue);

    }
    else{
      throw new Asn1MissingRequiredException (buffer);
    }


    // Matches universal primitive tag 4 (OCTET STRING). If either component is absent,
    // Asn1MissingRequiredException is thrown.
    if (context2.MatchElemTag ((short)(0), (short)(0), 4, elemLen2, false)) {
      hmacKeyTransferContent = new Gost28147_89_MAC ();
      hmacKeyTransferContent.Decode (buffer, true, elemLen2.mValue);

    }
    else{
      throw new Asn1MissingRequiredException (buffer);
    }




  }

      public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
      {
    int codeLength = 0;
    int encodeLength;


    // The MAC is written first because the buffer fills back to front. Both fields must be
    // non-null here.
    encodeLength = hmacKeyTransferContent.Encode(buffer, true);
    codeLength += encodeLength;

    encodeLength = keyTransferContent.Encode(buffer, true);
    codeLength += encodeLength;

    if (explicitTagging) {
      codeLength += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, codeLength);
    }

    return codeLength;
  }



} // class GostKeyTransfer

//
// GostKeyTransferContent
//
public class GostKeyTransferContent : Asn1Type {
    public Gost28147_89_IV seanceVector;
    public Gost28147_89_EncryptedKey encryptedPrivateKey;
    public GostPrivateKeyParameters privateKeyParameters;

    public GostKeyTransferContent () {
    }

    public GostKeyTransferContent (
      Gost28147_89_IV seanceVector_ ,
      Gost28147_89_EncryptedKey encryptedPrivateKey_ ,
      GostPrivateKeyParameters privateKeyParameters_ )

    {
      this.seanceVector = seanceVector_;
      this.encryptedPrivateKey = encryptedPrivateKey_;
      this.privateKeyParameters = privateKeyParameters_;
    }

    /// <summary>
    /// Leaves privateKeyParameters null, so Encode omits the optional [0] component.
    /// </summary>
    public GostKeyTransferContent (
      Gost28147_89_IV seanceVector_ ,
      Gost28147_89_EncryptedKey encryptedPrivateKey_ )

    {
      this.seanceVector = seanceVector_;
      this.encryptedPrivateKey = encryptedPrivateKey_;
    }

    public GostKeyTransferContent (
      byte [] seanceVector_ ,
      Gost28147_89_EncryptedKey encryptedPrivateKey_ ,
      GostPrivateKeyParameters privateKeyParameters_ )

    {
      this.seanceVector = new Gost28147_89_IV (seanceVector_);
      this.encryptedPrivateKey = encryptedPrivateKey_;
      this.privateKeyParameters = privateKeyParameters_;
    }

    public GostKeyTransferContent (
      byte [] seanceVector_ ,
      Gost28147_89_EncryptedKey encryptedPrivateKey_ )

    {
      this.seanceVector = new Gost28147_89_IV (seanceVector_);
      this.encryptedPrivateKey = encryptedPrivateKey_;
    }



    /// <summary> Initialize all components</summary>
    public void Init()
    {
      seanceVector = null;
      encryptedPrivateKey = null;
      privateKeyParameters = null;
    }


  public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
       {
    int len = explicitTagging?
      MatchTag (buffer, Asn1Tag.SEQUENCE)
      :implicitLength;


    // Resets all three fields, so an absent optional privateKeyParameters ends up null rather than
    // stale.
    Init();


    Asn1BerDecodeContext context2 = new Asn1BerDecodeContext (buffer, len);
    IntHolder elemLen2 = new IntHolder();


    // Wire order is the IV as an OCTET STRING (tag 4), then the encrypted key as a constructed
    // SEQUENCE (tag 16).
    if (context2.MatchElemTag ((short)(0), (short)(0), 4, elemLen2, false)) {
      seanceVector = new Gost28147_89_IV ();
      seanceVector.Decode (buffer, true, elemLen2.mValue);

    }
    else{
      throw new Asn1MissingRequiredException (buffer);
    }


    if (context2.MatchElemTag ((short)(0), (short)(32), 16, elemLen2, false)) {
      encryptedPrivateKey = new Gost28147_89_EncryptedKey ();
      encryptedPrivateKey.Decode (buffer, true, elemLen2.mValue);

    }
    else{
      throw new Asn1MissingRequiredException (buffer);
    }


    // Optional component with context-specific class 128, constructed form 32 and tag number 0. If
    // it is absent, the field stays null and nothing is thrown.
    if (context2.MatchElemTag ((short)(128), (short)(32), 0, elemLen2, true)) {
      privateKeyParameters = new GostPrivateKeyParameters ();
      // Decoded with explicit false because the [0] tag replaces the parameters' own SEQUENCE tag,
      // so only its content length is passed.
      privateKeyParameters.Decode (buffer, false, elemLen2.mValue);
    }




  }

      public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
      {
    int codeLength = 0;
    int encodeLength;

    if(privateKeyParameters != null){
      // The inner content is written without its SEQUENCE tag, then the [0] constructed tag and
      // length are prefixed, and codeLength counts both. Example: 20 content bytes plus two tag
      // and length bytes adds 22.
      encodeLength = privateKeyParameters.Encode(buffer, false);
      codeLength += encodeLength;
      codeLength += buffer.EncodeTagAndLength((short)(128), (short)(32), 0, encodeLength);
    }

    // The required components follow in reverse wire order, so both must be non-null.
    encodeLength = encryptedPrivateKey.Encode(buffer, true);
    codeLength += encodeLength;

    encodeLength = seanceVector.Encode(buffer, true);
    codeLength += encodeLength;

    if (explicitTagging) {
      codeLength += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, codeLength);
    }

    return codeLength;
  }



} // class GostKeyTransferContent

//
// GostPrivateCertificateStore
//
public class GostPrivateCertificateStore : Asn1Type {
    /// <summary>
    /// Each entry is one complete element held as an open type.
    /// </summary>
    public Asn1OpenType[] elements;

    public GostPrivateCertificateStore() {
      this.elements = null;
    }

    public GostPrivateCertificateStore (int numRecords) {
      this.elements = new Asn1OpenType[numRecords];
    }

    public GostPrivateCertificateStore (Asn1OpenType [] elements_) {
      this.elements = elements_;
    }


  public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
       {
    // The outer type is SET rather than SEQUENCE, so the SET tag is matched.
    int len = explicitTagging?
      MatchTag (buffer, Asn1Tag.SET)
      :implicitLength;




    ArrayList l_elements = new ArrayList ();
    Asn1BerDecodeContext context2 = new Asn1BerDecodeContext (buffer, len);
    Asn1OpenType elem_elements;

    while (!context2.Expired ()) {
      {
        elem_elements  = new Asn1OpenType ();
        elem_elements.Decode (buffer, true, -1);
        l_elements.Add (elem_elements);
      }
    }

    // Unlike GostKeyPartInfo_containers, no minimum size is enforced, so an empty SET yields a
    // zero-length array.
    this.elements = new Asn1OpenType [l_elements.Count];
    Asn1Util.ToArray (l_elements, this.elements);

  }

      public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
      {
    int codeLength = 0;
    int encodeLength;


    Asn1BerEncodeBuffer explicitBuffer = buffer;
    // Each element is first encoded on its own into a scratch DER buffer, so its full encoding can
    // be captured and compared.
    Asn1DerEncodeBuffer buffer_elements = new Asn1DerEncodeBuffer();
    Asn1OctetString[] asn1OctetString_elements = new Asn1OctetString[this.elements.Length];
    for(int i = this.elements.Length - 1; i >= 0; i--){
      encodeLength = this.elements[i].Encode(buffer_elements, true);
      codeLength += encodeLength;
      // MsgCopy captures the scratch buffer's bytes, and Reset empties it for the next element.
      // Without the reset, the encodings would accumulate.
      asn1OctetString_elements[i] = new Asn1OctetString(buffer_elements.MsgCopy);
      buffer_elements.Reset();
    }
    buffer = explicitBuffer;

    // Sorts the captured encodings using Asn1OctetString's ordering, so the output order follows
    // the encodings rather than the array order, as DER requires for SET OF.
    Array.Sort(asn1OctetString_elements);
    for(int i = this.elements.Length - 1; i >= 0; i--){
      // Written with explicit false, so only the raw element bytes go out, with no OCTET STRING
      // tag. codeLength was already summed in the first loop, so the total matches.
      asn1OctetString_elements[i].Encode(buffer, false);
    }

    if (explicitTagging) {
      codeLength += buffer.EncodeTagAndLength(Asn1Tag.SET, codeLength);
    }
    return codeLength;
  }


} // class GostPrivateCertificateStore

//
// GostPrivateDefaultContainer
//
public class GostPrivateDefaultContainer : Asn1Type {
    /// <summary>
    /// Must have a Length from 1 to 64, which is checked on both decode and encode.
    /// </summary>
    public Asn1UTF8String utf8String;

    public GostPrivateDefaultContainer () {
    }

    public GostPrivateDefaultContainer (
      Asn1UTF8String utf8String_ )

    {
      this.utf8String = utf8String_;
    }

    public GostPrivateDefaultContainer (
      string utf8String_ )

    {
      this.utf8String = new Asn1UTF8String (utf8String_);
    }


    /// <summary> Initialize all components</summary>
    public void Init()
    {
      utf8String = null;
    }


  public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
       {
    int len = explicitTagging?
      MatchTag (buffer, Asn1Tag.SEQUENCE)
      :implicitLength;


    Init();


    Asn1BerDecodeContext context2 = new Asn1BerDecodeContext (buffer, len);
    IntHolder elemLen2 = new IntHolder();


    // Universal primitive tag 12 is UTF8String.
    if (context2.MatchElemTag ((short)(0), (short)(0), 12, elemLen2, false)) {
      utf8String = new Asn1UTF8String ();
      utf8String.Decode (buffer, true, elemLen2.mValue);
      // Example: an empty string or one of length 65 throws Asn1ConsVioException after decoding,
      // while lengths 1 through 64 pass.
      if (utf8String.Length < 1 ||utf8String.Length > 64){
        throw new Asn1ConsVioException ("utf8String.Length", utf8String.Length);
      }


    }
    else{
      throw new Asn1MissingRequiredException (buffer);
    }




  }

      public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
      {
    int codeLength = 0;
    int encodeLength;


    // Runs the same bound check before writing anything. utf8String must be non-null.
    if (utf8String.Length < 1 ||utf8String.Length > 64){
      throw new Asn1ConsVioException ("utf8String.Length", utf8String.Length);
    }
    encodeLength = utf8String.Encode(buffer, true);
    codeLength += encodeLength;

    if (explicitTagging) {
      codeLength += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, codeLength);
    }

    return codeLength;
  }



} // class GostPrivateDefaultContainer

//
// GostPrivateKeyAttributes
//
public class GostPrivateKeyAttributes : Asn1BitString {
  /// <summary>
  /// Bit positions 0 to 5 of the named flags, used as indexes into the bit string.
  /// </summary>
  public static readonly int pkaExportable = 0;
  public static readonly int pkaUserProtect = 1;
  public static readonly int pkaExchange = 2;
  public static readonly int pkaEphemeral = 3;
  public static readonly int pkaNonCachable = 4;
  public static readonly int pkaDhAllowed = 5;

    public GostPrivateKeyAttributes(){
       // A single zero byte has room for all six named bits, positions 0 through 5, with every
       // flag clear.
       mValue = new byte[1];
    }

    public GostPrivateKeyAttributes(int numbits_, byte[] data):
      base(numbits_, data){}

    public GostPrivateKeyAttributes(bool[] bitValues):
      base(bitValues){}

    public GostPrivateKeyAttributes(string value_):
      base(value_){}

    public GostPrivateKeyAttributes(BitArray bitArray):
      base(bitArray){}

} // class GostPrivateKeyAttributes

//
// GostPrivateKeyParameters
//
public class GostPrivateKeyParameters : Asn1Type {
    public GostPrivateKeyAttributes attributes;
    public AlgorithmIdentifier privateKeyAlgorithm;

    public GostPrivateKeyParameters () {
    }

    public GostPrivateKeyParameters (
      GostPrivateKeyAttributes attributes_ ,
      AlgorithmIdentifier privateKeyAlgorithm_ )

    {
      this.attributes = attributes_;
      this.privateKeyAlgorithm = privateKeyAlgorithm_;
    }



    /// <summary> Initialize all components</summary>
    public void Init()
    {
      attributes = null;
      privateKeyAlgorithm = null;
    }


  public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
       {
    int len = explicitTagging?
      MatchTag (buffer, Asn1Tag.SEQUENCE)
      :implicitLength;


    Init();


    Asn1BerDecodeContext context2 = new Asn1BerDecodeContext (buffer, len);
    IntHolder elemLen2 = new IntHolder();


    // Both components are optional: a BIT STRING with tag 3, and a [0] constructed implicit tag. A
    // missing one stays null and nothing is thrown.
    if (context2.MatchElemTag ((short)(0), (short)(0), 3, elemLen2, false)) {
      attributes = new GostPrivateKeyAttributes ();
      attributes.Decode (buffer, true, elemLen2.mValue);
    }


    if (context2.MatchElemTag ((short)(128), (short)(32), 0, elemLen2, true)) {
      privateKeyAlgorithm = new AlgorithmIdentifier ();
      privateKeyAlgorithm.Decode (buffer, false, elemLen2.mValue);
    }




  }

      public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
      {
    int codeLength = 0;
    int encodeLength;

    // Null components are skipped, so an instance with both fields null encodes as an empty
    // SEQUENCE: two bytes with explicitTagging, zero without.
    if(privateKeyAlgorithm != null){
      encodeLength = privateKeyAlgorithm.Encode(buffer, false);
      codeLength += encodeLength;
      codeLength += buffer.EncodeTagAndLength((short)(128), (short)(32), 0, encodeLength);
    }

    if(attributes != null){
      // attributes keeps its own BIT STRING tag, unlike privateKeyAlgorithm, whose tag is replaced
      // by [0].
      encodeLength = attributes.Encode(buffer, true);
      codeLength += encodeLength;
    }

    if (explicitTagging) {
      codeLength += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, codeLength);
    }

    return codeLength;
  }



} // class GostPrivateKeyParameters

//
// GostPrivateKeys
//
public class GostPrivateKeys : Asn1Type {
    /// <summary>
    /// primaryKey is required. secondaryKey and hmacKey are optional and may stay null.
    /// </summary>
    public Gost28147_89_Key primaryKey;
    public Gost28147_89_Key secondaryKey;
    public Gost28147_89_MAC hmacKey;

    public GostPrivateKeys () {
    }

    public GostPrivateKeys (
      Gost28147_89_Key primaryKey_ ,
      Gost28147_89_Key secondaryKey_ ,
      Gost28147_89_MAC hmacKey_ )

    {
      this.primaryKey = primaryKey_;
      this.secondaryKey = secondaryKey_;
      this.hmacKey = hmacKey_;
    }

    public GostPrivateKeys (
      Gost28147_89_Key primaryKey_ )

    {
      this.primaryKey = primaryKey_;
    }

    public GostPrivateKeys (
      byte[] primaryKey_ ,
      byte[] secondaryKey_ ,
      byte[] hmacKey_ )

    {
      this.primaryKey = new Gost28147_89_Key (primaryKey_);
      this.secondaryKey = new Gost28147_89_Key (secondaryKey_);
      this.hmacKey = new Gost28147_89_MAC (hmacKey_);
    }

    public GostPrivateKeys (
      byte[] primaryKey_  )

    {
      this.primaryKey = new Gost28147_89_Key (primaryKey_);
    }



    /// <summary> Initialize all components</summary>
    public void Init()
    {
      primaryKey = null;
      secondaryKey = null;
      hmacKey = null;
    }


  public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
       {
    int len = explicitTagging?
      MatchTag (buffer, Asn1Tag.SEQUENCE)
      :implicitLength;


    Init();


    Asn1BerDecodeContext context2 = new Asn1BerDecodeContext (buffer, len);
    IntHolder elemLen2 = new IntHolder();


    if (context2.MatchElemTag ((short)(0), (short)(0), 4, elemLen2, false)) {
      primaryKey = new Gost28147_89_Key ();
      primaryKey.Decode (buffer, true, elemLen2.mValue);

    }
    else{
      throw new Asn1MissingRequiredException (buffer);
    }


    // The secondary key uses context-specific [0] in primitive form and is decoded implicitly,
    // because that tag replaces its OCTET STRING tag.
    if (context2.MatchElemTag ((short)(128), (short)(0),(short) (0), elemLen2, true)) {
      secondaryKey = new Gost28147_89_Key ();
      secondaryKey.Decode (buffer, false, elemLen2.mValue);
    }


    // The optional hmacKey shares tag 4 with primaryKey, so position tells them apart. After the
    // primary key and the optional [0] secondary key, any remaining OCTET STRING is taken as the
    // MAC.
    if (context2.MatchElemTag ((short)(0), (short)(0), 4, elemLen2, false)) {
      hmacKey = new Gost28147_89_MAC ();
      hmacKey.Decode (buffer, true, elemLen2.mValue);

    }




  }

      public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
      {
    int codeLength = 0;
    int encodeLength;


    if(hmacKey != null){
      encodeLength = hmacKey.Encode(buffer, true);
      codeLength += encodeLength;
    }

    if(secondaryKey != null){
      encodeLength = secondaryKey.Encode(buffer, false);
      codeLength += encodeLength;
      // The primitive [0] tag is prefixed after the secondary key content, and its bytes count
      // toward codeLength.
      codeLength += buffer.EncodeTagAndLength((short)(128), (short)(0), (short)(0), encodeLength);
    }

    // Written last, so it lands first in the output. It must be non-null.
    encodeLength = primaryKey.Encode(buffer, true);
    codeLength += encodeLength;

    if (explicitTagging) {
      codeLength += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, codeLength);
    }

    return codeLength;
  }



} // class GostPrivateKeys

//
// GostPrivateKeyTimeValidityControlMode
//
public class GostPrivateKeyTimeValidityControlMode : Asn1BitString {
  /// <summary>
  /// Two named bit positions, 0 and 1.
  /// </summary>
  public static readonly int pktvcmUseCertificate = 0;
  public static readonly int pktvcmUseContainer = 1;

    public GostPrivateKeyTimeValidityControlMode(){
       // A single zero byte holds both named bits, with each flag clear.
       mValue = new byte[1];
    }

    public GostPrivateKeyTimeValidityControlMode(int numbits_, byte[] data):
      base(numbits_, data){}

    public GostPrivateKeyTimeValidityControlMode(bool[] bitValues):
      base(bitValues){}

    public GostPrivateKeyTimeValidityControlMode(string value_):
      base(value_){}

    public GostPrivateKeyTimeValidityControlMode(BitArray bitArray):
      base(bitArray){}

} // class GostPrivateKeyTimeValidityControlMode

//
// GostPrivateMasks
//
public class GostPrivateMasks : Asn1Type {
    public Gost28147_89_Key mask;
    /// <summary>
    /// Must hold 12 to 16 octets, which is checked on both decode and encode.
    /// </summary>
    public Asn1OctetString randomStatus;
    public Gost28147_89_MAC hmacRandom;

    public GostPrivateMasks () {
    }

    public GostPrivateMasks (
      Gost28147_89_Key mask_ ,
      Asn1OctetString randomStatus_ ,
      Gost28147_89_MAC hmacRandom_ )

    {
      this.mask = mask_;
      this.randomStatus = randomStatus_;
      this.hmacRandom = hmacRandom_;
    }

    public GostPrivateMasks (
      byte[] mask_ ,
      byte[] randomStatus_ ,
      byte[] hmacRandom_ )

    {
      this.mask = new Gost28147_89_Key (mask_);
      this.randomStatus = new Asn1OctetString (randomStatus_);
      this.hmacRandom = new Gost28147_89_MAC (hmacRandom_);
    }



    /// <summary> Initialize all components</summary>
    public void Init()
    {
      mask = null;
      randomStatus = null;
      hmacRandom = null;
    }


  public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
       {
    int len = explicitTagging?
      MatchTag (buffer, Asn1Tag.SEQUENCE)
      :implicitLength;


    Init();


    Asn1BerDecodeContext context2 = new Asn1BerDecodeContext (buffer, len);
    IntHolder elemLen2 = new IntHolder();


    // All three components are required OCTET STRINGs with tag 4, so only position separates them:
    // mask, then randomStatus, then hmacRandom.
    if (context2.MatchElemTag ((short)(0), (short)(0), 4, elemLen2, false)) {
      mask = new Gost28147_89_Key ();
      mask.Decode (buffer, true, elemLen2.mValue);

    }
    else{
      throw new Asn1MissingRequiredException (buffer);
    }


    if (context2.MatchElemTag ((short)(0), (short)(0), 4, elemLen2, false)) {
      randomStatus = new Asn1OctetString ();
      randomStatus.Decode (buffer, true, elemLen2.mValue);
      // Example: 11 or 17 octets throws Asn1ConsVioException, while 12 through 16 pass.
      if (randomStatus.Length < 12 ||randomStatus.Length > 16){
        throw new Asn1ConsVioException ("randomStatus.Length", randomStatus.Length);
      }


    }
    else{
      throw new Asn1MissingRequiredException (buffer);
    }


    if (context2.MatchElemTag ((short)(0), (short)(0), 4, elemLen2, false)) {
      hmacRandom = new Gost28147_89_MAC ();
      hmacRandom.Decode (buffer, true, elemLen2.mValue);

    }
    else{
      throw new Asn1MissingRequiredException (buffer);
    }




  }

      public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
      {
    int codeLength = 0;
    int encodeLength;


    // hmacRandom is written before the randomStatus length check runs, so if that check throws,
    // the MAC bytes are already in the buffer.
    encodeLength = hmacRandom.Encode(buffer, true);
    codeLength += encodeLength;

    if (randomStatus.Length < 12 ||randomStatus.Length > 16){
      throw new Asn1ConsVioException ("randomStatus.Length", randomStatus.Length);
    }
    encodeLength = randomStatus.Encode(buffer, true);
    codeLength += encodeLength;

    // Written last so that it comes first on the wire. All three fields must be non-null here.
    encodeLength = mask.Encode(buffer, true);
    codeLength += encodeLength;

    if (explicitTagging) {
      codeLength += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, codeLength);
    }

    return codeLength;
  }



} // class GostPrivateMasks


} // namespace Gost_NortaVio_PrivateKey
