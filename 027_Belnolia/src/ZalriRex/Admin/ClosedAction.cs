using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// What to do with an activity's contacts while one of its plannings is closed (admin table ClosedActions)
    /// </summary>
    [DBSerializable(Description = "What to do with an activity's contacts while one of its plannings is closed", TableName = "ClosedActions")]
    public class ClosedAction
    {
        private string m_Id;
        private string m_ActivityId;
        private string m_PlanningId;
        private string m_ClosedReasonId;
        private int m_ActionType;
        private string m_Param;
        private string m_RerouteParam;
        private int m_OutboundClosingAction;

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
        public string PlanningId
        {
            get { return m_PlanningId; }
            set { m_PlanningId = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ClosedReasonId
        {
            get { return m_ClosedReasonId; }
            set { m_ClosedReasonId = value; }
        }

        [DBSerializableField()]
        public int ActionType
        {
            get { return m_ActionType; }
            set { m_ActionType = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Param
        {
            get { return m_Param; }
            set { m_Param = value; }
        }

        [DBSerializableField(Length = 500)]
        public string RerouteParam
        {
            get { return m_RerouteParam; }
            set { m_RerouteParam = value; }
        }

        [DBSerializableField()]
        public int OutboundClosingAction
        {
            get { return m_OutboundClosingAction; }
            set { m_OutboundClosingAction = value; }
        }

        public OverflowAction ActionTypeValue
        {
            get { return (OverflowAction)m_ActionType; }
        }

        public OutboundClosingAction OutboundClosingActionValue
        {
            get { return (OutboundClosingAction)m_OutboundClosingAction; }
        }
    }
}
