using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// The membership of an agent in a team (admin table AgentTeams)
    /// </summary>
    [DBSerializable(Description = "The membership of an agent in a team", TableName = "AgentTeams")]
    public class AgentTeam
    {
        private string m_Id;
        private string m_AgentId;
        private string m_TeamId;
        private int m_BaseLevel;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string AgentId
        {
            get { return m_AgentId; }
            set { m_AgentId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string TeamId
        {
            get { return m_TeamId; }
            set { m_TeamId = value; }
        }

        [DBSerializableField()]
        public int BaseLevel
        {
            get { return m_BaseLevel; }
            set { m_BaseLevel = value; }
        }

        internal AdminAccess m_Admin;

        public Team Team
        {
            get { return m_Admin != null ? m_Admin.GetTeam(m_TeamId) : null; }
        }
    }
}
