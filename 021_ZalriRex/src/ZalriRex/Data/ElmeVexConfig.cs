/*
 * Holds the event server's runtime settings and loads them from an XML file whose entries take the
 * form Settings/Setting[@name=...]/Value, with the data in a value attribute. The four-argument
 * constructor stores the file path, domain settings and application id, then optionally calls
 * GetConfig. GetConfig parses the file and overwrites each field, falling back to a hard-coded
 * default whenever a node or its value attribute is missing or fails to convert. The Read*Value
 * helpers and the inline blocks in GetConfig share one pattern: look up the node, start from the
 * default, convert, then log. Every step reports through MonitoringLog, which resolves the
 * Monitoring instance lazily. The results are exposed as properties, most annotated with category
 * and description attributes for a property grid, and several debug getters are gated by the
 * global debug flag.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Drawing.Design;
using System.ComponentModel;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Settings;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Shared;

namespace ZalriRex.Data
{
    //*******************************************************
    //*******************************************************
	public class ElmeVexConfig : ConfigBase
    {
        #region private variables
        // cfg file parsed vars
        //main
        private string strConfigFile;
        
        /// <summary>
        /// Domain settings passed to DBConnectionHelper together with strApp when the primary and
        /// secondary connection values are resolved; only the four-argument constructor sets them,
        /// so they stay null after the parameterless constructor.
        /// </summary>
        private HttpDomainSettings domain;
        private string strApp;

        /// <summary>
        /// Source of every text written during loading; messages are fetched by numeric id through
        /// GetMessageText. It is created in InitializeComponent, which must therefore run before
        /// GetConfig, any Read helper or MonitoringLog is used.
        /// </summary>
        private MessageList localMsgs;
        // Monitoring
        private IMonitoring log = null;
        
        /// <summary>
        /// Five seconds when the CheckConfigInterval entry is missing; a configured value is read
        /// in milliseconds by ReadTimeSpanValue.
        /// </summary>
        private TimeSpan tsCheckConfigInterval;

        // Database settings
        // Primary
        private ConnectionInfo priDbConnection;
        /// <summary>
        /// Primary database update flag; GetConfig defaults it to true and passes it as the last
        /// ConnectionInfo argument.
        /// </summary>
        private bool bDbUpdate;
        /// <summary>
        /// Primary database timeout, 3600 when EventsDatabaseTimeout is absent or not an integer;
        /// it is passed on unchanged to ConnectionInfo.
        /// </summary>
        private int iDBTimeout;
        // Secondary list
        private List<ConnectionInfo> secDbConnections;

        /// <summary>
        /// Starts true, so MonitoringLog forwards every message, including the Detail messages
        /// written while loading. GetConfig never reads this flag from the file; it changes only
        /// through the DebugActive property.
        /// </summary>
        private bool bDebugActive = true;

        //database
        private string strEventDbType;
        
        /// <summary>
        /// Defaults to 100 when EventsMaxTransaction is missing or not an integer.
        /// </summary>
        private int iMaxEventsPerTransaction;

        /// <summary>
        /// Connection properties for the primary event database. GetConfig resets this to null at
        /// the start of each load and replaces it only when DBConnectionHelper succeeds.
        /// </summary>
        private DBConnectionProperties dbcpEventConnectionString;
        /// <summary>
        /// Multi-table flag for the primary connection; false unless EventsDatabaseMultiTable
        /// converts to true.
        /// </summary>
        private bool bEventMultiTable;

        // Statemachine
        private string strStateMachineFolder;
       
        //reporting
        private bool bsupervisionQueue;
        /// <summary>
        /// Minimum agent-state duration; one second by default and read as milliseconds.
        /// </summary>
        private TimeSpan ts_agentstateminduration;
        private bool bsupervisionAutoLogin;
        private bool bsupervisionHistory;
        private string strsupervisionHistoryParameters;
        private TimeSpan tssupervisionContactStateMinDuration;

        /// <summary>
        /// Delay before the first dispatch; one second by default, configured in milliseconds.
        /// </summary>
        private TimeSpan ts_dispatchstartigdelay;
        /// <summary>
        /// The dispatch settings below are all filled in the supervision part of GetConfig;
        /// intervals are held as TimeSpan values and read from the file in milliseconds.
        /// </summary>
        private bool bsupervisionDispatchItems;
        private TimeSpan tssupervisionDispatchInterval;
        private TimeSpan tssupervisionDispatchProductionInterval;
        private bool bsupervisionDispatchProductionValueNotActiveAgents;
        private TimeSpan tssupervisionDispatchPeakValueInterval;
        private bool bsupervisionDispatchPeakValue;
        
        /// <summary>
        /// Read near the end of GetConfig with a default of 1000. The same setting is also read
        /// earlier, as seconds, to derive the peak value interval.
        /// </summary>
        private int i_supervisionNotInQueueTime;
        private bool bsupervisionOnLogOutDeleteAgent;
        private bool bsupervisionOnLogOutDeleteAgentHistory;
        private bool bsupervisionSaveStateMachine;
        /// <summary>
        /// Login delay as a plain integer, 2000 by default, with no unit conversion.
        /// </summary>
        private int i_supervisionLoginEventDelay;
        
        /// <summary>
        /// Raw reset time text. Its first four characters give hours and minutes, and the exact
        /// value ____ turns the reset off; GetConfig parses it into bstatemachinereset and
        /// tsstatemachinereset.
        /// </summary>
        private string strstatemachinereset;

        private int i_supervisionPauseStateInfo;
        private int i_supervisionWaitingStateInfo;
        
        /// <summary>
        /// Created empty here and filled with the eleven default states by InitializeComponent.
        /// GetConfig swaps in a list read from the file only when all eleven entries are present
        /// and valid.
        /// </summary>
        private List<ContactState> supervisionprioritycontactstatelist = new List<ContactState>();
        

        /// <summary>
        /// Defaults to false on each load.
        /// </summary>
        private bool autoStopQueueIvrAfterAgentProcessing;

        private string strsupervisioniVRinfoPositive;

        /// <summary>
        /// Defaults to ten minutes; the configured value is interpreted as whole seconds, not
        /// milliseconds.
        /// </summary>
        private TimeSpan tsSystemProcessingTimeOut;

        // debugging
        private bool bdebugGlobal;
        /// <summary>
        /// The per-area debug flags are stored raw, but most of their getters AND them with
        /// bdebugGlobal.
        /// </summary>
        private bool bdebugLevelDebug = false;
        private bool bdebugLevelInfo = false;
        private bool bdebugLevelWarning = false;
        private bool bdebugLevelError = false;
        private bool bdebugLevelCritical = false;
        private bool bdebugStateMachine = false;
        private bool bdebugDispatcherPublisher = false;
        private bool bdebugDispatcherClientTriggers = false;
        private bool bdebugDatabase = false;
        private bool bdebugEventserver = false;
        private bool bdebugLevelDetail = false;

        /// <summary>
        /// Whether the state machine reset is enabled; derived from strstatemachinereset in
        /// GetConfig and exposed read-only.
        /// </summary>
        private bool bstatemachinereset;
        /// <summary>
        /// Time of day of the reset as hours and minutes; zero when the reset is disabled or the
        /// text could not be parsed.
        /// </summary>
        private TimeSpan tsstatemachinereset;
        #endregion private variables

        //*******************************************************
        //*******************************************************
        public ElmeVexConfig()
        {
            // Creates the message list and the eleven default priority contact states; without it
            // localMsgs stays null and every log call fails. This constructor stores no file path,
            // domain or application id, so those settings must be set by hand.
            this.InitializeComponent();
        }

        //*******************************************************
        //*******************************************************
		public ElmeVexConfig(string configFile, bool read, HttpDomainSettings domainSettings, string appId)
        {
            // Must run before GetConfig below, since loading logs through localMsgs. Calling
            // InitializeComponent again on the same instance appends a second copy of the default
            // states to the priority list rather than replacing it.
            this.InitializeComponent();

            // Kept so that the parameterless GetConfig overload can reload the same file later.
            strConfigFile = configFile;
            domain = domainSettings;
            strApp = appId;

            // With read false, every setting keeps its field default (zero, false, null or the
            // initializer values) until GetConfig is called explicitly.
            if (read)
            {
                GetConfig(strConfigFile);
            }
        }
        
        //*******************************************************
        //*******************************************************
        public void InitializeComponent()
        {
            localMsgs = new MessageList(MessageList.MessageListType.MonitoringMessages);

            supervisionprioritycontactstatelist.Add(ContactState.IVR);
            supervisionprioritycontactstatelist.Add(ContactState.InQueue);
            supervisionprioritycontactstatelist.Add(ContactState.InQueueExternal);
            supervisionprioritycontactstatelist.Add(ContactState.InQueueExternalTransfer);
            supervisionprioritycontactstatelist.Add(ContactState.InQueueTransfer);
            supervisionprioritycontactstatelist.Add(ContactState.Conference);
            supervisionprioritycontactstatelist.Add(ContactState.Busy);
            supervisionprioritycontactstatelist.Add(ContactState.NoReply);
            supervisionprioritycontactstatelist.Add(ContactState.Transfering);
            supervisionprioritycontactstatelist.Add(ContactState.Dialing);
            supervisionprioritycontactstatelist.Add(ContactState.Monitoring);
        }

        #region private and public properties

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Debug"),
        DescriptionAttribute(" Activate Debug Mode. Only global debug level TRUE")]
        public bool DebugActive
        {
            // Controls MonitoringLog only: true sends all messages through, false lets only Error
            // and CriticalError messages pass.
            get { return bDebugActive; }
            set { bDebugActive = value; }
        }

        //*******************************************************
        //*******************************************************
        public IMonitoring Monitoring
        {
            // Resolves the monitor lazily on first use. It tries the cached field first, then an
            // object stored in the application domain under the key Monitoring, and only then
            // creates a new instance by reflection.
            get
            {
                if (log == null)
                {
                    log = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
                }
                // Type.GetType with a name that is not assembly-qualified searches only the
                // calling assembly and the core library. If it finds nothing it returns null, and
                // Activator.CreateInstance then throws.
                if (log == null)
                {
                    log = Activator.CreateInstance(Type.GetType("ZalriRex.ApplicationServer.Diagnostics.Monitoring.Monitoring")) as IMonitoring;
                    // A locally created monitor gets the Error, Warning, Business and Detail
                    // levels, so the Detail messages written while loading are recorded.
                    log.LogLevel = MonitoringLevel.Error | MonitoringLevel.Warning | MonitoringLevel.Business | MonitoringLevel.Detail;
                }

                return log;
            }
            // Setting a monitor bypasses the lookup; setting null makes the next get resolve
            // again.
            set { log = value; }
        }


        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Event DB"),
        DescriptionAttribute(" Event DB Server Type")]
        public string EventDBType
        {
            // Holds the normalized name produced by GetDbtype, or SqlServer when the file names no
            // platform.
            get { return strEventDbType; }
            set { strEventDbType = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Event DB"),
        DescriptionAttribute(" maximum number of events per event transaction")]
        public int MaxEventsPerTransaction
        {
            // 100 by default; any integer the file supplies is accepted as is, with no range check
            // in this class.
            get { return iMaxEventsPerTransaction; }
            set { iMaxEventsPerTransaction = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Event DB"),
        DescriptionAttribute(" Event Publish Connectiontring"),
        TypeConverter(typeof(DBConnectionPropertiesConverter)),
        EditorAttribute(typeof(DBConnectionPropertiesTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public DBConnectionProperties EventDBConnectionString
        {
            // The TypeConverter and Editor attributes let a property grid show and edit this
            // value. Loading fills it through DBConnectionHelper and leaves null when the entry is
            // missing or resolution throws.
            get { return dbcpEventConnectionString; }
            set { dbcpEventConnectionString = value; }
        }
        

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Event DB"),
        DescriptionAttribute(" Multiple DB")]
        public bool EventMultiTable
        {
            // Fed into the primary ConnectionInfo built by GetConfig.
            get { return bEventMultiTable; }
            set { bEventMultiTable = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Event DB"),
        DescriptionAttribute(" Database Activated")]
        public bool EventsDatabaseUpdate
        {
            get { return bDbUpdate; }
            set { bDbUpdate = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Event DB"),
        DescriptionAttribute(" Database Timeout(in Milliseconds)")]
        public int EventsDatabaseTimeout
        {
            // Integer passed to ConnectionInfo; no unit conversion happens in this class.
            get { return iDBTimeout; }
            set { iDBTimeout = value; }
        }

        //*******************************************************
        /// <summary>
        /// Get the ConnectionInfo object for the primary config
        /// </summary>
        //*******************************************************
        public ConnectionInfo PriEventConnectionInfo
        {
            // Built from the primary fields at the end of the database section. It is null until
            // the first successful build, and a load whose construction throws keeps the previous
            // object.
            get { return priDbConnection; }
        }

        //*******************************************************
        /// <summary>
        /// Get the list of secondary ConnectionInfo objects for secondary DB details
        /// </summary>
        //*******************************************************
        public List<ConnectionInfo> SecEventConnectionInfo
        {
            // Returns the live list. A reload clears and refills this same instance, so a caller
            // holding the reference sees the new contents; a failure part way through the loop
            // leaves only the entries added so far.
            get { return secDbConnections; }
        }
           

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Config"),
        DescriptionAttribute(" config check Interval")]
        public TimeSpan ConfigCheckInterval
        {
            // Five seconds unless the file gives a millisecond value.
            get { return tsCheckConfigInterval; }
            set { tsCheckConfigInterval = value; }
        }


        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" State Machine"),
        DescriptionAttribute(".net Path of State Machines")]
        public string StateMachineFolder
        {
            // Empty string when StateMachineFolder is not configured.
            get { return strStateMachineFolder; }
            set { strStateMachineFolder = value; }
        }


        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Queue in supervisioninvisioninvisioninvisioninvisioninvisioninvision")]
        public bool Supervision_QueueActive
        {
            // Loaded from SupervisionAllowImmediateQueueing, default true.
            get { return bsupervisionQueue; }
            set { bsupervisionQueue = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Duration Of agentstates must be over during this non-persistet period of time to appear in Monitoring-Objects and statistics ms")]
        public TimeSpan Supervision_AgentStateMinDuration
        {
            // Read from milliseconds; defaults to one second.
            get { return ts_agentstateminduration; }
            set { ts_agentstateminduration = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Auto Login Agent on Connection")]
        public bool Supervision_AgentAutoLogin
        {
            // Loaded from SupervisionAutoLoginAgent, default true.
            get { return bsupervisionAutoLogin; }
            set { bsupervisionAutoLogin = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Keep History of every contacts state\n- might lead to big databasetables left behind")]
        public bool Supervision_ContactKeepHistory
        {
            // Loaded from SupervisionKeepHistory, default false.
            get { return bsupervisionHistory; }
            set { bsupervisionHistory = value; }
        }
        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Keep History mask which types and state are to be additionally persited\n- contact object properties\n- contact state object")]
        public string Supervision_ContactKeepHistoryParameters
        {
            // Stored exactly as read; the default is -0-1-2-.
            get { return strsupervisionHistoryParameters; }
            set { strsupervisionHistoryParameters = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Duration Of contactstates must be over during this non-persistet period of time to appear in Monitoring-Objects and statistics ms")]
        public TimeSpan Supervision_ContactStateMinDuration
        {
            get { return tssupervisionContactStateMinDuration; }
            set { tssupervisionContactStateMinDuration = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Dispatch Startup Delay\nfirst Dispatch after this amount of time in ms after CrEventServer was able to process events")]
        public TimeSpan Supervision_DispatchStartDelay
        {
            // Stored as a TimeSpan, though the file gives the delay in milliseconds.
            get { return ts_dispatchstartigdelay; }
            set { ts_dispatchstartigdelay = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Do Dispatch all items")]
        public bool Supervision_DispatchItems
        {
            // Loaded from SupervisionDispatch, default true.
            get { return bsupervisionDispatchItems; }
            set { bsupervisionDispatchItems = value; }
        }
        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Dispatch Interval")]
        public TimeSpan Supervision_DispatchInterval
        {
            // Result of the two-key lookup in GetConfig: the alternative key is consulted whenever
            // the first one yields exactly one second.
            get { return tssupervisionDispatchInterval; }
            set { tssupervisionDispatchInterval = value; }
        }
        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Peak Value trigger Interval")]
        public TimeSpan Supervision_DispatchProductionInterval
        {
            // Loaded in milliseconds, 60 seconds by default.
            get { return tssupervisionDispatchProductionInterval; }
            set { tssupervisionDispatchProductionInterval = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Dispatch Values for not active Agents")]
        public bool Supervision_DispatchProductionValueNotActiveAgents
        {
            // Default true when the setting is absent.
            get { return bsupervisionDispatchProductionValueNotActiveAgents; }
            set { bsupervisionDispatchProductionValueNotActiveAgents = value; }
        }


        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Peak Value trigger Interval")]
        public TimeSpan Supervision_DispatchPeakValueInterval
        {
            // Either read from SupervisionDispatchPeakValueInterval in milliseconds or derived in
            // seconds from SupervisionNotInQueueTime, depending on whether that setting equals
            // 300.
            get { return tssupervisionDispatchPeakValueInterval; }
            set { tssupervisionDispatchPeakValueInterval = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Peak Value calculation from Backup-File")]
        public bool Supervision_DispatchPeakValue
        {
            // Loaded from SupervisionDispatchPeakValue, default true.
            get { return bsupervisionDispatchPeakValue; }
            set { bsupervisionDispatchPeakValue = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Blocking Timeout (Queue Exceeded Treshold) in ms")]

        public TimeSpan SystemProcessingTimeOut
        {
            // Loaded from whole seconds; ten minutes by default.
            get { return tsSystemProcessingTimeOut; }
            set { tsSystemProcessingTimeOut = value; }
        }



        [CategoryAttribute(" Supervision"),
DescriptionAttribute("Blocking Timeout time unitl pause state (agent has read info) in ms")]
        public int SupPauseStateInfo
        {
            // Loaded from SupervisionBlockingPauseInfo; 1 when the setting is absent or not an
            // integer, stored as a plain integer.
            get { return i_supervisionPauseStateInfo; }
            set { i_supervisionPauseStateInfo = value; }
        }
        [CategoryAttribute(" Supervision"),
DescriptionAttribute("Time until Zero Handling Notification(QueueTime not updated) has become visible ")]
        public int SupWaitingStateInfo
        {
            // Loaded from SupervisionBlockingWaitingInfo with the same default of 1 and no unit
            // conversion.
            get { return i_supervisionWaitingStateInfo; }
            set { i_supervisionWaitingStateInfo = value; }
            
        }




        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Not In Queue: Silence Time To Consider for InQueue Ordering\n- only most recent not dialing events count")]
        public int Supervision_NotInQueueTime
        {
            // Defaults to 1000 on load; a separate value from the seconds figure GetConfig derives
            // from the same setting for the peak value interval.
            get { return i_supervisionNotInQueueTime; }
            set { i_supervisionNotInQueueTime = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("On LogOut Delete Agent State")]
        public bool Supervision_OnLogOutDeleteAgent
        {
            // Loaded from SupervisionOnLogOutDeleteAgent, default false.
            get { return bsupervisionOnLogOutDeleteAgent; }
            set { bsupervisionOnLogOutDeleteAgent = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("On LogOut Delete Agent Hintory")]
        public bool Supervision_OnLogOutDeleteAgentHistory
        {
            // Loaded from SupervisionOnLogOutDeleteAgentHistory, default false.
            get { return bsupervisionOnLogOutDeleteAgentHistory; }
            set { bsupervisionOnLogOutDeleteAgentHistory = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("SaveStateMachine To Persisted Objects")]
        public bool Supervision_SaveStateMachine
        {
            // Loaded from SupervisionSaveStateMachine, default true.
            get { return bsupervisionSaveStateMachine; }
            set { bsupervisionSaveStateMachine = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Processing Delay Until Loginevents\n- usefull with waitforagent\n- delaying loginevents must be less than Supervision_NotInQueueTime")]
        public int Supervision_LoginEventDelay
        {
            // Defaults to 2000 when SupervisionLoginEventDelay is missing.
            get { return i_supervisionLoginEventDelay; }
            set { i_supervisionLoginEventDelay = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("State Machine Reset Time")]
        public string Supervision_StateMachineReset
        {
            // Holds the raw text, not the parsed time; StatemachineResetActive and
            // StatemachineResetTime carry the parsed result.
            get { return strstatemachinereset; }
            set { strstatemachinereset = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("AgentPriority Contactstate List")]
        public List<ContactState> Supervision_PriorityContactStateList
        {
            // The logging loop at the end of GetConfig reads positions 0 to 10, so any list
            // assigned here must hold at least eleven states if a later load keeps it.
            get { return supervisionprioritycontactstatelist; }
            set { supervisionprioritycontactstatelist = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("Queue: Auto Stop IVR After Agent Processing")]
        public bool AutoStopQueueIvrAfterAgentProcessing
        {
            // Loaded inline from AutoStopQueueIvrAfterAgentProcessing, default false.
            get { return autoStopQueueIvrAfterAgentProcessing; }
            set { autoStopQueueIvrAfterAgentProcessing = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Supervision"),
        DescriptionAttribute("IVR Routed noitification")]
        public string Supervision_IvrInfoPositive
        {
            // IVR Routed when the file has no SupervisionIVRinfoPositive entry.
            get { return strsupervisioniVRinfoPositive; }
            set { strsupervisioniVRinfoPositive = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Logging"),
        DescriptionAttribute("Debugging of actual State")]
        public bool Debug_Global
        {
            // Master switch: it defaults to true on load and gates every Debug_ getter below
            // except Debug_LevelDetail.
            get { return bdebugGlobal; }
            set { bdebugGlobal = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Logging"),
        DescriptionAttribute("Debugging of Level Debug")]
        public bool Debug_LevelDebug
        {
            // Returns the stored flag only while Debug_Global is true. With global false and this
            // flag true, the getter reports false while the setter still stores true, so reading
            // back after a set can differ.
            get { return bdebugGlobal & bdebugLevelDebug; }
            set { bdebugLevelDebug = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Logging"),
        DescriptionAttribute("Debugging of Level Info")]
        public bool Debug_LevelInfo
        {
            get { return bdebugGlobal & bdebugLevelInfo; }
            set { bdebugLevelInfo = value; }
        }
        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Logging"),
        DescriptionAttribute("Debugging of Level Warning")]
        public bool Debug_LevelWarning
        {
            get { return bdebugGlobal & bdebugLevelWarning; }
            set { bdebugLevelWarning = value; }
        }
        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Logging"),
        DescriptionAttribute("Debugging of Level Error")]
        public bool Debug_LevelError
        {
            get { return bdebugGlobal & bdebugLevelError; }
            set { bdebugLevelError = value; }
        }
        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Logging"),
        DescriptionAttribute("Debugging of Level Critical Error")]
        public bool Debug_LevelCritical
        {
            get { return bdebugGlobal & bdebugLevelCritical; }
            set { bdebugLevelCritical = value; }
        }
        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Logging"),
        DescriptionAttribute("Debugging of StateMachine")]
        public bool Debug_StateMachine
        {
            // Like the other area flags, this is true only while both the global flag and this
            // flag are true.
            get { return bdebugGlobal & bdebugStateMachine; }
            set { bdebugStateMachine = value; }
        }
        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Logging"),
        DescriptionAttribute("Debugging of Dispatcher Publisher")]
        public bool Debug_DispatcherPublisher
        {
            get { return bdebugGlobal & bdebugDispatcherPublisher; }
            set { bdebugDispatcherPublisher = value; }
        }
        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Logging"),
        DescriptionAttribute("Debugging of Dispatcher ClientTriggers")]
        public bool Debug_DispatcherClientTriggers
        {
            get { return bdebugGlobal & bdebugDispatcherClientTriggers; }
            set { bdebugDispatcherClientTriggers = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Logging"),
        DescriptionAttribute("Debugging of Database access")]
        public bool Debug_Database
        {
            get { return bdebugGlobal & bdebugDatabase; }
            set { bdebugDatabase = value; }
        }
        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Logging"),
        DescriptionAttribute("Debugging of EventServer")]
        public bool Debug_EventServer
        {
            get { return bdebugGlobal & bdebugEventserver; }
            set { bdebugEventserver = value; }
        }

        //*******************************************************
        //*******************************************************
        [CategoryAttribute(" Logging"),
        DescriptionAttribute("Debugging of Level Detail")]
        public bool Debug_LevelDetail
        {
            // Not combined with bdebugGlobal, unlike the other debug getters.
            get { return bdebugLevelDetail; }
            set { bdebugLevelDetail = value; }
        }

        /// <summary>
        /// Read-only; only GetConfig changes it. True by default and false only when the reset text
        /// is exactly ____.
        /// </summary>
        public bool StatemachineResetActive
        {
            get { return bstatemachinereset; }
        }

        /// <summary>
        /// Hours and minutes of the reset, with seconds always zero; 15:15:00 when nothing is
        /// configured.
        /// </summary>
        public TimeSpan StatemachineResetTime
        {
            get { return tsstatemachinereset; }
        }
        
        #endregion private and public properties

        //*******************************************************
        //*******************************************************
        public bool ReadBoolValue(XmlDocument doc, String node, bool defaultValue)
        {
            // Common pattern of the Read helpers: look up the node by XPath, start from the
            // caller's default, and replace it only if the node exists and its value attribute
            // converts. A missing attribute throws NullReferenceException and bad text throws a
            // conversion exception, both swallowed, so the default survives.
            XmlNode returnValue = doc.SelectSingleNode(node);
            bool returnValueToBool = defaultValue;
            if (returnValue != null)
            {
                // Convert.ToBoolean accepts True or False in any case, with surrounding spaces,
                // but not 1 or 0; those fall back to the default.
                try { returnValueToBool = Convert.ToBoolean(returnValue.Attributes["value"].Value); }
                catch { }
            }
            // Logged whether or not the node was found, so the log shows the effective value of
            // every setting read this way.
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(3857), returnValueToBool.ToString(), node), MonitoringLevel.Detail);
            return returnValueToBool;
        }

        //*******************************************************
        //*******************************************************
        public TimeSpan ReadTimeSpanValue(XmlDocument doc, String node, TimeSpan defaultValue)
        {
            XmlNode returnValue = doc.SelectSingleNode(node);
            TimeSpan returnValueToTimeSpan = defaultValue;
            if (returnValue != null)
            {
                // The value is taken as milliseconds: 2500 becomes 2.5 seconds. Non-numeric text
                // or a number outside the int range leaves the default.
                try { returnValueToTimeSpan = new TimeSpan(0, 0, 0, 0, Convert.ToInt32(returnValue.Attributes["value"].Value)); }
                catch { }
            }
            // Logs the result in milliseconds, the unit used in the file.
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(3857), returnValueToTimeSpan.TotalMilliseconds.ToString(), node), MonitoringLevel.Detail);
            return returnValueToTimeSpan;
        }

        //*******************************************************
        //*******************************************************
        public string ReadStringValue(XmlDocument doc, String node, string defaultValue)
        {
            // Unlike the other helpers there is no conversion; the only failure is a missing value
            // attribute.
            XmlNode returnValue = doc.SelectSingleNode(node);
            string returnValueToString = defaultValue;
            if (returnValue != null)
            {
                // Any text, including an empty string, is accepted as is.
                try { returnValueToString = returnValue.Attributes["value"].Value; }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(3857), returnValueToString.ToString(), node), MonitoringLevel.Detail);
            return returnValueToString;
        }

        //*******************************************************
        //*******************************************************
        public int ReadIntValue(XmlDocument doc, String node, int defaultValue)
        {
            XmlNode returnValue = doc.SelectSingleNode(node);
            int returnValueToInt = defaultValue;
            if (returnValue != null)
            {
                // Convert.ToInt32 rejects text such as 1.5 or values beyond the int range, and the
                // default is kept.
                try { returnValueToInt = Convert.ToInt32(returnValue.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(3857), returnValueToInt.ToString(), node), MonitoringLevel.Detail);
            return returnValueToInt;
        }

        //*******************************************************
        //*******************************************************
        public void GetConfig()
        {
            // Reloads from the path stored by the four-argument constructor; after the
            // parameterless constructor that path is null and loading cannot proceed.
            this.GetConfig(strConfigFile);
        }

        //*******************************************************
        //*******************************************************
        public void GetConfig(string configFile)
        {
            // all events are logged locally before log is initialised based here loaded parameter
            this.MonitoringLog(localMsgs.GetMessageText(3886), MonitoringLevel.Detail);
           
            XmlDocument doc = new XmlDocument();

            // A missing file or malformed XML throws from here to the caller before any field has
            // been touched, so a failed reload keeps all previous values.
            doc.Load(configFile);
            // Carries the status message for connection entries and is reused inside the secondary
            // loop.
            string text = "";

            XmlNode value = null;

            // Five seconds by default, file value in milliseconds.
            tsCheckConfigInterval = ReadTimeSpanValue(doc, "//Settings/Setting[@name='CheckConfigInterval']/Value", new TimeSpan(0, 0, 5));

            // database
            value = doc.SelectSingleNode("//Settings/Setting[@name='EventsDatabasePlatform']/Value");
            // The default is assigned before the lookup so that it applies both when the node is
            // missing and when GetDbtype throws.
            strEventDbType = "SqlServer";
            if (value != null)
            {
                try {
                    // For example, mssql and SQLServer both become SqlServer; a missing attribute
                    // throws and keeps the default.
                    strEventDbType = GetDbtype(value.Attributes["value"].Value);
                } catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(4185), strEventDbType), MonitoringLevel.Detail);

            // Max Events per EventTransaction
            value = doc.SelectSingleNode("//Settings/Setting[@name='EventsMaxTransaction']/Value");
            // Inline form of the ReadIntValue pattern, with 100 as default.
            iMaxEventsPerTransaction = 100;
            if (value != null)
            {
                try { iMaxEventsPerTransaction = Convert.ToInt32(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(4365), text), MonitoringLevel.Detail);

            // primary database
            value = doc.SelectSingleNode("//Settings/Setting[@name='EventsDatabaseConnectionPrimary']/Value");
            // Reset on every load, so a removed entry does not leave the previous connection in
            // place.
            dbcpEventConnectionString = null;
            // Starts as the failure message and switches to the success message only after
            // DBConnectionHelper returns, so the log line below shows which branch was taken.
            text = localMsgs.GetMessageText(4570);
            if (value != null)
            {
                try
                {
                    // Resolves the raw value together with the domain settings and application id
                    // stored by the constructor.
                    dbcpEventConnectionString =DBConnectionHelper.GetDBConnectionProperties(domain, strApp, value.Attributes["value"].Value);

                    text = localMsgs.GetMessageText(4635);
                }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(4684), text), MonitoringLevel.Detail);

            // EventMultiTable boolean
            value = doc.SelectSingleNode("//Settings/Setting[@name='EventsDatabaseMultiTable']/Value");
            // False unless a parsable true is present.
            bEventMultiTable = false;
            if (value != null)
            {
                try { bEventMultiTable = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(4888), bEventMultiTable), MonitoringLevel.Detail);

            // database update flag boolean
            value = doc.SelectSingleNode("//Settings/Setting[@name='EventsDatabaseUpdate']/Value");
            // Update defaults to true, unlike the multi-table flag, which defaults to false.
            bDbUpdate = true;
            if (value != null)
            {
                try { bDbUpdate = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(5074), bDbUpdate), MonitoringLevel.Detail);

            // database timeout
            value = doc.SelectSingleNode("//Settings/Setting[@name='EventsDatabaseTimeout']/Value");
            // 3600 is used whenever the timeout is missing or not an integer.
            iDBTimeout = 3600;
            if (value != null)
            {
                try { iDBTimeout = Convert.ToInt32(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(5256), iDBTimeout), MonitoringLevel.Detail);

            // create the primary connection info object
            try
            {
                // Combines the values read above. The third argument is true for this entry, while
                // the secondary entries pass false. Any exception is swallowed, and
                // priDbConnection keeps its earlier value.
                priDbConnection = new ConnectionInfo(dbcpEventConnectionString,
                    strEventDbType, true, bEventMultiTable, iDBTimeout, bDbUpdate);
            }
            catch (Exception e)
            {}
            // Secondary connections
            bool bContinueLoop = true;
            // Secondary settings are numbered from 2 upward, so the first names tried are
            // EventsDatabasePlatformSecondary2 through EventsDatabaseTimeoutSecondary2.
            int i = 2;
            try
            {
                // The existing list is reused rather than replaced, which keeps references
                // obtained from SecEventConnectionInfo valid across reloads.
                if (secDbConnections != null)
                    secDbConnections.Clear();
                else
                    secDbConnections = new List<ConnectionInfo>();

                // Each pass reads the five settings for index i. A missing one clears
                // bContinueLoop, but the flag is checked only here, so the rest of that pass,
                // including the Add and the increment, still runs before the loop ends.
                while (bContinueLoop)
                {
                    // DB Type
                    this.MonitoringLog(String.Format(localMsgs.GetMessageText(5321), i), MonitoringLevel.Detail);
                    value = doc.SelectSingleNode("//Settings/Setting[@name='EventsDatabasePlatformSecondary" + i.ToString() + "']/Value");
                    // The secondary default platform is Oracle, whereas the primary defaults to
                    // SqlServer.
                    string dbType = "Oracle";
                    if (value != null)
                    {
                        try {

                              dbType = GetDbtype(value.Attributes["value"].Value);
                        }
                        catch { }
                    }
                    else
                    {
                        bContinueLoop = false;
                    }
                    // Logged with the index, so each secondary set can be traced.
                    this.MonitoringLog(String.Format(localMsgs.GetMessageText(5476), dbType, i.ToString()), MonitoringLevel.Detail);

                    // Connection String
                    value = doc.SelectSingleNode("//Settings/Setting[@name='EventsDatabaseConnectionSecondary" + i.ToString() + "']/Value");
                    // Stays null when the connection entry is missing or cannot be resolved, and
                    // is then passed to ConnectionInfo as is.
                    DBConnectionProperties dbType1 = null;
                    // Same failure-then-success message switch as for the primary connection.
                    text = localMsgs.GetMessageText(4570);
                    if (value != null)
                    {
                        try
                        {

                            dbType1 = DBConnectionHelper.GetDBConnectionProperties(domain, strApp, value.Attributes["value"].Value);

                            text = localMsgs.GetMessageText(4635);
                        }
                        catch { }
                    }
                    else
                    {
                        bContinueLoop = false;
                    }
                    this.MonitoringLog(String.Format(localMsgs.GetMessageText(5576), text, i.ToString()), MonitoringLevel.Detail);

                    // EventMultiTable boolean
                    value = doc.SelectSingleNode("//Settings/Setting[@name='EventsDatabaseMultiTableSecondary" + i.ToString() + "']/Value");
                    // A missing multi-table setting ends the loop; one that is present but
                    // unparsable keeps false without ending it.
                    bool multiTable = false;
                    if (value != null)
                    {
                        try { multiTable = Convert.ToBoolean(value.Attributes["value"].Value); }
                        catch { }
                    }
                    else
                    {
                        bContinueLoop = false;
                    }
                    this.MonitoringLog(String.Format(localMsgs.GetMessageText(5674), multiTable, i.ToString()), MonitoringLevel.Detail);

                    // DB Update enabled
                    value = doc.SelectSingleNode("//Settings/Setting[@name='EventsDatabaseUpdateSecondary" + i.ToString() + "']/Value");
                    // A missing update setting ends the loop; otherwise the default is enabled.
                    bool enabled = true;
                    if (value != null)
                    {
                        try { enabled = Convert.ToBoolean(value.Attributes["value"].Value); }
                        catch { }
                    }
                    else
                    {
                        bContinueLoop = false;
                    }
                    this.MonitoringLog(String.Format(localMsgs.GetMessageText(5754), enabled, i.ToString()), MonitoringLevel.Detail);

                    // DB Timeout
                    value = doc.SelectSingleNode("//Settings/Setting[@name='EventsDatabaseTimeoutSecondary" + i.ToString() + "']/Value");
                    // Same 3600 default as the primary timeout.
                    int timeOut = 3600;
                    if (value != null)
                    {
                        try { timeOut = Convert.ToInt32(value.Attributes["value"].Value); }
                        catch { }
                    }
                    else
                    {
                        bContinueLoop = false;
                    }
                    this.MonitoringLog(String.Format(localMsgs.GetMessageText(5840), timeOut, i.ToString()), MonitoringLevel.Detail);

                    // If the constructor throws, control jumps to the catch below and the list
                    // keeps only the earlier entries.
                    secDbConnections.Add(new ConnectionInfo(dbType1, dbType,
                            false, multiTable, timeOut, enabled));
                    // Example: with complete sets for indexes 2 and 3, passes run for 2, 3 and 4.
                    // At 4 the lookups return null, bContinueLoop becomes false, and the loop ends
                    // after that pass.
                    i++;
                }
            }
            catch (Exception e)
            {}

            bdebugLevelDetail = ReadBoolValue(doc, "//Settings/Setting[@name='EventsDatabaseTablesMultiple']/Value", false);
            
                       // debugging
            value = doc.SelectSingleNode("//Settings/Setting[@name='DebugGlobal']/Value");
            // Global debug defaults to true, as do the per-area flags read below.
            bdebugGlobal = true;
            if (value != null)
            {
                try { bdebugGlobal = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            // The global flag is read first, but the getters combine it with the area flags at
            // read time, so the order of these reads does not change the results.
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(6121), bdebugGlobal), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='DebugLevelDebug']/Value");
            // Each debug flag below follows the inline pattern: default true, replaced by
            // Convert.ToBoolean when the node and attribute are valid, then logged.
            bdebugLevelDebug = true;
            if (value != null)
            {
                try { bdebugLevelDebug = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(6277), bdebugLevelDebug), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='DebugLevelInfo']/Value");
            bdebugLevelInfo = true;
            if (value != null)
            {
                try { bdebugLevelInfo = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(6439), bdebugLevelInfo), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='DebugWarning']/Value");
            bdebugLevelWarning = true;
            if (value != null)
            {
                try { bdebugLevelWarning = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(6605), bdebugLevelWarning), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='DebugCriticalError']/Value");
            bdebugLevelError = true;
            if (value != null)
            {
                try { bdebugLevelError = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
                this.MonitoringLog(String.Format(localMsgs.GetMessageText(6773), bdebugLevelError), MonitoringLevel.Detail);
            }

            value = doc.SelectSingleNode("//Settings/Setting[@name='DebugError']/Value");
            bdebugLevelCritical = true;
            if (value != null)
            {
                try { bdebugLevelCritical = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(6943), bdebugLevelCritical), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='DebugStateMachine']/Value");
            bdebugStateMachine = true;
            if (value != null)
            {
                try { bdebugStateMachine = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(7117), bdebugStateMachine), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='DebugDispatchingPublisher']/Value");
            bdebugDispatcherPublisher = true;
            if (value != null)
            {
                try { bdebugDispatcherPublisher = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(7303), bdebugDispatcherPublisher), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='DebugDispatchingTriggers']/Value");
            bdebugDispatcherClientTriggers = true;
            if (value != null)
            {
                try { bdebugDispatcherClientTriggers = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(7514), bdebugDispatcherClientTriggers), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='DebugDatabase']/Value");
            bdebugDatabase = true;
            if (value != null)
            {
                try { bdebugDatabase = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(7702), bdebugDatabase), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='DebugEventServer']/Value");
            bdebugEventserver = true;
            if (value != null)
            {
                try { bdebugEventserver = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(7864), bdebugEventserver), MonitoringLevel.Detail);

            // State machine
            strStateMachineFolder = ReadStringValue(doc, "//Settings/Setting[@name='StateMachineFolder']/Value", string.Empty);

            // Supervision
            bsupervisionQueue = ReadBoolValue(doc,"//Settings/Setting[@name='SupervisionAllowImmediateQueueing']/Value",true);
            // From here most supervision settings use the Read helpers, which log through one
            // shared message id instead of one per setting.
            bsupervisionAutoLogin = ReadBoolValue(doc, "//Settings/Setting[@name='SupervisionAutoLoginAgent']/Value", true);
            // Durations are given in milliseconds and default to one second.
            ts_agentstateminduration = ReadTimeSpanValue(doc, "//Settings/Setting[@name='SupervisionDurationOfAgentStates']/Value", new TimeSpan(0, 0, 1));
            bsupervisionHistory = ReadBoolValue(doc, "//Settings/Setting[@name='SupervisionKeepHistory']/Value", false);
            // Default filter text when the setting is absent.
            strsupervisionHistoryParameters = ReadStringValue(doc, "//Settings/Setting[@name='SupervisionKeepHistoryContactStateFilter']/Value", "-0-1-2-");
            tssupervisionContactStateMinDuration = ReadTimeSpanValue(doc, "//Settings/Setting[@name='SupervisionDurationOfContactStates']/Value", new TimeSpan(0, 0, 1));

            ts_dispatchstartigdelay = ReadTimeSpanValue(doc, "//Settings/Setting[@name='SupervisionDispatchStartDelay']/Value", new TimeSpan(0, 0, 1));
            bsupervisionDispatchItems = ReadBoolValue(doc, "//Settings/Setting[@name='SupervisionDispatch']/Value", true);
            tssupervisionDispatchInterval = ReadTimeSpanValue(doc, "//Settings/Setting[@name='SupervisionDispatchInterval']/Value", new TimeSpan(0, 0, 1));
            // If the first key yields exactly one second, because it is absent, unparsable or set
            // to 1000, the alternative key SupervisionDispatchIntervall is read with the same
            // default. Example: SupervisionDispatchInterval set to 500 keeps 500 ms and logs
            // message 9408 instead.
            if (tssupervisionDispatchInterval == new TimeSpan(0, 0, 1))
                tssupervisionDispatchInterval = ReadTimeSpanValue(doc, "//Settings/Setting[@name='SupervisionDispatchIntervall']/Value", new TimeSpan(0, 0, 1));
            else
            {

                // Runs only when the first key gave something other than one second.
                this.MonitoringLog(String.Format(localMsgs.GetMessageText(9408)), MonitoringLevel.Detail);
            }

            // Default 60 seconds; the file value is in milliseconds, so 30000 gives 30 seconds.
            tssupervisionDispatchProductionInterval = ReadTimeSpanValue(doc, "//Settings/Setting[@name='SupervisionDispatchProductionInterval']/Value", new TimeSpan(0, 0, 60));
            bsupervisionDispatchProductionValueNotActiveAgents = ReadBoolValue(doc, "//Settings/Setting[@name='SupervisionDispatchProductionValueNotActiveAgents']/Value", true);

            // SupervisionNotInQueueTime is read here only to choose the peak value interval. It is
            // stored in i_supervisionNotInQueueTime separately further down, with a different
            // default.
            int notInQueueTime = ReadIntValue(doc, "//Settings/Setting[@name='SupervisionNotInQueueTime']/Value", 300);
            // At 300, whether configured or defaulted, the interval comes from
            // SupervisionDispatchPeakValueInterval in milliseconds, default 300 seconds. Any other
            // value is taken as seconds, so 120 gives a 120-second interval.
            if (notInQueueTime == 300)
                tssupervisionDispatchPeakValueInterval = ReadTimeSpanValue(doc, "//Settings/Setting[@name='SupervisionDispatchPeakValueInterval']/Value", new TimeSpan(0, 0, 300));
            else
            {
                tssupervisionDispatchPeakValueInterval = new TimeSpan(0, 0, notInQueueTime);
                this.MonitoringLog(String.Format(localMsgs.GetMessageText(10230)), MonitoringLevel.Detail);
            }

            // Default true.
            bsupervisionDispatchPeakValue = ReadBoolValue(doc, "//Settings/Setting[@name='SupervisionDispatchPeakValue']/Value", true);

            value = doc.SelectSingleNode("//Settings/Setting[@name='AutoStopQueueIvrAfterAgentProcessing']/Value");
            // Defaults to false.
            autoStopQueueIvrAfterAgentProcessing = false;
            if (value != null)
            {
                try { autoStopQueueIvrAfterAgentProcessing = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(10738), autoStopQueueIvrAfterAgentProcessing), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='SupervisionBlockingPauseInfo']/Value");
            // Pause info and waiting info both default to 1.
            i_supervisionPauseStateInfo = 1;
            if (value != null)
            {
                try { i_supervisionPauseStateInfo = Convert.ToInt32(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(10944), i_supervisionPauseStateInfo), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='SupervisionBlockingWaitingInfo']/Value");
            i_supervisionWaitingStateInfo = 1;
            if (value != null)
            {
                try { i_supervisionWaitingStateInfo = Convert.ToInt32(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(11116), i_supervisionWaitingStateInfo), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='SupervisionNotInQueueTime']/Value");
            // Default 1000 here, while the earlier read of the same setting used 300.
            i_supervisionNotInQueueTime = 1000;
            if (value != null)
            {
                try { i_supervisionNotInQueueTime = Convert.ToInt32(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(11307), i_supervisionNotInQueueTime), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='SupervisionOnLogOutDeleteAgent']/Value");
            // Both log-out deletion flags default to false.
            bsupervisionOnLogOutDeleteAgent = false;
            if (value != null)
            {
                try { bsupervisionOnLogOutDeleteAgent = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(11522), bsupervisionOnLogOutDeleteAgent), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='SupervisionOnLogOutDeleteAgentHistory']/Value");
            bsupervisionOnLogOutDeleteAgentHistory = false;
            if (value != null)
            {
                try { bsupervisionOnLogOutDeleteAgentHistory = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(11761), bsupervisionOnLogOutDeleteAgentHistory), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='SupervisionSaveStateMachine']/Value");
            // Saving the state machine defaults to true.
            bsupervisionSaveStateMachine = true;
            if (value != null)
            {
                try { bsupervisionSaveStateMachine = Convert.ToBoolean(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(11994), bsupervisionSaveStateMachine), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='SupervisionLoginEventDelay']/Value");
            // Login event delay defaults to 2000.
            i_supervisionLoginEventDelay = 2000;
            if (value != null)
            {
                try { i_supervisionLoginEventDelay = Convert.ToInt32(value.Attributes["value"].Value); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(12205), i_supervisionLoginEventDelay), MonitoringLevel.Detail);


            value = doc.SelectSingleNode("//Settings/Setting[@name='SupervisionStateMachineReset_HHMM']/Value");
            // Defaults are applied before the lookup: reset enabled and text 151515. The time is
            // built from the first two and next two characters, 15 and 15, giving 15:15:00;
            // characters after the fourth are ignored.
            bstatemachinereset = true;
            strstatemachinereset = "151515";
            tsstatemachinereset = new TimeSpan(Convert.ToInt16(strstatemachinereset.Substring(0, 2)), Convert.ToInt16(strstatemachinereset.Substring(2, 2)), 00);

            if (value != null)
            {
                                // A missing value attribute falls back to the default text.
                                try { strstatemachinereset = value.Attributes["value"].Value; }
                catch { strstatemachinereset = "151515"; }
                try
                {

                    // The exact text ____ disables the reset and zeroes the time. Any other text
                    // must start with four digits, for example 0330, which gives 03:30:00.
                    if (strstatemachinereset == "____")
                    {
                        bstatemachinereset = false;
                        tsstatemachinereset = new TimeSpan(0, 0, 0);
                    }
                    else
                    {
                        bstatemachinereset = true;
                        // Substring throws for text shorter than four characters, and
                        // Convert.ToInt16 throws for non-numeric pairs. The TimeSpan constructor
                        // carries oversized parts instead of rejecting them, so 2590 gives one day
                        // plus 02:30:00.
                        tsstatemachinereset = new TimeSpan(Convert.ToInt16(strstatemachinereset.Substring(0, 2)), Convert.ToInt16(strstatemachinereset.Substring(2, 2)), 00);

                    }

                }
                catch (Exception e)
                {
                    // On a parse failure the reset stays enabled but at 00:00:00, and the raw
                    // value is logged with the exception text.
                    bstatemachinereset = true;
                    tsstatemachinereset = new TimeSpan(0, 0, 0);
                    this.MonitoringLog(String.Format(localMsgs.GetMessageText(12418), strstatemachinereset, e.ToString()), MonitoringLevel.Detail);

                }

            }

            // Logs the raw text, the enabled flag and the parsed time, in that order.
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(12525), strstatemachinereset), MonitoringLevel.Detail);
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(12606), bstatemachinereset), MonitoringLevel.Detail);
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(12675), tsstatemachinereset), MonitoringLevel.Detail);

            value = doc.SelectSingleNode("//Settings/Setting[@name='SystemProcessingTimperOut']/Value");
            // Ten minutes by default.
            tsSystemProcessingTimeOut = new TimeSpan(0, 10, 0);
            if (value != null)
            {
                // The file value is whole seconds: 600 reproduces the ten-minute default.
                try { tsSystemProcessingTimeOut = new TimeSpan(0, 0, Convert.ToInt32(value.Attributes["value"].Value)); }
                catch { }
            }
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(12863), tsSystemProcessingTimeOut.ToString()), MonitoringLevel.Detail);

            // Built separately, so a partial read never replaces the current priority list.
            List<ContactState> supervisionprioritycontactstatelist2 = new List<ContactState>();

            bool bSupervisionNotEmpty = true;
            // Exactly eleven entries, named SupervisionPriorityContactStateList_0 to
            // SupervisionPriorityContactStateList_10, are required; this matches the size of the
            // default list.
            int len = 11;
            for (int x = 0; x < len; x++)
            {
                value = doc.SelectSingleNode("//Settings/Setting[@name='SupervisionPriorityContactStateList_" + x.ToString() + "']/Value");
                if (value != null)
                {
                    // Enum.Parse matches names case-sensitively and also accepts numeric text. A
                    // name that fails throws and, like a missing entry, abandons the whole list.
                    try { supervisionprioritycontactstatelist2.Add((ContactState)Enum.Parse(typeof(ContactState), value.Attributes["value"].Value)); }
                    catch { bSupervisionNotEmpty = false; break; }
                }
                else
                {
                    bSupervisionNotEmpty = false;
                    break;
                }
            }
            // Only a full, valid set of eleven replaces the list. Otherwise the current list
            // stays, whether that is the default from InitializeComponent or whatever a previous
            // load or the setter left.
            if (bSupervisionNotEmpty) supervisionprioritycontactstatelist = supervisionprioritycontactstatelist2;

            for (int x = 0; x < len; x++)
            {
                // Reads positions 0 to 10 of whichever list is now current, so that list must hold
                // at least eleven states.
                this.MonitoringLog(String.Format(localMsgs.GetMessageText(13075), supervisionprioritycontactstatelist[x].ToString(), x), MonitoringLevel.Detail);
            }

            // Supervision IVR detection String
            value = doc.SelectSingleNode("//Settings/Setting[@name='SupervisionIVRinfoPositive']/Value");
            // IVR Routed when the setting is absent.
            strsupervisioniVRinfoPositive = "IVR Routed";
            if (value != null)
            {
                try { strsupervisioniVRinfoPositive = value.Attributes["value"].Value; }
                catch { }
            }
            // Last step of loading; each field set above now holds either its file value or its
            // default.
            this.MonitoringLog(String.Format(localMsgs.GetMessageText(13300), strsupervisioniVRinfoPositive), MonitoringLevel.Detail);
        }

        //*******************************************************
        //*******************************************************
        private string GetDbtype(string input)
        {
            string output = "";

            // Compares in upper case, so matching ignores case: MSSQL and SQLSERVER map to
            // SqlServer, and PGSQL and ORACLE map to their fixed spelling. Null input throws, and
            // the callers catch it.
            switch (input.ToUpper())
            {
                case "MSSQL":
                    output = "SqlServer";
                    break;

                case "SQLSERVER":
                    output = "SqlServer";
                    break;

                case "PGSQL":
                    output = "PGSQL";
                    break;

                case "ORACLE":
                    output = "Oracle";
                    break;

                default:
                    // Unknown names pass through with their original casing, so mysql stays mysql.
                    output = input;
                    break;

            }

            return output;
        }

        //*******************************************************
        //*******************************************************
        public void MonitoringLog(string text, MonitoringLevel monLevel)
        {
            // With DebugActive on, every message goes out at DebugLevels.Event with its own
            // monitoring level. When it is off, all the Detail messages written while loading are
            // dropped.
            if (bDebugActive)
                Monitoring.Log(text, DebugLevels.Event, monLevel);
            else
            {
                // Error and CriticalError still get through when debugging is off, logged at
                // DebugLevels.Warning.
                if (monLevel == MonitoringLevel.CriticalError || monLevel == MonitoringLevel.Error)
                    Monitoring.Log(text, DebugLevels.Warning, monLevel);
            }
        }
    }
}
