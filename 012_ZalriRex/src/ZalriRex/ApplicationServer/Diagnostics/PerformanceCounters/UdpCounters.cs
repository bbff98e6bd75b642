using System;
using System.Configuration.Install;
using System.Diagnostics;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters
{
    /// <summary>
    /// Counters of the UDP server.
    /// </summary>
    public static class UdpCounters
    {
        private static readonly CounterRegistration m_Registration = new CounterRegistration("ZalriRex UDP Server", "UDP server counters", false,
            new GlobalCounterInfo[]
            {
                new GlobalCounterInfo("DroppedRetransmissionsCounter", "Dropped retransmissions", "Number of retransmissions dropped", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("RetransmitsSizeCounter", "Retransmissions in transit", "Number of messages kept for retransmission", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("UdpProcessingCounter", "UDP processing queue", "Number of received packets waiting to be processed", PerformanceCounterType.NumberOfItems32)
            });

        public static Installer Installer
        { get { return m_Registration.Installer; } }

        public static void Bind(Type type, bool reset)
        {
            m_Registration.Bind(type, reset);
        }
    }
}
