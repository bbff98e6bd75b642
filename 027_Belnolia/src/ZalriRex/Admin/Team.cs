using System;
using ZalriRex.Data;
using System.Collections.Generic;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A team of agents (admin table Teams)
    /// </summary>
    [DBSerializable(Description = "A team of agents", TableName = "Teams")]
    public class Team : AdminObject
    {
        private string m_Id;
        private string m_Description;
        private string m_GroupKey;
        private int m_State;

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
        public override string GroupKey
        {
            get { return m_GroupKey; }
            set { m_GroupKey = value; }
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

        private List<TeamCrossPoint> m_CrossPoints = new List<TeamCrossPoint>();

        /// <summary>
        /// The queues the team serves (admin table TeamCrossPoints), set by AdminAccess
        /// </summary>
        public List<TeamCrossPoint> CrossPoints
        {
            get { return m_CrossPoints; }
            internal set { m_CrossPoints = value; }
        }
    }
}
