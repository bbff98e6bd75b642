using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriRex.Admin
{
    /// <summary>
    /// Admin objects of the agent's client: skills and languages, the numbering plan, the
    /// attachments and predefined texts of the campaigns, the address books
    /// </summary>
    public partial class AdminAccess
    {
        private Dictionary<string, Skill> m_Skills = new Dictionary<string, Skill>(StringComparer.OrdinalIgnoreCase);
        private List<NumberingPlanEntry> m_NumberingPlanEntries = new List<NumberingPlanEntry>();
        internal List<Attachment> m_Attachments = new List<Attachment>();
        internal List<PredefinedText> m_PredefinedTexts = new List<PredefinedText>();
        private List<AddressBookEntry> m_AddressBookEntries = new List<AddressBookEntry>();
        private List<AddressBookSettings> m_AddressBookSettings = new List<AddressBookSettings>();

        /// <summary>
        /// Reads the tables of the agent's client; called by LoadDetails
        /// </summary>
        private void LoadClientItems(bool notify)
        {
            Load(m_Skills, notify, null, null, null);
            m_NumberingPlanEntries = LoadAll(m_NumberingPlanEntries);
            m_Attachments = LoadAll(m_Attachments);
            m_PredefinedTexts = LoadAll(m_PredefinedTexts);
            m_AddressBookEntries = LoadAll(m_AddressBookEntries);
            m_AddressBookSettings = LoadAll(m_AddressBookSettings);
        }

        /// <summary>
        /// The skill (or language) of an id
        /// </summary>
        public Skill GetSkill(string id) { lock (m_Lock) return Get(m_Skills, id); }

        public NumberingPlanEntry[] NumberingPlanEntries { get { lock (m_Lock) return m_NumberingPlanEntries.ToArray(); } }

        internal List<T> GetCampaignItems<T>(List<T> items, Func<T, string> campaignId, string id)
        {
            lock (m_Lock)
                return items.FindAll(i => string.Equals(campaignId(i), id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The agents sharing a team with an agent, the agent left out
        /// </summary>
        public Agent[] GetCoworkers(string agentId)
        {
            Agent agent = GetAgent(agentId);
            if (agent == null)
                return new Agent[0];
            List<string> teams = agent.AgentTeams.ConvertAll(t => t.TeamId);
            if (!string.IsNullOrEmpty(agent.TeamId))
                teams.Add(agent.TeamId);
            List<Agent> coworkers = new List<Agent>();
            foreach (string team in teams)
            {
                foreach (Agent a in GetAgentsInTeam(team))
                {
                    if (!string.Equals(a.Id, agent.Id, StringComparison.OrdinalIgnoreCase) && !coworkers.Contains(a))
                        coworkers.Add(a);
                }
            }
            return coworkers.ToArray();
        }

        /// <summary>
        /// The entries of the address book given to the last qualification of the contact, else
        /// to its activity, else to the agent, else to one of his teams, kept for the goal; null
        /// when none has one. suggestActive: the agent may type other destinations (Action 0);
        /// lastContactStatusNotOpened: the contact got no qualification yet (or there is no
        /// contact), so the logged-in coworkers are offered too.
        /// </summary>
        public IEnumerable<AddressBookEntry> GetAddressBookEntries(string agentId, IEnumerable<string> teams, string activityId, string lastQualification, AddressBookGoal goal, out bool lastContactStatusNotOpened, out bool suggestActive)
        {
            lastContactStatusNotOpened = string.IsNullOrEmpty(lastQualification);
            suggestActive = true;
            List<string> owners = new List<string> { lastQualification, activityId, agentId };
            if (teams != null)
                owners.AddRange(teams);
            lock (m_Lock)
            {
                foreach (string owner in owners)
                {
                    if (string.IsNullOrEmpty(owner))
                        continue;
                    AddressBookSettings settings = m_AddressBookSettings.Find(s => string.Equals(s.OwnerId, owner, StringComparison.OrdinalIgnoreCase));
                    if (settings == null)
                        continue;
                    suggestActive = settings.Action == 0;
                    return m_AddressBookEntries.FindAll(e => string.Equals(e.AddressBookId, settings.AddressBookId, StringComparison.OrdinalIgnoreCase)
                        && (e.Goals == 0 || (e.Goals & (int)goal) != 0));
                }
            }
            return null;
        }
    }
}
