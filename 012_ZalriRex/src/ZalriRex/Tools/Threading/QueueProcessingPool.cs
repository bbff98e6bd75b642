using System;
using System.Collections.Generic;
using System.Threading;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Tools.Threading
{
    /// <summary>
    /// A fixed number of background threads, started with the pool, taking queued items in order
    /// and handing them to one callback.
    /// </summary>
    public class QueueProcessingPool
    {
        private readonly Queue<object> m_Queue = new Queue<object>();
        private readonly WaitCallback m_Callback;
        private readonly string m_Name;
        private readonly object m_ProcessLock = new object();

        public QueueProcessingPool(int threads, WaitCallback callback, string name, ThreadPriority priority)
        {
            m_Callback = callback;
            m_Name = name;
            for (int i = 0; i < Math.Max(1, threads); i++)
            {
                Thread thread = new Thread(Run);
                thread.Name = threads > 1 ? name + " #" + (i + 1) : name;
                thread.Priority = priority;
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>
        /// Follows the queue length when set.
        /// </summary>
        public ZalriRex.Tools.Diagnostics.PerformanceCounter QueueCounter { get; set; }

        /// <summary>
        /// Counts every item processed when set.
        /// </summary>
        public ZalriRex.Tools.Diagnostics.PerformanceCounter ProcessingCounter { get; set; }

        /// <summary>
        /// When true, items are processed one at a time in queue order, whatever the number of
        /// threads.
        /// </summary>
        public bool ExecuteSynchronously { get; set; }

        public int Count
        {
            get
            {
                lock (m_Queue)
                    return m_Queue.Count;
            }
        }

        public void Enqueue(object state)
        {
            lock (m_Queue)
            {
                m_Queue.Enqueue(state);
                if (QueueCounter != null)
                    QueueCounter.Increment();
                Monitor.Pulse(m_Queue);
            }
        }

        private void Run()
        {
            while (true)
            {
                object state;
                bool synchronous;
                lock (m_Queue)
                {
                    while (m_Queue.Count == 0)
                        Monitor.Wait(m_Queue);
                    synchronous = ExecuteSynchronously;
                    // Taken before leaving the queue lock, so synchronous items keep their order.
                    if (synchronous)
                        Monitor.Enter(m_ProcessLock);
                    state = m_Queue.Dequeue();
                    if (QueueCounter != null)
                        QueueCounter.Decrement();
                }
                try
                {
                    Process(state);
                }
                finally
                {
                    if (synchronous)
                        Monitor.Exit(m_ProcessLock);
                }
            }
        }

        private void Process(object state)
        {
            try
            {
                m_Callback(state);
                if (ProcessingCounter != null)
                    ProcessingCounter.Increment();
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (QueueProcessingThread.Monitoring != null)
                    QueueProcessingThread.Monitoring.Log(ex, m_Name, MonitoringLevel.Error);
                else
                    System.Diagnostics.Trace.WriteLine(ex.ToString(), m_Name);
            }
        }
    }
}
