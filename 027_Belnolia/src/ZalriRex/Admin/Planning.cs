using System;
using ZalriRex.Data;
using System.Collections.Generic;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A planning: the periods an activity, a context or a member is closed (admin table Plannings)
    /// </summary>
    [DBSerializable(Description = "A planning: the periods an activity, a context or a member is closed", TableName = "Plannings")]
    public class Planning
    {
        private string m_Id;
        private string m_Description;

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

        internal List<PlanningPeriod> m_Periods = new List<PlanningPeriod>();

        /// <summary>
        /// The closed reason of the planning at a time: the reason of the first closed period
        /// holding it (the period's id when it has no reason), null when the planning is open
        /// </summary>
        public string CheckPlanning(DateTime time)
        {
            foreach (PlanningPeriod period in m_Periods)
            {
                if (period.Contains(time))
                    return string.IsNullOrEmpty(period.ClosedReasonId) ? period.Id : period.ClosedReasonId;
            }
            return null;
        }
    }
}
