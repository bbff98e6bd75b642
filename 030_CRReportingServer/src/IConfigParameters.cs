/*
 * Read-only view of the reporting server's settings: database connections and catalog-derived
 * names, event-loading pacing, debug levels and state-machine switches. ReportConfigParameters
 * fills it from application settings, and CRReportingEngine reads the event-loading values to pace
 * ImportEvents.
 */
using System.Data.Common;
using System.Threading;
using ZalriRex.Data;

namespace CRReportingServer
{
	public interface IConfigParameters
	{
		DBConnectionProperties AdminConnectionProperties { get; }
		/// <summary>
		/// Taken from the admin connection's initial catalog rather than from a setting of its own.
		/// </summary>
		string AdminDbNameAndPrefix { get; }
		DBConnectionProperties AgendaConnectionString { get; }
		string AgendaDbNameAndPrefix { get; }
		bool AgendaDbScriptUpdate { get; }

		bool AgentSplitWaitingVoiceState { get; }

		bool AutoStopQueueIvrAfterAgentProcessing { get; }

		bool CalculateIvrTimeUseContact { get; }

		bool CalculateOnHoldTimeUseContact { get; }

		bool CalculateOnlineTimeUseContact { get; }

		bool CalculatePreviewTimeUseContact { get; }

		bool CalculateQueueTimeUseContact { get; }

		bool CalculateWrapUpTimeUseContact { get; }

		string CampaignsDbNameAndPrefix { get; }

        string StateMachineFolder { get; }

        bool CommonDbScriptUpdate { get; }

		string ZalriRexReportName { get; }

		bool DebugLevelCritical { get; }

		bool DebugLevelDebug { get; }

		bool DebugLevelError { get; }

		bool DebugLevelInfo { get; }

		bool DebugLevelWarning { get; }

		bool EventDatabaseUpdate { get; }

		DBConnectionProperties EventDbConnectionString { get; }

		int EventDbTimeOut { get; }

		/// <summary>
		/// Datalink type name; ReportConfigParameters has already mapped short aliases such as
		/// "SQL" or "ORACLE" to full type names.
		/// </summary>
		string EventDbType { get; }

		/// <summary>
		/// Upper limit on the import queue; ImportEvents loads nothing while the queue count is
		/// above it.
		/// </summary>
		int EventLoadingAmount { get; }

		/// <summary>
		/// Cycle, increase and max share one unit: ImportEvents adds EventLoadingCycleIncreaseTime
		/// to the cycle and clamps the result at EventLoadingCycleMax.
		/// </summary>
		int EventLoadingCycle { get; }

		int EventLoadingCycleIncreaseTime { get; }

		int EventLoadingCycleMax { get; }

		/// <summary>
		/// Threshold that InfoReadsWihtoutData must reach before the cycle grows; zero or less
		/// turns the growth off.
		/// </summary>
		int EventLoadingCycleTries { get; }

		ThreadPriority EventLoadingPriority { get; }

		bool EventMultiTable { get; }

		System.TimeSpan EventSqlQueryWrnTime { get; }

		bool BelnoliaReportingDatabaseUpdate { get; }

		DBConnectionProperties BelnoliaReportingDbConnectionString { get; }

		bool OverwriteMemoWhenEmpty { get; }

		bool Processing_UseVoiceReconnectForSetup { get; }

		bool RecordingDbScriptUpdate { get; }

		bool ReportingDatabaseUpdate { get; }

		DBConnectionProperties ReportingDbConnectionString { get; }

		int ReportingDbTimeOut { get; }

		string ReportingDbType { get; }

		bool SaveIvrInfo { get; }

		bool Statemachine_AutologinAgent { get; }

		bool Statemachine_InsertInToAgentActions { get; }

		bool Statemachine_InsertInToAgentStat { get; }

		bool Statemachine_InsertInToAgentStates { get; }

		System.TimeSpan Statemachine_LoginEventDelay { get; }

		bool Statemachine_QualificationToTopic { get; }

		bool Statemachine_QualificationToTopicOnlyLastOne { get; }

		System.TimeSpan SystemProcessingTimeOut { get; }

		bool UseMemoAsTopic { get; }

		string Version { get; }

		bool WriteLogEvents { get; }

		bool Debug_Global { get; }
	};
}
