using System;
using System.Collections.Generic;
using System.Xml;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A sort order of the contacts of a campaign, read from its configuration: one child element
    /// per part, with the attributes FieldName, Ascending and AppointmentFunction (the field names
    /// a function of the appointments database)
    /// </summary>
    public class DataSortOrder
    {
        /// <summary>
        /// One sort key
        /// </summary>
        public class Part
        {
            private string m_FieldName;
            private bool m_Ascending = true;
            private bool m_AppointmentFunction;

            internal Part(XmlElement element)
            {
                m_FieldName = element.GetAttribute("FieldName");
                if (element.HasAttribute("Ascending"))
                    m_Ascending = !string.Equals(element.GetAttribute("Ascending"), "false", StringComparison.OrdinalIgnoreCase);
                m_AppointmentFunction = string.Equals(element.GetAttribute("AppointmentFunction"), "true", StringComparison.OrdinalIgnoreCase);
            }

            public string FieldName { get { return m_FieldName; } }
            public bool Ascending { get { return m_Ascending; } }
            public bool AppointmentFunction { get { return m_AppointmentFunction; } }
        }

        private List<Part> m_Parts = new List<Part>();

        public DataSortOrder(XmlNode node)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child is XmlElement)
                    m_Parts.Add(new Part((XmlElement)child));
            }
        }

        public List<Part> Parts
        {
            get { return m_Parts; }
        }
    }
}
