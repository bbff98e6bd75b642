using System;

namespace ZalriRex.Supervision
{
    /// <summary>
    /// Marks a supervision record class: KeyName is the dispatcher key its values are published
    /// under, Prefix goes before the names of its properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class DispatcherSerializableAttribute : Attribute
    {
        private string m_KeyName = string.Empty;
        private string m_Prefix = string.Empty;

        public string KeyName
        {
            get { return m_KeyName; }
            set { m_KeyName = value; }
        }

        public string Prefix
        {
            get { return m_Prefix; }
            set { m_Prefix = value; }
        }
    }

    /// <summary>
    /// Marks a property of a supervision record as published to the dispatcher; a PeakValue
    /// property goes out with the peak values instead of the current ones.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class DispatcherSerializableFieldAttribute : Attribute
    {
        private bool m_PeakValue;
        private bool m_UrlEncoding;

        public bool PeakValue
        {
            get { return m_PeakValue; }
            set { m_PeakValue = value; }
        }

        public bool UrlEncoding
        {
            get { return m_UrlEncoding; }
            set { m_UrlEncoding = value; }
        }
    }
}
