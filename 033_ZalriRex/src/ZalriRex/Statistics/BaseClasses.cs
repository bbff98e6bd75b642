/*
 * Duration accumulates the time between successive timestamps and keeps a total rounded to a step.
 * ItemDescription holds one value with its start time, duration, zone offset, data text and two
 * save flags. ListItems holds the current and previous items and a History list, and its virtual
 * ValueChange methods return false here. Derived lists override ValueChange and pass each change
 * time to TimeLineDuration.Add, so every closed item's Duration is the rounded growth of the
 * running total.
 */
using System;
using System.Collections.Generic;


namespace ZalriRex.Statistics
{
    [Serializable]
    public class Duration
    {
        private DateTime m_StartTime;
        private DateTime m_CurrentDateTime;
        private TimeSpan m_TotalDuration = new TimeSpan();

        private TimeSpan m_RoundingTimeSpan = new TimeSpan(0, 0, 1);
        private TimeSpan m_RealTotalDuration = new TimeSpan();
        
        /// <summary>
        /// Both constructors set the clock to a fixed base date and then call Add(startTime). The
        /// totals therefore start out holding the span from that base date, while the increments
        /// returned by later Add calls are unaffected.
        /// </summary>
        public Duration(DateTime startTime)
        {
            this.m_StartTime = new DateTime(2000, 1, 1);
            this.m_CurrentDateTime = new DateTime(2000, 1, 1);
            TimeSpan Return = this.Add(startTime);
        }

        public Duration(DateTime startTime, TimeSpan rouding)
        {
            this.m_StartTime = new DateTime(2000, 1, 1);
            this.m_CurrentDateTime = new DateTime(2000, 1, 1);
            this.m_RoundingTimeSpan = rouding;
            this.Add(startTime);
        }

       
        public TimeSpan RoundingTimeSpan
        {
            get { return m_RoundingTimeSpan; }
            set { m_RoundingTimeSpan = value; }
        }
      

        public DateTime StartTime
        {
            get { return m_StartTime; }
            set { m_StartTime = value; }
        }

        public DateTime CurrentDateTime
        {
            get { return m_CurrentDateTime; }
            set { m_CurrentDateTime = value; }
        }

        public TimeSpan TotalDuration
        {
            get { return m_TotalDuration; }
            set { m_TotalDuration = value; }
        }

        public TimeSpan RealTotalDuration
        {
            get { return m_RealTotalDuration; }
            set { m_RealTotalDuration = value; }
        }

        /// <summary>
        /// A timestamp earlier than the last one returns zero and changes nothing. Otherwise the
        /// exact gap is added to RealTotalDuration, the real total is rounded half-up to a multiple
        /// of RoundingTimeSpan, and the growth of the rounded total is returned. Rounding the
        /// running total, not each gap, keeps errors from adding up. With a 1 s step, gaps of 0.4 s
        /// return 0, then 1 s (0.8 rounds to 1), then 0 (1.2 rounds to 1).
        /// </summary>
        public TimeSpan Add(DateTime datetime)
        {
            if (datetime < m_CurrentDateTime)
                return new TimeSpan();
            TimeSpan RealAdd = datetime.Subtract(m_CurrentDateTime);
            this.m_RealTotalDuration += RealAdd;
            this.m_CurrentDateTime = datetime;
            
            if (m_RealTotalDuration > m_TotalDuration)
            {
                // For non-negative values the long cast truncates like floor, so adding half a
                // step first gives round-half-up.
                TimeSpan NewTotal = TimeSpan.FromMilliseconds((long)((m_RealTotalDuration.TotalMilliseconds + m_RoundingTimeSpan.TotalMilliseconds / 2) / m_RoundingTimeSpan.TotalMilliseconds) * (long)m_RoundingTimeSpan.TotalMilliseconds);
                TimeSpan ReturnAdd = NewTotal.Subtract(m_TotalDuration);
                this.m_TotalDuration = NewTotal;
                return ReturnAdd;
            }
            else
                return new TimeSpan();


        }


    }
    [Serializable]
    public class ItemDescription<Tvalue>
    {


        public ItemDescription()
        {


        }

        public ItemDescription(Tvalue value, DateTime startTime, TimeSpan duration, TimeSpan timeZone)
        {
            m_Value = value;
            m_StartTime = startTime;
            m_Duration = duration;
            m_TimeZone = timeZone;
            m_Data = "";
        }

        public ItemDescription(Tvalue value, DateTime startTime, TimeSpan duration, TimeSpan timeZone, String data)
        {
            m_Value = value;
            m_StartTime = startTime;
            m_Duration = duration;
            m_TimeZone = timeZone;
            m_Data = data;
        }

        private Tvalue m_Value;
        public Tvalue Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }
        private DateTime m_StartTime;
        public DateTime StartTime
        {
            get { return m_StartTime; }
            set { m_StartTime = value; }
        }
        private TimeSpan m_Duration;
        public TimeSpan Duration
        {
            get { return m_Duration; }
            set { m_Duration = value; }
        }
        private TimeSpan m_TimeZone;
        public TimeSpan TimeZone
        {
            get { return m_TimeZone; }
            set { m_TimeZone = value; }
        }
        private String m_Data;
        public String Data
        {
            get { return m_Data; }
            set { m_Data = value; }
        }
        private bool m_SaveAllowed = false;
        public bool SaveAllowed { get { return m_SaveAllowed; } set { m_SaveAllowed = value; } }

        private bool m_IsSave = false;
        public bool IsSave { get { return m_IsSave; } set { m_IsSave = value; } }
    }

    /// <summary>
    /// Previous and Current return a new Titem() instead of null when unset, so changing that
    /// returned object stores nothing. TimeLineDuration stays null until a derived ValueChange sees
    /// its first value.
    /// </summary>
    [Serializable]
    public class ListItems<Titem,Tvalue> where Titem :new()
    {
        private List<Titem> m_History;
        public Titem Previous
        {
            get
            {
                if (m_Previous == null)
                    return new Titem();
                else
                    return m_Previous;
            }
            set { m_Previous = value; }
        }
        protected Titem m_Previous;
        public Titem Current
        {
            get
            {
                if (m_Current == null)
                    return new Titem();
                else
                    return m_Current;
            }
            set { m_Current = value; }
        }
        protected Titem m_Current;
        
        private Duration m_TimeLineDuration;
        public Duration TimeLineDuration
        {
            get { return m_TimeLineDuration; }
            set { m_TimeLineDuration = value; }
        }

        public List<Titem> History
        {
            get { return m_History; }
            set { m_History = value; }
        }
        public ListItems()
        {
            m_History = new List<Titem>();
        }
        /// <summary>
        /// Change value in list
        /// </summary>
        /// <param name="newValue"></param>
        /// <param name="changeTime"></param>
        /// <returns>return true (if last item created) or false (if current item was change)</returns>
        public virtual bool ValueChange(Tvalue newValue, DateTime changeTime, TimeSpan timeZone)
        {
            return false;
        }

        /// <summary>
        /// ListItems&lt;T&gt; overrides only the three-argument overload, while the agent lists
        /// override only this four-argument one.
        /// </summary>
        public virtual bool ValueChange(Tvalue newValue, DateTime changeTime, TimeSpan timeZone, string data)
        {
            return false;
        }
    }

}
