using System;
using System.Configuration.Install;
using System.Diagnostics;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters
{
    /// <summary>
    /// Counters of the HTTP request processing.
    /// </summary>
    public static class HttpCounters
    {
        private static readonly CounterRegistration m_Registration = new CounterRegistration("ZalriRex HTTP Server", "HTTP server counters", false,
            new GlobalCounterInfo[]
            {
                new GlobalCounterInfo("HttpServerQueueLength", "Request queue", "Number of HTTP requests waiting to be processed", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("HttpServerProcessingCounter", "Processed requests/sec", "HTTP requests processed per second", PerformanceCounterType.RateOfCountsPerSecond32)
            });

        public static Installer Installer
        { get { return m_Registration.Installer; } }

        public static void Bind(Type type)
        {
            m_Registration.Bind(type, false);
        }
    }
}
