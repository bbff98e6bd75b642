using System;
using System.Collections.Generic;
using System.Threading;

namespace ZalriRex.Tools.Diagnostics
{
    /// <summary>
    /// A performance counter kept in memory (Windows performance counters are not available).
    /// One instance exists per category, counter and instance name, so every binding of the same
    /// counter shares its value.
    /// </summary>
    public class PerformanceCounter
    {
        private static readonly Dictionary<string, PerformanceCounter> m_Counters = new Dictionary<string, PerformanceCounter>(StringComparer.OrdinalIgnoreCase);

        private long m_Value;

        private PerformanceCounter(string categoryName, string counterName, string instanceName)
        {
            CategoryName = categoryName;
            CounterName = counterName;
            InstanceName = instanceName;
        }

        /// <summary>
        /// Returns the counter for the given names, creating it with a value of zero the first time.
        /// </summary>
        internal static PerformanceCounter GetCounter(string categoryName, string counterName, string instanceName)
        {
            string key = categoryName + "\n" + counterName + "\n" + instanceName;
            lock (m_Counters)
            {
                PerformanceCounter counter;
                if (!m_Counters.TryGetValue(key, out counter))
                {
                    counter = new PerformanceCounter(categoryName, counterName, instanceName);
                    m_Counters.Add(key, counter);
                }
                return counter;
            }
        }

        public string CategoryName { get; private set; }
        public string CounterName { get; private set; }
        public string InstanceName { get; private set; }

        public long RawValue
        {
            get { return Interlocked.Read(ref m_Value); }
            set { Interlocked.Exchange(ref m_Value, value); }
        }

        public long Increment()
        {
            return Interlocked.Increment(ref m_Value);
        }

        public long Decrement()
        {
            return Interlocked.Decrement(ref m_Value);
        }

        public long IncrementBy(long value)
        {
            return Interlocked.Add(ref m_Value, value);
        }

        public override string ToString()
        {
            return string.Format("{0}\\{1}{2} = {3}", CategoryName, CounterName,
                string.IsNullOrEmpty(InstanceName) ? "" : "(" + InstanceName + ")", RawValue);
        }
    }
}
