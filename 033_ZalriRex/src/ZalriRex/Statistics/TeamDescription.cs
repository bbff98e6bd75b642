using ZalriRex.Supervision;
using System;
using System.Collections.Generic;
using ZalriRex.Data;

namespace ZalriRex.Statistics
    {
    /// <summary>
    /// A supervised team: its parameters (published under "@@Parameters"), its agents and queues, its real-time counters and its production. Sup_Id, the id a targeted reset names, is the team id.
    /// </summary>
    [Serializable, DispatcherSerializable(KeyName = "@@Parameters")]
    public class TeamDescription : SupervisionBaseClass
        {
        private string m_Id;
        [DispatcherSerializableField]
        public string Id
            {
            get { return m_Id; }
            set { if (m_Id != value) Update = true; m_Id = value; }
            }

        private string m_Description;
        [DispatcherSerializableField(UrlEncoding = true)]
        public string Description
            {
            get { return m_Description; }
            set { if (m_Description != value) Update = true; m_Description = value; }
            }

        private string m_Group;
        [DispatcherSerializableField]
        public string Group
            {
            get { return m_Group; }
            set { if (m_Group != value) Update = true; m_Group = value; }
            }

        public string Sup_Id
            {
            get { return m_Id; }
            }

        private List<string> m_Agents = new List<string>();
        public List<string> Agents
            {
            get { return m_Agents; }
            set { m_Agents = value; }
            }

        private List<string> m_Queues = new List<string>();
        public List<string> Queues
            {
            get { return m_Queues; }
            set { m_Queues = value; }
            }

        private TeamRealTime m_RealTime = new TeamRealTime();
        public TeamRealTime RealTime
            {
            get { return m_RealTime; }
            set { m_RealTime = value; }
            }

        private Production m_Production = new Production();
        public Production Production
            {
            get { return m_Production; }
            set { m_Production = value; }
            }
        }
    }
