// Stand-in for the ASN.1 runtime (not the commercial one): the BER decode buffer and decode context,
// and the encode buffer that fills from its end, so each element is written after its contents and
// its header goes in front of them. Lengths are definite (X.690 8.1.3); the encoder writes them in
// their shortest form, which with the generated code's own SET OF sorting gives DER.
using System;

namespace Com.Objsys.Asn1.Runtime
{
    public class Asn1BerDecodeBuffer
    {
        private readonly byte[] data_;
        private int mark_;

        internal int Position;

        public Asn1BerDecodeBuffer(byte[] data) { data_ = data; }

        public void Mark() { mark_ = Position; }

        public void Reset() { Position = mark_; }

        public void InvokeEndElement(string name, int index) {}

        public Asn1Tag PeekTag()
        {
            int start = Position;
            Asn1Tag tag = new Asn1Tag();
            DecodeTag(tag);
            Position = start;
            return tag;
        }

        /// <summary>Reads an identifier and a definite length that must fit in the data left.</summary>
        public int DecodeTagAndLength(Asn1Tag tag)
        {
            DecodeTag(tag);
            int len = ReadByte();
            if (len == 0x80)
                throw new Asn1Exception("indefinite length is not supported, offset " + Position);
            if (len > 0x80)
            {
                int n = len & 0x7F;
                if (n > 4)
                    throw new Asn1Exception("length too long, offset " + Position);
                for (len = 0; n > 0; n--)
                    len = (len << 8) | ReadByte();
            }
            if ((uint)len > (uint)(data_.Length - Position))
                throw new Asn1Exception("length " + len + " runs past the end of the data, offset " + Position);
            return len;
        }

        internal byte[] Read(int count)
        {
            if (count < 0 || count > data_.Length - Position)
                throw new Asn1Exception("unexpected end of data, offset " + Position);
            byte[] bytes = new byte[count];
            Array.Copy(data_, Position, bytes, 0, count);
            Position += count;
            return bytes;
        }

        private int ReadByte() { return Read(1)[0]; }

        private void DecodeTag(Asn1Tag tag)
        {
            int b = ReadByte();
            tag.mClass = (short)(b & 0xC0);
            tag.mForm = (short)(b & 0x20);
            tag.mIDCode = b & 0x1F;
            if (tag.mIDCode == 0x1F)
            {
                tag.mIDCode = 0;
                do
                {
                    b = ReadByte();
                    tag.mIDCode = (tag.mIDCode << 7) | (b & 0x7F);
                } while ((b & 0x80) != 0);
            }
        }
    }

    /// <summary>The contents of one constructed element: its components are matched in order until
    /// its length is used up.</summary>
    public class Asn1BerDecodeContext
    {
        private readonly Asn1BerDecodeBuffer buffer_;
        private readonly int end_;

        public Asn1BerDecodeContext(Asn1BerDecodeBuffer buffer, int elemLength)
        {
            buffer_ = buffer;
            end_ = buffer.Position + elemLength;
        }

        public bool Expired() { return buffer_.Position >= end_; }

        /// <summary>True when the next component has the given tag; its length goes to elemLen, and
        /// the tag and length are consumed only when advance is set.</summary>
        public bool MatchElemTag(short tagClass, short form, int idCode, IntHolder elemLen, bool advance)
        {
            if (Expired())
                return false;
            int start = buffer_.Position;
            Asn1Tag tag = new Asn1Tag();
            int len = buffer_.DecodeTagAndLength(tag);
            bool match = tag.Equals(tagClass, form, idCode);
            if (!match || !advance)
                buffer_.Position = start;
            if (match)
                elemLen.mValue = len;
            return match;
        }
    }

    public class Asn1BerEncodeBuffer
    {
        private byte[] data_ = new byte[256];
        private int start_ = 256;

        /// <summary>The bytes written so far, in order.</summary>
        public byte[] MsgCopy
        {
            get
            {
                byte[] msg = new byte[data_.Length - start_];
                Array.Copy(data_, start_, msg, 0, msg.Length);
                return msg;
            }
        }

        public void Reset() { start_ = data_.Length; }

        /// <summary>Puts the bytes in front of those already written.</summary>
        internal void Copy(params byte[] bytes)
        {
            if (bytes.Length > start_)
            {
                int used = data_.Length - start_;
                byte[] grown = new byte[Math.Max(2 * data_.Length, used + bytes.Length)];
                Array.Copy(data_, start_, grown, grown.Length - used, used);
                start_ = grown.Length - used;
                data_ = grown;
            }
            start_ -= bytes.Length;
            Array.Copy(bytes, 0, data_, start_, bytes.Length);
        }

        public int EncodeTagAndLength(Asn1Tag tag, int len)
        {
            return EncodeTagAndLength(tag.mClass, tag.mForm, tag.mIDCode, len);
        }

        /// <summary>Puts an identifier and a definite length (shortest form) in front; returns their size.</summary>
        public int EncodeTagAndLength(short tagClass, short form, int idCode, int len)
        {
            int before = data_.Length - start_;
            if (len < 0x80)
                Copy((byte)len);
            else
            {
                int n = 0;
                for (int v = len; v != 0; v >>= 8, n++)
                    Copy((byte)v);
                Copy((byte)(0x80 | n));
            }
            if (idCode < 0x1F)
                Copy((byte)(tagClass | form | idCode));
            else
            {
                Copy((byte)(idCode & 0x7F));
                for (int v = idCode >> 7; v != 0; v >>= 7)
                    Copy((byte)(0x80 | (v & 0x7F)));
                Copy((byte)(tagClass | form | 0x1F));
            }
            return data_.Length - start_ - before;
        }
    }

    /// <summary>The base buffer already writes definite lengths in their shortest form, as DER wants.</summary>
    public class Asn1DerEncodeBuffer : Asn1BerEncodeBuffer
    {
    }
}
