/*
 * Reads and writes a BER choice between two alternatives: a NULLParams value or a
 * GostR3411_94_DigestParameters value. On decode, the universal tag that comes next picks the
 * alternative: tag 5 (NULL) or tag 6 (object identifier). Set_null_, Set_params_ and the
 * two-argument constructor all go through the base class's SetElement, which records choiceID and
 * element. Encode and ElemName read that shared state back, so one of those setters or a Decode
 * must run before encoding.
 */
using NortaVio.Asn1.GostR3411_94_DigestSyntax;
using Com.Objsys.Asn1.Runtime;

namespace NortaVio.Asn1.PKIX1Explicit88
{
    #pragma warning disable 0108
    #pragma warning disable 1591

    /// <summary>
    /// choiceID holds one of these two constants once an alternative is set; any other value counts
    /// as no selection, shown by ElemName as UNDEFINED and rejected by Encode.
    /// </summary>
    public class _gostR341194DigestParams_Type: Asn1Choice {
    	public const byte _NULL_ = 1;
    	public const byte _PARAMS_ = 2;

    	public _gostR341194DigestParams_Type () {}

    	/// <summary>
    	/// element_ must be the type that matches choiceId_, because Encode casts the stored
    	/// element by choiceID and a mismatch fails there with an invalid cast.
    	/// </summary>
    	public _gostR341194DigestParams_Type (byte choiceId_, Asn1Type element_) {
    		SetElement ((int)choiceId_, element_);
    	}

    	public override string ElemName {
    		get { 
    			switch (choiceID) {
    				case _NULL_: return ("null_");
    				case _PARAMS_: return ("params_");
    			default: return "UNDEFINED";
    			}
    		}
    	}



    	public void Set_null_ (NULLParams value) {
    		SetElement (_NULL_, value);
    	}


    	public void Set_params_ (NortaVio.Asn1.GostR3411_94_DigestSyntax.GostR3411_94_DigestParameters value) {
    		SetElement (_PARAMS_, value);
    	}


    	public override void Decode (Asn1BerDecodeBuffer buffer, bool explicitTagging, int implicitLength) {
    		Asn1Tag tag = new Asn1Tag ();
    		// The mark lets the tag be peeked: after the tag and length are read, each branch
    		// calls Reset so the chosen element decodes its own tag with explicitTagging true.
    		buffer.Mark();

    		int llen = buffer.DecodeTagAndLength (tag);

    		// Any tag other than universal primitive 5 or 6 ends in
    		// Asn1InvalidChoiceOptionException, and no element is set.
    		if (tag.Equals (Asn1Tag.UNIV, Asn1Tag.PRIM, 5)) {
    			buffer.Reset ();
    			NULLParams _null_ = new NULLParams ();
    			SetElement (_NULL_, _null_);
    			element.Decode (buffer, true, llen);
    		}
    		else if (tag.Equals (Asn1Tag.UNIV, Asn1Tag.PRIM, 6)) {
    			buffer.Reset ();
    			NortaVio.Asn1.GostR3411_94_DigestSyntax.GostR3411_94_DigestParameters _params_ = new NortaVio.Asn1.GostR3411_94_DigestSyntax.GostR3411_94_DigestParameters ();
    			SetElement (_PARAMS_, _params_);
    			element.Decode (buffer, true, llen);
    		}
    		else throw new Asn1InvalidChoiceOptionException (buffer, tag);
    	}

    	public override int Encode (Asn1BerEncodeBuffer buffer, bool explicitTagging) {
    		int tlen = 0;
    		int len_;

    		// The returned length is the chosen element's whole encoding, tag and length included,
    		// because each element is encoded with explicitTagging true.
    		switch (choiceID) {
    		case _NULL_:
    			NULLParams _null_ = (NULLParams)GetElement();
    			/* encode using default encoding rules */
    			 {
    				len_ = _null_.Encode (buffer, true);
    			}

    			tlen += len_;

    			break;
    		case _PARAMS_:
    			NortaVio.Asn1.GostR3411_94_DigestSyntax.GostR3411_94_DigestParameters _params_ = (NortaVio.Asn1.GostR3411_94_DigestSyntax.GostR3411_94_DigestParameters)GetElement();
    			/* encode using default encoding rules */
    			 {
    				len_ = _params_.Encode (buffer, true);
    			}

    			tlen += len_;

    			break;
    		// Reached when no alternative has been set.
    		default:
    			throw new Asn1InvalidChoiceOptionException ();
    		}

    		return tlen;
    	}

    }

    #pragma warning restore 0108
    #pragma warning restore 1591
}
