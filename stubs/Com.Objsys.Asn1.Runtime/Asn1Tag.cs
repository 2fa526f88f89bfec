// Stand-in for the ASN.1 runtime (not the commercial one): the BER identifier octets (X.690 8.1.2)
// and the int holder through which a decode context hands back an element's length.
namespace Com.Objsys.Asn1.Runtime
{
    public class IntHolder
    {
        public int mValue;
    }

    public class Asn1Tag
    {
        public const short UNIV = 0, CTXT = 0x80, PRIM = 0, CONS = 0x20;
        public const short UNIVERSAL = UNIV, CONTEXT = CTXT, PRIMITIVE = PRIM, CONSTRUCTED = CONS;
        public static readonly Asn1Tag SEQUENCE = new Asn1Tag(UNIV, CONS, 16);
        public static readonly Asn1Tag SET = new Asn1Tag(UNIV, CONS, 17);

        public short mClass, mForm;
        public int mIDCode;

        public Asn1Tag() {}
        public Asn1Tag(short tagClass, short form, int idCode) { mClass = tagClass; mForm = form; mIDCode = idCode; }

        public bool Equals(short tagClass, short form, int idCode)
        {
            return mClass == tagClass && mForm == form && mIDCode == idCode;
        }

        public override string ToString() { return "[" + mClass + "," + mForm + "," + mIDCode + "]"; }
    }
}
