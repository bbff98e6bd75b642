using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// One row of the Overflow table: who overflowed a contact, on which condition and with which reaction. The sys... members are not columns.
    /// </summary>
    [Serializable]
    [DBSerializable(Version = "1")]
    public class db_Overflow : BaseDatabaseTable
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
        public int TimeZone { get; set; }
        [DBSerializableField]
        public int OriginatorTypeId { get; set; }
        [DBSerializableField]
        public string OriginatorId { get; set; }
        [DBSerializableField]
        public int ConditionId { get; set; }
        [DBSerializableField]
        public string ConditionValue { get; set; }
        [DBSerializableField]
        public int ReactionId { get; set; }
        [DBSerializableField]
        public string ReactionValue { get; set; }

        public bool sysIsSaved { get; set; }

        public db_Overflow()
        {
        }

        public db_Overflow(string contactId, DateTime dateTime, TimeSpan timeZone, int originatorType, string originatorId,
            int condition, string conditionValue, int reaction, string reactionValue)
        {
            ContactId = contactId;
            DateTimeValue = dateTime;
            TimeZone = (int)timeZone.TotalMinutes;
            OriginatorTypeId = originatorType;
            OriginatorId = originatorId;
            ConditionId = condition;
            ConditionValue = conditionValue;
            ReactionId = reaction;
            ReactionValue = reactionValue;
        }
    }
}
