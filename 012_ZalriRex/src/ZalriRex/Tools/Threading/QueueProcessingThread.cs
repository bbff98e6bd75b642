using System;
using System.Collections.Generic;
using System.Threading;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Tools.Threading
{
    /// <summary>
    /// One background thread processing queued items in order. Each item is handed to the
    /// callback given with it, or to the thread's default callback.
    /// </summary>
    public class QueueProcessingThread
    {
        /// <summary>
        /// Receives the exceptions thrown by callbacks and the late-item warnings; Trace is used
        /// while it is null.
        /// </summary>
        public static IMonitoring Monitoring;

        private struct WorkItem
        {
            public object State;
            public WaitCallback Callback;
            public DateTime Queued;
        }

        private readonly Queue<WorkItem> m_Queue = new Queue<WorkItem>();
        private readonly WaitCallback m_Callback;
        private readonly string m_Name;
        private readonly int m_WarningDelay;
        private Thread m_Thread;
        private bool m_Stopping;

        public QueueProcessingThread(string name)
            : this(null, name, ThreadPriority.Normal, 0)
        {
        }

        public QueueProcessingThread(WaitCallback callback)
            : this(callback, null, ThreadPriority.Normal, 0)
        {
        }

        public QueueProcessingThread(WaitCallback callback, string name)
            : this(callback, name, ThreadPriority.Normal, 0)
        {
        }

        public QueueProcessingThread(WaitCallback callback, string name, ThreadPriority priority)
            : this(callback, name, priority, 0)
        {
        }

        /// <summary>
        /// warningDelay: an item that waited longer than this many ms before being processed is
        /// reported; 0 turns the report off.
        /// </summary>
        public QueueProcessingThread(WaitCallback callback, string name, ThreadPriority priority, int warningDelay)
        {
            m_Callback = callback;
            m_Name = name ?? "Queue processing thread";
            Priority = priority;
            m_WarningDelay = warningDelay;
        }

        public ThreadPriority Priority { get; set; }

        /// <summary>
        /// Follows the queue length when set.
        /// </summary>
        public ZalriRex.Tools.Diagnostics.PerformanceCounter QueueCounter { get; set; }

        public int Count
        {
            get
            {
                lock (m_Queue)
                    return m_Queue.Count;
            }
        }

        public QueueProcessingThread Start()
        {
            lock (m_Queue)
            {
                if (m_Thread == null || !m_Thread.IsAlive)
                {
                    m_Stopping = false;
                    m_Thread = new Thread(Run);
                    m_Thread.Name = m_Name;
                    m_Thread.Priority = Priority;
                    m_Thread.IsBackground = true;
                    m_Thread.Start();
                }
            }
            return this;
        }

        /// <summary>
        /// Ends the thread after the item in progress; items still queued are dropped.
        /// </summary>
        public void Stop()
        {
            lock (m_Queue)
            {
                m_Stopping = true;
                if (QueueCounter != null)
                    QueueCounter.IncrementBy(-m_Queue.Count);
                m_Queue.Clear();
                Monitor.PulseAll(m_Queue);
            }
        }

        public void Enqueue(object state)
        {
            Enqueue(state, null);
        }

        public void Enqueue(object state, WaitCallback callback)
        {
            lock (m_Queue)
            {
                m_Queue.Enqueue(new WorkItem { State = state, Callback = callback, Queued = DateTime.UtcNow });
                if (QueueCounter != null)
                    QueueCounter.Increment();
                Monitor.Pulse(m_Queue);
            }
        }

        private void Run()
        {
            while (true)
            {
                WorkItem item;
                lock (m_Queue)
                {
                    while (m_Queue.Count == 0 && !m_Stopping)
                        Monitor.Wait(m_Queue);
                    if (m_Stopping)
                        return;
                    item = m_Queue.Dequeue();
                    if (QueueCounter != null)
                        QueueCounter.Decrement();
                }

                if (m_WarningDelay > 0)
                {
                    double waited = (DateTime.UtcNow - item.Queued).TotalMilliseconds;
                    if (waited > m_WarningDelay)
                        Report(string.Format("Item processed after waiting {0:0} ms", waited), MonitoringLevel.Warning);
                }

                WaitCallback callback = item.Callback ?? m_Callback;
                if (callback == null)
                    continue;
                try
                {
                    callback(item.State);
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Report(ex.ToString(), MonitoringLevel.Error);
                }
            }
        }

        private void Report(string text, MonitoringLevel level)
        {
            if (Monitoring != null)
                Monitoring.Log(text, m_Name, level);
            else
                System.Diagnostics.Trace.WriteLine(text, m_Name);
        }
    }
}
