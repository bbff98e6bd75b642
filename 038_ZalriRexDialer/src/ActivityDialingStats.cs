using System;
using ZalriRex;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// Dialing statistics of one activity and media: counters of final results, a moving average
    /// of the dials that never reached the customer's line (congestions), and a ring buffer of
    /// the last dials' durations until the line rang or the dial failed.
    /// </summary>
    public class ActivityDialingStats
    {
        private struct Sample
        {
            public int ListIndex;
            public ContactDestinationType Type;
            public ContactDestinationRole Role;
            public int Duration;
            public bool Connected;
        }

        private static int m_MaxSamples = 100;
        private static double m_MovingAverageInertia = 0.9;

        /// <summary>Size of the ring buffer of buffers created afterwards.</summary>
        public static int MaxSamples { get { return m_MaxSamples; } set { m_MaxSamples = value; } }

        /// <summary>Weight kept by the congestion average at each new dial (0 to 1).</summary>
        public static double MovingAverageInertia { get { return m_MovingAverageInertia; } set { m_MovingAverageInertia = value; } }

        private Sample[] m_Samples = new Sample[m_MaxSamples];
        private int m_Position;
        private int m_Count;

        private long m_Dialed;
        private long m_Agents;
        private long m_Abandons;
        private long m_Errors;
        private double m_Congestions;

        public void AddContactResult(int listIndex, ContactDestinationType type, ContactDestinationRole role, int duration, bool connected)
        {
            lock (this)
            {
                m_Samples[m_Position] = new Sample { ListIndex = listIndex, Type = type, Role = role, Duration = duration, Connected = connected };
                m_Position = (m_Position + 1) % m_Samples.Length;
                if (m_Count < m_Samples.Length)
                    m_Count++;
                m_Dialed++;
                m_Congestions = m_Congestions * m_MovingAverageInertia + (connected ? 0 : 1 - m_MovingAverageInertia);
            }
        }

        public void AddContactFinalResult(FinalCallResult result)
        {
            lock (this)
            {
                switch (result)
                {
                    case FinalCallResult.Ok:
                        m_Agents++;
                        break;
                    case FinalCallResult.AgentNoAnswer:
                        m_Abandons++;
                        break;
                    case FinalCallResult.TelephonyError:
                    case FinalCallResult.Error:
                        m_Errors++;
                        break;
                }
            }
        }

        public long DialedCounter { get { return m_Dialed; } }
        public long AgentsCounter { get { return m_Agents; } }
        public long AbandonsCounter { get { return m_Abandons; } }
        /// <summary>The final results carry no answering machine detections, so this stays 0.</summary>
        public long AnsweringMachinesCounter { get { return 0; } }

        /// <summary>Share of the recent dials that never reached the line (0 to 1).</summary>
        public double CongestionsPercentageMovingAverage { get { return m_Congestions; } }

        public void ResetCongestionsCounter()
        {
            lock (this)
            {
                m_Congestions = 0;
            }
        }

        /// <summary>Average seconds of the recent dials until the line rang or the dial failed.</summary>
        public int AvgDialingDuration
        {
            get
            {
                lock (this)
                {
                    if (m_Count == 0)
                        return 0;
                    long total = 0;
                    for (int i = 0; i < m_Count; i++)
                        total += m_Samples[i].Duration;
                    return (int)(total / m_Count);
                }
            }
        }

        /// <summary>
        /// Share of the finished dials a customer answered (taken by an agent or abandoned); 1
        /// while nothing is known, so that dials are not multiplied blindly.
        /// </summary>
        public float ConnectionProbability
        {
            get
            {
                long answered = m_Agents + m_Abandons;
                long finished = answered + m_Errors;
                if (answered == 0 || finished == 0)
                    return 1f;
                return (float)answered / finished;
            }
        }

        /// <summary>
        /// Chance that a dial still in progress after the given seconds reaches the line, from the
        /// recent dials of the same list, type and role that lasted longer (all recent dials when
        /// none of those did); -1 when no recent dial lasted that long.
        /// </summary>
        public float GetConnectionProbability(int listIndex, ContactDestinationType type, ContactDestinationRole role, int dialingDuration)
        {
            lock (this)
            {
                int longer = 0, connected = 0;
                for (int pass = 0; pass < 2 && longer == 0; pass++)
                {
                    for (int i = 0; i < m_Count; i++)
                    {
                        Sample s = m_Samples[i];
                        if (s.Duration <= dialingDuration)
                            continue;
                        if (pass == 0 && (s.ListIndex != listIndex || s.Type != type || s.Role != role))
                            continue;
                        longer++;
                        if (s.Connected)
                            connected++;
                    }
                }
                return longer == 0 ? -1f : (float)connected / longer;
            }
        }

        /// <summary>
        /// Abandons in percent of the answered calls (AbandonRate) or of the dials (DialedRate).
        /// </summary>
        public float GetAbandonRate(AbandonRateMode mode)
        {
            long total = mode == AbandonRateMode.DialedRate ? m_Dialed : m_Agents + m_Abandons;
            return total == 0 ? 0f : 100f * m_Abandons / total;
        }

        /// <summary>
        /// How many dials may run at once so that, were each answered call abandoned, the abandon
        /// rate would stay within maxAbandons percent.
        /// </summary>
        public int GetMaxDialsForAbandonRate(AbandonRateMode mode, int maxAbandons)
        {
            double rate = maxAbandons / 100.0;
            if (rate >= 1)
                return int.MaxValue;
            long total = mode == AbandonRateMode.DialedRate ? m_Dialed : m_Agents + m_Abandons;
            double abandons = (rate * total - m_Abandons) / (1 - rate);
            if (abandons <= 0)
                return 0;
            return (int)(abandons / ConnectionProbability);
        }
    }
}
