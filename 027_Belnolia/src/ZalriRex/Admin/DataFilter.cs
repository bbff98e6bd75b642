using System;
using System.Collections.Generic;
using System.Xml;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A filter on the contacts of a campaign, read from its configuration: one child element per
    /// part, with the attributes FieldName, Operator, Operand, DBType, And, OperandIsField,
    /// Aggregator and AppointmentFunction
    /// </summary>
    public partial class DataFilter
    {
        /// <summary>
        /// How a quota field aggregates its values
        /// </summary>
        public enum Aggregator
        {
            None = 0,
            Consequence = 1,
            MinutesSum = 2,
            MinutesSum2 = 3,
            Percent = 4
        }

        /// <summary>
        /// How the quotas of a contact are combined into its sort key
        /// </summary>
        public enum QuotaCombination
        {
            None = 0,
            HIGHER_100_MAX = 1,
            HIGHER_0_MAX = 2,
            LOWER_100_MAX = 3,
            LOWER_0_MAX = 4,
            HIGHERMIN_100_MAX = 5,
            HIGHERMIN_0_MAX = 6,
            LOWERMIN_100_MAX = 7,
            LOWERMIN_0_MAX = 8,
            GreatestIntensification = 9,
            GreatestDesintensification = 10,
            GreatestVarIntensification = 11,
            GreatestVarDesintensification = 12,
            SmallestIntensification = 13,
            SmallestDesintensification = 14,
            SmallestVarIntensification = 15,
            SmallestVarDesintensification = 16
        }

        /// <summary>
        /// The operators of the filter parts
        /// </summary>
        public static class OperatorsHelper
        {
            public enum OperatorType
            {
                None = 0,
                OperatorAfter = 1,
                OperatorAnd = 2,
                OperatorBefore = 3,
                OperatorChecked = 4,
                OperatorContains = 5,
                OperatorContainsEmpty = 6,
                OperatorEmpty = 7,
                OperatorGreater = 8,
                OperatorGreaterEq = 9,
                OperatorIn = 10,
                OperatorIs = 11,
                OperatorLess = 12,
                OperatorLessEq = 13,
                OperatorLike = 14,
                OperatorList = 15,
                OperatorMore = 16,
                OperatorNotChecked = 17,
                OperatorNotContainsEmpty = 18,
                OperatorNotEqual = 19,
                OperatorNotLike = 20,
                OperatorOr = 21,
                OperatorOut = 22,
                OperatorChecked1 = 23,
                OperatorNotChecked1 = 24,
                OperatorMore1 = 25,
                OperatorLess1 = 26,
                OperatorLess2 = 27,
                OP_BEGINS_WITH = 100,
                OP_DEFAULT = 101,
                OP_EQUAL = 102,
                OP_NOT_BEGIN_WITH = 103,
                OP_NULL = 104
            }
        }

        /// <summary>
        /// One condition of the filter
        /// </summary>
        public class Part
        {
            private string m_FieldName;
            private OperatorsHelper.OperatorType m_Operator;
            private string m_Operand;
            private DataFieldsConfiguration.DBTypes m_DBType;
            private bool m_And = true;
            private bool m_OperandIsField;
            private Aggregator m_Aggregator;
            private bool m_AppointmentFunction;

            internal Part(XmlElement element)
            {
                m_FieldName = element.GetAttribute("FieldName");
                m_Operator = ParseEnum(element.GetAttribute("Operator"), OperatorsHelper.OperatorType.None);
                m_Operand = element.HasAttribute("Operand") ? element.GetAttribute("Operand") : element.InnerText;
                m_DBType = ParseEnum(element.GetAttribute("DBType"), DataFieldsConfiguration.DBTypes.String);
                if (element.HasAttribute("And"))
                    m_And = !string.Equals(element.GetAttribute("And"), "false", StringComparison.OrdinalIgnoreCase);
                m_OperandIsField = string.Equals(element.GetAttribute("OperandIsField"), "true", StringComparison.OrdinalIgnoreCase);
                m_Aggregator = ParseEnum(element.GetAttribute("Aggregator"), Aggregator.None);
                m_AppointmentFunction = string.Equals(element.GetAttribute("AppointmentFunction"), "true", StringComparison.OrdinalIgnoreCase);
            }

            public string FieldName { get { return m_FieldName; } }
            public OperatorsHelper.OperatorType Operator { get { return m_Operator; } }
            public string Operand { get { return m_Operand; } }
            public DataFieldsConfiguration.DBTypes DBType { get { return m_DBType; } }
            public bool And { get { return m_And; } }
            public bool OperandIsField { get { return m_OperandIsField; } }
            public Aggregator Aggregator { get { return m_Aggregator; } }
            /// <summary>
            /// The field names a function of the appointments database, applied to the contact's appointment area
            /// </summary>
            public bool AppointmentFunction { get { return m_AppointmentFunction; } }
        }

        private List<Part> m_Parts = new List<Part>();

        public DataFilter(XmlNode node)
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

        /// <summary>
        /// An enum value written by name or number; the default when empty or unknown
        /// </summary>
        internal static T ParseEnum<T>(string value, T defaultValue) where T : struct
        {
            T result;
            if (!string.IsNullOrEmpty(value) && Enum.TryParse(value, true, out result))
                return result;
            return defaultValue;
        }
    }
}
