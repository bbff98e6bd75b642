using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using ZalriRex.Data;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Admin
{
    /// <summary>
    /// Access to the admin objects: loaded from the admin database through DataManager (the
    /// tables their DB attributes map), kept in memory, and reloaded periodically, each change
    /// raising its Added/Updated/Deleted event
    /// </summary>
    public partial class AdminAccess
    {
        private const string LogCategory = "AdminAccess";

        private DBConnectionProperties m_ConnectionProperties;
        private object m_Lock = new object();
        private Timer m_RefreshTimer = null;
        private int m_RefreshInterval = 60000;
        private bool m_Initialized = false;

        private Dictionary<string, Agent> m_Agents = new Dictionary<string, Agent>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Team> m_Teams = new Dictionary<string, Team>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Queue> m_Queues = new Dictionary<string, Queue>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Campaign> m_Campaigns = new Dictionary<string, Campaign>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, InboundActivity> m_InboundActivities = new Dictionary<string, InboundActivity>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, OutboundActivity> m_OutboundActivities = new Dictionary<string, OutboundActivity>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Qualification> m_Qualifications = new Dictionary<string, Qualification>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Pause> m_Pauses = new Dictionary<string, Pause>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Phone> m_Phones = new Dictionary<string, Phone>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Resource> m_Resources = new Dictionary<string, Resource>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Setting> m_Settings = new Dictionary<string, Setting>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Prompt> m_Prompts = new Dictionary<string, Prompt>(StringComparer.OrdinalIgnoreCase);

        public event InitializedDelegate InitializedEvent;
        public event AgentTeamChangedDelegate AgentTeamChangedEvent;
        public event AgentAddedDelegate AgentAddedEvent;
        public event AgentDeletedDelegate AgentDeletedEvent;
        public event AgentUpdatedDelegate AgentUpdatedEvent;
        public event TeamAddedDelegate TeamAddedEvent;
        public event TeamDeletedDelegate TeamDeletedEvent;
        public event TeamUpdatedDelegate TeamUpdatedEvent;
        public event QueueAddedDelegate QueueAddedEvent;
        public event QueueDeletedDelegate QueueDeletedEvent;
        public event QueueUpdatedDelegate QueueUpdatedEvent;
        public event CampaignAddedDelegate CampaignAddedEvent;
        public event CampaignDeletedDelegate CampaignDeletedEvent;
        public event CampaignUpdatedDelegate CampaignUpdatedEvent;
        public event InboundActivityAddedDelegate InboundActivityAddedEvent;
        public event InboundActivityDeletedDelegate InboundActivityDeletedEvent;
        public event InboundActivityUpdatedDelegate InboundActivityUpdatedEvent;
        public event OutboundActivityAddedDelegate OutboundActivityAddedEvent;
        public event OutboundActivityDeletedDelegate OutboundActivityDeletedEvent;
        public event OutboundActivityUpdatedDelegate OutboundActivityUpdatedEvent;
        public event QualificationAddedDelegate QualificationAddedEvent;
        public event QualificationDeletedDelegate QualificationDeletedEvent;
        public event QualificationUpdatedDelegate QualificationUpdatedEvent;
        public event PhoneAddedDelegate PhoneAddedEvent;
        public event PhoneDeletedDelegate PhoneDeletedEvent;
        public event PhoneUpdatedDelegate PhoneUpdatedEvent;
        public event ResourceAddedDelegate ResourceAddedEvent;
        public event ResourceDeletedDelegate ResourceDeletedEvent;
        public event ResourceUpdatedDelegate ResourceUpdatedEvent;
        public event SettingAddedDelegate SettingAddedEvent;
        public event SettingDeletedDelegate SettingDeletedEvent;
        public event SettingUpdatedDelegate SettingUpdatedEvent;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionProperties">Connection to the admin database</param>
        public AdminAccess(DBConnectionProperties connectionProperties)
        {
            m_ConnectionProperties = connectionProperties;
        }

        /// <summary>
        /// Loads the admin database
        /// </summary>
        /// <param name="synchronous">Load before returning, else on a pool thread</param>
        /// <param name="refresh">Reload periodically, raising the change events</param>
        public void Start(bool synchronous, bool refresh = true)
        {
            if (synchronous)
                Refresh();
            else
                ThreadPool.QueueUserWorkItem(delegate { Refresh(); });

            if (refresh)
                m_RefreshTimer = new Timer(delegate { Refresh(); }, null, m_RefreshInterval, m_RefreshInterval);
        }

        /// <summary>
        /// Reads every admin table and applies the differences to the objects held; the first
        /// load raises InitializedEvent instead of the Added events
        /// </summary>
        public void Refresh()
        {
            lock (m_Lock)
            {
                bool notify = m_Initialized;
                Load(m_Teams, notify, a => TeamAddedEvent?.Invoke(a), d => TeamDeletedEvent?.Invoke(d), (p, c) => TeamUpdatedEvent?.Invoke(p, c));
                Load(m_Agents, notify, a => AgentAddedEvent?.Invoke(a), d => AgentDeletedEvent?.Invoke(d), (p, c) =>
                {
                    AgentUpdatedEvent?.Invoke(p, c);
                    if (!string.Equals(p.TeamId, c.TeamId))
                        AgentTeamChangedEvent?.Invoke(p, c);
                });
                Load(m_Campaigns, notify, a => CampaignAddedEvent?.Invoke(a), d => CampaignDeletedEvent?.Invoke(d), (p, c) => CampaignUpdatedEvent?.Invoke(p, c));
                Load(m_Queues, notify, a => QueueAddedEvent?.Invoke(a), d => QueueDeletedEvent?.Invoke(d), (p, c) => QueueUpdatedEvent?.Invoke(p, c));
                Load(m_InboundActivities, notify, a => InboundActivityAddedEvent?.Invoke(a), d => InboundActivityDeletedEvent?.Invoke(d), (p, c) => InboundActivityUpdatedEvent?.Invoke(p, c));
                Load(m_OutboundActivities, notify, a => OutboundActivityAddedEvent?.Invoke(a), d => OutboundActivityDeletedEvent?.Invoke(d), (p, c) => OutboundActivityUpdatedEvent?.Invoke(p, c));
                Load(m_Qualifications, notify, a => QualificationAddedEvent?.Invoke(a), d => QualificationDeletedEvent?.Invoke(d), (p, c) => QualificationUpdatedEvent?.Invoke(p, c));
                Load(m_Phones, notify, a => PhoneAddedEvent?.Invoke(a), d => PhoneDeletedEvent?.Invoke(d), (p, c) => PhoneUpdatedEvent?.Invoke(p, c));
                Load(m_Resources, notify, a => ResourceAddedEvent?.Invoke(a), d => ResourceDeletedEvent?.Invoke(d), (p, c) => ResourceUpdatedEvent?.Invoke(p, c));
                Load(m_Settings, notify, a => SettingAddedEvent?.Invoke(a), d => SettingDeletedEvent?.Invoke(d), (p, c) => SettingUpdatedEvent?.Invoke(p, c));
                Load(m_Pauses, notify, null, null, null);
                Load(m_Prompts, notify, null, null, null);
                LoadDetails(notify);

                if (!m_Initialized)
                {
                    m_Initialized = true;
                    InitializedEvent?.Invoke();
                }
            }
        }

        /// <summary>
        /// Reads the table of T; a failed read leaves the objects held as they are
        /// </summary>
        private void Load<T>(Dictionary<string, T> current, bool notify, Action<T> added, Action<T> deleted, Action<T, T> updated) where T : class
        {
            DataManager manager = new DataManager(DatabasePurpose.All, null, m_ConnectionProperties, typeof(T));
            object[] rows = manager.CreateRetrieveManager().Execute();
            if (manager.ErrorHasOccured)
            {
                DataManager.Monitoring.Log(string.Format("{0} could not be loaded", typeof(T).Name), LogCategory, MonitoringLevel.Error);
                return;
            }
            Load(current, rows, notify, added, deleted, updated);
        }

        /// <summary>
        /// Applies the rows read to the objects held, by Id
        /// </summary>
        internal static void Load<T>(Dictionary<string, T> current, object[] rows, bool notify, Action<T> added, Action<T> deleted, Action<T, T> updated) where T : class
        {
            PropertyInfo id = typeof(T).GetProperty("Id");
            Dictionary<string, T> read = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            foreach (T row in rows)
            {
                if (row != null && id.GetValue(row, null) != null)
                    read[(string)id.GetValue(row, null)] = row;
            }

            foreach (KeyValuePair<string, T> old in new List<KeyValuePair<string, T>>(current))
            {
                if (!read.ContainsKey(old.Key))
                {
                    current.Remove(old.Key);
                    if (notify && deleted != null)
                        deleted(old.Value);
                }
            }
            foreach (KeyValuePair<string, T> item in read)
            {
                T previous;
                if (!current.TryGetValue(item.Key, out previous))
                {
                    current[item.Key] = item.Value;
                    if (notify && added != null)
                        added(item.Value);
                }
                else if (!SameFields(previous, item.Value))
                {
                    current[item.Key] = item.Value;
                    if (notify && updated != null)
                        updated(previous, item.Value);
                }
            }
        }

        /// <summary>
        /// Compares the mapped (DBSerializableField) properties of two objects
        /// </summary>
        private static bool SameFields(object a, object b)
        {
            foreach (PropertyInfo p in a.GetType().GetProperties())
            {
                if (p.IsDefined(typeof(DBSerializableFieldAttribute), true) && !object.Equals(p.GetValue(a, null), p.GetValue(b, null)))
                    return false;
            }
            return true;
        }

        private static T Get<T>(Dictionary<string, T> items, string id) where T : class
        {
            T item;
            if (id != null && items.TryGetValue(id, out item))
                return item;
            return null;
        }

        public Agent[] Agents { get { lock (m_Lock) return new List<Agent>(m_Agents.Values).ToArray(); } }
        public Team[] Teams { get { lock (m_Lock) return new List<Team>(m_Teams.Values).ToArray(); } }
        public Queue[] Queues { get { lock (m_Lock) return new List<Queue>(m_Queues.Values).ToArray(); } }
        public Campaign[] Campaigns { get { lock (m_Lock) return new List<Campaign>(m_Campaigns.Values).ToArray(); } }
        public InboundActivity[] InboundActivities { get { lock (m_Lock) return new List<InboundActivity>(m_InboundActivities.Values).ToArray(); } }
        public OutboundActivity[] OutboundActivities { get { lock (m_Lock) return new List<OutboundActivity>(m_OutboundActivities.Values).ToArray(); } }
        public Qualification[] Qualifications { get { lock (m_Lock) return new List<Qualification>(m_Qualifications.Values).ToArray(); } }
        public Phone[] Phones { get { lock (m_Lock) return new List<Phone>(m_Phones.Values).ToArray(); } }
        public Resource[] Resources { get { lock (m_Lock) return new List<Resource>(m_Resources.Values).ToArray(); } }

        /// <summary>
        /// The active agents
        /// </summary>
        public Agent[] ActiveAgents
        {
            get { return Array.FindAll(Agents, a => a.Active); }
        }

        public Agent GetAgent(string id) { lock (m_Lock) return Get(m_Agents, id); }
        public Team GetTeam(string id) { lock (m_Lock) return Get(m_Teams, id); }
        public Queue GetQueue(string id) { lock (m_Lock) return Get(m_Queues, id); }
        public Campaign GetCampaign(string id) { lock (m_Lock) return Get(m_Campaigns, id); }
        public InboundActivity GetInboundActivity(string id) { lock (m_Lock) return Get(m_InboundActivities, id); }
        public OutboundActivity GetOutboundActivity(string id) { lock (m_Lock) return Get(m_OutboundActivities, id); }
        public Qualification GetQualification(string id) { lock (m_Lock) return Get(m_Qualifications, id); }
        public Phone GetPhone(string id) { lock (m_Lock) return Get(m_Phones, id); }

        /// <summary>
        /// The inbound or outbound activity of an id
        /// </summary>
        public IActivity GetActivity(string id)
        {
            lock (m_Lock)
            {
                IActivity activity = Get(m_InboundActivities, id);
                return activity != null ? activity : Get(m_OutboundActivities, id);
            }
        }

        /// <summary>
        /// The agent of a login account (case ignored)
        /// </summary>
        public Agent GetAgentByAccount(string account)
        {
            lock (m_Lock)
            {
                foreach (Agent agent in m_Agents.Values)
                {
                    if (string.Equals(agent.Account, account, StringComparison.OrdinalIgnoreCase))
                        return agent;
                }
            }
            return null;
        }

        public Queue GetQueueByShortCode(string shortCode)
        {
            lock (m_Lock)
            {
                foreach (Queue queue in m_Queues.Values)
                {
                    if (string.Equals(queue.ShortCode, shortCode, StringComparison.OrdinalIgnoreCase))
                        return queue;
                }
            }
            return null;
        }

        public Phone GetPhoneByCode(string code)
        {
            lock (m_Lock)
            {
                foreach (Phone phone in m_Phones.Values)
                {
                    if (string.Equals(phone.Code, code, StringComparison.OrdinalIgnoreCase))
                        return phone;
                }
            }
            return null;
        }

        public Prompt GetPromptByShortCode(string shortCode)
        {
            lock (m_Lock)
            {
                foreach (Prompt prompt in m_Prompts.Values)
                {
                    if (string.Equals(prompt.ShortCode, shortCode, StringComparison.OrdinalIgnoreCase))
                        return prompt;
                }
            }
            return null;
        }

        /// <summary>
        /// The agents of a team
        /// </summary>
        public Agent[] GetAgentsInTeam(string teamId)
        {
            return Array.FindAll(Agents, a => string.Equals(a.TeamId, teamId, StringComparison.OrdinalIgnoreCase)
                || a.AgentTeams.Exists(t => string.Equals(t.TeamId, teamId, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
