using System;
using System.Collections.Generic;
using System.Threading;

namespace ZalriRex.Tools.Collections
{
    /// <summary>
    /// Called with the state given to <see cref="AsyncExecutionTimer.Add"/> when its delay ends.
    /// </summary>
    public delegate void AsyncExecutionTimeoutDelegate(object state);

    /// <summary>
    /// Runs callbacks on the thread pool after a delay. A timer added with a key can be removed
    /// or postponed through that key until it fires; a timer added without key (null) cannot.
    /// </summary>
    public class AsyncExecutionTimer
    {
        public static readonly AsyncExecutionTimer Global = new AsyncExecutionTimer();

        private class Entry
        {
            public string Key;
            public object State;
            public AsyncExecutionTimeoutDelegate Callback;
            public Timer Timer;
        }

        // Pending entries by key; m_Pending also keeps keyless timers referenced until they fire.
        private readonly Dictionary<string, Entry> m_Keyed = new Dictionary<string, Entry>();
        private readonly HashSet<Entry> m_Pending = new HashSet<Entry>();

        /// <summary>
        /// Calls callback(state) after delay ms. A key already pending is replaced.
        /// </summary>
        public void Add(string key, object state, int delay, AsyncExecutionTimeoutDelegate callback)
        {
            Entry entry = new Entry { Key = key, State = state, Callback = callback };
            lock (m_Pending)
            {
                Entry old;
                if (key != null && m_Keyed.TryGetValue(key, out old))
                    Discard(old);
                if (key != null)
                    m_Keyed[key] = entry;
                m_Pending.Add(entry);
                entry.Timer = new Timer(Fire, entry, Math.Max(0, delay), Timeout.Infinite);
            }
        }

        /// <summary>
        /// Cancels the timer of the key and returns its state; null when no such timer is pending
        /// (unknown key, or already fired).
        /// </summary>
        public object Remove(string key)
        {
            lock (m_Pending)
            {
                Entry entry;
                if (key == null || !m_Keyed.TryGetValue(key, out entry))
                    return null;
                Discard(entry);
                return entry.State;
            }
        }

        /// <summary>
        /// Restarts the timer of the key with a new delay; false when no such timer is pending.
        /// </summary>
        public bool Set(string key, int delay)
        {
            lock (m_Pending)
            {
                Entry entry;
                if (key == null || !m_Keyed.TryGetValue(key, out entry))
                    return false;
                entry.Timer.Change(Math.Max(0, delay), Timeout.Infinite);
                return true;
            }
        }

        private void Discard(Entry entry)
        {
            entry.Timer.Dispose();
            m_Pending.Remove(entry);
            if (entry.Key != null)
                m_Keyed.Remove(entry.Key);
        }

        private void Fire(object state)
        {
            Entry entry = (Entry)state;
            lock (m_Pending)
            {
                // Removed or replaced meanwhile.
                if (!m_Pending.Contains(entry))
                    return;
                Discard(entry);
            }
            try
            {
                entry.Callback(entry.State);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString(), "AsyncExecutionTimer");
            }
        }
    }
}
