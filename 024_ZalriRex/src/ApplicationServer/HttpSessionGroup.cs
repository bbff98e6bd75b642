using System;
using System.Collections.Generic;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// The sessions sharing one session key, by session id
    /// </summary>
    public class HttpSessionGroup
    {
        private readonly string m_SessionKey;
        private readonly HttpSessionMaster m_Master;
        private readonly Dictionary<string, HttpSession> m_Sessions = new Dictionary<string, HttpSession>();

        internal HttpSessionGroup(string sessionKey, HttpSessionMaster master)
        {
            m_SessionKey = sessionKey;
            m_Master = master;
        }

        /// <summary>
        /// The live session with this id, null if none
        /// </summary>
        public IHttpSession this[string sessionID]
        {
            get
            {
                lock (m_Sessions)
                {
                    HttpSession session;
                    if (sessionID != null && m_Sessions.TryGetValue(sessionID, out session) && !session.Expired) return session;
                    return null;
                }
            }
        }

        /// <summary>
        /// Opens a session for a request (reusing the id it asked for, if any)
        /// </summary>
        public IHttpSession NewSession(IHttpRequest request)
        {
            string id = string.IsNullOrEmpty(request.SessionID) ? Guid.NewGuid().ToString("N") : request.SessionID;
            HttpSession session = new HttpSession(id, m_SessionKey, request, m_Master.MaxEventsQueueLength);
            HttpSession old;
            lock (m_Sessions)
            {
                m_Sessions.TryGetValue(id, out old);
                m_Sessions[id] = session;
            }
            if (old != null) old.Dispose();
            return session;
        }

        /// <summary>
        /// Answers timed out event requests, closes and drops expired sessions
        /// </summary>
        internal void Check()
        {
            List<HttpSession> sessions;
            lock (m_Sessions)
            {
                sessions = new List<HttpSession>(m_Sessions.Values);
            }
            foreach (HttpSession session in sessions)
            {
                try
                {
                    if (session.Expired)
                    {
                        lock (m_Sessions)
                        {
                            HttpSession current;
                            if (m_Sessions.TryGetValue(session.SessionID, out current) && current == session) m_Sessions.Remove(session.SessionID);
                        }
                        session.Dispose();
                    }
                    else
                    {
                        session.DeliverEvents();
                    }
                }
                catch (Exception e)
                {
                    BaseApplication.Monitoring.Log(e);
                }
            }
        }
    }
}
