/*
 * Base statistics state machine that turns incoming platform events into agent and contact state.
 * ProcessEvent maps each event's runtime class name to an EventClassNames value, records the event
 * id, runs Cleaning, and then calls the per-event handler of the same name. Agents and contacts
 * are kept in the AgentList and ContactList dictionaries that the handlers share. CheckAgentState
 * derives one AgentStates value for an agent from its current contacts, its role flags and its
 * per-media availability, while CheckAgentWaitingState and AgentWaitingSaveAll maintain the
 * agent's waiting history. Both constructors run Init before any event arrives, because Init
 * creates the collections, the config and the dispatcher publisher that later calls rely on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using ZalriRex.Admin;
using ZalriRex.Data;
using ZalriRex.Database;
using ZalriRex.Dispatcher;
using ZalriRex.Supervision;
using ZalriRex.ApplicationServer.Diagnostics;


namespace ZalriRex.Statistics
{
    /// <summary>
    /// Abstract base class used to build Statistcs StateMachine
    /// </summary>
    public abstract partial class StateMachine
    {
        #region ============================================================= VARIABLES

        /// <summary>
        /// Static, so one value is shared by every derived state machine in the AppDomain rather
        /// than held per instance; it is also hidden from the debugger's variable view.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static string version;

        /// <summary>
        /// Created empty by Init and returned as this same instance by ContactsInSystemProcessing,
        /// so callers that add or remove ids change this machine's list directly.
        /// </summary>
        protected List<string> m_ContactsInSystemProcessing;

        /// <summary>
        /// Cached monitoring sink. Init fills it from AppDomain data, which can leave it null, and
        /// the Monitoring getter fills it lazily when that happens.
        /// </summary>
        protected IMonitoring m_Monitoring;
        #endregion

        #region ============================================================= PROPERTIES

        /// <summary>
        /// Indicates the version of generic statistics state machine this derived type was built on.
        /// </summary>
        /// <remarks>
        /// Used to confirm compatibility with loaded generic module.
        /// </remarks>
        /// <value>a version number</value>
        public static string Version
        {
            get { return version; }
            set { version = value; }
        }

        protected long m_LastProcessedEvent = 0;

        internal long m_LastEventId;

        /// <summary>
        /// Both start at -1 before any event is seen. ProcessEvent moves current into previous
        /// before storing each new event id, so after events 10 then 11 they hold 11 and 10.
        /// SaveStateMachine and StateMachineDispatchMetricsValues events leave both unchanged.
        /// </summary>
        protected long m_CurrentEventId = -1;
        protected long m_PreviousEventId = -1;

        /// <summary>
        /// Error message catalogue built by Init; the default branch of ProcessEvent formats
        /// message 11000 from it.
        /// </summary>
        protected MessageList m_MessageList;

        /// <summary>
        /// Monitoring system
        /// </summary>
        public IMonitoring Monitoring
        {
            get
            {
                // First looks up an instance stored in the current AppDomain's data under
                // Constants.MonitoringInstance.
                if (m_Monitoring == null)
                {
                    m_Monitoring =
                        AppDomain.CurrentDomain.GetData(Constants.MonitoringInstance) as IMonitoring;
                }
                // When nothing was stored, creates an instance of the type named by
                // Constants.MonitoringInstanceType through reflection and enables the five listed
                // log levels on it, so debug and cleaning messages pass through this fallback
                // sink.
                if (m_Monitoring == null)
                {
                    m_Monitoring =
                        Activator.CreateInstance(Type.GetType(Constants.MonitoringInstanceType)) as IMonitoring;
                    m_Monitoring.LogLevel = MonitoringLevel.Error | MonitoringLevel.Warning | MonitoringLevel.Information | MonitoringLevel.Debug | MonitoringLevel.Cleaning;
                }
                return m_Monitoring;
            }
            // A sink can be injected directly; assigning null makes the next get repeat the
            // AppDomain lookup and the fallback.
            set { m_Monitoring = value; }
        }

        /// <summary>
        ///  List of all the agents in the platform with their descriptions (logged agent)
        /// </summary>
        protected Dictionary<string, AgentDescription> m_AgentList;

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made through it alter this machine's
        /// agent state.
        /// </summary>
        public Dictionary<string, AgentDescription> AgentList
        {
            get { return m_AgentList; }
        }

        /// <summary>
        /// Created empty by Init; ContactList exposes this same dictionary instance, so callers see
        /// and change the machine's contact state.
        /// </summary>
        protected Dictionary<string, ContactDescription> m_ContactList;
        public Dictionary<string, ContactDescription> ContactList
        {
            get
            {
                return m_ContactList;
            }
        }

        public List<string> ContactsInSystemProcessing
        {
            get
            {
                return m_ContactsInSystemProcessing;
            }
        }

        /// <summary>
        /// Init replaces this with a fresh ConfigParameters; CheckAgentState reads
        /// AgentSplitWaitingVoiceState from it on every call.
        /// </summary>
        protected ConfigParameters m_Config;
        protected IDispatcherClient _DispatcherClient;
        /// <summary>
        /// Built by Init from whatever client _DispatcherClient holds at that moment, which is why
        /// the client constructor assigns the client before calling Init.
        /// </summary>
        protected DispatcherPublisher _DispatcherPublisher;

        /// <summary>
        /// Dispatcher access
        /// </summary>
        public IDispatcherClient Dispatcher
        {
            // Replaces only the client field; the publisher that Init created is not rebuilt here.
            set { _DispatcherClient = value; }
            get { return _DispatcherClient; }
        }

        /// <summary>
        /// General parameters
        /// </summary>
        public ConfigParameters Config
        {
            get
            {
                return m_Config;
            }
            set
            {
                m_Config = value;
            }
        }

        public DispatcherPublisher DispatcherPublisher
        {
            get
            {
                return _DispatcherPublisher;
            }
        }

        #endregion

        /// <summary>
        /// Some internal variables that needs to be defined at the instanciation of the class
        /// </summary>
        private void Init()
        {
            m_MessageList = new MessageList(MessageList.MessageListType.Error);
            // Yields null when no instance was stored in the AppDomain; the Monitoring property
            // then creates a fallback on first use.
            m_Monitoring = AppDomain.CurrentDomain.GetData(Constants.MonitoringInstance) as IMonitoring;
            m_Config = new ConfigParameters();

            m_AgentList = new Dictionary<string, AgentDescription>();
            m_ContactList = new Dictionary<string, ContactDescription>();

            m_ContactsInSystemProcessing = new List<string>();
            // Reads _DispatcherClient. With the parameterless constructor that field has not been
            // set yet, so the publisher is created with a null client.
            _DispatcherPublisher = new DispatcherPublisher(_DispatcherClient);
            m_saveStateMachineContent = new Dictionary<string, string>();
        }

        protected bool m_StartUp;

        internal AdminAccess m_config_Admin;

        /// <summary>
        /// Stores the client before Init so the publisher that Init creates is bound to this
        /// client.
        /// </summary>
        public StateMachine(IDispatcherClient dispatcherClient)
        {
            _DispatcherClient = dispatcherClient;
            Init();
        }

        /// <summary>
        /// Leaves the dispatcher client unset, but Init still creates all collections, the message
        /// list and the config.
        /// </summary>
        public StateMachine()
        {
            Init();
        }

        /// <summary>
        /// Process an event
        /// </summary>
        /// <param name="obj">obj The event that needs to be processed</param>
        /// 
        public virtual void ProcessEvent(object obj)
        {
            // The event must be non-null; its runtime type drives both the debug log line and the
            // dispatch below.
            Type type = obj.GetType();

            // Only the simple class name is parsed. An event class whose name is not a member of
            // EventClassNames makes Enum.Parse throw an ArgumentException here, before anything is
            // logged, so the default branch is reached only for enum members without a case.
            ZalriRex.Data.EventClassNames className = (ZalriRex.Data.EventClassNames)Enum.Parse(typeof(ZalriRex.Data.EventClassNames), obj.GetType().Name);

            // Stays empty unless the event's direct base class is AgentEvents or ContactEvents. A
            // type that inherits through an intermediate class is not matched, and any failure
            // while reading the id is swallowed; the id is used only in the debug log line.
            string id = "";

            try
            {
                if (obj.GetType().BaseType == typeof(AgentEvents))
                {
                    id = ((AgentEvents)obj).AgentId;
                }
                else if (obj.GetType().BaseType == typeof(ContactEvents))
                {
                    id = ((ContactEvents)obj).ContactId;
                }
            }
            catch
            {
                // no action
            }


            // Events whose type name starts with ZalriRex.Data.Temp are not written to the debug
            // log.
            if (!type.ToString().StartsWith("ZalriRex.Data.Temp"))
            {
                // An object that is not an Events instance logs an empty detail string instead of
                // DetailedInfo.
                Events evt = obj as Events; 
                MonitoringLog(
                    String.Format(
                        "Event Processing: {0} ({1}) {2}",
                        new object[] { type.ToString(), 
                        id,
                        (evt == null ? "" : evt.DetailedInfo()) }),
                    MonitoringLevel.Debug);
            }

            // The save and metrics-dispatch events neither overwrite the current event id nor
            // trigger Cleaning, so SaveStateMachine below saves with the id of the last ordinary
            // event. Every other event must be both a BaseEvent and an Events for these casts to
            // succeed.
            if (className != ZalriRex.Data.EventClassNames.SaveStateMachine && className != ZalriRex.Data.EventClassNames.StateMachineDispatchMetricsValues)
            {
                m_PreviousEventId = m_CurrentEventId;
                m_CurrentEventId = ((BaseEvent)obj).EventId;
                 
                // Cleaning runs before the event's own handler. An exception from it is logged at
                // Error level and does not stop the event from being dispatched.
                try
                {
                    Cleaning((Events)obj);
                }
                catch (Exception e)
                {
                    MonitoringLog(String.Format("Cleaning exception: {0}", e.ToString()),
                                MonitoringLevel.Error);
                }

            }

            object tempObj = obj;
            // Each case casts to the concrete event class and calls the handler of the same name;
            // where a handler returns a value, the value is not used here.
            switch (className)
            {
                case ZalriRex.Data.EventClassNames.AgentLogin:
                    AgentLogin((AgentLogin)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.AgentClientRoles:
                    bool x =AgentClientRoles((AgentClientRoles)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.AgentActiveContact:
                    AgentActiveContact((AgentActiveContact)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.AgentLogout:
                    AgentLogout((AgentLogout)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.AgentReady:
                    AgentReady((AgentReady)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.AgentSoftphoneNetworkInfo:
                    AgentSoftphoneNetworkInfo((AgentSoftphoneNetworkInfo)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.AgentNotReady:
                    AgentNotReady((AgentNotReady)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.AgentDialing:
                    AgentDialing((AgentDialing)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.AgentUnreachable:
                    AgentUnreachable((AgentUnreachable)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.PhoneContactDialing:
                    PhoneContactDialing((PhoneContactDialing)tempObj);
                    break;


                case ZalriRex.Data.EventClassNames.ContactPreview:
                    ContactPreview((ContactPreview)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.PhoneContactRinging:
                    PhoneContactRinging((PhoneContactRinging)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.PhoneContactConnected:
                    PhoneContactConnected((PhoneContactConnected)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.AgentProcessing:
                    AgentProcessing((AgentProcessing)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.ContactDisconnected:
                    ContactDisconnected((ContactDisconnected)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.AgentSetPauseCodeId:
                    AgentSetPauseCodeId((AgentSetPauseCodeId)tempObj);
                    break;

              

                case ZalriRex.Data.EventClassNames.ChatContactOffered:
                    ChatContactOffered((ChatContactOffered)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.ContactHeld:
                    ContactHeld((ContactHeld)tempObj);
                    break;


                case ZalriRex.Data.EventClassNames.ContactTopic:
                    ContactTopic((ContactTopic)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.ContactQualification:
                    ContactQualification((ContactQualification)tempObj);
                    break;

              

                case ZalriRex.Data.EventClassNames.ContactTerminated:
                    ContactTerminated((ContactTerminated)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.VoiceDisconnected:
                    VoiceDisconnected((VoiceDisconnected)tempObj);

                    break;

                case ZalriRex.Data.EventClassNames.Dequeue:
                    Dequeue((Dequeue)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.EMailContactOffered:
                    EMailContactOffered((EMailContactOffered)tempObj);
                    break;

             

                case ZalriRex.Data.EventClassNames.EndConsult:
                    EndConsult((EndConsult)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.EndIVR:
                    EndIVR((EndIVR)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.Enqueue:
                    Enqueue((Enqueue)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.IVRInfo:
                    IVRInfo temp = (IVRInfo)tempObj;
                    // Only the Menu_Available and connid properties are echoed at Warning level
                    // with the local time. Every IVRInfo, logged or not, is then passed to the
                    // IVRInfo handler.
                    if (temp.Property == "Menu_Available" || temp.Property == "connid")
                        MonitoringLog(
                            String.Format(
                                "IVRInfo: (Property = {0}, Value = {1}) {2}",
                            new object[] { temp.Property, temp.Value, DateTime.Now.ToString() }),
                            MonitoringLevel.Warning
                            );
                    IVRInfo((IVRInfo)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.ActivityIsClosed:
                    ActivityIsClosed((ActivityIsClosed)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.Overflow:
                    Overflow((Overflow)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.PhoneContactAccepted:
                    PhoneContactAccepted((PhoneContactAccepted)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.PhoneContactOffered:
                    PhoneContactOffered((PhoneContactOffered)tempObj);
                    break;

            

                case ZalriRex.Data.EventClassNames.QueuePositionChanged:
                    QueuePositionChanged((QueuePositionChanged)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.SendAutoAnswer:
                    SendAutoAnswer((SendAutoAnswer)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.SendAutoReceive:
                    SendAutoReceive((SendAutoReceive)tempObj);
                    break;

            

                case ZalriRex.Data.EventClassNames.SetLanguage:
                    SetLanguage((SetLanguage)tempObj);

                    break;

                case ZalriRex.Data.EventClassNames.StartIVR:
                    StartIVR((StartIVR)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.StartPhoneConsult:
                    StartPhoneConsult((StartPhoneConsult)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.SetCustomerId:
                    SetCustomerId((SetCustomerId)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.SetContactListId:
                    SetContactListId((SetContactListId)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.ContactInitiated:
                    ContactInitiated((ContactInitiated)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.VoiceConference:
                    VoiceConference((VoiceConference)tempObj);
                    break;


                case ZalriRex.Data.EventClassNames.SaveStateMachine:
                    // Takes no data from the event object; it saves with m_CurrentEventId, which
                    // this event left untouched.
                    SaveStateMachine(m_CurrentEventId);
                    break;
                case ZalriRex.Data.EventClassNames.StateMachineDispatchMetricsValues:
                    // Like the save case, this uses no event data and was skipped by the event-id
                    // update and by Cleaning above.
                    SendPeakValuesToDispatcher();
                    break;


                case ZalriRex.Data.EventClassNames.StateMachineReset:
                    // The reset event is handed to the abstract StateMachineReset, so each derived
                    // machine decides what a reset clears.
                    StateMachineReset((StateMachineReset)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.StateMachineSendDispatcher:
                    StateMachineSendDispatcher((StateMachineSendDispatcher)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.StateMachineDispatchSupValues:
                    // Called without the event object, so nothing carried by the event reaches the
                    // handler.
                    StateMachineDispatchSupValues();
                    break;

                case ZalriRex.Data.EventClassNames.AgentTeamChange:
                    AgentTeamChange((AgentTeamChange)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.tempConsultEnd:
                    tempConsultEnd((tempConsultEnd)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.tempConsultNew:
                    tempConsultNew((tempConsultNew)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.tempForwardRequest:
                    tempForwardRequest((tempForwardRequest)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.tempForwardResult:
                    tempForwardResult((tempForwardResult)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.tempConsultProgress:
                    tempConsultProgress((tempConsultProgress)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.ContactRelationship:
                    ContactRelationship((ContactRelationship)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.AgentSetWaitingCodeId:
                    AgentSetWaitingCodeId((AgentSetWaitingCodeId)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.EventserverStateChange:
                    EventserverStateChange((EventserverStateChange)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.ChatMessage:
                    ChatMessage((ChatMessage)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.SetUui:
                    SetUui((SetUui)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.LogEvent:
                    LogEvent((LogEvent)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.RecordingEvent:
                    RecordingEvent((RecordingEvent)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.ContactExtraData:
                    ContactExtraData((ContactExtraData)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.DialerAction:
                    DialerAction((DialerAction)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.AnswerMachineDetectionStart:
                    AnswerMachineDetectionStart((AnswerMachineDetectionStart)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.AnswerMachineInfo:
                    AnswerMachineInfo((AnswerMachineInfo)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.MonitorEnd:
                    string _result9 = MonitorEnd((MonitorEnd)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.MonitorStart:
                    MonitorStart((MonitorStart)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.MonitorWarning:
                    MonitorWarning((MonitorWarning)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.VoiceListeningStart:
                    string _result1 = VoiceListeningStart((VoiceListeningStart)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.VoiceListeningStop:
                    string _result2 = VoiceListeningStop((VoiceListeningStop)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.AddRecordingRequest:
                    string _result3 = AddRecordingRequest((AddRecordingRequest)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.RemoveRecordingRequest:
                    string _result4 = RemoveRecordingRequest((RemoveRecordingRequest)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.ViewScreenStart:
                    string _result5 = ViewScreenStart((ViewScreenStart)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.ViewScreenStop:
                    string _result6 = ViewScreenStop((ViewScreenStop)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.PhoneContactReconnect:
                    PhoneContactReconnect((PhoneContactReconnect)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.RecordingStart:
                    string[] _result7 = RecordingStart((RecordingStart)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.RecordingStop:
                    RecordingStop((RecordingStop)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.SetRecordingResourceId:
                    SetRecordingResourceId((SetRecordingResourceId)tempObj);
                    break;

                case ZalriRex.Data.EventClassNames.SetRecordingForbidden:
                    SetRecordingForbidden((SetRecordingForbidden)tempObj);
                    break;

                                
                default:
                    // Reached for EventClassNames members that have no case above. The event type
                    // name is formatted into message 11000 and logged at Information level, and
                    // the event is otherwise ignored.
                    MonitoringLog(string.Format(m_MessageList.Message(11000), type.ToString()), MonitoringLevel.Information);
                    break;
            }
        }

        /// <summary>
        /// Counts the agents attached to the contact in any role other than Observer. Two handling
        /// agents plus one observer give 2, and an empty CurrentAgentList gives 0.
        /// </summary>
        protected int ContactWorkingAgentCount(ContactDescription contact)
        {
            int count = 0;
            foreach (ContactAgentActionList info in contact.CurrentAgentList.Values)
            {
                if (info.Role != AgentContactRole.Observer)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// CHecks the state of an agent (called automatically at the end of the event)
        /// Uses current activity of the agent
        /// </summary>
        /// <param name="agent">The agent we check the state</param>
        protected virtual ZalriRex.Data.AgentStates CheckAgentState(AgentDescription agent)
        {
            // Runs the media-state hook first, so an override can change availability before
            // ContactTypeState is read below; the base hook does nothing.
            CheckAgentMediaStates(agent);
            bool inRinging = false;
            bool inConnected = false;
            bool inWorking = false;
            bool isDialing = false;
            bool isCalling = false;
            // With at least one current contact the state comes from the contacts alone, unless
            // the agent is only consulting; in that case the method falls through to the role and
            // availability checks.
            if (agent.CurrentContacts.Count > 0)
            {

                // check the state of agent on each contact
                foreach (ContactDescription contact in agent.CurrentContacts.Values)
                {
                    // Power dialing mode on any current contact marks the agent as dialing, even
                    // when the agent has no entry in that contact's agent list.
                    if (contact.Parameters.DialingMode == OutboundMode.Power)
                        isDialing = true;

                    ContactAgentActionList contactAgtState;
                    // Contacts that do not list this agent leave the role flags untouched.
                    if (contact.CurrentAgentList.TryGetValue(agent.Parameters.AgentId, out contactAgtState))
                    {

                        if (contactAgtState.Current.Value == ZalriRex.Data.AgentContactAction.Ringing ||
                            contactAgtState.Current.Value == ZalriRex.Data.AgentContactAction.Dialing)
                        {
                            inRinging = true;

                        }
                        if ((contactAgtState.Current.Value == ZalriRex.Data.AgentContactAction.Connected ||
                            contactAgtState.Current.Value == ZalriRex.Data.AgentContactAction.Accepted))
                        {
                            inWorking = true;

                        }
                        if ((contactAgtState.Current.Value == ZalriRex.Data.AgentContactAction.Held ||
                            contactAgtState.Current.Value == ZalriRex.Data.AgentContactAction.Resumed))
                        {
                            inConnected = true;
                        }

                        if ((contactAgtState.Current.Value == ZalriRex.Data.AgentContactAction.InConsult))
                        {
                            isCalling = true;
                        }
                    }

                }
                
                // Priority order: held or resumed beats ringing or dialing, which beats power
                // dialing, which beats connected or accepted. For example, an agent with one held
                // contact and one ringing contact is reported InHold.
                if (inConnected)
                    return AgentStates.InHold;
                if (inRinging)
                    return AgentStates.Ringing;
                if (isDialing)
                    return AgentStates.Dialing;
                // Connected or accepted agents report InQueue, or InQueueVoice when split voice
                // waiting is on and voice is still available.
                if (inWorking)
                {
                    if (m_Config.AgentSplitWaitingVoiceState)
                    {
                        if (agent.ContactTypeState[MediaType.Voice].Available)
                            return AgentStates.InQueueVoice;
                        else
                            return AgentStates.InQueue;
                    }
                    else
                        return AgentStates.InQueue;
                }
                // When no flag matched, including when no contact lists this agent, the agent is
                // reported InHold; only an InConsult-only situation continues to the checks below.
                if (isCalling) 
                { 
                    //nothing
                }
                else
                    return AgentStates.InHold;
            }

            // Each test ORs a role flag into the agent's roles and compares the result with the
            // unchanged roles, which holds exactly when that flag's bits are already set. A set
            // User flag wins and leads to the availability checks. Otherwise the first set flag
            // among Teleworker, Administrator, Manager and Supervisor decides the state, and an
            // agent with none of them set also falls through to availability.
            if ((((int)agent.Parameters.UserRoles) | (int)ZalriRex.Data.UserRoles.User) == ((int)agent.Parameters.UserRoles))
            {
                // nothing, default position
            }
            else if ((((int)agent.Parameters.UserRoles) | (int)ZalriRex.Data.UserRoles.Teleworker) == ((int)agent.Parameters.UserRoles))
            {
                return AgentStates.LoggedOutTW;
            }
            else if ((((int)agent.Parameters.UserRoles) | (int)ZalriRex.Data.UserRoles.Administrator) == ((int)agent.Parameters.UserRoles))
            {
                return AgentStates.Administrator;
            }
            else if ((((int)agent.Parameters.UserRoles) | (int)ZalriRex.Data.UserRoles.Manager) == ((int)agent.Parameters.UserRoles))
            {
                return AgentStates.Manager;
            }
            else if ((((int)agent.Parameters.UserRoles) | (int)ZalriRex.Data.UserRoles.Supervisor) == ((int)agent.Parameters.UserRoles))
            {
                return AgentStates.Supervisor;
            }

            bool IsReady = false;
            bool IsVoiceReady = false;

            // Voice availability maps to InQueueVoice only when AgentSplitWaitingVoiceState is on;
            // otherwise it counts like email and chat toward InQueue.
            if (m_Config.AgentSplitWaitingVoiceState)
            {
                if (agent.ContactTypeState[MediaType.Voice].Available)
                    IsVoiceReady = true;
            }
            else
            {
                if (agent.ContactTypeState[MediaType.Voice].Available)
                    IsReady = true;
            }
            if (agent.ContactTypeState[MediaType.Email].Available)
                IsReady = true;
            if (agent.ContactTypeState[MediaType.Chat].Available)
                IsReady = true;


            // With split on and voice plus chat available, the result is InQueueVoice. With split
            // off and only voice available, it is InQueue. With nothing available, it is Pause.
            if (IsVoiceReady)
                return AgentStates.InQueueVoice;
            else
                if (IsReady)
                    return AgentStates.InQueue;

            return AgentStates.Pause;

        }

        protected virtual void CheckAgentMediaStates(AgentDescription agent)
        {
        }

        protected virtual bool AgentStateChanged(AgentDescription agt)
        {
            // When the agent has just left Pause and still carries a pause id, the pause id and
            // description are cleared and true reports that the agent record changed. Any other
            // transition returns false and changes nothing.
            if (agt.AgentStateList.Previous.Value == ZalriRex.Data.AgentStates.Pause
                && agt.AgentStateList.Current.Value != ZalriRex.Data.AgentStates.Pause
                && !string.IsNullOrEmpty(agt.Parameters.CurrentPauseId))
            {
                agt.Parameters.CurrentPauseId = "";
                agt.Parameters.CurrentPauseDescription = "";
                return true;

            }
            return false;
        }

        /// <summary>
        /// UPdate the state of an agent waiting, when eevents changed the availabilty member of the agent himself
        /// Uses current agent waiting info of the agent
        /// </summary>
        /// <param name="agent">The agent we check the state</param>
        protected virtual AgentWaitingAction CheckAgentWaitingState(AgentDescription agent)
        {
            // Builds a flag set from the three media; for example, voice and email available give
            // Voice | Mail. When none is available the result is LeaveWaiting rather than None.
            AgentWaitingAction _state = AgentWaitingAction.None;
            if (agent.ContactTypeState[MediaType.Voice].Available)
                _state |= AgentWaitingAction.Voice;
            if (agent.ContactTypeState[MediaType.Chat].Available)
                _state |= AgentWaitingAction.Chat;
            if (agent.ContactTypeState[MediaType.Email].Available)
                _state |= AgentWaitingAction.Mail;
            if (_state == AgentWaitingAction.None)
                _state = AgentWaitingAction.LeaveWaiting;
            return _state;
        }

        protected virtual void AgentWaitingStateChanged(AgentDescription agt)
        {

        }

        protected virtual void AgentWaitingSaveAll(AgentDescription agt, Events info)
        {
            // Records a LeaveWaiting change at the event's UTC time and timezone offset before the
            // history is marked.
            agt.AgentWaitingChange(AgentWaitingAction.LeaveWaiting, info.UTCDateTime, info.TimezoneOffset);
            // Walks the history from newest to oldest and sets SaveAllowed on each trailing entry
            // until it meets one that is already allowed. With flags false, true, false, false it
            // sets the last two and stops at index 1.
            for (int i = agt.AgentWaitingList.History.Count - 1; i >= 0; i--)
            {
                if (!agt.AgentWaitingList.History[i].SaveAllowed)
                    agt.AgentWaitingList.History[i].SaveAllowed = true;
                else
                    break;
            }

            // The hook runs before the list is replaced, so an override still sees the marked
            // history; afterwards the agent starts with an empty waiting list.
            AgentWaitingStateChanged(agt);

            // re init list
            agt.AgentWaitingList = new ListAgentWaiting();
        }

        /// <summary>
        /// Does nothing in this class; only an override gives it behaviour, as with the other empty
        /// virtual hooks below.
        /// </summary>
        protected virtual void DeleteAgent(string agentId)
        {
        }

        protected virtual void CheckAgentGlobalState(string agtId, ZalriRex.Data.AgentContactAction action, DateTime date, TimeSpan timezone)
        {
        }

        /// <summary>
        /// Automatic login for agent, used when the agent starts session, in case of contacts already active
        /// </summary>
        /// <param name="agentId">The agent we want to login</param>
        protected virtual void AutoLoginAgent(
            string agentId,
            string serverId,
            string siteId,
            TimeSpan timezoneOffset,
            System.DateTime utcDateTime,
            MediaType media
            )
        {
            // A null or empty id makes this a silent no-op, with nothing logged.
            if (string.IsNullOrEmpty(agentId)) return;
            MonitoringLog(
                string.Format("Implicit login for agent {0}", agentId),
                MonitoringLevel.Information);

            // Builds a synthetic login with EventId 0, only the User role, and empty extension and
            // IP address, so CheckAgentState takes the default role path for this agent.
            AgentLogin login = new AgentLogin();
            login.AgentId = agentId;
            login.EventId = 0;
            login.ServerId = serverId;
            login.SiteId = siteId;
            login.TimezoneOffset = timezoneOffset;
            login.UTCDateTime = utcDateTime;
            login.UserRoles = UserRoles.User;
            login.Extension = "";
            login.IpAddress = "";

            // Calls the handlers directly rather than through ProcessEvent, so neither synthetic
            // event is debug-logged there, changes the current event id, or triggers Cleaning.
            this.AgentLogin(login);

            // The ready event carries the single media passed in and the same server, site and
            // times as the login, and it is applied after the login.
            AgentReady ready = new AgentReady();
            ready.AgentId = agentId;
            ready.EventId = 0;
            ready.ServerId = serverId;
            ready.SiteId = siteId;
            ready.TimezoneOffset = timezoneOffset;
            ready.UTCDateTime = utcDateTime;
            ready.Media = media;

            this.AgentReady(ready);
        }

        protected virtual void CalculateRealTimeTeamAgentInfo(AgentDescription agent)
        {

        }

        protected virtual void UpdateTeam_AgentInfo(AgentDescription item, string[]oldTeams)
        {

        }

        /// <summary>
        /// Remove every metrics informations about an agent of a specific team
        /// </summary>
        protected virtual void RemoveRealTimeTeamAgentInfo(AgentDescription item)
        {

        }

        /// <summary>
        /// Created empty by Init; being internal, it can be read or filled by other code in the
        /// same assembly.
        /// </summary>
        internal Dictionary<string, string> m_saveStateMachineContent;
        /// <summary>
        /// Each derived machine must implement these change notifications and the save and restore
        /// members below; of them, only StateMachineReset is called directly by ProcessEvent.
        /// </summary>
        protected abstract void AgentContactActionChanged(ContactDescription contact, string agtId);

        protected abstract void AgentEventChanged(AgentDescription agt, AgentStates agtState);

        internal abstract void StateMachineReset(StateMachineReset value);
        internal abstract string[] GetStateMachineFilePaths();

        internal abstract object GetObjectFromPath(string name);   
        internal abstract void RestoreObject(object file);         
    
        internal abstract long GetRestoreDate();              
        
        /// <summary>
        /// Public, unlike the other abstract save and restore members, which are internal to the
        /// assembly.
        /// </summary>
        public abstract void SaveCurrentProgress(object value);

	}
}
