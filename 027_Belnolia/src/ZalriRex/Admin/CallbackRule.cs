using System;
using ZalriRex.Data;
using System.Collections.Generic;

namespace ZalriRex.Admin
{
    /// <summary>
    /// The callback rule of an outbound activity (admin table CallbackRules)
    /// </summary>
    [DBSerializable(Description = "The callback rule of an outbound activity", TableName = "CallbackRules")]
    public class CallbackRule
    {
        private string m_Id;
        private string m_Description;
        private int m_MaxDialAttempts;
        private int m_CallbackValidity;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 500)]
        public string Description
        {
            get { return m_Description; }
            set { m_Description = value; }
        }

        [DBSerializableField()]
        public int MaxDialAttempts
        {
            get { return m_MaxDialAttempts; }
            set { m_MaxDialAttempts = value; }
        }

        [DBSerializableField()]
        public int CallbackValidity
        {
            get { return m_CallbackValidity; }
            set { m_CallbackValidity = value; }
        }

        internal List<CallbackRuleAction> m_Actions = new List<CallbackRuleAction>();

        /// <summary>
        /// The first action, by rank, for a dial ended for a reason (the count of consecutive ends
        /// for it, of dials in all, and whether the contact is a callback), null when none
        /// </summary>
        public CallbackRuleAction GetAction(DialDisconnectionReason reason, int consecutiveCount, int totalDialed, bool isCallback)
        {
            return m_Actions.Find(a => a.Matches(reason, consecutiveCount, totalDialed, isCallback));
        }
    }
}
