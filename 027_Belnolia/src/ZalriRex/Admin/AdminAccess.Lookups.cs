using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ZalriRex.Data;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Admin
{
    public delegate void AppointmentsContextAddedDelegate(AppointmentsContext added);
    public delegate void AppointmentsContextUpdatedDelegate(AppointmentsContext previous, AppointmentsContext current);
    public delegate void DialingGroupComputationNeededDelegate();
    public delegate string CanonicalFormaterDelegate(string uri);

    /// <summary>
    /// The admin objects that hang on the main ones (team memberships, cross points, closed
    /// actions, plannings, numbering, carriers, appointments…), the admin settings, and the
    /// rights of the supervisors
    /// </summary>
    public partial class AdminAccess
    {
        private Dictionary<string, Preprocessor> m_Preprocessors = new Dictionary<string, Preprocessor>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Location> m_Locations = new Dictionary<string, Location>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Carrier> m_Carriers = new Dictionary<string, Carrier>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, NumberFormat> m_NumberFormats = new Dictionary<string, NumberFormat>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Planning> m_Plannings = new Dictionary<string, Planning>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, AmdSettings> m_AmdSettings = new Dictionary<string, AmdSettings>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, CallbackRule> m_CallbackRules = new Dictionary<string, CallbackRule>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, Plugin> m_Plugins = new Dictionary<string, Plugin>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, AppointmentsContext> m_AppointmentsContexts = new Dictionary<string, AppointmentsContext>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, AppointmentsMember> m_AppointmentsMembers = new Dictionary<string, AppointmentsMember>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, AppointmentsArea> m_AppointmentsAreas = new Dictionary<string, AppointmentsArea>(StringComparer.OrdinalIgnoreCase);
        private List<NumberingRule> m_NumberingRules = new List<NumberingRule>();
        private List<LocationCost> m_LocationCosts = new List<LocationCost>();
        private List<ViewRestriction> m_ViewRestrictions = new List<ViewRestriction>();
        private List<ClosedAction> m_ClosedActions = new List<ClosedAction>();
        private List<DynamicParameterRule> m_DynamicParameterRules = new List<DynamicParameterRule>();
        // the rows read last, kept when a read fails
        private List<PlanningPeriod> m_PlanningPeriods = new List<PlanningPeriod>();
        private List<CallbackRuleAction> m_CallbackRuleActions = new List<CallbackRuleAction>();
        private List<AgentTeam> m_AgentTeams = new List<AgentTeam>();
        private List<TeamCrossPoint> m_TeamCrossPoints = new List<TeamCrossPoint>();
        private List<ResourceCarrier> m_ResourceCarriers = new List<ResourceCarrier>();
        private List<ActivityQueue> m_ActivityQueues = new List<ActivityQueue>();
        private List<ActivitySkill> m_ActivitySkills = new List<ActivitySkill>();
        private List<ActivityLanguage> m_ActivityLanguages = new List<ActivityLanguage>();
        private Dictionary<string, KeyValuePair<DateTime, ClosedAction>> m_PlanningCache = new Dictionary<string, KeyValuePair<DateTime, ClosedAction>>(StringComparer.OrdinalIgnoreCase);
        private static bool s_IsV2 = false;

        public event AppointmentsContextAddedDelegate AppointmentsContextAddedEvent;
        public event AppointmentsContextUpdatedDelegate AppointmentsContextUpdatedEvent;
        public event DialingGroupComputationNeededDelegate DialingGroupComputationNeededEvent;

        /// <summary>
        /// Turns a SIP address into its canonical form, to compare phone addresses; set by the SIP
        /// server
        /// </summary>
        public CanonicalFormaterDelegate CanonicalFormater;

        /// <summary>
        /// Reads the tables hanging on the main objects and links them to their owners
        /// </summary>
        private void LoadDetails(bool notify)
        {
            Load(m_Preprocessors, notify, null, null, null);
            Load(m_Locations, notify, null, null, null);
            Load(m_Carriers, notify, null, null, null);
            Load(m_NumberFormats, notify, null, null, null);
            Load(m_Plannings, notify, null, null, null);
            Load(m_AmdSettings, notify, null, null, null);
            Load(m_CallbackRules, notify, null, null, null);
            Load(m_Plugins, notify, null, null, null);
            Load(m_AppointmentsContexts, notify, a => AppointmentsContextAddedEvent?.Invoke(a), null, (p, c) => AppointmentsContextUpdatedEvent?.Invoke(p, c));
            Load(m_AppointmentsMembers, notify, null, null, null);
            Load(m_AppointmentsAreas, notify, null, null, null);
            m_NumberingRules = LoadAll(m_NumberingRules);
            m_NumberingRules.Sort((a, b) => a.Rank.CompareTo(b.Rank));
            m_LocationCosts = LoadAll(m_LocationCosts);
            m_ViewRestrictions = LoadAll(m_ViewRestrictions);
            m_ClosedActions = LoadAll(m_ClosedActions);
            m_DynamicParameterRules = LoadAll(m_DynamicParameterRules);
            LoadClientItems(notify);
            m_PlanningCache.Clear();

            List<PlanningPeriod> periods = m_PlanningPeriods = LoadAll(m_PlanningPeriods);
            foreach (Planning planning in m_Plannings.Values)
                planning.m_Periods = periods.FindAll(p => string.Equals(p.PlanningId, planning.Id, StringComparison.OrdinalIgnoreCase));
            List<CallbackRuleAction> ruleActions = m_CallbackRuleActions = LoadAll(m_CallbackRuleActions);
            foreach (CallbackRule rule in m_CallbackRules.Values)
            {
                rule.m_Actions = ruleActions.FindAll(a => string.Equals(a.CallbackRuleId, rule.Id, StringComparison.OrdinalIgnoreCase));
                rule.m_Actions.Sort((a, b) => a.Rank.CompareTo(b.Rank));
            }

            List<AgentTeam> agentTeams = m_AgentTeams = LoadAll(m_AgentTeams);
            foreach (AgentTeam agentTeam in agentTeams)
                agentTeam.m_Admin = this;
            foreach (Agent agent in m_Agents.Values)
                agent.AgentTeams = agentTeams.FindAll(t => string.Equals(t.AgentId, agent.Id, StringComparison.OrdinalIgnoreCase));
            List<TeamCrossPoint> crossPoints = m_TeamCrossPoints = LoadAll(m_TeamCrossPoints);
            foreach (TeamCrossPoint crossPoint in crossPoints)
                crossPoint.m_Admin = this;
            foreach (Team team in m_Teams.Values)
                team.CrossPoints = crossPoints.FindAll(c => string.Equals(c.TeamId, team.Id, StringComparison.OrdinalIgnoreCase));
            List<ResourceCarrier> resourceCarriers = m_ResourceCarriers = LoadAll(m_ResourceCarriers);
            foreach (Resource resource in m_Resources.Values)
                resource.Carriers = resourceCarriers.FindAll(c => string.Equals(c.ResourceId, resource.Id, StringComparison.OrdinalIgnoreCase));

            List<ActivityQueue> activityQueues = m_ActivityQueues = LoadAll(m_ActivityQueues);
            List<ActivitySkill> activitySkills = m_ActivitySkills = LoadAll(m_ActivitySkills);
            List<ActivityLanguage> activityLanguages = m_ActivityLanguages = LoadAll(m_ActivityLanguages);
            foreach (InboundActivity activity in m_InboundActivities.Values)
            {
                activity.m_Admin = this;
                string id = activity.Id;
                activity.ClosedActions = m_ClosedActions.FindAll(a => string.Equals(a.ActivityId, id, StringComparison.OrdinalIgnoreCase));
                activity.ActivityQueues = activityQueues.FindAll(a => string.Equals(a.ActivityId, id, StringComparison.OrdinalIgnoreCase));
                activity.ActivitySkills = activitySkills.FindAll(a => string.Equals(a.ActivityId, id, StringComparison.OrdinalIgnoreCase));
                activity.ActivityLanguages = activityLanguages.FindAll(a => string.Equals(a.ActivityId, id, StringComparison.OrdinalIgnoreCase));
            }
            foreach (OutboundActivity activity in m_OutboundActivities.Values)
            {
                activity.m_Admin = this;
                string id = activity.Id;
                activity.ClosedActions = m_ClosedActions.FindAll(a => string.Equals(a.ActivityId, id, StringComparison.OrdinalIgnoreCase));
            }
            foreach (Campaign campaign in m_Campaigns.Values)
                campaign.m_Admin = this;
            foreach (Qualification qualification in m_Qualifications.Values)
                qualification.m_Admin = this;
            foreach (Phone phone in m_Phones.Values)
                phone.m_Admin = this;
            foreach (AppointmentsContext context in m_AppointmentsContexts.Values)
                context.m_Admin = this;

            string version = GetSettingValue("AdminVersion");
            s_IsV2 = !string.IsNullOrEmpty(version) && version.Trim().StartsWith("2");

            if (notify)
                DialingGroupComputationNeededEvent?.Invoke();
        }

        /// <summary>
        /// Reads every row of the table of T; a failed read leaves the rows held as they are
        /// </summary>
        private List<T> LoadAll<T>(List<T> current) where T : class
        {
            DataManager manager = new DataManager(DatabasePurpose.All, null, m_ConnectionProperties, typeof(T));
            object[] rows = manager.CreateRetrieveManager().Execute();
            if (manager.ErrorHasOccured)
            {
                DataManager.Monitoring.Log(string.Format("{0} could not be loaded", typeof(T).Name), LogCategory, MonitoringLevel.Error);
                return current;
            }
            List<T> read = new List<T>();
            foreach (object row in rows)
            {
                if (row is T)
                    read.Add((T)row);
            }
            return read;
        }

        /// <summary>
        /// Reloads the admin database on a pool thread
        /// </summary>
        public void EnqueueUpdate()
        {
            ThreadPool.QueueUserWorkItem(delegate { Refresh(); });
        }

        /// <summary>
        /// The admin database follows the version 2 model (setting AdminVersion)
        /// </summary>
        public static bool IsV2
        {
            get { return s_IsV2; }
        }

        #region Settings

        private string GetSettingValue(string id)
        {
            Setting setting;
            lock (m_Lock)
            {
                if (m_Settings.TryGetValue(id, out setting))
                    return setting.Value;
            }
            return null;
        }

        private int GetSettingInt(string id)
        {
            int value;
            int.TryParse(GetSettingValue(id), out value);
            return value;
        }

        public string GlobalWorkflow { get { return GetSettingValue("GlobalWorkflow"); } }
        public string ManualCallsScript { get { return GetSettingValue("ManualCallsScript"); } }
        public string ManualCallsScriptParams { get { return GetSettingValue("ManualCallsScriptParams"); } }
        public Preprocessor ManualCallsPredefindedScript { get { return GetPreprocessor(GetSettingValue("ManualCallsPredefinedScript")); } }
        public string DefaultOriginator { get { return GetSettingValue("DefaultOriginator"); } }
        public string PostConversationCommandCredentials { get { return GetSettingValue("PostConversationCommandCredentials"); } }
        public string SyncCredentials { get { return GetSettingValue("SyncCredentials"); } }
        public string SyncKeyPath { get { return GetSettingValue("SyncKeyPath"); } }
        public int InboundAutoReadyDelay { get { return GetSettingInt("InboundAutoReadyDelay"); } }
        public int OutboundAutoReadyDelay { get { return GetSettingInt("OutboundAutoReadyDelay"); } }
        public int DefaultCongestionRatioAlertThreshold { get { return GetSettingInt("DefaultCongestionRatioAlertThreshold"); } }
        public int DefaultCongestionRatioWarningThreshold { get { return GetSettingInt("DefaultCongestionRatioWarningThreshold"); } }
        public int WrapupTime { get { return GetSettingInt("WrapupTime"); } }
        public PostWrapupOption AllowedPostWrapupOptions { get { return (PostWrapupOption)GetSettingInt("AllowedPostWrapupOptions"); } }
        public PostWrapupOption DeniedPostWrapupOptions { get { return (PostWrapupOption)GetSettingInt("DeniedPostWrapupOptions"); } }

        /// <summary>
        /// Whether the wrap-up may be extended; null when the setting is not given
        /// </summary>
        public bool? WrapupExtendable
        {
            get
            {
                bool value;
                if (bool.TryParse(GetSettingValue("WrapupExtendable"), out value))
                    return value;
                return null;
            }
        }

        public RecordingSettings RecordingSettings
        {
            get
            {
                return new RecordingSettings((RecordingMode)GetSettingInt("RecordingMode"), GetSettingValue("RecStartMixedCmd"), GetSettingValue("RecStopMixedCmd"),
                    GetSettingValue("RecStartUnmixedCmd"), GetSettingValue("RecStopUnmixedCmd"));
            }
        }

        /// <summary>
        /// Conversations of an activity are recorded when the activity asks for it or when every
        /// phone call is
        /// </summary>
        public bool RecordingNeeded(string activityId)
        {
            if ((RecordingSettings.Mode & RecordingMode.AutoRecordPhoneCalls) != 0)
                return true;
            IActivity activity = GetActivity(activityId);
            InboundActivity inbound = activity as InboundActivity;
            OutboundActivity outbound = activity as OutboundActivity;
            return (inbound != null && inbound.Recorded) || (outbound != null && outbound.Recorded);
        }

        /// <summary>
        /// Whether the recording of a contact is kept, as its qualification (or the nearest of its
        /// parents that tells) says; null when none tells
        /// </summary>
        public bool? ComputeKeepRecordingFlag(string campaignId, string activityId, string qualificationId)
        {
            Qualification qualification = GetQualification(qualificationId);
            for (int depth = 0; qualification != null && depth < 32; depth++)
            {
                if (qualification.KeepRecording.HasValue)
                    return qualification.KeepRecording;
                qualification = GetQualification(qualification.ParentId);
            }
            return null;
        }

        #endregion

        #region Lookups

        public Pause GetPause(string id) { lock (m_Lock) return Get(m_Pauses, id); }
        public Preprocessor GetPreprocessor(string id) { lock (m_Lock) return Get(m_Preprocessors, id); }
        public Location GetLocation(string id) { lock (m_Lock) return Get(m_Locations, id); }
        public Carrier GetCarrier(string id) { lock (m_Lock) return Get(m_Carriers, id); }
        public NumberFormat GetNumberFormat(string id) { lock (m_Lock) return Get(m_NumberFormats, id); }
        public Planning GetPlanning(string id) { lock (m_Lock) return Get(m_Plannings, id); }
        public AmdSettings GetAmdSettings(string id) { lock (m_Lock) return Get(m_AmdSettings, id); }
        public CallbackRule GetCallbackRule(string id) { lock (m_Lock) return Get(m_CallbackRules, id); }
        public Resource GetResource(string id) { lock (m_Lock) return Get(m_Resources, id); }
        public AppointmentsContext GetAppointmentsContext(string id) { lock (m_Lock) return Get(m_AppointmentsContexts, id); }
        public AppointmentsMember GetAppointmentsMember(string id) { lock (m_Lock) return Get(m_AppointmentsMembers, id); }
        public AppointmentsArea GetAppointmentsArea(string id) { lock (m_Lock) return Get(m_AppointmentsAreas, id); }

        public Carrier[] Carriers { get { lock (m_Lock) return new List<Carrier>(m_Carriers.Values).ToArray(); } }
        public Location[] Locations { get { lock (m_Lock) return new List<Location>(m_Locations.Values).ToArray(); } }
        public Plugin[] Plugins { get { lock (m_Lock) return new List<Plugin>(m_Plugins.Values).ToArray(); } }
        public AppointmentsContext[] AppointmentsContexts { get { lock (m_Lock) return new List<AppointmentsContext>(m_AppointmentsContexts.Values).ToArray(); } }
        public AppointmentsMember[] AppointmentsMembers { get { lock (m_Lock) return new List<AppointmentsMember>(m_AppointmentsMembers.Values).ToArray(); } }

        public AppointmentsMember[] GetAppointmentsMembersFromContext(string contextId)
        {
            return Array.FindAll(AppointmentsMembers, m => string.Equals(m.Context, contextId, StringComparison.OrdinalIgnoreCase));
        }

        public AppointmentsMember[] GetAppointmentsMembersFromArea(string areaId)
        {
            return Array.FindAll(AppointmentsMembers, m => string.Equals(m.AreaId, areaId, StringComparison.OrdinalIgnoreCase));
        }

        internal List<AppointmentsArea> GetAppointmentsAreas(string contextId)
        {
            lock (m_Lock)
                return new List<AppointmentsArea>(m_AppointmentsAreas.Values).FindAll(a => string.Equals(a.Context, contextId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Stores the database an appointments context keeps its appointments in
        /// </summary>
        public void UpdateAppointmentContextDatabase(string contextId, string databaseName)
        {
            AppointmentsContext context = GetAppointmentsContext(contextId);
            if (context == null)
                return;
            context.DatabaseName = databaseName;
            DataManager manager = new DataManager(DatabasePurpose.All, null, m_ConnectionProperties, typeof(AppointmentsContext));
            UpdateManager update = manager.CreateUpdateManager();
            update.SetObject(context);
            update.Execute();
        }

        /// <summary>
        /// The qualifications under a qualification, in display order
        /// </summary>
        internal Qualification[] GetChildQualifications(string parentId)
        {
            Qualification[] children = Array.FindAll(Qualifications, q => string.Equals(q.ParentId, parentId, StringComparison.OrdinalIgnoreCase));
            Array.Sort(children, (a, b) => a.DisplayOrder.CompareTo(b.DisplayOrder));
            return children;
        }

        /// <summary>
        /// The active inbound activity called on a short number for a medium, through a carrier
        /// when the activity names one
        /// </summary>
        public InboundActivity GetInboundActivity(string shortCode, MediaType media, string carrierCode = null)
        {
            foreach (InboundActivity activity in InboundActivities)
            {
                if (!activity.Active || !string.Equals(activity.ShortCode, shortCode, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (activity.MediaType != MediaType.None && (activity.MediaType & media) == 0)
                    continue;
                return activity;
            }
            return null;
        }

        /// <summary>
        /// The phone of a SIP address, compared in canonical form when a formater is set
        /// </summary>
        public Phone GetPhoneByAddress(string address)
        {
            if (string.IsNullOrEmpty(address))
                return null;
            string canonical = CanonicalFormater != null ? CanonicalFormater(address) : address;
            foreach (Phone phone in Phones)
            {
                if (string.IsNullOrEmpty(phone.Address))
                    continue;
                if (string.Equals(phone.Address, address, StringComparison.OrdinalIgnoreCase))
                    return phone;
                if (CanonicalFormater != null && string.Equals(CanonicalFormater(phone.Address), canonical, StringComparison.OrdinalIgnoreCase))
                    return phone;
            }
            return null;
        }

        public OutboundActivity[] GetActiveOutboundActivities(string campaignId)
        {
            return Array.FindAll(OutboundActivities, a => a.Active && string.Equals(a.CampaignId, campaignId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The pauses an agent may take: those of no team and those of his teams
        /// </summary>
        public Pause[] GetAgentPauses(string agentId)
        {
            Agent agent = GetAgent(agentId);
            List<Pause> pauses;
            lock (m_Lock)
                pauses = new List<Pause>(m_Pauses.Values);
            return pauses.FindAll(p => p.Active && (string.IsNullOrEmpty(p.TeamId)
                || (agent != null && (string.Equals(agent.TeamId, p.TeamId, StringComparison.OrdinalIgnoreCase)
                    || agent.AgentTeams.Exists(t => string.Equals(t.TeamId, p.TeamId, StringComparison.OrdinalIgnoreCase)))))).ToArray();
        }

        /// <summary>
        /// The teams of an agent: the ones given, else his admin teams
        /// </summary>
        private List<string> GetTeamIds(string agentId, string[] teams)
        {
            if (teams != null)
                return new List<string>(teams);
            List<string> ids = new List<string>();
            Agent agent = GetAgent(agentId);
            if (agent != null)
            {
                if (!string.IsNullOrEmpty(agent.TeamId))
                    ids.Add(agent.TeamId);
                foreach (AgentTeam agentTeam in agent.AgentTeams)
                    ids.Add(agentTeam.TeamId);
            }
            return ids;
        }

        /// <summary>
        /// True when one of the teams serves the queue
        /// </summary>
        private bool ServesQueue(List<string> teamIds, string queueId)
        {
            foreach (string teamId in teamIds)
            {
                Team team = GetTeam(teamId);
                if (team != null && team.CrossPoints.Exists(c => string.Equals(c.QueueId, queueId, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The queues of the active, not paused outbound activities an agent serves through his
        /// teams (the ones given, else his admin teams)
        /// </summary>
        public string[] GetActiveOutboundQueues(string agentId, string[] teams)
        {
            List<string> teamIds = GetTeamIds(agentId, teams);
            List<string> queues = new List<string>();
            foreach (OutboundActivity activity in OutboundActivities)
            {
                if (activity.Active && !activity.Paused && activity.QueueId != null && !queues.Contains(activity.QueueId) && ServesQueue(teamIds, activity.QueueId))
                    queues.Add(activity.QueueId);
            }
            return queues.ToArray();
        }

        /// <summary>
        /// The active outbound activities in search mode an agent serves
        /// </summary>
        public string[] GetActiveSearchActivities(string agentId, string[] teams)
        {
            List<string> teamIds = GetTeamIds(agentId, teams);
            List<string> activities = new List<string>();
            foreach (OutboundActivity activity in OutboundActivities)
            {
                if (activity.Active && activity.Mode == DialingMode.Search && ServesQueue(teamIds, activity.QueueId))
                    activities.Add(activity.Id);
            }
            return activities.ToArray();
        }

        /// <summary>
        /// True when an agent (with the teams given, else his admin teams) serves the queue of the
        /// activity a targeted callback belongs to
        /// </summary>
        public bool IsTargetedCallbackCompatible(string agentId, string activityId, string[] teams = null)
        {
            IActivity activity = GetActivity(activityId);
            if (activity == null || !activity.Active)
                return false;
            return ServesQueue(GetTeamIds(agentId, teams), activity.QueueId);
        }

        #endregion

        #region Plannings

        /// <summary>
        /// True when the planning is closed at the time
        /// </summary>
        public bool IsPlanningClosed(string planningId, DateTime time)
        {
            Planning planning = GetPlanning(planningId);
            return planning != null && !string.IsNullOrEmpty(planning.CheckPlanning(time));
        }

        /// <summary>
        /// The closed action in force for an activity at a time: the first of its closed actions
        /// whose planning is closed then, for its reason or for any (no ClosedReasonId); null when
        /// the activity is open. Given a planning id instead, the planning's closing (null when
        /// it is open)
        /// </summary>
        public ClosedAction CheckPlanning(string activityId, DateTime time)
        {
            if (GetActivity(activityId) == null)
            {
                // a planning id: the planning's closing, as a closed action of that planning
                Planning planning = GetPlanning(activityId);
                string closed = planning != null ? planning.CheckPlanning(time) : null;
                if (string.IsNullOrEmpty(closed))
                    return null;
                ClosedAction closing = new ClosedAction();
                closing.PlanningId = planning.Id;
                closing.ClosedReasonId = closed;
                return closing;
            }
            List<ClosedAction> actions;
            lock (m_Lock)
                actions = m_ClosedActions.FindAll(a => string.Equals(a.ActivityId, activityId, StringComparison.OrdinalIgnoreCase));
            foreach (ClosedAction action in actions)
            {
                if (string.IsNullOrEmpty(action.PlanningId))
                    continue;
                Planning planning = GetPlanning(action.PlanningId);
                string reason = planning != null ? planning.CheckPlanning(time) : null;
                if (!string.IsNullOrEmpty(reason) && (string.IsNullOrEmpty(action.ClosedReasonId) || string.Equals(action.ClosedReasonId, reason, StringComparison.OrdinalIgnoreCase)))
                    return action;
            }
            return null;
        }

        /// <summary>
        /// CheckPlanning, computed once a minute for each activity
        /// </summary>
        public ClosedAction CheckCachedPlanning(string activityId, DateTime time)
        {
            DateTime minute = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0);
            KeyValuePair<DateTime, ClosedAction> cached;
            lock (m_Lock)
            {
                if (activityId != null && m_PlanningCache.TryGetValue(activityId, out cached) && cached.Key == minute)
                    return cached.Value;
            }
            ClosedAction action = CheckPlanning(activityId, time);
            if (activityId != null)
            {
                lock (m_Lock)
                    m_PlanningCache[activityId] = new KeyValuePair<DateTime, ClosedAction>(minute, action);
            }
            return action;
        }

        /// <summary>
        /// The action of an activity when no agent is available: its closed action of reason
        /// "noagent" that has no planning
        /// </summary>
        public ClosedAction GetNoAgentAction(string activityId)
        {
            lock (m_Lock)
                return m_ClosedActions.Find(a => string.Equals(a.ActivityId, activityId, StringComparison.OrdinalIgnoreCase)
                    && string.IsNullOrEmpty(a.PlanningId) && string.Equals(a.ClosedReasonId, "noagent", StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Numbering, locations, prompts

        /// <summary>
        /// The first numbering rule, by rank, for a call of this type from this location, source
        /// and destination; null when none
        /// </summary>
        public NumberingRule GetMatchingNumberingRule(string locationId, string source, string destination, NumberingCallType callType)
        {
            lock (m_Lock)
                return m_NumberingRules.Find(r => r.Matches(locationId, source, destination, callType));
        }

        /// <summary>
        /// The cost of a call from a location to another: the one given, 0 within a location,
        /// else int.MaxValue
        /// </summary>
        public int GetLocationCost(string from, string to)
        {
            if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
                return 0;
            LocationCost cost;
            lock (m_Lock)
                cost = m_LocationCosts.Find(c => string.Equals(c.FromLocationId, from, StringComparison.OrdinalIgnoreCase) && string.Equals(c.ToLocationId, to, StringComparison.OrdinalIgnoreCase));
            return cost != null ? cost.Cost : int.MaxValue;
        }

        /// <summary>
        /// The prompt of an id or short code in a language, else in any language
        /// </summary>
        public Prompt CheckPrompt(string idOrShortCode, string language)
        {
            Prompt any = null;
            lock (m_Lock)
            {
                foreach (Prompt prompt in m_Prompts.Values)
                {
                    if (!string.Equals(prompt.Id, idOrShortCode, StringComparison.OrdinalIgnoreCase) && !string.Equals(prompt.ShortCode, idOrShortCode, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (string.Equals(prompt.Language, language, StringComparison.OrdinalIgnoreCase))
                        return prompt;
                    if (any == null)
                        any = prompt;
                }
            }
            return any;
        }

        /// <summary>
        /// The file of a prompt in a language; a value that names no prompt is a path already
        /// </summary>
        public string CheckPath(string promptOrPath, string language)
        {
            if (string.IsNullOrEmpty(promptOrPath))
                return promptOrPath;
            Prompt prompt = CheckPrompt(promptOrPath, language);
            return prompt != null ? prompt.Path : promptOrPath;
        }

        /// <summary>
        /// The music-on-hold class of a prompt in a language; null when the prompt has none
        /// </summary>
        public string GetMohClass(string prompt, string language)
        {
            if (string.IsNullOrEmpty(prompt))
                return null;
            Prompt found = CheckPrompt(prompt, language);
            return found != null ? found.MohClass : null;
        }

        /// <summary>
        /// The dynamic parameters of a contact evaluated for its location (else its natural
        /// location) and activity: each parameter takes the value of its best fitting rule
        /// (location and activity, then activity, then location, then neither); the others keep
        /// their value
        /// </summary>
        public NameValueCollection EvaluateDynamicParameters(string locationId, string naturalLocationId, string activityId, NameValueCollection parameters)
        {
            NameValueCollection result = parameters != null ? new NameValueCollection(parameters) : new NameValueCollection();
            string location = !string.IsNullOrEmpty(locationId) ? locationId : naturalLocationId;
            Dictionary<string, int> fits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<DynamicParameterRule> rules;
            lock (m_Lock)
                rules = new List<DynamicParameterRule>(m_DynamicParameterRules);
            foreach (DynamicParameterRule rule in rules)
            {
                int fit = rule.Fit(location, activityId);
                int best;
                if (fit < 0 || string.IsNullOrEmpty(rule.ParameterId) || (fits.TryGetValue(rule.ParameterId, out best) && best >= fit))
                    continue;
                fits[rule.ParameterId] = fit;
                result[rule.ParameterId] = rule.Value;
            }
            return result;
        }

        #endregion

        #region Agents and supervisors

        /// <summary>
        /// The password as stored: its SHA-1 hash, in base 64
        /// </summary>
        public string EncryptPassword(string password)
        {
            using (SHA1 sha = SHA1.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty)));
        }

        /// <summary>
        /// True when the password is the agent's (an empty stored password takes an empty one)
        /// </summary>
        public bool VerifyAgentPassword(Agent agent, string password)
        {
            if (agent == null)
                return false;
            return string.Equals(agent.Password ?? string.Empty, password ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Supervisor rights of an agent (Agent.SupervisorRights)
        /// </summary>
        [Flags]
        private enum SupervisorRight
        {
            Read = 1,
            Power = 2,
            Full = 4
        }

        public bool IsSupervisor(string agentId)
        {
            Agent agent = GetAgent(agentId);
            return agent != null && agent.SupervisorRights != 0;
        }

        /// <summary>
        /// The view restrictions of a supervisor
        /// </summary>
        public ViewRestriction[] GetAgentViewRestrictions(string agentId)
        {
            lock (m_Lock)
                return m_ViewRestrictions.FindAll(r => string.Equals(r.UserId, agentId, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>
        /// The admin object of a restriction target
        /// </summary>
        public AdminObject GetObject(RestrictionTargetType targetType, string id)
        {
            switch (targetType)
            {
                case RestrictionTargetType.Agent:
                case RestrictionTargetType.Supervisors:
                    return GetAgent(id);
                case RestrictionTargetType.Team:
                    return GetTeam(id);
                case RestrictionTargetType.Queue:
                    return GetQueue(id);
                case RestrictionTargetType.Campaign:
                    return GetCampaign(id);
                case RestrictionTargetType.InboundActivity:
                    return GetInboundActivity(id);
                case RestrictionTargetType.OutboundActivity:
                case RestrictionTargetType.Dialing:
                    return GetOutboundActivity(id);
                case RestrictionTargetType.Activity:
                    return GetActivity(id) as AdminObject;
            }
            return null;
        }

        /// <summary>
        /// Whether a supervisor has a right on an object: the right must be among his and the
        /// object's group key must start with his supervision group key; null when he is unknown
        /// </summary>
        private bool? HasSupervisorRight(string userId, AdminObject target, SupervisorRight right)
        {
            Agent supervisor = GetAgent(userId);
            if (supervisor == null || target == null)
                return null;
            if (((SupervisorRight)supervisor.SupervisorRights & right) == 0)
                return false;
            if (string.IsNullOrEmpty(supervisor.SupGroupKey))
                return true;
            return target.GroupKey != null && target.GroupKey.StartsWith(supervisor.SupGroupKey, StringComparison.OrdinalIgnoreCase);
        }

        public bool? HasSupervisorReadRight(string userId, AdminObject target)
        {
            return HasSupervisorRight(userId, target, SupervisorRight.Read | SupervisorRight.Power | SupervisorRight.Full);
        }

        public bool? HasSupervisorPowerRight(string userId, AdminObject target)
        {
            return HasSupervisorRight(userId, target, SupervisorRight.Power | SupervisorRight.Full);
        }

        public bool? HasSupervisorFullRight(string userId, AdminObject target)
        {
            return HasSupervisorRight(userId, target, SupervisorRight.Full);
        }

        /// <summary>
        /// The supervisor's right on the activity, else on the queue
        /// </summary>
        private bool AgentFlag(string agentId, string activityId, string queueId, SupervisorRight right)
        {
            AdminObject target = GetActivity(activityId) as AdminObject;
            if (target == null)
                target = GetQueue(queueId);
            return HasSupervisorRight(agentId, target, right) ?? false;
        }

        public bool AgentPowerFlag(string agentId, string activityId, string queueId)
        {
            return AgentFlag(agentId, activityId, queueId, SupervisorRight.Power | SupervisorRight.Full);
        }

        public bool AgentFullFlag(string agentId, string activityId, string queueId)
        {
            return AgentFlag(agentId, activityId, queueId, SupervisorRight.Full);
        }

        /// <summary>
        /// True when a supervisor may listen to a conversation: he must be a supervisor with a
        /// read right on the activity (or association) and on the queue the conversation is in
        /// </summary>
        public bool SupervisorCanListen(string supervisorId, string activityId, string queueId, string team, string other)
        {
            if (!IsSupervisor(supervisorId))
                return false;
            IActivity activity = GetActivity(activityId);
            if (activity != null && (!activity.ListenAllowed || HasSupervisorReadRight(supervisorId, activity as AdminObject) == false))
                return false;
            Queue queue = GetQueue(queueId);
            if (queue != null && HasSupervisorReadRight(supervisorId, queue) == false)
                return false;
            return true;
        }

        #endregion
    }
}
