/*
 * Defines BER encoders and decoders for several ASN.1 structures and static object identifier
 * tables. The structures are a key usage period, password-based encryption parameters, a key
 * license with its to-be-hashed body and bit-string area, a two-value enumeration and a blob
 * parameter sequence. Each sequence type follows one pattern: Decode reads an optional SEQUENCE
 * header and calls Init to clear its fields, then matches components in declaration order within
 * the sequence length. Encode writes components last to first, adding each tag and length after
 * its content, and returns the number of bytes written. The two plain classes that pair an
 * identifier with a type fill the static tables at the end of their namespaces.
 */
using Com.Objsys.Asn1.Runtime;

namespace NortaVio.Asn1.CertificateExtensions
{
    /// <summary>
    /// Pairs a policy qualifier object identifier with the ASN.1 type instance for its value; the
    /// parameterless constructor leaves both null.
    /// </summary>
    public class CERT_POLICY_QUALIFIER
    {
        public Asn1ObjectIdentifier id;
        public Asn1Type Qualifier;
        public CERT_POLICY_QUALIFIER()
        {
            id = null;
            Qualifier = null;
        }
        public CERT_POLICY_QUALIFIER(Asn1ObjectIdentifier id_, Asn1Type Qualifier_)
        {
            id = id_;
            Qualifier = Qualifier_;
        }
    }
}

namespace NortaVio.Asn1.CertificateExtensions
{
    /// <summary>
    /// Sequence of two optional times, tagged [0] and [1] in the context class; either field may be
    /// null, and a null field is left out when encoding.
    /// </summary>
    public class PrivateKeyUsagePeriod : Asn1Type
    {
        public Asn1GeneralizedTime notBefore;
        public Asn1GeneralizedTime notAfter;
        public PrivateKeyUsagePeriod()
        {
        }
        public PrivateKeyUsagePeriod(Asn1GeneralizedTime notBefore_, Asn1GeneralizedTime notAfter_)
        {
            notBefore = notBefore_;
            notAfter = notAfter_;
        }
        public PrivateKeyUsagePeriod(string notBefore_, string notAfter_)
        {
            notBefore = new Asn1GeneralizedTime(notBefore_);
            notAfter = new Asn1GeneralizedTime(notAfter_);
        }
        /// <summary>
        /// Clears both fields so that a decode finding neither optional element leaves them null
        /// instead of keeping values from an earlier decode.
        /// </summary>
        public void Init()
        {
            notBefore = null;
            notAfter = null;
        }
        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            // With explicit tagging the SEQUENCE tag is read here and its length bounds the
            // context; otherwise the caller has already dealt with the tag and passes the content
            // length in.
            int totalLength = (explicitTagging) ? MatchTag(buffer, Asn1Tag.SEQUENCE) : implicitLength;
            Init();
            Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalLength);
            IntHolder elemLen = new IntHolder();
            // notBefore is taken only if the next tag is context [0]; when it is absent the field
            // stays null and the code goes on to try [1]. The time is decoded with explicit false
            // because the context tag takes the place of its universal tag.
            if (context.MatchElemTag(Asn1Tag.CTXT, Asn1Tag.PRIM, 0, elemLen, true))
            {
                notBefore = new Asn1GeneralizedTime(true);
                notBefore.Decode(buffer, false, elemLen.mValue);
            }
            if (context.MatchElemTag(Asn1Tag.CTXT, Asn1Tag.PRIM, 1, elemLen, true))
            {
                notAfter = new Asn1GeneralizedTime(true);
                notAfter.Decode(buffer, false, elemLen.mValue);
            }
        }
        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            int total_len = 0;
            int itemLen;
            // notAfter is written before notBefore because each item, and then its tag and length,
            // goes in front of what the buffer already holds, so the output reads [0] then [1].
            // For example a 15-byte time under [1] adds 15 content bytes plus 2 header bytes, 17
            // in all.
            if ((object)notAfter != null)
            {
                itemLen = notAfter.Encode(buffer, false);
                total_len += itemLen;
                total_len += buffer.EncodeTagAndLength(Asn1Tag.CTXT, Asn1Tag.PRIM, 1, itemLen);
            }
            if ((object)notBefore != null)
            {
                itemLen = notBefore.Encode(buffer, false);
                total_len += itemLen;
                total_len += buffer.EncodeTagAndLength(Asn1Tag.CTXT, Asn1Tag.PRIM, 0, itemLen);
            }
            // The outer SEQUENCE header covers every byte counted so far, so it has to come last.
            if (explicitTagging)
            {
                total_len += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, total_len);
            }
            return total_len;
        }
    }
}

namespace NortaVio.Asn1.CertificateExtensions
{
    public class _CertificateExtensionsValues
    {
        public _CertificateExtensionsValues()
        {
        }

        /// <summary>
        /// Arcs of the key usage period extension identifier, wrapped in an Asn1ObjectIdentifier on
        /// the next line.
        /// </summary>
        public readonly static int[] id_ce_privateKeyUsagePeriod = new int[]{2, 5, 29, 16};

        /// <summary>
        /// Pairs that identifier with a new PrivateKeyUsagePeriod whose two times are null; the
        /// entry names the value type of the extension and holds no time data.
        /// </summary>
        public readonly static NortaVio.Asn1.PKIX1Explicit88.EXTENSION_CLASS privateKeyUsagePeriod = new NortaVio.Asn1.PKIX1Explicit88.EXTENSION_CLASS(new Asn1ObjectIdentifier(NortaVio.Asn1.CertificateExtensions._CertificateExtensionsValues.id_ce_privateKeyUsagePeriod), new NortaVio.Asn1.CertificateExtensions.PrivateKeyUsagePeriod());

        /// <summary>
        /// Extension set with exactly one entry. C# runs static field initializers in textual
        /// order, so the pairing above is already built when this array is created.
        /// </summary>
        public readonly static NortaVio.Asn1.PKIX1Explicit88.EXTENSION_CLASS[] ExtensionSet = new NortaVio.Asn1.PKIX1Explicit88.EXTENSION_CLASS[]{NortaVio.Asn1.CertificateExtensions._CertificateExtensionsValues.privateKeyUsagePeriod};

        /// <summary>
        /// Empty table: no policy qualifier is listed.
        /// </summary>
        public readonly static NortaVio.Asn1.CertificateExtensions.CERT_POLICY_QUALIFIER[] SupportedPolicyQualifiers = new NortaVio.Asn1.CertificateExtensions.CERT_POLICY_QUALIFIER[]{};
    }
}

namespace NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions
{
    /// <summary>
    /// Couples an algorithm object identifier with the ASN.1 type of its parameters;
    /// PBEGostAlgorithms is built from it.
    /// </summary>
    public class ALGORITHM_IDENTIFIER
    {
        public Asn1ObjectIdentifier id;
        public Asn1Type Type;
        public ALGORITHM_IDENTIFIER()
        {
            id = null;
            Type = null;
        }
        public ALGORITHM_IDENTIFIER(Asn1ObjectIdentifier id_, Asn1Type Type_)
        {
            id = id_;
            Type = Type_;
        }
    }
}

namespace NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions
{
    /// <summary>
    /// Enumerated value limited to the two named constants, 0 and 1; any other number is rejected
    /// both after decoding and before encoding.
    /// </summary>
    public class CertificateAndCrlMatchingTechnique : Asn1Enumerated
    {
        public const int mtMicrosoftMatchingTechnique = 0;
        public const int mtRfc3280MatchingTechnique = 1;
        public CertificateAndCrlMatchingTechnique()
            : base()
        {
        }
        public CertificateAndCrlMatchingTechnique(int value_)
            : base(value_)
        {
        }
        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            base.Decode(buffer, explicitTagging, implicitLength);
            // The base decoder accepts any integer, so the range check comes afterwards. For
            // example, a value of 2 is read in full and then raises Asn1InvalidEnumException
            // carrying 2.
            if (mValue != 0 && mValue != 1)
            {
                throw new Asn1InvalidEnumException((long)mValue);
            }
        }
        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            // The check runs before anything is written, so a rejected value adds no bytes to the
            // buffer.
            if (mValue != 0 && mValue != 1)
            {
                throw new Asn1InvalidEnumException((long)mValue);
            }
            // Only the content is encoded here. The ENUMERATED tag goes in front only when
            // explicit tagging is asked for, which lets an enclosing type supply its own implicit
            // tag instead.
            int total_len = base.Encode(buffer, false);
            if (explicitTagging)
            {
                total_len += buffer.EncodeTagAndLength(Asn1Enumerated._TAG, total_len);
            }
            return total_len;
        }
    }
}

namespace NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions
{
    /// <summary>
    /// Password-based encryption parameters: a 16-octet salt, an iteration count and an 8-octet IV,
    /// all required and in that order.
    /// </summary>
    public class PBENortaVioGostParameters : Asn1Type
    {
        public Asn1OctetString salt;
        public Asn1Integer iterationCount;
        public Asn1OctetString iv;
        public PBENortaVioGostParameters()
        {
        }
        public PBENortaVioGostParameters(Asn1OctetString salt_, Asn1Integer iterationCount_, Asn1OctetString iv_)
        {
            salt = salt_;
            iterationCount = iterationCount_;
            iv = iv_;
        }
        /// <summary>
        /// The byte arrays are wrapped as octet strings without a length check; lengths are
        /// enforced only by Encode and Decode.
        /// </summary>
        public PBENortaVioGostParameters(byte[] salt_, long iterationCount_, byte[] iv_)
        {
            salt = new Asn1OctetString(salt_);
            iterationCount = new Asn1Integer(iterationCount_);
            iv = new Asn1OctetString(iv_);
        }
        public void Init()
        {
            salt = null;
            iterationCount = null;
            iv = null;
        }
        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            int totalLength = (explicitTagging) ? MatchTag(buffer, Asn1Tag.SEQUENCE) : implicitLength;
            Init();
            Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalLength);
            IntHolder elemLen = new IntHolder();
            // The salt must come first as a universal OCTET STRING (tag 4), otherwise
            // Asn1MissingRequiredException is raised. A 15- or 17-byte salt is read in full and
            // then rejected with Asn1ConsVioException.
            if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 4, elemLen, false))
            {
                salt = new Asn1OctetString();
                salt.Decode(buffer, true, elemLen.mValue);
                if (salt.Length != 16)
                {
                    throw new Asn1ConsVioException("salt.Length", (long)salt.Length);
                }
            }
            else
            {
                throw new Asn1MissingRequiredException(buffer);
            }
            // The iteration count is a universal INTEGER (tag 2); its value has no range check.
            if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 2, elemLen, false))
            {
                iterationCount = new Asn1Integer();
                iterationCount.Decode(buffer, true, elemLen.mValue);
            }
            else
            {
                throw new Asn1MissingRequiredException(buffer);
            }
            // The same OCTET STRING tag is matched again for the IV, so only the fixed field order
            // tells salt and IV apart; the IV must be exactly 8 bytes.
            if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 4, elemLen, false))
            {
                iv = new Asn1OctetString();
                iv.Decode(buffer, true, elemLen.mValue);
                if (iv.Length != 8)
                {
                    throw new Asn1ConsVioException("iv.Length", (long)iv.Length);
                }
            }
            else
            {
                throw new Asn1MissingRequiredException(buffer);
            }
        }
        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            int total_len = 0;
            // All three fields must be non-null. Fields are written in reverse order (iv,
            // iterationCount, salt), and each length check sits just before its own write. A wrong
            // salt length therefore throws after iv and iterationCount are already in the buffer.
            // Example: a 16-byte salt, a count of 2048 and an 8-byte IV give 10 + 4 + 18 = 32
            // content bytes, and explicit tagging adds a 2-byte SEQUENCE header.
            if (iv.Length != 8)
            {
                throw new Asn1ConsVioException("iv.Length", (long)iv.Length);
            }
            int itemLen = iv.Encode(buffer, true);
            total_len += itemLen;
            itemLen = iterationCount.Encode(buffer, true);
            total_len += itemLen;
            if (salt.Length != 16)
            {
                throw new Asn1ConsVioException("salt.Length", (long)salt.Length);
            }
            itemLen = salt.Encode(buffer, true);
            total_len += itemLen;
            if (explicitTagging)
            {
                total_len += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, total_len);
            }
            return total_len;
        }
    }
}

namespace NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions
{
    /// <summary>
    /// License record: a to-be-hashed body sequence followed by a 12-octet hash; both are required.
    /// </summary>
    public class RestrictedCSPKeyLicense : Asn1Type
    {
        public RestrictedCSPKeyLicense_tbh tbh;
        public Asn1OctetString hash;
        public RestrictedCSPKeyLicense()
        {
        }
        public RestrictedCSPKeyLicense(RestrictedCSPKeyLicense_tbh tbh_, Asn1OctetString hash_)
        {
            tbh = tbh_;
            hash = hash_;
        }
        public RestrictedCSPKeyLicense(RestrictedCSPKeyLicense_tbh tbh_, byte[] hash_)
        {
            tbh = tbh_;
            hash = new Asn1OctetString(hash_);
        }
        public void Init()
        {
            tbh = null;
            hash = null;
        }
        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            int totalLength = (explicitTagging) ? MatchTag(buffer, Asn1Tag.SEQUENCE) : implicitLength;
            Init();
            Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalLength);
            IntHolder elemLen = new IntHolder();
            // The body is matched by the universal constructed SEQUENCE tag (16). It is decoded
            // with explicit tagging, so its own decoder handles the SEQUENCE header, unlike the
            // context-tagged elements elsewhere, which are decoded with explicit false.
            if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.CONS, 16, elemLen, false))
            {
                tbh = new RestrictedCSPKeyLicense_tbh();
                tbh.Decode(buffer, true, elemLen.mValue);
            }
            else
            {
                throw new Asn1MissingRequiredException(buffer);
            }
            if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 4, elemLen, false))
            {
                hash = new Asn1OctetString();
                hash.Decode(buffer, true, elemLen.mValue);
                // The hash length is fixed at 12 octets; any other length throws after the octets
                // have been read.
                if (hash.Length != 12)
                {
                    throw new Asn1ConsVioException("hash.Length", (long)hash.Length);
                }
            }
            else
            {
                throw new Asn1MissingRequiredException(buffer);
            }
        }
        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            int total_len = 0;
            // Both tbh and hash must be non-null. The hash length is checked before anything is
            // written, and hash is written ahead of tbh so the output reads body, then hash.
            if (hash.Length != 12)
            {
                throw new Asn1ConsVioException("hash.Length", (long)hash.Length);
            }
            int itemLen = hash.Encode(buffer, true);
            total_len += itemLen;
            itemLen = tbh.Encode(buffer, true);
            total_len += itemLen;
            if (explicitTagging)
            {
                total_len += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, total_len);
            }
            return total_len;
        }
    }
}

namespace NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions
{
    /// <summary>
    /// Bit string of license areas in which each constant is a bit position; no position 3 is
    /// named. The parameterless constructor allocates one byte, room for positions 0 to 7.
    /// </summary>
    public class RestrictedCSPKeyLicenseArea : Asn1BitString
    {
        public static readonly int licenseIssuer = 0;
        public static readonly int licenseCAKeyId = 1;
        public static readonly int licenseCSP = 2;
        public static readonly int licenseWinLogon = 4;
        public static readonly int licenseEFS = 5;
        public static readonly int licenseIPsec = 6;
        public static readonly int licenseCAdES = 7;
        public RestrictedCSPKeyLicenseArea()
            : base()
        {
            mValue = new byte[1];
        }
        public RestrictedCSPKeyLicenseArea(int numbits_, byte[] data)
            : base(numbits_, data)
        {
        }
        public RestrictedCSPKeyLicenseArea(System.Boolean[] bitValues)
            : base(bitValues)
        {
        }
        public RestrictedCSPKeyLicenseArea(string value_)
            : base(value_)
        {
        }
        public RestrictedCSPKeyLicenseArea(System.Collections.BitArray bitArray)
            : base(bitArray)
        {
        }
    }
}

namespace NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions
{
    /// <summary>
    /// License body: three required strings in fixed order, an optional integer under context tag
    /// [0] that defaults to 0, and an extension area kept as raw components in extElem1.
    /// </summary>
    public class RestrictedCSPKeyLicense_tbh : Asn1Type
    {
        public Asn1IA5String licenseUri;
        public Asn1UTF8String licenseText;
        public Asn1BitString licenseArea;
        public Asn1Integer idHashConstant;
        public Asn1OpenExt extElem1;
        public RestrictedCSPKeyLicense_tbh()
        {
            // Starting idHashConstant at 0 matches the default used by Decode, so Encode can
            // compare it against 0 without a null check.
            idHashConstant = new Asn1Integer(0L);
        }
        public RestrictedCSPKeyLicense_tbh(Asn1IA5String licenseUri_, Asn1UTF8String licenseText_, Asn1BitString licenseArea_, Asn1Integer idHashConstant_)
        {
            licenseUri = licenseUri_;
            licenseText = licenseText_;
            licenseArea = licenseArea_;
            idHashConstant = idHashConstant_;
        }
        public RestrictedCSPKeyLicense_tbh(Asn1IA5String licenseUri_, Asn1UTF8String licenseText_, Asn1BitString licenseArea_)
        {
            licenseUri = licenseUri_;
            licenseText = licenseText_;
            licenseArea = licenseArea_;
            idHashConstant = new Asn1Integer(0L);
        }
        public RestrictedCSPKeyLicense_tbh(string licenseUri_, string licenseText_, Asn1BitString licenseArea_, long idHashConstant_)
        {
            licenseUri = new Asn1IA5String(licenseUri_);
            licenseText = new Asn1UTF8String(licenseText_);
            licenseArea = licenseArea_;
            idHashConstant = new Asn1Integer(idHashConstant_);
        }
        public RestrictedCSPKeyLicense_tbh(string licenseUri_, string licenseText_, Asn1BitString licenseArea_)
        {
            licenseUri = new Asn1IA5String(licenseUri_);
            licenseText = new Asn1UTF8String(licenseText_);
            licenseArea = licenseArea_;
            idHashConstant = new Asn1Integer(0L);
        }
        public void Init()
        {
            licenseUri = null;
            licenseText = null;
            licenseArea = null;
            // idHashConstant is reset to 0 rather than null, so a decoded body that lacks [0]
            // reports the default value 0.
            idHashConstant = new Asn1Integer(0L);
            extElem1 = null;
        }
        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            int totalLength = (explicitTagging) ? MatchTag(buffer, Asn1Tag.SEQUENCE) : implicitLength;
            Init();
            Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalLength);
            IntHolder elemLen = new IntHolder();
            // The three required elements are matched by universal tags 22 (IA5String), 12
            // (UTF8String) and 3 (BIT STRING) in that order; when an expected element is not
            // found, Asn1MissingRequiredException is raised.
            if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 22, elemLen, false))
            {
                licenseUri = new Asn1IA5String();
                licenseUri.Decode(buffer, true, elemLen.mValue);
            }
            else
            {
                throw new Asn1MissingRequiredException(buffer);
            }
            if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 12, elemLen, false))
            {
                licenseText = new Asn1UTF8String();
                licenseText.Decode(buffer, true, elemLen.mValue);
            }
            else
            {
                throw new Asn1MissingRequiredException(buffer);
            }
            if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 3, elemLen, false))
            {
                // The area is decoded as a plain Asn1BitString, not a RestrictedCSPKeyLicenseArea,
                // so the named positions apply only as bit numbers.
                licenseArea = new Asn1BitString();
                licenseArea.Decode(buffer, true, elemLen.mValue);
            }
            else
            {
                throw new Asn1MissingRequiredException(buffer);
            }
            // Optional [0] integer; when it is absent, idHashConstant keeps the 0 set by Init.
            if (context.MatchElemTag(Asn1Tag.CTXT, Asn1Tag.PRIM, 0, elemLen, true))
            {
                idHashConstant = new Asn1Integer();
                idHashConstant.Decode(buffer, false, elemLen.mValue);
            }
            // Bytes left after the known elements belong to the extension area. If the next tag is
            // one of the four known tags, that element is a repeat or out of order, and
            // Asn1SeqOrderException is raised instead of storing it as an extension.
            if (!context.Expired())
            {
                Asn1Tag nextTag = buffer.PeekTag();
                if (nextTag.Equals(Asn1Tag.UNIV, Asn1Tag.PRIM, 22) || nextTag.Equals(Asn1Tag.UNIV, Asn1Tag.PRIM, 12) || nextTag.Equals(Asn1Tag.UNIV, Asn1Tag.PRIM, 3) || nextTag.Equals(Asn1Tag.CTXT, Asn1Tag.PRIM, 0))
                {
                    throw new Asn1SeqOrderException();
                }
                extElem1 = new Asn1OpenExt();
                // Every remaining component up to the end of the sequence length is appended to
                // extElem1, and Encode writes it back, so unknown additions survive a decode
                // followed by an encode.
                while (!context.Expired())
                {
                    extElem1.DecodeComponent(buffer);
                }
                return;
            }
            extElem1 = null;
        }
        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            int total_len = 0;
            int itemLen;
            // Written in reverse declaration order: extension components first so they end up
            // last, then [0] only when idHashConstant is not 0, then the three required strings.
            // The default is therefore never put in the output, and licenseArea, licenseText and
            // licenseUri must be non-null.
            if ((object)extElem1 != null)
            {
                itemLen = extElem1.Encode(buffer, false);
                total_len += itemLen;
            }
            if (!idHashConstant.Equals(0L))
            {
                itemLen = idHashConstant.Encode(buffer, false);
                total_len += itemLen;
                // For example, idHashConstant 5 adds 1 content byte plus a 2-byte [0] header, 3
                // bytes in all.
                total_len += buffer.EncodeTagAndLength(Asn1Tag.CTXT, Asn1Tag.PRIM, 0, itemLen);
            }
            itemLen = licenseArea.Encode(buffer, true);
            total_len += itemLen;
            itemLen = licenseText.Encode(buffer, true);
            total_len += itemLen;
            itemLen = licenseUri.Encode(buffer, true);
            total_len += itemLen;
            if (explicitTagging)
            {
                total_len += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, total_len);
            }
            return total_len;
        }
    }
}

namespace NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions
{
    /// <summary>
    /// Object identifier arcs for this module; all members are static and the constructor does
    /// nothing.
    /// </summary>
    public class _Cryptographic_Gost_Useful_DefinitionsValues
    {
        public _Cryptographic_Gost_Useful_DefinitionsValues()
        {
        }

        public readonly static int[] id_NortaVio = new int[]{1, 2, 643, 2, 2};

        /// <summary>
        /// Refers to the same array object as the root identifier above, not a copy, so changing an
        /// element through either field changes both.
        /// </summary>
        public readonly static int[] id_NortaVio_algorithms = NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions._Cryptographic_Gost_Useful_DefinitionsValues.id_NortaVio;

        /// <summary>
        /// The module identifiers further down extend this modules arc with two more arcs, the last
        /// one always 1.
        /// </summary>
        public readonly static int[] id_NortaVio_modules = new int[]{1, 2, 643, 2, 2, 1, 1};

        /// <summary>
        /// Each category identifier from here to the cc2 entry adds one arc to the root identifier.
        /// </summary>
        public readonly static int[] id_NortaVio_hashes = new int[]{1, 2, 643, 2, 2, 30};

        public readonly static int[] id_NortaVio_encrypts = new int[]{1, 2, 643, 2, 2, 31};

        public readonly static int[] id_NortaVio_signs = new int[]{1, 2, 643, 2, 2, 32};

        public readonly static int[] id_NortaVio_exchanges = new int[]{1, 2, 643, 2, 2, 33};

        public readonly static int[] id_NortaVio_extensions = new int[]{1, 2, 643, 2, 2, 34};

        public readonly static int[] id_NortaVio_ecc_signs = new int[]{1, 2, 643, 2, 2, 35};

        public readonly static int[] id_NortaVio_ecc_exchanges = new int[]{1, 2, 643, 2, 2, 36};

        public readonly static int[] id_NortaVio_private_keys = new int[]{1, 2, 643, 2, 2, 37};

        public readonly static int[] id_NortaVio_policyIds = new int[]{1, 2, 643, 2, 2, 38};

        public readonly static int[] id_NortaVio_policyQt = new int[]{1, 2, 643, 2, 2, 39};

        public readonly static int[] id_NortaVio_pkixcmp_infos = new int[]{1, 2, 643, 2, 2, 41};

        public readonly static int[] id_NortaVio_audit_service_types = new int[]{1, 2, 643, 2, 2, 42};

        public readonly static int[] id_NortaVio_audit_record_types = new int[]{1, 2, 643, 2, 2, 43};

        public readonly static int[] id_NortaVio_attributes = new int[]{1, 2, 643, 2, 2, 44};

        public readonly static int[] id_NortaVio_name_service_types = new int[]{1, 2, 643, 2, 2, 45};

        public readonly static int[] id_NortaVio_misc = new int[]{1, 2, 643, 2, 2, 46};

        public readonly static int[] id_NortaVio_ocsp_extensions = new int[]{1, 2, 643, 2, 2, 47};

        public readonly static int[] id_NortaVio_certificate_and_crl_extensions = new int[]{1, 2, 643, 2, 2, 49};

        public readonly static int[] id_NortaVio_cc2 = new int[]{1, 2, 643, 2, 2, 50};

        /// <summary>
        /// These two identifiers extend the certificate-and-CRL extensions arc above with one more
        /// arc each.
        /// </summary>
        public readonly static int[] id_NortaVio_extensions_certificate_and_crl_matching_technique = new int[]{1, 2, 643, 2, 2, 49, 1};

        public readonly static int[] id_NortaVio_ce_restrictedCSPKeyLicense = new int[]{1, 2, 643, 2, 2, 49, 2};

        public readonly static int[] cryptographic_Gost_Useful_Definitions = new int[]{1, 2, 643, 2, 2, 1, 1, 0, 1};

        public readonly static int[] gostR3411_94_DigestSyntax = new int[]{1, 2, 643, 2, 2, 1, 1, 1, 1};

        public readonly static int[] gostR3411_94_ParamSetSyntax = new int[]{1, 2, 643, 2, 2, 1, 1, 7, 1};

        public readonly static int[] gostR3410_2001_PKISyntax = new int[]{1, 2, 643, 2, 2, 1, 1, 9, 1};

        public readonly static int[] gostR3410_2001_SignatureSyntax = new int[]{1, 2, 643, 2, 2, 1, 1, 10, 1};

        public readonly static int[] gostR3410_2001_ParamSetSyntax = new int[]{1, 2, 643, 2, 2, 1, 1, 12, 1};

        public readonly static int[] gost28147_89_EncryptionSyntax = new int[]{1, 2, 643, 2, 2, 1, 1, 4, 1};

        public readonly static int[] gost28147_89_ParamSetSyntax = new int[]{1, 2, 643, 2, 2, 1, 1, 6, 1};

        public readonly static int[] gost_NortaVio_ExtendedKeyUsage = new int[]{1, 2, 643, 2, 2, 1, 1, 13, 1};

        public readonly static int[] gost_NortaVio_PrivateKey = new int[]{1, 2, 643, 2, 2, 1, 1, 14, 1};

        public readonly static int[] gost_NortaVio_PKIXCMP = new int[]{1, 2, 643, 2, 2, 1, 1, 15, 1};

        public readonly static int[] gost_NortaVio_TLS = new int[]{1, 2, 643, 2, 2, 1, 1, 16, 1};

        public readonly static int[] gost_NortaVio_Policy = new int[]{1, 2, 643, 2, 2, 1, 1, 17, 1};

        public readonly static int[] gost_NortaVio_Constants = new int[]{1, 2, 643, 2, 2, 1, 1, 18, 1};

        public readonly static int[] nortaVio_CA = new int[]{1, 2, 643, 2, 2, 1, 1, 19, 1};

        public readonly static int[] gost_xmldsig = new int[]{1, 2, 643, 2, 2, 1, 1, 21, 1};

        public readonly static int[] nortaVio_Attributes = new int[]{1, 2, 643, 2, 2, 1, 1, 22, 1};

        public readonly static int[] nortaVio_FKC_Container = new int[]{1, 2, 643, 2, 2, 1, 1, 23, 1};

        public readonly static int[] gost_Qualified_Certificate = new int[]{1, 2, 643, 2, 2, 1, 1, 24, 1};

        public readonly static int[] id_pbeWithGost28147_89_NortaVio_A_ParamSetAndGostR3411_94_NortaVioParamSet = new int[]{1, 2, 643, 2, 2, 1, 1, 969, 1};

        /// <summary>
        /// Single-entry table pairing the password-based encryption identifier with a new
        /// parameters object whose fields are null; that object needs salt, count and IV set before
        /// Encode can run on it.
        /// </summary>
        public readonly static NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions.ALGORITHM_IDENTIFIER[] PBEGostAlgorithms = new NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions.ALGORITHM_IDENTIFIER[]{new NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions.ALGORITHM_IDENTIFIER(new Asn1ObjectIdentifier(NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions._Cryptographic_Gost_Useful_DefinitionsValues.id_pbeWithGost28147_89_NortaVio_A_ParamSetAndGostR3411_94_NortaVioParamSet), new NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions.PBENortaVioGostParameters())};
    }
}

namespace NortaVio.Asn1.Gost28147_89_EncryptionSyntax
{
    /// <summary>
    /// Blob parameters: one required parameter-set identifier, matched by the universal OBJECT
    /// IDENTIFIER tag 6, followed by an extension area kept raw in extElem1.
    /// </summary>
    public class Gost28147_89_BlobParameters : Asn1Type
    {
        public Gost28147_89_ParamSet encryptionParamSet;
        public Asn1OpenExt extElem1;
        public Gost28147_89_BlobParameters()
        {
        }
        public Gost28147_89_BlobParameters(Gost28147_89_ParamSet encryptionParamSet_)
        {
            encryptionParamSet = encryptionParamSet_;
        }
        public Gost28147_89_BlobParameters(int[] encryptionParamSet_)
        {
            encryptionParamSet = new Gost28147_89_ParamSet(encryptionParamSet_);
        }
        public void Init()
        {
            encryptionParamSet = null;
            extElem1 = null;
        }
        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            int totalLength = (explicitTagging) ? MatchTag(buffer, Asn1Tag.SEQUENCE) : implicitLength;
            Init();
            Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalLength);
            IntHolder elemLen = new IntHolder();
            if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 6, elemLen, false))
            {
                encryptionParamSet = new Gost28147_89_ParamSet();
                encryptionParamSet.Decode(buffer, true, elemLen.mValue);
            }
            else
            {
                throw new Asn1MissingRequiredException(buffer);
            }
            // A second OBJECT IDENTIFIER after the required one cannot be an extension, so it
            // raises Asn1SeqOrderException; anything else left in the sequence is collected into
            // extElem1.
            if (!context.Expired())
            {
                Asn1Tag nextTag = buffer.PeekTag();
                if (nextTag.Equals(Asn1Tag.UNIV, Asn1Tag.PRIM, 6))
                {
                    throw new Asn1SeqOrderException();
                }
                extElem1 = new Asn1OpenExt();
                while (!context.Expired())
                {
                    extElem1.DecodeComponent(buffer);
                }
                return;
            }
            extElem1 = null;
        }
        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            int total_len = 0;
            int itemLen;
            // encryptionParamSet must be non-null; extension components are written first so that
            // they come after it in the output.
            if ((object)extElem1 != null)
            {
                itemLen = extElem1.Encode(buffer, false);
                total_len += itemLen;
            }
            itemLen = encryptionParamSet.Encode(buffer, true);
            total_len += itemLen;
            if (explicitTagging)
            {
                total_len += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, total_len);
            }
            return total_len;
        }
    }
}
