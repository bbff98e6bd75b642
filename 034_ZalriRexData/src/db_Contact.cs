using System;
using Lansavik.ZalriRex.Data;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// The columns every contact table has (Contacts with the suffix of the contact kind):
    /// identity, timing (seconds, SetupDuration and ComDuration in milliseconds), outcome and
    /// qualification of one contact. The kinds (voice, e-mail, chat) add their own.
    /// </summary>
    [Serializable]
    [DBSerializable(Version = "1", ClusteredPrimaryKey = false)]
    public class db_Contact : BaseDatabaseTable
    {
        public db_Contact()
        {
            m_Values = new object[Enum.GetNames(typeof(ContactFields)).Length];
            DialerActionTime = System.Data.SqlTypes.SqlDateTime.MinValue.Value;
        }

        [DBSerializableField(Nullable = false)]
        [DBPrimaryKeyField(Ordinal = 0)]
        public string Id { get; set; }
        [DBSerializableField]
        public string SiteId { get; set; }
        [DBSerializableField]
        public string ServerId { get; set; }
        [DBSerializableField]
        public DateTime DateTimeValue { get; set; }
        [DBSerializableField]
        public string DateTimeString { get; set; }
        [DBSerializableField]
        public int TimeZone { get; set; }
        [DBSerializableField]
        public int ContactTypeId { get; set; }
        [DBSerializableField]
        public int ContactStateId { get; set; }
        [DBSerializableField(Length = 255)]
        public string Originator { get; set; }
        [DBSerializableField(Length = 255)]
        public string Destination { get; set; }
        [DBSerializableField(Length = -1)]
        public string AssData { get; set; }
        [DBSerializableField]
        public int Duration { get; set; }
        [DBSerializableField]
        public string ActivityId { get; set; }
        [DBSerializableField]
        public string CampaignId { get; set; }
        [DBSerializableField]
        public string CustomerId { get; set; }
        [DBSerializableField]
        public string ContactListId { get; set; }
        [DBSerializableField]
        public string LastRecordingSuffix { get; set; }
        [DBSerializableField]
        public string LastResourceId { get; set; }
        [DBSerializableField]
        public bool RecordingForbidden { get; set; }
        [DBSerializableField]
        public long RecordingMarker { get; set; }
        [DBSerializableField]
        public string RecordingId { get; set; }
        [DBSerializableField]
        public int SetupDuration { get; set; }
        [DBSerializableField]
        public int ComDuration { get; set; }
        [DBSerializableField]
        public int IvrTime { get; set; }
        [DBSerializableField]
        public int QueueTime { get; set; }
        [DBSerializableField]
        public int OnlineTime { get; set; }
        [DBSerializableField]
        public int WrapUpTime { get; set; }
        [DBSerializableField]
        public int OnHoldTime { get; set; }
        [DBSerializableField]
        public int ActiveTime { get; set; }
        [DBSerializableField]
        public int PreviewTime { get; set; }
        [DBSerializableField]
        public int EndReason { get; set; }
        [DBSerializableField]
        public int LastAgentActionId { get; set; }
        [DBSerializableField(Length = -1)]
        public string Memo { get; set; }
        [DBSerializableField]
        public int DialerAction { get; set; }
        [DBSerializableField]
        public string DialerActivityChange { get; set; }
        [DBSerializableField]
        public DateTime DialerActionTime { get; set; }
        [DBSerializableField]
        public bool Argued { get; set; }
        [DBSerializableField]
        public int Positive { get; set; }
        [DBSerializableField]
        public string ContactQualificationId { get; set; }
        [DBSerializableField]
        public string QualOriginatorId { get; set; }
        [DBSerializableField]
        public int QualOriginatorTypeId { get; set; }
        [DBSerializableField]
        public string OrigContactQualificationId { get; set; }
        [DBSerializableField]
        public string OrigQualOriginatorId { get; set; }
        [DBSerializableField]
        public int OrigQualOriginatorTypeId { get; set; }
        [DBSerializableField]
        public string RelationOriginatorId { get; set; }
        [DBSerializableField]
        public int RelationOriginatorTypeId { get; set; }
        [DBSerializableField]
        public int RelationTypeId { get; set; }
        [DBSerializableField]
        public string RelationContactId { get; set; }
        [DBSerializableField]
        public bool KeepRecording { get; set; }
        [DBSerializableField]
        public bool RespectingSLATime { get; set; }
    }
}
