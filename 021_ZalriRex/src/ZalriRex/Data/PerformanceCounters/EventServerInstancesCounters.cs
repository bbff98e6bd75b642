using System;
using System.Diagnostics;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.Data.PerformanceCounters
{
    /// <summary>
    /// Counters of the event server: its event queue and the events it writes per second.
    /// </summary>
    public static class EventServerInstancesCounters
    {
        private static readonly CounterRegistration m_Registration = new CounterRegistration("ZalriRex Event Server", "Event server counters", false,
            new GlobalCounterInfo[]
            {
                new GlobalCounterInfo("EventQueueCounter", "Event queue", "Events waiting to be written to the events databases", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("EventProcessingPerSec", "Events/sec", "Events written per second", PerformanceCounterType.RateOfCountsPerSecond32)
            });

        public static void Bind(Type type, bool reset)
        {
            m_Registration.Bind(type, reset);
        }
    }
}
