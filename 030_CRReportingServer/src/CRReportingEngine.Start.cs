using System;
using System.Threading;
using ZalriRex.Reporting;
using ZalriRex.Statistics;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Admin;
using ZalriRex.Tools.Threading;

namespace CRReportingServer
{
	public partial class CRReportingEngine
	{
		/// <summary>
		/// Starts the reporting in this AppDomain: reads the settings (the settingsFile of the
		/// application when it names one, else the application's own settings), loads the admin
		/// objects, builds StateMachineReporting on the reporting database and restores its state,
		/// then imports the events after the last one processed, on the ImportEvents thread.
		/// </summary>
		public bool Start()
		{
			try
			{
				// The host's monitor is the one every part of this domain looks up.
				if (m_Monitoring != null && AppDomain.CurrentDomain.GetData("Monitoring") == null)
					AppDomain.CurrentDomain.SetData("Monitoring", m_Monitoring);

				if (m_ConfigReportingServer == null)
				{
					if (string.IsNullOrEmpty(m_ConfigFile))
						m_ConfigReportingServer = new ReportConfigParameters(m_AppDefinition, m_DomainSettings);
					else
						m_ConfigReportingServer = new ConfigParameters(m_ConfigFile, true);
				}
				IConfigParameters config = m_ConfigReportingServer;

				_AdminAccessObj = new AdminAccess(config.AdminConnectionProperties);
				_AdminAccessObj.Start(false);

				m_ReportingProcessing = new StateMachineReporting(null, config.ReportingDbType, config.ReportingDbConnectionString, _AdminAccessObj,
					config.ReportingDatabaseUpdate, config.AdminDbNameAndPrefix, config.CampaignsDbNameAndPrefix, config.StateMachineFolder);
				ZalriRex.Statistics.ConfigParameters machineConfig = m_ReportingProcessing.Config;
				machineConfig.DebugActive = config.Debug_Global;
				machineConfig.AutoLoginAgent = config.Statemachine_AutologinAgent;
				machineConfig.InsertInToAgentActions = config.Statemachine_InsertInToAgentActions;
				machineConfig.InsertInToAgentStat = config.Statemachine_InsertInToAgentStat;
				machineConfig.InsertInToAgentStates = config.Statemachine_InsertInToAgentStates;
				machineConfig.Global_LoginEventDelay = config.Statemachine_LoginEventDelay;
				machineConfig.SaveQualificationInTopic = config.Statemachine_QualificationToTopic;
				machineConfig.SaveQualificationInTopicOnlyLastOne = config.Statemachine_QualificationToTopicOnlyLastOne;
				machineConfig.SystemProcessingTimeOut = config.SystemProcessingTimeOut;
				machineConfig.UseMemoAsTopic = config.UseMemoAsTopic;
				machineConfig.OverwriteMemoWhenEmpty = config.OverwriteMemoWhenEmpty;
				machineConfig.WriteLogEvents = config.WriteLogEvents;
				machineConfig.SaveIvrInfo = config.SaveIvrInfo;
				machineConfig.AgentSplitWaitingVoiceState = config.AgentSplitWaitingVoiceState;
				machineConfig.AutoStopQueueIvrAfterAgentProcessing = config.AutoStopQueueIvrAfterAgentProcessing;
				machineConfig.CalculateIvrTimeUseContact = config.CalculateIvrTimeUseContact;
				machineConfig.CalculateQueueTimeUseContact = config.CalculateQueueTimeUseContact;
				machineConfig.CalculateOnlineTimeUseContact = config.CalculateOnlineTimeUseContact;
				machineConfig.CalculateWrapUpTimeUseContact = config.CalculateWrapUpTimeUseContact;
				machineConfig.CalculatePreviewTimeUseContact = config.CalculatePreviewTimeUseContact;
				machineConfig.CalculateOnHoldTimeUseContact = config.CalculateOnHoldTimeUseContact;
				machineConfig.Processing_UseVoiceReconnectForSetup = config.Processing_UseVoiceReconnectForSetup;

				long lastEventId = LoadStateMachine();
				if (lastEventId < 0)
					lastEventId = 0;

				m_EventImport = new EventImport(null, config.EventDbType, config.EventDbConnectionString, config.EventMultiTable,
					config.EventLoadingAmount, config.EventDbTimeOut, lastEventId, config.EventDatabaseUpdate);
				m_EventImport.InfoSqlQueryWrnTime = config.EventSqlQueryWrnTime;
				m_EventImport.SetCallbackQueue(new WaitCallback(m_ReportingProcessing.ProcessEvent));

				_CurrentCycleTime = config.EventLoadingCycle;
				m_LoadEventThread = new ControlledThread(new ControlledThreadStart(ImportEvents), "Reporting event import", config.EventLoadingPriority).Start();
				return true;
			}
			catch (Exception e)
			{
				if (m_Monitoring != null)
					m_Monitoring.Log(e.ToString(), "CRReportingEngine", MonitoringLevel.Error);
				return false;
			}
		}
	}
}
