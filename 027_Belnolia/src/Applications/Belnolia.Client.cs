/*
 * Hosts the agent-facing client application: it keeps a table of "~" system actions, loads its
 * settings and admin data access, then connects to the dispatcher, subscribing to contact,
 * supervision and recording triggers and starting a supervision thread. Load must run before
 * Start, because Load sets the admin connection and registers this instance in the domain, and
 * Start either uses that admin access or falls back to a shared one. Admin team changes reach
 * logged-in agents through the identified-session table, which is keyed by agent id and guarded by
 * its own lock. Wrap-up rules are merged here from global, activity, team, qualification and agent
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Net;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Applications;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Dispatcher;
using ZalriRex.MQ.Client;
using ZalriRex.MQ.Client.Events;
using ZalriRex.Link;
using ZalriRex.Link.Events;
using ZalriRex.Interactions.Client;
using ZalriRex.Interactions.Client.Events;
using ZalriRex.Data;
using ZalriRex.Tools.Threading;
using Belnolia.Client;
using Belnolia.Client.Events;
using Belnolia.Interactions.Client.Events;
using Belnolia.VoiceMailLink;
using ZalriRex.Admin.Events.Modules;

namespace Belnolia.Applications
{
	public partial class ClientApp : ClientBaseApplication, AgentExtensions.IAgentExtensionRegistrar
	{
		/// <summary>
		/// Part of the agent extension registrar contract; it only passes the function to the
		/// ExtensionFunctions collection, so any duplicate handling is that collection's.
		/// </summary>
		public void RegisterExtensionFunction(AgentExtensions.IExtensionFunction extensionFunction)
		{
			ExtensionFunctions.Add(extensionFunction);
		}

		public void UnregisterExtensionFunction(AgentExtensions.IExtensionFunction extensionFunction)
		{
			ExtensionFunctions.Remove(extensionFunction);
		}

		/// <summary>
		/// Reports membership using the collection's own Contains, so equality follows whatever
		/// comparison that collection applies.
		/// </summary>
		public bool IsExtensionFunctionRegistered(AgentExtensions.IExtensionFunction extensionFunction)
		{
			return ExtensionFunctions.Contains(extensionFunction);
		}

		private IBelnoliaClientServiceExtension m_ClientExtension = null;

		private DBConnectionProperties m_AdminConnectionProperties;
		private AdminAccess m_AdminAccess;
		private DispatcherClient m_Dispatcher;

		/// <summary>
		/// Maps each system action name to its handler. All names start with "~", and
		/// SortedDictionary.Add throws on a repeated key, so adding an existing name here makes
		/// construction fail.
		/// </summary>
		public ClientApp()
		{
			m_SystemActions.Add("~connect", new ActionInfo(new ActionHandler(ProcessActionConnect)));
			m_SystemActions.Add("~disconnect", new ActionInfo(new ActionHandler(ProcessActionDisconnect)));
			m_SystemActions.Add("~activecontact", new ActionInfo(new ActionHandler(ProcessActionActiveContact)));
            m_SystemActions.Add("~getstate", new ActionInfo(new ActionHandler(ProcessActionGetState)));
            m_SystemActions.Add("~systemstate", new ActionInfo(new ActionHandler(ProcessActionGetSystemState)));
            m_SystemActions.Add("~js", new ActionInfo(new ActionHandler(ProcessActionJS)));
            m_SystemActions.Add("~login", new ActionInfo(new ActionHandler(ProcessActionLogin)));
			m_SystemActions.Add("~logout", new ActionInfo(new ActionHandler(ProcessActionLogout)));
			m_SystemActions.Add("~changesettings", new ActionInfo(new ActionHandler(ProcessActionChangeSettings)));
			m_SystemActions.Add("~savedata", new ActionInfo(new ActionHandler(ProcessActionSaveData)));
			m_SystemActions.Add("~loaddata", new ActionInfo(new ActionHandler(ProcessActionLoadData)));
			m_SystemActions.Add("~newguid", new ActionInfo(new ActionHandler(ProcessActionNewGuid)));
			m_SystemActions.Add("~getinfo", new ActionInfo(new ActionHandler(ProcessActionGetInfo)));
			m_SystemActions.Add("~activateteam", new ActionInfo(new ActionHandler(ProcessActionActivateTeam)));
			m_SystemActions.Add("~setinfo", new ActionInfo(new ActionHandler(ProcessActionSetInfo)));
			m_SystemActions.Add("~sendmessage", new ActionInfo(new ActionHandler(ProcessActionSendMessage)));
			m_SystemActions.Add("~requestcall", new ActionInfo(new ActionHandler(ProcessActionRequestCall)));
			m_SystemActions.Add("~senddtmf", new ActionInfo(new ActionHandler(ProcessActionSendDtmf)));
			m_SystemActions.Add("~servertime", new ActionInfo(new ActionHandler(ProcessActionServerTime)));
			m_SystemActions.Add("~supervision", new ActionInfo(new ActionHandler(ProcessActionSupervision)));
			m_SystemActions.Add("~sip_login", new ActionInfo(new ActionHandler(ProcessActionSipLogin)));
			m_SystemActions.Add("~sip_logout", new ActionInfo(new ActionHandler(ProcessActionSipLogout)));
			m_SystemActions.Add("~watchme", new ActionInfo(new ActionHandler(ProcessActionWatchMe)));
		}

		/// <summary>
		/// Chains to the parameterless constructor so the action table is always filled. The domain
		/// argument is not stored, and only the HTTP domain settings are kept for building database
		/// connection properties later.
		/// </summary>
		public ClientApp(IDomain domain, HttpDomainSettings domainSettings) : this()
		{
			m_DomainSettings = domainSettings;
		}

		/// <summary>
		/// Characters used to split query text into pairs and each pair into a name and a value.
		/// </summary>
		private static char[] QuerySeparator=new char[]{'&'};
		private static char[] ValueSeparator=new char[]{'='};
		private static int ChatSimCounter = 0;
		/// <summary>
		/// Names of the "@@"-prefixed contact data entries this class works with, matching the "@@"
		/// naming of the dispatcher data and trigger keys used below.
		/// </summary>
		private static string[] ContactDataKeys=new string[]{
			"@@Originator",
			"@@Destination",
			"@@UUI",
			"@@ActivityId",
			"@@Queue",
			"@@Direction",
			"@@CustomerId",
			"@@ContentLink",
			"@@ContactListId",
			"@@ContentType",
			"@@CustomerDescription",
			"@@ContactType",
			"@@DisplayDestination",
			"@@Language",
			"@@ContentHandler",
			"@@ScriptParams",
			"@@AgentConnectionTimeout", 
			"@@Script"
									  };

        private ZalriRex.Tools.Threading.ControlledThread m_SupervisionLoop;

		private AgentExtensions.ExtensionFunctions ExtensionFunctions = new AgentExtensions.ExtensionFunctions();

		/// <summary>
		/// Lookup table from an action name such as "~login" to its handler, filled only by the
		/// constructor.
		/// </summary>
		private SortedDictionary<string, ActionInfo> m_SystemActions = new SortedDictionary<string, ActionInfo>();

		/// <summary>
		/// Parsed from the "debugFlags" setting in SettingsChanged and left unchanged when parsing
		/// fails.
		/// </summary>
		private DebugFlags m_DebugFlags = DebugFlags.NONE;

		/// <summary>
		/// Maps agent id to that agent's HTTP session. AdminAccess_AgentTeamChangedEvent reads it
		/// only inside lock(m_IdentifiedSessions), so every other access should take the same lock.
		/// </summary>
		private SortedDictionary<string,IHttpSession> m_IdentifiedSessions = new SortedDictionary<string, IHttpSession>();
		private StaticFilesProcessor m_StaticFilesProcessor = null;
		private int m_MaxHistorySize = 50;
		private EventShipping m_EventShipping = null;

		/// <summary>
		/// Load sets the definition, runs BaseLoad, and then allows only one instance per domain by
		/// checking for the "AgentSessionManager" entry before adding itself under that name. Any
		/// exception, including the cast in the SettingsChanged call when the definition is not
		/// BaseSettings, makes it return false.
		/// </summary>
		public override bool Load(string appID, IApplicationDefinition appDefinition)
		{
			bool fRes = base.Load(appID, appDefinition);
			try
			{
				m_ApplicationDefinition = appDefinition;
				if (!BaseLoad(appID, appDefinition))
					fRes=false;

				if (fRes)
				{
					Monitoring.Log("Loading Belnolia Client Application", MonitoringLevel.Essential);

					// A second client application in the same domain sees this entry and refuses
					// to load.
					if (Domain["AgentSessionManager"]!=null)
					{
						Monitoring.Log("Another instance of Client Application is already loaded", MonitoringLevel.Error);
						fRes = false;
					}
					else
					{
						BaseSettings bsSettings = appDefinition as BaseSettings;
						if (bsSettings!=null)
						{
							// Additions, changes and removals of settings all go through the same
							// handler, so the static file path, admin connection and debug flags
							// follow later edits too.
							bsSettings.SettingsAdded += new SettingsChangedDelegate(SettingsChanged);
							bsSettings.SettingsChanged += new SettingsChangedDelegate(SettingsChanged);
							bsSettings.SettingsRemoved += new SettingsChangedDelegate(SettingsChanged);
						}

						// Applies the current settings once, because the events above only fire on
						// later changes.
						SettingsChanged((BaseSettings)appDefinition);

						Monitoring.Log("\tStatic files location: " + m_StaticFilesPath, MonitoringLevel.Essential);

						Domain.Add("AgentSessionManager", this);
						// Shares a private admin access with other applications only when none is
						// registered yet, so an existing shared one is never replaced.
						if (m_AdminAccess != null && Domain["AdminAccess"] == null)
							Domain.Add("AdminAccess", m_AdminAccess);
					}
				}
			}
			catch 
			{
				fRes = false;
			}

			return fRes;
		}

		private string m_StaticFilesPath;
		private string m_StaticFilesSettings;
		private static Object m_StaticFilesLock = new Object();
		private HttpDomainSettings m_DomainSettings;
		private IApplicationDefinition m_ApplicationDefinition;

        private SupInfoCache m_SupInfoCache = new SupInfoCache();

        private List<SupervisionLoopItem> m_SupEventsList = new List<SupervisionLoopItem>(0);

		private SortedDictionary<string, AgentStateMachine> m_SipRegistrations = new SortedDictionary<string, AgentStateMachine>();

		/// <summary>
		/// Reacts only to HttpApplicationSettings. If the files path cannot be resolved, the
		/// previous m_StaticFilesPath stays.
		/// </summary>
		private void SettingsChanged(BaseSettings settings)
		{
			if (settings is HttpApplicationSettings) {
				HttpApplicationSettings has = settings as HttpApplicationSettings;
				try { m_StaticFilesPath = Path.GetFullPath(has.Settings["filesPath"]); }
				catch { }
				m_StaticFilesSettings = has.Settings["filesSettings"];
				if (has.Settings["adminConnection"] != null) {
					// Builds a new admin access only when the configured connection string differs
					// from the current one. On the first call m_AdminConnectionProperties is null,
					// so the ?. makes the comparison against null and a connection is always
					// created.
					if (has.Settings["adminConnection"] != m_AdminConnectionProperties?.GetConnectionString(null, null)) {
						m_AdminConnectionProperties = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_ApplicationDefinition, "adminConnection");
						Monitoring.Log("\tUsing private admin access", MonitoringLevel.Essential);
						m_AdminAccess = new AdminAccess(m_AdminConnectionProperties);
						// Subscribes before Start so that the initialized notification cannot be
						// missed.
						m_AdminAccess.InitializedEvent += new ZalriRex.Admin.InitializedDelegate(AdminAccess_Initialized);
						m_AdminAccess.Start(true, false);
					}
				}
				try {
					// Enum.Parse with ignoreCase true, so "none" and "NONE" both match; an unknown
					// name throws and is ignored here.
					if (has.Settings["debugFlags"] != null)
						m_DebugFlags = ((DebugFlags)Enum.Parse(typeof(DebugFlags), has.Settings["debugFlags"], true));
				}
				catch {
				}
			}
		}

		/// <summary>
		/// The order matters: create the dispatcher client, add the items it watches, settle on an
		/// admin access, subscribe to team changes, and only when all of that succeeded, register
		/// trigger handlers and start the supervision thread.
		/// </summary>
		public override bool Start()
		{
			bool fRes = base.Start();
			try
			{
                if (!BaseStart())
					fRes=false;

                if(fRes)
				{
					Monitoring.Log("Starting Belnolia Client Application", MonitoringLevel.Essential);

					// Receives every item and event type in hashtable-based data mode, and takes
					// the dispatcher from the domain entry "Dispatcher".
					m_Dispatcher = new DispatcherClient(Domain["Dispatcher"] as IDispatcher, DispatcherItemTypes.All, DispatcherEventTypes.All, DispatcherDataModes.HashtableBased);
					
					if (m_Dispatcher == null)
					{
						fRes=false;
					}
					else
					{
						m_Dispatcher.AddItem(DispatcherItemTypes.SiteRoutepoint, "9dea5ecb-f513-4542-a4da-1b88ab8cca58");
						m_Dispatcher.AddItem(DispatcherItemTypes.System, "BelnoliaClientPersistentData");
						
						// Without a private connection from the settings, falls back to the
						// "AdminAccess" instance registered in the domain by another application
						// or by Load.
						if (m_AdminAccess==null)
						{
							Monitoring.Log("\tUsing shared admin access", MonitoringLevel.Essential);
							lock(AppDomain.CurrentDomain) 
							{
								m_AdminAccess=(Domain["AdminAccess"] as AdminAccess);
							}
						}
					}

                    // Runs whichever admin access was chosen, so team edits made in the admin data
                    // reach sessions that are logged in.
                    m_AdminAccess.AgentTeamChangedEvent += new ZalriRex.Admin.AgentTeamChangedDelegate(AdminAccess_AgentTeamChangedEvent);
					
				}
			}
			catch 
			{
				fRes = false;

			}
			// Triggers are registered only on success, so a failed Start leaves the dispatcher
			// without handlers from this instance.
			if(fRes)
			{
                m_Dispatcher.RegisterTriggerTarget("@@Preview", new DispatcherTriggerDelegate(OnPreview));
                m_Dispatcher.RegisterTriggerTarget("@@Alerting", new DispatcherTriggerDelegate(OnAlerting));
				m_Dispatcher.RegisterTriggerTarget("@@VoiceConnected", new DispatcherTriggerDelegate(OnVoiceConnected));
                m_Dispatcher.RegisterTriggerTarget("@@ListeningRecording", new DispatcherTriggerDelegate(OnListeningRecording));
				m_Dispatcher.RegisterTriggerTarget("@@VoiceDisconnected", new DispatcherTriggerDelegate(OnVoiceDisconnected));

				DispatcherExtensions.RegisterAgentAvailableHandler(m_Dispatcher, new DispatcherExtensions.AgentAvailableHandlerDelegate(OnAgentAvailable));
				DispatcherExtensions.RegisterWarningHandler(m_Dispatcher, new DispatcherExtensions.WarningHandlerDelegate(OnWarning));

				m_Dispatcher.RegisterTriggerTarget("@@OOBInfo", new DispatcherTriggerDelegate(OnOOBInfo));
                m_Dispatcher.RegisterTriggerTarget("@@ForcePause", new DispatcherTriggerDelegate(OnForcePause));

				m_Dispatcher.RegisterTriggerTarget("@@MailConnected", new DispatcherTriggerDelegate(OnMailConnected));
				m_Dispatcher.RegisterTriggerTarget("@@MailDisconnected", new DispatcherTriggerDelegate(OnMailDisconnected));

				m_Dispatcher.RegisterTriggerTarget("@@ChatConnected", new DispatcherTriggerDelegate(OnChatConnected));
				m_Dispatcher.RegisterTriggerTarget("@@ChatDisconnected", new DispatcherTriggerDelegate(OnChatDisconnected));
				m_Dispatcher.RegisterTriggerTarget("@@ChatMessage", new DispatcherTriggerDelegate(OnChatMessage));

				m_Dispatcher.RegisterTriggerTarget("@@ConsultedAlerting", new DispatcherTriggerDelegate(OnConsultedAlerting));
				m_Dispatcher.RegisterTriggerTarget("@@ConsultedVoiceConnected", new DispatcherTriggerDelegate(OnConsultedVoiceConnected));
				m_Dispatcher.RegisterTriggerTarget("@@ConsultedVoiceDisconnected", new DispatcherTriggerDelegate(OnConsultedVoiceDisconnected));

				m_Dispatcher.RegisterTriggerTarget("@@MonitorStart", new DispatcherTriggerDelegate(OnMonitorStart));
				m_Dispatcher.RegisterTriggerTarget("@@MonitorEnd", new DispatcherTriggerDelegate(OnMonitorEnd));
				m_Dispatcher.RegisterTriggerTarget("@@DisableVoiceListen", new DispatcherTriggerDelegate(OnDisableVoiceListen));
				m_Dispatcher.RegisterTriggerTarget("@@ViewScreenStart", new DispatcherTriggerDelegate(OnViewScreenStart));
				m_Dispatcher.RegisterTriggerTarget("@@ViewScreenStop", new DispatcherTriggerDelegate(OnViewScreenStop));

                m_Dispatcher.RegisterTriggerTarget("@@RecordingStart", new DispatcherTriggerDelegate(OnRecordingStart));
                m_Dispatcher.RegisterTriggerTarget("@@RecordingStop", new DispatcherTriggerDelegate(OnRecordingStop));

                m_Dispatcher.RegisterTriggerTarget("@@VoiceConference", new DispatcherTriggerDelegate(OnVoiceConference));

				m_Dispatcher.RegisterTriggerTarget("@@ConsultationStart", new DispatcherTriggerDelegate(OnConsultationStart));
				m_Dispatcher.RegisterTriggerTarget("@@ConsultationStop", new DispatcherTriggerDelegate(OnConsultationStop));

				m_Dispatcher.DataChanged += new DispatcherDataDelegate(OnDispatcherDataChanged);
				m_Dispatcher.ItemRemoved += new DispatcherItemDelegate(OnDispatcherItemRemoved);

                // The supervision loop runs on its own controlled thread, and Unload stops that
                // thread.
                m_SupervisionLoop = new ControlledThread(new ControlledThreadStart(SupervisionLoop), "Supervision async pool", ThreadPriority.Normal).Start();
			}

			return fRes;
		}

		public override bool Unload()
		{
            // Stops the supervision thread with a 1000 wait before the base unload. It is skipped
            // when Start never created the thread.
            if (m_SupervisionLoop != null) m_SupervisionLoop.Stop(1000);
			BaseUnload();
			return base.Unload();
		}

		private void PublishActiveTeams(string agentId, TeamCollection teams) 
		{
			List<string> tmpTeams = new List<string>();
			for (int i = 0; i < teams.Count; i++)
			{
				if (teams [i].Active)
					tmpTeams.Add(teams[i].TeamId); 
			}
			// Add dataItem in DispatcherItemTypes.Agent
			m_Dispatcher.SetItemData(DispatcherItemTypes.Agent, agentId, "@@Teams", tmpTeams.ToArray());
        }

		/// <summary>
		/// Looks up the agent's session under the lock and releases the lock before doing the work.
		/// The agent's team list is then rebuilt from the new admin data.
		/// </summary>
		private void AdminAccess_AgentTeamChangedEvent(Agent oldValue, Agent newValue) 
        {
            try
            {
                IHttpSession session = null;

                lock (m_IdentifiedSessions)
                {
                    if (m_IdentifiedSessions.ContainsKey(newValue.Id))
                    {
                        session = m_IdentifiedSessions[newValue.Id];
                    }
                }

                if (session != null)
                {
                    AgentStateMachine agent = session["agent"] as AgentStateMachine;

                    if (agent != null)
                    {
                        TeamCollection tmpList = new TeamCollection();

                        for (int i = 0; i < newValue.AgentTeams.Count; i++)
                        {
                            TeamInfo tmp = null;

                            // Keeps the Active flag the agent already had for a team. A newly
                            // assigned team starts as active, and a team whose Team object is null
                            // is left out.
                            if (agent.Teams.Contains(newValue.AgentTeams[i].TeamId))
                                tmp = agent.Teams[newValue.AgentTeams[i].TeamId];

                            if (newValue.AgentTeams[i].Team != null)
                                tmpList.Add(new TeamInfo(newValue.AgentTeams[i].TeamId, tmp != null ? tmp.Active : true, newValue.AgentTeams[i].Team.Description));
                        }

                        // Replaces the whole list, so teams removed in admin disappear from the
                        // agent.
                        agent.Teams = tmpList;

                        // The browser is told only when the agent may pick teams, but the
                        // dispatcher is always updated.
                        if (agent.AllowTeamSelection)
                            session.AddEvent(new AgentTeamsChangedEvent(tmpList));

                        PublishActiveTeams(newValue.Id, tmpList);
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
            }
		}

		private void AdminAccess_Initialized()
		{
			Monitoring.Log("Admin access initialized", MonitoringLevel.Essential);
		}

		/// <summary>
		/// Looks the account up in admin data and returns the stored password as the credential. It
		/// returns null for an unknown account.
		/// </summary>
		public override NetworkCredential GetCredential(string userName, IHttpSession session) {
			Agent agent = m_AdminAccess.GetAgentByAccount(userName);
			if (agent == null) return null;

			return new NetworkCredential(userName, agent.Password);
		}

		/// <summary>
		/// Returns false for a null credential or an unknown account and true when the account is
		/// found. The password is not compared here.
		/// </summary>
		public override bool Authorize(NetworkCredential credential, IHttpSession session) {
			if (credential == null) return false;
			Agent agent = m_AdminAccess.GetAgentByAccount(credential.UserName);
			if (agent == null) return false;
			return true;
		}

		private Nullable<int> ComputeWrapupTime(AgentStateMachine state, ContactInfo cInfo, out bool forceTerminate, out bool forceReady, out bool extendable, out PostWrapupOption options) {
			int wrapuptime;
			bool opposite = true;
			Nullable<bool> wrapupextendable = null;
			PostWrapupOption wrapupaddoptions = PostWrapupOption.None;
			PostWrapupOption wrapupdenyoptions = PostWrapupOption.None;
            string sCtx = "WrapupTime A:" + state.AgentID + " C:" + cInfo.Id;
            
            wrapuptime = m_AdminAccess.WrapupTime;
            wrapupaddoptions |= m_AdminAccess.AllowedPostWrapupOptions;
            if (opposite) wrapupdenyoptions |= m_AdminAccess.DeniedPostWrapupOptions;
            else wrapupaddoptions &= ~m_AdminAccess.DeniedPostWrapupOptions;
            wrapupextendable = m_AdminAccess.WrapupExtendable;

            Monitoring.Log("Default is " + wrapuptime.ToString() + "; requests " + wrapupaddoptions.ToString() + "; denies " + wrapupdenyoptions.ToString() + (wrapupextendable.HasValue ? "; exten " + wrapupextendable.Value.ToString() : ""), sCtx, MonitoringLevel.Data);

            forceTerminate = forceReady = false;

			ZalriRex.Admin.IActivity activity = null;
			ZalriRex.Admin.Team team = null;
			ZalriRex.Admin.Qualification qual = null;
			ZalriRex.Admin.Agent agent = state.AdminAgent as ZalriRex.Admin.Agent;

			if (cInfo.ActivityId != null)
				activity = m_AdminAccess.GetActivity(cInfo.ActivityId);

			// The team comes from dispatcher contact data, not from the agent, so it is the team
			// the contact was handled under.
			string sTeamId = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, cInfo.Id, "@@Team") as string;
			if (sTeamId != null)
				team = m_AdminAccess.GetTeam(sTeamId);
			
			if (cInfo.LastQualification != null)
				qual = m_AdminAccess.GetQualification(cInfo.LastQualification);

			if (activity != null) {
				wrapupaddoptions |= activity.AllowedPostWrapupOptions;
				if (opposite) wrapupdenyoptions |= activity.DeniedPostWrapupOptions;
				else wrapupaddoptions &= ~activity.DeniedPostWrapupOptions;
				// Within one level, the add, subtract and set steps run in that order, so
				// SetWrapupTime wins over the other two. Example: a default of 30, an activity
				// with Add of 15 gives 45, a team with Set of 20 gives 20, and a qualification
				// with Sub of 25 gives -5, which is clamped to 0 at the end.
				if ((activity.AllowedPostWrapupOptions & PostWrapupOption.AddWrapupTime) !=0) wrapuptime += activity.WrapupTime;
				if ((activity.AllowedPostWrapupOptions & PostWrapupOption.SubWrapupTime) !=0) wrapuptime -= activity.WrapupTime;
				if ((activity.AllowedPostWrapupOptions & PostWrapupOption.SetWrapupTime) !=0) wrapuptime = activity.WrapupTime;
				if (activity.WrapupExtendable != null) {
					// Once the flag is false it stays false. A true level keeps the current value,
					// and a level with a value only takes over when nothing was set yet. Example:
					// admin gives null, the activity true makes it true, the team false makes it
					// false, and the agent true leaves it false.
					if (opposite && wrapupextendable != null) wrapupextendable = !activity.WrapupExtendable.Value ? false : wrapupextendable;
					else wrapupextendable = activity.WrapupExtendable.Value;
				}
				Monitoring.Log("Activity " + activity.Id + " applied; Delay " + wrapuptime.ToString() + "; requests " + wrapupaddoptions.ToString() + "; denies " + wrapupdenyoptions.ToString() + (wrapupextendable.HasValue ? "; exten " + wrapupextendable.Value.ToString() : ""), sCtx, MonitoringLevel.Data);
			}

			if (team != null) {
				wrapupaddoptions |= team.AllowedPostWrapupOptions;
				if (opposite) wrapupdenyoptions |= team.DeniedPostWrapupOptions;
				else wrapupaddoptions &= ~team.DeniedPostWrapupOptions;
				if ((team.AllowedPostWrapupOptions & PostWrapupOption.AddWrapupTime) !=0) wrapuptime += team.WrapupTime;
				if ((team.AllowedPostWrapupOptions & PostWrapupOption.SubWrapupTime) !=0) wrapuptime -= team.WrapupTime;
				if ((team.AllowedPostWrapupOptions & PostWrapupOption.SetWrapupTime) !=0) wrapuptime = team.WrapupTime;
				if (team.WrapupExtendable != null) {
					if (opposite && wrapupextendable != null) wrapupextendable = !team.WrapupExtendable.Value ? false : wrapupextendable;
					else wrapupextendable = team.WrapupExtendable.Value;
				}
				Monitoring.Log("Team " + team.Id + " applied; Delay " + wrapuptime.ToString() + "; requests " + wrapupaddoptions.ToString() + "; denies " + wrapupdenyoptions.ToString() + (wrapupextendable.HasValue ? "; exten " + wrapupextendable.Value.ToString() : ""), sCtx, MonitoringLevel.Data);
			}

			if (qual != null) {
				wrapupaddoptions |= qual.AllowedPostWrapupOptions;
				if (opposite) wrapupdenyoptions |= qual.DeniedPostWrapupOptions;
				else wrapupaddoptions &= ~qual.DeniedPostWrapupOptions;
				if ((qual.AllowedPostWrapupOptions & PostWrapupOption.AddWrapupTime) !=0) wrapuptime += qual.WrapupTime;
				if ((qual.AllowedPostWrapupOptions & PostWrapupOption.SubWrapupTime) !=0) wrapuptime -= qual.WrapupTime;
				if ((qual.AllowedPostWrapupOptions & PostWrapupOption.SetWrapupTime) !=0) wrapuptime = qual.WrapupTime;
				if (qual.WrapupExtendable != null) {
					if (opposite && wrapupextendable != null) wrapupextendable = !qual.WrapupExtendable.Value ? false : wrapupextendable;
					else wrapupextendable = qual.WrapupExtendable.Value;
				}
				Monitoring.Log("Qualification " + qual.Id + " applied; Delay " + wrapuptime.ToString() + "; requests " + wrapupaddoptions.ToString() + "; denies " + wrapupdenyoptions.ToString() + (wrapupextendable.HasValue ? "; exten " + wrapupextendable.Value.ToString() : ""), sCtx, MonitoringLevel.Data);
			}

			if (agent != null) {
				wrapupaddoptions |= agent.AllowedPostWrapupOptions;
				if (opposite) wrapupdenyoptions |= agent.DeniedPostWrapupOptions;
				else wrapupaddoptions &= ~agent.DeniedPostWrapupOptions;
				if ((agent.AllowedPostWrapupOptions & PostWrapupOption.AddWrapupTime) !=0) wrapuptime += agent.WrapupTime;
				if ((agent.AllowedPostWrapupOptions & PostWrapupOption.SubWrapupTime) !=0) wrapuptime -= agent.WrapupTime;
				if ((agent.AllowedPostWrapupOptions & PostWrapupOption.SetWrapupTime) !=0) wrapuptime = agent.WrapupTime;
				if (agent.WrapupExtendable != null) {
					if (opposite && wrapupextendable != null) wrapupextendable = !agent.WrapupExtendable.Value ? false : wrapupextendable;
					else wrapupextendable = agent.WrapupExtendable.Value;
				}
				Monitoring.Log("Agent " + agent.Id + " applied; Delay " + wrapuptime.ToString() + "; requests " + wrapupaddoptions.ToString() + "; denies " + wrapupdenyoptions.ToString() + (wrapupextendable.HasValue ? "; exten " + wrapupextendable.Value.ToString() : ""), sCtx, MonitoringLevel.Data);
			}

			// Null after every level means not extendable.
			if (wrapupextendable != null) extendable = wrapupextendable.Value;
			else extendable = false;
			// Example: allowing ForceReady|ForceTerminate at the team level while the agent denies
			// ForceReady leaves only ForceTerminate.
			options = (wrapupaddoptions & ~wrapupdenyoptions);

			if ((options & PostWrapupOption.ForceTerminate) != 0) {
				forceTerminate = true;
			}
			if ((options & PostWrapupOption.ForceReady) != 0) {
				forceReady = true;
			}

			// Subtracting levels can go below zero, so the result is clamped to 0 and a non-null
			// value is always returned.
			if (wrapuptime < 0) {
				wrapuptime = 0;
			}
			Monitoring.Log("WrapupTime result: " + wrapuptime.ToString() + " FT:" + forceTerminate.ToString() + " FR:" + forceReady.ToString() + " EX:" + (wrapupextendable.ToString()), sCtx, MonitoringLevel.Data);
			return wrapuptime;
        }

    }
}
