using System;
using ZalriRex.Data;

namespace ZalriRex.Admin
{
    /// <summary>
    /// A closed period of a planning: on a date, else every week on a day (-1 for every day), from one minute of the day to another (admin table PlanningPeriods)
    /// </summary>
    [DBSerializable(Description = "A closed period of a planning: on a date, else every week on a day (-1 for every day), from one minute of the day to another", TableName = "PlanningPeriods")]
    public class PlanningPeriod
    {
        private string m_Id;
        private string m_PlanningId;
        private DateTime? m_Date;
        private int m_DayOfWeek;
        private int m_StartMinute;
        private int m_EndMinute;
        private string m_ClosedReasonId;

        [DBSerializableField(Length = 50, Nullable = false)]
        [DBPrimaryKeyField()]
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }

        [DBSerializableField(Length = 50)]
        public string PlanningId
        {
            get { return m_PlanningId; }
            set { m_PlanningId = value; }
        }

        [DBSerializableField()]
        public DateTime? Date
        {
            get { return m_Date; }
            set { m_Date = value; }
        }

        [DBSerializableField()]
        public int DayOfWeek
        {
            get { return m_DayOfWeek; }
            set { m_DayOfWeek = value; }
        }

        [DBSerializableField()]
        public int StartMinute
        {
            get { return m_StartMinute; }
            set { m_StartMinute = value; }
        }

        [DBSerializableField()]
        public int EndMinute
        {
            get { return m_EndMinute; }
            set { m_EndMinute = value; }
        }

        [DBSerializableField(Length = 50)]
        public string ClosedReasonId
        {
            get { return m_ClosedReasonId; }
            set { m_ClosedReasonId = value; }
        }

        public bool Contains(DateTime time)
        {
            if (m_Date.HasValue)
            {
                if (m_Date.Value.Date != time.Date)
                    return false;
            }
            else if (m_DayOfWeek >= 0 && m_DayOfWeek != (int)time.DayOfWeek)
                return false;
            int minute = (int)time.TimeOfDay.TotalMinutes;
            return minute >= m_StartMinute && minute < m_EndMinute;
        }
    }
}
