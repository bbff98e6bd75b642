using System;
using System.Threading;
using ZalriRex.Tools.Threading;
using ZalriRex.Dispatcher;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Statistics;

namespace ZalriRex.Data
{
	public partial class ElmeVex
	{
		/// <summary>
		/// Builds the event server from its settings file: every event EventShipping raises goes to
		/// the "EventQueue" (written to the events databases by EventProcessing) and to the
		/// "InternalQueue" (processed by the supervision state machine, which publishes the
		/// supervision items); EventsDispatcher turns the dispatcher's triggers and data changes
		/// into events; the control thread runs ThreadCycle.
		/// </summary>
		private void Init()
		{
			_queueMessages = new MessageList(MessageList.MessageListType.Info);
			_configuration = new ElmeVexConfig(_configFile, true, _domainSettings, _appDefinition.ApplicationID);
			_configuration.DebugActive = _configuration.Debug_Global;

			_dispClient = new DispatcherClient(_disp, DispatcherItemTypes.All, DispatcherEventTypes.All, DispatcherDataModes.Data);
			_EventShipping = new EventShipping();

			_EventsProcessing = new EventProcessing(null, _configuration.PriEventConnectionInfo, _configuration.SecEventConnectionInfo);
			_EventsProcessing.DebugActive = _configuration.Debug_Global && _configuration.Debug_EventServer;
			_EventsProcessing.DebugDatabaseActive = _configuration.Debug_Global && _configuration.Debug_Database;

			_EventShipping.AddCallbackQueue("EventQueue", new WaitCallback(_EventsProcessing.Enqueue));
			_EventShipping.QueuePool("EventQueue").QueueCounter = EventQueueCounter;
			_EventShipping.QueuePool("EventQueue").ProcessingCounter = EventProcessingPerSec;

			_eventsDispatcher = new EventsDispatcher(_dispClient, _EventShipping);
			_eventsDispatcher.DebugActive = _configuration.Debug_Global && _configuration.Debug_DispatcherClientTriggers;
			_dispClient.ItemAdded += _eventsDispatcher.OnItemAdded;
			_dispClient.ItemRemoved += _eventsDispatcher.OnItemRemoved;
			_dispClient.RegisterAgentAvailableHandler(new DispatcherExtensions.AgentAvailableEventHandlerDelegate(_eventsDispatcher.OnAgentAvailable));
			_dispClient.RegisterAgentSoftphoneNetworkInfoHandler(new DispatcherExtensions.AgentSoftphoneNetworkInfoEventHandlerDelegate(_eventsDispatcher.OnAgentSoftphoneNetworkInfo));
			_dispClient.RegisterDataChangeTarget(DispatcherItemTypes.Agent, "@@PauseCodeId", new DispatcherDataDelegate(_eventsDispatcher.OnSetPauseCodeId));
			_dispClient.RegisterDataChangeTarget(DispatcherItemTypes.Agent, "@@WaitingCodeId", new DispatcherDataDelegate(_eventsDispatcher.OnSetWaitingCodeId));
			_dispClient.RegisterDataChangeTarget(DispatcherItemTypes.Agent, "@@CustomerId", new DispatcherDataDelegate(_eventsDispatcher.OnCustomerId));
			_dispClient.RegisterDataChangeTarget(DispatcherItemTypes.Agent, "@@ClientRoles", new DispatcherDataDelegate(_eventsDispatcher.OnClientRoles));
			_dispClient.RegisterDataChangeTarget(DispatcherItemTypes.Agent, "@@ActiveContact", new DispatcherDataDelegate(_eventsDispatcher.OnActiveContact));
			_dispClient.RegisterDataChangeTarget(DispatcherItemTypes.Agent, "@@Teams", new DispatcherDataDelegate(_eventsDispatcher.OnAgentTeamsChanged));
			_dispClient.RegisterTriggerTarget("@@SessionState", new DispatcherEventDelegate(_eventsDispatcher.OnSessionState));
			_dispClient.RegisterTriggerTarget("@@CustomerId", new DispatcherEventDelegate(_eventsDispatcher.OnCustomerId));
			_dispClient.RegisterTriggerTarget("@@ContactTerminated", new DispatcherEventDelegate(_eventsDispatcher.OnContactTerminated));
			_dispClient.RegisterTriggerTarget("@@ContactRelationship", new DispatcherEventDelegate(_eventsDispatcher.OnContactRelationship));
			_dispClient.RegisterTriggerTarget("@@ChatDisconnected", new DispatcherEventDelegate(_eventsDispatcher.OnChatDisconnected));
			_dispClient.RegisterTriggerTarget("@@ContactExtraData", new DispatcherEventDelegate(_eventsDispatcher.OnContactExtraData));
			_dispClient.RegisterTriggerTarget("@@StatEvent", new DispatcherEventDelegate(_eventsDispatcher.OnStateEvent));
			_dispClient.RegisterTriggerTarget("@@ContactInitiated", new DispatcherEventDelegate(_eventsDispatcher.OnContactInitiated));
			_dispClient.RegisterTriggerTarget("@@VoiceConference", new DispatcherEventDelegate(_eventsDispatcher.OnVoiceConference));

			// The supervision state machine reads its texts from the part's string table; when it
			// cannot be built the events are still shipped and stored, without supervision.
			try
			{
				_SupervisionProcessing = new StateMachineSupervisor(_dispClient, _adminAccess, _configuration.StateMachineFolder);
				ConfigParameters config = _SupervisionProcessing.Config;
				config.DebugActive = _configuration.Debug_Global && _configuration.Debug_StateMachine;
				config.DebugLevelDetail = _configuration.Debug_LevelDetail;
				config.AutoLoginAgent = _configuration.Supervision_AgentAutoLogin;
				config.ContactKeepHistory = _configuration.Supervision_ContactKeepHistory;
				config.ContactKeepHistoryParameters = _configuration.Supervision_ContactKeepHistoryParameters;
				config.SendPeakValues = _configuration.Supervision_DispatchPeakValue;
				config.SaveStateMachine = _configuration.Supervision_SaveStateMachine;
				config.OnLogOutDeleteAgent = _configuration.Supervision_OnLogOutDeleteAgent;
				config.OnLogOutDeleteAgentHistory = _configuration.Supervision_OnLogOutDeleteAgentHistory;
				config.MinQueueDuration = new TimeSpan(0, 0, 0, 0, _configuration.Supervision_NotInQueueTime);
				config.Global_LoginEventDelay = new TimeSpan(0, 0, 0, 0, _configuration.Supervision_LoginEventDelay);
				config.PriorityContactStateList = _configuration.Supervision_PriorityContactStateList;
				config.IvrInfoPositive = _configuration.Supervision_IvrInfoPositive;
				config.DisplayPauseState = (ConfigParameters.StateInfoDisplay)_configuration.SupPauseStateInfo;
				config.DisplayWaitingState = (ConfigParameters.StateInfoDisplay)_configuration.SupWaitingStateInfo;
				config.AutoStopQueueIvrAfterAgentProcessing = _configuration.AutoStopQueueIvrAfterAgentProcessing;
				config.SystemProcessingTimeOut = _configuration.SystemProcessingTimeOut;
				_SupervisionProcessing.DispatcherPublisher.DispatchEvents = _configuration.Supervision_DispatchItems;
				_SupervisionProcessing.DispatcherPublisher.DebugActive = _configuration.Debug_Global && _configuration.Debug_DispatcherPublisher;

				_EventShipping.AddCallbackQueue("InternalQueue", new WaitCallback(_SupervisionProcessing.ProcessEvent));
				_EventShipping.QueuePool("InternalQueue").QueueCounter = SupQueueCounter;
				_EventShipping.QueuePool("InternalQueue").ProcessingCounter = SupProcessingPerSec;
				_SupervisionProcessing.DispatcherPublisher.QueueProcessing.QueueCounter = DispatcherPublisherQueueCounter;
				_SupervisionProcessing.DispatcherPublisher.QueueProcessing.ProcessingCounter = DispatcherPublisherProcessingPerSec;
			}
			catch (Exception e)
			{
				_SupervisionProcessing = null;
				Monitoring.Log("Supervision not available: " + e.ToString(), "ElmeVex", MonitoringLevel.Error);
			}

			_processing = new ControlledThread(new ControlledThreadStart(ThreadCycle), "ElmeVex").Start();
			Monitoring.Log("Data activity system started", "ElmeVex", MonitoringLevel.Information);
		}
	}
}
