using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// What a supervisor may see of an object or of its children (admin table ViewRestrictions)
    /// </summary>
    [DBSerializable(Description = "What a supervisor may see of an object or of its children", TableName = "ViewRestrictions")]
    public class ViewRestriction
    {
        private string m_Id;
        private string m_UserId;
        private int m_TargetType;
        private string m_TargetId;
        private bool m_IncludeChildren;
        private bool m_Allowed;
        private int m_InformationLevel;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string UserId
        {
            get { return m_UserId; }
            set { m_UserId = value; }
        }

        [DBSerializableField()]
        public int TargetType
        {
            get { return m_TargetType; }
            set { m_TargetType = value; }
        }

        [DBSerializableField(Length = 50)]
        public string TargetId
        {
            get { return m_TargetId; }
            set { m_TargetId = value; }
        }

        [DBSerializableField()]
        public bool IncludeChildren
        {
            get { return m_IncludeChildren; }
            set { m_IncludeChildren = value; }
        }

        [DBSerializableField()]
        public bool Allowed
        {
            get { return m_Allowed; }
            set { m_Allowed = value; }
        }

        [DBSerializableField()]
        public int InformationLevel
        {
            get { return m_InformationLevel; }
            set { m_InformationLevel = value; }
        }

        public RestrictionTargetType TargetTypeValue
        {
            get { return (RestrictionTargetType)m_TargetType; }
        }

        public RestrictionInformationLevel InformationLevelValue
        {
            get { return (RestrictionInformationLevel)m_InformationLevel; }
        }
    }
}
