using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// An area of an appointments context, matched on the contact data (admin table AppointmentsAreas)
    /// </summary>
    [DBSerializable(Description = "An area of an appointments context, matched on the contact data", TableName = "AppointmentsAreas")]
    public class AppointmentsArea
    {
        private string m_Id;
        private string m_Context;
        private string m_Description;
        private string m_Condition;
        private int m_MaxAppointments;
        private int m_MaxConcurentAppointments;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string Context
        {
            get { return m_Context; }
            set { m_Context = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        [DBSerializableField(Length = 1000)]
        public string Condition
        {
            get { return m_Condition; }
            set { m_Condition = value; }
        }

        [DBSerializableField()]
        public int MaxAppointments
        {
            get { return m_MaxAppointments; }
            set { m_MaxAppointments = value; }
        }

        [DBSerializableField()]
        public int MaxConcurentAppointments
        {
            get { return m_MaxConcurentAppointments; }
            set { m_MaxConcurentAppointments = value; }
        }

        /// <summary>
        /// True when Condition, an XPath expression, holds on the data
        /// </summary>
        public bool Matches(System.Xml.XmlDocument data)
        {
            if (data == null || string.IsNullOrEmpty(m_Condition))
                return false;
            object result = data.CreateNavigator().Evaluate(m_Condition);
            if (result is bool)
                return (bool)result;
            if (result is System.Xml.XPath.XPathNodeIterator)
                return ((System.Xml.XPath.XPathNodeIterator)result).Count > 0;
            return result != null && !string.IsNullOrEmpty(result.ToString());
        }
    }
}
