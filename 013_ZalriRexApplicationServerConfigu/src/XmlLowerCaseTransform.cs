using System;
using System.Xml;

namespace ZalriRex.ApplicationServer.Configuration
{
    /// <summary>
    /// Makes configuration documents case-insensitive: Transform returns a copy of the document
    /// whose element and attribute names are lower-case. Values are copied unchanged.
    /// </summary>
    public static class XmlLowerCaseTransform
    {
        public static XmlDocument Transform(XmlDocument document)
        {
            XmlDocument result = new XmlDocument();
            foreach (XmlNode node in document.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.XmlDeclaration || node.NodeType == XmlNodeType.DocumentType)
                    result.AppendChild(result.ImportNode(node, false));
                else
                    result.AppendChild(Copy(result, node));
            }
            return result;
        }

        private static XmlNode Copy(XmlDocument target, XmlNode node)
        {
            if (node.NodeType != XmlNodeType.Element)
                return target.ImportNode(node, true);

            XmlElement element = target.CreateElement(node.Prefix, node.LocalName.ToLowerInvariant(), node.NamespaceURI);
            foreach (XmlAttribute attribute in node.Attributes)
            {
                if (attribute.Name == "xmlns" || attribute.Prefix == "xmlns")
                    continue;
                XmlAttribute copy = target.CreateAttribute(attribute.Prefix, attribute.LocalName.ToLowerInvariant(), attribute.NamespaceURI);
                copy.Value = attribute.Value;
                element.Attributes.Append(copy);
            }
            foreach (XmlNode child in node.ChildNodes)
                element.AppendChild(Copy(target, child));
            return element;
        }
    }
}
