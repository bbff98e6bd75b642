using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// One row of the SoftphoneStats table: the network quality a softphone reported during an online agent action.
    /// </summary>
    [Serializable]
    [DBSerializable(Version = "1")]
    public class db_SoftphoneStats : BaseDatabaseTable
    {
        [DBSerializableField(Nullable = false)]
        [DBIdentityField]
        [DBPrimaryKeyField(Ordinal = 0)]
        public int Id { get; set; }
        [DBSerializableField]
        public string SiteId { get; set; }
        [DBSerializableField]
        public string ServerId { get; set; }
        [DBSerializableField]
        public string ContactId { get; set; }
        [DBSerializableField]
        public DateTime DateTimeValue { get; set; }
        [DBSerializableField]
        public int TimeZone { get; set; }
        [DBSerializableField]
        public string AgentId { get; set; }
        [DBSerializableField]
        public int AgentActionId { get; set; }
        [DBSerializableField]
        public string SessionId { get; set; }
        [DBSerializableField]
        public int QualityLevel { get; set; }
        [DBSerializableField]
        public int AvgInputBitRate { get; set; }
        [DBSerializableField]
        public int AvgOutputBitRate { get; set; }
        [DBSerializableField]
        public int AvgJitter { get; set; }
        [DBSerializableField]
        public int AvgLoss { get; set; }
        [DBSerializableField]
        public int MaxJitter { get; set; }
        [DBSerializableField]
        public int MaxLoss { get; set; }

        public db_SoftphoneStats()
        {
        }

        public db_SoftphoneStats(string siteId, string serverId, string contactId, DateTime dateTime, TimeSpan timeZone, string agentId, int agentActionId,
            string sessionId, int qualityLevel, int avgInputBitRate, int avgOutputBitRate, int avgJitter, int avgLoss, int maxJitter, int maxLoss)
        {
            SiteId = siteId;
            ServerId = serverId;
            ContactId = contactId;
            DateTimeValue = dateTime;
            TimeZone = (int)timeZone.TotalMinutes;
            AgentId = agentId;
            AgentActionId = agentActionId;
            SessionId = sessionId;
            QualityLevel = qualityLevel;
            AvgInputBitRate = avgInputBitRate;
            AvgOutputBitRate = avgOutputBitRate;
            AvgJitter = avgJitter;
            AvgLoss = avgLoss;
            MaxJitter = maxJitter;
            MaxLoss = maxLoss;
        }
    }
}
