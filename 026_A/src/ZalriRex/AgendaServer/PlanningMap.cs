using System;
using System.Collections.Generic;

using ZalriRex.Admin;

namespace ZalriRex.AgendaServer
{
    /// <summary>
    /// One day of a planning as consecutive periods, each working or not, from midnight to
    /// midnight: a minute is working when the planning's check gives no closing for it. A missing
    /// planning gives an empty map, where every time counts as working.
    /// </summary>
    public class PlanningMap : List<PlanningMap.Period>
    {
        public class Period
        {
            public DateTime From;
            public DateTime To;
            public bool Working;

            public Period(DateTime from, DateTime to, bool working)
            {
                From = from;
                To = to;
                Working = working;
            }
        }

        public PlanningMap(Planning planning, DateTime day)
        {
            if (planning == null)
                return;
            DateTime end = day.Date.AddDays(1);
            for (DateTime time = day.Date; time < end; time = time.AddMinutes(1))
            {
                bool working = string.IsNullOrEmpty(planning.CheckPlanning(time));
                if (Count > 0 && this[Count - 1].Working == working)
                    this[Count - 1].To = time.AddMinutes(1);
                else
                    Add(new Period(time, time.AddMinutes(1), working));
            }
        }

        /// <summary>
        /// True when no non-working period of the day overlaps from..to.
        /// </summary>
        public bool IsWorking(DateTime from, DateTime to)
        {
            foreach (Period period in this)
            {
                if (!period.Working && period.From < to && period.To > from)
                    return false;
            }
            return true;
        }
    }
}
