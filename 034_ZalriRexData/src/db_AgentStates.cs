using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// One row of the AgentState table: an agent state (AgentStates) and its duration in seconds.
    /// </summary>
    [Serializable]
    [DBSerializable(Version = "1")]
    public class db_AgentStates : BaseDatabaseTable
    {
        [DBSerializableField]
        public string SiteId { get; set; }
        [DBSerializableField]
        public string ServerId { get; set; }
        [DBSerializableField]
        public DateTime DateTimeValue { get; set; }
        [DBSerializableField]
        public int TimeZone { get; set; }
        [DBSerializableField]
        public string AgentId { get; set; }
        [DBSerializableField]
        public int StateId { get; set; }
        [DBSerializableField]
        public int Duration { get; set; }
        [DBSerializableField]
        public string RejectReason { get; set; }
        [DBSerializableField]
        public string Extension { get; set; }
        [DBSerializableField]
        public long LastEventId { get; set; }

        public db_AgentStates()
        {
        }

        public db_AgentStates(string siteId, string serverId, DateTime startTime, TimeSpan timeZone, string agentId,
            int stateId, int duration, string rejectReason, long lastEventId)
        {
            SiteId = siteId;
            ServerId = serverId;
            DateTimeValue = startTime;
            TimeZone = (int)timeZone.TotalMinutes;
            AgentId = agentId;
            StateId = stateId;
            Duration = duration;
            RejectReason = rejectReason;
            LastEventId = lastEventId;
        }
    }
}
