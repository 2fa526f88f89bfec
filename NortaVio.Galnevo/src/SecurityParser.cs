using System.Security;

namespace NortaVio.Galnevo
{
    /// <summary>
    /// Разбор XML ключа в дерево SecurityElement; поиск дочерних элементов по локальному имени
    /// (префикс пространства имён не учитывается).
    /// </summary>
    internal class SecurityParser
    {
        private readonly SecurityElement top_;

        public SecurityParser(string xml)
        {
            top_ = SecurityElement.FromString(xml);
        }

        public SecurityElement GetTopElement()
        {
            return top_;
        }

        public static SecurityElement SearchForChildByLocalTag(string tag, SecurityElement element)
        {
            if (element.Children == null)
                return null;
            foreach (SecurityElement child in element.Children)
            {
                if (LocalName(child.Tag) == tag)
                    return child;
            }
            return null;
        }

        public static SecurityElement SearchForChildByLocalTagRecursive(string tag, SecurityElement element)
        {
            if (LocalName(element.Tag) == tag)
                return element;
            if (element.Children == null)
                return null;
            foreach (SecurityElement child in element.Children)
            {
                SecurityElement found = SearchForChildByLocalTagRecursive(tag, child);
                if (found != null)
                    return found;
            }
            return null;
        }

        private static string LocalName(string tag)
        {
            return tag.Substring(tag.IndexOf(':') + 1);
        }
    }
}
