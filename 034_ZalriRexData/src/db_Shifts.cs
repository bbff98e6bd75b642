using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// One row of the _Shifts table: a named shift from StartHour to EndHour.
    /// </summary>
    [Serializable]
    [DBSerializable]
    public class db_Shifts : BaseDatabaseTable
    {
        [DBSerializableField(Nullable = false)]
        [DBPrimaryKeyField(Ordinal = 0)]
        public string Name { get; set; }
        [DBSerializableField]
        public int StartHour { get; set; }
        [DBSerializableField]
        public int EndHour { get; set; }

        public db_Shifts()
        {
        }

        public db_Shifts(string name, int startHour, int endHour)
        {
            Name = name;
            StartHour = startHour;
            EndHour = endHour;
        }
    }
}
