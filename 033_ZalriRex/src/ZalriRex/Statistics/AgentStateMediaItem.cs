using System;
using ZalriRex.Data;

namespace ZalriRex.Statistics
    {
    /// <summary>
    /// The state of an agent on one media: whether the agent is available on it and the agent
    /// state worked out for it.
    /// </summary>
    [Serializable]
    public class AgentStateMediaItem
        {
        private MediaType m_ContactType;
        private bool m_Available;
        private AgentStates m_AgentMediaState;

        public AgentStateMediaItem(MediaType contactType)
            {
            m_ContactType = contactType;
            }

        public MediaType ContactType
            {
            get { return m_ContactType; }
            }

        public bool Available
            {
            get { return m_Available; }
            set { m_Available = value; }
            }

        public AgentStates AgentMediaState
            {
            get { return m_AgentMediaState; }
            set { m_AgentMediaState = value; }
            }
        }
    }
