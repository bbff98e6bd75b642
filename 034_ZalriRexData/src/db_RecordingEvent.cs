using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// One row of the RecordingEvents table.
    /// </summary>
    [Serializable]
    [DBSerializable(Version = "1")]
    public class db_RecordingEvent : BaseDatabaseTable
    {
        [DBSerializableField]
        public DateTime DateTimeValue { get; set; }
        [DBSerializableField]
        public int TimeZone { get; set; }
        [DBSerializableField]
        public string UserId { get; set; }
        [DBSerializableField]
        public string ContactId { get; set; }
        [DBSerializableField]
        public string RecordingId { get; set; }
        [DBSerializableField]
        public int Type { get; set; }

        public db_RecordingEvent()
        {
        }

        public db_RecordingEvent(DateTime dateTime, TimeSpan timeZone, string userId, string contactId, string recordingId, int type)
        {
            DateTimeValue = dateTime;
            TimeZone = (int)timeZone.TotalMinutes;
            UserId = userId;
            ContactId = contactId;
            RecordingId = recordingId;
            Type = type;
        }
    }
}
