/*
 * Holds a table of object identifiers as integer arrays for one registration tree. Every entry
 * starts with the id_tc26 arcs, and the next arc splits the tree into modules (0), algorithms (1)
 * and constants (2). Each deeper entry repeats its parent's arcs and adds one or two more. Nothing
 * here builds ASN.1 objects; callers read the arrays directly.
 */
using Com.Objsys.Asn1.Runtime;

namespace TC26_Cryptographic_Gost_Useful_Definitions
{
    #pragma warning disable 0108
    #pragma warning disable 1591

    #region Helpers

    /// <summary>
    /// All members are static, so the public constructor is never needed to reach them.
    /// </summary>
    public class _TC26_Cryptographic_Gost_Useful_DefinitionsValues {
    	public _TC26_Cryptographic_Gost_Useful_DefinitionsValues () {}
    	/// <summary>
    	/// readonly fixes only the array reference; any caller can still change the elements, and
    	/// that change is seen by every reader of the shared array.
    	/// </summary>
    	public readonly static int[] id_tc26 = new int[]{1, 2, 643, 7, 1};
    	/// <summary>
    	/// Module identifiers add a group arc (0 to 5) and then 1, so {…, 0, 1, 1} is group 1's
    	/// module.
    	/// </summary>
    	public readonly static int[] id_tc26_modules = new int[]{1, 2, 643, 7, 1, 0};
    	public readonly static int[] tc26_Cryptographic_Gost_Useful_Definitions = new int[]{1, 2, 643, 7, 1, 0, 0, 1};
    	public readonly static int[] gostR3411_2012_DigestSyntax = new int[]{1, 2, 643, 7, 1, 0, 1, 1};
    	public readonly static int[] gostR3410_2012_PKISyntax = new int[]{1, 2, 643, 7, 1, 0, 2, 1};
    	public readonly static int[] gostR3410_2012_SignatureSyntax = new int[]{1, 2, 643, 7, 1, 0, 3, 1};
    	public readonly static int[] gostR3410_2012_EncryptionSyntax = new int[]{1, 2, 643, 7, 1, 0, 4, 1};
    	public readonly static int[] gostR3410_2012_ParamSetSyntax = new int[]{1, 2, 643, 7, 1, 0, 5, 1};
    	/// <summary>
    	/// Algorithm kinds sit one arc below this one, numbered 1 (sign) through 6 (agreement).
    	/// </summary>
    	public readonly static int[] id_tc26_algorithms = new int[]{1, 2, 643, 7, 1, 1};
    	public readonly static int[] id_tc26_sign = new int[]{1, 2, 643, 7, 1, 1, 1};
    	public readonly static int[] id_tc26_digest = new int[]{1, 2, 643, 7, 1, 1, 2};
    	public readonly static int[] id_tc26_signwithdigest = new int[]{1, 2, 643, 7, 1, 1, 3};
    	public readonly static int[] id_tc26_mac = new int[]{1, 2, 643, 7, 1, 1, 4};
    	public readonly static int[] id_tc26_cipher = new int[]{1, 2, 643, 7, 1, 1, 5};
    	public readonly static int[] id_tc26_agreement = new int[]{1, 2, 643, 7, 1, 1, 6};
    	/// <summary>
    	/// Constant groups reuse the algorithm-kind numbers: 1 for signature, 2 for digest and 5
    	/// for cipher, each with its own numbered subarcs below.
    	/// </summary>
    	public readonly static int[] id_tc26_constants = new int[]{1, 2, 643, 7, 1, 2};
    	public readonly static int[] id_tc26_sign_constants = new int[]{1, 2, 643, 7, 1, 2, 1};
    	public readonly static int[] id_tc26_gost_3410_2012_256_constants = new int[]{1, 2, 643, 7, 1, 2, 1, 1};
    	public readonly static int[] id_tc26_gost_3410_2012_512_constants = new int[]{1, 2, 643, 7, 1, 2, 1, 2};
    	public readonly static int[] id_tc26_digest_constants = new int[]{1, 2, 643, 7, 1, 2, 2};
    	public readonly static int[] id_tc26_gost_3411_94_constants = new int[]{1, 2, 643, 7, 1, 2, 2, 1};
    	public readonly static int[] id_tc26_cipher_constants = new int[]{1, 2, 643, 7, 1, 2, 5};
    	public readonly static int[] id_tc26_gost_28147_constants = new int[]{1, 2, 643, 7, 1, 2, 5, 1};
    }

    #endregion

    #pragma warning restore 0108
    #pragma warning restore 1591
}
