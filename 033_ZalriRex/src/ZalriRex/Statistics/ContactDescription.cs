/*
 * Keeps the running statistics record for one contact: its state history, the per-agent action
 * lists, the IVR, queue and consult collections, plus flags, counters and timestamps set by
 * callers. The constructor runs Init, which gives every collection a fresh empty instance, so the
 * computed properties and GetTime methods can walk them without null checks. State and agent
 * transitions enter through SetContactState and SetAgentContactAction, which forward to the list
 * objects' ValueChange. An agent's entry must already be in the current-agent dictionary before
 * those calls, and RemoveAgent, use its id. Per-agent activity is kept apart in m_ActiveInfo,
 * where DateTime.MaxValue marks an inactive agent.
 */
using System;
using System.Collections.Generic;
using ZalriRex.Data;

namespace ZalriRex.Statistics
{
    /// <summary>
    /// Marked serializable so the whole record, including every collection field, can be
    /// serialized; each field type must therefore be serializable as well for that to succeed.
    /// </summary>
    [Serializable]
    public class ContactDescription
    {
        #region members 

        private ContactGlobalInformation m_Parameters;
        /// <summary>
        /// Ordered contact-state history; SetContactState feeds it, and the time totals and
        /// TimeTotalContact read its History and Current entries.
        /// </summary>
        private ListItems<ContactState> m_ContactStateList;

        private ContactQualification _ContactQualification;
        private SortedList<string, db_Topic> m_TopicList; 
        private List<db_Overflow> m_OverflowList;
        private List<ContactIvrInformation> m_HistoryIvrList;
        private Dictionary<string, ContactIvrInformation> m_CurrentIvrList;
        private List<ContactQueueInformation> m_HistoryQueueList;
        private Dictionary<string, ContactQueueInformation> m_CurrentQueueList;
        private List<ContactAgentActionList> m_HistoryAgentList;
        /// <summary>
        /// Keyed by agent id: SetAgentContactAction and RemoveAgent index this dictionary directly
        /// with the agentId they are given.
        /// </summary>
        private Dictionary<string, ContactAgentActionList> m_CurrentAgentList;
        private List<ContactConsultItem> m_CurrentConsultList;
        private List<ContactConsultItem> m_HistoryConsultList;

        private bool m_EnqueuedCallback = false;
        /// <summary>
        /// 1000 milliseconds, i.e. one second; despite the c_ prefix it is an ordinary field that
        /// the EnQueueTime setter can replace.
        /// </summary>
        private TimeSpan c_EnQueueTime = new TimeSpan(0, 0, 0, 0, 1000);
        private bool m_Disconnected = false;
        /// <summary>
        /// Starts true while m_Disconnected starts false; the two flags are set independently and
        /// nothing here keeps them opposite.
        /// </summary>
        private bool m_Connected = true;
        /// <summary>
        /// Stays -1 until a caller assigns CurrentEventId.
        /// </summary>
        private long m_CurrentEventId = -1;
        private bool _IsQualified = false;
        private bool _IsTransferd = false;
        private bool _IsInAnswerMachineDetection = false;
        private bool _IsOnHold = false;
        private bool _IsClosed = false;
        private bool _IsIvrPositive = false;
        private bool _IsDialingFinished = false;

        private ContactInternalDialingState m_DialingState = ContactInternalDialingState.Unknown;
        private ZalriRex.Data.Reaction _ClosingReaction = Reaction.Unknown;
        private string _ClosingReactionValue = "";
        private long _RecordingMarker = 0;
        /// <summary>
        /// DateTime.MinValue, the same value that new DateTime() gives _ComStartTime below, so both
        /// read as unset in the same way.
        /// </summary>
        private DateTime _SetupStart = DateTime.MinValue;
        private TimeSpan _SetupDuration = new TimeSpan();
        private DateTime _ComStartTime = new DateTime();
        private TimeSpan _ComDuration = new TimeSpan();
        private RelationshipItem _IsRelatedTo = new RelationshipItem();
        private int m_ContactMsgSend = 0;
        private int m_ContactMsgReceived = 0;
        private TimeSpan m_WaitingTime = new TimeSpan();
        private DateTime m_FirstReconnectUtcDateTime = DateTime.MinValue;
        /// <summary>
        /// Maps an agent id to the start of that agent's active period; DateTime.MaxValue stored
        /// for an id means the agent is inactive. Init does not touch this dictionary, only
        /// ClearActive empties it.
        /// </summary>
        private Dictionary<string, DateTime> m_ActiveInfo = new Dictionary<string, DateTime>();
        private TimeSpan m_TimeActive = new TimeSpan();

        #endregion 
        #region inits 
        public ContactDescription()
        {
            // Init must run here, since every collection field is otherwise null and properties
            // such as CountAgentOnWrapup would throw.
            Init();
        }
        #endregion 
        #region properties 
        public bool IsRecording { get; set; }

        /// <summary>
        /// True only when the agent has an entry whose value is not DateTime.MaxValue; an agent
        /// never seen and one marked inactive both give false.
        /// </summary>
        public bool GetActive(string agentId)
        {
            return GetActiveStartTime(agentId) != DateTime.MaxValue;
        }

        public DateTime GetActiveStartTime(string agentId)
        {
            // An unknown agent id falls through to DateTime.MaxValue, the same marker SetInactive
            // stores, so callers cannot tell "never active" from "made inactive".
            if (m_ActiveInfo != null)
                if (m_ActiveInfo.ContainsKey(agentId))
                    return m_ActiveInfo[agentId];

            return DateTime.MaxValue;
        }
        /// <summary>
        /// Net effect is agentId mapped to start whether or not an entry existed; calling it again
        /// for the same agent overwrites the earlier start rather than adding a second one.
        /// </summary>
        public void SetActive(string agentId, DateTime start)
        {
            if (!m_ActiveInfo.ContainsKey(agentId))
            {
                m_ActiveInfo.Add(agentId, DateTime.MaxValue); // update only the last one
            }
            m_ActiveInfo[agentId] = start;
        }
        /// <summary>
        /// Keeps the entry but stores DateTime.MaxValue, so GetActive returns false and
        /// GetActiveStartTime returns DateTime.MaxValue for this agent afterwards.
        /// </summary>
        public void SetInactive(string agentId, DateTime start)
        {
            if (!m_ActiveInfo.ContainsKey(agentId))
            {
                m_ActiveInfo.Add(agentId, DateTime.MaxValue);
            }
            m_ActiveInfo[agentId] = DateTime.MaxValue;
        }

        public DateTime FirstReconnectUtcDateTime
        {
            get { return m_FirstReconnectUtcDateTime; }
            set { m_FirstReconnectUtcDateTime = value; }
        }
        public bool IsInAnswerMachineDetection
        {
            get { return _IsInAnswerMachineDetection; }
            set { _IsInAnswerMachineDetection = value; }
        }
        public ContactInternalDialingState DialingState
        {
            get { return m_DialingState; }
            set { m_DialingState = value; }
        }
        public TimeSpan WaitingTime
        {
            get { return m_WaitingTime; }
            set { m_WaitingTime = value; }
        }

        public int ContactMsgSend
        {
            get { return m_ContactMsgSend; }
            set { m_ContactMsgSend = value; }
        }
        public int ContactMsgReceived
        {
            get { return m_ContactMsgReceived; }
            set { m_ContactMsgReceived = value; }
        }
        public bool IsDialingFinished
        {
            get { return _IsDialingFinished; }
            set { _IsDialingFinished = value; }
        }
        public bool EnqueuedCallback
        {
            get { return m_EnqueuedCallback; }
            set { m_EnqueuedCallback = value; }
        }

        public TimeSpan SetupDuration
        {
            get { return _SetupDuration; }
            set { _SetupDuration = value; }
        }
        public DateTime SetupStart
        {
            get { return _SetupStart; }
            set { _SetupStart = value; }
        }
        public TimeSpan ComDuration
        {
            get { return _ComDuration; }
            set { _ComDuration = value; }
        }
        public DateTime ComStartTime
        {
            get { return _ComStartTime; }
            set { _ComStartTime = value; }
        }

        /// <summary>
        /// Mutable through this setter although the backing field is initialised to one second.
        /// </summary>
        public TimeSpan EnQueueTime
        {
            get { return c_EnQueueTime; }
            set { c_EnQueueTime = value; }
        }
        public ContactGlobalInformation Parameters
        {
            get { return m_Parameters; }
            set { m_Parameters = value; }
        }
        public ListItems<ContactState> ContactStateList
        {
            get
            {
                return m_ContactStateList;
            }
            set
            {
                m_ContactStateList = value;
            }
        }
        public ContactQualification ContactQualification
        {
            get
            {
                return _ContactQualification;
            }
            set
            {
                _ContactQualification = value;
            }
        }
        public SortedList<string, db_Topic> TopicList
        {
            get
            {
                return m_TopicList;
            }
            set
            {
                m_TopicList = value;
            }
        }
        public List<db_Overflow> OverflowList
        {
            get
            {
                return m_OverflowList;
            }
            set
            {
                m_OverflowList = value;
            }
        }
        public List<ContactIvrInformation> HistoryIvrList
        {
            get
            {
                return m_HistoryIvrList;
            }
            set
            {
                m_HistoryIvrList = value;
            }
        }
        public Dictionary<string, ContactIvrInformation> CurrentIvrList
        {
            get
            {
                return m_CurrentIvrList;
            }
            set
            {
                m_CurrentIvrList = value;
            }
        }
        public List<ContactQueueInformation> HistoryQueueList
        {
            get
            {
                return m_HistoryQueueList;
            }
            set
            {
                m_HistoryQueueList = value;
            }
        }
        public Dictionary<string, ContactQueueInformation> CurrentQueueList
        {
            get
            {
                return m_CurrentQueueList;
            }
            set
            {
                m_CurrentQueueList = value;
            }
        }
        public List<ContactAgentActionList> HistoryAgentList
        {
            get
            {
                return m_HistoryAgentList;
            }
            set
            {
                m_HistoryAgentList = value;
            }
        }
        public Dictionary<string, ContactAgentActionList> CurrentAgentList
        {
            get
            {
                return m_CurrentAgentList;
            }
            set
            {
                m_CurrentAgentList = value;
            }
        }

        public List<ContactConsultItem> CurrentConsultList
        {
            get
            {
                return m_CurrentConsultList;
            }
            set
            {
                m_CurrentConsultList = value;
            }
        }
        public List<ContactConsultItem> HistoryConsultList
        {
            get
            {
                return m_HistoryConsultList;
            }
            set
            {
                m_HistoryConsultList = value;
            }
        }
        public RelationshipItem IsRelatedTo
        {
            get
            {
                return _IsRelatedTo;
            }
            set
            {
                _IsRelatedTo = value;
            }
        }

        public bool IsDisconnected
        {
            get { return m_Disconnected; }
            set { m_Disconnected = value; }
        }
        public bool IsConnected
        {
            get
            {
                return m_Connected;
            }
            set
            {
                m_Connected = value;
            }
        }
        public long CurrentEventId
        {
            get
            {
                return m_CurrentEventId;
            }
            set
            {
                m_CurrentEventId = value;
            }
        }
        /// <summary>
        /// Counts agents still in the current-agent dictionary whose current action is Wrapup; an
        /// empty dictionary gives 0, and agents already moved to history are not counted.
        /// </summary>
        public int CountAgentOnWrapup
        {
            get
            {
                int count = 0;
                foreach (ContactAgentActionList item in m_CurrentAgentList.Values)
                {
                    if (item.Current.Value == AgentContactAction.Wrapup)
                        count++;
                }
                return count;
            }
        }

        public bool IsQualified
        {
            get
            {
                return _IsQualified;
            }
            set
            {
                _IsQualified = value;
            }
        }
        public bool IsClosed
        {
            get
            {
                return _IsClosed;
            }
            set
            {
                _IsClosed = value;
            }
        }

        public bool IsTransferd
        {
            get
            {
                return _IsTransferd;
            }
            set
            {
                _IsTransferd = value;
            }
        }
        public bool IsOnHold
        {
            get
            {
                return _IsOnHold;
            }
            set
            {
                _IsOnHold = value;
            }
        }
        public bool IsIvrPositive
        {
            get
            {
                return _IsIvrPositive;
            }
            set
            {
                _IsIvrPositive = value;
            }
        }

        /// <summary>
        /// True as soon as any finished queue entry has a positive duration, stopping at the first
        /// one; an empty queue history or all-zero durations give false.
        /// </summary>
        public bool sWaitInQueue
        {
            get
            {
                bool wait = false;
                for (int i = 0; i < m_HistoryQueueList.Count; i++)
                {
                    if (m_HistoryQueueList[i].Duration > TimeSpan.Zero)
                    {
                        wait = true;
                        break;
                    }
                }
                return wait;
            }
        }
        public long RecordingMarker
        {
            get
            {
                return _RecordingMarker;
            }
            set
            {
                _RecordingMarker = value;
            }
        }

        public ZalriRex.Data.Reaction ClosingReaction
        {
            get
            {
                return _ClosingReaction;
            }
            set
            {
                _ClosingReaction = value;
            }
        }

        public string ClosingReactionValue
        {
            get
            {
                return _ClosingReactionValue;
            }
            set
            {
                _ClosingReactionValue = value;
            }
        }

        /// <summary>
        /// Sums durations of SystemProcessing entries in the state history only; with no such
        /// entries the result is TimeSpan.Zero.
        /// </summary>
        public TimeSpan TimeContactStateSystemProcessing
        {
            get
            {
                TimeSpan count = new TimeSpan();
                foreach (ItemDescription<ContactState> item in m_ContactStateList.History)
                {
                    if (item.Value == ContactState.SystemProcessing)
                        count += item.Duration;
                }
                return count;
            }
        }
        /// <summary>
        /// Two sources give this total: state history counts both ProcessingIVR and
        /// SecondaryProcessing, while the IVR history adds every entry's duration, so the two modes
        /// may differ for the same contact.
        /// </summary>
        public TimeSpan GetTimeIvr(bool useContactStates)
        {
            TimeSpan count = new TimeSpan();
            if (useContactStates)
            {
                foreach (ItemDescription<ContactState> item in m_ContactStateList.History)
                {
                    if (item.Value == ContactState.ProcessingIVR || item.Value == ContactState.SecondaryProcessing)
                        count += item.Duration;
                }
            }
            else
            {
                foreach (ContactIvrInformation item in m_HistoryIvrList)
                    count += item.Duration;
            }
            return count;
        }
        /// <summary>
        /// With contact states only InQueue entries count; otherwise every finished queue entry is
        /// added, whatever its contents.
        /// </summary>
        public TimeSpan GetTimeQueue(bool useContactStates)
        {
            TimeSpan count = new TimeSpan();
            if (useContactStates)
            {
                foreach (ItemDescription<ContactState> item in m_ContactStateList.History)
                {
                    if (item.Value == ContactState.InQueue)
                        count += item.Duration;
                }
            }
            else
            {
                foreach (ContactQueueInformation item in m_HistoryQueueList)
                {
                    count += item.Duration;
                }
            }
            return count;

        }
        /// <summary>
        /// The agent branch counts Qualified plus CallHolded actions, so hold time is inside online
        /// time there; e.g. 60 s qualified and 15 s holded give 75 s. The state branch counts
        /// AgentConnected entries only.
        /// </summary>
        public TimeSpan GetTimeOnline(bool useContactStates)
        {
            TimeSpan count = new TimeSpan();
            if (useContactStates)
            {
                foreach (ItemDescription<ContactState> item in m_ContactStateList.History)
                {
                    if (item.Value == ContactState.AgentConnected)
                        count += item.Duration;
                }
            }
            else
            {
                // Only agent lists already moved to m_HistoryAgentList are summed; agents still in
                // the current dictionary add nothing.
                foreach (ContactAgentActionList item in m_HistoryAgentList)
                {
                    foreach (ContactAgentActionItem current in item.History)
                    {
                        if (current.Value == AgentContactAction.Qualified)
                            count += current.Duration;

                        if (current.Value == AgentContactAction.CallHolded)
                            count += current.Duration;
                    }
                }
            }
            return count;
        }
        /// <summary>
        /// Agent branch sums Wrapup actions across every finished agent list, so two agents each
        /// wrapping up for 30 s give 60 s.
        /// </summary>
        public TimeSpan GetTimeWrapup(bool useContactStates)
        {
            TimeSpan count = new TimeSpan();
            if (useContactStates)
            {
                foreach (ItemDescription<ContactState> item in m_ContactStateList.History)
                {
                    if (item.Value == ContactState.AgentWrapup)
                        count += item.Duration;
                }
            }
            else
            {
                foreach (ContactAgentActionList item in m_HistoryAgentList)
                {
                    foreach (ContactAgentActionItem current in item.History)
                    {
                        if (current.Value == AgentContactAction.Wrapup)
                            count += current.Duration;
                    }
                }
            }
            return count;
        }
        /// <summary>
        /// Counts AgentPreview state entries, or PreviewContect agent actions from the finished
        /// agent lists.
        /// </summary>
        public TimeSpan GetTimePreview(bool useContactStates)
        {
            TimeSpan count = new TimeSpan();
            if (useContactStates)
            {
                foreach (ItemDescription<ContactState> item in m_ContactStateList.History)
                {
                    if (item.Value == ContactState.AgentPreview)
                        count += item.Duration;
                }
            }
            else
            {
                foreach (ContactAgentActionList item in m_HistoryAgentList)
                {
                    foreach (ContactAgentActionItem current in item.History)
                    {
                        if (current.Value == AgentContactAction.PreviewContect)
                            count += current.Duration;
                    }
                }
            }
            return count;
        }
        /// <summary>
        /// Agent branch counts CallHolded actions, the same ones GetTimeOnline also adds into its
        /// total.
        /// </summary>
        public TimeSpan GetTimeOnHold(bool useContactStates)
        {
            TimeSpan count = new TimeSpan();
            if (useContactStates)
            {
                foreach (ItemDescription<ContactState> item in m_ContactStateList.History)
                {
                    if (item.Value == ContactState.ContactOnHold)
                        count += item.Duration;
                }
            }
            else
            {
                foreach (ContactAgentActionList item in m_HistoryAgentList)
                {
                    foreach (ContactAgentActionItem current in item.History)
                    {
                        if (current.Value == AgentContactAction.CallHolded)
                            count += current.Duration;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Plain stored value; nothing in this class computes or accumulates it from m_ActiveInfo.
        /// </summary>
        public TimeSpan TimeActive
        {
            get
            {
                return m_TimeActive;
            }
            set
            {
                m_TimeActive = value;
            }
        }

        /// <summary>
        /// Same sum as GetTimeOnHold(true): ContactOnHold durations from the state history.
        /// </summary>
        public TimeSpan GetTimeHold()
        {
            TimeSpan count = new TimeSpan();
            foreach (ItemDescription<ContactState> item in m_ContactStateList.History)
            {
                if (item.Value == ContactState.ContactOnHold)
                    count += item.Duration;
            }
            return count;
        }
        /// <summary>
        /// Sums OutboundCall actions from finished agent lists only; agents still current
        /// contribute nothing.
        /// </summary>
        public TimeSpan TimeAgentDialing
        {
            get
            {
                TimeSpan count = new TimeSpan();
                foreach (ContactAgentActionList item in m_HistoryAgentList)
                {
                    foreach (ContactAgentActionItem current in item.History)
                    {
                        if (current.Value == AgentContactAction.OutboundCall)
                            count += current.Duration;
                    }
                }
                return count;
            }
        }
        /// <summary>
        /// Start is the StartTime of the last Terminated entry in history and end the last
        /// Completed one, which the current item overrides when it is Completed; e.g. Terminated at
        /// 100 s and a current Completed at 250 s give 150 s.
        /// </summary>
        public TimeSpan TimeTotalContact
        {
            get
            {
                DateTime startTime = new DateTime();
                DateTime endTime = new DateTime();

                foreach (ItemDescription<ContactState> item in m_ContactStateList.History)
                {
                    if (item.Value == ContactState.Terminated)
                        startTime = item.StartTime;
                    if (item.Value == ContactState.Completed)
                        endTime = item.StartTime;
                }
                // Checked apart from the loop because the latest state sits in Current; without
                // this, a contact that just completed would take an older Completed time or none.
                if (m_ContactStateList.Current.Value == ContactState.Completed)
                    endTime = m_ContactStateList.Current.StartTime;

                // If no Terminated or Completed entry was found, that side stays
                // DateTime.MinValue, so the result is measured from that value and can be very
                // large or negative.
                return endTime.Subtract(startTime);
            }
        }

        #endregion
        #region publics 

        /// <summary>
        /// Passes the transition straight to the state list and returns its ValueChange result
        /// unchanged.
        /// </summary>
        internal bool SetContactState(ContactState state, DateTime start, TimeSpan duration)
        {
            return (m_ContactStateList.ValueChange(state, start, duration));
        }
        internal bool SetAgentContactAction(string agentId, AgentContactAction action, DateTime start, TimeSpan duration)
        {
            // The indexer throws KeyNotFoundException when agentId is not in m_CurrentAgentList,
            // so the agent's action list must be added before the first call.
            return m_CurrentAgentList[agentId].ValueChange(action, start, duration);
        }

        /// <summary>
        /// Ends the agent's part in the contact: the last action (Disconnected) goes into the
        /// agent's action list, which the caller then moves to the history.
        /// </summary>
        internal bool RemoveAgent(string agentId, AgentContactAction action, DateTime start, TimeSpan timeZone)
        {
            // The timeZone argument is forwarded in the duration position of
            // SetAgentContactAction, and the dictionary entry is left in place here.
            return SetAgentContactAction(agentId, action, start, timeZone);
        }

        /// <summary>
        /// No agent is active on the contact any more (the agent logged out).
        /// </summary>
        internal void ClearActive()
        {
            // Removes every agent's entry, so afterwards GetActive returns false and
            // GetActiveStartTime returns DateTime.MaxValue for all agents.
            m_ActiveInfo.Clear();
        }
        #endregion
        #region privates 
        /// <summary>
        /// Replaces each collection with a new empty instance, discarding any previous contents;
        /// flags, counters, times and m_ActiveInfo keep their values, so calling it again resets
        /// only the collections.
        /// </summary>
        internal void Init()
        {
            m_Parameters = new ContactGlobalInformation();
            _ContactQualification = new ContactQualification();
            m_TopicList = new SortedList<string, db_Topic>();
            m_OverflowList = new List<db_Overflow>();
            m_HistoryIvrList = new List<ContactIvrInformation>();
            m_CurrentIvrList = new Dictionary<string, ContactIvrInformation>();
            m_HistoryQueueList = new List<ContactQueueInformation>();
            m_CurrentQueueList = new Dictionary<string, ContactQueueInformation>();
            m_HistoryAgentList = new List<ContactAgentActionList>();
            m_CurrentAgentList = new Dictionary<string, ContactAgentActionList>();
            m_CurrentConsultList = new List<ContactConsultItem>();
            m_HistoryConsultList = new List<ContactConsultItem>();

            // The state list is built last; any reader of ContactStateList before Init would see
            // null.
            m_ContactStateList = new ListItems<ContactState>();

        }

        #endregion
    }
}
