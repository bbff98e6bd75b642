using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A further queue of an inbound activity (admin table ActivityQueues)
    /// </summary>
    [DBSerializable(Description = "A further queue of an inbound activity", TableName = "ActivityQueues")]
    public class ActivityQueue
    {
        private string m_Id;
        private string m_ActivityId;
        private string m_QueueId;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ActivityId
        {
            get { return m_ActivityId; }
            set { m_ActivityId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string QueueId
        {
            get { return m_QueueId; }
            set { m_QueueId = value; }
        }
    }
}
