using System.Collections.Generic;
using Belnolia.Applications.AgentExtensions;
using ZalriRex.ApplicationServer;

namespace Belnolia.Client
{
    /// <summary>
    /// The contacts an agent's session handles now; the sessions handling a contact are found
    /// from its id across all the lists
    /// </summary>
    public class ContactsList : List<ContactInfo>
    {
        private static Dictionary<string, List<IHttpSession>> s_Sessions = new Dictionary<string, List<IHttpSession>>();

        public ContactsList(IHttpSession ownerSession, IAgentInfo owner)
        {
            OwnerSession = ownerSession;
            Owner = owner;
        }

        public IHttpSession OwnerSession { get; private set; }

        public IAgentInfo Owner { get; private set; }

        /// <summary>
        /// The contact of that id, null when the agent has none
        /// </summary>
        public ContactInfo Find(string contactId)
        {
            return Find(c => c.Id == contactId);
        }

        public new void Add(ContactInfo contact)
        {
            base.Add(contact);
            lock (s_Sessions)
            {
                List<IHttpSession> sessions;
                if (!s_Sessions.TryGetValue(contact.Id, out sessions))
                    s_Sessions.Add(contact.Id, sessions = new List<IHttpSession>());
                if (!sessions.Contains(OwnerSession))
                    sessions.Add(OwnerSession);
            }
        }

        public new bool Remove(ContactInfo contact)
        {
            if (!base.Remove(contact))
                return false;
            Unregister(contact);
            return true;
        }

        public new void Clear()
        {
            foreach (ContactInfo contact in this)
                Unregister(contact);
            base.Clear();
        }

        private void Unregister(ContactInfo contact)
        {
            lock (s_Sessions)
            {
                List<IHttpSession> sessions;
                if (s_Sessions.TryGetValue(contact.Id, out sessions) && sessions.Remove(OwnerSession) && sessions.Count == 0)
                    s_Sessions.Remove(contact.Id);
            }
        }

        /// <summary>
        /// The sessions whose agents handle the contact (empty when none does)
        /// </summary>
        public static List<IHttpSession> GetAssociatedSession(string contactId)
        {
            lock (s_Sessions)
            {
                List<IHttpSession> sessions;
                return s_Sessions.TryGetValue(contactId, out sessions) ? new List<IHttpSession>(sessions) : new List<IHttpSession>();
            }
        }
    }
}
