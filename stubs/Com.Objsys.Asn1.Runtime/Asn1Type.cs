// Stand-in for the ASN.1 runtime (not the commercial one): the base of every ASN.1 value, the CHOICE
// base, open types (a whole element kept as its encoded bytes) and the helpers the generated code calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Com.Objsys.Asn1.Runtime
{
    /// <summary>Decode reads the element's tag and length when explicitTagging is set, else only
    /// implicitLength bytes of contents; Encode writes the contents, and the tag and length when
    /// explicitTagging is set, and returns the number of bytes written.</summary>
    public abstract class Asn1Type
    {
        public abstract void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength);

        public abstract int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging);

        /// <summary>Reads the next tag and length; the tag must be the given one.</summary>
        public int MatchTag(Asn1BerDecodeBuffer buffer, Asn1Tag tag)
        {
            int start = buffer.Position;
            Asn1Tag found = new Asn1Tag();
            int len = buffer.DecodeTagAndLength(found);
            if (!found.Equals(tag.mClass, tag.mForm, tag.mIDCode))
                throw new Asn1Exception("expected tag " + tag + ", found " + found + " at offset " + start);
            return len;
        }

        internal byte[] DecodeContents(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength, Asn1Tag tag)
        {
            return buffer.Read(explicitTagging ? MatchTag(buffer, tag) : implicitLength);
        }

        internal static int EncodeContents(Asn1BerEncodeBuffer buffer, bool explicitTagging, Asn1Tag tag, byte[] contents)
        {
            buffer.Copy(contents);
            return contents.Length + (explicitTagging ? buffer.EncodeTagAndLength(tag, contents.Length) : 0);
        }
    }

    public abstract class Asn1Choice : Asn1Type
    {
        protected int choiceID;
        protected Asn1Type element;

        public abstract string ElemName { get; }

        public void SetElement(int choiceID, Asn1Type element)
        {
            this.choiceID = choiceID;
            this.element = element;
        }

        public Asn1Type GetElement() { return element; }
    }

    /// <summary>An element of any type, kept as its whole encoding (tag, length and contents) in
    /// mValue; Encode writes those bytes as they are.</summary>
    public class Asn1OpenType : Asn1OctetString
    {
        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            int start = buffer.Position;
            buffer.Read(buffer.DecodeTagAndLength(new Asn1Tag()));
            int end = buffer.Position;
            buffer.Position = start;
            mValue = buffer.Read(end - start);
        }

        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            return base.Encode(buffer, false);
        }
    }

    /// <summary>The unknown components after an extension marker, each kept as an open type.</summary>
    public class Asn1OpenExt : Asn1Type
    {
        public List<Asn1OpenType> mValue = new List<Asn1OpenType>();

        public void DecodeComponent(Asn1BerDecodeBuffer buffer)
        {
            Asn1OpenType component = new Asn1OpenType();
            component.Decode(buffer, true, 0);
            mValue.Add(component);
        }

        public override void Decode(Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength)
        {
            DecodeComponent(buffer);
        }

        public override int Encode(Asn1BerEncodeBuffer buffer, bool explicitTagging)
        {
            int len = 0;
            for (int i = mValue.Count - 1; i >= 0; i--)
                len += mValue[i].Encode(buffer, false);
            return len;
        }
    }

    public static class Asn1Util
    {
        public static void ToArray(ArrayList list, Array target) { list.CopyTo(target); }

        public static void WriteStackTrace(Exception e, TextWriter writer) { writer.WriteLine(e); }
    }
}
