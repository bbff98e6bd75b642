namespace ZalriRex.Data.Tables
{
    /// <summary>
    /// Base names of the reporting tables; the contact kind's suffix goes before some of them.
    /// </summary>
    public struct TableNames
    {
        public string Agents;
        public string AgentAction;
        public string AgentState;
        public string Contacts;
        public string ContactUserData;
        public string IVR;
        public string Overflow;
        public string Queue;
        public string ContactTopic;
        public string Consult;
        public string IvrInfo;
        public string LogEvent;
        public string RecordingEvents;
        public string SoftphoneStats;
    }
}
