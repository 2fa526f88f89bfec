// Stand-in for the forms server's form document (not the real host): only the main XML that NortaVio.Galnevo.InfoPath.Server
// reads by reflection.
using System.Xml;

namespace Microsoft.Office.InfoPath.Server.DocumentLifetime
{
    public class Document
    {
        public Document(XmlDocument mainXml)
        {
            MainXml = mainXml;
        }

        internal XmlDocument MainXml { get; set; }
    }
}
