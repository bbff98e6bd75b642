using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// The cost of a call from one location to another (admin table LocationCosts)
    /// </summary>
    [DBSerializable(Description = "The cost of a call from one location to another", TableName = "LocationCosts")]
    public class LocationCost
    {
        private string m_Id;
        private string m_FromLocationId;
        private string m_ToLocationId;
        private int m_Cost;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string FromLocationId
        {
            get { return m_FromLocationId; }
            set { m_FromLocationId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ToLocationId
        {
            get { return m_ToLocationId; }
            set { m_ToLocationId = value; }
        }

        [DBSerializableField()]
        public int Cost
        {
            get { return m_Cost; }
            set { m_Cost = value; }
        }
    }
}
