/*
 * Holds two sets of GOST signature and digest algorithm identifiers. It picks one set on each
 * read, following the registry setting read by Config, so a change to that setting applies to the
 * next read.
 */
#region Using

#endregion

namespace NortaVio.Galnevo.InfoPath.Server
{
	internal static class AlgorithmNamespace
	{
		internal const string SignGostAlgOld = "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411";
		internal const string HashGostAlgOld = "http://www.w3.org/2001/04/xmldsig-more#gostr3411";

		internal const string SignGostAlgNew = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102001-gostr3411";
		internal const string HashGostAlgNew = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411";

		/// <summary>
		/// Any AlgType other than SignNewNamespace, including a missing or out-of-range value,
		/// yields the older identifier.
		/// </summary>
		internal static string SignGostAlgCur
		{
			get { return Config.Current == InfoPathConfigType.SignNewNamespace ? SignGostAlgNew : SignGostAlgOld; }
		}

		internal static string HashGostAlgCur
		{
			get { return Config.Current == InfoPathConfigType.SignNewNamespace ? HashGostAlgNew : HashGostAlgOld; }
		}
	}
}
