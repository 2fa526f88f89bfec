/*
 * Reads and writes the main BER SEQUENCE of a key container. Two components are required, an
 * attributes BIT STRING and the primary private key parameters, and sixteen others may be absent,
 * such as certificates, fingerprints, secondary key material, a password policy, a security level
 * and extensions. Most of the others use context-specific implicit tags [0] and [2] to [13].
 * containerName, attributes, the primary parameters, passwordPolicy and containerSecurityLevel
 * keep their universal tags. Decode reads components strictly in declaration order and Encode
 * writes them in the reverse order, since the encode buffer fills from its end. The security level
 * defaults to 1 on both sides: it is restored to 1 when absent and left out when equal to 1.
 */
namespace NortaVio.Asn1.Gost_NortaVio_PrivateKey
{
    using System;
    using Com.Objsys.Asn1.Runtime;
    using NortaVio.Asn1.Gost28147_89_EncryptionSyntax;
    using NortaVio.Asn1.PKIX1Explicit88;
    
    /// <summary>
    /// Field order matches the SEQUENCE order used by Decode. A new component has to be placed at
    /// the same position in Decode, in Encode (reversed) and in Init.
    /// </summary>
    public class GostKeyContainerContent : Com.Objsys.Asn1.Runtime.Asn1Type
    {
        

        public AlgorithmIdentifier containerAlgoritmIdentifier;
        public Asn1IA5String containerName;
        public GostKeyContainerContentAttributes attributes;
        public GostPrivateKeyParameters primaryPrivateKeyParameters;
        public Gost28147_89_MAC hmacPassword;
        public Gost28147_89_EncryptedKey secondaryEncryptedPrivateKey;
        public GostPrivateKeyParameters secondaryPrivateKeyParameters;
        public Asn1OctetString primary_certificate;
        public Asn1OctetString secondary_certificate;
        public Asn1IA5String encryptionContainerName;
        public CertificateLink primaryCertificateLink;
        public CertificateLink secondaryCertificateLink;
        public Asn1OctetString primaryFP;
        public Asn1OctetString secondaryFP;
        public PasswordPolicy passwordPolicy;
        /// <summary>
        /// Set to 1 by the parameterless constructor, the two-argument constructor and Init. Encode
        /// reads it unconditionally, so it must not be null when encoding.
        /// </summary>
        public Asn1Integer containerSecurityLevel;
        public Extensions extensions;
        public Asn1IA5String secondaryEncryptionContainerName;
        public GostKeyContainerContent() {
            containerSecurityLevel = new Asn1Integer(1);
        }
        
        /// <summary>
        /// Takes every component as an already-built ASN.1 object. Nulls are stored as given and
        /// mark absent optional components, but containerSecurityLevel still has to be non-null for
        /// Encode.
        /// </summary>
        public GostKeyContainerContent(AlgorithmIdentifier containerAlgoritmIdentifier_, 
            Asn1IA5String containerName_, GostKeyContainerContentAttributes attributes_, 
            GostPrivateKeyParameters primaryPrivateKeyParameters_, Gost28147_89_MAC hmacPassword_, 
            Gost28147_89_EncryptedKey secondaryEncryptedPrivateKey_, GostPrivateKeyParameters secondaryPrivateKeyParameters_, 
            Asn1OctetString primary_certificate_, Asn1OctetString secondary_certificate_, 
            Asn1IA5String encryptionContainerName_, CertificateLink primaryCertificateLink_, 
            CertificateLink secondaryCertificateLink_, Asn1OctetString primaryFP_, 
            Asn1OctetString secondaryFP_, PasswordPolicy passwordPolicy_, 
            Asn1Integer containerSecurityLevel_, Extensions extensions_, 
            Asn1IA5String secondaryEncryptionContainerName_)
        {
            this.containerAlgoritmIdentifier = containerAlgoritmIdentifier_;
            this.containerName = containerName_;
            this.attributes = attributes_;
            this.primaryPrivateKeyParameters = primaryPrivateKeyParameters_;
            this.hmacPassword = hmacPassword_;
            this.secondaryEncryptedPrivateKey = secondaryEncryptedPrivateKey_;
            this.secondaryPrivateKeyParameters = secondaryPrivateKeyParameters_;
            this.primary_certificate = primary_certificate_;
            this.secondary_certificate = secondary_certificate_;
            this.encryptionContainerName = encryptionContainerName_;
            this.primaryCertificateLink = primaryCertificateLink_;
            this.secondaryCertificateLink = secondaryCertificateLink_;
            this.primaryFP = primaryFP_;
            this.secondaryFP = secondaryFP_;
            this.passwordPolicy = passwordPolicy_;
            this.containerSecurityLevel = containerSecurityLevel_;
            this.extensions = extensions_;
            this.secondaryEncryptionContainerName = secondaryEncryptionContainerName_;
        }      
        /// <summary>
        /// Sets only the two required components and the default security level and leaves
        /// everything else absent, which is the smallest instance Encode accepts.
        /// </summary>
        public GostKeyContainerContent(GostKeyContainerContentAttributes attributes_, 
            GostPrivateKeyParameters primaryPrivateKeyParameters_)
        {
            this.attributes = attributes_;
            this.primaryPrivateKeyParameters = primaryPrivateKeyParameters_;
            this.containerSecurityLevel = new Asn1Integer(1);
        }      
        /// <summary>
        /// Wraps plain strings, byte arrays and a long into their ASN.1 types. Every wrapped field
        /// becomes a new non-null object, so Encode will emit all of those optional components. Use
        /// the object-based constructor to leave any of them out.
        /// </summary>
        public GostKeyContainerContent(AlgorithmIdentifier containerAlgoritmIdentifier_, 
            string containerName_, GostKeyContainerContentAttributes attributes_, 
            GostPrivateKeyParameters primaryPrivateKeyParameters_, byte[] hmacPassword_, 
            Gost28147_89_EncryptedKey secondaryEncryptedPrivateKey_, 
            GostPrivateKeyParameters secondaryPrivateKeyParameters_, byte[] primary_certificate_, 
            byte[] secondary_certificate_, string encryptionContainerName_, 
            CertificateLink primaryCertificateLink_, CertificateLink secondaryCertificateLink_, 
            byte[] primaryFP_, byte[] secondaryFP_, PasswordPolicy passwordPolicy_, 
            long containerSecurityLevel_, Extensions extensions_, string secondaryEncryptionContainerName_)
        {
            this.containerAlgoritmIdentifier = containerAlgoritmIdentifier_;
            this.containerName = new Asn1IA5String(containerName_);
            this.attributes = attributes_;
            this.primaryPrivateKeyParameters = primaryPrivateKeyParameters_;
            this.hmacPassword = new Gost28147_89_MAC(hmacPassword_);
            this.secondaryEncryptedPrivateKey = secondaryEncryptedPrivateKey_;
            this.secondaryPrivateKeyParameters = secondaryPrivateKeyParameters_;
            this.primary_certificate = new Asn1OctetString(primary_certificate_);
            this.secondary_certificate = new Asn1OctetString(secondary_certificate_);
            this.encryptionContainerName = new Asn1IA5String(encryptionContainerName_);
            this.primaryCertificateLink = primaryCertificateLink_;
            this.secondaryCertificateLink = secondaryCertificateLink_;
            this.primaryFP = new Asn1OctetString(primaryFP_);
            this.secondaryFP = new Asn1OctetString(secondaryFP_);
            this.passwordPolicy = passwordPolicy_;
            this.containerSecurityLevel = new Asn1Integer(containerSecurityLevel_);
            this.extensions = extensions_;
            this.secondaryEncryptionContainerName = new Asn1IA5String(secondaryEncryptionContainerName_);
        }      

        /// <summary>
        /// Nulls every component but resets containerSecurityLevel to 1. This is how a decode that
        /// finds no INTEGER still ends with the default level.
        /// </summary>
        public void  Init()
        {
            this.containerAlgoritmIdentifier = null;
            this.containerName = null;
            this.attributes = null;
            this.primaryPrivateKeyParameters = null;
            this.hmacPassword = null;
            this.secondaryEncryptedPrivateKey = null;
            this.secondaryPrivateKeyParameters = null;
            this.primary_certificate = null;
            this.secondary_certificate = null;
            this.encryptionContainerName = null;
            this.primaryCertificateLink = null;
            this.secondaryCertificateLink = null;
            this.primaryFP = null;
            this.secondaryFP = null;
            this.passwordPolicy = null;
            this.containerSecurityLevel = new Asn1Integer(1);
            this.extensions = null;
            this.secondaryEncryptionContainerName = null;
        }

        public override void  Decode(Com.Objsys.Asn1.Runtime.Asn1BerDecodeBuffer buffer, 
            bool explicitTagging, int implicitLength)
        {
            
            // Explicit tagging reads the SEQUENCE tag here. Otherwise the caller's implicit tag
            // length bounds the components.
            int totalSize;
            if (explicitTagging)
                totalSize = MatchTag(buffer, Com.Objsys.Asn1.Runtime.Asn1Tag.SEQUENCE);
            else
                totalSize = implicitLength;
            // Runs before any match so that no field from a previous decode survives into this
            // one, and so that the level default is in place before the optional INTEGER is
            // checked.
            Init();
            Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalSize);
            IntHolder elemLen = new IntHolder();
            // [0] is optional: a mismatch leaves containerAlgoritmIdentifier null and the next tag
            // is tried.
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 0, elemLen, true))
            {
                containerAlgoritmIdentifier = new AlgorithmIdentifier();
                containerAlgoritmIdentifier.Decode(buffer, false, elemLen.mValue);
            }
            // containerName has no context tag. It is recognised by the universal IA5String tag 22
            // and decodes with explicit tagging on so that it reads that tag itself.
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.UNIVERSAL, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 22, elemLen, false))
            {
                containerName = new Asn1IA5String();
                containerName.Decode(buffer, true, elemLen.mValue);
            }
            
            // attributes (BIT STRING, tag 3) and the primary parameters (SEQUENCE, tag 16) are
            // required. If either is missing, Asn1MissingRequiredException is thrown and the
            // decode stops.
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.UNIVERSAL, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 3, elemLen, false))
            {
                attributes = new GostKeyContainerContentAttributes();
                attributes.Decode(buffer, true, elemLen.mValue);
            }
            else
            {
                throw new Com.Objsys.Asn1.Runtime.Asn1MissingRequiredException(buffer);
            }
            
            // This is the first universal SEQUENCE in the content, so it is always taken as the
            // primary parameters. A later universal SEQUENCE can only be matched as
            // passwordPolicy.
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.UNIVERSAL, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 16, elemLen, false))
            {
                primaryPrivateKeyParameters = new GostPrivateKeyParameters();
                primaryPrivateKeyParameters.Decode(buffer, true, elemLen.mValue);
            }
            else
            {
                throw new Com.Objsys.Asn1.Runtime.Asn1MissingRequiredException(buffer);
            }
            
            // The next ten components carry context tags [2] to [11] and are matched in ascending
            // order; each absent one is skipped and left null. The form must match as well: [5] is
            // expected primitive for an octet string and [8] constructed for a certificate link.
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 2, elemLen, true))
            {
                hmacPassword = new Gost28147_89_MAC();
                hmacPassword.Decode(buffer, false, elemLen.mValue);
            }
            
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 3, elemLen, true))
            {
                secondaryEncryptedPrivateKey = new Gost28147_89_EncryptedKey();
                secondaryEncryptedPrivateKey.Decode(buffer, false, elemLen.mValue);
            }
            
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 4, elemLen, true))
            {
                secondaryPrivateKeyParameters = new GostPrivateKeyParameters();
                // Uses the same type as the primary parameters but arrives under implicit tag [4],
                // so it decodes with explicit tagging off, unlike the primary ones.
                secondaryPrivateKeyParameters.Decode(buffer, false, elemLen.mValue);
            }
            
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 5, elemLen, true))
            {
                primary_certificate = new Asn1OctetString();
                primary_certificate.Decode(buffer, false, elemLen.mValue);
            }
            
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 6, elemLen, true))
            {
                secondary_certificate = new Asn1OctetString();
                secondary_certificate.Decode(buffer, false, elemLen.mValue);
            }
            
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 7, elemLen, true))
            {
                encryptionContainerName = new Asn1IA5String();
                encryptionContainerName.Decode(buffer, false, elemLen.mValue);
            }
            
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 8, elemLen, true))
            {
                primaryCertificateLink = new CertificateLink();
                primaryCertificateLink.Decode(buffer, false, elemLen.mValue);
            }
            
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 9, elemLen, true))
            {
                secondaryCertificateLink = new CertificateLink();
                secondaryCertificateLink.Decode(buffer, false, elemLen.mValue);
            }
            
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 10, elemLen, true))
            {
                primaryFP = new Asn1OctetString();
                primaryFP.Decode(buffer, false, elemLen.mValue);
            }
            
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 11, elemLen, true))
            {
                secondaryFP = new Asn1OctetString();
                secondaryFP.Decode(buffer, false, elemLen.mValue);
            }
            // Matched by the universal SEQUENCE tag because it has no context tag. It must come
            // after [11] and before the INTEGER, since matching only moves forward.
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.UNIVERSAL, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 16, elemLen, false))
            {
                passwordPolicy = new PasswordPolicy();
                passwordPolicy.Decode(buffer, true, elemLen.mValue);
            }
            // When present, the INTEGER replaces the default of 1 that Init set. For example, a
            // value of 3 here leaves containerSecurityLevel at 3, and no INTEGER leaves it at 1.
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.UNIVERSAL, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 2, elemLen, false))
            {
                containerSecurityLevel = new Asn1Integer();
                containerSecurityLevel.Decode(buffer, true, elemLen.mValue);
            }
            // Extensions come under constructed [12] and the secondary encryption container name
            // under primitive [13]; both are optional.
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 12, elemLen, true))
            {
                extensions = new Extensions();
                extensions.Decode(buffer, false, elemLen.mValue);
            }
            
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 13, elemLen, true))
            {
                secondaryEncryptionContainerName = new Asn1IA5String();
                secondaryEncryptionContainerName.Decode(buffer, false, elemLen.mValue);
            }
        }

        /// <summary>
        /// Returns the number of bytes written. Components are visited from [13] back to [0] so
        /// that, with the buffer filling from its end, the output follows the decode order.
        /// </summary>
        public override int Encode(Com.Objsys.Asn1.Runtime.Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            int encodedLength = 0;
            int componentLength;
            
            if (secondaryEncryptionContainerName != null)
            {
                componentLength = secondaryEncryptionContainerName.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 
                    13, componentLength);
            }
            
            if (extensions != null)
            {
                componentLength = extensions.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 
                    12, componentLength);
            }
            // The security level is skipped when it equals the default 1, and a decoder restores
            // that value from Init. Any other level is written with its own INTEGER tag and no
            // context wrapper.
            if (!containerSecurityLevel.Equals(1))
            {
                componentLength = containerSecurityLevel.Encode(buffer, true);
                encodedLength = encodedLength + componentLength;
            }
            // passwordPolicy carries its universal SEQUENCE tag, so it is encoded with explicit
            // tagging and gets no extra header.
            if (passwordPolicy != null)
            {
                componentLength = passwordPolicy.Encode(buffer, true);
                encodedLength = encodedLength + componentLength;
            }
            
            // Each context-tagged component is encoded untagged and then prefixed with its [n] tag
            // and the length just returned. For example, a 20-byte secondaryFP adds 20 bytes plus
            // a 2-byte [11] header, 22 bytes in all.
            if (secondaryFP != null)
            {
                componentLength = secondaryFP.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 
                    11, componentLength);
            }
            
            if (primaryFP != null)
            {
                componentLength = primaryFP.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 
                    10, componentLength);
            }
            
            if (secondaryCertificateLink != null)
            {
                componentLength = secondaryCertificateLink.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 
                    9, componentLength);
            }
            
            if (primaryCertificateLink != null)
            {
                componentLength = primaryCertificateLink.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 
                    8, componentLength);
            }
            
            if (encryptionContainerName != null)
            {
                componentLength = encryptionContainerName.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 
                    7, componentLength);
            }
            
            if (secondary_certificate != null)
            {
                componentLength = secondary_certificate.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 
                    6, componentLength);
            }
            
            if (primary_certificate != null)
            {
                componentLength = primary_certificate.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 
                    5, componentLength);
            }
            
            if (secondaryPrivateKeyParameters != null)
            {
                componentLength = secondaryPrivateKeyParameters.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 
                    4, componentLength);
            }
            
            if (secondaryEncryptedPrivateKey != null)
            {
                componentLength = secondaryEncryptedPrivateKey.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 
                    3, componentLength);
            }
            
            if (hmacPassword != null)
            {
                componentLength = hmacPassword.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 
                    2, componentLength);
            }
            
            // The two required components are encoded without a null check, so both must be set
            // before calling Encode. They keep their own universal tags.
            componentLength = primaryPrivateKeyParameters.Encode(buffer, true);
            encodedLength = encodedLength + componentLength;
            componentLength = attributes.Encode(buffer, true);
            encodedLength = encodedLength + componentLength;
            
            // containerName is optional but has no context tag, so it is written with its own
            // IA5String tag.
            if (containerName != null)
            {
                componentLength = containerName.Encode(buffer, true);
                encodedLength = encodedLength + componentLength;
            }
            
            if (containerAlgoritmIdentifier != null)
            {
                componentLength = containerAlgoritmIdentifier.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 
                    0, componentLength);
            }
            
            // With explicitTagging false the caller adds the outer tag. GostKeyContainer passes
            // true, so there the content gets a full SEQUENCE header.
            if (explicitTagging)
            {
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    Com.Objsys.Asn1.Runtime.Asn1Tag.SEQUENCE, encodedLength);
            }
            
            return encodedLength;
        }
    }
}
