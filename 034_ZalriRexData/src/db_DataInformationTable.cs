using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// One row of a lookup table of the reporting database: a code and its name and description.
    /// </summary>
    [Serializable]
    [DBSerializable]
    public class db_DataInformationTable : BaseDatabaseTable
    {
        [DBSerializableField(Nullable = false)]
        [DBPrimaryKeyField(Ordinal = 0)]
        public int Id { get; set; }
        [DBSerializableField(Length = 100)]
        public string Name { get; set; }
        [DBSerializableField(Length = 255)]
        public string Description { get; set; }

        public db_DataInformationTable()
        {
        }

        public db_DataInformationTable(int id, string name)
            : this(id, name, name)
        {
        }

        public db_DataInformationTable(int id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }
    }
}
