using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Data;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// Dialer settings read from the dialer's own settings file: &lt;add key value/&gt; elements
    /// anywhere in the document, keyed by the property names in camel case. A rule's value is
    /// "Action;StartTime;EndTime;DialingModeOverride", e.g. "AllowRetryAfter;120;0;0".
    /// Missing keys keep their defaults.
    /// </summary>
    public class DialerSettings : IDialerSettings
    {
        /// <summary>
        /// What the engine does with a contact for one disconnection reason: the action
        /// (AllowRetryAfter, AllowRetryAt, DoNotRetry, Callback) and its times in minutes from
        /// now.
        /// </summary>
        public class DialerRuleDefinition
        {
            private string m_Action;
            private int m_StartTime;
            private int m_EndTime;
            private int m_DialingModeOverride;

            public DialerRuleDefinition(string action, int startTime, int endTime, int dialingModeOverride)
            {
                m_Action = action;
                m_StartTime = startTime;
                m_EndTime = endTime;
                m_DialingModeOverride = dialingModeOverride;
            }

            public string Action { get { return m_Action; } }
            public int StartTime { get { return m_StartTime; } }
            public int EndTime { get { return m_EndTime; } }
            /// <summary>A DialingMode value; 0 keeps the activity's mode.</summary>
            public int DialingModeOverride { get { return m_DialingModeOverride; } }

            internal static DialerRuleDefinition Parse(string value)
            {
                if (string.IsNullOrEmpty(value))
                    return null;
                string[] parts = value.Split(';');
                return new DialerRuleDefinition(parts[0].Trim(),
                    parts.Length > 1 ? int.Parse(parts[1]) : 0,
                    parts.Length > 2 ? int.Parse(parts[2]) : 0,
                    parts.Length > 3 ? int.Parse(parts[3]) : 0);
            }
        }

        protected DBConnectionProperties m_DialerConnection;
        private NameValueCollection m_Values = new NameValueCollection();

        protected DialerSettings()
        {
        }

        public DialerSettings(string configFile, HttpDomainSettings domainSettings, string appId)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(configFile);
            NameValueCollection values = new NameValueCollection();
            foreach (XmlNode node in doc.SelectNodes("//add[@key]"))
                values[node.Attributes["key"].Value] = node.Attributes["value"] == null ? null : node.Attributes["value"].Value;
            Load(values);
            m_DialerConnection = DBConnectionHelper.GetDBConnectionProperties(domainSettings, appId, values["dialerConnection"]);
        }

        protected void Load(NameValueCollection values)
        {
            if (values != null)
                m_Values = values;
        }

        private string Get(string name)
        {
            return m_Values[char.ToLowerInvariant(name[0]) + name.Substring(1)];
        }

        private int Int(string name, int defaultValue)
        {
            string v = Get(name);
            return string.IsNullOrEmpty(v) ? defaultValue : int.Parse(v, CultureInfo.InvariantCulture);
        }

        private float Float(string name, float defaultValue)
        {
            string v = Get(name);
            return string.IsNullOrEmpty(v) ? defaultValue : float.Parse(v, CultureInfo.InvariantCulture);
        }

        private bool Bool(string name, bool defaultValue)
        {
            string v = Get(name);
            return string.IsNullOrEmpty(v) ? defaultValue : bool.Parse(v);
        }

        public DBConnectionProperties DialerConnection { get { return m_DialerConnection; } }
        public string ContactsProviderType { get { return Get("ContactsProviderType"); } }
        public string DBAction { get { return Get("DBAction"); } }

        public int DialingDelay { get { return Int("DialingDelay", 0); } }
        public int MinimumDurationBeforeCancel { get { return Int("MinimumDurationBeforeCancel", 10); } }
        public int ActivityMaximumLockDuration { get { return Int("ActivityMaximumLockDuration", 0); } }
        public int DBActionDelay { get { return Int("DBActionDelay", 60); } }
        public int SupInfoDelay { get { return Int("SupInfoDelay", 10); } }
        public int DefaultCallbackValidity { get { return Int("DefaultCallbackValidity", 60); } }
        public int MaxConsecutiveCongestions { get { return Int("MaxConsecutiveCongestions", 3); } }
        public int CongestionDelay { get { return Int("CongestionDelay", 3000); } }
        public int CongestionDelayDeviation { get { return Int("CongestionDelayDeviation", 0); } }
        public bool SendDialInfoToAgents { get { return Bool("SendDialInfoToAgents", false); } }
        public int SendDialInfoToAgentsMaxRate { get { return Int("SendDialInfoToAgentsMaxRate", 1000); } }
        public float AbandonProximityCoef { get { return Float("AbandonProximityCoef", 1f); } }

        public bool NeverNeedsProgressive { get { return Bool("NeverNeedsProgressive", false); } }
        public bool IncludeWrapupInRestrictedPowerDialing { get { return Bool("IncludeWrapupInRestrictedPowerDialing", false); } }
        public bool IncludeOnlineInPredictiveComputations { get { return Bool("IncludeOnlineInPredictiveComputations", false); } }
        public bool IgnoreCallbackRulesInSearchMode { get { return Bool("IgnoreCallbackRulesInSearchMode", false); } }

        public float IMInitialValue { get { return Float("IMInitialValue", 1f); } }
        public float IMIncrementValue { get { return Float("IMIncrementValue", 0.05f); } }
        public float IMDecrementValue { get { return Float("IMDecrementValue", 0.1f); } }
        public float IMMinimumValue { get { return Float("IMMinimumValue", 1f); } }
        public float IMMaximumValue { get { return Float("IMMaximumValue", 3f); } }
        public int IMMinutesBeforeReset { get { return Int("IMMinutesBeforeReset", 30); } }

        public int DialerStatsMaxAgentsTransitionsSamples { get { return Int("DialerStatsMaxAgentsTransitionsSamples", 25); } }
        public int DialerStatsMaxActivityDialingSamples { get { return Int("DialerStatsMaxActivityDialingSamples", 100); } }
        public double DialerStatsMovingAverageInertia { get { return Float("DialerStatsMovingAverageInertia", 0.9f); } }

        public DialerRuleDefinition FaxRule { get { return DialerRuleDefinition.Parse(Get("FaxRule")); } }
        public DialerRuleDefinition DisturbedRule { get { return DialerRuleDefinition.Parse(Get("DisturbedRule")); } }
        public DialerRuleDefinition NoAnswerRule { get { return DialerRuleDefinition.Parse(Get("NoAnswerRule")); } }
        public DialerRuleDefinition AnsweringMachineRule { get { return DialerRuleDefinition.Parse(Get("AnsweringMachineRule")); } }
        public DialerRuleDefinition BusyRule { get { return DialerRuleDefinition.Parse(Get("BusyRule")); } }
        public DialerRuleDefinition ValidityEllapsedRule { get { return DialerRuleDefinition.Parse(Get("ValidityEllapsedRule")); } }
        public DialerRuleDefinition AgentUnavailableRule { get { return DialerRuleDefinition.Parse(Get("AgentUnavailableRule")); } }
        public DialerRuleDefinition AbandonedRule { get { return DialerRuleDefinition.Parse(Get("AbandonedRule")); } }
        public DialerRuleDefinition CallbackRule { get { return DialerRuleDefinition.Parse(Get("CallbackRule")); } }
    }
}
