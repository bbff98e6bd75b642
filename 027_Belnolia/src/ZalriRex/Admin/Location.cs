using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A location of phones and resources (admin table Locations)
    /// </summary>
    [DBSerializable(Description = "A location of phones and resources", TableName = "Locations")]
    public class Location
    {
        private string m_Id;
        private string m_Description;
        private string m_NumberFormat;
        private int m_MaxLines;
        private int m_MaxOutLines;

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

        [DBSerializableField(Length = 50)]
        public string NumberFormat
        {
            get { return m_NumberFormat; }
            set { m_NumberFormat = value; }
        }

        [DBSerializableField()]
        public int MaxLines
        {
            get { return m_MaxLines; }
            set { m_MaxLines = value; }
        }

        [DBSerializableField()]
        public int MaxOutLines
        {
            get { return m_MaxOutLines; }
            set { m_MaxOutLines = value; }
        }
    }
}
