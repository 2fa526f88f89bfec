/*
 * Holds the ID type, an object identifier, and a table of fixed identifier values under the {2, 5}
 * tree. Values come as plain int arrays so they can be passed to ID(int[]) or compared arc by arc.
 * The table has three groups: the top-level categories {2, 5, N}, module identifiers under {2, 5,
 * 1}, and short id_ aliases that repeat category values. Everything is static and no member
 * depends on any other at run time, so no call order is needed. Because the arrays are shared and
 * their elements can be changed, a caller that needs to change an identifier should build its own
 * array rather than edit one of these.
 */
using Com.Objsys.Asn1.Runtime;

namespace UsefulDefinitions
{
    #pragma warning disable 0108
    #pragma warning disable 1591

    /// <summary>
    /// ID adds no members; it names Asn1ObjectIdentifier under this module's name, and its two
    /// constructors pass straight to the base class.
    /// </summary>
    public class ID : Asn1ObjectIdentifier {

    	public ID () : base () {}
    	/// <summary>
    	/// value_ lists the arcs from the root down, for example ds gives {2, 5}.
    	/// </summary>
    	public ID (int[] value_) : base (value_) {}
    }

    #region Helpers

    /// <summary>
    /// All members are static readonly fields, so the constructor is not needed to use them.
    /// </summary>
    public class _UsefulDefinitionsValues {
    	public _UsefulDefinitionsValues () {}
    	/// <summary>
    	/// Every other array here begins with these two arcs.
    	/// </summary>
    	public readonly static int[] ds = new int[]{2, 5};
    	/// <summary>
    	/// Module entries below extend this prefix by a module number and one more arc, so {2, 5,
    	/// 1, 0, 3} is module 0 with 3 as its last arc.
    	/// </summary>
    	public readonly static int[] module = new int[]{2, 5, 1};
    	public readonly static int[] serviceElement = new int[]{2, 5, 2};
    	public readonly static int[] applicationContext = new int[]{2, 5, 3};
    	public readonly static int[] attributeType = new int[]{2, 5, 4};
    	public readonly static int[] attributeSyntax = new int[]{2, 5, 5};
    	public readonly static int[] objectClass = new int[]{2, 5, 6};
    	/// <summary>
    	/// Category numbers are not contiguous in this table: 7, 10, 11, 22 and 32 have no entry,
    	/// so code that walks arcs must not assume a dense range.
    	/// </summary>
    	public readonly static int[] algorithm = new int[]{2, 5, 8};
    	public readonly static int[] abstractSyntax = new int[]{2, 5, 9};
    	public readonly static int[] dsaOperationalAttribute = new int[]{2, 5, 12};
    	public readonly static int[] matchingRule = new int[]{2, 5, 13};
    	public readonly static int[] knowledgeMatchingRule = new int[]{2, 5, 14};
    	public readonly static int[] nameForm = new int[]{2, 5, 15};
    	public readonly static int[] group = new int[]{2, 5, 16};
    	public readonly static int[] subentry = new int[]{2, 5, 17};
    	public readonly static int[] operationalAttributeType = new int[]{2, 5, 18};
    	public readonly static int[] operationalBinding = new int[]{2, 5, 19};
    	public readonly static int[] schemaObjectClass = new int[]{2, 5, 20};
    	public readonly static int[] schemaOperationalAttribute = new int[]{2, 5, 21};
    	public readonly static int[] administrativeRoles = new int[]{2, 5, 23};
    	public readonly static int[] accessControlAttribute = new int[]{2, 5, 24};
    	public readonly static int[] rosObject = new int[]{2, 5, 25};
    	public readonly static int[] contract = new int[]{2, 5, 26};
    	public readonly static int[] package = new int[]{2, 5, 27};
    	public readonly static int[] accessControlSchemes = new int[]{2, 5, 28};
    	/// <summary>
    	/// Its alias id_ce below holds the same arcs, {2, 5, 29}.
    	/// </summary>
    	public readonly static int[] certificateExtension = new int[]{2, 5, 29};
    	public readonly static int[] managementObject = new int[]{2, 5, 30};
    	public readonly static int[] attributeValueContext = new int[]{2, 5, 31};
    	public readonly static int[] idmProtocol = new int[]{2, 5, 33};
    	public readonly static int[] problem = new int[]{2, 5, 34};
    	public readonly static int[] notification = new int[]{2, 5, 35};
    	public readonly static int[] matchingRestriction = new int[]{2, 5, 36};
    	public readonly static int[] controlAttributeType = new int[]{2, 5, 37};
    	/// <summary>
    	/// From here on each entry is {2, 5, 1, module number, last arc}, with module numbers
    	/// rising from 0 to 31; 21 and 29 do not appear.
    	/// </summary>
    	public readonly static int[] usefulDefinitions = new int[]{2, 5, 1, 0, 3};
    	public readonly static int[] informationFramework = new int[]{2, 5, 1, 1, 3};
    	public readonly static int[] directoryAbstractService = new int[]{2, 5, 1, 2, 3};
    	public readonly static int[] distributedOperations = new int[]{2, 5, 1, 3, 3};
    	public readonly static int[] protocolObjectIdentifiers = new int[]{2, 5, 1, 4, 3};
    	public readonly static int[] selectedAttributeTypes = new int[]{2, 5, 1, 5, 3};
    	public readonly static int[] selectedObjectClasses = new int[]{2, 5, 1, 6, 3};
    	public readonly static int[] authenticationFramework = new int[]{2, 5, 1, 7, 3};
    	public readonly static int[] algorithmObjectIdentifiers = new int[]{2, 5, 1, 8, 3};
    	public readonly static int[] directoryObjectIdentifiers = new int[]{2, 5, 1, 9, 3};
    	public readonly static int[] upperBounds = new int[]{2, 5, 1, 10, 3};
    	public readonly static int[] dap = new int[]{2, 5, 1, 11, 3};
    	public readonly static int[] dsp = new int[]{2, 5, 1, 12, 3};
    	public readonly static int[] distributedDirectoryOIDs = new int[]{2, 5, 1, 13, 3};
    	public readonly static int[] directoryShadowOIDs = new int[]{2, 5, 1, 14, 3};
    	public readonly static int[] directoryShadowAbstractService = new int[]{2, 5, 1, 15, 3};
    	public readonly static int[] disp = new int[]{2, 5, 1, 16, 3};
    	public readonly static int[] dop = new int[]{2, 5, 1, 17, 3};
    	public readonly static int[] opBindingManagement = new int[]{2, 5, 1, 18, 3};
    	public readonly static int[] opBindingOIDs = new int[]{2, 5, 1, 19, 3};
    	public readonly static int[] hierarchicalOperationalBindings = new int[]{2, 5, 1, 20, 3};
    	public readonly static int[] dsaOperationalAttributeTypes = new int[]{2, 5, 1, 22, 3};
    	public readonly static int[] schemaAdministration = new int[]{2, 5, 1, 23, 3};
    	public readonly static int[] basicAccessControl = new int[]{2, 5, 1, 24, 3};
    	public readonly static int[] directoryOperationalBindingTypes = new int[]{2, 5, 1, 25, 3};
    	/// <summary>
    	/// The last arc differs from the 3 used above: 0 here, 1 for the next two, and 4 for the
    	/// last two module entries.
    	/// </summary>
    	public readonly static int[] certificateExtensions = new int[]{2, 5, 1, 26, 0};
    	public readonly static int[] directoryManagement = new int[]{2, 5, 1, 27, 1};
    	public readonly static int[] enhancedSecurity = new int[]{2, 5, 1, 28, 1};
    	public readonly static int[] iDMProtocolSpecification = new int[]{2, 5, 1, 30, 4};
    	public readonly static int[] directoryIDMProtocols = new int[]{2, 5, 1, 31, 4};
    	/// <summary>
    	/// The id_ aliases repeat category values as separate arrays, so id_oc and objectClass are
    	/// equal element by element but are different objects; compare contents, not references.
    	/// </summary>
    	public readonly static int[] id_oc = new int[]{2, 5, 6};
    	public readonly static int[] id_at = new int[]{2, 5, 4};
    	public readonly static int[] id_as = new int[]{2, 5, 9};
    	public readonly static int[] id_mr = new int[]{2, 5, 13};
    	public readonly static int[] id_nf = new int[]{2, 5, 15};
    	public readonly static int[] id_sc = new int[]{2, 5, 17};
    	public readonly static int[] id_oa = new int[]{2, 5, 18};
    	public readonly static int[] id_ob = new int[]{2, 5, 19};
    	public readonly static int[] id_doa = new int[]{2, 5, 12};
    	public readonly static int[] id_kmr = new int[]{2, 5, 14};
    	public readonly static int[] id_soc = new int[]{2, 5, 20};
    	public readonly static int[] id_soa = new int[]{2, 5, 21};
    	public readonly static int[] id_ar = new int[]{2, 5, 23};
    	public readonly static int[] id_aca = new int[]{2, 5, 24};
    	/// <summary>
    	/// id_ac has the same arcs as applicationContext, {2, 5, 3}.
    	/// </summary>
    	public readonly static int[] id_ac = new int[]{2, 5, 3};
    	public readonly static int[] id_rosObject = new int[]{2, 5, 25};
    	public readonly static int[] id_contract = new int[]{2, 5, 26};
    	public readonly static int[] id_package = new int[]{2, 5, 27};
    	public readonly static int[] id_acScheme = new int[]{2, 5, 28};
    	public readonly static int[] id_ce = new int[]{2, 5, 29};
    	public readonly static int[] id_mgt = new int[]{2, 5, 30};
    	public readonly static int[] id_idm = new int[]{2, 5, 33};
    	public readonly static int[] id_avc = new int[]{2, 5, 31};
    	public readonly static int[] id_pr = new int[]{2, 5, 34};
    	public readonly static int[] id_not = new int[]{2, 5, 35};
    	public readonly static int[] id_mre = new int[]{2, 5, 36};
    	/// <summary>
    	/// The alias list ends with id_cat, equal to controlAttributeType {2, 5, 37}, the highest
    	/// category number in this table.
    	/// </summary>
    	public readonly static int[] id_cat = new int[]{2, 5, 37};
    }

    #endregion

    #pragma warning restore 0108
    #pragma warning restore 1591
}
