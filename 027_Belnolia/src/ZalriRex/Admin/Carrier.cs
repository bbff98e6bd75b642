using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A carrier outgoing calls go through (admin table Carriers)
    /// </summary>
    [DBSerializable(Description = "A carrier outgoing calls go through", TableName = "Carriers")]
    public class Carrier
    {
        private string m_Id;
        private string m_Description;
        private string m_Code;
        private string m_Prefix;
        private string m_DefaultOriginator;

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
        public string Code
        {
            get { return m_Code; }
            set { m_Code = value; }
        }

        [DBSerializableField(Length = 50)]
        public string Prefix
        {
            get { return m_Prefix; }
            set { m_Prefix = value; }
        }

        [DBSerializableField(Length = 200)]
        public string DefaultOriginator
        {
            get { return m_DefaultOriginator; }
            set { m_DefaultOriginator = value; }
        }
    }
}
