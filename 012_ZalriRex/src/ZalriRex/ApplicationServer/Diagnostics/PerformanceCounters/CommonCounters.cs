using System;
using System.Configuration.Install;
using System.Diagnostics;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters
{
    /// <summary>
    /// Counters of the application server itself, bound to CRAppServer's static fields.
    /// </summary>
    public static class CommonCounters
    {
        private static readonly CounterRegistration m_Registration = new CounterRegistration("ZalriRex Application Server", "Application server counters", false,
            new GlobalCounterInfo[]
            {
                new GlobalCounterInfo("RequestsPerSec", "Received requests/sec", "Number of requests received per second", PerformanceCounterType.RateOfCountsPerSecond32),
                new GlobalCounterInfo("ActiveSessions", "Active sessions", "Number of active sessions", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("QueuedRequests", "Queued requests", "Number of requests waiting to be processed", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("AsyncRequests", "Asynchronous requests", "Number of asynchronous requests in progress", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("UpTimeCounter", "Up time", "Time since the server started", PerformanceCounterType.ElapsedTime)
            });

        public static Installer Installer
        { get { return m_Registration.Installer; } }

        public static void Bind(Type type, bool reset)
        {
            m_Registration.Bind(type, reset);
        }
    }
}
