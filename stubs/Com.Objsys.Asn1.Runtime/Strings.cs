// Stand-in for the ASN.1 runtime (not the commercial one): the character string and time types NortaVio.Asn1
// uses, each kept as a .NET string and encoded in primitive form.
using System.Text;

namespace Com.Objsys.Asn1.Runtime
{
    public class Asn1IA5String : Asn1Type
    {
        public static readonly Asn1Tag _TAG = new Asn1Tag(Asn1Tag.UNIV, Asn1Tag.PRIM, 22);
        public string mValue;

        public Asn1IA5String() {}
        public Asn1IA5String(string value) { mValue = value; }

        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            mValue = Encoding.ASCII.GetString(DecodeContents(buffer, explicitTagging, implicitLength, _TAG));
        }

        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            return EncodeContents(buffer, explicitTagging, _TAG, Encoding.ASCII.GetBytes(mValue));
        }
    }

    public class Asn1UTF8String : Asn1Type
    {
        public static readonly Asn1Tag _TAG = new Asn1Tag(Asn1Tag.UNIV, Asn1Tag.PRIM, 12);
        public string mValue;

        public Asn1UTF8String() {}
        public Asn1UTF8String(string value) { mValue = value; }

        /// <summary>The number of characters.</summary>
        public int Length { get { return mValue.Length; } }

        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            mValue = Encoding.UTF8.GetString(DecodeContents(buffer, explicitTagging, implicitLength, _TAG));
        }

        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            return EncodeContents(buffer, explicitTagging, _TAG, Encoding.UTF8.GetBytes(mValue));
        }
    }

    /// <summary>The time as its text, e.g. "20250101120000Z"; the text is written and read as it
    /// stands, so the DER form (UTC, "Z", no trailing zeros) is the caller's to give.</summary>
    public class Asn1GeneralizedTime : Asn1Type
    {
        public static readonly Asn1Tag _TAG = new Asn1Tag(Asn1Tag.UNIV, Asn1Tag.PRIM, 24);
        public string mValue;

        public Asn1GeneralizedTime() {}
        public Asn1GeneralizedTime(bool useDerRules) {}
        public Asn1GeneralizedTime(string value) { mValue = value; }

        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            mValue = Encoding.ASCII.GetString(DecodeContents(buffer, explicitTagging, implicitLength, _TAG));
        }

        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            return EncodeContents(buffer, explicitTagging, _TAG, Encoding.ASCII.GetBytes(mValue));
        }
    }
}
