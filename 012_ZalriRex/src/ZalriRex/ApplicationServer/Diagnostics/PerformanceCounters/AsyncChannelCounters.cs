using System;
using System.Configuration.Install;
using System.Diagnostics;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters
{
    /// <summary>
    /// Counters of the asynchronous TCP/UDP servers and client channels.
    /// </summary>
    public static class AsyncChannelCounters
    {
        private static readonly CounterRegistration m_Registration = new CounterRegistration("ZalriRex Asynchronous Channels", "Asynchronous socket counters", false,
            new GlobalCounterInfo[]
            {
                new GlobalCounterInfo("AsyncBufferAllocatedCounter", "Buffers allocated", "Number of asynchronous buffers allocated", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("AsyncBufferFreeCounter", "Buffers free", "Number of asynchronous buffers in the pool", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("AsyncBufferPushCounter", "Buffers returned/sec", "Buffers returned to the pool per second", PerformanceCounterType.RateOfCountsPerSecond32),
                new GlobalCounterInfo("AsyncBufferPopCounter", "Buffers taken/sec", "Buffers taken from the pool per second", PerformanceCounterType.RateOfCountsPerSecond32),
                new GlobalCounterInfo("AcceptQueueLengthCounter", "Pending accepts", "Number of pending accept operations", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("AcceptCounter", "Accepted connections/sec", "Connections accepted per second", PerformanceCounterType.RateOfCountsPerSecond32),
                new GlobalCounterInfo("ClientQueueLengthCounter", "Send queue", "Number of buffers queued for sending", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("AsyncSendArgsAllocatedCounter", "Send arguments allocated", "Number of send operation arguments allocated", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("AsyncSendArgsFreeCounter", "Send arguments free", "Number of send operation arguments in the pool", PerformanceCounterType.NumberOfItems32),
                new GlobalCounterInfo("AsyncSendArgsPushCounter", "Send arguments returned/sec", "Send operation arguments returned per second", PerformanceCounterType.RateOfCountsPerSecond32),
                new GlobalCounterInfo("AsyncSendArgsPopCounter", "Send arguments taken/sec", "Send operation arguments taken per second", PerformanceCounterType.RateOfCountsPerSecond32)
            });

        public static Installer Installer
        { get { return m_Registration.Installer; } }

        public static void Bind(Type type)
        {
            m_Registration.Bind(type, false);
        }
    }
}
