using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// A voice contact row: the dialing and disconnection of the call beside the contact columns.
    /// </summary>
    [Serializable]
    [DBSerializable(Version = "1", ClusteredPrimaryKey = false)]
    public class db_VoiceContact : db_Contact
    {
        [DBSerializableField]
        public int DialingModeId { get; set; }
        [DBSerializableField]
        public bool LockedDialing { get; set; }
        [DBSerializableField]
        public int DialReasonId { get; set; }
        [DBSerializableField(Length = 255)]
        public string Uui { get; set; }
        [DBSerializableField]
        public int DisconnectPartyId { get; set; }
        [DBSerializableField]
        public long LastEventId { get; set; }
    }
}
