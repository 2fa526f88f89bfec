/*
 * Wraps a hash digest as a BER OCTET STRING that must be exactly 32 octets on both decode and
 * encode, and adds an object identifier type for its parameters.
 */
using System;
using Com.Objsys.Asn1.Runtime;

namespace NortaVio.Asn1.GostR3411_94_DigestSyntax
{
  public class GostR3411_94_Digest : Asn1OctetString
  {
    public GostR3411_94_Digest() : base() {}
    
    public GostR3411_94_Digest(byte[] data) : base(data) {}

    public GostR3411_94_Digest(byte[] data, int offset, int nbytes) : base(data, offset, nbytes) {}

    public GostR3411_94_Digest(String value_) : base(value_) {}

    /// <summary>
    /// The base class reads the tag and content first, and only then is the length checked, so a
    /// digest of the wrong size is rejected after its bytes have been consumed.
    /// </summary>
    public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
    {
      base.Decode(buffer, explicitTagging, implicitLength);
      if (Length != 32)
        throw new Asn1ConsVioException("Length", Length);

    }

    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      if (Length != 32)
        throw new Asn1ConsVioException("Length", Length);

      // Writes the content without a tag, then adds the universal OCTET STRING header when
      // explicit; for 32 octets the header is two bytes, so 34 is returned.
      int len = base.Encode(buffer, false);

      if (explicitTagging)
        len += buffer.EncodeTagAndLength(Com.Objsys.Asn1.Runtime.Asn1OctetString._TAG, len);

      return len;
    }
  }
  
  public class GostR3411_94_DigestParameters : Asn1ObjectIdentifier
  {
    public GostR3411_94_DigestParameters() : base() {}

    public GostR3411_94_DigestParameters(int[] value_) : base(value_) {}
  }
}
