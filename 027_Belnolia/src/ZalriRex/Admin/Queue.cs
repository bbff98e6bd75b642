using System;
using ZalriRex.Data;
using System.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A queue (admin table Queues)
    /// </summary>
    [DBSerializable(Description = "A queue", TableName = "Queues")]
    public class Queue : AdminObject
    {
        private string m_Id;
        private string m_CampaignId;
        private string m_ShortCode;
        private string m_Description;
        private string m_GroupKey;
        private string m_WaitResource;
        private int m_OverflowConditionType;
        private double m_OverflowConditionParam;
        private int m_OverflowActionType;
        private string m_OverflowParam;
        private string m_OverflowRerouteParam;
        private int m_State;
        private bool m_PickupAllowed;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public override string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string CampaignId
        {
            get { return m_CampaignId; }
            set { m_CampaignId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ShortCode
        {
            get { return m_ShortCode; }
            set { m_ShortCode = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        [DBSerializableField(Length = 50)]
        public override string GroupKey
        {
            get { return m_GroupKey; }
            set { m_GroupKey = value; }
        }

        [DBSerializableField(Length = 200)]
        public string WaitResource
        {
            get { return m_WaitResource; }
            set { m_WaitResource = value; }
        }

        [DBSerializableField()]
        public int OverflowConditionType
        {
            get { return m_OverflowConditionType; }
            set { m_OverflowConditionType = value; }
        }

        [DBSerializableField(FieldType = SqlDbType.Float)]
        public double OverflowConditionParam
        {
            get { return m_OverflowConditionParam; }
            set { m_OverflowConditionParam = value; }
        }

        [DBSerializableField()]
        public int OverflowActionType
        {
            get { return m_OverflowActionType; }
            set { m_OverflowActionType = value; }
        }

        [DBSerializableField(Length = 500)]
        public string OverflowParam
        {
            get { return m_OverflowParam; }
            set { m_OverflowParam = value; }
        }

        [DBSerializableField(Length = 500)]
        public string OverflowRerouteParam
        {
            get { return m_OverflowRerouteParam; }
            set { m_OverflowRerouteParam = value; }
        }

        [DBSerializableField()]
        public int State
        {
            get { return m_State; }
            set { m_State = value; }
        }

        [DBSerializableField()]
        public bool PickupAllowed
        {
            get { return m_PickupAllowed; }
            set { m_PickupAllowed = value; }
        }

        /// <summary>
        /// Active when State is above 0
        /// </summary>
        public bool Active
        {
            get { return m_State > 0; }
        }

        public OverflowCondition OverflowConditionValue
        {
            get { return (OverflowCondition)m_OverflowConditionType; }
        }

        public OverflowAction OverflowActionTypeValue
        {
            get { return (OverflowAction)m_OverflowActionType; }
        }
    }
}
