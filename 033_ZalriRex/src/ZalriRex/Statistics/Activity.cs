/*
 * Holds the descriptive fields shared by supervised activities: id, description, group key,
 * campaign id and name, media type and plugin id. The id, description, group key and campaign
 * setters raise the inherited Update flag only when the value differs, while the media type and
 * plugin id setters leave it alone. Properties marked with DispatcherSerializableField are the
 * ones the base class collects by reflection for its dispatcher name and value arrays.
 */
using ZalriRex.Supervision;
using System;

namespace ZalriRex.Statistics
    {
    [Serializable]
    public abstract class Activity : SupervisionBaseClass
        {
        private string m_Id;
        [DispatcherSerializableField]
        public string Id
            {
            get { return m_Id; }
            // Assigning an unchanged id keeps Update as it was, and nothing in this class ever
            // sets the flag back to false.
            set { if (m_Id != value) Update = true; m_Id = value; }
            }

        /// <summary>
        /// The id a targeted state machine reset names.
        /// </summary>
        public string Sup_Id
            {
            // Reads the same backing field as Id, but it has no setter and no
            // DispatcherSerializableField attribute, so it never appears in the dispatcher arrays.
            get { return m_Id; }
            }

        private string m_Description;
        [DispatcherSerializableField(UrlEncoding = true)]
        public string Description
            {
            get { return m_Description; }
            set { if (m_Description != value) Update = true; m_Description = value; }
            }

        private string m_GroupKey;
        [DispatcherSerializableField]
        public string GroupKey
            {
            get { return m_GroupKey; }
            set { if (m_GroupKey != value) Update = true; m_GroupKey = value; }
            }

        private string m_CampaignId;
        [DispatcherSerializableField]
        public string CampaignId
            {
            get { return m_CampaignId; }
            set { if (m_CampaignId != value) Update = true; m_CampaignId = value; }
            }

        private string m_CampaignName;
        [DispatcherSerializableField]
        public string CampaignName
            {
            get { return m_CampaignName; }
            set { if (m_CampaignName != value) Update = true; m_CampaignName = value; }
            }

        /// <summary>
        /// Not marked for the dispatcher itself; it reaches the arrays only through the two
        /// read-only properties below.
        /// </summary>
        private MediaType m_MediaType;
        public MediaType MediaType
            {
            get { return m_MediaType; }
            set { m_MediaType = value; }
            }
        //just an extra element for User Friendly Supervision
        [DispatcherSerializableField]
        public string MediaTypeDescription
            {
            get
                {
                return m_MediaType.ToString();
                }
            }


        //just an extra field for faster/easier User Friendly Supervision
        [DispatcherSerializableField]
        public int MediaTypeId
            {
            get
                {
                // The cast gives the enum's underlying number, so both the name and the number of
                // one media type are published.
                return (int)m_MediaType;
                }
            }

        private string m_PluginId;
        [DispatcherSerializableField]
        public string PluginId
            {
            get { return m_PluginId; }
            set { m_PluginId = value; }
            }

        }
    }
