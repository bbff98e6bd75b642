using ZalriRex.Supervision;
using System;
using System.Collections.Generic;
using ZalriRex.Data;

namespace ZalriRex.Statistics
    {
    /// <summary>
    /// A supervised campaign: its parameters (published under "@@Parameters"), the ids of its inbound and outbound activities and its production.
    /// </summary>
    [Serializable, DispatcherSerializable(KeyName = "@@Parameters")]
    public class CampaignDescription : SupervisionBaseClass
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

        private List<string> m_Inbound = new List<string>();
        public List<string> Inbound
            {
            get { return m_Inbound; }
            set { m_Inbound = value; }
            }

        private List<string> m_Outbound = new List<string>();
        public List<string> Outbound
            {
            get { return m_Outbound; }
            set { m_Outbound = value; }
            }

        private Production m_Production = new Production();
        public Production Production
            {
            get { return m_Production; }
            set { m_Production = value; }
            }
        }
    }
