using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// One row of the Consult table: a consultation (or forward) made during a contact; durations in milliseconds.
    /// </summary>
    [Serializable]
    [DBSerializable(Version = "1")]
    public class db_Consult : BaseDatabaseTable
    {
        [DBSerializableField]
        public string ContactId { get; set; }
        [DBSerializableField]
        public DateTime DateTimeValue { get; set; }
        [DBSerializableField]
        public string DateTimeString { get; set; }
        [DBSerializableField]
        public int TimeZone { get; set; }
        [DBSerializableField]
        public bool Connected { get; set; }
        [DBSerializableField]
        public int ConsultDuration { get; set; }
        [DBSerializableField]
        public int ConferenceDuration { get; set; }
        [DBSerializableField]
        public int DiallingDuration { get; set; }
        [DBSerializableField]
        public string Destination { get; set; }
        [DBSerializableField]
        public bool Transfered { get; set; }
        [DBSerializableField]
        public string Originator { get; set; }
        [DBSerializableField]
        public string RecordingId { get; set; }
        [DBSerializableField]
        public bool IsForward { get; set; }
        [DBSerializableField]
        public int FirstConsultedAgentAction { get; set; }
    }
}
