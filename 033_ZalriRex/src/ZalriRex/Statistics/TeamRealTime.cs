using ZalriRex.Supervision;
using System;
using System.Collections.Generic;
using ZalriRex.Data;

namespace ZalriRex.Statistics
    {
    /// <summary>
    /// Real-time counters of a team: its agents by state and its contacts waiting in queue, published under "@@RealTime".
    /// </summary>
    [Serializable, DispatcherSerializable(KeyName = "@@RealTime", Prefix = "RealTime")]
    public class TeamRealTime : SupervisionBaseClass
        {
        private int m_AgentsLogon;
        [DispatcherSerializableField]
        public int AgentsLogon
            {
            get { return m_AgentsLogon; }
            set { if (m_AgentsLogon != value) Update = true; m_AgentsLogon = value; }
            }

        private int m_AgentsOnline;
        [DispatcherSerializableField]
        public int AgentsOnline
            {
            get { return m_AgentsOnline; }
            set { if (m_AgentsOnline != value) Update = true; m_AgentsOnline = value; }
            }

        private int m_AgentsInPause;
        [DispatcherSerializableField]
        public int AgentsInPause
            {
            get { return m_AgentsInPause; }
            set { if (m_AgentsInPause != value) Update = true; m_AgentsInPause = value; }
            }

        private int m_AgentsInWaiting;
        [DispatcherSerializableField]
        public int AgentsInWaiting
            {
            get { return m_AgentsInWaiting; }
            set { if (m_AgentsInWaiting != value) Update = true; m_AgentsInWaiting = value; }
            }

        private int m_AgentsInWrapup;
        [DispatcherSerializableField]
        public int AgentsInWrapup
            {
            get { return m_AgentsInWrapup; }
            set { if (m_AgentsInWrapup != value) Update = true; m_AgentsInWrapup = value; }
            }

        private int m_AgentInReady;
        [DispatcherSerializableField]
        public int AgentInReady
            {
            get { return m_AgentInReady; }
            set { if (m_AgentInReady != value) Update = true; m_AgentInReady = value; }
            }

        private int m_WaitingInQueue;
        [DispatcherSerializableField]
        public int WaitingInQueue
            {
            get { return m_WaitingInQueue; }
            set { if (m_WaitingInQueue != value) Update = true; m_WaitingInQueue = value; }
            }
        }
    }
