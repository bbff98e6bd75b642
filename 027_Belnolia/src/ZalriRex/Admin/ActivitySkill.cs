using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A skill an inbound activity asks of its agents (admin table ActivitySkills)
    /// </summary>
    [DBSerializable(Description = "A skill an inbound activity asks of its agents", TableName = "ActivitySkills")]
    public class ActivitySkill
    {
        private string m_Id;
        private string m_ActivityId;
        private string m_SkillId;
        private int m_Level;
        private int m_MinLevel;
        private int m_DecreaseDuration;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ActivityId
        {
            get { return m_ActivityId; }
            set { m_ActivityId = value; }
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

        [DBSerializableField()]
        public int MinLevel
        {
            get { return m_MinLevel; }
            set { m_MinLevel = value; }
        }

        [DBSerializableField()]
        public int DecreaseDuration
        {
            get { return m_DecreaseDuration; }
            set { m_DecreaseDuration = value; }
        }
    }
}
