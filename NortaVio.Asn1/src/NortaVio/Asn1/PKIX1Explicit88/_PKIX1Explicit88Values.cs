/*
 * Holds the table of supported attributes that AttributeTypeAndValue and Attribute look their
 * types up in. No attribute value type is declared in this module, so the table is empty and every
 * attribute value stays an open type.
 */
namespace NortaVio.Asn1.PKIX1Explicit88
{
  public class _PKIX1Explicit88Values
  {
    public static readonly ATTRIBUTE_CLASS[] SupportedAttributes = {};
  }
}
