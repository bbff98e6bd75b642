using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// A chat contact row: the message counts beside the contact columns.
    /// </summary>
    [Serializable]
    [DBSerializable(Version = "1", ClusteredPrimaryKey = false)]
    public class db_ChatContact : db_Contact
    {
        [DBSerializableField(Length = 255)]
        public string Uui { get; set; }
        [DBSerializableField]
        public int MsgReceived { get; set; }
        [DBSerializableField]
        public int MsgSend { get; set; }
    }
}
