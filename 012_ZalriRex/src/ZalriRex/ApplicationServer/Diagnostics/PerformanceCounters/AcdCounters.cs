using System;
using System.Configuration.Install;
using System.Diagnostics;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters
{
    /// <summary>
    /// Category of the ACD counters.
    /// </summary>
    public static class AcdCounters
    {
        private static readonly CounterRegistration m_Registration = new CounterRegistration("ZalriRex ACD", "ACD counters", true,
            new GlobalCounterInfo[]
            {
            });

        public static Installer Installer
        { get { return m_Registration.Installer; } }
    }
}
