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
        private int m_Result;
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
        public int Result
        {
            get { return m_Result; }
            set { m_Result = value; }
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

        public ContactState ResultValue
        {
            get { return (ContactState)m_Result; }
        }

        public QualificationAction ActionValue
        {
            get { return (QualificationAction)m_Action; }
        }
    }
}
