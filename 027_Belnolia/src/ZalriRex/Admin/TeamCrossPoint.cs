using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A queue served by a team (admin table TeamCrossPoints)
    /// </summary>
    [DBSerializable(Description = "A queue served by a team", TableName = "TeamCrossPoints")]
    public class TeamCrossPoint
    {
        private string m_Id;
        private string m_TeamId;
        private string m_QueueId;
        private int m_BaseLevel;
        private int m_State;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string TeamId
        {
            get { return m_TeamId; }
            set { m_TeamId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string QueueId
        {
            get { return m_QueueId; }
            set { m_QueueId = value; }
        }

        [DBSerializableField()]
        public int BaseLevel
        {
            get { return m_BaseLevel; }
            set { m_BaseLevel = value; }
        }

        [DBSerializableField()]
        public int State
        {
            get { return m_State; }
            set { m_State = value; }
        }

        internal AdminAccess m_Admin;

        public Queue Queue
        {
            get { return m_Admin != null ? m_Admin.GetQueue(m_QueueId) : null; }
        }
    }
}
