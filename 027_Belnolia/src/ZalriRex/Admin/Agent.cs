using System;
using ZalriRex.Data;
using System.Collections.Generic;

namespace ZalriRex.Admin
{
    /// <summary>
    /// An agent (admin table Agents)
    /// </summary>
    [DBSerializable(Description = "An agent", TableName = "Agents")]
    public class Agent : AdminObject
    {
        private string m_Id;
        private string m_Account;
        private string m_Password;
        private string m_PassKey;
        private string m_FirstName;
        private string m_LastName;
        private string m_Description;
        private string m_TeamId;
        private string m_GroupKey;
        private string m_SupGroupKey;
        private int m_SupervisorRights;
        private string m_PhoneId;
        private string m_CallerIdentification;
        private string m_ExternalEmployeeId;
        private int m_CustomerVisibilityLevel;
        private int m_State;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public override string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string Account
        {
            get { return m_Account; }
            set { m_Account = value; }
        }

        [DBSerializableField(Length = 50)]
        public string Password
        {
            get { return m_Password; }
            set { m_Password = value; }
        }

        [DBSerializableField(Length = 100)]
        public string PassKey
        {
            get { return m_PassKey; }
            set { m_PassKey = value; }
        }

        [DBSerializableField(Length = 50)]
        public string FirstName
        {
            get { return m_FirstName; }
            set { m_FirstName = value; }
        }

        [DBSerializableField(Length = 50)]
        public string LastName
        {
            get { return m_LastName; }
            set { m_LastName = value; }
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
        public override string GroupKey
        {
            get { return m_GroupKey; }
            set { m_GroupKey = value; }
        }

        [DBSerializableField(Length = 50)]
        public string SupGroupKey
        {
            get { return m_SupGroupKey; }
            set { m_SupGroupKey = value; }
        }

        [DBSerializableField()]
        public int SupervisorRights
        {
            get { return m_SupervisorRights; }
            set { m_SupervisorRights = value; }
        }

        [DBSerializableField(Length = 50)]
        public string PhoneId
        {
            get { return m_PhoneId; }
            set { m_PhoneId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string CallerIdentification
        {
            get { return m_CallerIdentification; }
            set { m_CallerIdentification = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ExternalEmployeeId
        {
            get { return m_ExternalEmployeeId; }
            set { m_ExternalEmployeeId = value; }
        }

        [DBSerializableField()]
        public int CustomerVisibilityLevel
        {
            get { return m_CustomerVisibilityLevel; }
            set { m_CustomerVisibilityLevel = value; }
        }

        [DBSerializableField()]
        public int State
        {
            get { return m_State; }
            set { m_State = value; }
        }

        private int m_AllowedPostWrapup;
        private int m_DeniedPostWrapup;
        private int m_WrapupTime;
        private bool? m_WrapupExtendable;
        private int m_AutoReadyDelay;

        [DBSerializableField()]
        public int AllowedPostWrapup
        {
            get { return m_AllowedPostWrapup; }
            set { m_AllowedPostWrapup = value; }
        }

        [DBSerializableField()]
        public int DeniedPostWrapup
        {
            get { return m_DeniedPostWrapup; }
            set { m_DeniedPostWrapup = value; }
        }

        /// <summary>
        /// Wrap-up time, in seconds, added, taken off or set as AllowedPostWrapupOptions tell
        /// </summary>
        [DBSerializableField()]
        public int WrapupTime
        {
            get { return m_WrapupTime; }
            set { m_WrapupTime = value; }
        }

        [DBSerializableField()]
        public bool? WrapupExtendable
        {
            get { return m_WrapupExtendable; }
            set { m_WrapupExtendable = value; }
        }

        [DBSerializableField()]
        public int AutoReadyDelay
        {
            get { return m_AutoReadyDelay; }
            set { m_AutoReadyDelay = value; }
        }

        public PostWrapupOption AllowedPostWrapupOptions
        {
            get { return (PostWrapupOption)m_AllowedPostWrapup; }
        }

        public PostWrapupOption DeniedPostWrapupOptions
        {
            get { return (PostWrapupOption)m_DeniedPostWrapup; }
        }

        /// <summary>
        /// Active when State is above 0
        /// </summary>
        public bool Active
        {
            get { return m_State > 0; }
        }

        private List<AgentTeam> m_AgentTeams = new List<AgentTeam>();

        /// <summary>
        /// The teams of the agent (admin table AgentTeams), set by AdminAccess
        /// </summary>
        public List<AgentTeam> AgentTeams
        {
            get { return m_AgentTeams; }
            internal set { m_AgentTeams = value; }
        }

        /// <summary>
        /// Description with its {FirstName}, {LastName} and {Account} replaced; the first and last
        /// names when there is no description
        /// </summary>
        public string DisplayText
        {
            get
            {
                if (string.IsNullOrEmpty(m_Description))
                    return string.Format("{0} {1}", m_FirstName, m_LastName).Trim();
                return m_Description.Replace("{FirstName}", m_FirstName).Replace("{LastName}", m_LastName).Replace("{Account}", m_Account);
            }
        }

        /// <summary>
        /// The first and last names, the account when both are empty
        /// </summary>
        public string ShortDisplayText
        {
            get
            {
                string names = string.Format("{0} {1}", m_FirstName, m_LastName).Trim();
                return names.Length == 0 ? m_Account : names;
            }
        }
    }
}
