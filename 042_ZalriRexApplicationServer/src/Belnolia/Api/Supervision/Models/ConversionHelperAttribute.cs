using System;

namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// How a published value is read into a supervision model property: a number is divided by
    /// Denominator (1 leaves it as it is), and a value of an enumeration is named after Enum.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConversionHelperAttribute : Attribute
    {
        private int m_Denominator = 1;
        private Type m_Enum;

        public int Denominator
        {
            get { return m_Denominator; }
            set { m_Denominator = value; }
        }

        public Type Enum
        {
            get { return m_Enum; }
            set { m_Enum = value; }
        }
    }
}
