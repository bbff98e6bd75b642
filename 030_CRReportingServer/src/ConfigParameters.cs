/*
 * Loads the reporting server's settings from an XML configuration file into private fields, which
 * are exposed through get/set properties. The constructor stores the file path and, when asked,
 * calls GetConfig. GetConfig loads the document once and reads each configuration/appSettings/add
 * entry by its key through typed Read*Value helpers. Each helper returns the supplied default when
 * the node is missing or its value attribute cannot be read or converted, then logs the result
 * through MonitoringLog. The Monitoring sink is resolved lazily on first use. Some defaults depend
 * on values read earlier in GetConfig, so the order of the reads matters.
 */
using System;
using System.Threading;
using System.Xml;

using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;

namespace CRReportingServer
{
    /// <summary>
    /// Description résumée de ConfigParameters.
    /// </summary>
    public class ConfigParameters : IConfigParameters
    {
        /// <summary>
        /// Path given to the constructor; the parameterless GetConfig reloads from it, so a reload
        /// reads the same file again.
        /// </summary>
        private string _ConfigFile;

        /// <summary>
        /// Cached monitoring sink, null until the Monitoring getter resolves it or a caller assigns
        /// one.
        /// </summary>
        IMonitoring _Monitoring = null;

        /// <summary>
        /// GetConfig sets the DebugLevel* flags from their keys, and each defaults to true when its
        /// key is absent or unreadable. MonitoringLog in this class does not consult them; it
        /// checks only _DebugActive.
        /// </summary>
        private bool m_DebugLevelDebug;
        private bool m_DebugLevelInfo;
        private bool m_DebugLevelWarning;
        private bool m_DebugLevelError;
        private bool m_DebugLevelCritical;
        private bool m_Debug_Global;

        /// <summary>
        /// Holds the type string returned by GetDbTypeString: a short alias such as "sql" becomes a
        /// full type name, and any other text is kept as written.
        /// </summary>
        private string m_EventDbType;
        /// <summary>
        /// Built from the EventDatabaseConnectionString key, which is read with hideValue so the
        /// string itself never reaches the log; an empty string is used when the key is absent.
        /// </summary>
        private DBConnectionProperties m_EventDbConnectionString;
        /// <summary>
        /// Plain integer from EventDatabaseTimeOut, default 3600; no unit conversion happens here,
        /// unlike the TimeSpan settings.
        /// </summary>
        private int m_EventDbTimeOut;
        private bool m_EventDatabaseUpdate;

        private string m_ReportingDbType;
        private DBConnectionProperties m_ReportingDbConnectionString;
        private int m_ReportingDbTimeOut;
        private bool m_ReportingDatabaseUpdate;

        /// <summary>
        /// Filled from the BelnoliaReportingDatabaseConnectionString key, again with the value
        /// hidden in the log; its update flag defaults to true.
        /// </summary>
        private DBConnectionProperties m_BelnoliaReportingDbConnectionString;
        private bool m_BelnoliaReportingDatabaseUpdate;

        private DBConnectionProperties m_AdminConnectionProperties;
        private DBConnectionProperties m_AgendaConnectionString;

        /// <summary>
        /// Defaults to false when the EventDatabaseMultiTable key is absent or does not parse as a
        /// boolean.
        /// </summary>
        private bool m_EventMultiTable;

        /// <summary>
        /// Name-and-prefix strings, defaulting to "Admin", "Data_" and "Agenda_";
        /// ZalriRexReportName defaults to "ZalriRexReport".
        /// </summary>
        private string m_AdminDbNameAndPrefix;
        private string m_CampaignsDbNameAndPrefix;
        private string m_AgendaDbNameAndPrefix;
        private string m_ZalriRexReportName;

        private bool m_RecordingDbScriptUpdate;
        private bool m_CommonDbScriptUpdate;
        private bool m_AgendaDbScriptUpdate;

        /// <summary>
        /// Raw integers with defaults 20000, 10000, 60000, 5000 and 5. They are stored as read,
        /// with no range check, so zero or negative values from the file pass through unchanged.
        /// </summary>
        private int m_EventLoadingAmount;
        private int m_EventLoadingCycle;
        private int m_EventLoadingCycleMax;
        private int m_EventLoadingCycleIncreaseTime;
        private int m_EventLoadingCycleTries;
        /// <summary>
        /// Read as milliseconds, default 60 seconds; a configured "30000" gives 30 seconds.
        /// </summary>
        private TimeSpan m_EventSqlQueryWrnTime;
        /// <summary>
        /// Parsed from the name stored under ThreadPriorityEventPooling; falls back to BelowNormal
        /// when parsing fails.
        /// </summary>
        private ThreadPriority m_EventLoadingPriority;

        private bool m_AutoStopQueueIvrAfterAgentProcessing;
        /// <summary>
        /// Read in seconds, unlike the other TimeSpan settings. A configured "300" gives 5 minutes;
        /// the default is 10 minutes.
        /// </summary>
        private TimeSpan m_SystemProcessingTimeOut;

        private bool m_Statemachine_QualificationToTopic;
        private bool m_UseMemoAsTopic;
        private bool m_Statemachine_QualificationToTopicOnlyLastOne;
        private bool m_Statemachine_AutologinAgent;
        private bool m_Statemachine_InsertInToAgentStat;
        private bool m_Statemachine_InsertInToAgentStates;
        private bool m_Statemachine_InsertInToAgentActions;
        private bool m_SaveIvrInfo;
        /// <summary>
        /// Read as milliseconds, default 2 seconds; a configured "2000" gives the same value.
        /// </summary>
        private TimeSpan m_Statemachine_LoginEventDelay;
        /// <summary>
        /// Only GetConfig assigns this field; StateMachineFolder exposes it read-only. The default
        /// is "StateMachine".
        /// </summary>
        private string m_StateMachineFolder;

        private bool m_CalculateIvrTimeUseContact;
        private bool m_CalculateQueueTimeUseContact;
        private bool m_CalculateOnlineTimeUseContact;
        private bool m_CalculateWrapUpTimeUseContact;
        private bool m_CalculatePreviewTimeUseContact;
        private bool m_CalculateOnHoldTimeUseContact;

        /// <summary>
        /// Loaded from the key 'Processing_AddReconnectToSetupDuration', not from a key matching
        /// this field's name, and defaults to true.
        /// </summary>
        private bool m_Processing_UseVoiceReconnectForSetup;

        private bool m_OverwriteMemoWhenEmpty;
        private bool m_WriteLogEvents;
        private bool m_AgentSplitWaitingVoiceState;

        /// <summary>
        /// Starts as true and is not reassigned anywhere in this class, so MonitoringLog takes its
        /// first branch and passes on messages of every level.
        /// </summary>
        private bool _DebugActive = true;

        /// <summary>
        /// Starts empty and is then set by GetConfig. Whether it is empty after that decides the
        /// defaults of Statemachine_InsertInToAgentStates and Statemachine_InsertInToAgentActions.
        /// </summary>
        private string m_Version = string.Empty;

        /// <summary>
        /// Pass read as false to build the object without touching the file, then call GetConfig
        /// later. With read true, a missing or malformed file makes XmlDocument.Load throw out of
        /// the constructor.
        /// </summary>
        public ConfigParameters(string configFile, bool read)
        {
            //
            // Requis pour la prise en charge du Concepteur Windows Forms
            //
            InitializeComponent();
            _ConfigFile = configFile;
            if (read)
                GetConfig(_ConfigFile);
        }

        #region Code généré par le Concepteur de composants
        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        public void InitializeComponent()
        {
        }
        #endregion

        /// <summary>
        /// Resolved lazily in two steps: first from the AppDomain data slot "Monitoring", then, if
        /// that yields nothing usable, by creating a trace monitor from its type name. The result
        /// is cached for later calls.
        /// </summary>
        public IMonitoring Monitoring
        {
            get
            {
                if (_Monitoring == null)
                {
                    // The "as" cast yields null when the slot is empty or holds an object that is
                    // not an IMonitoring, which sends control to the fallback below.
                    _Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
                }
                if (_Monitoring == null)
                {
                    // The fallback instance gets LogLevel All, so it filters none of the messages
                    // that MonitoringLog sends.
                    _Monitoring = Activator.CreateInstance(Type.GetType("ZalriRex.ApplicationServer.Diagnostics.TraceMonitoring, CrAppServer")) as IMonitoring;
                    _Monitoring.LogLevel = MonitoringLevel.All;
                }
                return _Monitoring;
            }
            set
            {
                // Lets a caller inject a sink before GetConfig runs. Setting null makes the next
                // get resolve a sink again.
                _Monitoring = value;
            }
        }

        public bool DebugLevelDebug
        {
            get { return m_DebugLevelDebug; }
            set { m_DebugLevelDebug = value; }
        }

        public bool DebugLevelInfo
        {
            get { return m_DebugLevelInfo; }
            set { m_DebugLevelInfo = value; }
        }

        public bool DebugLevelWarning
        {
            get { return m_DebugLevelWarning; }
            set { m_DebugLevelWarning = value; }
        }

        public bool DebugLevelError
        {
            get { return m_DebugLevelError; }
            set { m_DebugLevelError = value; }
        }

        public bool DebugLevelCritical
        {
            get { return m_DebugLevelCritical; }
            set { m_DebugLevelCritical = value; }
        }


        public string EventDbType
        {
            get { return m_EventDbType; }
            set { m_EventDbType = value; }
        }

        public DBConnectionProperties EventDbConnectionString
        {
            get { return m_EventDbConnectionString; }
            set { m_EventDbConnectionString = value; }
        }

        public int EventDbTimeOut
        {
            get { return m_EventDbTimeOut; }
            set { m_EventDbTimeOut = value; }
        }

        public bool EventDatabaseUpdate
        {
            get { return m_EventDatabaseUpdate; }
            set { m_EventDatabaseUpdate = value; }
        }

        public bool EventMultiTable
        {
            get { return m_EventMultiTable; }
            set { m_EventMultiTable = value; }
        }

        public string ReportingDbType
        {
            get { return m_ReportingDbType; }
            set { m_ReportingDbType = value; }
        }

        public DBConnectionProperties ReportingDbConnectionString
        {
            get { return m_ReportingDbConnectionString; }
            set { m_ReportingDbConnectionString = value; }
        }

        public DBConnectionProperties BelnoliaReportingDbConnectionString
        {
            get { return m_BelnoliaReportingDbConnectionString; }
            set { m_BelnoliaReportingDbConnectionString = value; }
        }

        public int ReportingDbTimeOut
        {
            get { return m_ReportingDbTimeOut; }
            set { m_ReportingDbTimeOut = value; }
        }

        public bool ReportingDatabaseUpdate
        {
            get { return m_ReportingDatabaseUpdate; }
            set { m_ReportingDatabaseUpdate = value; }
        }

        public bool BelnoliaReportingDatabaseUpdate
        {
            get { return m_BelnoliaReportingDatabaseUpdate; }
            set { m_BelnoliaReportingDatabaseUpdate = value; }
        }

        public DBConnectionProperties AdminConnectionProperties
        {
            get { return m_AdminConnectionProperties; }
            set { m_AdminConnectionProperties = value; }
        }

        public DBConnectionProperties AgendaConnectionString
        {
            get { return m_AgendaConnectionString; }
            set { m_AgendaConnectionString = value; }
        }


        public string AdminDbNameAndPrefix
        {
            get { return m_AdminDbNameAndPrefix; }
            set { m_AdminDbNameAndPrefix = value; }
        }

        public string CampaignsDbNameAndPrefix
        {
            get { return m_CampaignsDbNameAndPrefix; }
            set { m_CampaignsDbNameAndPrefix = value; }
        }

        public string AgendaDbNameAndPrefix
        {
            get { return m_AgendaDbNameAndPrefix; }
            set { m_AgendaDbNameAndPrefix = value; }
        }

        public string ZalriRexReportName
        {
            get { return m_ZalriRexReportName; }
            set { m_ZalriRexReportName = value; }
        }

        public bool RecordingDbScriptUpdate
        {
            get { return m_RecordingDbScriptUpdate; }
            set { m_RecordingDbScriptUpdate = value; }
        }

        public bool CommonDbScriptUpdate
        {
            get { return m_CommonDbScriptUpdate; }
            set { m_CommonDbScriptUpdate = value; }
        }

        public bool AgendaDbScriptUpdate
        {
            get { return m_AgendaDbScriptUpdate; }
            set { m_AgendaDbScriptUpdate = value; }
        }

        public int EventLoadingAmount
        {
            get { return m_EventLoadingAmount; }
            set { m_EventLoadingAmount = value; }
        }

        public int EventLoadingCycle
        {
            get { return m_EventLoadingCycle; }
            set { m_EventLoadingCycle = value; }
        }

        public int EventLoadingCycleMax
        {
            get { return m_EventLoadingCycleMax; }
            set { m_EventLoadingCycleMax = value; }
        }

        public int EventLoadingCycleIncreaseTime
        {
            get { return m_EventLoadingCycleIncreaseTime; }
            set { m_EventLoadingCycleIncreaseTime = value; }
        }

        public int EventLoadingCycleTries
        {
            get { return m_EventLoadingCycleTries; }
            set { m_EventLoadingCycleTries = value; }
        }

        public TimeSpan EventSqlQueryWrnTime
        {
            get { return m_EventSqlQueryWrnTime; }
            set { m_EventSqlQueryWrnTime = value; }
        }

        public ThreadPriority EventLoadingPriority
        {
            get { return m_EventLoadingPriority; }
            set { m_EventLoadingPriority = value; }
        }

        public string Version
        {
            get { return m_Version; }
            set { m_Version = value; }
        }

        public bool AutoStopQueueIvrAfterAgentProcessing
        {
            get { return m_AutoStopQueueIvrAfterAgentProcessing; }
            set { m_AutoStopQueueIvrAfterAgentProcessing = value; }
        }

        public TimeSpan SystemProcessingTimeOut
        {
            get { return m_SystemProcessingTimeOut; }
            set { m_SystemProcessingTimeOut = value; }
        }

        public bool Statemachine_QualificationToTopic
        {
            get { return m_Statemachine_QualificationToTopic; }
            set { m_Statemachine_QualificationToTopic = value; }
        }

        public bool Statemachine_QualificationToTopicOnlyLastOne
        {
            get { return m_Statemachine_QualificationToTopicOnlyLastOne; }
            set { m_Statemachine_QualificationToTopicOnlyLastOne = value; }
        }

        public bool UseMemoAsTopic
        {
            get { return m_UseMemoAsTopic; }
            set { m_UseMemoAsTopic = value; }
        }

        public bool Statemachine_AutologinAgent
        {
            get { return m_Statemachine_AutologinAgent; }
            set { m_Statemachine_AutologinAgent = value; }
        }

        public bool Statemachine_InsertInToAgentStat
        {
            get { return m_Statemachine_InsertInToAgentStat; }
            set { m_Statemachine_InsertInToAgentStat = value; }
        }

        public bool Statemachine_InsertInToAgentStates
        {
            get { return m_Statemachine_InsertInToAgentStates; }
            set { m_Statemachine_InsertInToAgentStates = value; }
        }

        public bool Statemachine_InsertInToAgentActions
        {
            get { return m_Statemachine_InsertInToAgentActions; }
            set { m_Statemachine_InsertInToAgentActions = value; }
        }

        public bool SaveIvrInfo
        {
            get { return m_SaveIvrInfo; }
            set { m_SaveIvrInfo = value; }
        }

        public TimeSpan Statemachine_LoginEventDelay
        {
            get { return m_Statemachine_LoginEventDelay; }
            set { m_Statemachine_LoginEventDelay = value; }
        }

        public bool CalculateIvrTimeUseContact
        {
            get { return m_CalculateIvrTimeUseContact; }
            set { m_CalculateIvrTimeUseContact = value; }
        }

        public bool CalculateQueueTimeUseContact
        {
            get { return m_CalculateQueueTimeUseContact; }
            set { m_CalculateQueueTimeUseContact = value; }
        }

        public bool CalculateOnlineTimeUseContact
        {
            get { return m_CalculateOnlineTimeUseContact; }
            set { m_CalculateOnlineTimeUseContact = value; }
        }

        public bool CalculateWrapUpTimeUseContact
        {
            get { return m_CalculateWrapUpTimeUseContact; }
            set { m_CalculateWrapUpTimeUseContact = value; }
        }

        public bool CalculatePreviewTimeUseContact
        {
            get { return m_CalculatePreviewTimeUseContact; }
            set { m_CalculatePreviewTimeUseContact = value; }
        }

        public bool CalculateOnHoldTimeUseContact
        {
            get { return m_CalculateOnHoldTimeUseContact; }
            set { m_CalculateOnHoldTimeUseContact = value; }
        }

        public bool Processing_UseVoiceReconnectForSetup
        {
            get { return m_Processing_UseVoiceReconnectForSetup; }
            set { m_Processing_UseVoiceReconnectForSetup = value; }
        }

        public bool OverwriteMemoWhenEmpty
        {
            get { return m_OverwriteMemoWhenEmpty; }
            set { m_OverwriteMemoWhenEmpty = value; }
        }

        public bool WriteLogEvents
        {
            get { return m_WriteLogEvents; }
            set { m_WriteLogEvents = value; }
        }

        public bool AgentSplitWaitingVoiceState
        {
            get { return m_AgentSplitWaitingVoiceState; }
            set { m_AgentSplitWaitingVoiceState = value; }
        }



        /// <summary>
        /// Uses the first node the XPath selects. Convert.ToBoolean accepts "true"/"false" in any
        /// case, so "TRUE" works, but "1" or "yes" throws and leaves the default in place. A node
        /// without a value attribute also throws, and is caught the same way.
        /// </summary>
        public bool ReadBoolValue(XmlDocument doc, string node, bool defaultValue)
        {
            XmlNode rnode = doc.SelectSingleNode(node);
            bool rvalue = defaultValue;
            if (rnode != null)
            {
                try
                {
                    rvalue = Convert.ToBoolean(rnode.Attributes["value"].Value);
                }
                catch { }
            }
            // Logs "Config <node>:<value>": argument {1} is the XPath and {0} the resulting value,
            // whether it came from the file or the default.
            MonitoringLog(string.Format("Config {1}:{0}", rvalue.ToString(), node), MonitoringLevel.Information);
            return rvalue;
        }

        /// <summary>
        /// Convenience overload that treats the configured number as milliseconds.
        /// </summary>
        public TimeSpan ReadTimeSpanValue(XmlDocument doc, string node, TimeSpan defaultValue)
        {
            return ReadTimeSpanValue(doc, node, defaultValue, false);
        }

        /// <summary>
        /// The configured value must be a whole integer. useSeconds picks the unit, so "90" gives
        /// 90 seconds when true and 90 milliseconds when false. Text that is non-numeric,
        /// fractional or beyond Int32 range throws inside the try, so the default is kept.
        /// </summary>
        public TimeSpan ReadTimeSpanValue(XmlDocument doc, string node, TimeSpan defaultValue, bool useSeconds)
        {
            XmlNode rnode = doc.SelectSingleNode(node);
            TimeSpan rvalue = defaultValue;
            if (rnode != null)
            {
                try
                {
                    if (useSeconds)
                        rvalue = new TimeSpan(0, 0, Convert.ToInt32(rnode.Attributes["value"].Value));
                    else
                        rvalue = new TimeSpan(0, 0, 0, 0, Convert.ToInt32(rnode.Attributes["value"].Value));
                }
                catch { }
            }
            // Always logs milliseconds whatever the input unit, so a seconds value of "90" appears
            // as 90000 in the log.
            MonitoringLog(string.Format("Config {1}:{0}", rvalue.TotalMilliseconds.ToString(), node), MonitoringLevel.Information);
            return rvalue;
        }

        /// <summary>
        /// Convenience overload that logs the value itself; use the four-argument form for anything
        /// that must stay out of the log.
        /// </summary>
        public string ReadStringValue(XmlDocument doc, string node, string defaultValue)
        {
            return ReadStringValue(doc, node, defaultValue, false);
        }

        /// <summary>
        /// When hideValue is true the log records only whether a value was found, not the text.
        /// GetConfig uses this for every connection string. A present value attribute with empty
        /// text is returned as an empty string, not as the default.
        /// </summary>
        public string ReadStringValue(XmlDocument doc, string node, string defaultValue, bool hideValue)
        {
            XmlNode rnode = doc.SelectSingleNode(node);
            string rvalue = defaultValue;
            // This message is also what gets logged when the node itself is missing, because only
            // a found node can change it.
            string logValue = "No string value found !!!!";
            if (rnode != null)
            {

                try
                {
                    // If the attribute is missing, the lookup throws before the assignment, so
                    // rvalue still holds the default.
                    rvalue = rnode.Attributes["value"].Value;
                    logValue = "String value found.";
                }
                catch
                {
                    // Sets the "not found" message again, so a node without a value attribute is
                    // logged the same way as a missing node.
                    logValue = "No string value found !!!!";
                }
            }
            if (hideValue)
                MonitoringLog(string.Format("Config {1}:{0}", logValue, node), MonitoringLevel.Information);
            else
                MonitoringLog(string.Format("Config {1}:{0}", rvalue.ToString(), node), MonitoringLevel.Information);
            return rvalue;
        }



        /// <summary>
        /// Convert.ToInt32 parses only whole integers in range: "12.5", "abc" and "99999999999" all
        /// throw and leave the default, while "-5" is accepted as is.
        /// </summary>
        public int ReadIntValue(XmlDocument doc, string node, int defaultValue)
        {
            XmlNode rnode = doc.SelectSingleNode(node);
            int rvalue = defaultValue;
            if (rnode != null)
            {
                try
                {
                    rvalue = Convert.ToInt32(rnode.Attributes["value"].Value);
                }
                catch { }
            }
            MonitoringLog(string.Format("Config {1}:{0}", rvalue.ToString(), node), MonitoringLevel.Information);
            return rvalue;
        }

        /// <summary>
        /// Rereads the file given to the constructor and overwrites every field that GetConfig
        /// sets, including values a caller changed through the setters.
        /// </summary>
        public void GetConfig()
        {
            GetConfig(_ConfigFile);
        }

        /// <summary>
        /// Steps run in a fixed order: version is read before the two Statemachine_InsertInToAgent*
        /// flags because their defaults are derived from it. Moving those reads above the version
        /// read would give them their defaults from the version value left by the previous load, or
        /// from the initial empty string.
        /// </summary>
        public void GetConfig(string configFile)
        {
           
            MonitoringLog("--->> Loading reporting server config...", MonitoringLevel.Information);

            // Ouverture du document xml
            XmlDocument doc = new XmlDocument();
            // XmlDocument.Load throws on a missing file or malformed XML before any field is
            // assigned, so a failed reload leaves the previous values in place.
            doc.Load(configFile);

            string threadPriority = "";

            // Every setting follows the pattern configuration/appSettings/add[@key='Name'] with
            // its value in the value attribute. If a key appears twice, SelectSingleNode returns
            // the first match in document order.
            m_DebugLevelDebug = ReadBoolValue(doc, "configuration/appSettings/add[@key='DebugLevelDebug']", true);
            m_DebugLevelInfo = ReadBoolValue(doc, "configuration/appSettings/add[@key='DebugLevelInfo']", true);
            m_DebugLevelWarning = ReadBoolValue(doc, "configuration/appSettings/add[@key='DebugLevelWarning']", true);
            m_DebugLevelError = ReadBoolValue(doc, "configuration/appSettings/add[@key='DebugLevelError']", true);
            m_DebugLevelCritical = ReadBoolValue(doc, "configuration/appSettings/add[@key='DebugLevelCritical']", true);
            m_Debug_Global = ReadBoolValue(doc, "configuration/appSettings/add[@key='DebugGlobal']", true);

            // The version text passes through GetDbTypeString, so it keeps its exact text unless
            // it happens to match one of that method's aliases case-insensitively.
            m_Version = GetDbTypeString(ReadStringValue(doc, "configuration/appSettings/add[@key='version']", string.Empty));

            // The default is already a full type name, which GetDbTypeString returns unchanged
            // because it matches no alias; a configured "oracle" becomes the Oracle type name.
            m_EventDbType = GetDbTypeString(ReadStringValue(doc, "configuration/appSettings/add[@key='EventDatabaseType']", "ZalriRex.Data.SQLDatalink, CRDatalink"));
            // The fourth argument, true, keeps the connection string itself out of the log; only
            // "String value found." or the not-found message is written.
            m_EventDbConnectionString = new DBConnectionProperties(ReadStringValue(doc, "configuration/appSettings/add[@key='EventDatabaseConnectionString']", "", true));
            m_EventMultiTable = ReadBoolValue(doc, "configuration/appSettings/add[@key='EventDatabaseMultiTable']", false);
            // Integer timeout with default 3600, passed on as read.
            m_EventDbTimeOut = ReadIntValue(doc, "configuration/appSettings/add[@key='EventDatabaseTimeOut']", 3600);
            m_EventDatabaseUpdate = ReadBoolValue(doc, "configuration/appSettings/add[@key='EventDatabaseUpdate']", true);
           
            m_ReportingDbType = GetDbTypeString(ReadStringValue(doc, "configuration/appSettings/add[@key='ReportingDatabaseType']", "ZalriRex.Data.SQLDatalink, CRDatalink"));
            m_ReportingDbConnectionString = new DBConnectionProperties(ReadStringValue(doc, "configuration/appSettings/add[@key='ReportingDatabaseConnectionString']", "", true));
            m_ReportingDbTimeOut = ReadIntValue(doc, "configuration/appSettings/add[@key='ReportingDatabaseTimeOut']", 3600);
            m_ReportingDatabaseUpdate = ReadBoolValue(doc, "configuration/appSettings/add[@key='ReportingDatabaseUpdate']", true);

            m_BelnoliaReportingDbConnectionString = new DBConnectionProperties(ReadStringValue(doc, "configuration/appSettings/add[@key='BelnoliaReportingDatabaseConnectionString']", "", true));
            m_BelnoliaReportingDatabaseUpdate = ReadBoolValue(doc, "configuration/appSettings/add[@key='BelnoliaReportingDatabaseUpdate']", true);

            // The admin and agenda connection strings are read the same way, hidden in the log and
            // empty when absent.
            m_AdminConnectionProperties = new DBConnectionProperties(ReadStringValue(doc, "configuration/appSettings/add[@key='AdminDatabaseConnectionString']", "", true));
            m_AgendaConnectionString = new DBConnectionProperties(ReadStringValue(doc, "configuration/appSettings/add[@key='AgendaConnectionString']", "", true));

            m_AdminDbNameAndPrefix = ReadStringValue(doc, "configuration/appSettings/add[@key='AdminDbNameAndPrefix']", "Admin");
            m_CampaignsDbNameAndPrefix = ReadStringValue(doc, "configuration/appSettings/add[@key='CampaignsDbNameAndPrefix']", "Data_");
            m_AgendaDbNameAndPrefix = ReadStringValue(doc, "configuration/appSettings/add[@key='AgendaDbNameAndPrefix']", "Agenda_");
            m_ZalriRexReportName = ReadStringValue(doc, "configuration/appSettings/add[@key='ZalriRexReportName']", "ZalriRexReport");

            m_RecordingDbScriptUpdate = ReadBoolValue(doc, "configuration/appSettings/add[@key='RecordingDbScriptUpdate']", true);
            m_CommonDbScriptUpdate = ReadBoolValue(doc, "configuration/appSettings/add[@key='CommonDbScriptUpdate']", true);
            m_AgendaDbScriptUpdate = ReadBoolValue(doc, "configuration/appSettings/add[@key='AgendaDbScriptUpdate']", true);

            // Event loading settings are read as plain integers; see the field comments for their
            // defaults.
            m_EventLoadingAmount = ReadIntValue(doc, "configuration/appSettings/add[@key='EventLoadingAmount']", 20000);
            m_EventLoadingCycle = ReadIntValue(doc, "configuration/appSettings/add[@key='EventLoadingCycle']", 10000);
            m_EventLoadingCycleMax = ReadIntValue(doc, "configuration/appSettings/add[@key='EventLoadingCycleMax']", 60000);
            m_EventLoadingCycleIncreaseTime = ReadIntValue(doc, "configuration/appSettings/add[@key='EventLoadingCycleIncreaseTime']", 5000);
            m_EventLoadingCycleTries = ReadIntValue(doc, "configuration/appSettings/add[@key='EventLoadingCycleTries']", 5);
            // No useSeconds flag here, so the configured number is taken as milliseconds.
            m_EventSqlQueryWrnTime = ReadTimeSpanValue(doc, "configuration/appSettings/add[@key='EventSqlQueryWrnTime']", new TimeSpan(0, 0, 60));

            // Enum.Parse is case-sensitive here, so "AboveNormal" parses but "abovenormal" throws
            // and falls back to BelowNormal. A numeric string such as "2" parses as the enum
            // member with that value.
            threadPriority = ReadStringValue(doc, "configuration/appSettings/add[@key='ThreadPriorityEventPooling']", "BelowNormal");
            try
            {
                m_EventLoadingPriority = (ThreadPriority)Enum.Parse(typeof(ThreadPriority), threadPriority);
            }
            catch
            {
                m_EventLoadingPriority = ThreadPriority.BelowNormal;
            }

            m_AutoStopQueueIvrAfterAgentProcessing = ReadBoolValue(doc, "configuration/appSettings/add[@key='AutoStopQueueIvrAfterAgentProcessing']", false);
            // The trailing true makes this the only setting read in seconds.
            m_SystemProcessingTimeOut = ReadTimeSpanValue(doc, "configuration/appSettings/add[@key='SystemProcessingTimeOut']", new TimeSpan(0, 10, 0), true);

            m_Statemachine_QualificationToTopic = ReadBoolValue(doc, "configuration/appSettings/add[@key='Statemachine_QualificationToTopic']", true);
            m_Statemachine_QualificationToTopicOnlyLastOne = ReadBoolValue(doc, "configuration/appSettings/add[@key='Statemachine_QualificationToTopicOnlyLastOne']", true);
            m_UseMemoAsTopic = ReadBoolValue(doc, "configuration/appSettings/add[@key='UseMemoAsTopic']", false);
            m_Statemachine_AutologinAgent = ReadBoolValue(doc, "configuration/appSettings/add[@key='Statemachine_AutologinAgent']", true);
            m_Statemachine_InsertInToAgentStat = ReadBoolValue(doc, "configuration/appSettings/add[@key='Statemachine_InsertInToAgentStat']", true);
            // With a non-empty version both flags default to true; with an empty one they default
            // to false. An explicit key in the file overrides either default.
            m_Statemachine_InsertInToAgentStates = ReadBoolValue(doc, "configuration/appSettings/add[@key='Statemachine_InsertInToAgentStates']", !string.IsNullOrEmpty(m_Version));
            m_Statemachine_InsertInToAgentActions = ReadBoolValue(doc, "configuration/appSettings/add[@key='Statemachine_InsertInToAgentActions']", !string.IsNullOrEmpty(m_Version));

            // The config key name differs from the property name
            // Processing_UseVoiceReconnectForSetup.
            m_Processing_UseVoiceReconnectForSetup = ReadBoolValue(doc, "configuration/appSettings/add[@key='Processing_AddReconnectToSetupDuration']", true);

            m_SaveIvrInfo = ReadBoolValue(doc, "configuration/appSettings/add[@key='SaveIvrInfo']", false);
            // Milliseconds, default 2 seconds.
            m_Statemachine_LoginEventDelay = ReadTimeSpanValue(doc, "configuration/appSettings/add[@key='Statemachine_LoginEventDelay']", new TimeSpan(0, 0, 2));

            m_CalculateIvrTimeUseContact = ReadBoolValue(doc, "configuration/appSettings/add[@key='CalculateIvrTimeUseContact']", true);
            m_CalculateQueueTimeUseContact = ReadBoolValue(doc, "configuration/appSettings/add[@key='CalculateQueueTimeUseContact']", true);
            m_CalculateOnlineTimeUseContact = ReadBoolValue(doc, "configuration/appSettings/add[@key='CalculateOnlineTimeUseContact']", false);
            m_CalculateWrapUpTimeUseContact = ReadBoolValue(doc, "configuration/appSettings/add[@key='CalculateWrapUpTimeUseContact']", false);
            m_CalculateOnHoldTimeUseContact = ReadBoolValue(doc, "configuration/appSettings/add[@key='CalculateOnHoldTimeUseContact']", false);
            m_CalculatePreviewTimeUseContact = ReadBoolValue(doc, "configuration/appSettings/add[@key='CalculatePreviewTimeUseContact']", false);

            m_OverwriteMemoWhenEmpty = ReadBoolValue(doc, "configuration/appSettings/add[@key='OverwriteMemoWhenEmpty']", true);
            m_WriteLogEvents = ReadBoolValue(doc, "configuration/appSettings/add[@key='WriteLogEvents']", true);
            m_AgentSplitWaitingVoiceState = ReadBoolValue(doc, "configuration/appSettings/add[@key='AgentSplitWaitingVoiceState']", false);

            // Read last; StateMachineFolder has no setter, so only this line changes it.
            m_StateMachineFolder = ReadStringValue(doc, "configuration/appSettings/add[@key='StateMachineFolder']", "StateMachine");
        }

        /// <summary>
        /// Maps case-insensitive aliases to full type names: "sql", "Oracle", "OLEDB" and "flat"
        /// become their Datalink types through ToUpper. Any other text, including a full type name,
        /// is returned unchanged.
        /// </summary>
        private string GetDbTypeString(string dbType)
        {
            string databaseType = "";
            switch (dbType.ToUpper())
            {
                case "SQL":
                    databaseType = "ZalriRex.Data.SQLDatalink, CRDatalink";
                    break;
                case "ORACLE":
                    databaseType = "ZalriRex.Data.OracleDatalink, CRDatalink";
                    break;
                case "OLEDB":
                    databaseType = "ZalriRex.Data.OleDBDatalink, CRDatalink";
                    break;
                case "FLAT":
                    databaseType = "ZalriRex.Data.DatalinkFlatFile, CRDatalink";
                    break;
                default:
                    databaseType = dbType;
                    break;
            }
            return databaseType;
        }
        /// <summary>
        /// Every call goes through the Monitoring getter, so the first log message may be what
        /// creates the sink. Under _DebugActive, messages go out with source "EventServer".
        /// Otherwise only Warning and Error are sent, with source "EventServer!".
        /// </summary>
        public void MonitoringLog(string text, MonitoringLevel monLevel)
        {
            if (_DebugActive)
                Monitoring.Log(text, "EventServer", monLevel);
            else
                if (monLevel == MonitoringLevel.Warning || monLevel == MonitoringLevel.Error)
                Monitoring.Log(text, "EventServer!", monLevel);
        }

        /// <summary>
        /// Read-only view of the folder setting loaded by GetConfig, null until GetConfig has run.
        /// </summary>
        public string StateMachineFolder
        {
            get { return m_StateMachineFolder; }
        }

        /// <summary>
        /// Loaded from the DebugGlobal key with default true; unlike StateMachineFolder it can also
        /// be changed through the setter.
        /// </summary>
        public bool Debug_Global
        {
            get { return m_Debug_Global; }
            set { m_Debug_Global = value; }
        }
    }
}
