using System.Collections.Generic;
using Belnolia.Applications.AgentExtensions;
using ZalriRex.ApplicationServer;

namespace Belnolia.Client
{
    /// <summary>
    /// The contacts an agent's session handles now
    /// </summary>
    public class ContactsList : List<ContactInfo>
    {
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
    }
}
