using System.Collections.Generic;
using System.Threading;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Session master of the HTTP domains (sessiontype="ZalriRex.ApplicationServer.HttpSessionMaster, CRAppServer"):
    /// each second it answers the event requests that timed out and closes the expired sessions
    /// </summary>
    public class HttpSessionMaster : ISessionMaster2
    {
        private readonly Dictionary<string, HttpSessionGroup> m_Groups = new Dictionary<string, HttpSessionGroup>(System.StringComparer.OrdinalIgnoreCase);
        private readonly Timer m_Timer;

        public HttpSessionMaster()
        {
            MaxEventsQueueLength = 10000;
            m_Timer = new Timer(OnTimer, null, 1000, 1000);
        }

        public int MaxEventsQueueLength { get; set; }

        public HttpSessionGroup this[string sessionKey]
        {
            get
            {
                lock (m_Groups)
                {
                    HttpSessionGroup group;
                    if (!m_Groups.TryGetValue(sessionKey, out group))
                    {
                        group = new HttpSessionGroup(sessionKey, this);
                        m_Groups.Add(sessionKey, group);
                    }
                    return group;
                }
            }
        }

        private void OnTimer(object state)
        {
            List<HttpSessionGroup> groups;
            lock (m_Groups)
            {
                groups = new List<HttpSessionGroup>(m_Groups.Values);
            }
            foreach (HttpSessionGroup group in groups) group.Check();
        }
    }
}
