// Stand-in for the forms server's definition of a signed part of a form (not the real host): its
// name, the element that holds its signatures, and how many signatures that element takes.
using System.Xml;

namespace Microsoft.Office.InfoPath.Server.SolutionLifetime
{
    public class SignedDataDefinition
    {
        private readonly string containerName_;
        private readonly string containerNamespace_;

        public SignedDataDefinition(string name, string containerName, string containerNamespace, int maxSignatures)
        {
            Name = name;
            containerName_ = containerName;
            containerNamespace_ = containerNamespace;
            MaxSignatures = maxSignatures;
        }

        internal string Name { get; private set; }

        internal int MaxSignatures { get; private set; }

        internal XmlNode GetSignatureContainerNode(XmlDocument document)
        {
            return document.GetElementsByTagName(containerName_, containerNamespace_)[0];
        }
    }
}
