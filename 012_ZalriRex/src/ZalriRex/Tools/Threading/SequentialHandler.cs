using System;
using System.Collections.Generic;
using System.Threading;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Tools.Threading
{
    /// <summary>
    /// A pool of background threads, started with the handler, processing queued items. Items
    /// enqueued with the same key are processed one after the other in their queue order; items
    /// with different keys, or without a key, run in parallel.
    /// </summary>
    public class SequentialHandler
    {
        private class Entry
        {
            public object State;
            public WaitCallback Callback;
        }

        /// <summary>
        /// The items of one key (or a single item without key) waiting to run.
        /// </summary>
        private class Sequence
        {
            public object Key;
            public readonly Queue<Entry> Items = new Queue<Entry>();
        }

        private readonly Queue<Sequence> m_Ready = new Queue<Sequence>();
        private readonly Dictionary<object, Sequence> m_Keys = new Dictionary<object, Sequence>();
        private readonly WaitCallback m_Callback;
        private readonly string m_Name;

        public SequentialHandler(int threads, string name, WaitCallback callback, ThreadPriority priority)
        {
            m_Callback = callback;
            m_Name = name;
            for (int i = 0; i < Math.Max(1, threads); i++)
            {
                Thread thread = new Thread(Run);
                thread.Name = name + " #" + (i + 1);
                thread.Priority = priority;
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>
        /// Follows the number of queued items when set.
        /// </summary>
        public ZalriRex.Tools.Diagnostics.PerformanceCounter QueueCounter { get; set; }

        /// <summary>
        /// Follows the number of threads busy processing when set.
        /// </summary>
        public ZalriRex.Tools.Diagnostics.PerformanceCounter ThreadsCounter { get; set; }

        /// <summary>
        /// Counts every item processed when set.
        /// </summary>
        public ZalriRex.Tools.Diagnostics.PerformanceCounter ProcessingCounter { get; set; }

        public void Enqueue(object state)
        {
            Enqueue(state, null, null);
        }

        public void Enqueue(object state, object key)
        {
            Enqueue(state, key, null);
        }

        public void Enqueue(object state, object key, WaitCallback callback)
        {
            Entry entry = new Entry { State = state, Callback = callback };
            lock (m_Ready)
            {
                Sequence sequence;
                if (key != null && m_Keys.TryGetValue(key, out sequence))
                {
                    // Already queued or running: it is queued again when its current item ends.
                    sequence.Items.Enqueue(entry);
                }
                else
                {
                    sequence = new Sequence { Key = key };
                    sequence.Items.Enqueue(entry);
                    if (key != null)
                        m_Keys.Add(key, sequence);
                    m_Ready.Enqueue(sequence);
                    Monitor.Pulse(m_Ready);
                }
                if (QueueCounter != null)
                    QueueCounter.Increment();
            }
        }

        private void Run()
        {
            while (true)
            {
                Sequence sequence;
                Entry entry;
                lock (m_Ready)
                {
                    while (m_Ready.Count == 0)
                        Monitor.Wait(m_Ready);
                    sequence = m_Ready.Dequeue();
                    entry = sequence.Items.Peek();
                    if (QueueCounter != null)
                        QueueCounter.Decrement();
                }

                Process(entry);

                lock (m_Ready)
                {
                    sequence.Items.Dequeue();
                    if (sequence.Items.Count > 0)
                    {
                        m_Ready.Enqueue(sequence);
                        Monitor.Pulse(m_Ready);
                    }
                    else if (sequence.Key != null)
                        m_Keys.Remove(sequence.Key);
                }
            }
        }

        private void Process(Entry entry)
        {
            if (ThreadsCounter != null)
                ThreadsCounter.Increment();
            try
            {
                WaitCallback callback = entry.Callback ?? m_Callback;
                if (callback != null)
                    callback(entry.State);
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
            finally
            {
                if (ThreadsCounter != null)
                    ThreadsCounter.Decrement();
            }
        }
    }
}
