using System;
using System.Diagnostics;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.Data.PerformanceCounters
{
    /// <summary>
    /// Counters of the supervision state machine and of its dispatcher publisher.
    /// </summary>
    public static class SupServerInstancesCounters
    {
        private static readonly CounterRegistration m_Registration = new CounterRegistration("ZalriRex Supervision Server", "Supervision server counters", false,
            new GlobalCounterInfo[]
            {
                new GlobalCounterInfo("SupQueueCounter", "Supervision queue", "Events waiting for the supervision state machine", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("SupProcessingPerSec", "Supervision events/sec", "Events processed by the supervision per second", PerformanceCounterType.RateOfCountsPerSecond32),
                new GlobalCounterInfo("DispatcherPublisherQueueCounter", "Publisher queue", "Supervision items waiting to be published", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("DispatcherPublisherProcessingPerSec", "Published items/sec", "Supervision items published per second", PerformanceCounterType.RateOfCountsPerSecond32)
            });

        public static void Bind(Type type, bool reset)
        {
            m_Registration.Bind(type, reset);
        }
    }
}
