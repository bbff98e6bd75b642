using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// What a callback rule does after a dial result (admin table CallbackRuleActions)
    /// </summary>
    [DBSerializable(Description = "What a callback rule does after a dial result", TableName = "CallbackRuleActions")]
    public class CallbackRuleAction
    {
        private string m_Id;
        private string m_CallbackRuleId;
        private int m_Rank;
        private int m_Reason;
        private int m_MinConsecutive;
        private int m_MaxTotalDialed;
        private bool m_ForCallbacks;
        private int m_Action;
        private bool m_LooseTarget;
        private int m_RelativeDelay;
        private int m_Validity;
        private int m_DialingModeOverride;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string CallbackRuleId
        {
            get { return m_CallbackRuleId; }
            set { m_CallbackRuleId = value; }
        }

        [DBSerializableField()]
        public int Rank
        {
            get { return m_Rank; }
            set { m_Rank = value; }
        }

        [DBSerializableField()]
        public int Reason
        {
            get { return m_Reason; }
            set { m_Reason = value; }
        }

        [DBSerializableField()]
        public int MinConsecutive
        {
            get { return m_MinConsecutive; }
            set { m_MinConsecutive = value; }
        }

        [DBSerializableField()]
        public int MaxTotalDialed
        {
            get { return m_MaxTotalDialed; }
            set { m_MaxTotalDialed = value; }
        }

        [DBSerializableField()]
        public bool ForCallbacks
        {
            get { return m_ForCallbacks; }
            set { m_ForCallbacks = value; }
        }

        [DBSerializableField()]
        public int Action
        {
            get { return m_Action; }
            set { m_Action = value; }
        }

        [DBSerializableField()]
        public bool LooseTarget
        {
            get { return m_LooseTarget; }
            set { m_LooseTarget = value; }
        }

        [DBSerializableField()]
        public int RelativeDelay
        {
            get { return m_RelativeDelay; }
            set { m_RelativeDelay = value; }
        }

        [DBSerializableField()]
        public int Validity
        {
            get { return m_Validity; }
            set { m_Validity = value; }
        }

        [DBSerializableField()]
        public int DialingModeOverride
        {
            get { return m_DialingModeOverride; }
            set { m_DialingModeOverride = value; }
        }

        /// <summary>
        /// True when the action applies to a dial ended for this reason, after this many
        /// consecutive ends for it and this many dials in all
        /// </summary>
        public bool Matches(DialDisconnectionReason reason, int consecutiveCount, int totalDialed, bool isCallback)
        {
            return m_Reason == (int)reason && consecutiveCount >= m_MinConsecutive
                && (m_MaxTotalDialed <= 0 || totalDialed < m_MaxTotalDialed) && (!isCallback || m_ForCallbacks);
        }

        public QualificationAction ActionValue
        {
            get { return (QualificationAction)m_Action; }
        }
    }
}
