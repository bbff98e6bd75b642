/*
 * Acts as the CTI controller that connects call control to the dispatcher and to shared admin
 * data. The constructor binds counters, picks a monitoring sink, and reads admin data from the
 * settings domain. It then starts the dialer, per-carrier delay and contact-removal workers. When
 * a dispatcher is present, it registers as a client and maps trigger and data-change names to
 * handlers. A transfer request goes through TransferRequested, which resolves the destination to
 * an agent, a queue, an inbound activity, a mapped extension or an external number.
 * InternalEvtTransferRequested then performs the transfer and reports it. m_Core starts null and
 * every call-control handler dereferences it, so it must be assigned before those handlers run.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using ZalriRex.Admin;
using ZalriRex.Tools;
using ZalriRex.Tools.Collections;
using ZalriRex.Tools.Threading;
using ZalriRex.Tools.Diagnostics;
using ZalriRex.ClientChannels;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using Belnolia.DispatcherWellKnown.Service;
using ZalriRex.Dispatcher;
using DispatcherExtensions = ZalriRex.Dispatcher.DispatcherExtensions;
using ZalriRex.SipServer;
using ZalriRex.SipServer.Sip;
using ZalriRex.SipServer.Sdp;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.EventManagerClient;

namespace ZalriRex.ApplicationServer
{
	public partial class TortaVik : ICtiController
	{
		/// <summary>
		/// Call-control core used for conversation lookups, private lines, destination checks and
		/// association lookups; it is null until assigned outside the constructor.
		/// </summary>
		internal ZalriRex.ApplicationServer.ICtiCore m_Core = null;
		internal ZalriRex.ApplicationServer.ICtiSettings m_Settings = null;
		/// <summary>
		/// Public so the performance counter binding in the constructor can reach it.
		/// </summary>
		public ZalriRex.Tools.Diagnostics.PerformanceCounter StatsEventsQueueLength;
		/// <summary>
		/// Handed to the dialer processing thread as its queue counter in the constructor, right
		/// after counter binding and before the thread starts.
		/// </summary>
		public ZalriRex.Tools.Diagnostics.PerformanceCounter DialerRequestsQueueLength;

		/// <summary>
		/// Either the monitor published in the AppDomain under "Monitoring" or a NullMonitoring
		/// instance, chosen by the Debug setting.
		/// </summary>
		private IMonitoring Monitoring;
		
		internal SortedList<string, IApplicationServerCustomObject> m_ManagerRecorders = new SortedList<string, IApplicationServerCustomObject>();

		/// <summary>
		/// Shared admin data (agents, queues, activities, carriers, numbering rules) read from the
		/// settings domain entry "AdminAccess".
		/// </summary>
		internal AdminAccess m_Admin = null;

		/// <summary>
		/// Captured once at construction from the local time zone, so a later daylight-saving
		/// change does not update it.
		/// </summary>
		private TimeSpan m_UtcOffset;

		/// <summary>
		/// Stays null when the settings domain has no "Dispatcher" entry; every trigger and
		/// data-change handler is registered through it.
		/// </summary>
		private ZalriRex.Dispatcher.DispatcherClient m_DispatcherClient = null;
		internal SortedList<string, string> m_LocationAgentLookup = new SortedList<string, string>();
		private SortedList<string, AgentMonitoringHelper> m_AgentsWaitingForNext = new SortedList<string, AgentMonitoringHelper>();
		private Dictionary<string, string> m_AgentsConversationCleanup = new Dictionary<string, string>();
		/// <summary>
		/// Single worker that runs ProcessDialerRequest for queued dialer requests.
		/// </summary>
		private QueueProcessingThread m_DialerProcessingThread = null;
		/// <summary>
		/// Single worker that runs ProcessContactRemoval.
		/// </summary>
		private QueueProcessingThread m_ContactTerminator = null;
		/// <summary>
		/// Pool that runs ProcessDelayedDialerRequest, sized from the carrier count in the
		/// constructor.
		/// </summary>
		private QueueProcessingPool m_DelayHelper = null;
		private SortedList<string, ICtiSubscription> m_Subscriptions = new SortedList<string, ICtiSubscription>();
		private Dictionary<string, DateTime> m_LastDialRequestProcessed = new Dictionary<string, DateTime>();
		private AsyncExecutionTimer m_Delayer = new AsyncExecutionTimer();

		private DateTime m_LastCarrierOverloadWarning = DateTime.MinValue;

		/// <summary>
		/// Constant bound of 50 that goes with the measures table below.
		/// </summary>
		private const int maxMeasures = 50;
		/// <summary>
		/// Maps a key to a concurrent stack of stopwatches, so several threads can push and pop
		/// timings under one key.
		/// </summary>
		private SortedList<string, ConcurrentStack<Stopwatch>> measures = new SortedList<string, ConcurrentStack<Stopwatch>>();
		private Dictionary<string, SSHElement> m_PostConversationSShClients = new Dictionary<string, SSHElement>();
        
		/// <summary>
		/// Requires settings.Domain to hold "AdminAccess". The order matters: the counters are
		/// bound before DialerRequestsQueueLength is handed to the dialer thread.
		/// </summary>
		public TortaVik(ZalriRex.ApplicationServer.ICtiSettings settings)
		{
			// Bind performance counters.
			try
			{
				// A binding failure is swallowed, so the controller still starts without
				// performance counters.
				ControllerPerformanceCounters.CommonCounters.Bind(this, settings.ServerId, true);
			}
			catch
			{}

			m_Settings = settings;
			
			//Assumes that the local system is now within the same UtcOffset range during the year
			m_UtcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);

			try
			{
				// With Debug above zero, the monitor comes from AppDomain data; the 'as' cast
				// yields null if that entry is not an IMonitoring. Otherwise a NullMonitoring
				// logging at every level is used.
				if (settings.Debug > 0)
					Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
				else
				{
					Monitoring = new NullMonitoring();
					Monitoring.LogLevel = MonitoringLevel.All;
				}
			}
			catch
			{}

			// Every log call in this class passes a category string, usually "TortaVik".
			Monitoring.Log(string.Format("Controller {0} starting...", m_Settings.ServerId), "TortaVik");

			// The 'as' cast turns a missing or wrongly typed entry into null, which is logged as
			// critical without stopping construction.
			m_Admin = m_Settings.Domain["AdminAccess"] as ZalriRex.Admin.AdminAccess;
			if (m_Admin == null)
			{
				Monitoring.Log("No shared AdminAccess available!", "TortaVik", MonitoringLevel.Critical);
			}

			// One worker per configured carrier, with at least one: three carriers give three
			// workers, zero carriers give one.
			m_DelayHelper = new QueueProcessingPool(m_Admin.Carriers.Length == 0 ? 1 : m_Admin.Carriers.Length, ProcessDelayedDialerRequest, "Dialer request by carrier", ThreadPriority.Normal);

			//Start dialer processing...
			m_DialerProcessingThread = new QueueProcessingThread(ProcessDialerRequest, "Dialer processing thread", ThreadPriority.Normal, 0);
			// The counter is attached before Start so the queue length is tracked from the first
			// request.
			m_DialerProcessingThread.QueueCounter = DialerRequestsQueueLength;
			m_DialerProcessingThread.Start();

			m_ContactTerminator = new QueueProcessingThread(ProcessContactRemoval, "Contact terminator processing thread", ThreadPriority.Normal, 3600000);
			m_ContactTerminator.Start();

			// The dispatcher registration below runs only when the domain supplies an IDispatcher.
			IDispatcher disp = m_Settings.Domain["Dispatcher"] as IDispatcher;
			if (disp != null)
			{

				//Register as main dispatching client
				if (disp is MainDispatcher)
					m_DispatcherClient = new ZalriRex.Dispatcher.DispatcherClient(disp,
																									  DispatcherItemTypes.CtiService |
																									  DispatcherItemTypes.Contact |
																									  DispatcherItemTypes.Agent,
																									  DispatcherEventTypes.Dequeued |//Receiving an event will automatically trigger new server in case of mirroring.
																									  DispatcherEventTypes.AgentAvailable |
																									  DispatcherEventTypes.DistributionFound |
																									  DispatcherEventTypes.NextAgentFound,
																									  DispatcherDataModes.Item);//Do not let main dispatcher run state copy
				else
					m_DispatcherClient = new ZalriRex.Dispatcher.DispatcherClient(disp,
																							  DispatcherItemTypes.Contact |
																							  DispatcherItemTypes.Agent,
																							  DispatcherEventTypes.Dequeued |
																							  DispatcherEventTypes.AgentAvailable |
																							  DispatcherEventTypes.DistributionFound,
																							  DispatcherDataModes.Item);
				// Item removals from the dispatcher are routed to OnItemRemoved.
				m_DispatcherClient.ItemRemoved += new ZalriRex.Dispatcher.DispatcherItemDelegate(OnItemRemoved);

				try
				{
					// Publishes the SIP CTI service item so that OnItemExecuted can answer
					// triggers addressed to it. Any failure here is ignored.
					m_DispatcherClient.AddItem(DispatcherItemTypes.CtiService, WellKnown.Sip.ServiceId);
				}
				catch
				{
				}

				//Register methods that can be called by trigger
				m_DispatcherClient.ItemExecuted += new ZalriRex.Dispatcher.DispatcherExecuteDelegate(OnItemExecuted);
				// Each trigger name starting with "@@" is bound to one handler, and the dispatcher
				// calls that handler when the trigger fires on a registered item.
				m_DispatcherClient.RegisterTriggerTarget("@@SessionState", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnSessionState));
				// Direct and indirect agent-available notifications are wired through
				// DispatcherExtensions rather than by trigger name.
				DispatcherExtensions.RegisterAgentAvailableHandler(m_DispatcherClient, new DispatcherExtensions.AgentAvailableHandlerDelegate(OnAgentAvailable));
				DispatcherExtensions.RegisterIndirectAgentAvailableHandler(m_DispatcherClient, new DispatcherExtensions.AgentAvailableHandlerDelegate(OnIndirectAgentAvailable));
				m_DispatcherClient.RegisterTriggerTarget("@@WrapupStateChanged", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnAgentWrapupStateChanged));
				m_DispatcherClient.RegisterTriggerTarget("@@DoLogin", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoLogin));
				m_DispatcherClient.RegisterTriggerTarget("@@DoLogout", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoLogout));
				m_DispatcherClient.RegisterTriggerTarget("@@DoHangup", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoHangup));
				m_DispatcherClient.RegisterTriggerTarget("@@DoHold", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoHold));
				m_DispatcherClient.RegisterTriggerTarget("@@DoRetrieve", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoRetrieve));
				m_DispatcherClient.RegisterTriggerTarget("@@DoAlternate", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoAlternate));
				m_DispatcherClient.RegisterTriggerTarget("@@DoConference", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoConference));
				m_DispatcherClient.RegisterTriggerTarget("@@DoExternalSpy", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnExternalSpy));
				m_DispatcherClient.RegisterTriggerTarget("@@DoTransfer", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoTransfer));
				m_DispatcherClient.RegisterTriggerTarget("@@DoForward", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoForward));
				m_DispatcherClient.RegisterTriggerTarget("@@DoNewCall", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoNewCall));
				m_DispatcherClient.RegisterTriggerTarget("@@VoiceListeningStart", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnVoiceListeningStart));
				m_DispatcherClient.RegisterTriggerTarget("@@VoiceListeningStop", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnVoiceListeningStop));
				m_DispatcherClient.RegisterTriggerTarget("@@DoSendDtmf", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoSendDtmf));
				m_DispatcherClient.RegisterTriggerTarget("@@EnterSearchMode", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnEnterSearchMode));
				m_DispatcherClient.RegisterTriggerTarget("@@DoStartRecording", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoStartRecording));
				m_DispatcherClient.RegisterTriggerTarget("@@DoStopRecording", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoStopRecording));
				m_DispatcherClient.RegisterTriggerTarget("@@Enqueued", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnACDEnqueued));
				m_DispatcherClient.RegisterTriggerTarget("@@Dequeued", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnACDDequeued));
				m_DispatcherClient.RegisterTriggerTarget("@@DistributionFound", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnACDDistributionFound));
				m_DispatcherClient.RegisterTriggerTarget("@@QueuePositionChanged", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnACDQueuePositionChanged));
				m_DispatcherClient.RegisterTriggerTarget("@@RequestDial", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDialerRequestDial));
				m_DispatcherClient.RegisterTriggerTarget("@@CancelDial", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDialerCancelDial));
				m_DispatcherClient.RegisterTriggerTarget("@@VoiceConnectionNotNeeded", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnVoiceConnectionNotNeeded));
				// Both "@@DoRecordingListen" and "@@DoVoicemailListen" route to the same handler,
				// OnDoVoicemailListen.
				m_DispatcherClient.RegisterTriggerTarget("@@DoRecordingListen", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoVoicemailListen));
				m_DispatcherClient.RegisterTriggerTarget("@@DoVoicemailListen", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoVoicemailListen));
				m_DispatcherClient.RegisterTriggerTarget("@@DoLastConversationListen", new ZalriRex.Dispatcher.DispatcherTriggerDelegate(OnDoLastConversationListen));

				//Register properties that can be fetched
				m_DispatcherClient.RegisterDataChangeTarget("@@DistributionInfo", new ZalriRex.Dispatcher.DispatcherDataDelegate(OnDistributionInfoChanged));
				// Data-change targets run their handler when the named dispatcher data changes.
				m_DispatcherClient.RegisterDataChangeTarget("@@Pause", new ZalriRex.Dispatcher.DispatcherDataDelegate(OnPauseChanged));
				m_DispatcherClient.RegisterDataChangeTarget("@@RecordingForbidden", new ZalriRex.Dispatcher.DispatcherDataDelegate(OnRecordingForbidden));

			}
		}

		/// <summary>
		/// Appends each non-empty header in URI query style, starting with '?' if strBase has no
		/// '?' yet and using '&amp;' after that. For example, "sip:1@h" with "a=1", "" and "b=2"
		/// gives "sip:1@h?a=1&amp;b=2". Null or empty headers are skipped.
		/// </summary>
		public static string IncludeHeaders(string strBase, params string[] headers)
		{
			// Checking for an existing '?' lets this be called repeatedly on the same string
			// without starting a second query part.
			bool usedParam = (strBase.IndexOf('?') >= 0);
			for (int i = 0; i < headers.Length; i++)
			{
				if (!string.IsNullOrEmpty(headers[i]))
				{
					if (usedParam)
						strBase = strBase + "&" + headers[i];
					else
					{
						strBase = strBase + "?" + headers[i];
						usedParam = true;
					}
				}
			}
			return strBase;
		}
		
		/// <summary>
		/// Keeps the text before the first '@', then keeps everything after the first ':'.
		/// "sip:alice@host" gives "alice", and "sip:a:b@h" gives "a:b". A string with neither
		/// character is returned unchanged.
		/// </summary>
		private static string ExtractUserFromUriString(string strUri)
		{
			string[] split = strUri.Split('@');

			if (split.Length > 1)
				strUri = split[0];

			// The limit of 2 keeps any later colons in the user part.
			split = strUri.Split(new char[] { ':' }, 2);

			if (split.Length > 1)
				strUri = split[1];

			return strUri;
		}

		/// <summary>
		/// Strips a leading "sip:" or "sips:" and everything from the first '@', so "sips:100@host"
		/// gives "100". "sips:" is not matched by the "sip:" test because its fourth character
		/// differs.
		/// </summary>
		private static string CleanVoiceDestination(string destination)
		{
			if (destination.StartsWith("sip:"))
				destination = destination.Substring(4);

			if (destination.StartsWith("sips:"))
				destination = destination.Substring(5);

			int i = -1;
			i = destination.IndexOf("@");
			if (i >= 0)
				destination = destination.Substring(0, i);

			return destination;
		}

		/// <summary>
		/// Answers synchronous execute requests only for the SIP CTI service item. An unknown
		/// trigger, a parameter that is not a non-empty string, or an unknown call id all give
		/// null.
		/// </summary>
		private object OnItemExecuted(DispatcherItemTypes sourceItem, string sourceId, string triggerId, object parameters)
		{
			string keyString;
			if (sourceItem == DispatcherItemTypes.CtiService && sourceId == WellKnown.Sip.ServiceId)
			{
				if (triggerId == "@@GetOutboundPrivateLines")
				{
					keyString = parameters as string;
					if (!string.IsNullOrEmpty(keyString))
					{
						// The parameter is the lookup key passed to the core.
						return m_Core.GetOutboundPrivateLines(keyString);
					}
				}
				else if (triggerId == "@@GetPrivateLines")
				{
					keyString = parameters as string;
					if (!string.IsNullOrEmpty(keyString))
					{
						return m_Core.GetPrivateLines(keyString);
					}
				}
				else if (triggerId == WellKnown.Sip.Execute.GetContactId)
				{
					// The parameter is a call id; the reply is the contact id stored on the
					// matching conversation.
					ICtiConversation conv =  m_Core.GetConversationByCallId(parameters as string);
					if (conv != null)
					{
						return conv.GetUserData(ConversationExtraData.ContactId);
					}

				}
			}
			return null;
		}

		/// <summary>
		/// Only logs the request; returning true accepts the popup.
		/// </summary>
		public bool EvtPopupRequested(string requestor, string destination)
		{
			Monitoring.Log(string.Format("Popup requested to {0} from {1}", destination, requestor), "TortaVik");
			return true;
		}

		public bool EvtPopupRequested(ICtiConversation conversation, ICtiParty requestor, string destination)
		{
			Monitoring.Log(string.Format("Popup requested to {0} in conversation {1}", destination, conversation), "TortaVik");
			return true;
		}

		/// <summary>
		/// Only logs the request; no call is placed from this overload.
		/// </summary>
		public bool EvtMakeCallRequested(string requestor, Destination destination)
		{
			Monitoring.Log(string.Format("Make call requested to {0} from {1}", destination, requestor), "TortaVik");
			return true;
		}

		/// <summary>
		/// Handles a consultation call. If the requestor already holds every other party, the new
		/// call is placed directly. Otherwise the target is stored and the requestor's hold is
		/// started. Every path returns true.
		/// </summary>
		public bool EvtMakeCallRequested(ICtiConversation conversation, ICtiParty requestor, ZalriRex.ApplicationServer.Destination destination)
		{
			Monitoring.Log(string.Format("Consultation requested to {0} in conversation {1}", destination.RawValue, conversation.Id), "TortaVik");

			if ((requestor != null) && (destination != null))
			{
				// The other parties must be on hold before a second call can be placed for the
				// requestor.
				if (conversation.IsHoldingEveryone(requestor))
				{
					// An invalid destination sends a warning to the agent and ends the request
					// without a call.
					if (!m_Core.IsDestinationValid(destination.RawValue))
					{
						try
						{
							DispatcherExtensions.SetAgentWarning(m_DispatcherClient, requestor.Address, "Consultation failed: incorrect destination or lack of resource.");
						}
						catch { }
						return true;
					}

					// Tags the conversation with this server's id, and with the default carrier's
					// code when the destination uses a carrier.
					conversation.Properties.Add("x-cr-acc", m_Settings.ServerId);
					if ((destination == null) || destination.UseCarrier)
						conversation.Properties.Add("x-cr-prov", m_Admin.GetCarrier("defaultcarrier++++++++++++++++++").Code);

					destination.ExternalLine = true;
					
					// The third argument is true only for a destination whose role is Cable.
					PartyResult newP = conversation.MakeCall(requestor, destination, (destination.Role == PartyRole.Cable));
					if (!newP.IsSuccess)
					{
						try
						{
							DispatcherExtensions.SetAgentWarning(m_DispatcherClient, requestor.Address, "Consultation failed: invalid destination or lack of resource.");
						}
						catch { }
					}
				}
				else
				{
					// The target and requestor are saved in conversation user data before the hold
					// is issued.
					conversation.SetUserData(ConversationExtraData.ConsultingDestination, destination);
					conversation.SetUserData(ConversationExtraData.ConsultingRequestor, requestor);
					conversation.Hold(requestor);
				}
			}
			return true;
		}

		public bool EvtTransferRequested(ZalriRex.ApplicationServer.ICtiConversation conversation, ZalriRex.ApplicationServer.ICtiParty requestor, string destination)
		{
			return TransferRequested(conversation, requestor, destination, false);
		}

		/// <summary>
		/// Resolves the destination in this order: agent (by account, then id), queue (by short
		/// code, then id), inbound voice activity (then any activity). If none match, it applies
		/// numbering rules and the blacklist and retries. The external-number path at the end runs
		/// when nothing matches or when an exception is caught in the internal branches. It returns
		/// false only when the destination is refused, and the value of the overflow-loop checks
		/// otherwise.
		/// </summary>
		internal bool TransferRequested(ZalriRex.ApplicationServer.ICtiConversation conversation, ZalriRex.ApplicationServer.ICtiParty requestor, string destination, bool agentRequest)
		{
			bool ret = false;
			Monitoring.Log(string.Format("Transfer requested to {0} in conversation {1}", destination, conversation.Id), "TortaVik");
			// Removes the x-cr-rec property before any routing decision is made.
			conversation.Properties.Remove("x-cr-rec");
			string contactId = conversation.GetUserData(ConversationExtraData.ContactId) as string;
			Destination realDestination = null;
			// EvtTransferRequested always passes false here.
			conversation.SetUserData(ConversationExtraData.AgentRequestedForward, agentRequest);//Track change method

			// A null requestor or destination is accepted without doing anything.
			if ((requestor != null) && (destination != null))
			{
				NumberingRule rule = null;
				ZalriRex.Admin.Agent requestingAgent = m_Admin.GetAgent(requestor.Address);
				// Statistics record the destination as requested, before any numbering-rule
				// replacement.
				StatTempForwardStart(contactId, destination, requestor.Address);

				Agent destAgent = m_Admin.GetAgentByAccount(destination);
				if (destAgent == null)
					destAgent = m_Admin.GetAgent(destination);

				Queue destQueue = m_Admin.GetQueueByShortCode(destination);
				if (destQueue == null)
					destQueue = m_Admin.GetQueue(destination);

				InboundActivity destActivity = m_Admin.GetInboundActivity(destination, ZalriRex.MediaType.Voice, null);
				if (destActivity == null)
					destActivity = m_Admin.GetActivity(destination) as InboundActivity;

				// Numbering rules apply only when nothing internal matched and the requestor has a
				// Location. A rule for the agent's account is tried first, then one for the
				// requestor's ShortDNIS.
				if ((destAgent == null) && (destQueue == null) && (destActivity == null))
				{//Could still use activity, destinations matching numbering rule

					if (!string.IsNullOrEmpty(requestor.Location))
					{
						if (requestingAgent != null)
							rule = m_Admin.GetMatchingNumberingRule(requestor.Location, requestingAgent.Account, destination, NumberingCallType.Both);
						if (rule == null)
							rule = m_Admin.GetMatchingNumberingRule(requestor.Location, requestor.ShortDNIS, destination, NumberingCallType.Both);
					}
					
					if (rule != null)
					{
						// A rule that forbids the destination warns the agent and refuses the
						// transfer.
						if (!rule.Allowed)
						{
							if (requestingAgent != null)
								WarningDestinationNotAllowed(requestingAgent.Id);
							return false; //Not allowed
						}
						// The replaced destination is what the lookups below retry with and what
						// the external path dials.
						if (!string.IsNullOrEmpty(rule.DestinationReplace))
						{//Changing destination
							destination = rule.ApplyDestinationReplacement(destination);
						}
					}

					// Any positive blacklist result refuses the transfer, with a warning to the
					// requesting agent if there is one.
					if (CheckBlackList(contactId, null, destination, -1) > 0)
					{
						if (requestingAgent != null)
						WarningDestinationNotAllowed(requestingAgent.Id);
						return false;//Not allowed
					}

					//Retry with new destination
					destAgent = m_Admin.GetAgentByAccount(destination);
					if (destAgent == null)
						destAgent = m_Admin.GetAgent(destination);

					destQueue = m_Admin.GetQueueByShortCode(destination);
					if (destQueue == null)
						destQueue = m_Admin.GetQueue(destination);

					destActivity = m_Admin.GetInboundActivity(destination, ZalriRex.MediaType.Voice, null);
					if (destActivity == null)
						destActivity = m_Admin.GetActivity(destination) as InboundActivity;
				}

				// An exception in any internal branch is logged and then falls through to the
				// external-number path below.
				try
				{
					// Agent branch: the contact is sent to the conversation's waiting resource and
					// enqueued to the dispatcher with the agent id as its queue.
					if (destAgent != null)
					{
						// A conversation already inside an overflow loop is not forwarded, and the
						// method returns false.
						if (conversation.GetUserData(ConversationExtraData.OverflowLoopCount) != null)
						{
							return ret; //An agent queue cannot overflow to an agent.
						}

						// With a positive max-wait setting, the origin agent and that limit are
						// stored so the agent queue can overflow later.
						if (m_Settings.AgentQueuesMaxWaitOverflow > 0)
						{
							conversation.SetUserData(ConversationExtraData.AgentOrigin, requestor.Address);
							conversation.Properties.Add("@@MaxWaitOverflow", m_Settings.AgentQueuesMaxWaitOverflow.ToString());
						}

						conversation.Properties.Add("CRIVRqueue", destAgent.Id);
						conversation.SetUserData(ConversationExtraData.TargetQueueId, destAgent.Id);

						realDestination = VerifyDestination(conversation, new ZalriRex.ApplicationServer.Destination(conversation.GetResourceUri(ResourceRole.Waiting), ZalriRex.ApplicationServer.PartyRole.Consultation, string.Empty));
						conversation.SetUserData(ConversationExtraData.PartyForwardedId, destAgent.Id);

						Monitoring.Log(string.Format("Adding InternalTransfer {0}", destAgent.Id), "TortaVik");
						EnsureQueueSettingsDefined(conversation, conversation.GetUserData(ConversationExtraData.Activity) as IActivity);
						// The dispatcher's "@@LowerLevelInfo" for the contact is read after the
						// transfer and used as the id of the conversation to enqueue.
						ret = InternalEvtTransferRequested(conversation, requestor, realDestination);

						string conversationId = m_DispatcherClient.GetItemData(DispatcherItemTypes.Contact, contactId, "@@LowerLevelInfo") as string;
						Monitoring.Log(string.Format("Got conversationId {0}", conversationId), "TortaVik");
						// Skills and languages are removed and re-added as empty strings, so the
						// new queue does not inherit the old routing criteria.
						if (m_Settings.ResetSkillsOnQueueForward)
						{
							conversation.Properties.Remove("CRIVRskills");
							conversation.Properties.Add("CRIVRskills", string.Empty);
						}

						if (m_Settings.ResetLanguagesOnQueueForward)
						{
							conversation.Properties.Remove("CRIVRlan");
							conversation.Properties.Add("CRIVRlan", string.Empty);
						}

						DispatchACDContactEnqueue(contactId, conversationId, conversation.Properties.ToNameValueCollection());
						return ret;
					}
					else if (destQueue != null)
					{
						// Queue branch: like the agent branch, but it uses the queue's own wait
						// resource when one is set and arms the overflow timer.
						if (conversation.GetUserData(ConversationExtraData.OverflowLoopCount) != null)
						{
							return ret; // Overflow loop? There is no point in overflowing when being inside an overflow loop... Prevents overflow abuse.
						}

						conversation.Properties.Add("CRIVRqueue", destQueue.Id);
						conversation.SetUserData(ConversationExtraData.TargetQueueId, destQueue.Id);
						if (!string.IsNullOrEmpty(destQueue.WaitResource))
							realDestination = VerifyDestination(conversation, new ZalriRex.ApplicationServer.Destination(destQueue.WaitResource, ZalriRex.ApplicationServer.PartyRole.Consultation, string.Empty));
						else
							realDestination = VerifyDestination(conversation, new ZalriRex.ApplicationServer.Destination(conversation.GetResourceUri(ResourceRole.Waiting), ZalriRex.ApplicationServer.PartyRole.Consultation, string.Empty));
						conversation.SetUserData(ConversationExtraData.PartyForwardedId, destQueue.Id);

						Monitoring.Log(string.Format("Adding InternalTransfer {0}", destQueue.Id), "TortaVik");
						EnsureQueueSettingsDefined(conversation, conversation.GetUserData(ConversationExtraData.Activity) as IActivity);
						ret = InternalEvtTransferRequested(conversation, requestor, realDestination);

						string conversationId = m_DispatcherClient.GetItemData(DispatcherItemTypes.Contact, contactId, "@@LowerLevelInfo") as string;
						Monitoring.Log(string.Format("Got conversationId {0}", conversationId), "TortaVik");
						if (m_Settings.ResetSkillsOnQueueForward)
						{
							conversation.Properties.Remove("CRIVRskills");
							conversation.Properties.Add("CRIVRskills", string.Empty);
						}

						if (m_Settings.ResetLanguagesOnQueueForward)
						{
							conversation.Properties.Remove("CRIVRlan");
							conversation.Properties.Add("CRIVRlan", string.Empty);
						}

						Monitoring.Log(string.Format("Checking overflow on contact {0}, conversation {1}", contactId, conversationId), "TortaVik");
						try
						{
							// Any overflow timer already pending for this contact is cancelled
							// first, and a missing timer is ignored.
							AsyncExecutionTimer.Global.Remove(string.Format("Ovf{0}", contactId));
						}
						catch { }
						
						//Wait for queue time is over
						ICtiConversation newConv = m_Core.GetConversation(conversationId);
						if (m_Settings.ResetSkillsOnQueueForward)
						{
							newConv.Properties.Remove("CRIVRskills");
							newConv.Properties.Add("CRIVRskills", string.Empty);
						}
						if (m_Settings.ResetLanguagesOnQueueForward)
						{
							newConv.Properties.Remove("CRIVRlan");
							newConv.Properties.Add("CRIVRlan", string.Empty);
						}
						newConv.SetUserData(ConversationExtraData.InitialStateDone, true);

						ResetOverflowConditions(newConv, destQueue.Id);
						// Re-arms the overflow check under the same "Ovf" plus contact id key,
						// with VerifyOverflow as the callback on the new conversation.
						AsyncExecutionTimer.Global.Add(string.Format("Ovf{0}", contactId), newConv, 10000, VerifyOverflow);
						DispatchACDContactEnqueue(contactId, conversationId, newConv.Properties.ToNameValueCollection(), true);
						return ret;
					}
					else if (destActivity != null)
					{
						// Activity branch: the target activity is stored and the agent is cleared
						// from the conversation with code 409; the result is true.
						conversation.SetUserData(ConversationExtraData.TargetActivityId, destActivity.Id);
						conversation.Clear(conversation.Agent, 409);
						return true;
					}
					else
					{
						// Extension-to-agent mapping for blind transfers: a bare number is turned
						// into a URI with the default suffix, e.g. "1234" becomes "sip:1234@" plus
						// that suffix; a value already starting with "sip:" is used as it is.
						if (m_Settings.MapExtToAgtForBlind)
						{
							// In the agent found through an extension, the overflow-loop check,
							// max-wait and queue settings are skipped, and skills and languages
							// are removed without empty re-adds. If no agent is found, control
							// falls through to the external path.
							string destUri = null;
							if (destination.Contains("@"))
							{
								if (!destination.StartsWith("sip:"))
									destUri = "sip:" + destination;
								else
									destUri = destination;
							}
							else
							{
								destUri = "sip:" + destination + "@" + m_Settings.DefaultDoNewCallSuffix;
							}
							// The core's association lookup maps the built URI to an agent id.
							string associatedId = m_Core.GetAssociationId(destUri);
							if (!string.IsNullOrEmpty(associatedId))
							{
								destAgent = m_Admin.GetAgent(associatedId);
								if (destAgent != null)
								{
									conversation.Properties.Add("CRIVRqueue", destAgent.Id);
									conversation.SetUserData(ConversationExtraData.TargetQueueId, destAgent.Id);
									realDestination = VerifyDestination(conversation, new ZalriRex.ApplicationServer.Destination(conversation.GetResourceUri(ResourceRole.Waiting), ZalriRex.ApplicationServer.PartyRole.Consultation, string.Empty));
									conversation.SetUserData(ConversationExtraData.PartyForwardedId, destAgent.Id);
									
									Monitoring.Log(string.Format("Adding InternalTransfer {0}", destAgent.Id), "TortaVik");
									ret = InternalEvtTransferRequested(conversation, requestor, realDestination);

									string conversationId = m_DispatcherClient.GetItemData(DispatcherItemTypes.Contact, contactId, "@@LowerLevelInfo") as string;
									Monitoring.Log(string.Format("Got conversationId {0}", conversationId), "TortaVik");
									if (m_Settings.ResetSkillsOnQueueForward)
										conversation.Properties.Remove("CRIVRskills");
									if (m_Settings.ResetLanguagesOnQueueForward)
										conversation.Properties.Remove("CRIVRlan");
									DispatchACDContactEnqueue(contactId, conversationId, conversation.Properties.ToNameValueCollection());
									return ret;

	
								}
							}
						}
					}

				}
				catch (Exception e)
				{
					Monitoring.Log(e, "TortaVik");
				}

				Carrier defaultCarrier = m_Admin.GetCarrier("defaultcarrier++++++++++++++++++");
				// The caller id is derived from the URI associated with the requestor's address
				// and from the conversation's activity.
				string callerId = this.GetCallerIdentification(m_Core.UriByAssociationId(requestor.Address), requestor.Address, true, conversation.GetUserData(ConversationExtraData.Activity) as IActivity, null);

				// bCarrierSelected records that an "x-cr-prov" header is already present, so the
				// last carrier step does not add a second one.
				bool bCarrierSelected = false;
				// Keeps the destination after any rule replacement but before any carrier prefix,
				// so the default-carrier path can start again from it.
				string destinationWithoutCarrier = destination;

				if (rule != null)
				{
					// A rule's source replacement rewrites the caller id shown to the called
					// party.
					if (!string.IsNullOrEmpty(rule.SourceReplace))
						callerId = rule.ApplySourceReplacement(callerId);

					//Change Carrier
					if (!string.IsNullOrEmpty(rule.CarrierSelection))
					{
						Destination newDestination = null;
						string rawVal = null;
						// Starts as the rule's raw selection and is replaced by the carrier's Code
						// when that carrier exists, whose prefix is also prepended.
						string carrierCode = rule.CarrierSelection;
						Carrier selection = m_Admin.GetCarrier(rule.CarrierSelection);
						if (selection != null)
						{
							if (!string.IsNullOrEmpty(selection.Prefix))
								destination = selection.Prefix + destination;
							carrierCode = selection.Code;
						}
						newDestination = InterpretDestination(destination, requestor.Location, rule.CarrierSelection);
						rawVal = newDestination.RawValue;
						// The carrier header is attached only when the interpreted destination
						// uses a carrier; otherwise the default-carrier branch below still runs.
						if (!string.IsNullOrEmpty(carrierCode) && ((newDestination == null) || (newDestination.UseCarrier)))
						{
							destination = IncludeHeaders(rawVal, "x-cr-prov=" + carrierCode);
							bCarrierSelected = true;
						}
					}
				}

				// Reached when there is no rule, the rule selects no carrier, or the selected
				// destination does not use a carrier. The default carrier's prefix is then
				// prepended, without the rule carrier's prefix, before interpretation.
				if (!bCarrierSelected)
				{
					destination = destinationWithoutCarrier;
					Carrier defCarr = m_Admin.GetCarrier("defaultcarrier++++++++++++++++++");
					if (defCarr != null)
					{
						if (!string.IsNullOrEmpty(defCarr.Prefix))
							destination = defCarr.Prefix + destination;
					}
					Destination newDestination = InterpretDestination(destination, requestor.Location, "defaultcarrier++++++++++++++++++");
					string rawVal = newDestination.RawValue;
					// When the default-carrier interpretation uses a carrier, the default
					// carrier's code is attached and counted as selected.
					if ((newDestination == null) || (newDestination.UseCarrier))
					{
						destination = IncludeHeaders(rawVal, "x-cr-prov=" + m_Admin.GetCarrier("defaultcarrier++++++++++++++++++").Code);
						bCarrierSelected = true;
					}
				}

				// The caller id fills placeholder {0} of OutboundOriginatorPattern, and the result
				// is added as one more header.
				if (!string.IsNullOrEmpty(callerId))
				{
					destination = IncludeHeaders(destination, string.Format(m_Settings.OutboundOriginatorPattern, callerId));
				}

				// The final interpretation passes no carrier key, because any carrier header is
				// already in the destination text.
				realDestination = InterpretDestination(destination, requestor.Location, null);

				realDestination.RawValue = IncludeHeaders(realDestination.RawValue, m_Settings.AgentSpecialHeader); //Prevent a endless-loop in case a internal queue/agent has too much load.

				// A default carrier header is added here only if neither carrier step above has
				// already added one.
				if (((realDestination == null) || (realDestination.UseCarrier)) && (!bCarrierSelected))
					realDestination.RawValue = IncludeHeaders(realDestination.RawValue, "x-cr-prov=" + m_Admin.GetCarrier("defaultcarrier++++++++++++++++++").Code);
				// The external leg is not auto-answered and is placed in the Waiting role.
				realDestination.AutoAnswer = false;
				realDestination.ExternalLine = true; //We are sure it is an out number or a limited distribution

				// Marks the conversation as externally transferred and records the requesting
				// agent as origin when the requestor is an agent.
				conversation.SetUserData(ConversationExtraData.ExternalRequest, true);
				if (requestor.IsRoleAgent && !string.IsNullOrEmpty(requestor.Address))
					conversation.SetUserData(ConversationExtraData.AgentOrigin, requestor.Address);
				realDestination.Role = ZalriRex.ApplicationServer.PartyRole.Waiting;
				return InternalEvtTransferRequested(conversation, requestor, realDestination);
			}
			else
				return true;
		}

		/// <summary>
		/// Always returns true, so callers read the result as "handled" and not as success. On
		/// success it may stop recording on the new conversation. It then reports the requestor as
		/// voice-disconnected, queues a future disconnect for each party's public sequence number,
		/// and records statistics. On failure it logs and warns the conversation's agent.
		/// </summary>
		internal bool InternalEvtTransferRequested(ZalriRex.ApplicationServer.ICtiConversation conversation, ZalriRex.ApplicationServer.ICtiParty requestor, ZalriRex.ApplicationServer.Destination destination)
		{
			ConversationResult newC = conversation.Transfer(requestor, destination);

			if (newC.IsSuccess)
			{
				if (m_Settings.StopRecordingOnExternalTransfer)
				{
					// Recording is stopped with agent authorization on the new conversation from
					// the transfer result, not on the original one.
					newC.Conversation.StopRecording(RecordingAuthorizationMode.Agent); //prevent any tentative of stopping recording by disrupting a party
				}
				DispatchAgentVoiceDisconnected(requestor.Address, conversation.GetUserData(ConversationExtraData.ContactId) as string);
				// Parties are read from the original conversation after the transfer has
				// succeeded.
				for (int i = 0; i < conversation.Parties.Length; i++)
				{
					DispatchFutureAgentVoiceDisconnected(requestor.Address, conversation.GetUserData(ConversationExtraData.ContactId) as string, conversation.Parties[i].PublicSequenceNumber);
				}
				StatAgentVoiceDisconnected(conversation.GetUserData(ConversationExtraData.ContactId) as string, requestor.Address);
			}
			else
			{
				Monitoring.Log(string.Format("Transfer is failed ({0}) in conversation {1}", newC.Description, conversation.Id), "TortaVik");
				// The warning goes to the conversation's agent, not necessarily to the requestor.
				DispatcherExtensions.SetAgentWarning(m_DispatcherClient, conversation.Agent.Address, "Forward failed: incorrect destination");
			}
			return true;
		}

        /// <summary>
        /// Only "presence" subscriptions are considered; any other event, or a null event, is
        /// refused. For a resource with '@', the part before it has "sip:" removed and must match
        /// an agent account: "sip:2001@host" checks account "2001". A resource without '@' is
        /// accepted.
        /// </summary>
        public bool EvtSubscriptionRequested(string subscriptionResource, string requestor, string subscriptionEvent)
        {
            Monitoring.Log(string.Format("{0} requested from {1} on {2}", subscriptionResource, requestor, subscriptionEvent), "Subscription");
    			if ((subscriptionEvent != null) && (subscriptionEvent.Equals("presence")))
			{
				int idxtag = subscriptionResource.IndexOf('@');
				if (idxtag >= 0)
				{
					string accValue = subscriptionResource.Substring(0, idxtag);
					// Replace removes "sip:" wherever it occurs, while a "sips:" prefix is left as
					// "sips:", which then has to match an account as it stands.
					accValue = accValue.Replace("sip:", string.Empty);
					
					if (m_Admin.GetAgentByAccount(accValue) != null)
							return true;
						else
							return false;
				}
				else
					return true;
			}
			else
				return false;
		}
	}
}
