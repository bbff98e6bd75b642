/*
 * Keeps a supervision view of queues, inbound and outbound activities and agents in step with the
 * admin configuration, and decides the state shown for each agent. Every constructor raises
 * m_StartUp and calls InitializeSupervisor, which registers dispatcher callbacks, creates the
 * caches and queues two startup events. When an AdminAccess is supplied, handlers are then
 * attached to its add, update and delete events, and its current items are replayed through those
 * same handlers. The handlers edit SortedList caches keyed by item id and raise an added, changed
 * or removed supervision event for that id. Activity entries copy their campaign's description
 * from m_CampaignList, and UpdateCampaignName pushes a new name to the activities that carry it.
 */
using A;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Dispatcher;
using ZalriRex.Supervision;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ZalriRex.Statistics
{
	public partial class StateMachineSupervisor: StateMachine
	{
		/// <summary>
		/// Like the other caches below except m_PublisherArgList, this is left null here and
		/// created empty by InitializeSupervisor, so nothing may read it before that call.
		/// </summary>
		private SortedList<string, ContactDescription> m_ContactHistoryList;

		/// <summary>
		/// Inbound activities by id. An entry is created only for an active activity and is dropped
		/// when an update reports it inactive.
		/// </summary>
		private SortedList<string, Inbound> m_InboundList;

		/// <summary>
		/// Queues by id. Entries built here get Type SuperviseOnly, and an update that reports the
		/// queue inactive removes the entry.
		/// </summary>
		private SortedList<string, Queue> m_QueueList;

		/// <summary>
		/// Outbound activities by id, kept under the same active rule as the inbound cache.
		/// </summary>
		private SortedList<string, Outbound> m_OutboundList;

		private SortedList<string, TeamDescription> m_TeamList;

		/// <summary>
		/// The activity handlers read this to resolve a CampaignName from a CampaignId; an id that
		/// is not present gives an empty name.
		/// </summary>
		private SortedList<string, CampaignDescription> m_CampaignList;

		/// <summary>
		/// Created at declaration, unlike the caches above, so it exists before any constructor
		/// body runs.
		/// </summary>
		private SortedList<string, DispatcherPublisherArg> m_PublisherArgList = new SortedList<string, DispatcherPublisherArg>();

		private long m_Sequence = 0L;

		private string m_PrimaryLabel;

		private string m_SecondaryLabel;

		/// <summary>
		/// Opened by InitializeSupervisor at a path under m_Config.File_Path, so the folder setting
		/// must be in place before that call.
		/// </summary>
		private ItemStateStore m_FileStore;

		private int m_FirstCounter = 0;

		private int m_SecondCounter = 0;

		public StateMachineSupervisor(IDispatcherClient dispatcherClient)
			: base(dispatcherClient)
		{
			// m_StartUp is true while setup runs and is cleared once setup returns.
			m_StartUp = true;
			InitializeSupervisor();
			m_StartUp = false;
		}

		public StateMachineSupervisor(IDispatcherClient dispatcherClient, AdminAccess adminAccess)
			: base(dispatcherClient)
		{
			m_StartUp = true;
			InitializeSupervisor();
			// Subscribing also replays every admin item, so a failure anywhere in it lands here:
			// the full exception text is logged and m_config_Admin is cleared, leaving a
			// supervisor built without admin data.
			try
			{
				m_config_Admin = adminAccess;
				SubscribeAdminEvents();
			}
			catch (Exception e)
			{
				MonitoringLog(CO.A(30614), MonitoringLevel.Management);
				MonitoringLog(e.ToString(), MonitoringLevel.Management);
				m_config_Admin = null;
			}
			m_StartUp = false;
		}

		public StateMachineSupervisor(IDispatcherClient dispatcherClient, AdminAccess adminAccess, string stateMachineFolder)
			: base(dispatcherClient)
		{
			m_StartUp = true;
			// The folder is assigned first, and the directory at File_Path is created if missing
			// before InitializeSupervisor opens the item-state store under that path.
			m_Config.StateMachineFolder = stateMachineFolder;
			if (!System.IO.Directory.Exists(m_Config.File_Path))
			{
				System.IO.DirectoryInfo directoryInfo = System.IO.Directory.CreateDirectory(m_Config.File_Path);
			}
			InitializeSupervisor();
			try
			{
				m_config_Admin = adminAccess;
				SubscribeAdminEvents();
			}
			catch (Exception e)
			{
				// Same recovery as the two-argument constructor, but logged at Error level instead
				// of Management.
				MonitoringLog(CO.A(30614), MonitoringLevel.Error);
				MonitoringLog(e.ToString(), MonitoringLevel.Error);
				m_config_Admin = null;
			}
			m_StartUp = false;
		}

		/// <summary>
		/// Only when the base class accepts the role change is a realtime refresh raised for the
		/// agent. The agent id comes from casting info to Data.AgentEvents, and the base result is
		/// passed back unchanged.
		/// </summary>
		protected override bool AgentClientRoles(Data.AgentClientRoles info)
		{
			if (base.AgentClientRoles(info))
			{
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(((Data.AgentEvents)info).AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
				return true;
			}
			return false;
		}

		/// <summary>
		/// Works out an agent's state in priority order: activity on its current contacts first,
		/// then the historical role flags for accounts without the Agent role, then media
		/// availability, and Ready when nothing else matches.
		/// </summary>
		protected override Data.AgentStates CheckAgentState(AgentDescription agent)
		{
			// Runs before the checks below, which read agent.ContactTypeState.
			CheckAgentMediaStates(agent);
			bool offered = false;
			bool talking = false;
			bool wrapUp = false;
			bool previewMode = false;
			bool pending = false;
			if (agent.CurrentContacts.Count > 0)
			{
				foreach (ContactDescription contact in agent.CurrentContacts.Values)
				{
					// Preview dialing is noted before the agent lookup, so a preview contact
					// counts even when this agent is not in its agent list.
					if (contact.Parameters.DialingMode == Data.OutboundMode.Preview)
					{
						previewMode = true;
					}
					// Contacts that do not list this agent are skipped for the action flags below.
					if (!contact.CurrentAgentList.TryGetValue(agent.Parameters.AgentId, out ContactAgentActionList actions))
					{
						continue;
					}
					if (actions.Current.Value == Data.AgentContactAction.Accepted || actions.Current.Value == Data.AgentContactAction.AcceptedInboundInTeam)
					{
						talking = true;
					}
					if (actions.Current.Value == Data.AgentContactAction.Offered || actions.Current.Value == Data.AgentContactAction.Ringing)
					{
						offered = true;
					}
					// Preview and PreviewOffered actions are reported as WrapUp_Busy, not as a
					// preview state.
					if (actions.Current.Value == Data.AgentContactAction.Preview || actions.Current.Value == Data.AgentContactAction.PreviewOffered)
					{
						wrapUp = true;
					}
					if (actions.Current.Value == Data.AgentContactAction.Pending)
					{
						pending = true;
					}
				}
				// Flags are collected across all contacts and then ranked, so one contact that is
				// Accepted beats another that is Offered. For example, actions Pending and Ringing
				// on two contacts give Offered.
				if (talking)
				{
					return Data.AgentStates.Talking;
				}
				if (offered)
				{
					return Data.AgentStates.Offered;
				}
				if (previewMode)
				{
					return Data.AgentStates.PreView;
				}
				if (wrapUp)
				{
					return Data.AgentStates.WrapUp_Busy;
				}
				// A contact whose action matched none of the checks above still reads as Talking.
				// If the only flag set is Pending, control falls through to the role and media
				// checks, the same as with no contacts.
				if (!pending)
				{
					return Data.AgentStates.Talking;
				}
			}
			// OR-ing a flag and comparing the result with the original tests whether that flag is
			// already set. This branch is therefore taken only when the Agent role is missing, and
			// the first historical flag found decides the state.
			if ((agent.Parameters.UserRoles | Data.UserRoles.Agent) != agent.Parameters.UserRoles)
			{
				if ((agent.Parameters.UserRoles | Data.UserRoles.HistoricalCompact) == agent.Parameters.UserRoles)
				{
					return Data.AgentStates.Present;
				}
				if ((agent.Parameters.UserRoles | Data.UserRoles.HistoricalPico) == agent.Parameters.UserRoles)
				{
					return Data.AgentStates.Unknown;
				}
				if ((agent.Parameters.UserRoles | Data.UserRoles.HistoricalPicoPersonnal) == agent.Parameters.UserRoles)
				{
					return Data.AgentStates.Logout;
				}
				if ((agent.Parameters.UserRoles | Data.UserRoles.HistoricalPersonnal) == agent.Parameters.UserRoles)
				{
					return Data.AgentStates.Future;
				}
			}
			// If none of the historical flags matched, accounts without the Agent role also reach
			// the availability checks.
			bool waitingOthers = false;
			bool waitingVoice = false;
			// With AgentSplitWaitingVoiceState on, voice availability gets its own state. With it
			// off, voice availability counts the same as chat or email.
			if (m_Config.AgentSplitWaitingVoiceState)
			{
				if (agent.ContactTypeState[MediaType.Voice].Available)
				{
					waitingVoice = true;
				}
			}
			else if (agent.ContactTypeState[MediaType.Voice].Available)
			{
				waitingOthers = true;
			}
			if (agent.ContactTypeState[MediaType.Chat].Available)
			{
				waitingOthers = true;
			}
			if (agent.ContactTypeState[MediaType.Email].Available)
			{
				waitingOthers = true;
			}
			// Waiting_Voice outranks Waiting_Others. For example, with the split on and both voice
			// and chat available, the result is Waiting_Voice.
			if (waitingVoice)
			{
				return Data.AgentStates.Waiting_Voice;
			}
			if (waitingOthers)
			{
				return Data.AgentStates.Waiting_Others;
			}
			return Data.AgentStates.Ready;
		}

		/// <summary>
		/// Requires m_config_Admin to be set first. Handlers are attached before the replay so
		/// later admin changes are caught, and the replay uses the same handlers so items present
		/// at startup are built just like items added later.
		/// </summary>
		private void SubscribeAdminEvents()
		{
			// The add handlers refresh an entry that is already cached instead of adding it again,
			// so an item delivered both by an event and by the replay does not make SortedList.Add
			// throw on a duplicate key.
			m_config_Admin.AgentAddedEvent += AddAgentControl;
			m_config_Admin.AgentDeletedEvent += OnAgentDeleted;
			m_config_Admin.AgentUpdatedEvent += OnAgentUpdated;
			m_config_Admin.InboundActivityAddedEvent += OnInboundActivityAdded;
			m_config_Admin.InboundActivityDeletedEvent += OnInboundActivityDeleted;
			m_config_Admin.InboundActivityUpdatedEvent += OnInboundActivityUpdated;
			m_config_Admin.OutboundActivityAddedEvent += OnOutboundActivityAdded;
			m_config_Admin.OutboundActivityDeletedEvent += OnOutboundActivityDeleted;
			m_config_Admin.OutboundActivityUpdatedEvent += OnOutboundActivityUpdated;
			m_config_Admin.QueueAddedEvent += OnQueueAdded;
			m_config_Admin.QueueDeletedEvent += OnQueueDeleted;
			m_config_Admin.QueueUpdatedEvent += OnQueueUpdated;
			m_config_Admin.TeamAddedEvent += AddTeamControl;
			m_config_Admin.TeamDeletedEvent += DeleteTeamControl;
			m_config_Admin.TeamUpdatedEvent += UpdateTeamControl;
			m_config_Admin.CampaignAddedEvent += AddCampaignControl;
			m_config_Admin.CampaignDeletedEvent += DeleteCampaignControl;
			m_config_Admin.CampaignUpdatedEvent += UpdateCampaignControl;
			m_config_Admin.QualificationAddedEvent += AddQualificationControl;
			m_config_Admin.QualificationDeletedEvent += DeleteQualificationControl;
			m_config_Admin.QualificationUpdatedEvent += UpdateQualificationControl;
			foreach (Team team in m_config_Admin.Teams)
			{
				AddTeamControl(team);
			}
			foreach (Admin.Queue queue in m_config_Admin.Queues)
			{
				OnQueueAdded(queue);
			}
			// Campaigns are replayed before the inbound and outbound activities, whose handlers
			// resolve CampaignName from m_CampaignList and fall back to an empty string.
			foreach (Campaign campaign in m_config_Admin.Campaigns)
			{
				AddCampaignControl(campaign);
			}
			foreach (InboundActivity inboundActivity in m_config_Admin.InboundActivities)
			{
				OnInboundActivityAdded(inboundActivity);
			}
			foreach (OutboundActivity outboundActivity in m_config_Admin.OutboundActivities)
			{
				OnOutboundActivityAdded(outboundActivity);
			}
			foreach (Agent agent in m_config_Admin.Agents)
			{
				AddAgentControl(agent);
			}
			foreach (Qualification qualification in m_config_Admin.Qualifications)
			{
				AddQualificationControl(qualification);
			}
		}

		/// <summary>
		/// Registers the dispatcher callbacks, creates every cache, opens the item-state store and
		/// queues two PubEvent messages. It runs before any admin subscription, so the caches exist
		/// when handlers first fire.
		/// </summary>
		private void InitializeSupervisor()
		{
			MonitoringLog(string.Format(m_MessageList.Message(20800), CO.A(16792)), MonitoringLevel.Management);
			// Contact changes go to two callbacks under different names. The second name is also
			// registered for PubEvent items.
			_DispatcherClient.RegisterDataChangeTarget(DispatcherItemTypes.Contact, null, CO.A(16813), DispatcherObjectCallback);
			_DispatcherClient.RegisterDataChangeTarget(DispatcherItemTypes.Contact, null, CO.A(16828), ProcessTargetedCallbackReportChange);
			_DispatcherClient.RegisterDataChangeTarget(DispatcherItemTypes.PubEvent, null, CO.A(16828), ProcessTargetedCallbackReportChange);
			m_ContactHistoryList = new SortedList<string, ContactDescription>();
			m_InboundList = new SortedList<string, Inbound>();
			m_QueueList = new SortedList<string, Queue>();
			m_OutboundList = new SortedList<string, Outbound>();
			m_TeamList = new SortedList<string, TeamDescription>();
			m_CampaignList = new SortedList<string, CampaignDescription>();
			m_PrimaryLabel = CO.A(16879);
			m_SecondaryLabel = CO.A(16912);
			// The store path is File_Path with a fixed suffix appended, so it depends on the
			// folder chosen by the constructor.
			m_FileStore = new ItemStateStore(m_Config.File_Path + CO.A(16937));
			// The first message adds the publication entry and carries the assembly of
			// StateMachine as a one-element string array wrapped in the Values array.
			DispatcherPublisherArg publisherArg = new DispatcherPublisherArg();
			publisherArg.Action = DisptacherAction.Add;
			publisherArg.Identifier = CO.A(16980);
			publisherArg.DispatcherItemTypes = DispatcherItemTypes.PubEvent;
			publisherArg.Keys = new string[1] { CO.A(17029) };
			publisherArg.Values = new object[1] { new string[1] { typeof(StateMachine).Assembly.ToString() } };
			bool added = _DispatcherPublisher.AddToQueue(publisherArg);
			// Queued after the Add under the same identifier, so the entry exists before this
			// Update sets the current UTC time on it.
			publisherArg = new DispatcherPublisherArg();
			publisherArg.Action = DisptacherAction.Update;
			publisherArg.Identifier = CO.A(16980);
			publisherArg.DispatcherItemTypes = DispatcherItemTypes.PubEvent;
			publisherArg.Keys = new string[1] { CO.A(17054) };
			publisherArg.Values = new object[1] { new string[1] { Common.Tools.DateTimeTools.ToArrayString(DateTime.UtcNow) } };
			bool updated = _DispatcherPublisher.AddToQueue(publisherArg);
		}

		/// <summary>
		/// Four cases. If the queue is cached and active, its text fields are refreshed. If it is
		/// cached and inactive, it is removed. If it is not cached and active, it is created. If it
		/// is not cached and inactive, it is ignored. For example, a queue switched to inactive
		/// raises a removed event, not a changed one.
		/// </summary>
		private void OnQueueUpdated(Admin.Queue previous, Admin.Queue current)
		{
			MonitoringLog(string.Format(CO.A(17075), current.Id), MonitoringLevel.Management);
			if (m_QueueList.TryGetValue(current.Id, out Queue existing))
			{
				if (current.Active)
				{
					existing.Description = current.Description;
					existing.GroupKey = current.GroupKey;
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(current.Id, SupervisionDataClass.Queue, SupervisionRefreshType.Parameter));
				}
				else
				{
					// Removing by index after IndexOfKey has the same effect as removing by key;
					// the key is known to be present from TryGetValue.
					m_QueueList.RemoveAt(m_QueueList.IndexOfKey(current.Id));
					OnSupervisionItemRemoved(new SupervisionEventArgs(current.Id, SupervisionDataClass.Queue));
				}
			}
			else if (current.Active)
			{
				// The entry is added first and then filled through the indexer. Only Id,
				// Description, GroupKey and Type are set here.
				m_QueueList.Add(current.Id, new Queue());
				m_QueueList[current.Id].Id = current.Id;
				m_QueueList[current.Id].Description = current.Description;
				m_QueueList[current.Id].GroupKey = current.GroupKey;
				m_QueueList[current.Id].Type = Data.QueueType.SuperviseOnly;
				OnSupervisionItemAdded(new SupervisionEventArgs(current.Id, SupervisionDataClass.Queue));
			}
		}

		/// <summary>
		/// An id that is not cached is only logged, so deleting an inactive or unknown queue raises
		/// no event.
		/// </summary>
		private void OnQueueDeleted(Admin.Queue queue)
		{
			MonitoringLog(string.Format(CO.A(17136), queue.Id), MonitoringLevel.Management);
			if (m_QueueList.TryGetValue(queue.Id, out Queue existing))
			{
				m_QueueList.RemoveAt(m_QueueList.IndexOfKey(queue.Id));
				OnSupervisionItemRemoved(new SupervisionEventArgs(queue.Id, SupervisionDataClass.Queue));
			}
		}

		private void OnQueueAdded(Admin.Queue queue)
		{
			MonitoringLog(string.Format(CO.A(17197), queue.Id), MonitoringLevel.Management);
			// An already cached queue is refreshed even when queue.Active is false; the Active
			// check applies only when a new entry would be created.
			if (m_QueueList.TryGetValue(queue.Id, out Queue existing))
			{
				existing.Description = queue.Description;
				existing.GroupKey = queue.GroupKey;
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(queue.Id, SupervisionDataClass.Queue, SupervisionRefreshType.Parameter));
			}
			else if (queue.Active)
			{
				m_QueueList.Add(queue.Id, new Queue());
				m_QueueList[queue.Id].Id = queue.Id;
				m_QueueList[queue.Id].Description = queue.Description;
				m_QueueList[queue.Id].GroupKey = queue.GroupKey;
				m_QueueList[queue.Id].Type = Data.QueueType.SuperviseOnly;
				OnSupervisionItemAdded(new SupervisionEventArgs(queue.Id, SupervisionDataClass.Queue));
			}
		}

		/// <summary>
		/// Follows the same four cases as OnQueueUpdated. In addition, it refreshes the campaign
		/// link, the dialing mode, media, plugin and the running flag.
		/// </summary>
		private void OnOutboundActivityUpdated(OutboundActivity previous, OutboundActivity current)
		{
			MonitoringLog(string.Format(CO.A(17252), current.Id), MonitoringLevel.Management);
			if (m_OutboundList.TryGetValue(current.Id, out Outbound existing))
			{
				if (current.Active)
				{
					existing.Description = current.Description;
					existing.CampaignId = current.CampaignId;
					// The campaign description is looked up at this moment. A campaign that is not
					// yet cached leaves the name empty until UpdateCampaignName sets it.
					existing.CampaignName = (m_CampaignList.ContainsKey(current.CampaignId) ? m_CampaignList[current.CampaignId].Description : "");
					existing.GroupKey = current.GroupKey;
					// The admin dialing mode is converted through its enum name text, not its
					// numeric value.
					existing.Mode = Data.ConvertList.DialingModeToOutboundMode(current.Mode.ToString());
					// Running is the inverse of Paused, so a paused activity is cached with
					// Running false.
					existing.Running = !current.Paused;
					existing.MediaType = (MediaType)current.MediaType;
					existing.PluginId = current.PluginId;
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(current.Id, SupervisionDataClass.Outbound, SupervisionRefreshType.Parameter));
				}
				else
				{
					m_OutboundList.RemoveAt(m_OutboundList.IndexOfKey(current.Id));
					OnSupervisionItemRemoved(new SupervisionEventArgs(current.Id, SupervisionDataClass.Outbound));
				}
			}
			else if (current.Active)
			{
				m_OutboundList.Add(current.Id, new Outbound());
				m_OutboundList[current.Id].Id = current.Id;
				m_OutboundList[current.Id].Description = current.Description;
				m_OutboundList[current.Id].GroupKey = current.GroupKey;
				m_OutboundList[current.Id].CampaignId = current.CampaignId;
				m_OutboundList[current.Id].MediaType = (MediaType)current.MediaType;
				m_OutboundList[current.Id].PluginId = current.PluginId;
				m_OutboundList[current.Id].CampaignName = (m_CampaignList.ContainsKey(current.CampaignId) ? m_CampaignList[current.CampaignId].Description : "");
				m_OutboundList[current.Id].Mode = Data.ConvertList.DialingModeToOutboundMode(current.Mode.ToString());
				m_OutboundList[current.Id].Running = !current.Paused;
				OnSupervisionItemAdded(new SupervisionEventArgs(current.Id, SupervisionDataClass.Outbound));
			}
		}

		/// <summary>
		/// As with queues, an unknown id is only logged.
		/// </summary>
		private void OnOutboundActivityDeleted(OutboundActivity activity)
		{
			MonitoringLog(string.Format(CO.A(17319), activity.Id), MonitoringLevel.Management);
			if (m_OutboundList.TryGetValue(activity.Id, out Outbound existing))
			{
				m_OutboundList.RemoveAt(m_OutboundList.IndexOfKey(activity.Id));
				OnSupervisionItemRemoved(new SupervisionEventArgs(activity.Id, SupervisionDataClass.Outbound));
			}
		}

		private void OnOutboundActivityAdded(OutboundActivity activity)
		{
			MonitoringLog(string.Format(CO.A(17386), activity.Id), MonitoringLevel.Management);
			// On a cached entry, only the descriptive, media, plugin and campaign fields are
			// refreshed. Mode and Running are set only when the entry is created below.
			if (m_OutboundList.TryGetValue(activity.Id, out Outbound existing))
			{
				existing.Description = activity.Description;
				existing.GroupKey = activity.GroupKey;
				existing.CampaignId = activity.CampaignId;
				existing.MediaType = (MediaType)activity.MediaType;
				existing.PluginId = activity.PluginId;
				existing.CampaignName = (m_CampaignList.ContainsKey(activity.CampaignId) ? m_CampaignList[activity.CampaignId].Description : "");
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(activity.Id, SupervisionDataClass.Outbound, SupervisionRefreshType.Parameter));
			}
			else if (activity.Active)
			{
				m_OutboundList.Add(activity.Id, new Outbound());
				m_OutboundList[activity.Id].Id = activity.Id;
				m_OutboundList[activity.Id].Description = activity.Description;
				m_OutboundList[activity.Id].GroupKey = activity.GroupKey;
				m_OutboundList[activity.Id].CampaignId = activity.CampaignId;
				m_OutboundList[activity.Id].Mode = Data.ConvertList.DialingModeToOutboundMode(activity.Mode.ToString());
				m_OutboundList[activity.Id].Running = !activity.Paused;
				m_OutboundList[activity.Id].MediaType = (MediaType)activity.MediaType;
				m_OutboundList[activity.Id].PluginId = activity.PluginId;
				m_OutboundList[activity.Id].CampaignName = (m_CampaignList.ContainsKey(activity.CampaignId) ? m_CampaignList[activity.CampaignId].Description : "");
				OnSupervisionItemAdded(new SupervisionEventArgs(activity.Id, SupervisionDataClass.Outbound));
			}
		}

		/// <summary>
		/// Follows the same four cases as OnQueueUpdated. It also copies the campaign link and all
		/// SLA settings on both the refresh and the create path.
		/// </summary>
		private void OnInboundActivityUpdated(InboundActivity previous, InboundActivity current)
		{
			MonitoringLog(string.Format(CO.A(17447), current.Id), MonitoringLevel.Management);
			if (m_InboundList.TryGetValue(current.Id, out Inbound existing))
			{
				if (current.Active)
				{
					existing.Description = current.Description;
					existing.GroupKey = current.GroupKey;
					existing.CampaignId = current.CampaignId;
					existing.MediaType = (MediaType)current.MediaType;
					existing.PluginId = current.PluginId;
					existing.CampaignName = (m_CampaignList.ContainsKey(current.CampaignId) ? m_CampaignList[current.CampaignId].Description : "");
					existing.Sla_PercentageHandledInTime = current.SlaPercentageHandledInTime;
					existing.Sla_PercentageToHandle = current.SlaPercentageToHandle;
					// SlaTime is taken as whole seconds. For example, 90 becomes a TimeSpan of 1
					// minute 30 seconds.
					existing.Sla_Time = new TimeSpan(0, 0, current.SlaTime);
					existing.Sla_Mode = current.SlaMode;
					existing.Sla_IncludeOverflow = current.SlaIncludeOverflow;
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(current.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.Parameter));
				}
				else
				{
					m_InboundList.RemoveAt(m_InboundList.IndexOfKey(current.Id));
					OnSupervisionItemRemoved(new SupervisionEventArgs(current.Id, SupervisionDataClass.Inbound));
				}
			}
			else if (current.Active)
			{
				m_InboundList.Add(current.Id, new Inbound());
				m_InboundList[current.Id].Id = current.Id;
				m_InboundList[current.Id].Description = current.Description;
				m_InboundList[current.Id].GroupKey = current.GroupKey;
				m_InboundList[current.Id].CampaignId = current.CampaignId;
				m_InboundList[current.Id].MediaType = (MediaType)current.MediaType;
				m_InboundList[current.Id].PluginId = current.PluginId;
				m_InboundList[current.Id].CampaignName = (m_CampaignList.ContainsKey(current.CampaignId) ? m_CampaignList[current.CampaignId].Description : "");
				m_InboundList[current.Id].Sla_PercentageHandledInTime = current.SlaPercentageHandledInTime;
				m_InboundList[current.Id].Sla_PercentageToHandle = current.SlaPercentageToHandle;
				m_InboundList[current.Id].Sla_Time = new TimeSpan(0, 0, current.SlaTime);
				m_InboundList[current.Id].Sla_Mode = current.SlaMode;
				m_InboundList[current.Id].Sla_IncludeOverflow = current.SlaIncludeOverflow;
				OnSupervisionItemAdded(new SupervisionEventArgs(current.Id, SupervisionDataClass.Inbound));
			}
		}

		private void OnInboundActivityDeleted(InboundActivity activity)
		{
			MonitoringLog(string.Format(CO.A(17512), activity.Id), MonitoringLevel.Management);
			if (m_InboundList.TryGetValue(activity.Id, out Inbound existing))
			{
				m_InboundList.RemoveAt(m_InboundList.IndexOfKey(activity.Id));
				OnSupervisionItemRemoved(new SupervisionEventArgs(activity.Id, SupervisionDataClass.Inbound));
			}
		}

		private void OnInboundActivityAdded(InboundActivity activity)
		{
			MonitoringLog(string.Format(CO.A(17577), activity.Id), MonitoringLevel.Management);
			// A cached entry is refreshed whatever its Active flag; only creating a new entry
			// requires Active.
			if (m_InboundList.TryGetValue(activity.Id, out Inbound existing))
			{
				existing.Description = activity.Description;
				existing.GroupKey = activity.GroupKey;
				existing.CampaignId = activity.CampaignId;
				existing.MediaType = (MediaType)activity.MediaType;
				existing.PluginId = activity.PluginId;
				existing.CampaignName = (m_CampaignList.ContainsKey(activity.CampaignId) ? m_CampaignList[activity.CampaignId].Description : "");
				existing.Sla_PercentageHandledInTime = activity.SlaPercentageHandledInTime;
				existing.Sla_PercentageToHandle = activity.SlaPercentageToHandle;
				existing.Sla_Time = new TimeSpan(0, 0, activity.SlaTime);
				existing.Sla_Mode = activity.SlaMode;
				existing.Sla_IncludeOverflow = activity.SlaIncludeOverflow;
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(activity.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.Parameter));
			}
			else if (activity.Active)
			{
				m_InboundList.Add(activity.Id, new Inbound());
				m_InboundList[activity.Id].Id = activity.Id;
				m_InboundList[activity.Id].Description = activity.Description;
				m_InboundList[activity.Id].GroupKey = activity.GroupKey;
				m_InboundList[activity.Id].CampaignId = activity.CampaignId;
				m_InboundList[activity.Id].MediaType = (MediaType)activity.MediaType;
				m_InboundList[activity.Id].PluginId = activity.PluginId;
				m_InboundList[activity.Id].CampaignName = (m_CampaignList.ContainsKey(activity.CampaignId) ? m_CampaignList[activity.CampaignId].Description : "");
				m_InboundList[activity.Id].Sla_PercentageHandledInTime = activity.SlaPercentageHandledInTime;
				m_InboundList[activity.Id].Sla_PercentageToHandle = activity.SlaPercentageToHandle;
				m_InboundList[activity.Id].Sla_Time = new TimeSpan(0, 0, activity.SlaTime);
				m_InboundList[activity.Id].Sla_Mode = activity.SlaMode;
				m_InboundList[activity.Id].Sla_IncludeOverflow = activity.SlaIncludeOverflow;
				OnSupervisionItemAdded(new SupervisionEventArgs(activity.Id, SupervisionDataClass.Inbound));
			}
		}

		/// <summary>
		/// Walks every cached inbound and outbound activity. Only those that carry campaignId and
		/// whose name differs are changed, and each of those raises one parameter change. For
		/// example, renaming a campaign used by two outbound activities raises two events, and
		/// repeating the same name raises none.
		/// </summary>
		private void UpdateCampaignName(string campaignId, string campaignName)
		{
			foreach (Inbound inbound in m_InboundList.Values)
			{
				if (inbound.CampaignId == campaignId && inbound.CampaignName != campaignName)
				{
					inbound.CampaignName = campaignName;
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(inbound.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.Parameter));
				}
			}
			foreach (Outbound outbound in m_OutboundList.Values)
			{
				if (outbound.CampaignId == campaignId && outbound.CampaignName != campaignName)
				{
					outbound.CampaignName = campaignName;
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(outbound.Id, SupervisionDataClass.Outbound, SupervisionRefreshType.Parameter));
				}
			}
		}

		/// <summary>
		/// The agent cache is the base class's m_AgentList. An inactive agent is not removed from
		/// it: its entry is kept, flagged through DeleteAgent and announced as a parameter change.
		/// </summary>
		private void OnAgentUpdated(Agent previous, Agent current)
		{
			MonitoringLog(string.Format(CO.A(17638), current.Id), MonitoringLevel.Management);
			if (m_AgentList.TryGetValue(current.Id, out AgentDescription description))
			{
				if (current.Active)
				{
					// Display flags are copied from the current configuration each time an active
					// agent is updated.
					description.DisplayPauseState = m_Config.DisplayPauseState;
					description.DisplayWaitingState = m_Config.DisplayWaitingState;
					description.Parameters.AgentAccount = current.Account;
					description.Parameters.AgentFirstName = current.FirstName;
					description.Parameters.AgentLastName = current.LastName;
					description.Parameters.Group = current.GroupKey;
					description.Parameters.SupGroup = current.SupGroupKey;
					// The personal queue is created on every active update, not only on the first
					// one.
					CreateAgentPersonnelQueue(current.Id);
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(current.Id, SupervisionDataClass.Agent, SupervisionRefreshType.Parameter));
				}
				else
				{
					// The identity fields are still copied so the flagged entry shows the latest
					// account and names. Its personal queue is deleted.
					description.Parameters.AgentAccount = current.Account;
					description.Parameters.AgentFirstName = current.FirstName;
					description.Parameters.AgentLastName = current.LastName;
					description.Parameters.Group = current.GroupKey;
					description.Parameters.SupGroup = current.SupGroupKey;
					description.DeleteAgent = true;
					description.Parameters.Active = current.Active;
					DeleteAgentPersonnelQueue(current.Id);
					OnSupervisionItemChanged(new SupervisionChangeEventArgs(current.Id, SupervisionDataClass.Agent, SupervisionRefreshType.Parameter));
				}
				// Returning here keeps a cached agent from reaching the add path below.
				return;
			}
			if (current.Active)
			{
				// AgentId is set on Parameters explicitly after construction.
				m_AgentList.Add(current.Id, new AgentDescription(current.Id));
				m_AgentList[current.Id].DisplayPauseState = m_Config.DisplayPauseState;
				m_AgentList[current.Id].DisplayWaitingState = m_Config.DisplayWaitingState;
				m_AgentList[current.Id].Parameters.AgentId = current.Id;
				m_AgentList[current.Id].Parameters.AgentAccount = current.Account;
				m_AgentList[current.Id].Parameters.AgentFirstName = current.FirstName;
				m_AgentList[current.Id].Parameters.AgentLastName = current.LastName;
				m_AgentList[current.Id].Parameters.Group = current.GroupKey;
				m_AgentList[current.Id].Parameters.SupGroup = current.SupGroupKey;
				CreateAgentPersonnelQueue(current.Id);
				OnSupervisionItemAdded(new SupervisionEventArgs(current.Id, SupervisionDataClass.Agent));
			}
		}

		/// <summary>
		/// Like an inactive update, the entry stays in m_AgentList, is flagged with DeleteAgent and
		/// raises a parameter change, not a removal. Its team list is emptied and its personal
		/// queue deleted.
		/// </summary>
		private void OnAgentDeleted(Agent agent)
		{
			MonitoringLog(string.Format(CO.A(17699), agent.Id), MonitoringLevel.Management);
			if (m_AgentList.TryGetValue(agent.Id, out AgentDescription description))
			{
				description.Parameters.AgentAccount = agent.Account;
				description.Parameters.AgentFirstName = agent.FirstName;
				description.Parameters.AgentLastName = agent.LastName;
				// Only SupGroup is copied here; Group keeps its earlier value, unlike in
				// OnAgentUpdated.
				description.Parameters.SupGroup = agent.SupGroupKey;
				description.DeleteAgent = true;
				description.Parameters.Active = agent.Active;
				description.Parameters.Teams.Clear();
				DeleteAgentPersonnelQueue(agent.Id);
				OnSupervisionItemChanged(new SupervisionChangeEventArgs(agent.Id, SupervisionDataClass.Agent, SupervisionRefreshType.Parameter));
			}
		}
	}
}
