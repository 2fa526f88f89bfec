/*
 * Reads and writes an extensible BER SEQUENCE holding one required IA5String container name,
 * followed by any unknown extension components. Decode keeps the extensions in an Asn1OpenExt so
 * that Encode can write them back. Encode emits the extensions before the name because the buffer
 * fills from its end.
 */
namespace NortaVio.Asn1.Gost_NortaVio_PrivateKey
{
    using System;
    using Com.Objsys.Asn1.Runtime;
    
    public class GostKeyContainerName : Com.Objsys.Asn1.Runtime.Asn1Type
    {
        

        public Asn1IA5String containerName;
        public Asn1OpenExt extElem1;
        public GostKeyContainerName() {
        }
        
        public GostKeyContainerName(Asn1IA5String containerName_)
        {
            this.containerName = containerName_;
        }      
        public GostKeyContainerName(string containerName_)
        {
            this.containerName = new Asn1IA5String(containerName_);
        }      

        public void  Init()
        {
            this.containerName = null;
            this.extElem1 = null;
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
            // The name is required: if the SEQUENCE does not start with an IA5String tag, the
            // decode fails with Asn1MissingRequiredException.
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.UNIVERSAL, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 22, elemLen, false))
            {
                containerName = new Asn1IA5String();
                containerName.Decode(buffer, true, elemLen.mValue);
            }
            else
            {
                throw new Com.Objsys.Asn1.Runtime.Asn1MissingRequiredException(buffer);
            }
            
            // Anything left inside the SEQUENCE after the name is treated as extension data. A
            // second IA5String here would repeat the root component, so it is rejected with
            // Asn1SeqOrderException rather than taken in as an extension.
            if (!context.Expired())
            {
                Asn1Tag tag = buffer.PeekTag();
                if (tag.Equals(Asn1Tag.UNIVERSAL, Asn1Tag.PRIMITIVE, 22))
                    throw new Asn1SeqOrderException();
                
                // Each remaining component is appended to extElem1 until the context length is
                // used up. When nothing remains, extElem1 is null and Encode writes nothing extra.
                extElem1 = new Asn1OpenExt();
                while (!context.Expired())
                    extElem1.DecodeComponent(buffer);
            }
            else
            {
                extElem1 = null;
            }
        }

        public override int Encode(Com.Objsys.Asn1.Runtime.Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            int encodedLength = 0;
            int componentLength;
            
            if (extElem1 != null)
            {
                componentLength = extElem1.Encode(buffer, false);
                encodedLength = encodedLength + componentLength;
            }
            
            // containerName must be set, since it is not null-checked. It is written with its own
            // IA5String tag.
            componentLength = containerName.Encode(buffer, true);
            encodedLength = encodedLength + componentLength;
            
            if (explicitTagging)
            {
                encodedLength = encodedLength + buffer.EncodeTagAndLength(
                    Com.Objsys.Asn1.Runtime.Asn1Tag.SEQUENCE, encodedLength);
            }
            
            return encodedLength;
        }
    }
}
