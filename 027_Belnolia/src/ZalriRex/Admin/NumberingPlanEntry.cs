using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A number of the numbering plan, that inbound activities are reached on (admin table NumberingPlan)
    /// </summary>
    [DBSerializable(Description = "A number of the numbering plan", TableName = "NumberingPlan")]
    public class NumberingPlanEntry
    {
        private string m_Id;
        private string m_Entry;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 100)]
        public string Entry
        {
            get { return m_Entry; }
            set { m_Entry = value; }
        }
    }
}
