/*
 * Defines the X.509 AlgorithmIdentifier: an algorithm's object identifier followed by parameters
 * whose type that identifier defines. No algorithm table is declared in this module, so Decode keeps
 * the parameters as an open type, their complete encoding, which the caller decodes again with the
 * type it expects. Encode writes whatever value parameters holds, and nothing when it is null.
 */
using Com.Objsys.Asn1.Runtime;

namespace NortaVio.Asn1.PKIX1Explicit88
{

  /// <summary>
  /// A SEQUENCE of an object identifier and optional parameters of any type.
  /// </summary>
  public class AlgorithmIdentifier : Asn1Type 
  {
    public Asn1ObjectIdentifier algorithm;
    public Asn1Type parameters;
    public AlgorithmIdentifier() {}
    public AlgorithmIdentifier (Asn1ObjectIdentifier algorithm_, Asn1OpenType parameters_) {
      algorithm = algorithm_;
      parameters = parameters_;
    }
    public AlgorithmIdentifier (Asn1ObjectIdentifier algorithm_) {
      algorithm = algorithm_;
    }
    public AlgorithmIdentifier (int[] algorithm_, Asn1Type parameters_) {
      algorithm =new Asn1ObjectIdentifier(algorithm_);
      parameters = parameters_;
    }
    public AlgorithmIdentifier (int[] algorithm_) {
      algorithm =new Asn1ObjectIdentifier(algorithm_);
    }
    public void Init() {
      algorithm = null;
      parameters = null;
    }
    public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
    {
      int vlen = explicitTagging ? MatchTag (buffer, Asn1Tag.SEQUENCE) : implicitLength;

      Init ();
      Asn1BerDecodeContext context = new Asn1BerDecodeContext (buffer, vlen);
      IntHolder elemLen = new IntHolder ();
      if (context.MatchElemTag ((short)0, (short)0, 6, elemLen, false)) {
        algorithm = new Asn1ObjectIdentifier();
        algorithm.Decode (buffer, true, elemLen.mValue);
      }
      else {
        throw new Asn1MissingRequiredException (buffer);
      }

      // Whatever follows the identifier is the parameters, with any tag; nothing means none.
      if (!context.Expired()) {
        parameters = new Asn1OpenType();
        parameters.Decode (buffer, true, 0);
      }
    }
    public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
    {
      int total = 0;
      int encodeLen;

      if (parameters != null) {
        encodeLen = parameters.Encode (buffer, true);
        total += encodeLen;
      }

      encodeLen = algorithm.Encode (buffer, true);
      total += encodeLen;
  
      if (explicitTagging) {
        total += buffer.EncodeTagAndLength (Asn1Tag.SEQUENCE, total);
      }
  
      return total;
    }
  }

}
