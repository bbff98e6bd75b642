using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A setting (admin table Settings)
    /// </summary>
    [DBSerializable(Description = "A setting", TableName = "Settings")]
    public class Setting
    {
        private string m_Id;
        private string m_Value;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }
    }
}
