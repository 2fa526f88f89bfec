// Stand-in for the ASN.1 runtime (not the commercial one): the primitive types NortaVio.Asn1 uses, each
// encoded and decoded by the X.690 rules for its universal tag (primitive form, DER where DER asks more).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Com.Objsys.Asn1.Runtime
{
    public class Asn1Boolean : Asn1Type
    {
        public static readonly Asn1Tag _TAG = new Asn1Tag(Asn1Tag.UNIV, Asn1Tag.PRIM, 1);
        public bool mValue;

        public Asn1Boolean() {}
        public Asn1Boolean(bool value) { mValue = value; }

        public bool Equals(bool value) { return mValue == value; }

        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            byte[] contents = DecodeContents(buffer, explicitTagging, implicitLength, _TAG);
            if (contents.Length != 1)
                throw new Asn1Exception("BOOLEAN of " + contents.Length + " octets");
            mValue = contents[0] != 0;
        }

        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            return EncodeContents(buffer, explicitTagging, _TAG, new byte[] { (byte)(mValue ? 0xFF : 0) });
        }
    }

    public class Asn1Null : Asn1Type
    {
        public static readonly Asn1Tag _TAG = new Asn1Tag(Asn1Tag.UNIV, Asn1Tag.PRIM, 5);

        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            if (DecodeContents(buffer, explicitTagging, implicitLength, _TAG).Length != 0)
                throw new Asn1Exception("NULL with contents");
        }

        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            return EncodeContents(buffer, explicitTagging, _TAG, new byte[0]);
        }
    }

    public class Asn1Integer : Asn1Type
    {
        public static readonly Asn1Tag _TAG = new Asn1Tag(Asn1Tag.UNIV, Asn1Tag.PRIM, 2);
        public long mValue;

        public Asn1Integer() {}
        public Asn1Integer(long value) { mValue = value; }

        public bool Equals(long value) { return mValue == value; }

        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            mValue = FromContents(DecodeContents(buffer, explicitTagging, implicitLength, _TAG));
        }

        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            return EncodeContents(buffer, explicitTagging, _TAG, ToContents(mValue));
        }

        /// <summary>Two's complement, big-endian, 1 to 8 octets.</summary>
        internal static long FromContents(byte[] contents)
        {
            if (contents.Length < 1 || contents.Length > 8)
                throw new Asn1Exception("INTEGER of " + contents.Length + " octets");
            long value = (sbyte)contents[0];
            for (int i = 1; i < contents.Length; i++)
                value = (value << 8) | contents[i];
            return value;
        }

        /// <summary>The fewest octets that keep the sign.</summary>
        internal static byte[] ToContents(long value)
        {
            int n = 1;
            while (n < 8 && (value >> (8 * n - 1)) != 0 && (value >> (8 * n - 1)) != -1)
                n++;
            byte[] contents = new byte[n];
            for (int i = n - 1; i >= 0; i--, value >>= 8)
                contents[i] = (byte)value;
            return contents;
        }
    }

    public class Asn1Enumerated : Asn1Type
    {
        public static readonly Asn1Tag _TAG = new Asn1Tag(Asn1Tag.UNIV, Asn1Tag.PRIM, 10);
        public int mValue;

        public Asn1Enumerated() {}
        public Asn1Enumerated(int value) { mValue = value; }

        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            long value = Asn1Integer.FromContents(DecodeContents(buffer, explicitTagging, implicitLength, _TAG));
            if (value < int.MinValue || value > int.MaxValue)
                throw new Asn1InvalidEnumException(value);
            mValue = (int)value;
        }

        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            return EncodeContents(buffer, explicitTagging, _TAG, Asn1Integer.ToContents(mValue));
        }
    }

    /// <summary>Equal when the arcs are equal.</summary>
    public class Asn1ObjectIdentifier : Asn1Type
    {
        public static readonly Asn1Tag _TAG = new Asn1Tag(Asn1Tag.UNIV, Asn1Tag.PRIM, 6);
        public int[] mValue;

        public Asn1ObjectIdentifier() {}
        public Asn1ObjectIdentifier(int[] value) { mValue = value; }

        public override bool Equals(object obj)
        {
            Asn1ObjectIdentifier other = obj as Asn1ObjectIdentifier;
            return other != null && mValue != null && other.mValue != null
                && ((IStructuralEquatable)mValue).Equals(other.mValue, EqualityComparer<int>.Default);
        }

        public override int GetHashCode()
        {
            return mValue == null ? 0 : ((IStructuralEquatable)mValue).GetHashCode(EqualityComparer<int>.Default);
        }

        /// <summary>Base-128 subidentifiers; the first one holds the first two arcs (X.690 8.19).</summary>
        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            byte[] contents = DecodeContents(buffer, explicitTagging, implicitLength, _TAG);
            if (contents.Length == 0 || (contents[contents.Length - 1] & 0x80) != 0)
                throw new Asn1Exception("malformed OBJECT IDENTIFIER");
            List<int> arcs = new List<int>();
            long sub = 0;
            foreach (byte b in contents)
            {
                sub = sub * 128 + (b & 0x7F);
                if (sub > int.MaxValue)
                    throw new Asn1Exception("OBJECT IDENTIFIER arc too large");
                if ((b & 0x80) != 0)
                    continue;
                if (arcs.Count == 0)
                {
                    int first = sub < 80 ? (int)sub / 40 : 2;
                    arcs.Add(first);
                    sub -= 40 * first;
                }
                arcs.Add((int)sub);
                sub = 0;
            }
            mValue = arcs.ToArray();
        }

        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            if (mValue == null || mValue.Length < 2)
                throw new Asn1Exception("OBJECT IDENTIFIER needs two arcs");
            List<byte> contents = new List<byte>();
            for (int i = 1; i < mValue.Length; i++)
            {
                long sub = i == 1 ? 40L * mValue[0] + mValue[1] : mValue[i];
                int at = contents.Count;
                contents.Add((byte)(sub & 0x7F));
                while ((sub >>= 7) != 0)
                    contents.Insert(at, (byte)(0x80 | (sub & 0x7F)));
            }
            return EncodeContents(buffer, explicitTagging, _TAG, contents.ToArray());
        }
    }

    /// <summary>Ordered by the octets, the shorter padded with zeros, as DER sorts SET OF encodings.</summary>
    public class Asn1OctetString : Asn1Type, IComparable
    {
        public static readonly Asn1Tag _TAG = new Asn1Tag(Asn1Tag.UNIV, Asn1Tag.PRIM, 4);
        public byte[] mValue;

        public Asn1OctetString() {}
        public Asn1OctetString(byte[] data) { mValue = data; }

        public Asn1OctetString(byte[] data, int offset, int nbytes)
        {
            mValue = new byte[nbytes];
            Array.Copy(data, offset, mValue, 0, nbytes);
        }

        /// <summary>value is hexadecimal digits, two to an octet.</summary>
        public Asn1OctetString(string value)
        {
            mValue = new byte[value.Length / 2];
            for (int i = 0; i < mValue.Length; i++)
                mValue[i] = Convert.ToByte(value.Substring(2 * i, 2), 16);
        }

        public int Length { get { return mValue.Length; } }

        public int CompareTo(object other)
        {
            byte[] a = mValue, b = ((Asn1OctetString)other).mValue;
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int diff = (i < a.Length ? a[i] : 0) - (i < b.Length ? b[i] : 0);
                if (diff != 0)
                    return diff;
            }
            return a.Length - b.Length;
        }

        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            mValue = DecodeContents(buffer, explicitTagging, implicitLength, _TAG);
        }

        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            return EncodeContents(buffer, explicitTagging, _TAG, mValue);
        }
    }

    /// <summary>numbits bits, the first in the high bit of mValue[0] (X.690 8.6); DER clears the
    /// unused bits of the last octet.</summary>
    public class Asn1BitString : Asn1Type
    {
        public static readonly Asn1Tag _TAG = new Asn1Tag(Asn1Tag.UNIV, Asn1Tag.PRIM, 3);
        public byte[] mValue;
        public int numbits;

        public Asn1BitString() {}
        public Asn1BitString(int numbits, byte[] data) { this.numbits = numbits; mValue = data; }

        public Asn1BitString(bool[] bitValues)
        {
            numbits = bitValues.Length;
            mValue = new byte[(numbits + 7) / 8];
            for (int i = 0; i < numbits; i++)
                if (bitValues[i])
                    mValue[i / 8] |= (byte)(0x80 >> (i % 8));
        }

        /// <summary>value is binary digits, the first bit first.</summary>
        public Asn1BitString(string value) : this(Array.ConvertAll(value.ToCharArray(), c => c == '1')) {}

        public Asn1BitString(BitArray bitArray) : this(ToBools(bitArray)) {}

        private static bool[] ToBools(BitArray bitArray)
        {
            bool[] bits = new bool[bitArray.Length];
            bitArray.CopyTo(bits, 0);
            return bits;
        }

        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            byte[] contents = DecodeContents(buffer, explicitTagging, implicitLength, _TAG);
            if (contents.Length == 0 || contents[0] > 7 || (contents.Length == 1 && contents[0] != 0))
                throw new Asn1Exception("malformed BIT STRING");
            mValue = new byte[contents.Length - 1];
            Array.Copy(contents, 1, mValue, 0, mValue.Length);
            numbits = 8 * mValue.Length - contents[0];
        }

        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            int nbytes = (numbits + 7) / 8;
            byte[] contents = new byte[nbytes + 1];
            contents[0] = (byte)(8 * nbytes - numbits);
            Array.Copy(mValue, 0, contents, 1, nbytes);
            if (nbytes > 0)
                contents[nbytes] &= (byte)(0xFF << contents[0]);
            return EncodeContents(buffer, explicitTagging, _TAG, contents);
        }
    }
}
