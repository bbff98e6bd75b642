using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// One row of the ContactUserData table: the memo of a contact.
    /// </summary>
    [Serializable]
    [DBSerializable(Version = "1")]
    public class db_ContactUserData : BaseDatabaseTable
    {
        [DBSerializableField(Nullable = false)]
        [DBPrimaryKeyField(Ordinal = 0)]
        public string Id { get; set; }
        [DBSerializableField(Length = -1)]
        public string Memo { get; set; }
    }
}
