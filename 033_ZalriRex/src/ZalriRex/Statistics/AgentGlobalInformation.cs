using ZalriRex.Supervision;
using System;
using System.Collections.Generic;
using ZalriRex.Data;

namespace ZalriRex.Statistics
    {
    /// <summary>
    /// The parameters of a supervised agent (who the agent is, where logged in, teams, roles, pause), published under the agent item's "@@Parameters" key; the login times and site ids are kept for the status pages only.
    /// </summary>
    [Serializable, DispatcherSerializable(KeyName = "@@Parameters")]
    public class AgentGlobalInformation : SupervisionBaseClass
        {
        private string m_AgentId;
        [DispatcherSerializableField]
        public string AgentId
            {
            get { return m_AgentId; }
            set { if (m_AgentId != value) Update = true; m_AgentId = value; }
            }

        private string m_AgentAccount;
        [DispatcherSerializableField]
        public string AgentAccount
            {
            get { return m_AgentAccount; }
            set { if (m_AgentAccount != value) Update = true; m_AgentAccount = value; }
            }

        private string m_AgentFirstName;
        [DispatcherSerializableField(UrlEncoding = true)]
        public string AgentFirstName
            {
            get { return m_AgentFirstName; }
            set { if (m_AgentFirstName != value) Update = true; m_AgentFirstName = value; }
            }

        private string m_AgentLastName;
        [DispatcherSerializableField(UrlEncoding = true)]
        public string AgentLastName
            {
            get { return m_AgentLastName; }
            set { if (m_AgentLastName != value) Update = true; m_AgentLastName = value; }
            }

        private string m_Extenstion;
        [DispatcherSerializableField]
        public string Extenstion
            {
            get { return m_Extenstion; }
            set { if (m_Extenstion != value) Update = true; m_Extenstion = value; }
            }

        private string m_IpAddress;
        [DispatcherSerializableField]
        public string IpAddress
            {
            get { return m_IpAddress; }
            set { if (m_IpAddress != value) Update = true; m_IpAddress = value; }
            }

        private string m_Group;
        [DispatcherSerializableField]
        public string Group
            {
            get { return m_Group; }
            set { if (m_Group != value) Update = true; m_Group = value; }
            }

        private string m_SupGroup;
        [DispatcherSerializableField]
        public string SupGroup
            {
            get { return m_SupGroup; }
            set { if (m_SupGroup != value) Update = true; m_SupGroup = value; }
            }

        private UserRoles m_UserRoles;
        [DispatcherSerializableField]
        public UserRoles UserRoles
            {
            get { return m_UserRoles; }
            set { if (m_UserRoles != value) Update = true; m_UserRoles = value; }
            }

        private bool m_Active;
        [DispatcherSerializableField]
        public bool Active
            {
            get { return m_Active; }
            set { if (m_Active != value) Update = true; m_Active = value; }
            }

        private string m_CurrentPauseId;
        [DispatcherSerializableField]
        public string CurrentPauseId
            {
            get { return m_CurrentPauseId; }
            set { if (m_CurrentPauseId != value) Update = true; m_CurrentPauseId = value; }
            }

        private string m_CurrentPauseDescription;
        [DispatcherSerializableField(UrlEncoding = true)]
        public string CurrentPauseDescription
            {
            get { return m_CurrentPauseDescription; }
            set { if (m_CurrentPauseDescription != value) Update = true; m_CurrentPauseDescription = value; }
            }

        private List<string> m_Teams = new List<string>();
        [DispatcherSerializableField]
        public List<string> Teams
            {
            get { return m_Teams; }
            set { Update = true; m_Teams = value; }
            }

        private string m_SiteId;
        public string SiteId
            {
            get { return m_SiteId; }
            set { m_SiteId = value; }
            }

        private string m_ServerId;
        public string ServerId
            {
            get { return m_ServerId; }
            set { m_ServerId = value; }
            }

        /// <summary>
        /// The id a targeted state machine reset names: the agent id.
        /// </summary>
        public string SupervisionId
            {
            get { return m_AgentId; }
            }

        private DateTime m_LastLoginTimeUtc;
        public DateTime LastLoginTimeUtc
            {
            get { return m_LastLoginTimeUtc; }
            set { m_LastLoginTimeUtc = value; }
            }

        private TimeSpan m_LastLoginTimeTimeZone;
        public TimeSpan LastLoginTimeTimeZone
            {
            get { return m_LastLoginTimeTimeZone; }
            set { m_LastLoginTimeTimeZone = value; }
            }

        private DateTime m_LastLoginTimeDispatcher;
        public DateTime LastLoginTimeDispatcher
            {
            get { return m_LastLoginTimeDispatcher; }
            set { m_LastLoginTimeDispatcher = value; }
            }

        private DateTime m_LastLoginTimeDispatcherUtc;
        public DateTime LastLoginTimeDispatcherUtc
            {
            get { return m_LastLoginTimeDispatcherUtc; }
            set { m_LastLoginTimeDispatcherUtc = value; }
            }
        }
    }
