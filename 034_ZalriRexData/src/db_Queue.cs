using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// One row of the Queue table: a stay of a contact in a queue; Id is given by the database.
    /// </summary>
    [Serializable]
    [DBSerializable(Version = "1")]
    public class db_Queue : BaseDatabaseTable
    {
        [DBSerializableField(Nullable = false)]
        [DBIdentityField]
        [DBPrimaryKeyField(Ordinal = 0)]
        public int Id { get; set; }
        [DBSerializableField]
        public string ContactId { get; set; }
        [DBSerializableField]
        public DateTime DateTimeValue { get; set; }
        [DBSerializableField]
        public string DateTimeString { get; set; }
        [DBSerializableField]
        public int TimeZone { get; set; }
        [DBSerializableField]
        public int Duration { get; set; }
        [DBSerializableField]
        public string QueueId { get; set; }
        [DBSerializableField]
        public int Reason { get; set; }
        [DBSerializableField]
        public int Sequence { get; set; }
        [DBSerializableField]
        public int QueueTypeId { get; set; }
        [DBSerializableField]
        public bool Abandoned { get; set; }
        [DBSerializableField]
        public bool RespectingSLATime { get; set; }
    }
}
