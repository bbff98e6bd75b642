using System;
using System.Configuration.Install;
using System.Diagnostics;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters
{
    /// <summary>
    /// Category of the ACD waiting counters.
    /// </summary>
    public static class AcdWaitingCounters
    {
        private static readonly CounterRegistration m_Registration = new CounterRegistration("ZalriRex ACD Waiting", "ACD waiting counters", true,
            new GlobalCounterInfo[]
            {
            });

        public static Installer Installer
        { get { return m_Registration.Installer; } }
    }
}
