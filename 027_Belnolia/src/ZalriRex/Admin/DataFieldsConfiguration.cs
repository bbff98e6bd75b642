using System;
using System.Collections.Generic;
using System.Xml;

namespace ZalriRex.Admin
{
    /// <summary>
    /// The fields of a campaign's data, read from the campaign's FieldsConfig
    /// (FieldsConfig/FieldConfig elements)
    /// </summary>
    public class DataFieldsConfiguration
    {
        /// <summary>
        /// SQL type of a field (the spellings of one type share its value)
        /// </summary>
        public enum DBTypes
        {
            None = 0,
            String = 1,
            STRING = 1,
            StringType = 1,
            Int = 2,
            INT = 2,
            IntType = 2,
            Bit = 3,
            BOOL = 3,
            BitType = 3,
            Char = 4,
            CHAR = 4,
            CharType = 4,
            Float = 5,
            DOUBLE = 5,
            DoubleType = 5,
            DateTime = 6,
            DATETIME = 6,
            DateTimeType = 6,
            Time = 7,
            Text = 8,
            SqlGordo = 9,
            SqlQuota = 10
        }

        /// <summary>
        /// One field: its column name, meaning, type and length
        /// </summary>
        public class FieldConfig
        {
            private string m_Name;
            private FieldMeanings m_FieldMeaning;
            private DBTypes m_DBType;
            private int m_Length;
            private bool m_UniqueConstraint;
            private string m_ForcedValue;

            internal FieldConfig(XmlNode node)
            {
                m_Name = Text(node, "NewFieldName");
                m_FieldMeaning = (FieldMeanings)Parse(typeof(FieldMeanings), Text(node, "FieldMeaning"));
                m_DBType = (DBTypes)Parse(typeof(DBTypes), Text(node, "DBType"));
                int.TryParse(Text(node, "Length"), out m_Length);
                bool.TryParse(Text(node, "UniqueConstraint"), out m_UniqueConstraint);
                m_ForcedValue = Text(node, "ForcedValue");
            }

            public string Name { get { return m_Name; } }
            public FieldMeanings FieldMeaning { get { return m_FieldMeaning; } }
            public DBTypes DBType { get { return m_DBType; } }
            public int Length { get { return m_Length; } }
            public bool UniqueConstraint { get { return m_UniqueConstraint; } }
            public string ForcedValue { get { return m_ForcedValue; } }

            private static string Text(XmlNode node, string name)
            {
                XmlNode child = node.SelectSingleNode(name);
                return child != null ? child.InnerText : null;
            }

            /// <summary>
            /// An enum value written by name or by number; 0 when empty or unknown
            /// </summary>
            private static object Parse(Type type, string value)
            {
                if (string.IsNullOrEmpty(value))
                    return Enum.ToObject(type, 0);
                try
                {
                    return Enum.Parse(type, value, true);
                }
                catch (ArgumentException)
                {
                    return Enum.ToObject(type, 0);
                }
            }
        }

        private List<FieldConfig> m_Fields = new List<FieldConfig>();

        public DataFieldsConfiguration(XmlDocument fieldsConfig)
        {
            foreach (XmlNode node in fieldsConfig.SelectNodes("FieldsConfig/FieldConfig"))
                m_Fields.Add(new FieldConfig(node));
        }

        public List<FieldConfig> Fields
        {
            get { return m_Fields; }
        }

        /// <summary>
        /// The field holding the customer's identifier, null when none
        /// </summary>
        public FieldConfig CustomerIdField
        {
            get { return m_Fields.Find(f => f.FieldMeaning == FieldMeanings.Customer); }
        }
    }
}
