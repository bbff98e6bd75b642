namespace ZalriRex.Dialer
{
    /// <summary>
    /// This holds snapshot counters for one campaign and one of its activities.
    /// </summary>
    public class SystemDataInformation
    {
        private int m_CampaignTotal;            // Number of contact in campaign
        private int m_CampaignToCall;           // Number of contact that need a call (TO_DIAL or not ended contacts and not deleted)
        private int m_CampaignFresh;            // Number of never started contacts ti the campaign
        private int m_CampaignCallbacks;        // Number of callbacks scheduled in this campaign
        private int m_ActTotal;                 // Number of contact in activity
        private int m_ActToCall;                // Number of contact that need a call (TO_DIAL or not ended contacts and not deleted)
        private int m_ActFresh;                 // Number of never tsarted contact in the activity
        private int m_ActCallbacks;             // Number of callbacks scheduled in this activity
        /// <summary>
        /// This is a percentage.
        /// </summary>
        private int m_AvgQuotaProgress;         // Percentage average progress on quotas handled by the predictive algorithm
        private string m_ActivityId;
        private string m_CampaignId;

        public int CampaignTotal {
            get {
                return m_CampaignTotal;
            }
            set {
                m_CampaignTotal = value;
            }
        }

        public int CampaignToCall {
            get {
                return m_CampaignToCall;
            }
            set {
                m_CampaignToCall = value;
            }
        }

        public int CampaignFresh {
            get {
                return m_CampaignFresh;
            }
            set {
                m_CampaignFresh = value;
            }
        }

        public int ActTotal {
            get {
                return m_ActTotal;
            }
            set {
                m_ActTotal = value;
            }
        }

        public int ActToCall {
            get {
                return m_ActToCall;
            }
            set {
                m_ActToCall = value;
            }
        }

        public int ActFresh {
            get {
                return m_ActFresh;
            }
            set {
                m_ActFresh = value;
            }
        }

        public string ActivityId {
            get { return m_ActivityId; }
            set { m_ActivityId = value; }        
        }

        public string CampaignId {
            get { return m_CampaignId; }
            set { m_CampaignId = value; }
        }

        /// <summary>
        /// The property is spelled CampaignCalbacks, and callers must use that spelling to reach
        /// m_CampaignCallbacks.
        /// </summary>
        public int CampaignCalbacks
        {
            get {return m_CampaignCallbacks; }
            set { m_CampaignCallbacks = value; }
        }

        public int ActCallbacks
        {
            get { return m_ActCallbacks; }
            set { m_ActCallbacks = value; }
        }

        public int AvgQuotaProgress
        {
            get { return m_AvgQuotaProgress; }
            set { m_AvgQuotaProgress = value; }
        }

        /// <summary>
        /// All counters start at 0. The ids start as empty strings rather than null, so callers can
        /// compare them without a null check.
        /// </summary>
        public SystemDataInformation()
        {
            m_CampaignToCall = 0;
            m_CampaignTotal = 0;
            m_CampaignFresh = 0;
            m_ActFresh = 0;
            m_ActToCall = 0;
            m_ActTotal = 0;
            m_ActCallbacks = 0;
            m_CampaignCallbacks = 0;
            m_AvgQuotaProgress = 0;
            m_CampaignId = string.Empty;
            m_ActivityId = string.Empty;
        }

        /// <summary>
        /// Only the counters are copied, so this instance keeps its own CampaignId and ActivityId.
        /// A null sdi throws NullReferenceException before any field is changed.
        /// </summary>
        public void Update(SystemDataInformation sdi)
        {
            m_CampaignToCall = sdi.m_CampaignToCall;
            m_CampaignTotal = sdi.m_CampaignTotal;
            m_CampaignFresh = sdi.m_CampaignFresh;
            m_ActFresh = sdi.m_ActFresh;
            m_ActToCall = sdi.m_ActToCall;
            m_ActTotal = sdi.m_ActTotal;
            m_ActCallbacks = sdi.m_ActCallbacks;
            m_CampaignCallbacks = sdi.m_CampaignCallbacks;
            m_AvgQuotaProgress = sdi.m_AvgQuotaProgress;
        }
    }
}
