using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// One row of the AgentAction table: an agent action (AgentContactAction) on a contact, or a waiting period, with its duration in seconds and the media it was on.
    /// </summary>
    [Serializable]
    [DBSerializable(Version = "1")]
    public class db_AgentActions : BaseDatabaseTable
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
        public int ActionId { get; set; }
        [DBSerializableField]
        public int Duration { get; set; }
        [DBSerializableField]
        public string TeamId { get; set; }
        [DBSerializableField]
        public string Extension { get; set; }
        [DBSerializableField]
        public bool Voice { get; set; }
        [DBSerializableField]
        public bool Chat { get; set; }
        [DBSerializableField]
        public bool Mail { get; set; }
        [DBSerializableField]
        public long LastEventId { get; set; }

        public db_AgentActions()
        {
        }

        public db_AgentActions(string siteId, string serverId, string contactId, DateTime startTime, TimeSpan timeZone, string agentId,
            int actionId, int duration, string teamId, long lastEventId)
        {
            SiteId = siteId;
            ServerId = serverId;
            ContactId = contactId;
            DateTimeValue = startTime;
            TimeZone = (int)timeZone.TotalMinutes;
            AgentId = agentId;
            ActionId = actionId;
            Duration = duration;
            TeamId = teamId;
            LastEventId = lastEventId;
        }
    }
}
