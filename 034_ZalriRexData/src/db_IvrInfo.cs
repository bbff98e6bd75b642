using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// One row of the IvrInfo table: a value an IVR session reported; IvrId is the identity of its IVR row.
    /// </summary>
    [Serializable]
    [DBSerializable(Version = "1")]
    public class db_IvrInfo : BaseDatabaseTable
    {
        [DBSerializableField(Nullable = false)]
        [DBIdentityField]
        [DBPrimaryKeyField(Ordinal = 0)]
        public int Ident { get; set; }
        [DBSerializableField]
        public int IvrId { get; set; }
        [DBSerializableField]
        public DateTime DateTimeValue { get; set; }
        [DBSerializableField]
        public string DateTimeString { get; set; }
        [DBSerializableField]
        public int TimeZone { get; set; }
        [DBSerializableField]
        public int Duration { get; set; }
        [DBSerializableField]
        public string Property { get; set; }
        [DBSerializableField]
        public string ValueField { get; set; }
    }
}
