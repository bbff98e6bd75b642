using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A phone number format: the country code and the prefixes of national and international numbers (admin table NumberFormats)
    /// </summary>
    [DBSerializable(Description = "A phone number format: the country code and the prefixes of national and international numbers", TableName = "NumberFormats")]
    public class NumberFormat
    {
        private string m_Id;
        private string m_Description;
        private string m_CountryCode;
        private string m_NationalPrefix;
        private string m_InternationalPrefix;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        [DBSerializableField(Length = 10)]
        public string CountryCode
        {
            get { return m_CountryCode; }
            set { m_CountryCode = value; }
        }

        [DBSerializableField(Length = 10)]
        public string NationalPrefix
        {
            get { return m_NationalPrefix; }
            set { m_NationalPrefix = value; }
        }

        [DBSerializableField(Length = 10)]
        public string InternationalPrefix
        {
            get { return m_InternationalPrefix; }
            set { m_InternationalPrefix = value; }
        }

        private NumberFormatEngine m_Engine;

        public NumberFormatEngine Engine
        {
            get
            {
                if (m_Engine == null)
                    m_Engine = new NumberFormatEngine(m_Description, m_CountryCode, m_NationalPrefix, m_InternationalPrefix);
                return m_Engine;
            }
        }
    }
}
