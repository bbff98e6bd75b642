using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace ZalriRex.Tools.Configuration
{
    /// <summary>
    /// Copies the settings of an XML node onto an object: each attribute and each child element
    /// sets the public writable property of the same name (case ignored), converted from text to
    /// the property's type. Names with no matching property are skipped.
    /// </summary>
    public static class XmlSettings
    {
        public static void AssignSettings(XmlNode node, object target)
        {
            if (node.Attributes != null)
            {
                foreach (XmlAttribute attribute in node.Attributes)
                    AssignSetting(target, attribute.Name, attribute.Value);
            }
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element)
                    AssignSetting(target, child.Name, child.InnerText);
            }
        }

        private static void AssignSetting(object target, string name, string value)
        {
            PropertyInfo property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null || !property.CanWrite)
                return;
            property.SetValue(target, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromString(null, CultureInfo.InvariantCulture, value), null);
        }
    }
}
