// Stand-in for the ASN.1 runtime (not the commercial one): its exceptions. Every decode or encode
// failure is an Asn1Exception or derives from it.
using System;

namespace Com.Objsys.Asn1.Runtime
{
    public class Asn1Exception : Exception
    {
        public Asn1Exception() {}
        public Asn1Exception(string message) : base(message) {}
    }

    public class Asn1ConsVioException : Asn1Exception
    {
        public Asn1ConsVioException(string name, long value) : base("constraint violated: " + name + " = " + value) {}
    }

    public class Asn1MissingRequiredException : Asn1Exception
    {
        public Asn1MissingRequiredException(Asn1BerDecodeBuffer buffer)
            : base("required element missing at offset " + buffer.Position) {}
    }

    public class Asn1InvalidChoiceOptionException : Asn1Exception
    {
        public Asn1InvalidChoiceOptionException() : base("no valid choice alternative set") {}
        public Asn1InvalidChoiceOptionException(Asn1BerDecodeBuffer buffer, Asn1Tag tag)
            : base("tag " + tag + " selects no choice alternative, offset " + buffer.Position) {}
    }

    public class Asn1SeqOrderException : Asn1Exception
    {
        public Asn1SeqOrderException() : base("sequence components out of order") {}
    }

    public class Asn1InvalidEnumException : Asn1Exception
    {
        public Asn1InvalidEnumException(long value) : base("invalid enumerated value " + value) {}
    }
}
