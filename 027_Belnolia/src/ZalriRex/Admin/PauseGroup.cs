using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A group of pauses (admin table PauseGroups); its pauses name it in PauseGroupId
    /// </summary>
    [DBSerializable(Description = "A group of pauses", TableName = "PauseGroups")]
    public class PauseGroup
    {
        private string m_Id;
        private string m_Description;
        private string m_GroupKey;
        private bool m_Active;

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
        public string GroupKey
        {
            get { return m_GroupKey; }
            set { m_GroupKey = value; }
        }

        [DBSerializableField()]
        public bool Active
        {
            get { return m_Active; }
            set { m_Active = value; }
        }
    }
}
