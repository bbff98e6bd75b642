using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// One row of the LogEvent table.
    /// </summary>
    [Serializable]
    [DBSerializable(Version = "1")]
    public class db_LogEvent : BaseDatabaseTable
    {
        [DBSerializableField]
        public DateTime DateTimeValue { get; set; }
        [DBSerializableField]
        public int TimeZone { get; set; }
        [DBSerializableField]
        public string UserId { get; set; }
        [DBSerializableField]
        public string LogId { get; set; }
        [DBSerializableField]
        public string Category { get; set; }
        [DBSerializableField]
        public int Type { get; set; }
        [DBSerializableField(Length = -1)]
        public string Message { get; set; }

        public db_LogEvent()
        {
        }

        public db_LogEvent(DateTime dateTime, TimeSpan timeZone, string userId, string logId, string category, int type, string message)
        {
            DateTimeValue = dateTime;
            TimeZone = (int)timeZone.TotalMinutes;
            UserId = userId;
            LogId = logId;
            Category = category;
            Type = type;
            Message = message;
        }
    }
}
