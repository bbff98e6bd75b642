using System;
using System.Collections.Generic;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// The domains of the server by id; a domain is created the first time its settings ask for it
    /// </summary>
    public static class Domains
    {
        private static readonly Dictionary<string, IDomain> m_Domains = new Dictionary<string, IDomain>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gets a domain, creating it as an instance of domainType (built with the domain id) if
        /// there is none yet
        /// </summary>
        public static IDomain GetDomain(string domainId, Type domainType)
        {
            lock (m_Domains)
            {
                IDomain domain;
                if (!m_Domains.TryGetValue(domainId, out domain))
                {
                    domain = Activator.CreateInstance(domainType, domainId) as IDomain;
                    if (domain != null) m_Domains.Add(domainId, domain);
                }
                return domain;
            }
        }

        /// <summary>
        /// Gets a domain, creating it if there is none yet and create is set
        /// </summary>
        public static IDomain GetDomain(string domainId, bool create)
        {
            lock (m_Domains)
            {
                IDomain domain;
                if (!m_Domains.TryGetValue(domainId, out domain) && create)
                {
                    domain = new Domain(domainId);
                    m_Domains.Add(domainId, domain);
                }
                return domain;
            }
        }

        /// <summary>
        /// A domain holding its shared objects by name
        /// </summary>
        private class Domain : MarshalByRefObject, IDomain
        {
            private readonly string m_DomainId;
            private readonly Dictionary<string, object> m_Objects = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            public Domain(string domainId)
            {
                m_DomainId = domainId;
            }

            public string DomainId
            {
                get { return m_DomainId; }
            }

            /// <summary>
            /// The object shared under key, null if none
            /// </summary>
            public object this[string key]
            {
                get
                {
                    lock (m_Objects)
                    {
                        object value;
                        m_Objects.TryGetValue(key, out value);
                        return value;
                    }
                }
                set
                {
                    lock (m_Objects)
                    {
                        m_Objects[key] = value;
                    }
                }
            }

            /// <summary>
            /// Shares an object under key (replacing the one shared before, as an application
            /// reloaded adds itself again)
            /// </summary>
            public void Add(string key, object value)
            {
                lock (m_Objects)
                {
                    m_Objects[key] = value;
                }
            }
        }
    }
}
