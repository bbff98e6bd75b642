using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// One row of the _TimeSelection table: a time of day as text and in minutes.
    /// </summary>
    [Serializable]
    [DBSerializable]
    public class db_TimeSelection : BaseDatabaseTable
    {
        [DBSerializableField]
        public string Label { get; set; }
        [DBSerializableField(Nullable = false)]
        [DBPrimaryKeyField(Ordinal = 0)]
        public int Minutes { get; set; }

        public db_TimeSelection()
        {
        }

        public db_TimeSelection(string label, int minutes)
        {
            Label = label;
            Minutes = minutes;
        }
    }
}
