/*
 * Reads and writes a BER SEQUENCE of three required components: two INTEGER values n and k,
 * followed by a SEQUENCE held in GostKeyPartInfo_containers. Decode reads them in that order and
 * throws Asn1MissingRequiredException at the first one missing. Encode writes them in reverse
 * order because the encode buffer fills from its end. Both value constructors give the same
 * encoding; the long overload only wraps each number in an Asn1Integer.
 */
namespace NortaVio.Asn1.Gost_NortaVio_PrivateKey
{
    using Com.Objsys.Asn1.Runtime;
    
    public class GostKeyPartInfo : Com.Objsys.Asn1.Runtime.Asn1Type
    {
        

        public Asn1Integer n;
        public Asn1Integer k;
        public GostKeyPartInfo_containers containers;
        public GostKeyPartInfo() {
        }
        
        public GostKeyPartInfo(Asn1Integer n_, Asn1Integer k_, 
            GostKeyPartInfo_containers containers_)
        {
            this.n = n_;
            this.k = k_;
            this.containers = containers_;
        }      
        public GostKeyPartInfo(long n_, long k_, GostKeyPartInfo_containers containers_)
        {
            this.n = new Asn1Integer(n_);
            this.k = new Asn1Integer(k_);
            this.containers = containers_;
        }      

        public void  Init()
        {
            this.n = null;
            this.k = null;
            this.containers = null;
        }

        public override void  Decode(Com.Objsys.Asn1.Runtime.Asn1BerDecodeBuffer buffer, 
            bool explicitTagging, int implicitLength)
        {
            
            int totalSize;
            if (explicitTagging)
                totalSize = MatchTag(buffer, Com.Objsys.Asn1.Runtime.Asn1Tag.SEQUENCE);
            else
                totalSize = implicitLength;
            Init();
            Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalSize);
            IntHolder elemLen = new IntHolder();
            
            // n and k share the universal INTEGER tag 2, so they are told apart only by position:
            // the first INTEGER is n and the second is k.
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.UNIVERSAL, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 2, elemLen, false))
            {
                n = new Asn1Integer();
                n.Decode(buffer, true, elemLen.mValue);
            }
            else
            {
                throw new Com.Objsys.Asn1.Runtime.Asn1MissingRequiredException(buffer);
            }
            
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.UNIVERSAL, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 2, elemLen, false))
            {
                k = new Asn1Integer();
                k.Decode(buffer, true, elemLen.mValue);
            }
            else
            {
                throw new Com.Objsys.Asn1.Runtime.Asn1MissingRequiredException(buffer);
            }
            
            // The containers SEQUENCE is matched by its universal tag 16 and decodes with explicit
            // tagging on, so it reads that tag itself.
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.UNIVERSAL, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 16, elemLen, false))
            {
                containers = new GostKeyPartInfo_containers();
                containers.Decode(buffer, true, elemLen.mValue);
            }
            else
            {
                throw new Com.Objsys.Asn1.Runtime.Asn1MissingRequiredException(buffer);
            }
        }

        public override int Encode(Com.Objsys.Asn1.Runtime.Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            int encodedLength = 0;
            int componentLength;
            
            // All three fields must be set, because none is null-checked. Writing containers, then
            // k, then n makes the output read n, k, containers.
            componentLength = containers.Encode(buffer, true);
            encodedLength = encodedLength + componentLength;
            componentLength = k.Encode(buffer, true);
            encodedLength = encodedLength + componentLength;
            componentLength = n.Encode(buffer, true);
            encodedLength = encodedLength + componentLength;
            
            // Example: n = 3 and k = 2 each encode to 3 bytes (tag, length, one content byte).
            // With a 10-byte containers encoding the body is 16 bytes, and a 2-byte SEQUENCE
            // header brings the return value to 18.
            if (explicitTagging)
            {
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    Com.Objsys.Asn1.Runtime.Asn1Tag.SEQUENCE, encodedLength);
            }
            
            return encodedLength;
        }
    }
}
