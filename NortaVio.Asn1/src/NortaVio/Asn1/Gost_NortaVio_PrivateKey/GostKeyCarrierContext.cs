/*
 * Reads and writes a BER SEQUENCE of four optional components, each under its own context-specific
 * constructed tag [0] to [3]: a container name, masks, master keys and a key container. Decode
 * checks the tags in ascending order and leaves any absent component null. Encode goes through
 * them in descending order because the encode buffer is filled from its end, so each value is
 * written before the tag and length that precede it. Callers fill the fields directly or use the
 * four-argument constructor, and pass null for any component they want left out.
 */
namespace NortaVio.Asn1.Gost_NortaVio_PrivateKey
{
    using Com.Objsys.Asn1.Runtime;
    
    
    public class GostKeyCarrierContext : Com.Objsys.Asn1.Runtime.Asn1Type
    {
        

        public GostKeyContainerName name;
        public GostPrivateMasks masks;
        public GostPrivateKeys master;
        public GostKeyContainer container;
        public GostKeyCarrierContext() {
        }
        
        public GostKeyCarrierContext(GostKeyContainerName name_, 
            GostPrivateMasks masks_, GostPrivateKeys master_, GostKeyContainer container_)
        {
            this.name = name_;
            this.masks = masks_;
            this.master = master_;
            this.container = container_;
        }      

        /// <summary>
        /// Clears every component so that a reused instance carries nothing over from an earlier
        /// decode. Decode calls it before reading, which is why a missing optional component comes
        /// back as null.
        /// </summary>
        public void  Init()
        {
            this.name = null;
            this.masks = null;
            this.master = null;
            this.container = null;
        }

        public override void  Decode(Com.Objsys.Asn1.Runtime.Asn1BerDecodeBuffer buffer, 
            bool explicitTagging, int implicitLength)
        {
            
            // With explicit tagging the universal SEQUENCE tag is read here and its length bounds
            // the components. Without it the caller has already consumed an outer tag and passes
            // that tag's length instead.
            int totalSize;
            if (explicitTagging)
                totalSize = MatchTag(buffer, Com.Objsys.Asn1.Runtime.Asn1Tag.SEQUENCE);
            else
                totalSize = implicitLength;
            Init();
            // The context is bounded by totalSize, so tags past the end of this SEQUENCE are not
            // taken as components.
            Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalSize);
            IntHolder elemLen = new IntHolder();
            
            // Each component is implicitly tagged, so when the context tag matches, the child
            // decodes with explicit tagging off and the length just read. A mismatch only moves on
            // to the next tag, since none of the four is required.
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 0, elemLen, true))
            {
                name = new GostKeyContainerName();
                name.Decode(buffer, false, elemLen.mValue);
            }
            
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 1, elemLen, true))
            {
                masks = new GostPrivateMasks();
                masks.Decode(buffer, false, elemLen.mValue);
            }
            
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 2, elemLen, true))
            {
                master = new GostPrivateKeys();
                master.Decode(buffer, false, elemLen.mValue);
            }
            
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 3, elemLen, true))
            {
                container = new GostKeyContainer();
                container.Decode(buffer, false, elemLen.mValue);
            }
        }

        /// <summary>
        /// Returns the total number of bytes written, including the outer SEQUENCE header when
        /// explicitTagging is true.
        /// </summary>
        public override int Encode(Com.Objsys.Asn1.Runtime.Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            int encodedLength = 0;
            int componentLength;
            
            // Components go in from [3] down to [0] so that, with the buffer growing toward its
            // start, the bytes come out in tag order. Each content is encoded untagged and then
            // wrapped with its context tag, using the length just returned.
            if (container != null)
            {
                componentLength = container.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 
                    3, componentLength);
            }
            
            if (master != null)
            {
                componentLength = master.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 
                    2, componentLength);
            }
            
            if (masks != null)
            {
                componentLength = masks.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 
                    1, componentLength);
            }
            
            if (name != null)
            {
                componentLength = name.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONTEXT, 
                    (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 
                    0, componentLength);
            }
            
            // Example: if only name is set and encodes to 10 bytes with a 2-byte [0] header,
            // encodedLength is 12 here. The SEQUENCE header is sized for 12, and with a 2-byte
            // header the method returns 14.
            if (explicitTagging)
            {
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    Com.Objsys.Asn1.Runtime.Asn1Tag.SEQUENCE, encodedLength);
            }
            
            return encodedLength;
        }
    }
}
