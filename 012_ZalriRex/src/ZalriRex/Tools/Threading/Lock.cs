using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace ZalriRex.Tools.Threading
{
    /// <summary>
    /// Monitor locks that remember their owner (thread, reason, time and, while KeepStackTrace is
    /// set, the stack of the call that took them), so a suspected deadlock can be reported.
    /// </summary>
    public static class Lock
    {
        private class Owner
        {
            public Thread Thread;
            public string Reason;
            public DateTime Since;
            public string StackTrace;
            public int Count;
        }

        private class ReferenceComparer : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object x, object y) { return ReferenceEquals(x, y); }
            int IEqualityComparer<object>.GetHashCode(object obj) { return RuntimeHelpers.GetHashCode(obj); }
        }

        private static readonly Dictionary<object, Owner> m_Owners = new Dictionary<object, Owner>(new ReferenceComparer());

        public static bool KeepStackTrace { get; set; }

        /// <summary>
        /// Enters the monitor of obj within timeout ms; returns false if it could not.
        /// </summary>
        public static bool TryEnter(object obj, string reason, int timeout)
        {
            if (!Monitor.TryEnter(obj, timeout))
                return false;
            lock (m_Owners)
            {
                Owner owner;
                if (m_Owners.TryGetValue(obj, out owner))
                    owner.Count++;
                else
                    m_Owners.Add(obj, new Owner
                    {
                        Thread = Thread.CurrentThread,
                        Reason = reason,
                        Since = DateTime.Now,
                        StackTrace = KeepStackTrace ? new StackTrace(1, false).ToString() : null,
                        Count = 1
                    });
            }
            return true;
        }

        public static void Leave(object obj)
        {
            lock (m_Owners)
            {
                Owner owner;
                if (m_Owners.TryGetValue(obj, out owner) && --owner.Count == 0)
                    m_Owners.Remove(obj);
            }
            Monitor.Exit(obj);
        }

        /// <summary>
        /// Describes the current owner of obj's lock.
        /// </summary>
        public static string GetLockOwnerStackString(object obj)
        {
            lock (m_Owners)
            {
                Owner owner;
                if (!m_Owners.TryGetValue(obj, out owner))
                    return "Lock not held";
                return Describe(owner);
            }
        }

        /// <summary>
        /// Describes every lock currently held; the lock on obj is marked.
        /// </summary>
        public static string GetAllLockString(object obj)
        {
            StringBuilder sb = new StringBuilder();
            lock (m_Owners)
            {
                foreach (KeyValuePair<object, Owner> pair in m_Owners)
                {
                    sb.Append(ReferenceEquals(pair.Key, obj) ? "* " : "  ");
                    sb.Append(pair.Key.GetType().FullName).Append(": ");
                    sb.AppendLine(Describe(pair.Value));
                }
            }
            return sb.ToString();
        }

        private static string Describe(Owner owner)
        {
            return string.Format("held by thread {0} ({1}) since {2:HH:mm:ss.fff} for '{3}', depth {4}{5}",
                owner.Thread.ManagedThreadId, owner.Thread.Name, owner.Since, owner.Reason, owner.Count,
                owner.StackTrace == null ? "" : Environment.NewLine + owner.StackTrace);
        }
    }
}
