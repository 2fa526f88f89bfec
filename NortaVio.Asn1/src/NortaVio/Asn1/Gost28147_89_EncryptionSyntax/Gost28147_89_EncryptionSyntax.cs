/*
 * Defines the GOST 28147-89 types of RFC 4357 beside Gost28147_89_BlobParameters: the parameter set
 * identifier, the key, the IV, the MAC (imito) and the encrypted key SEQUENCE. The IV must be 8
 * octets and the MAC 1 to 4, checked on decode and encode. The key's size is not checked, since key
 * containers of 512-bit keys carry longer ones in it.
 */
using Com.Objsys.Asn1.Runtime;

namespace NortaVio.Asn1.Gost28147_89_EncryptionSyntax
{
    public class Gost28147_89_ParamSet : Asn1ObjectIdentifier
    {
        public Gost28147_89_ParamSet()
            : base()
        {
        }
        public Gost28147_89_ParamSet(int[] value_)
            : base(value_)
        {
        }
    }
}

namespace NortaVio.Asn1.Gost28147_89_EncryptionSyntax
{
    public class Gost28147_89_Key : Asn1OctetString
    {
        public Gost28147_89_Key()
            : base()
        {
        }
        public Gost28147_89_Key(byte[] data)
            : base(data)
        {
        }
    }
}

namespace NortaVio.Asn1.Gost28147_89_EncryptionSyntax
{
    public class Gost28147_89_IV : Asn1OctetString
    {
        public Gost28147_89_IV()
            : base()
        {
        }
        public Gost28147_89_IV(byte[] data)
            : base(data)
        {
        }
        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            base.Decode(buffer, explicitTagging, implicitLength);
            if (Length != 8)
            {
                throw new Asn1ConsVioException("Length", (long)Length);
            }
        }
        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            if (Length != 8)
            {
                throw new Asn1ConsVioException("Length", (long)Length);
            }
            return base.Encode(buffer, explicitTagging);
        }
    }
}

namespace NortaVio.Asn1.Gost28147_89_EncryptionSyntax
{
    public class Gost28147_89_MAC : Asn1OctetString
    {
        public Gost28147_89_MAC()
            : base()
        {
        }
        public Gost28147_89_MAC(byte[] data)
            : base(data)
        {
        }
        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            base.Decode(buffer, explicitTagging, implicitLength);
            if (Length < 1 || Length > 4)
            {
                throw new Asn1ConsVioException("Length", (long)Length);
            }
        }
        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            if (Length < 1 || Length > 4)
            {
                throw new Asn1ConsVioException("Length", (long)Length);
            }
            return base.Encode(buffer, explicitTagging);
        }
    }
}

namespace NortaVio.Asn1.Gost28147_89_EncryptionSyntax
{
    /// <summary>
    /// The encrypted key, an optional mask key under [0] IMPLICIT, and the MAC of the key.
    /// </summary>
    public class Gost28147_89_EncryptedKey : Asn1Type
    {
        public Gost28147_89_Key encryptedKey;
        public Gost28147_89_Key maskKey;
        public Gost28147_89_MAC macKey;
        public Gost28147_89_EncryptedKey()
        {
        }
        public Gost28147_89_EncryptedKey(Gost28147_89_Key encryptedKey_, Gost28147_89_Key maskKey_, Gost28147_89_MAC macKey_)
        {
            encryptedKey = encryptedKey_;
            maskKey = maskKey_;
            macKey = macKey_;
        }
        public Gost28147_89_EncryptedKey(byte[] encryptedKey_, byte[] macKey_)
        {
            encryptedKey = new Gost28147_89_Key(encryptedKey_);
            macKey = new Gost28147_89_MAC(macKey_);
        }
        public void Init()
        {
            encryptedKey = null;
            maskKey = null;
            macKey = null;
        }
        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            int totalLength = (explicitTagging) ? MatchTag(buffer, Asn1Tag.SEQUENCE) : implicitLength;
            Init();
            Asn1BerDecodeContext context = new Asn1BerDecodeContext(buffer, totalLength);
            IntHolder elemLen = new IntHolder();
            if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 4, elemLen, false))
            {
                encryptedKey = new Gost28147_89_Key();
                encryptedKey.Decode(buffer, true, elemLen.mValue);
            }
            else
            {
                throw new Asn1MissingRequiredException(buffer);
            }
            if (context.MatchElemTag(Asn1Tag.CTXT, Asn1Tag.PRIM, 0, elemLen, true))
            {
                maskKey = new Gost28147_89_Key();
                maskKey.Decode(buffer, false, elemLen.mValue);
            }
            if (context.MatchElemTag(Asn1Tag.UNIV, Asn1Tag.PRIM, 4, elemLen, false))
            {
                macKey = new Gost28147_89_MAC();
                macKey.Decode(buffer, true, elemLen.mValue);
            }
            else
            {
                throw new Asn1MissingRequiredException(buffer);
            }
        }
        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            int total_len = 0;
            int itemLen = macKey.Encode(buffer, true);
            total_len += itemLen;
            if ((object)maskKey != null)
            {
                itemLen = maskKey.Encode(buffer, false);
                total_len += itemLen;
                total_len += buffer.EncodeTagAndLength(Asn1Tag.CTXT, Asn1Tag.PRIM, 0, itemLen);
            }
            itemLen = encryptedKey.Encode(buffer, true);
            total_len += itemLen;
            if (explicitTagging)
            {
                total_len += buffer.EncodeTagAndLength(Asn1Tag.SEQUENCE, total_len);
            }
            return total_len;
        }
    }
}
