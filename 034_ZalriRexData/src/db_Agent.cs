using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// One row of the Agents table: an agent state (StateId, StateDuration) or an action on a contact (ActionId, ActionDuration), in seconds.
    /// </summary>
    [Serializable]
    [DBSerializable(Version = "1")]
    public class db_Agent : BaseDatabaseTable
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
        public int StateId { get; set; }
        [DBSerializableField]
        public int ActionId { get; set; }
        [DBSerializableField]
        public int StateDuration { get; set; }
        [DBSerializableField]
        public int ActionDuration { get; set; }
        [DBSerializableField]
        public bool IsStateEnd { get; set; }
        [DBSerializableField]
        public string RejectReason { get; set; }
        [DBSerializableField]
        public string TeamId { get; set; }
        [DBSerializableField]
        public string Extension { get; set; }
        [DBSerializableField]
        public long LastEventId { get; set; }

        public db_Agent()
        {
        }

        public db_Agent(string siteId, string serverId, string contactId, DateTime startTime, TimeSpan timeZone, string agentId,
            int stateId, int actionId, int stateDuration, int actionDuration, bool isStateEnd, string rejectReason, string teamId, long lastEventId)
        {
            SiteId = siteId;
            ServerId = serverId;
            ContactId = contactId;
            DateTimeValue = startTime;
            TimeZone = (int)timeZone.TotalMinutes;
            AgentId = agentId;
            StateId = stateId;
            ActionId = actionId;
            StateDuration = stateDuration;
            ActionDuration = actionDuration;
            IsStateEnd = isStateEnd;
            RejectReason = rejectReason;
            TeamId = teamId;
            LastEventId = lastEventId;
        }
    }
}
