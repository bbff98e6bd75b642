using System;
using System.Configuration.Install;
using System.Diagnostics;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters
{
    /// <summary>
    /// Counters of the reporting event queue.
    /// </summary>
    public static class ReportingCounters
    {
        private static readonly CounterRegistration m_Registration = new CounterRegistration("ZalriRex Reporting", "Reporting counters", false,
            new GlobalCounterInfo[]
            {
                new GlobalCounterInfo("ReportingQueueLength", "Reporting queue", "Events waiting to be written to the reporting database", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("ReportingProcessingCounter", "Reporting events/sec", "Events processed per second", PerformanceCounterType.RateOfCountsPerSecond32)
            });

        public static Installer Installer
        { get { return m_Registration.Installer; } }

        public static void Bind(Type type)
        {
            m_Registration.Bind(type, false);
        }
    }
}
