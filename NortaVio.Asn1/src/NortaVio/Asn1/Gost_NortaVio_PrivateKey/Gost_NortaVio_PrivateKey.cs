/*
 * Encodes and decodes the BER records of a stored private key container. Each SEQUENCE type clears
 * its fields with Init, then walks its components in order through an Asn1BerDecodeContext bounded
 * by the outer length, and throws when a required component is missing or out of place. Nested
 * components decode themselves through their own Decode. Encode writes components last to first
 * because the encode buffer fills from the end, and it prepends the outer SEQUENCE header only
 * when explicitTagging is set.
 */
using System;
using Com.Objsys.Asn1.Runtime;

namespace NortaVio.Asn1.Gost_NortaVio_PrivateKey
{
  /// <summary>
  /// Sequence of an IA5String path followed by an octet-string MAC; both are required when decoding
  /// and must be non-null when encoding.
  /// </summary>
  public class CertificateLink : Asn1Type
  {
    public Asn1IA5String path;
    public NortaVio.Asn1.Gost28147_89_EncryptionSyntax.Gost28147_89_MAC hmac;

    public CertificateLink()
    {
    }

    public CertificateLink(Asn1IA5String path_, NortaVio.Asn1.Gost28147_89_EncryptionSyntax.Gost28147_89_MAC hmac_) 
    {
      path = path_;
      hmac = hmac_;
    }

    public CertificateLink(String path_, byte[] hmac_) 
    {
      path = new Asn1IA5String(path_);
      hmac = new NortaVio.Asn1.Gost28147_89_EncryptionSyntax.Gost28147_89_MAC(hmac_);
    }
    
    /// <summary>
    /// Called at the start of Decode, so no field keeps a value from an earlier decode.
    /// </summary>
    public void Init()
    {
      path = null;
      hmac = null;
    }

    public override void Decode(Asn1BerDecodeBuffer buffer,
                                bool explicitTagging,
                                int implicitLength)
    {
      // With explicitTagging the SEQUENCE tag is read here and its length bounds the context;
      // otherwise the caller has already read the tag and passes the length as implicitLength.
      int totalLength = explicitTagging ? MatchTag(buffer, Asn1Tag.SEQUENCE) : implicitLength;

      Init();

      Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalLength);
      IntHolder elemLen = new IntHolder();

      // Tag 22 is the universal IA5String tag; with the last argument false the match leaves the
      // tag in place, which is why path.Decode reads it with explicit tagging.
      if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 22, elemLen, false))
      {
        path = new Asn1IA5String();
        path.Decode(buffer, true, elemLen.mValue);
      }
      else
        throw new Asn1MissingRequiredException(buffer);
      
      // Universal tag 4 is OCTET STRING; the MAC must come after the path because the context
      // matches components strictly in order.
      if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 4, elemLen, false))
      {
        hmac = new NortaVio.Asn1.Gost28147_89_EncryptionSyntax.Gost28147_89_MAC();
        hmac.Decode(buffer, true, elemLen.mValue);
      }
      else
        throw new Asn1MissingRequiredException(buffer);
    }

    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int totalLength = 0;

      int encodedLen;

      // hmac is written before path so that path comes first in the output; the SEQUENCE header
      // then covers the summed length.
      encodedLen = hmac.Encode(buffer, true);
      totalLength += encodedLen;

      encodedLen = path.Encode(buffer, true);
      totalLength += encodedLen;

      if (explicitTagging)
        totalLength += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, totalLength);
      
      return totalLength;
    }
  }
  
  /// <summary>
  /// Header with a required to-be-signed part, followed by an optional signature algorithm under
  /// [0] and an optional signature under [1], both implicitly tagged.
  /// </summary>
  public class CProGostKeyHeader : Asn1Type
  {
    public TBSCProGostKeyHeader                  tbsCProGostKeyHeader;

    public NortaVio.Asn1.PKIX1Explicit88.AlgorithmIdentifier signatureAlgorithm;
  
    public Asn1BitString                         signature;

    public CProGostKeyHeader()
    {
    }

    public CProGostKeyHeader(
                        TBSCProGostKeyHeader tbsCProGostKeyHeader_, 
                        NortaVio.Asn1.PKIX1Explicit88.AlgorithmIdentifier signatureAlgorithm_, 
                        Asn1BitString signature_) 
    {
      tbsCProGostKeyHeader = tbsCProGostKeyHeader_;
      signatureAlgorithm = signatureAlgorithm_;
      signature = signature_;
    }

    /// <summary>
    /// Leaves signatureAlgorithm and signature null, so Encode emits only the to-be-signed part
    /// until they are set.
    /// </summary>
    public CProGostKeyHeader(TBSCProGostKeyHeader tbsCProGostKeyHeader_) 
    {
      tbsCProGostKeyHeader = tbsCProGostKeyHeader_;
    }

    public void Init()
    {
      tbsCProGostKeyHeader = null;
      signatureAlgorithm = null;
      signature = null;
    }
    
    public override void Decode(Asn1BerDecodeBuffer buffer,
                                bool explicitTagging,
                                int implicitLength)
    {
      int totalLength = explicitTagging ? MatchTag(buffer, Asn1Tag.SEQUENCE) : implicitLength;

      Init();

      Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalLength);
      IntHolder elemLen = new IntHolder();

      // Universal constructed tag 16 is SEQUENCE; the to-be-signed header must come first or
      // decoding fails.
      if (context.MatchElemTag(Asn1Tag.UNIV, 
                               Asn1Tag.CONS, 
                               16, 
                               elemLen, 
                               false))
      {
        tbsCProGostKeyHeader = new TBSCProGostKeyHeader();
        tbsCProGostKeyHeader.Decode(buffer, true, elemLen.mValue);
      }
      else
        throw new Asn1MissingRequiredException(buffer);
      
      // With the last argument true the [0] tag is consumed by the match, so the identifier
      // decodes only its contents, using the matched length; when [0] is absent the field stays
      // null from Init.
      if (context.MatchElemTag(Asn1Tag.CTXT, 
                               Asn1Tag.CONS, 
                               0, 
                               elemLen, 
                               true))
      {
        signatureAlgorithm = new NortaVio.Asn1.PKIX1Explicit88.AlgorithmIdentifier();
        signatureAlgorithm.Decode(buffer, false, elemLen.mValue);
      }

      // Same pattern for [1]: the bit string contents follow the consumed context tag directly.
      if (context.MatchElemTag(Asn1Tag.CTXT, 
                               Asn1Tag.PRIM, 
                               1, 
                               elemLen, 
                               true))
      {
        signature = new Asn1BitString();
        signature.Decode(buffer, false, elemLen.mValue);
      }
    }

    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int totalLength = 0;

      int encodedLen;
    
      // Optional fields are written only when set, in reverse order; each writes its contents
      // without a tag and is then given its context tag over encodedLen.
      if (signature != null)
      {
        encodedLen = signature.Encode(buffer, false);
        totalLength += encodedLen;

        totalLength += buffer.EncodeTagAndLength(Asn1Tag.CTXT, Asn1Tag.PRIM, 1, encodedLen);
      }

      if (signatureAlgorithm != null)
      {
        encodedLen = signatureAlgorithm.Encode(buffer, false);
        totalLength += encodedLen;

        totalLength += buffer.EncodeTagAndLength(Asn1Tag.CTXT, 
                                                 Asn1Tag.CONS, 
                                                 0, 
                                                 encodedLen);
      }

      // The required header goes in last so that it appears first in the output; a null header
      // throws here.
      encodedLen = tbsCProGostKeyHeader.Encode(buffer, true);
      totalLength += encodedLen;

      if (explicitTagging)
        totalLength += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, totalLength);
      
      return totalLength;
    }
  }
  
  /// <summary>
  /// Sequence of two integers, n and k, followed by a non-empty list of container names; all three
  /// are required.
  /// </summary>
  public class CProGostKeyPartInfo : Asn1Type
  {
    public Asn1Integer  n;

    public Asn1Integer  k;

    public CProGostKeyPartInfo_containers containers;

    public CProGostKeyPartInfo()
    {
    }

    public CProGostKeyPartInfo(Asn1Integer n_, Asn1Integer k_, CProGostKeyPartInfo_containers containers_) 
    {
      n = n_;
      k = k_;
      containers = containers_;
    }

    public CProGostKeyPartInfo(long n_, long k_, CProGostKeyPartInfo_containers containers_) 
    {
      n = new Asn1Integer(n_);
      k = new Asn1Integer(k_);
      
      containers = containers_;
    }

    public void Init()
    {
      n = null;
      k = null;
      containers = null;
    }
    
    public override void Decode(Asn1BerDecodeBuffer buffer,
                                bool explicitTagging,
                                int implicitLength)
    {
      int totalLength = explicitTagging ? MatchTag(buffer, Asn1Tag.SEQUENCE) : implicitLength;

      Init();

      Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalLength);
      IntHolder elemLen = new IntHolder();

      // Universal tag 2 is INTEGER; n and k share this tag, so only their position tells them
      // apart.
      if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 2, elemLen, false))
      {
        n = new Asn1Integer();
        n.Decode(buffer, true, elemLen.mValue);
      }
      else
        throw new Asn1MissingRequiredException(buffer);
      
      if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 2, elemLen, false))
      {
        k = new Asn1Integer();
        k.Decode(buffer, true, elemLen.mValue);
      }
      else
        throw new Asn1MissingRequiredException(buffer);
      
      // Expects a SEQUENCE for containers; its own Decode enforces the one-element minimum.
      if (context.MatchElemTag(Asn1Tag.UNIV,
                               Asn1Tag.CONS,
                               16,
                               elemLen,
                               false))
      {
        containers = new CProGostKeyPartInfo_containers();
        containers.Decode(buffer, true, elemLen.mValue);
      }
      else
        throw new Asn1MissingRequiredException(buffer);
    }

    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int totalLength = 0;

      int encodedLen;

      // Reverse of the decode order because the buffer fills from the end: writing containers, k,
      // then n produces n, k, containers in the output.
      encodedLen = containers.Encode(buffer, true);
      totalLength += encodedLen;

      encodedLen = k.Encode(buffer, true);
      totalLength += encodedLen;

      encodedLen = n.Encode(buffer, true);
      totalLength += encodedLen;

      if (explicitTagging)
        totalLength += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, totalLength);
      
      return totalLength;
    }
  }
  
  /// <summary>
  /// SEQUENCE OF UTF8String with a lower bound of one element.
  /// </summary>
  public class CProGostKeyPartInfo_containers : Asn1Type
  {
    public Asn1UTF8String[] elements;
    
    public CProGostKeyPartInfo_containers()
    {
      elements = null;
    }
    
    /// <summary>
    /// Allocates numRecords null slots, and each must be filled before Encode, which dereferences
    /// every element.
    /// </summary>
    public CProGostKeyPartInfo_containers(int numRecords)
    {
      elements = new Asn1UTF8String[numRecords];
    }

    public CProGostKeyPartInfo_containers(Asn1UTF8String[] elements_)
    {
      elements = elements_;
    }

    public override void Decode(Asn1BerDecodeBuffer buffer,
                                bool explicitTagging,
                                int implicitLength)
    {
      int totalLength = explicitTagging ? MatchTag(buffer, Asn1Tag.SEQUENCE) : implicitLength;

      System.Collections.ArrayList elements_ = new System.Collections.ArrayList();

      Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalLength);
      // Reads elements until the outer length is used up; each element reads its own tag and
      // length, hence -1 as the implicit length.
      while (!context.Expired())
      {
        Asn1UTF8String componentVal = new Asn1UTF8String();
        componentVal.Decode(buffer, true, -1);
        
        elements_.Add(componentVal);
      }

      // Copies the collected list into a typed array; an empty sequence decodes without error and
      // is then rejected by the size check below.
      elements = new Asn1UTF8String[elements_.Count];
      Asn1Util.ToArray(elements_, elements);

      if (elements.Length < 1)
        throw new Asn1ConsVioException("elements.Length", elements.Length);
    }

    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int totalLength = 0;

      // A null elements array throws on this check; an empty array raises the constraint
      // violation.
      if (elements.Length < 1)
        throw new Asn1ConsVioException("elements.Length", elements.Length);

      // Walks from the last index down so that the output keeps array order: for elements a and b,
      // b is written first and a ends up in front of it.
      for (int i = elements.Length - 1; i >= 0; i--)
      {
        int encodedLen = elements[i].Encode(buffer, true);
        totalLength += encodedLen;
      }
      
      if (explicitTagging)
        totalLength += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, totalLength);
      
      return totalLength;
    }
  }
  
  /// <summary>
  /// Bit string of key attribute flags; each constant is a bit index from 0 to 4.
  /// </summary>
  public class CProKCCAttributes : Asn1BitString
  {
    public static readonly int cpkccaSoftPassword = 0;
    public static readonly int cpkccaReservePrimary = 1;
    public static readonly int cpkccaPrimaryKeyAbsent = 2;
    public static readonly int cpkccaFKCShared = 3;
    public static readonly int cpkccaAuthPerOperation = 4;
    
    /// <summary>
    /// Starts with a single zero byte of storage, which covers bit indexes 0 through 7 and so every
    /// named flag, all of them clear.
    /// </summary>
    public CProKCCAttributes()
    {
      this.mValue = new byte[1];
    }
    
    public CProKCCAttributes(int numbits_, byte[] data) : base(numbits_, data) {}

    public CProKCCAttributes(bool[] bitValues) : base(bitValues) {}

    public CProKCCAttributes(String value_) : base(value_) {}

    public CProKCCAttributes(System.Collections.BitArray bitArray) : base(bitArray) {}
  }
  
  /// <summary>
  /// Pairs private key parameters with a public key or certificate; both components are required
  /// when decoding.
  /// </summary>
  public class CProKeyInfo : Asn1Type
  {
    public GostPrivateKeyParameters privateKeyParameters;
    public CProPublicKeyInfo        publicKeyInfo;

    public CProKeyInfo()
    {
    }

    public CProKeyInfo(GostPrivateKeyParameters privateKeyParameters_, 
                       CProPublicKeyInfo publicKeyInfo_) 
    {
      privateKeyParameters = privateKeyParameters_;
      publicKeyInfo = publicKeyInfo_;
    }

    public void Init()
    {
      privateKeyParameters = null;
      publicKeyInfo = null;
    }
    
    public override void Decode(Asn1BerDecodeBuffer buffer,
                                bool explicitTagging,
                                int implicitLength)
    {
      int totalLength = explicitTagging ? MatchTag(buffer, Asn1Tag.SEQUENCE) : implicitLength;

      Init();

      Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalLength);
      IntHolder elemLen = new IntHolder();

      if (context.MatchElemTag(Asn1Tag.UNIV, 
                               Asn1Tag.CONS, 
                               16, 
                               elemLen, false))
      {
        privateKeyParameters = new GostPrivateKeyParameters();
        privateKeyParameters.Decode(buffer, true, elemLen.mValue);
      }
      else
        throw new Asn1MissingRequiredException(buffer);

      // The second component must exist and carry context tag [0] or [1]; PeekTag leaves that tag
      // in place for the choice's own Decode, which reads it to pick the alternative.
      if (!context.Expired())
      {
        Asn1Tag peekTag = buffer.PeekTag();
        if (peekTag.Equals(Asn1Tag.CTXT, Asn1Tag.CONS, 0) ||
            peekTag.Equals(Asn1Tag.CTXT, Asn1Tag.CONS, 1))
        {
          publicKeyInfo = new CProPublicKeyInfo();
          publicKeyInfo.Decode(buffer, true, elemLen.mValue);
        }
        else
          throw new Asn1MissingRequiredException(buffer);
      }
      else
        throw new Asn1MissingRequiredException(buffer);
    }

    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int totalLength = 0;

      int encodedLen;

      // publicKeyInfo is written first so that privateKeyParameters precedes it in the output.
      encodedLen = publicKeyInfo.Encode(buffer, true);
      totalLength += encodedLen;

      encodedLen = privateKeyParameters.Encode(buffer, true);
      totalLength += encodedLen;

      if (explicitTagging)
        totalLength += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, totalLength);
      
      return totalLength;
    }
  }
  
  /// <summary>
  /// Choice between a public key bit string under [0] and a certificate octet string under [1];
  /// each alternative is explicitly tagged, so the inner value keeps its universal tag inside the
  /// context tag.
  /// </summary>
  public class CProPublicKeyInfo : Asn1Choice
  {
    public const byte _PUBLICKEY = 1;
    public const byte _CERTIFICATE = 2;

    public CProPublicKeyInfo() : base() {}
  
    /// <summary>
    /// Encode throws for any id other than _PUBLICKEY or _CERTIFICATE, and it casts the element, so
    /// the element must be of the matching type.
    /// </summary>
    public CProPublicKeyInfo(byte choiceId_, Asn1Type element_)
    {
      SetElement((int)choiceId_, element_);
    }

    public void Set_publicKey   (Asn1BitString value) { SetElement(_PUBLICKEY, value); }
    public void Set_certificate (Asn1OctetString value) { SetElement(_CERTIFICATE, value); }

    public override string ElemName
    {
      get
      {
        // Returns UNDEFINED when no alternative has been set.
        switch(choiceID)
        {
        case _PUBLICKEY: return "publicKey";
        case _CERTIFICATE: return "certificate";
        default: return "UNDEFINED";
        }
      }
    }

    public override void Decode(Asn1BerDecodeBuffer buffer,
                                bool explicitTagging,
                                int implicitLength)
    {
      Asn1Tag tlvTag = new Asn1Tag();
      buffer.Mark();

      // The outer context tag alone decides the alternative, and the new element then reads its
      // own universal tag; the choice has no tag of its own, so explicitTagging and implicitLength
      // do not affect decoding.
      int len = buffer.DecodeTagAndLength(tlvTag);
      if (tlvTag.Equals(Asn1Tag.CTXT, Asn1Tag.CONS, 0))
      {
        Asn1BitString newElem = new Asn1BitString();
        SetElement(_PUBLICKEY, newElem);
        element.Decode(buffer, true, len);
      }
      else if (tlvTag.Equals(Asn1Tag.CTXT, Asn1Tag.CONS, 1))
      {
        Asn1OctetString newElem = new Asn1OctetString();
        SetElement(_CERTIFICATE, newElem);
        element.Decode(buffer, true, len);
      }
      else
        throw new Asn1InvalidChoiceOptionException(buffer, tlvTag);
    }

    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int encodedLen, totalLength = 0;

      // Writes the inner value with its universal tag, then wraps it in the context tag; for a bit
      // string whose full encoding is 5 bytes, encodedLen is 5 and the [0] header adds 2 more, so
      // 7 is returned.
      switch (choiceID)
      {
        case _PUBLICKEY:
        {
          Asn1BitString val = (Asn1BitString)GetElement();
          encodedLen = val.Encode(buffer, true);

          totalLength += encodedLen;

          totalLength += buffer.EncodeTagAndLength(Asn1Tag.CTXT, Asn1Tag.CONS, 0, encodedLen);
        }
        break;

        case _CERTIFICATE:
        {
          Asn1OctetString val = (Asn1OctetString)GetElement();
          encodedLen = val.Encode(buffer, true);

          totalLength += encodedLen;

          totalLength += buffer.EncodeTagAndLength(Asn1Tag.CTXT, Asn1Tag.CONS, 1, encodedLen);
        }
        break;
        
        // Reached when no alternative is set or the id is unknown.
        default:
          throw new Asn1InvalidChoiceOptionException();
      }

      return totalLength;
    }
  }
  
  /// <summary>
  /// Sequence of an AlgorithmIdentifier and an octet-string value, both required.
  /// </summary>
  public class CProSoftAuthInfo : Asn1Type
  {
    public NortaVio.Asn1.PKIX1Explicit88.AlgorithmIdentifier algorithm;
    public Asn1OctetString                                    value_;
    
    public CProSoftAuthInfo()
    {
    }

    public CProSoftAuthInfo(NortaVio.Asn1.PKIX1Explicit88.AlgorithmIdentifier algorithm_, 
                            Asn1OctetString value__) 
    {
      algorithm = algorithm_;
      value_ = value__;
    }

    public CProSoftAuthInfo(NortaVio.Asn1.PKIX1Explicit88.AlgorithmIdentifier algorithm_, byte[] value__) 
    {
      algorithm = algorithm_;
      value_ = new Asn1OctetString(value__);
    }

    public void Init()
    {
      algorithm = null;
      value_ = null;
    }
    
    public override void Decode(Asn1BerDecodeBuffer buffer,
                                bool explicitTagging,
                                int implicitLength)
    {
      int totalLength = explicitTagging ? MatchTag(buffer, Asn1Tag.SEQUENCE) : implicitLength;

      Init();

      Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalLength);
      IntHolder elemLen = new IntHolder();

      // The AlgorithmIdentifier is matched as a universal SEQUENCE and must come before the octet
      // string.
      if (context.MatchElemTag(Asn1Tag.UNIV, 
                               Asn1Tag.CONS, 
                               16, 
                               elemLen, 
                               false))
      {
        algorithm = new NortaVio.Asn1.PKIX1Explicit88.AlgorithmIdentifier();
        algorithm.Decode(buffer, true, elemLen.mValue);
      }
      else
        throw new Asn1MissingRequiredException(buffer);
      
      if (context.MatchElemTag(Asn1Tag.UNIV, 
                               Asn1Tag.PRIM, 
                               4, 
                               elemLen, 
                               false))
      {
        value_ = new Asn1OctetString();
        value_.Decode(buffer, true, elemLen.mValue);
      }
      else
        throw new Asn1MissingRequiredException(buffer);
    }

    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int totalLength = 0;

      int encodedLen;

      // value_ is written before algorithm so that algorithm comes first in the output.
      encodedLen = value_.Encode(buffer, true);
      totalLength += encodedLen;

      encodedLen = algorithm.Encode(buffer, true);
      totalLength += encodedLen;

      if (explicitTagging)
        totalLength += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, totalLength);
      
      return totalLength;
    }
  }
  
  /// <summary>
  /// Sequence of two fixed-size octet strings, magicNumber of exactly 10 octets and randomVector of
  /// exactly 8, checked on both decode and encode.
  /// </summary>
  public class CProUserKeyVerification : Asn1Type
  {
    public Asn1OctetString  magicNumber;
    public Asn1OctetString  randomVector;

    public CProUserKeyVerification()
    {
    }

    public CProUserKeyVerification(Asn1OctetString magicNumber_, Asn1OctetString randomVector_) 
    {
      magicNumber = magicNumber_;
      randomVector = randomVector_;
    }

    public CProUserKeyVerification(byte[] magicNumber_, byte[] randomVector_) 
    {
      magicNumber = new Asn1OctetString(magicNumber_);
      randomVector = new Asn1OctetString(randomVector_);
    }

    public void Init()
    {
      magicNumber = null;
      randomVector = null;
    }
    
    public override void Decode(Asn1BerDecodeBuffer buffer,
                                bool explicitTagging,
                                int implicitLength)
    {
      int totalLength = explicitTagging ? MatchTag(buffer, Asn1Tag.SEQUENCE) : implicitLength;

      Init();

      Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalLength);
      IntHolder elemLen = new IntHolder();

      if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 4, elemLen, false))
      {
        magicNumber = new Asn1OctetString();
        magicNumber.Decode(buffer, true, elemLen.mValue);
        
        // Any length other than 10, including an empty string, throws a constraint violation.
        if (magicNumber.Length != 10)
          throw new Asn1ConsVioException("magicNumber.Length", magicNumber.Length);
      }
      else
        throw new Asn1MissingRequiredException(buffer);
      
      if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 4, elemLen, false))
      {
        randomVector = new Asn1OctetString();
        randomVector.Decode(buffer, true, elemLen.mValue);
        
        // Likewise, any length other than 8 throws.
        if (randomVector.Length != 8)
          throw new Asn1ConsVioException("randomVector.Length", randomVector.Length);
      }
      else
        throw new Asn1MissingRequiredException(buffer);
    }

    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int totalLength = 0;

      // Each size is checked just before its field is written, in the reverse field order the
      // buffer needs; a null field throws when its Length is read.
      if (randomVector.Length != 8)
        throw new Asn1ConsVioException("randomVector.Length", randomVector.Length);

      int encodedLen = randomVector.Encode(buffer, true);
      totalLength += encodedLen;

      if (magicNumber.Length != 10)
        throw new Asn1ConsVioException("magicNumber.Length", magicNumber.Length);

      encodedLen = magicNumber.Encode(buffer, true);
      totalLength += encodedLen;

      if (explicitTagging)
        totalLength += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, totalLength);
      
      return totalLength;
    }
  }
}
