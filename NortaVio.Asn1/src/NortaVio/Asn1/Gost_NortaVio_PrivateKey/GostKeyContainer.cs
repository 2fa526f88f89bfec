/*
 * Reads and writes a BER SEQUENCE that pairs a key container content SEQUENCE with a GOST 28147-89
 * MAC carried as an OCTET STRING; both are required. Decode reads the content first and the MAC
 * second, and throws Asn1MissingRequiredException if either tag is absent. Encode writes them in
 * the reverse order because the encode buffer is filled from its end.
 */
namespace NortaVio.Asn1.Gost_NortaVio_PrivateKey
{
    using Com.Objsys.Asn1.Runtime;
    using NortaVio.Asn1.Gost28147_89_EncryptionSyntax;
    using NortaVio.Asn1.PKIX1Explicit88;
    
    public class GostKeyContainer : Com.Objsys.Asn1.Runtime.Asn1Type
    {
        

        public GostKeyContainerContent keyContainerContent;
        public Gost28147_89_MAC hmacKeyContainerContent;
        public GostKeyContainer() {
        }
        
        public GostKeyContainer(GostKeyContainerContent keyContainerContent_, 
            Gost28147_89_MAC hmacKeyContainerContent_)
        {
            this.keyContainerContent = keyContainerContent_;
            this.hmacKeyContainerContent = hmacKeyContainerContent_;
        }      
        /// <summary>
        /// Wraps the raw MAC bytes in a Gost28147_89_MAC, so callers need not build the ASN.1
        /// object themselves.
        /// </summary>
        public GostKeyContainer(GostKeyContainerContent keyContainerContent_, 
            byte[] hmacKeyContainerContent_)
        {
            this.keyContainerContent = keyContainerContent_;
            this.hmacKeyContainerContent = new Gost28147_89_MAC(hmacKeyContainerContent_);
        }      

        public void  Init()
        {
            this.keyContainerContent = null;
            this.hmacKeyContainerContent = null;
        }

        public override void  Decode(Com.Objsys.Asn1.Runtime.Asn1BerDecodeBuffer buffer, 
            bool explicitTagging, int implicitLength)
        {
            int totalSize;
            if (explicitTagging)
                totalSize = MatchTag(buffer, Com.Objsys.Asn1.Runtime.Asn1Tag.SEQUENCE);
            else
                totalSize = implicitLength;
            // Init runs first so that a reused instance does not keep a previous content or MAC if
            // the decode throws partway.
            Init();
            Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalSize);
            IntHolder elemLen = new IntHolder();
            // Both components carry their own universal tags (SEQUENCE 16 and OCTET STRING 4), so
            // the children decode with explicit tagging on and read those tags themselves.
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.UNIVERSAL, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.CONSTRUCTED, 16, elemLen, false))
            {
                keyContainerContent = new GostKeyContainerContent();
                keyContainerContent.Decode(buffer, true, elemLen.mValue);
            }
            else
            {
                throw new Com.Objsys.Asn1.Runtime.Asn1MissingRequiredException(buffer);
            }
            
            if (context.MatchElemTag((short)Com.Objsys.Asn1.Runtime.Asn1Tag.UNIVERSAL, 
                (short)Com.Objsys.Asn1.Runtime.Asn1Tag.PRIMITIVE, 4, elemLen, false))
            {
                hmacKeyContainerContent = new Gost28147_89_MAC();
                hmacKeyContainerContent.Decode(buffer, true, elemLen.mValue);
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
            
            // Both fields must be set before encoding, because neither is null-checked. The MAC is
            // written first so that in the finished bytes it follows the content.
            componentLength = hmacKeyContainerContent.Encode(buffer, true);
            encodedLength = encodedLength + componentLength;
            componentLength = keyContainerContent.Encode(buffer, true);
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
