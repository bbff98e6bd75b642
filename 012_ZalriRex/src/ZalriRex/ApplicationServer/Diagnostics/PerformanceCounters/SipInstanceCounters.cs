using System;
using System.Configuration.Install;
using System.Diagnostics;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters
{
    /// <summary>
    /// SIP server counters per server instance; the static fields are bound to the instance "Total".
    /// </summary>
    public static class SipInstanceCounters
    {
        private static readonly CounterRegistration m_Registration = new CounterRegistration("ZalriRex SIP Server", "SIP server counters", true,
            new GlobalCounterInfo[]
            {
                new GlobalCounterInfo("SipCallsCounter", "Calls", "Number of active calls", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("ActiveRegistrationCounter", "Registrations", "Number of active registrations", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("DevicesCounter", "Devices", "Number of known devices", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("SipConversationsCounter", "Conversations", "Number of active conversations", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("ActiveTransactionCounter", "Transactions", "Number of active transactions", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("TransportSenderQueue", "Transport sender queue", "Messages waiting to be sent", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("SipTransportSenderCounter", "Transport sender queue", "Messages waiting to be sent", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("SipTransportDelayedSenderCounter", "Transport delayed sender queue", "Messages waiting to be sent later", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("TransportReceiverQueue", "Transport receiver queue", "Received messages waiting to be processed", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("SipTransportReceiverCounter", "Transport receiver queue", "Received messages waiting to be processed", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("SipClientTransactionCounter", "Client transactions", "Number of client transactions", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("ClientTransactionCounter", "Client transactions", "Number of client transactions", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("SipServerTranscationCounter", "Server transactions", "Number of server transactions", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("ServerTransactionCounter", "Server transactions", "Number of server transactions", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("SipServerQueueLength", "Server queue", "Requests waiting to be processed", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("ServerTransactionStartedCounter", "Server transactions started/sec", "Server transactions started per second", PerformanceCounterType.RateOfCountsPerSecond32),
                new GlobalCounterInfo("ClientTransactionStartedCounter", "Client transactions started/sec", "Client transactions started per second", PerformanceCounterType.RateOfCountsPerSecond32),
                new GlobalCounterInfo("ServerTransactionCompletedCounter", "Server transactions completed/sec", "Server transactions completed per second", PerformanceCounterType.RateOfCountsPerSecond32),
                new GlobalCounterInfo("ClientTransactionCompletedCounter", "Client transactions completed/sec", "Client transactions completed per second", PerformanceCounterType.RateOfCountsPerSecond32),
                new GlobalCounterInfo("ServerInviteTransactionCounter", "Server invite queue", "Server invite transaction events queued", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("ClientInviteTransactionCounter", "Client invite queue", "Client invite transaction events queued", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("ServerNonInviteTransactionCounter", "Server non invite queue", "Server non invite transaction events queued", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("ClientNonInviteTransactionCounter", "Client non invite queue", "Client non invite transaction events queued", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("ServerInviteTransactionsTimerCounter", "Server invite timers", "Pending server invite transaction timers", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("ServerNonInviteTransactionsTimerCounter", "Server non invite timers", "Pending server non invite transaction timers", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("ClientInviteTransactionsTimerCounter", "Client invite timers", "Pending client invite transaction timers", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("ClientNonInviteTransactionsTimerCounter", "Client non invite timers", "Pending client non invite transaction timers", PerformanceCounterType.NumberOfItems32)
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
