// Stand-in for the forms server's safe XML document and its setting (not the real host): the
// constructor and the DomainTrust value NortaVio.Galnevo.InfoPath.Server reaches by reflection; the document resolves nothing
// outside itself.
using Microsoft.Office.InfoPath.Server.DocumentLifetime;
using System.Xml;

namespace Microsoft.Office.InfoPath.Server.Xml
{
    internal enum SafeXmlSetting
    {
        DomainTrust = 1,
    }

    internal class SafeXmlDocument : XmlDocument
    {
        internal SafeXmlDocument(SafeXmlSetting setting, Document document, XmlNameTable nameTable)
            : base(nameTable)
        {
            XmlResolver = null;
        }
    }
}
