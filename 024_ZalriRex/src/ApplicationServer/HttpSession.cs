using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Session of an HTTP client: named values, and the events queued for the client's event
    /// requests (long polls on /&lt;app&gt;/__events). Created and expired by its
    /// <see cref="HttpSessionMaster"/>.
    /// </summary>
    public class HttpSession : IHttpSession
    {
        private static readonly TimeSpan DefaultTimeout = new TimeSpan(0, 20, 0);

        private readonly string m_SessionID;
        private readonly string m_SessionGroup;
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly List<IHttpSessionEvent> m_Events = new List<IHttpSessionEvent>();
        private ulong m_FirstSequence = 1;
        private readonly int m_MaxEventsQueueLength;
        private int m_LockCount = 0;
        private int m_LockedFrom = -1;
        private IHttpRequest m_EventRequest;
        private HttpSessionEventCallback m_EventCallback;
        private DateTime m_EventRequestExpiry;
        private TimeSpan m_Timeout;
        private DateTime m_LastAccess = DateTime.UtcNow;
        private bool m_Closed = false;

        public HttpSession(string sessionID, string sessionGroup, IHttpRequest request, int maxEventsQueueLength)
        {
            m_SessionID = sessionID;
            m_SessionGroup = sessionGroup;
            m_MaxEventsQueueLength = maxEventsQueueLength;
            m_Timeout = DefaultTimeout;
            IsNewSession = true;
            IHttpHeader agent = request == null ? null : request.Headers["user-agent"];
            Browser = new BrowserType(agent == null ? null : agent.Value);
        }

        public BrowserType Browser { get; private set; }

        public event SessionEventDelegate SessionClosed;

        public string SessionID
        {
            get { return m_SessionID; }
        }

        public string SessionGroup
        {
            get { return m_SessionGroup; }
        }

        public bool IsNewSession { get; set; }

        public TimeSpan Timeout
        {
            get { return m_Timeout; }
            set { m_Timeout = value; }
        }

        public HttpSessionEventFormat SessionEventFormat { get; set; }

        public void RefreshTimeout()
        {
            m_LastAccess = DateTime.UtcNow;
        }

        /// <summary>
        /// True once the session was closed or has not been used for its timeout
        /// </summary>
        internal bool Expired
        {
            get { return m_Closed || DateTime.UtcNow - m_LastAccess > m_Timeout; }
        }

        #region Events

        public void AddEvent(IHttpSessionEvent sessionEvent)
        {
            lock (m_Events)
            {
                if (m_Closed) return;
                string swapKey = sessionEvent is BaseSessionEvent ? ((BaseSessionEvent)sessionEvent).SwapKey : null;
                int queued = swapKey == null ? -1 : m_Events.FindIndex(e => e is BaseSessionEvent && ((BaseSessionEvent)e).SwapKey == swapKey);
                if (queued >= 0)
                {
                    m_Events[queued] = sessionEvent;
                    return;
                }
                m_Events.Add(sessionEvent);
                if (m_MaxEventsQueueLength > 0 && m_Events.Count > m_MaxEventsQueueLength)
                {
                    m_Events.RemoveAt(0);
                    m_FirstSequence++;
                    if (m_LockedFrom > 0) m_LockedFrom--;
                }
            }
            DeliverEvents();
        }

        public void LockEvents()
        {
            lock (m_Events)
            {
                if (m_LockCount++ == 0) m_LockedFrom = m_Events.Count;
            }
        }

        public void ReleaseEvents()
        {
            lock (m_Events)
            {
                if (m_LockCount > 0 && --m_LockCount == 0) m_LockedFrom = -1;
            }
            DeliverEvents();
        }

        /// <summary>
        /// Releases the events lock, writing the events queued while locked into sb (in the given
        /// format) rather than to the client's event requests
        /// </summary>
        public void ReleaseEvents(HttpSessionEventFormat format, StringBuilder sb)
        {
            lock (m_Events)
            {
                if (m_LockCount > 0 && --m_LockCount == 0)
                {
                    for (int i = m_LockedFrom; i < m_Events.Count; i++)
                    {
                        IHttpSessionEvent e = m_Events[i];
                        if (e is BaseSessionEvent)
                        {
                            ((BaseSessionEvent)e).ToStringBuilder(format, sb);
                        }
                        else
                        {
                            byte[] buffer = new byte[e.GetFormattedByteCount(format)];
                            sb.Append(Encoding.UTF8.GetString(buffer, 0, e.Format(format, buffer, 0)));
                        }
                    }
                    m_Events.RemoveRange(m_LockedFrom, m_Events.Count - m_LockedFrom);
                    m_LockedFrom = -1;
                }
            }
            DeliverEvents();
        }

        public void ClearEvents()
        {
            lock (m_Events)
            {
                m_FirstSequence += (ulong)m_Events.Count;
                m_Events.Clear();
                if (m_LockedFrom > 0) m_LockedFrom = 0;
            }
        }

        /// <summary>
        /// Holds an event request until events are queued or its timeout elapses; events numbered
        /// below startingSequence are already known by the client and dropped
        /// </summary>
        public void SetEventRequest(IHttpRequest request, ulong startingSequence, HttpSessionEventCallback callback)
        {
            request.SetAsync(true);
            IHttpRequest previous;
            HttpSessionEventCallback previousCallback;
            lock (m_Events)
            {
                while (m_Events.Count > 0 && m_FirstSequence < startingSequence && m_LockedFrom != 0)
                {
                    m_Events.RemoveAt(0);
                    m_FirstSequence++;
                    if (m_LockedFrom > 0) m_LockedFrom--;
                }
                previous = m_EventRequest;
                previousCallback = m_EventCallback;
                m_EventRequest = request;
                m_EventCallback = callback;
                m_EventRequestExpiry = DateTime.UtcNow + request.Timeout;
            }
            // Only one event request is held: an earlier one is answered without events
            if (previous != null) previousCallback(previous, null);
            DeliverEvents();
        }

        public void ClearEventRequest()
        {
            lock (m_Events)
            {
                m_EventRequest = null;
                m_EventCallback = null;
            }
        }

        /// <summary>
        /// Answers the held event request with the queued (unlocked) events, or without events
        /// once it timed out
        /// </summary>
        internal void DeliverEvents()
        {
            IHttpRequest request;
            HttpSessionEventCallback callback;
            IHttpSessionEvent[] events = null;
            lock (m_Events)
            {
                request = m_EventRequest;
                callback = m_EventCallback;
                if (request == null) return;
                int count = m_LockedFrom >= 0 ? m_LockedFrom : m_Events.Count;
                if (count > 0)
                {
                    events = m_Events.GetRange(0, count).ToArray();
                    m_Events.RemoveRange(0, count);
                    m_FirstSequence += (ulong)count;
                    if (m_LockedFrom > 0) m_LockedFrom = 0;
                }
                else if (DateTime.UtcNow < m_EventRequestExpiry && !m_Closed)
                {
                    return;
                }
                m_EventRequest = null;
                m_EventCallback = null;
            }
            callback(request, events);
        }

        public void Dispose()
        {
            lock (m_Events)
            {
                if (m_Closed) return;
                m_Closed = true;
            }
            DeliverEvents();
            SessionEventDelegate closed = SessionClosed;
            if (closed != null) closed(this);
        }

        #endregion

        #region IDictionary<string, object>

        /// <summary>
        /// The value named key, null if none
        /// </summary>
        public object this[string key]
        {
            get
            {
                lock (m_Values)
                {
                    object value;
                    m_Values.TryGetValue(key, out value);
                    return value;
                }
            }
            set
            {
                lock (m_Values) m_Values[key] = value;
            }
        }

        public ICollection<string> Keys
        {
            get { lock (m_Values) return new List<string>(m_Values.Keys); }
        }

        public ICollection<object> Values
        {
            get { lock (m_Values) return new List<object>(m_Values.Values); }
        }

        public int Count
        {
            get { lock (m_Values) return m_Values.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public void Add(string key, object value)
        {
            lock (m_Values) m_Values.Add(key, value);
        }

        public void Add(KeyValuePair<string, object> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            lock (m_Values) m_Values.Clear();
        }

        public bool Contains(KeyValuePair<string, object> item)
        {
            lock (m_Values) return ((ICollection<KeyValuePair<string, object>>)m_Values).Contains(item);
        }

        public bool ContainsKey(string key)
        {
            lock (m_Values) return m_Values.ContainsKey(key);
        }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex)
        {
            lock (m_Values) ((ICollection<KeyValuePair<string, object>>)m_Values).CopyTo(array, arrayIndex);
        }

        public bool Remove(string key)
        {
            lock (m_Values) return m_Values.Remove(key);
        }

        public bool Remove(KeyValuePair<string, object> item)
        {
            lock (m_Values) return ((ICollection<KeyValuePair<string, object>>)m_Values).Remove(item);
        }

        public bool TryGetValue(string key, out object value)
        {
            lock (m_Values) return m_Values.TryGetValue(key, out value);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            lock (m_Values) return new List<KeyValuePair<string, object>>(m_Values).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
