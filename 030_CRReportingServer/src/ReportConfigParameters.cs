/*
 * Builds the reporting server's settings from an HttpApplicationSettings definition, with defaults
 * for anything missing or unparsable. The constructor stores the domain settings and definition,
 * then calls SettingsChanged once; later reloads go through the same method. Connection properties
 * come from this application's own keys or, when those are empty, from the admin, agenda or
 * event-server application found by service id. Typed GetValue overloads turn raw strings into
 * strings, flags, integers, millisecond time spans and enums, and GetDbTypeString expands datalink
 * aliases.
 */
using System;
using System.Data.Common;
using System.Diagnostics;
using System.Threading;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Data;

namespace CRReportingServer
{
	public class ReportConfigParameters : IConfigParameters
    {
        private HttpDomainSettings m_DomainSettings;
        private IApplicationDefinition m_AppDefinition;
        /// <summary>
        /// False while the constructor runs its first load, so a failing SettingsChanged throws out
        /// of the constructor; true afterwards, so reload errors are only traced.
        /// </summary>
        private bool m_Loaded;

        /// <summary>
        /// Null or empty falls back to the default; whitespace-only text is returned as it is.
        /// </summary>
        private static string GetValue(string strVal, string defaultValue)
        {
            if (string.IsNullOrEmpty(strVal))
                return defaultValue;
            else
                return strVal;
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any letter case; null, "1" or "yes" fall back
        /// to the default.
        /// </summary>
        private static bool GetValue(string strVal, bool defaultValue)
        {
            bool val;
            if (bool.TryParse(strVal, out val))
                return val;
            else
                return defaultValue;
        }

        /// <summary>
        /// The setting is an integer count of milliseconds: "2000" gives two seconds, while text
        /// such as "00:00:02" fails int.TryParse and yields the default.
        /// </summary>
        private static TimeSpan GetValue(string strVal, TimeSpan defaultValue)
        {
            int val;
            if (int.TryParse(strVal, out val))
                return new TimeSpan(0, 0, 0, 0, val);
            else
                return defaultValue;
        }

        /// <summary>
        /// Null, empty, non-numeric or out-of-range Int32 text returns the default.
        /// </summary>
        private static int GetValue(string strVal, int defaultValue)
        {
            int val;
            if (int.TryParse(strVal, out val))
                return val;
            else
                return defaultValue;
        }


        /// <summary>
        /// The target enum type comes from the default value, and the caller casts the result back.
        /// Enum.Parse is case-sensitive here, so "Highest" parses but "highest" throws. The empty
        /// catch turns that and any other parse error into the default.
        /// </summary>
        private static Enum GetValue(string strVal, Enum defaultValue)
        {
            try
            {
                if (strVal != null)
                    return (Enum)Enum.Parse(defaultValue.GetType(), strVal);
            }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// Known aliases match regardless of case, so "oracle" becomes the Oracle datalink type;
        /// anything else, including a full type name, passes through unchanged. Callers pass
        /// GetValue output with a non-empty default, so dbType is not null here.
        /// </summary>
        private static string GetDbTypeString(string dbType)
        {
            string val = "";
            switch (dbType.ToUpper())
            {
                case "SQL":
                    val = "ZalriRex.Data.SQLDatalink, CRDatalink";
                    break;
                case "ORACLE":
                    val = "ZalriRex.Data.OracleDatalink, CRDatalink";
                    break;
                case "OLEDB":
                    val = "ZalriRex.Data.OleDBDatalink, CRDatalink";
                    break;
                case "FLAT":
                    val = "ZalriRex.Data.DatalinkFlatFile, CRDatalink";
                    break;
                default:
                    val = dbType;
                    break;
            }
            return val;
        }

        #region Public Interfaces
        /// <summary>
        /// Re-reads every setting. Only HttpApplicationSettings is handled; any other definition is
        /// silently ignored. During the first load from the constructor any exception is rethrown;
        /// on a later reload it is traced and stops the reload part-way, leaving later properties
        /// with their earlier values.
        /// </summary>
        public void SettingsChanged(IApplicationDefinition settings)
        {
            try
            {
                if (settings is HttpApplicationSettings)
                {
                    HttpApplicationSettings appSettings = (HttpApplicationSettings)settings;
                    // When this application has no "AdminDatabaseConnectionString" value, the
                    // admin service's "connection" setting is used if that service exists.
                    // Otherwise, or when a value is present, the connection is built from this
                    // application's own key.
                    string basicConnString = GetValue(appSettings.Settings["AdminDatabaseConnectionString"], string.Empty);
                    if (string.IsNullOrEmpty(basicConnString))
                    {
                        HttpApplicationSettings AdminDbAppSettings = m_DomainSettings.GetApplicationSettingsByServiceId("admin");
                        if (AdminDbAppSettings != null)
                            AdminConnectionProperties = DBConnectionHelper.GetDBConnectionProperties(AdminDbAppSettings.DomainSettings, AdminDbAppSettings.ApplicationID, AdminDbAppSettings.Settings["connection"]);
                        else
                            AdminConnectionProperties = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_AppDefinition, "AdminDatabaseConnectionString");
                    }
                    else
                        AdminConnectionProperties = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_AppDefinition, "AdminDatabaseConnectionString");

					// Must follow the admin connection assignment above, since the name is read
					// from its initial catalog.
					AdminDbNameAndPrefix = AdminConnectionProperties.GetInitialCatalog(null);


					// Same lookup order for agenda, using the agenda service's "connectionString"
					// setting.
					basicConnString = GetValue(appSettings.Settings["AgendaConnectionString"], string.Empty);
                    if (string.IsNullOrEmpty(basicConnString))
                    {
                        HttpApplicationSettings AgendaDBSetting = m_DomainSettings.GetApplicationSettingsByServiceId("agenda");
                        if (AgendaDBSetting != null)
                            AgendaConnectionString = DBConnectionHelper.GetDBConnectionProperties(AgendaDBSetting.DomainSettings, AgendaDBSetting.ApplicationID, AgendaDBSetting.Settings["connectionString"]);
                        else
                            AgendaConnectionString = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_AppDefinition, "AgendaConnectionString");
                    }
                    else
                        AgendaConnectionString = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_AppDefinition, "AgendaConnectionString");

					AgendaDbNameAndPrefix = AgendaConnectionString.GetInitialCatalog(null);


					// Same lookup order for events, reading the event server's own
					// "EventDatabaseConnectionString" setting.
					basicConnString = GetValue(appSettings.Settings["EventDatabaseConnectionString"], string.Empty);
                    if (string.IsNullOrEmpty(basicConnString))
                    {
                        HttpApplicationSettings EventServerSettings = m_DomainSettings.GetApplicationSettingsByServiceId("eventserver");
                        if (EventServerSettings != null)
                            EventDbConnectionString = DBConnectionHelper.GetDBConnectionProperties(EventServerSettings.DomainSettings, EventServerSettings.ApplicationID, EventServerSettings.Settings["EventDatabaseConnectionString"]);
                        else
                            EventDbConnectionString = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_AppDefinition, "EventDatabaseConnectionString");
                    }
                    else
                        EventDbConnectionString = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_AppDefinition, "EventDatabaseConnectionString");

                    // The Belnolia and main reporting connections have no service fallback and
                    // always use this application's keys.
                    BelnoliaReportingDbConnectionString = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_AppDefinition, "BelnoliaReportingDatabaseConnectionString");

					ReportingDbConnectionString = DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_AppDefinition, "ReportingDatabaseConnectionString");

					// Derived from the reporting connection just set, so these two assignments
					// must stay in this order.
					ZalriRexReportName = ReportingDbConnectionString.GetInitialCatalog(null);


					StateMachineFolder = GetValue(appSettings.Settings["StateMachineFolder"], "StateMachine");
                    // Each flag falls back to the default shown when its key is missing or not a
                    // valid boolean.
                    AgendaDbScriptUpdate = GetValue(appSettings.Settings["AgendaDbScriptUpdate"], true);
                    AgentSplitWaitingVoiceState = GetValue(appSettings.Settings["AgentSplitWaitingVoiceState"], false);
                    AutoStopQueueIvrAfterAgentProcessing = GetValue(appSettings.Settings["AutoStopQueueIvrAfterAgentProcessing"], false);
                    CalculateIvrTimeUseContact = GetValue(appSettings.Settings["CalculateIvrTimeUseContact"], true);
                    CalculateOnHoldTimeUseContact = GetValue(appSettings.Settings["CalculateOnHoldTimeUseContact"], false);
                    CalculateOnlineTimeUseContact = GetValue(appSettings.Settings["CalculateOnlineTimeUseContact"], false);
                    CalculatePreviewTimeUseContact = GetValue(appSettings.Settings["CalculatePreviewTimeUseContact"], false);
                    CalculateQueueTimeUseContact = GetValue(appSettings.Settings["CalculateQueueTimeUseContact"], true);
                    CalculateWrapUpTimeUseContact = GetValue(appSettings.Settings["CalculateWrapUpTimeUseContact"], false);

					// Campaign prefix order: this application's own value, then the admin
					// service's "campaignDatabasePatern", then "Data_".
					basicConnString = GetValue(appSettings.Settings["CampaignsDbNameAndPrefix"], string.Empty);
                    if (string.IsNullOrEmpty(basicConnString))
                    {
                        HttpApplicationSettings adminSettings = m_DomainSettings.GetApplicationSettingsByServiceId("admin");
                        if(adminSettings != null)
                           CampaignsDbNameAndPrefix = GetValue(adminSettings.Settings["campaignDatabasePatern"], "Data_");
                        else
                            CampaignsDbNameAndPrefix = "Data_";
                    }
                    else
						CampaignsDbNameAndPrefix = basicConnString;

                    // Used as a format pattern with the domain id as argument: "Data_{0}" with
                    // domain id 7 gives "Data_7", and "Data_" without a placeholder stays as it
                    // is. A pattern with unmatched braces throws FormatException, which the catch
                    // below handles.
                    CampaignsDbNameAndPrefix = string.Format(CampaignsDbNameAndPrefix, m_DomainSettings.Domain.DomainId);
                    CommonDbScriptUpdate = GetValue(appSettings.Settings["CommonDbScriptUpdate"], true);
                    // Debug_Global defaults to off, while each of the level flags below defaults
                    // to on.
                    Debug_Global = GetValue(appSettings.Settings["Debug_Global"], false);
                    DebugLevelCritical = GetValue(appSettings.Settings["DebugLevelCritical"], true);
                    DebugLevelDebug = GetValue(appSettings.Settings["DebugLevelDebug"], true);
                    DebugLevelError = GetValue(appSettings.Settings["DebugLevelError"], true);
                    DebugLevelInfo = GetValue(appSettings.Settings["DebugLevelInfo"], true);
                    DebugLevelWarning = GetValue(appSettings.Settings["DebugLevelWarning"], true);
                    EventDatabaseUpdate = GetValue(appSettings.Settings["EventDatabaseUpdate"], true);
                    EventDbTimeOut = GetValue(appSettings.Settings["EventDatabaseTimeOut"], (int)3600);

					// An empty setting yields the full SQL datalink name, which the switch's
					// default case returns unchanged; "flat" maps to the flat-file datalink.
					EventDbType = GetDbTypeString(GetValue(appSettings.Settings["EventDatabaseType"], "ZalriRex.Data.SQLDatalink, CRDatalink"));
                    // Event-loading defaults are 20000 queued events, cycle 10000, increase 5000,
                    // max 60000 and five tries; ImportEvents paces its loads with them.
                    EventLoadingAmount = GetValue(appSettings.Settings["EventLoadingAmount"], (int)20000);
                    EventLoadingCycle = GetValue(appSettings.Settings["EventLoadingCycle"], (int)10000);
                    EventLoadingCycleIncreaseTime = GetValue(appSettings.Settings["EventLoadingCycleIncreaseTime"], (int)5000);
                    EventLoadingCycleMax = GetValue(appSettings.Settings["EventLoadingCycleMax"], (int)60000);
                    EventLoadingCycleTries = GetValue(appSettings.Settings["EventLoadingCycleTries"], (int)5);
                    // The Enum overload returns Enum, so the cast restores ThreadPriority; the key
                    // "ThreadPriorityEventPooling" differs from the property name.
                    EventLoadingPriority = (ThreadPriority)GetValue(appSettings.Settings["ThreadPriorityEventPooling"], ThreadPriority.BelowNormal);
                    EventMultiTable = GetValue(appSettings.Settings["EventDatabaseMultiTable"], false);
                    // The setting is in milliseconds; when it is absent the warning time is 60
                    // seconds.
                    EventSqlQueryWrnTime = GetValue(appSettings.Settings["EventSqlQueryWrnTime"], new TimeSpan(0, 0, 60));
                    BelnoliaReportingDatabaseUpdate = GetValue(appSettings.Settings["BelnoliaReportingDatabaseUpdate"], true);
                    OverwriteMemoWhenEmpty = GetValue(appSettings.Settings["OverwriteMemoWhenEmpty"], true);
                    // The key "Processing_AddReconnectToSetupDuration" feeds a property with a
                    // different name, so search by key when tracing this flag.
                    Processing_UseVoiceReconnectForSetup = GetValue(appSettings.Settings["Processing_AddReconnectToSetupDuration"], true);
                    RecordingDbScriptUpdate = GetValue(appSettings.Settings["RecordingDbScriptUpdate"], true);
                    ReportingDatabaseUpdate = GetValue(appSettings.Settings["ReportingDatabaseUpdate"], true);
                    ReportingDbTimeOut = GetValue(appSettings.Settings["ReportingDatabaseTimeOut"], (int)3600);
                    // The reporting default is the transacted SQL datalink rather than the plain
                    // one used for events.
                    ReportingDbType = GetDbTypeString(GetValue(appSettings.Settings["ReportingDatabaseType"], "ZalriRex.Data.TransactedSQLDataLink, CRDatalink"));
                    SaveIvrInfo = GetValue(appSettings.Settings["SaveIvrInfo"], false);
                    Statemachine_AutologinAgent = GetValue(appSettings.Settings["Statemachine_AutologinAgent"], true);
                    // Version must be read before the two flags below, whose defaults are true
                    // only when a version string is set.
                    Version = GetValue(appSettings.Settings["version"], string.Empty);
                    Statemachine_InsertInToAgentActions = GetValue(appSettings.Settings["Statemachine_InsertInToAgentActions"], !string.IsNullOrEmpty(Version));
                    Statemachine_InsertInToAgentStat = GetValue(appSettings.Settings["Statemachine_InsertInToAgentStat"], true);
                    Statemachine_InsertInToAgentStates = GetValue(appSettings.Settings["Statemachine_InsertInToAgentStates"], !string.IsNullOrEmpty(Version));
                    // The default login delay is two seconds; SystemProcessingTimeOut below
                    // defaults to ten minutes.
                    Statemachine_LoginEventDelay = GetValue(appSettings.Settings["Statemachine_LoginEventDelay"], new TimeSpan(0, 0, 2));
                    Statemachine_QualificationToTopic = GetValue(appSettings.Settings["Statemachine_QualificationToTopic"], true);
                    Statemachine_QualificationToTopicOnlyLastOne = GetValue(appSettings.Settings["Statemachine_QualificationToTopicOnlyLastOne"], true);
                    SystemProcessingTimeOut = GetValue(appSettings.Settings["SystemProcessingTimeOut"], new TimeSpan(0, 10, 0));
                    UseMemoAsTopic = GetValue(appSettings.Settings["UseMemoAsTopic"], false);
                    WriteLogEvents = GetValue(appSettings.Settings["WriteLogEvents"], true);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString(), "CrEventServerConfig");
                if (!m_Loaded)
                    throw;
            }
        }
        #endregion

        /// <summary>
        /// The fields are set first because SettingsChanged reads them for service lookups and
        /// connection building; m_Loaded is set only after the first load returns.
        /// </summary>
        public ReportConfigParameters(IApplicationDefinition appDefinition, HttpDomainSettings domainSettings)
        {
            m_AppDefinition = appDefinition;
            m_DomainSettings = domainSettings;
            SettingsChanged(appDefinition);
            m_Loaded = true;
        }

        #region  Public Properties

        #region DbConnectProperies
        /// <summary>
        /// Setters are internal; SettingsChanged assigns every property below on each reload that
        /// completes.
        /// </summary>
        public DBConnectionProperties AdminConnectionProperties { get; internal set;}
		public string AdminDbNameAndPrefix { get; internal set; }
		public DBConnectionProperties AgendaConnectionString { get; internal set;}
		public string AgendaDbNameAndPrefix { get; internal set; }
		public DBConnectionProperties EventDbConnectionString { get; internal set;}
		public DBConnectionProperties BelnoliaReportingDbConnectionString { get; internal set; }
		public DBConnectionProperties ReportingDbConnectionString { get; internal set; }

		#endregion
		public bool AgendaDbScriptUpdate { get; internal set; }

		public bool AgentSplitWaitingVoiceState { get; internal set; }

		public bool AutoStopQueueIvrAfterAgentProcessing { get; internal set; }

		public bool CalculateIvrTimeUseContact { get; internal set; }

		public bool CalculateOnHoldTimeUseContact { get; internal set; }

		public bool CalculateOnlineTimeUseContact { get; internal set; }

		public bool CalculatePreviewTimeUseContact { get; internal set; }

		public bool CalculateQueueTimeUseContact { get; internal set; }

		public bool CalculateWrapUpTimeUseContact { get; internal set; }

		public string CampaignsDbNameAndPrefix { get; internal set; }

		public string StateMachineFolder { get; internal set; }

        public bool CommonDbScriptUpdate { get; internal set; }

		public string ZalriRexReportName { get; internal set; }

		public bool DebugLevelCritical { get; internal set; }

		public bool DebugLevelDebug { get; internal set; }

		public bool DebugLevelError { get; internal set; }

		public bool DebugLevelInfo { get; internal set; }

		public bool DebugLevelWarning { get; internal set; }

		public bool EventDatabaseUpdate { get; internal set; }

		/// <summary>
		/// EventDbTimeOut and ReportingDbTimeOut default to 3600 when their settings are missing.
		/// </summary>
		public int EventDbTimeOut { get; internal set; }

		public string EventDbType { get; internal set; }

		public int EventLoadingAmount { get; internal set; }

		public int EventLoadingCycle { get; internal set; }

		public int EventLoadingCycleIncreaseTime { get; internal set; }

		public int EventLoadingCycleMax { get; internal set; }

		public int EventLoadingCycleTries { get; internal set; }

		public ThreadPriority EventLoadingPriority { get; internal set; }

		public bool EventMultiTable { get; internal set; }

		public TimeSpan EventSqlQueryWrnTime { get; internal set; }

		public bool BelnoliaReportingDatabaseUpdate { get; internal set; }



		public bool OverwriteMemoWhenEmpty { get; internal set; }

		public bool Processing_UseVoiceReconnectForSetup { get; internal set; }

		public bool RecordingDbScriptUpdate { get; internal set; }

		public bool ReportingDatabaseUpdate { get; internal set; }


		public int ReportingDbTimeOut { get; internal set; }

		public string ReportingDbType { get; internal set; }

		public bool SaveIvrInfo { get; internal set; }

		public bool Statemachine_AutologinAgent { get; internal set; }

		public bool Statemachine_InsertInToAgentActions { get; internal set; }

		public bool Statemachine_InsertInToAgentStat { get; internal set; }

		public bool Statemachine_InsertInToAgentStates { get; internal set; }

		public TimeSpan Statemachine_LoginEventDelay { get; internal set; }

		public bool Statemachine_QualificationToTopic { get; internal set; }

		public bool Statemachine_QualificationToTopicOnlyLastOne { get; internal set; }

		public TimeSpan SystemProcessingTimeOut { get; internal set; }

		public bool UseMemoAsTopic { get; internal set; }

		public string Version { get; internal set; }

		public bool WriteLogEvents { get; internal set; }

		public bool Debug_Global { get; internal set; }

		#endregion
	}
}
