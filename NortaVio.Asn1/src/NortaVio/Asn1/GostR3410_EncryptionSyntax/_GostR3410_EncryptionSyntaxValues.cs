/*
 * Holds object identifier arcs for key wrap and key transport, plus a table that ties each key
 * wrap identifier to its parameter type, all as static values set once at type initialization.
 */
using Com.Objsys.Asn1.Runtime;

namespace NortaVio.Asn1.GostR3410_EncryptionSyntax
{
  public class _GostR3410_EncryptionSyntaxValues
  {

    /// <summary>
    /// Differs from id_Gost28147_89_None_KeyWrap only in its final arc, 1 versus 0.
    /// </summary>
    public static readonly int[] id_Gost28147_89_NortaVio_KeyWrap = new int[]{1, 2, 643, 2, 2, 13, 1};

    public static readonly int[] id_Gost28147_89_None_KeyWrap = new int[]{1, 2, 643, 2, 2, 13, 0};

    public static readonly int[] id_GostR3410_2001_NortaVio_ESDH = new int[]{1, 2, 643, 2, 2, 96};

    /// <summary>
    /// Shares the same array instance as the referenced field, so changing an element through
    /// either name changes both.
    /// </summary>
    public static readonly int[] id_GostR3410_2001_KeyTransportSMIMECapability = NortaVio.Asn1.GostR3410_2001_PKISyntax._GostR3410_2001_PKISyntaxValues.id_GostR3410_2001;

    public static readonly NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions.ALGORITHM_IDENTIFIER[] Gost28147_89_KeyWrapAlgorithms = 
    {
      new NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions.ALGORITHM_IDENTIFIER(new Asn1ObjectIdentifier(id_Gost28147_89_NortaVio_KeyWrap), new Gost28147_89_KeyWrapParameters()),
      new NortaVio.Asn1.Cryptographic_Gost_Useful_Definitions.ALGORITHM_IDENTIFIER(new Asn1ObjectIdentifier(id_Gost28147_89_None_KeyWrap), new Gost28147_89_KeyWrapParameters())
    };
  }
}
