using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A pause agents can take (admin table Pauses)
    /// </summary>
    [DBSerializable(Description = "A pause agents can take", TableName = "Pauses")]
    public class Pause : AdminObject
    {
        private string m_Id;
        private string m_Description;
        private string m_TeamId;
        private string m_PauseGroupId;
        private string m_GroupKey;
        private bool m_Active;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public override string Id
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
        public string TeamId
        {
            get { return m_TeamId; }
            set { m_TeamId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string PauseGroupId
        {
            get { return m_PauseGroupId; }
            set { m_PauseGroupId = value; }
        }

        [DBSerializableField(Length = 50)]
        public override string GroupKey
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
