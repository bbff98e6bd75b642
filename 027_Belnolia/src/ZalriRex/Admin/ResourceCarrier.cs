using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A carrier reached through a resource (admin table ResourceCarriers)
    /// </summary>
    [DBSerializable(Description = "A carrier reached through a resource", TableName = "ResourceCarriers")]
    public class ResourceCarrier
    {
        private string m_Id;
        private string m_ResourceId;
        private string m_CarrierId;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ResourceId
        {
            get { return m_ResourceId; }
            set { m_ResourceId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string CarrierId
        {
            get { return m_CarrierId; }
            set { m_CarrierId = value; }
        }
    }
}
