using System;
using System.Collections.Generic;
using System.Linq;
using ZalriRex.Data;
using System.IO;

namespace ZalriRex.Statistics
{
    /// <summary>
    /// This class contains all the configuration parameters for CRStateMachine operations
    /// Parameter can be set by config file when starting the application
    /// Serialization has been done to faciliate settings save and restore
    /// </summary>
    public class ConfigParameters
    {
        /// <summary>
        /// Specifies the states we want to see informations in Display Log,
        /// but also the states we want to insert in Database Reporting table:
        ///     AgentStates and AgActions
        /// </summary>
        public enum StateInfoDisplay
        {
            /// <summary>
            /// These values are used by DisplayPauseState and DisplayWaitingState below, and both
            /// of those default to StateOnly.
            /// </summary>
            StateOnly,
            InfoOnly,
            All
        };

        #region CRStateMachine settings
        /// <summary>
        /// When an agent logs out, it will be deleted from dispatcher
        /// A parameter in Configuration can also control this
        /// </summary>
        public bool OnLogOutDeleteAgent { get; set; } = false;

        /// <summary>
        /// In no case must this be activated,
        /// no agent history database. we could use this in CR3 to be compatible CR2.1,
        /// not to use in CR4
        /// </summary>
        public bool OnLogOutDeleteAgentHistory { get; set; } = false;

        /// <summary>
        /// Path relative to root folder, to save the statemachine files
        /// </summary>
        public string StateMachineFolder
        {
            // This returns only the folder name as it was assigned. The full folder path is held
            // separately in File_Path.
            get
            {
                return this.StateMachineFolderName;
            }

            // Assigning this also overwrites File_Path. If both are configured, a File_Path
            // assigned before this property is lost, so File_Path has to be assigned after it to
            // keep its own value.
            set
            {
                // The name is stored before the path is built. With a null value, Path.Combine
                // throws ArgumentNullException, and the name has already changed while File_Path
                // keeps its old value.
                this.StateMachineFolderName = value;
                // The path is taken from the current directory at the moment of assignment, so a
                // later change of working directory does not move it. With C:\App as current
                // directory and "StateMachine" assigned, File_Path becomes C:\App\StateMachine. A
                // rooted value such as D:\SM replaces the current directory entirely, because
                // Path.Combine returns the rooted part.
                this.File_Path = Path.Combine(Directory.GetCurrentDirectory(), this.StateMachineFolderName);
            }
        }

        /// <summary>
        /// This initializer does not go through the public setter. Until StateMachineFolder is
        /// assigned, File_Path stays at the bare current directory rather than its StateMachine
        /// subfolder.
        /// </summary>
        private string StateMachineFolderName { get; set; } = "StateMachine";

        /// <summary>
        /// The root folder where the files will be sauved
        /// </summary>
        public string File_Path { get; set; } = Directory.GetCurrentDirectory();

        /// <summary>
        /// The extention of status files in normal operation
        /// </summary>
        public string File_Extention { get; set; } = ".CRStateMachine";

        /// <summary>
        /// The extention of status files before deletion
        /// The backup is made only on start
        /// </summary>
        public string File_ExtentionBackup { get; set; } = ".backup";

        /// <summary>
        /// default=true : agents will be put in autologin mode, if CS asks for status Not-Ready,
        /// always logged in to the system.
        /// What is a difference with OnLogOutDeleteAgent ? - False : to exist in Dispatcher agent must not be logged out
        /// </summary>
        public bool AutoLoginAgent { get; set; } = true;

        /// <summary>
        /// in theory management of contact records soon
        /// to be replaced with AgentState
        /// </summary>
        public string ContactKeepHistoryParameters { get; set; } = "ContactKeepHistoryAll";

        /// <summary>
        /// by default , no contact history is saved in the SM
        /// </summary>
        public bool ContactKeepHistory { get; set; } = false;

        /// <summary>
        /// Enough for debug info in file
        /// To be displayed as a Global.configuration
        /// All debug info must be deactivated in SM operation
        /// </summary>
        public bool DebugActive { get; set; } = true;


        /// <summary>
        /// Secondary function does not seem to work correctly when it is
        /// activated and it generates many errors in the execution
        /// </summary>
        public bool SendPeakValues { get; set; } = true;

        /// <summary>
        /// Save in FilePath, A file for each agent
        /// </summary>
        public bool SaveStateMachine { get; set; } = true;

        /// <summary>
        /// Configure this period to empty the queues of too old contacts By passing them to an error state.
        /// </summary>
        public TimeSpan Global_LoginEventDelay { get; set; } = new TimeSpan(0, 0, 0, 0, 2000);

        /// <summary>
        /// Minimum period to be considered in Queue state by the state machine
        /// States are a queue of less this period, will be cancelled. It happens when agetn is logged in
        /// before the contact queued in the state machine is sent in.
        /// </summary>
        public TimeSpan MinQueueDuration { get; set; } = new TimeSpan(0, 0, 0, 0, 2000);

        /// <summary>
        /// if continue processing in state machine will be locked.
        /// Contact due to this, will be cancelled. Processing error.
        /// Warning : Config file in timespan mode : services.SystemProcessingTimeOut> 00:00:10<
        /// </summary>

        public TimeSpan SystemProcessingTimeOut { get; set; } = new TimeSpan(0, 10, 0);

        /// <summary>
        /// This is off by default, unlike most of the switches in this region.
        /// </summary>
        public bool AutoStopQueueIvrAfterAgentProcessing { get; set; } = false;
        #endregion

        #region Processing Events Parameters
        /// <summary>
        /// How the state is to be displayed
        /// </summary>
        public StateInfoDisplay DisplayPauseState { get; set; } = StateInfoDisplay.StateOnly;

        /// <summary>
        /// How the state is to be displayed
        /// </summary>
        public StateInfoDisplay DisplayWaitingState { get; set; } = StateInfoDisplay.StateOnly;
        #endregion

        #region Log Parameters
        /// <summary>
        /// This is off by default. It is separate from DebugActive, which defaults to true.
        /// </summary>
        public bool DebugLevelDetail { get; set; } = false;

        /// <summary>
        /// Log events are written by default.
        /// </summary>
        public bool WriteLogEvents { get; set; } = true;
        #endregion

        #region Contact Topic Parameters
        public bool UseMemoAsTopic { get; set; } = false;

        /// <summary>
        /// This defaults to true, while UseMemoAsTopic above defaults to false.
        /// </summary>
        public bool OverwriteMemoWhenEmpty { get; set; } = true;
        #endregion

        #region Data Base Reporting Parameters
        /// <summary>
        /// True if you want to insert lines to enable statistics calculation of
        /// individual Agent Performance Reports from the Dispatcher Supervisor
        /// </summary>
        public bool InsertInToAgentStat { get; set; } = true;

        /// <summary>
        /// True if you want to insert lines to allow the statisticsWrap / Talk calculations
        /// individual performance reports activated by the State Machine
        /// Deconnexion , pause , fin travail , avail , détache
        /// </summary>
        public bool InsertInToAgentStates { get; set; } = true;

        /// <summary>
        /// True if you want to insert lines to allow statistics calculation of
        /// actions State Machine Interactive used with InsertInToAgentStates for manual work
        /// only used in previous edition of statistics
        /// </summary>
        public bool InsertInToAgentActions { get; set; } = true;
        #endregion
        #region Bench Qualify Parameters
        /// <summary>
        /// It saves by configuration the qualification
        /// as a new line with time offset , or update/Insert on Line
        /// </summary>
        public bool SaveQualificationInTopic { get; set; } = true;

        /// <summary>
        /// true : to save value only the last one , all the others values are not saved
        /// false : save all value at once by transforming in a string
        /// Works with previous function
        /// </summary>
        public bool SaveQualificationInTopicOnlyLastOne { get; set; } = true;


        /// <summary>
        /// IVR info saving is off by default. The IvrInfoPositive, IvrInfoStart and IvrInfoEnd
        /// markers below still hold their defaults of "1", "1*" and "*" while this is false.
        /// </summary>
        public bool SaveIvrInfo { get; set; } = false;

        /// <summary>
        /// With the codified digit (for example 1) I determine
        /// what qualification text to give to the topic or not
        /// </summary>
        public string IvrInfoPositive { get; set; } = "1";
        /// <summary>
        /// With the codified delimiter (for example 1*) what qualification text to give to the topic or not
        /// </summary>
        public string IvrInfoStart { get; set; } = "1*";
        /// <summary>
        /// the delimiter closes qualification
        /// </summary>
        public string IvrInfoEnd { get; set; } = "*";

        #endregion

        #region Calculate Times
        /// <summary>
        /// data base reporting use a reference time start to calculate
        /// Source from real time computer , of from contact description of CME
        /// </summary>
        public bool CalculateIvrTimeUseContact { get; set; } = true;
        /// <summary>
        /// data base reporting use a reference time start to calculate
        /// Source from real time computer , of from contact description of CME
        /// </summary>
        public bool CalculateQueueTimeUseContact { get; set; } = true;
        /// <summary>
        /// data base reporting use a reference time start to calculate
        /// </summary>
        public bool CalculateOnlineTimeUseContact { get; set; } = false;
        /// <summary>
        /// data base reporting use a reference time start to calculate
        /// Source from real time computer , of from contact description of CME
        /// </summary>
        public bool CalculateWrapUpTimeUseContact { get; set; } = false;
        /// <summary>
        /// data base reporting use a reference time start to calculate
        /// Source from real time computer , of from contact description of CME
        /// </summary>
        public bool CalculatePreviewTimeUseContact { get; set; } = false;
        /// <summary>
            /// data base reporting use a reference time start to calculate
            /// Source from real time computer , of from contact description of CME
            /// </summary>
        public bool CalculateOnHoldTimeUseContact { get; set; } = false;
        #endregion

        #region Item to examine in Contal State Received to proceed
        /// <summary>
        /// Till agent complete a normal work ( wrap up/ off hold ) Agent will report in Wait state
        /// This parameters allow to choose if wait will be here kept or to be set a more precise wait state
        /// This information , could be used to check if agent is really in his position
        /// WaitOnCall('CrmReceiveWork'); <=> Wait('notready','VoiceAvailable');
        /// </summary>
        public bool AgentSplitWaitingVoiceState { get; set; } = false;

        /// <summary>
        /// This setting is used to set wich state to to letf in the queue
        /// in priority than another
        /// Any new state or defined state in an existing version of the system
        /// are by nature a state of the type queue
        /// all the other state have to be listed in the in following configuration
        /// something merge, Talking on Dispatcher and talking outside Dispatcher,
        /// we also have two possible State Inbound CR3 - in logic
        /// where agent receive call when he is wrapping call already terminated !
        /// </summary>
        public List<ContactState> PriorityContactStateList { get; set; } = new List<ContactState>() {
            ContactState.Queued,
            ContactState.TalkOnDispatcher,
            ContactState.InboundNotFinished,
            ContactState.Inbound,
            ContactState.WaitingVoice,
            ContactState.WaitingEmail,
            ContactState.TalkOutDispatcher,
            ContactState.OnHold,
            ContactState.Assigned,
            ContactState.QueuedCallBackWaitingCustomer,
            ContactState.QueuedCallBackSet
        };
        /// <summary>
        /// An agent can receive multiple CRM Receive work , the processing will sum the DispatchPeakValues
        /// until the only below value is reached
        /// </summary>
        public TimeSpan DispatchSupValue { get; set; } = new TimeSpan(0, 0, 1);
        #endregion

        #region Esxtra setting for large platform mass publication
        /// <summary>
        /// This is on by default. DispatchPubItemsAtOnes below holds the part size, which is 10 by
        /// default.
        /// </summary>
        public bool DispatchPubInParts { get; set; } = true;
        /// <summary>
        /// Avoids a too large recursivity of sops because the maximum stay in stack is saturated
        /// </summary>
        public int DispatchPubItemsAtOnes { get; set; } = 10;

        #endregion
        /// <summary>
        /// if agent when receiving CRM_RECEIVED_WORK wants to login to the system.
        /// Value 2500ms allows to answer and do not compromise with s
        /// Only in the detection of CRM in Dispatcher, and check if Agent is logged in?
        ///if not sent request to LogIn,
        ///send LogIn> Will force notReady, send ready, and than only this Csreceived will be processed 2500ms after receiving first one
        /// </summary>
        public bool Processing_UseVoiceReconnectForSetup { get; set; } = true;
    }
}
