using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// The level of an agent in a skill or a language (admin table AgentSkills)
    /// </summary>
    [DBSerializable(Description = "The level of an agent in a skill or a language", TableName = "AgentSkills")]
    public class AgentSkill
    {
        private string m_Id;
        private string m_AgentId;
        private string m_SkillId;
        private int m_Level;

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
        public string SkillId
        {
            get { return m_SkillId; }
            set { m_SkillId = value; }
        }

        [DBSerializableField()]
        public int Level
        {
            get { return m_Level; }
            set { m_Level = value; }
        }
    }
}
