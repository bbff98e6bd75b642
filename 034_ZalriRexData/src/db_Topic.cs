using System;
using NCS.Server.DB;

namespace ZalriRex.Data
{
    /// <summary>
    /// One row of the ContactTopic table: a topic or qualification given to a contact, and who
    /// gave it. The sys... members are not columns.
    /// </summary>
    [Serializable]
    [DBSerializable(Version = "1")]
    public class db_Topic : BaseDatabaseTable
    {
        [DBSerializableField(Nullable = false)]
        [DBIdentityField]
        [DBPrimaryKeyField(Ordinal = 0)]
        public int Id { get; set; }
        [DBSerializableField]
        public string ContactId { get; set; }
        [DBSerializableField]
        public string TopicId { get; set; }
        [DBSerializableField(Length = 255)]
        public string Topic { get; set; }
        [DBSerializableField(Length = 255)]
        public string Comment { get; set; }
        [DBSerializableField]
        public int Positive { get; set; }
        [DBSerializableField]
        public bool Argued { get; set; }
        [DBSerializableField]
        public bool IsContactQualification { get; set; }
        [DBSerializableField]
        public string LanguageId { get; set; }
        [DBSerializableField]
        public int Logic { get; set; }
        [DBSerializableField]
        public string MoneySymbol { get; set; }
        [DBSerializableField]
        public double MoneyValue { get; set; }
        [DBSerializableField]
        public int Quantity { get; set; }
        [DBSerializableField]
        public int OriginatorTypeId { get; set; }
        [DBSerializableField]
        public string OriginatorId { get; set; }

        public bool sysIsSaved { get; set; }
        public int sysIdentity { get; set; }

        public db_Topic()
        {
        }

        public db_Topic(string contactId, TopicDataType topic, int originatorType, string originatorId)
        {
            ContactId = contactId;
            TopicId = topic.TopicId;
            Topic = topic.Topic;
            Comment = topic.Comment;
            Positive = topic.Positive;
            Argued = topic.Argued;
            IsContactQualification = topic.IsContactQualification;
            LanguageId = topic.LanguageId;
            Logic = topic.Logic;
            MoneySymbol = topic.MoneySymbol;
            MoneyValue = topic.MoneyValue;
            Quantity = topic.Quantity;
            OriginatorTypeId = originatorType;
            OriginatorId = originatorId;
        }
    }
}
