/*
 * Defines the ASN.1 types of a key container header and of the key properties it refers to, plus
 * object identifier arcs and numeric bounds for container versions and container extensions. Each
 * structured type follows one pattern: Decode matches the outer SEQUENCE tag when tagging is
 * explicit, resets every field through Init, then reads members in declaration order, throwing for
 * a missing required member and nulling an absent optional one. Encode walks the members in
 * reverse, because the BER encode buffer is filled from its end, and adds the SEQUENCE header only
 * when asked. Null marks an absent optional member in both directions.
 */
using System;
using Com.Objsys.Asn1.Runtime;
using NortaVio.Asn1.CertificateExtensions;
namespace NortaVio.Asn1.Gost_NortaVio_PrivateKey {
/// <summary>
/// All members are static, so the class serves only as a holder for identifier arcs, given as int
/// arrays for Asn1ObjectIdentifier, and for numeric bounds.
/// </summary>
public class _Gost_NortaVio_PrivateKeyValues {
  public _Gost_NortaVio_PrivateKeyValues () {}
  public static readonly int[] id_NortaVio_private_keys_v1 = {1, 2, 643, 2, 2, 37, 1};
  public static readonly int[] id_NortaVio_private_keys_v2 = {1, 2, 643, 2, 2, 37, 2};
  public static readonly int[] id_NortaVio_private_keys_fkc = {1, 2, 643, 2, 2, 37, 3};
  /// <summary>
  /// The full and partof identifiers add one more arc, 1 and 2, to the v2 identifier, so they sit
  /// below it.
  /// </summary>
  public static readonly int[] id_NortaVio_private_keys_v2_full = {1, 2, 643, 2, 2, 37, 2, 1};
  public static readonly int[] id_NortaVio_private_keys_v2_partof = {1, 2, 643, 2, 2, 37, 2, 2};
  public static readonly int[] id_NortaVio_private_keys_v4 = {1, 2, 643, 2, 2, 37, 4};
  public static readonly long ub_container_default_name = 64;
  public static readonly long ub_container_name_length = 64;
  /// <summary>
  /// The extension identifiers that follow each add one arc, numbered 1 to 11, to this identifier.
  /// </summary>
  public static readonly int[] id_NortaVio_private_keys_extension = {1, 2, 643, 2, 2, 37, 3};
  public static readonly int[] id_NortaVio_private_keys_extension_intermidiate_store = {1, 2, 643, 2, 2, 37, 3, 1};
  public static readonly int[] id_NortaVio_private_keys_extension_signature_trust_store = {1, 2, 643, 2, 2, 37, 3, 2};
  public static readonly int[] id_NortaVio_private_keys_extension_exchange_trust_store = {1, 2, 643, 2, 2, 37, 3, 3};
  public static readonly int[] id_cp_pke_friendly_name = {1, 2, 643, 2, 2, 37, 3, 4};
  public static readonly int[] id_NortaVio_private_keys_extension_private_key_usage_period = {1, 2, 643, 2, 2, 37, 3, 5};
  public static readonly int[] id_NortaVio_private_keys_extension_uec_symmetric_key_derive_counter = {1, 2, 643, 2, 2, 37, 3, 6};
  /// <summary>
  /// Largest unsigned 32-bit value, 2^32 - 1, held as a long because it does not fit in an int.
  /// </summary>
  public static readonly long maxDWORD = 4294967295L;
  public static readonly int[] id_NortaVio_private_keys_extension_primary_key_properties = {1, 2, 643, 2, 2, 37, 3, 7};
  public static readonly int[] id_NortaVio_private_keys_extension_secondary_key_properties = {1, 2, 643, 2, 2, 37, 3, 8};
  public static readonly int[] id_NortaVio_private_keys_extension_signature_key_usage_period = {1, 2, 643, 2, 2, 37, 3, 9};
  public static readonly int[] id_NortaVio_private_keys_extension_exchange_key_usage_period = {1, 2, 643, 2, 2, 37, 3, 10};
  public static readonly int[] id_NortaVio_private_keys_extension_key_time_validity_control_mode = {1, 2, 643, 2, 2, 37, 3, 11};
} // End Of _Gost_NortaVio_PrivateKeyValues Class


/// <summary>
/// An INTEGER whose named values are the constants below; the constructors and Decode store
/// whatever value they are given.
/// </summary>
public class KeyType : Asn1Integer {

  public KeyType () {}

  public KeyType (long value_) : base(value_) {}



  public const int signature = 0;
  public const int exchange = 1;
  public const int symmetric = 2;
  /// <summary>
  /// Delegates entirely to Asn1Integer, which matches the INTEGER tag when explicitTagging is true
  /// and otherwise takes the content length from implicitLength.
  /// </summary>
  public override void Decode (Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength) {

	base.Decode (buffer, explicitTagging, implicitLength);
  }

  /// <summary>
  /// Writes the content octets with tagging off, then prefixes the universal INTEGER tag and length
  /// only when explicitTagging is true; the result counts both, e.g. value 1 gives 1 content octet
  /// plus 2 header octets, returning 3.
  /// </summary>
  public override int Encode (Asn1BerEncodeBuffer buffer, bool explicitTagging) {

	int encodedLength = base.Encode (buffer, false);

	if (explicitTagging) {
	  encodedLength += buffer.EncodeTagAndLength (Asn1Integer._TAG, encodedLength);
	}

	return encodedLength;
  }

} // End of KeyType


/// <summary>
/// A plain INTEGER with no named values; all encoding and decoding comes from Asn1Integer.
/// </summary>
public class UecSymmetricKeyDeriveCounter : Asn1Integer {

  public UecSymmetricKeyDeriveCounter () {}

  public UecSymmetricKeyDeriveCounter (long value_) : base(value_) {}



} // End of UecSymmetricKeyDeriveCounter


/// <summary>
/// SEQUENCE of key type, usage period and optional derive counter; keyType and keyUsagePeriod are
/// required, as Decode throws without them and Encode dereferences both without a null check.
/// </summary>
public class KeyProperties : Asn1Type {

  public KeyType keyType;
  public PrivateKeyUsagePeriod keyUsagePeriod;
  /// <summary>
  /// Optional; null means the element is absent and it is left out on encode.
  /// </summary>
  public Asn1Integer keyDeriveCounter;



  public KeyProperties () {}

  public KeyProperties (KeyType keyType_, PrivateKeyUsagePeriod keyUsagePeriod_, Asn1Integer keyDeriveCounter_) {
	this.keyType = keyType_;
	this.keyUsagePeriod = keyUsagePeriod_;
	this.keyDeriveCounter = keyDeriveCounter_;
  }

  public KeyProperties (KeyType keyType_, PrivateKeyUsagePeriod keyUsagePeriod_) {
	this.keyType = keyType_;
	this.keyUsagePeriod = keyUsagePeriod_;
  }

  public KeyProperties (long keyType_, PrivateKeyUsagePeriod keyUsagePeriod_, long keyDeriveCounter_) {
	this.keyType = new KeyType (keyType_);
	this.keyUsagePeriod = keyUsagePeriod_;
	this.keyDeriveCounter = new Asn1Integer (keyDeriveCounter_);
  }

  public KeyProperties (long keyType_, PrivateKeyUsagePeriod keyUsagePeriod_) {
	this.keyType = new KeyType (keyType_);
	this.keyUsagePeriod = keyUsagePeriod_;
  }

  /// <summary>
  /// Clears every member so a reused instance keeps nothing from an earlier Decode.
  /// </summary>
  public void Init () {
	keyType = null;
	keyUsagePeriod = null;
	keyDeriveCounter = null;
  }

  public override void Decode (Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength) {

	int totalLength = explicitTagging ? MatchTag (buffer, Asn1Tag.SEQUENCE) : implicitLength;
	Init ();
	Asn1BerDecodeContext context = new Asn1BerDecodeContext (buffer, totalLength);
	IntHolder elemLen = new IntHolder ();
	// Universal primitive tag 2 is INTEGER; the key type must come first or the whole decode
	// fails.
	if (context.MatchElemTag (0, 0, 2, elemLen, false)) {
	  this.keyType = new KeyType ();
	  ((Asn1Type) this.keyType).Decode (buffer, true, elemLen.mValue);
	}
	else {
	  throw new Asn1MissingRequiredException (buffer);
	}


	// Universal constructed tag 16 is SEQUENCE, the tag expected for the usage period.
	if (context.MatchElemTag (0, 0x20, 16, elemLen, false)) {
	  this.keyUsagePeriod = new PrivateKeyUsagePeriod ();
	  this.keyUsagePeriod.Decode (buffer, true, elemLen.mValue);
	}
	else {
	  throw new Asn1MissingRequiredException (buffer);
	}

	// The counter is also an INTEGER, so it is recognized only by its position after the period;
	// if the next element is not an INTEGER, the counter stays null.
	if (context.MatchElemTag (0, 0, 2, elemLen, false)) {
	  this.keyDeriveCounter = new Asn1Integer ();
	  ((Asn1Type) this.keyDeriveCounter).Decode (buffer, true, elemLen.mValue);
	}
	else {
	  keyDeriveCounter = null;
	}



  }

  /// <summary>
  /// Members go out counter, period, keyType because the buffer grows backward, which puts them on
  /// the wire as keyType, period, counter.
  /// </summary>
  public override int Encode (Asn1BerEncodeBuffer buffer, bool explicitTagging) {

	int totalLength = 0;

	int encodedLength;
	if (keyDeriveCounter != null) {
	  encodedLength = ((Asn1Type) this.keyDeriveCounter).Encode (buffer, true);
	  totalLength += encodedLength;
	}
	encodedLength = this.keyUsagePeriod.Encode (buffer, true);
	totalLength += encodedLength;

	encodedLength = ((Asn1Type) this.keyType).Encode (buffer, true);
	totalLength += encodedLength;


	// The SEQUENCE header wraps the sum of all member lengths, so it can only be written after
	// every member.
	if (explicitTagging) {
	  totalLength += buffer.EncodeTagAndLength (Asn1Tag.SEQUENCE, totalLength);
	}

	return totalLength;
  }

} // End of KeyProperties


/// <summary>
/// An AlgorithmIdentifier under another name: it adds only constructors forwarding to the base, so
/// its encoding and decoding are the base class's.
/// </summary>
public class PasswordPolicy : NortaVio.Asn1.PKIX1Explicit88.AlgorithmIdentifier {

  public PasswordPolicy () {}

  public PasswordPolicy (Asn1ObjectIdentifier algorithm_, Asn1OpenType parameters_) : base(algorithm_, parameters_) {}

  public PasswordPolicy (Asn1ObjectIdentifier algorithm_) : base(algorithm_) {}

  public PasswordPolicy (int[] algorithm_, Asn1Type parameters_) : base(algorithm_, parameters_) {}

  public PasswordPolicy (int[] algorithm_) : base(algorithm_) {}

} // End of PasswordPolicy


/// <summary>
/// Container header SEQUENCE: containerName and attributes are required, containerSecurityLevel is
/// an INTEGER defaulting to 1, and the other members are optional with context-specific tags [0] to
/// [5] replacing their own tags.
/// </summary>
public class TBSCProGostKeyHeader : Asn1Type {

  public NortaVio.Asn1.PKIX1Explicit88.AlgorithmIdentifier containerAlgoritmIdentifier;
  public Asn1UTF8String containerName;
  public CProKCCAttributes attributes;
  /// <summary>
  /// The default constructor, the two-argument constructors and Init all set this to 1; Encode
  /// calls Equals on it, so it must not be null at encode time.
  /// </summary>
  public Asn1Integer containerSecurityLevel;
  public CProSoftAuthInfo authInfo;
  public CProKeyInfo primaryKey;
  public CProKeyInfo secondaryKey;
  public NortaVio.Asn1.PKIX1Explicit88.Extensions extensions;
  public Asn1UTF8String secondaryEncryptionContainerName;



  public TBSCProGostKeyHeader () {
	this.containerSecurityLevel = new Asn1Integer (1);
  }

  public TBSCProGostKeyHeader (NortaVio.Asn1.PKIX1Explicit88.AlgorithmIdentifier containerAlgoritmIdentifier_, Asn1UTF8String containerName_, CProKCCAttributes attributes_, Asn1Integer containerSecurityLevel_, CProSoftAuthInfo authInfo_, CProKeyInfo primaryKey_, CProKeyInfo secondaryKey_, NortaVio.Asn1.PKIX1Explicit88.Extensions extensions_, Asn1UTF8String secondaryEncryptionContainerName_) {
	this.containerAlgoritmIdentifier = containerAlgoritmIdentifier_;
	this.containerName = containerName_;
	this.attributes = attributes_;
	this.containerSecurityLevel = containerSecurityLevel_;
	this.authInfo = authInfo_;
	this.primaryKey = primaryKey_;
	this.secondaryKey = secondaryKey_;
	this.extensions = extensions_;
	this.secondaryEncryptionContainerName = secondaryEncryptionContainerName_;
  }

  public TBSCProGostKeyHeader (Asn1UTF8String containerName_, CProKCCAttributes attributes_) {
	this.containerName = containerName_;
	this.attributes = attributes_;
	this.containerSecurityLevel = new Asn1Integer (1);
  }

  public TBSCProGostKeyHeader (NortaVio.Asn1.PKIX1Explicit88.AlgorithmIdentifier containerAlgoritmIdentifier_, string containerName_, CProKCCAttributes attributes_, long containerSecurityLevel_, CProSoftAuthInfo authInfo_, CProKeyInfo primaryKey_, CProKeyInfo secondaryKey_, NortaVio.Asn1.PKIX1Explicit88.Extensions extensions_, string secondaryEncryptionContainerName_) {
	this.containerAlgoritmIdentifier = containerAlgoritmIdentifier_;
	this.containerName = new Asn1UTF8String (containerName_);
	this.attributes = attributes_;
	this.containerSecurityLevel = new Asn1Integer (containerSecurityLevel_);
	this.authInfo = authInfo_;
	this.primaryKey = primaryKey_;
	this.secondaryKey = secondaryKey_;
	this.extensions = extensions_;
	this.secondaryEncryptionContainerName = new Asn1UTF8String (secondaryEncryptionContainerName_);
  }

  public TBSCProGostKeyHeader (string containerName_, CProKCCAttributes attributes_) {
	this.containerName = new Asn1UTF8String (containerName_);
	this.attributes = attributes_;
	this.containerSecurityLevel = new Asn1Integer (1);
  }

  /// <summary>
  /// Restores the default of 1 rather than null, so a header whose encoding leaves the level out
  /// decodes back to 1.
  /// </summary>
  public void Init () {
	containerAlgoritmIdentifier = null;
	containerName = null;
	attributes = null;
	containerSecurityLevel = new Asn1Integer (1);
	authInfo = null;
	primaryKey = null;
	secondaryKey = null;
	extensions = null;
	secondaryEncryptionContainerName = null;
  }

  public override void Decode (Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength) {

	int totalLength = explicitTagging ? MatchTag (buffer, Asn1Tag.SEQUENCE) : implicitLength;
	Init ();
	Asn1BerDecodeContext context = new Asn1BerDecodeContext (buffer, totalLength);
	IntHolder elemLen = new IntHolder ();
	// Class 0x80 is context-specific; constructed [0] replaces the AlgorithmIdentifier's SEQUENCE
	// tag, so the member decodes with explicitTagging false and the length from the matched tag.
	if (context.MatchElemTag (0x80, 0x20, 0, elemLen, true)) {
	  this.containerAlgoritmIdentifier = new NortaVio.Asn1.PKIX1Explicit88.AlgorithmIdentifier ();
	  this.containerAlgoritmIdentifier.Decode (buffer, false, elemLen.mValue);
	}
	else {
	  this.containerAlgoritmIdentifier = null;
	}

	// Universal tag 12 is UTF8String; a header without a name is rejected.
	if (context.MatchElemTag (0, 0, 12, elemLen, false)) {
	  this.containerName = new Asn1UTF8String ();
	  ((Asn1Type) this.containerName).Decode (buffer, true, elemLen.mValue);
	}
	else {
	  throw new Asn1MissingRequiredException (buffer);
	}


	// Universal primitive tag 3 is BIT STRING, the tag expected for attributes.
	if (context.MatchElemTag (0, 0, 3, elemLen, false)) {
	  this.attributes = new CProKCCAttributes ();
	  ((Asn1Type) this.attributes).Decode (buffer, true, elemLen.mValue);
	}
	else {
	  throw new Asn1MissingRequiredException (buffer);
	}

	// Optional with no else branch: if no INTEGER follows the attributes, the 1 set by Init
	// remains.
	if (context.MatchElemTag (0, 0, 2, elemLen, false)) {
	  this.containerSecurityLevel = new Asn1Integer ();
	  ((Asn1Type) this.containerSecurityLevel).Decode (buffer, true, elemLen.mValue);
	}

	// Tags [1] to [4] are constructed and implicit, so each member decodes its content without its
	// own tag, and each absent one becomes null.
	if (context.MatchElemTag (0x80, 0x20, 1, elemLen, true)) {
	  this.authInfo = new CProSoftAuthInfo ();
	  this.authInfo.Decode (buffer, false, elemLen.mValue);
	}
	else {
	  this.authInfo = null;
	}

	if (context.MatchElemTag (0x80, 0x20, 2, elemLen, true)) {
	  this.primaryKey = new CProKeyInfo ();
	  this.primaryKey.Decode (buffer, false, elemLen.mValue);
	}
	else {
	  this.primaryKey = null;
	}

	if (context.MatchElemTag (0x80, 0x20, 3, elemLen, true)) {
	  this.secondaryKey = new CProKeyInfo ();
	  this.secondaryKey.Decode (buffer, false, elemLen.mValue);
	}
	else {
	  this.secondaryKey = null;
	}

	if (context.MatchElemTag (0x80, 0x20, 4, elemLen, true)) {
	  this.extensions = new NortaVio.Asn1.PKIX1Explicit88.Extensions ();
	  this.extensions.Decode (buffer, false, elemLen.mValue);
	}
	else {
	  this.extensions = null;
	}

	// Form 0 here, since a UTF8String content is primitive.
	if (context.MatchElemTag (0x80, 0, 5, elemLen, true)) {
	  this.secondaryEncryptionContainerName = new Asn1UTF8String ();
	  ((Asn1Type) this.secondaryEncryptionContainerName).Decode (buffer, false, elemLen.mValue);
	}
	else {
	  this.secondaryEncryptionContainerName = null;
	}



  }

  /// <summary>
  /// Mirrors Decode from last to first; each implicitly tagged member writes its content alone,
  /// then gets its context-specific tag and length, and both counts are added to totalLength.
  /// </summary>
  public override int Encode (Asn1BerEncodeBuffer buffer, bool explicitTagging) {

	int totalLength = 0;

	int encodedLength;
	if (secondaryEncryptionContainerName != null) {
	  encodedLength = ((Asn1Type) this.secondaryEncryptionContainerName).Encode (buffer, false);
	  totalLength += encodedLength;
	  totalLength += buffer.EncodeTagAndLength (0x80, 0, 5, encodedLength);
	}

	if (extensions != null) {
	  encodedLength = this.extensions.Encode (buffer, false);
	  totalLength += encodedLength;
	  totalLength += buffer.EncodeTagAndLength (0x80, 0x20, 4, encodedLength);
	}

	if (secondaryKey != null) {
	  encodedLength = this.secondaryKey.Encode (buffer, false);
	  totalLength += encodedLength;
	  totalLength += buffer.EncodeTagAndLength (0x80, 0x20, 3, encodedLength);
	}

	if (primaryKey != null) {
	  encodedLength = this.primaryKey.Encode (buffer, false);
	  totalLength += encodedLength;
	  totalLength += buffer.EncodeTagAndLength (0x80, 0x20, 2, encodedLength);
	}

	if (authInfo != null) {
	  encodedLength = this.authInfo.Encode (buffer, false);
	  totalLength += encodedLength;
	  totalLength += buffer.EncodeTagAndLength (0x80, 0x20, 1, encodedLength);
	}

	// A level of 1 produces no octets, and decoding such output relies on Init to restore 1; any
	// other value, e.g. 2, is written as a tagged INTEGER.
	if (!containerSecurityLevel.Equals (1L)) {
	  encodedLength = ((Asn1Type) this.containerSecurityLevel).Encode (buffer, true);
	  totalLength += encodedLength;
	}

	// attributes and containerName are written unconditionally, so a null in either throws instead
	// of producing a header without them.
	encodedLength = ((Asn1Type) this.attributes).Encode (buffer, true);
	totalLength += encodedLength;

	encodedLength = ((Asn1Type) this.containerName).Encode (buffer, true);
	totalLength += encodedLength;

	if (containerAlgoritmIdentifier != null) {
	  encodedLength = this.containerAlgoritmIdentifier.Encode (buffer, false);
	  totalLength += encodedLength;
	  totalLength += buffer.EncodeTagAndLength (0x80, 0x20, 0, encodedLength);
	}

	if (explicitTagging) {
	  totalLength += buffer.EncodeTagAndLength (Asn1Tag.SEQUENCE, totalLength);
	}

	return totalLength;
  }

} // End of TBSCProGostKeyHeader

} // End of namespace NortaVio.Asn1.Gost_NortaVio_PrivateKey
