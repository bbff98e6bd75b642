using System;
using System.Configuration.Install;
using System.Diagnostics;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters
{
    /// <summary>
    /// Connected clients per channel; the static fields are bound to the instance "Total".
    /// </summary>
    public static class ChannelCounters
    {
        private static readonly CounterRegistration m_Registration = new CounterRegistration("ZalriRex Channels", "Channel counters", true,
            new GlobalCounterInfo[]
            {
                new GlobalCounterInfo("TotalConnectedClientCounter", "Connected clients", "Number of connected clients", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("ConnectedClientCounter", "Connected clients", "Number of connected clients", PerformanceCounterType.NumberOfItems32)
            });

        public static Installer Installer
        { get { return m_Registration.Installer; } }

        public static void Bind(Type type, string instanceName, bool reset)
        {
            m_Registration.Bind(type, instanceName, reset);
        }

        public static void Bind(object target, string instanceName, bool reset)
        {
            m_Registration.Bind(target, instanceName, reset);
        }
    }
}
