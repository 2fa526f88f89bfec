/*
 * Defines the key container attributes as an ASN.1 BIT STRING with four named bit positions, 0 to
 * 3. Its constructors hand their arguments straight to Asn1BitString.
 */
namespace NortaVio.Asn1.Gost_NortaVio_PrivateKey
{
    using System;
    using System.Collections;
    using Com.Objsys.Asn1.Runtime;

    public class GostKeyContainerContentAttributes: Asn1BitString
    {        
        

        

        public static readonly int kccaSoftPassword = 0;
        public static readonly int kccaReservePrimary = 1;
        public static readonly int kccaPrimaryKeyAbsent = 2;
        public static readonly int kccaFKCShared = 3;




        public GostKeyContainerContentAttributes():
            base()
        {
            // A single zeroed byte covers bit positions 0 to 7, which is enough for all four named
            // bits.
            mValue = new byte[1];
        }

        public GostKeyContainerContentAttributes(int numbits_, byte[] data)
            : base(numbits_, data) { }

        public GostKeyContainerContentAttributes(bool[] bitValues)
            : base(bitValues){}

        public GostKeyContainerContentAttributes(String value_)
            : base(value_){}

        public GostKeyContainerContentAttributes(BitArray bitArray)
            : base(bitArray){}

    }

}
