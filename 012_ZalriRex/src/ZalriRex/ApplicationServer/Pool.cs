using System;
using System.Collections.Generic;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// A pool of reusable objects: Pop takes a free one or builds a new one, Push gives one back.
    /// The optional counters follow the allocations, the free items and the pushes and pops.
    /// </summary>
    public class Pool<T> where T : class, new()
    {
        private readonly Stack<T> m_Free = new Stack<T>();

        public ZalriRex.Tools.Diagnostics.PerformanceCounter AllocatedItemsCounter { get; set; }
        public ZalriRex.Tools.Diagnostics.PerformanceCounter FreeItemsCounter { get; set; }
        public ZalriRex.Tools.Diagnostics.PerformanceCounter PushCounter { get; set; }
        public ZalriRex.Tools.Diagnostics.PerformanceCounter PopCounter { get; set; }

        public T Pop()
        {
            if (PopCounter != null)
                PopCounter.Increment();
            lock (m_Free)
            {
                if (m_Free.Count > 0)
                {
                    if (FreeItemsCounter != null)
                        FreeItemsCounter.Decrement();
                    return m_Free.Pop();
                }
            }
            if (AllocatedItemsCounter != null)
                AllocatedItemsCounter.Increment();
            return new T();
        }

        public void Push(T item)
        {
            if (item == null)
                return;
            if (PushCounter != null)
                PushCounter.Increment();
            lock (m_Free)
                m_Free.Push(item);
            if (FreeItemsCounter != null)
                FreeItemsCounter.Increment();
        }
    }
}
