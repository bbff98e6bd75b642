using System;

namespace NCS.Server.DB
{
    /// <summary>
    /// Names the field number of a column in its table family (a ContactFields member), which is
    /// its slot in m_Values.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DbFieldInfoAttribute : Attribute
    {
        private object m_FieldType;

        public object FieldType
        {
            get { return m_FieldType; }
            set { m_FieldType = value; }
        }
    }
}
