/*
 * Holds the real-time supervision snapshot of one agent: state and waiting histories, current
 * contacts, per-media state, supervisor lists, softphone network figures and custom counters. The
 * constructor calls InnerInit, which creates the collections and seeds the three media entries
 * that the Pub_ getters index directly. Properties tagged DispatcherSerializableField expose
 * strings and numbers computed from those structures. Many setters and the supervisor add/remove
 * helpers also set the inherited Update flag. Peak properties reset when read, so each read
 * returns the maximum since the previous read, and after binary deserialization the OnDeserialized
 * hook recreates any null supervisor list.
 */
using System;
using System.Collections.Generic;
using ZalriRex.Data;
using ZalriRex.Configuration;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Specialized;
using ZalriRex.Supervision;

namespace ZalriRex.Statistics
{
	/// <summary>
	/// Marked for binary serialization and for the dispatcher attribute, whose KeyName is kept
	/// exactly as written.
	/// </summary>
	[Serializable]
    [DispatcherSerializable(KeyName = "@@RealTime")]
    public class AgentDescription : SupervisionBaseClass
	{
        /// <summary>
        /// Replacing this list through the setter does not set Update, unlike the supervisor list
        /// setters further down.
        /// </summary>
        List<AgentSoftphoneNetworkInfo> m_SoftphoneStats = new List<AgentSoftphoneNetworkInfo>();
        public List<AgentSoftphoneNetworkInfo> SoftphoneStats
        {
            get { return m_SoftphoneStats; }
            set { m_SoftphoneStats = value; }
        }
		#region Public Var

		#region public int LastOnlineAction
		int m_LastOnlineAction;
		public int LastOnlineAction
		{ get {return m_LastOnlineAction;} set { m_LastOnlineAction=value;} }
		#endregion

        /// <summary>
        /// InnerInit creates this helper with its Id set to the agent id passed to the constructor.
        /// </summary>
        public AgtCounterHelper AgtCounterHelper { get; set; }

		#region public StringCollection	ReadyQueues
		/// <summary>
		/// The field initializer gives an empty collection, and InnerInit replaces it with a fresh
		/// one during construction; the same holds for ReadyInbound and ReadyTeams.
		/// </summary>
		StringCollection m_ReadyQueues = new StringCollection();
		public StringCollection	ReadyQueues
		{
			get {return m_ReadyQueues;}
			set {m_ReadyQueues = value;}
		}
		#endregion

		#region public StringCollection	ReadyInbound
		StringCollection m_ReadyInbound = new StringCollection();
		public StringCollection	ReadyInbound
		{
			get {return m_ReadyInbound;}
			set { m_ReadyInbound = value;}
		}
		#endregion

		#region public StringCollection	ReadyTeams
		StringCollection m_ReadyTeams = new StringCollection();
		public StringCollection	ReadyTeams
		{
			get {return m_ReadyTeams;}
			set {m_ReadyTeams = value;}
		}
		#endregion

		/// <summary>
		/// These two are filled only by their field initializers; InnerInit does not recreate them
		/// and no property exposes them here.
		/// </summary>
		StringCollection m_ReadyOutbound = new StringCollection();
		StringCollection m_ReadyCampaigns = new StringCollection();

		#region public ConfigParameters.StateInfoDisplay DisplayPauseState
		/// <summary>
		/// Chooses how Pub_CurrentAgentStateValue renders the Paused state; StateOnly keeps just
		/// the state name.
		/// </summary>
		ConfigParameters.StateInfoDisplay m_DisplayPauseState = ConfigParameters.StateInfoDisplay.StateOnly;
		public ConfigParameters.StateInfoDisplay DisplayPauseState
		{
			get {return m_DisplayPauseState;}
			set {m_DisplayPauseState=value;}
		}
		#endregion

		#region public ConfigParameters.StateInfoDisplay DisplayWaitingState
		/// <summary>
		/// Chooses how Pub_CurrentAgentStateValue renders WaitingForAction; it takes effect only
		/// while CurrentWaitingId is non-empty.
		/// </summary>
		ConfigParameters.StateInfoDisplay m_DisplayWaitingState = ConfigParameters.StateInfoDisplay.StateOnly;
		public ConfigParameters.StateInfoDisplay DisplayWaitingState
		{
			get {return m_DisplayWaitingState;}
			set {m_DisplayWaitingState=value;}
		}
		#endregion

        /// <summary>
        /// Null until assigned from outside; each PerQue* getter returns 0 while it is null.
        /// </summary>
        Queue _PersonnelQueue = null;
        public Queue PersonnelQueue
        {
            get { return _PersonnelQueue; }
            set { _PersonnelQueue = value; }
        }
		#endregion

        #region Private Var
        Production _Production;

        public Production Production
        {
            get { return _Production; }
            set { _Production = value; }
        }
		/// <summary>
		/// Set by InnerInit; the Pub_CurrentAgentState* getters dereference its Current entry, so
		/// they need it non-null.
		/// </summary>
		ListAgentState m_AgentStateList;
		public ListAgentState AgentStateList
		{
			get {return m_AgentStateList;}
			set {m_AgentStateList = value;}
		}

		ListAgentWaiting m_AgentWaitingList;
		public ListAgentWaiting AgentWaitingList
		{
			get {return m_AgentWaitingList;}
			set {m_AgentWaitingList = value;}
		}

		/// <summary>
		/// Keyed by a string and kept sorted by key, so the contact getters below walk contacts in
		/// key order.
		/// </summary>
		SortedList<string, ContactDescription> m_CurrentContacts;
		public SortedList<string, ContactDescription> CurrentContacts
		{
			get {return m_CurrentContacts;}
			set {m_CurrentContacts = value;}
		}

		AgentSupervisionHistory m_SupervisionHistory;
		public AgentSupervisionHistory SupervisionHistory
		{
			get {return m_SupervisionHistory;}
			set {m_SupervisionHistory = value;}
		}

		AgentGlobalInformation m_Parameters;
		public AgentGlobalInformation Parameters
		{
			get {return m_Parameters;}
			set {m_Parameters = value;}
		}

		/// <summary>
		/// InnerInit seeds exactly Voice, Chat and EMail; the Pub_CurrentContactType* getters index
		/// by key, so a list replaced through the setter without one of these keys makes those
		/// getters throw.
		/// </summary>
		SortedList<MediaType, AgentStateMediaItem> m_ContactTypeState;
		public SortedList<MediaType, AgentStateMediaItem> ContactTypeState
		{
			get {return m_ContactTypeState;}
			set {m_ContactTypeState = value;}
		}
		
		bool m_DeleteAgent = false;
		public bool DeleteAgent
		{
			get {return m_DeleteAgent;}
			set {m_DeleteAgent = value;}
		}
		/// <summary>
		/// Defaults to 3600; this class only stores the value.
		/// </summary>
		int m_HistoryLength = 3600;
		public int HistoryLength
		{
			get {return m_HistoryLength;}
			set {m_HistoryLength = value;}
		}
		/// <summary>
		/// -1 until an event id is assigned.
		/// </summary>
		long m_CurrentEventId = -1;
		public long CurrentEventId
		{
			get {return m_CurrentEventId;}
			set {m_CurrentEventId = value;}
		}
		/// <summary>
		/// While empty, the WaitingForAction branch of Pub_CurrentAgentStateValue keeps the plain
		/// state name.
		/// </summary>
		string m_CurrentWaitingId = String.Empty;
		public string CurrentWaitingId
		{
			get {return m_CurrentWaitingId;}
			set {m_CurrentWaitingId = value;}
		}

		string m_CurrentWaitingDescription = String.Empty;
		public string CurrentWaitingDescription
		{
			get {return m_CurrentWaitingDescription;}
			set {m_CurrentWaitingDescription = value;}
		}

		#endregion

		#region Public Method
		#region Public Fileds

		#region public int Pub_CurrentAgentStateIndex
        [DispatcherSerializableField()]
		public int Pub_CurrentAgentStateIndex
		{
			// Exposes the current state enum as its underlying integer.
			get {return (int)m_AgentStateList.Current.Value;}
		}
		#endregion

		#region public string Pub_CurrentAgentStateValue
        [DispatcherSerializableField()]
        public string Pub_CurrentAgentStateValue
		{
			get {
				// Starts from the enum name; the two branches below replace it only when extra
				// detail is present.
				string CurrentState = m_AgentStateList.Current.Value.ToString();

				// The pause detail is used only when Parameters.CurrentPauseId is non-empty.
				// Example: Paused with display All and pause description "Lunch" yields "Paused
				// (Lunch)", and InfoOnly yields "Lunch".
				if (m_AgentStateList.Current.Value == AgentStates.Paused)
				{
					if(!string.IsNullOrEmpty(m_Parameters.CurrentPauseId))
					{
						switch(m_DisplayPauseState)
						{
							case ConfigParameters.StateInfoDisplay.StateOnly:
								CurrentState = m_AgentStateList.Current.Value.ToString();
								break;
							case ConfigParameters.StateInfoDisplay.InfoOnly:
								CurrentState = this.Parameters.CurrentPauseDescription;
								break;
							case ConfigParameters.StateInfoDisplay.All:
								CurrentState = m_AgentStateList.Current.Value.ToString() + " (" + this.Parameters.CurrentPauseDescription + ")";
								break;
							default:
								CurrentState = m_AgentStateList.Current.Value.ToString();
								break;
						}
					}
				}

				// Unlike the pause branch, this one reads this object's own waiting id and
				// description rather than Parameters. Example: display All with description "Wrap"
				// yields "WaitingForAction (Wrap)".
				if (m_AgentStateList.Current.Value == AgentStates.WaitingForAction)
				{
					if(!string.IsNullOrEmpty(m_CurrentWaitingId))
					{
						switch(m_DisplayWaitingState)
						{
							case ConfigParameters.StateInfoDisplay.StateOnly:
								CurrentState = m_AgentStateList.Current.Value.ToString();
								break;
							case ConfigParameters.StateInfoDisplay.InfoOnly:
								CurrentState = m_CurrentWaitingDescription;
								break;
							case ConfigParameters.StateInfoDisplay.All:
								CurrentState = m_AgentStateList.Current.Value.ToString() + " (" + m_CurrentWaitingDescription + ")";
								break;
							default:
								CurrentState = m_AgentStateList.Current.Value.ToString();
								break;
						}
					}
				}
								
				return CurrentState;
			}
		}
		#endregion

		#region public DateTime Pub_CurrentAgentStateStartTime
        [DispatcherSerializableField()]
        public DateTime Pub_CurrentAgentStateStartTime
		{
			// Start time of the entry that is current in the state list.
			get {return m_AgentStateList.Current.StartTime;}
		}
		#endregion

		#region public string Pub_CurrentContactTypeVoiceState
        [DispatcherSerializableField()]
        public string Pub_CurrentContactTypeVoiceState
		{
			// Index throws if the Voice entry is missing; InnerInit always adds it, as it does
			// Chat and EMail.
			get {return m_ContactTypeState[MediaType.Voice].AgentMediaState.ToString();}
		}
		#endregion

		#region public string Pub_CurrentContactTypeVoiceAvailable
        [DispatcherSerializableField()]
        public string Pub_CurrentContactTypeVoiceAvailable
		{
			get {return m_ContactTypeState[MediaType.Voice].Available.ToString();}
		}
		#endregion

		#region public string Pub_CurrentContactTypeChatState
        [DispatcherSerializableField()]
        public string Pub_CurrentContactTypeChatState
		{
			get {return m_ContactTypeState[MediaType.Chat].AgentMediaState.ToString();}
		}
		#endregion

		#region public string Pub_CurrentContactTypeChatAvailable
        [DispatcherSerializableField()]
        public string Pub_CurrentContactTypeChatAvailable
		{
			get {return m_ContactTypeState[MediaType.Chat].Available.ToString();}
		}
		#endregion

		#region public string Pub_CurrentContactTypeEMailState
        [DispatcherSerializableField()]
        public string Pub_CurrentContactTypeEMailState
		{
			get {return m_ContactTypeState[MediaType.EMail].AgentMediaState.ToString();}
		}
		#endregion

		#region public string Pub_CurrentContactTypeEMailAvailable
        [DispatcherSerializableField()]
        public string Pub_CurrentContactTypeEMailAvailable
		{
			get {return m_ContactTypeState[MediaType.EMail].Available.ToString();}
		}
		#endregion

		#region public string Pub_CurrentAgentContactList
        [DispatcherSerializableField()]
        public string Pub_CurrentAgentContactList
		{
			get 
			{
				// Joins one "ID x Type y Act z" entry per contact with ", " in key order. Example:
				// two contacts give "ID 5 Type Voice Act 2, ID 9 Type Chat Act 3", and no contacts
				// give an empty string.
				string contactList = string.Empty;
				foreach(string key in m_CurrentContacts.Keys)
				{
					if(contactList == String.Empty)
					{
						contactList = string.Format("ID {0} Type {1} Act {2}", m_CurrentContacts[key].Parameters.ContactId,  m_CurrentContacts[key].Parameters.ContactTypeDescription, m_CurrentContacts[key].Parameters.ActivityId);
					}
					else
					{
						contactList = contactList + ", " + string.Format("ID {0} Type {1} Act {2}", m_CurrentContacts[key].Parameters.ContactId,  m_CurrentContacts[key].Parameters.ContactTypeDescription, m_CurrentContacts[key].Parameters.ActivityId);
					}
				}
				return contactList;
			}
		}
		#endregion

        #region public string Pub_ActiveVoiceContact
        [DispatcherSerializableField()]
        public string Pub_ActiveVoiceContact
        {
            get
            {
                string ActiveCallById = "";

                // Returns the first voice contact in key order whose current contact state is
                // Active; an empty string means none matched.
                foreach (string key in m_CurrentContacts.Keys)
                {
                    if (m_CurrentContacts[key].Parameters.ContactType == MediaType.Voice)
                    {
                        if (m_CurrentContacts[key].ContactStateList.Current.Value == ContactState.Active)
                        {
                            ActiveCallById = string.Format("ID {0} Type {1} Act {2}", m_CurrentContacts[key].Parameters.ContactId, m_CurrentContacts[key].Parameters.ContactTypeDescription, m_CurrentContacts[key].Parameters.ActivityId);
                            return ActiveCallById;
                        }
                    }
                }
                return ActiveCallById;
            }
        }
        #endregion

		#region Current Agent Detail

        [DispatcherSerializableField()]
        public int PerQueWaiting
        {
            get { 
                    // Waiting is read from the queue's real-time data, while the next three
                    // getters read its history.
                    return (_PersonnelQueue == null ? 0 : _PersonnelQueue.RealTime.Waiting); }
        }

        [DispatcherSerializableField()]
        public int PerQueAbandoned
        {
            get { 
                    return (_PersonnelQueue == null ? 0 : _PersonnelQueue.History.Abandoned); }
        }

        [DispatcherSerializableField()]
        public int PerQueProcessed
        {
            get { 
                return (_PersonnelQueue == null ? 0 : _PersonnelQueue.History.Processed); }
        }

        [DispatcherSerializableField()]
        public int PerQueEnQueue
        {
            get { 
                    return (_PersonnelQueue == null ? 0 : _PersonnelQueue.History.Received); }
        }

		/// <summary>
		/// Current values; each setter below also raises the matching peak field when the new value
		/// is higher.
		/// </summary>
		int m_AlertLevel = 0;
		int m_NumericCustom1 = 0;
		int m_NumericCustom2 = 0;
		int m_NumericCustom3 = 0;
		int m_NumericCustom4 = 0;
		int m_NumericCustom5 = 0;
		int m_NumericCustom6 = 0;
		int m_NumericCustom7 = 0;
		int m_NumericCustom8 = 0;
		int m_NumericCustom9 = 0;
		int m_NumericCustom10 = 0;

		[DispatcherSerializableField()]
		public int AlertLevel
		{
			get { return m_AlertLevel; }
			set
			{
				m_AlertLevel = value;
				// Peaks only rise here; they fall only when the Peak getter is read.
				if (m_PeakAlertLevel < value) m_PeakAlertLevel = value;
			}
		}

		[DispatcherSerializableField()]
		public int NumericCustom1
		{
			get { return m_NumericCustom1; }
			set
			{
				m_NumericCustom1 = value;
				if (m_PeakNumericCustom1 < value) m_PeakNumericCustom1 = value;
			}
		}

		[DispatcherSerializableField()]
		public int NumericCustom2
		{
			get { return m_NumericCustom2; }
			set
			{
				m_NumericCustom2 = value;
				if (m_PeakNumericCustom2 < value) m_PeakNumericCustom2 = value;
			}
		}

		[DispatcherSerializableField()]
		public int NumericCustom3
		{
			get { return m_NumericCustom3; }
			set
			{
				m_NumericCustom3 = value;
				if (m_PeakNumericCustom3 < value) m_PeakNumericCustom3 = value;
			}
		}

		[DispatcherSerializableField()]
		public int NumericCustom4
		{
			get { return m_NumericCustom4; }
			set
			{
				m_NumericCustom4 = value;
				if (m_PeakNumericCustom4 < value) m_PeakNumericCustom4 = value;
			}
		}

		[DispatcherSerializableField()]
		public int NumericCustom5
		{
			get { return m_NumericCustom5; }
			set
			{
				m_NumericCustom5 = value;
				if (m_PeakNumericCustom5 < value) m_PeakNumericCustom5 = value;
			}
		}

		[DispatcherSerializableField()]
		public int NumericCustom6
		{
			get { return m_NumericCustom6; }
			set
			{
				m_NumericCustom6 = value;
				if (m_PeakNumericCustom6 < value) m_PeakNumericCustom6 = value;
			}
		}

		[DispatcherSerializableField()]
		public int NumericCustom7
		{
			get { return m_NumericCustom7; }
			set
			{
				m_NumericCustom7 = value;
				if (m_PeakNumericCustom7 < value) m_PeakNumericCustom7 = value;
			}
		}

		[DispatcherSerializableField()]
		public int NumericCustom8
		{
			get { return m_NumericCustom8; }
			set
			{
				m_NumericCustom8 = value;
				if (m_PeakNumericCustom8 < value) m_PeakNumericCustom8 = value;
			}
		}

		[DispatcherSerializableField()]
		public int NumericCustom9
		{
			get { return m_NumericCustom9; }
			set
			{
				m_NumericCustom9 = value;
				if (m_PeakNumericCustom9 < value) m_PeakNumericCustom9 = value;
			}
		}

		[DispatcherSerializableField()]
		public int NumericCustom10
		{
			get { return m_NumericCustom10; }
			set
			{
				m_NumericCustom10 = value;
				if (m_PeakNumericCustom10 < value) m_PeakNumericCustom10 = value;
			}
		}

		#endregion

		#region peaks

		/// <summary>
		/// Running maxima since the last read of the matching Peak property.
		/// </summary>
		int m_PeakAlertLevel = 0;
		int m_PeakNumericCustom1 = 0;
		int m_PeakNumericCustom2 = 0;
		int m_PeakNumericCustom3 = 0;
		int m_PeakNumericCustom4 = 0;
		int m_PeakNumericCustom5 = 0;
		int m_PeakNumericCustom6 = 0;
		int m_PeakNumericCustom7 = 0;
		int m_PeakNumericCustom8 = 0;
		int m_PeakNumericCustom9 = 0;
		int m_PeakNumericCustom10 = 0;

		[DispatcherSerializableField(PeakValue=true)]
		public int PeakAlertLevel
		{ 
			get
			{
				// Read-and-reset: returns the stored peak, then restarts it from the current
				// value. Example: AlertLevel set to 5 then 2 gives a first read of 5 and a second
				// read of 2, unless a higher value is set between them.
				int retval = m_PeakAlertLevel;
				m_PeakAlertLevel = m_AlertLevel;
				return retval;
			}
		}

		[DispatcherSerializableField(PeakValue=true)]
		public int PeakNumericCustom1
		{ 
			get
			{
				// Same read-and-reset pattern as PeakAlertLevel, repeated for each custom counter
				// below.
				int retval = m_PeakNumericCustom1;
				m_PeakNumericCustom1 = m_NumericCustom1;
				return retval;
			}
		}

		[DispatcherSerializableField(PeakValue=true)]
		public int PeakNumericCustom2
		{ 
			get
			{
				int retval = m_PeakNumericCustom2;
				m_PeakNumericCustom2 = m_NumericCustom2;
				return retval;
			}
		}

		[DispatcherSerializableField(PeakValue=true)]
		public int PeakNumericCustom3
		{ 
			get
			{
				int retval = m_PeakNumericCustom3;
				m_PeakNumericCustom3 = m_NumericCustom3;
				return retval;
			}
		}

		[DispatcherSerializableField(PeakValue=true)]
		public int PeakNumericCustom4
		{ 
			get
			{
				int retval = m_PeakNumericCustom4;
				m_PeakNumericCustom4 = m_NumericCustom4;
				return retval;
			}
		}

		[DispatcherSerializableField(PeakValue=true)]
		public int PeakNumericCustom5
		{ 
			get
			{
				int retval = m_PeakNumericCustom5;
				m_PeakNumericCustom5 = m_NumericCustom5;
				return retval;
			}
		}

		[DispatcherSerializableField(PeakValue=true)]
		public int PeakNumericCustom6
		{ 
			get
			{
				int retval = m_PeakNumericCustom6;
				m_PeakNumericCustom6 = m_NumericCustom6;
				return retval;
			}
		}

		[DispatcherSerializableField(PeakValue=true)]
		public int PeakNumericCustom7
		{ 
			get
			{
				int retval = m_PeakNumericCustom7;
				m_PeakNumericCustom7 = m_NumericCustom7;
				return retval;
			}
		}

		[DispatcherSerializableField(PeakValue=true)]
		public int PeakNumericCustom8
		{ 
			get
			{
				int retval = m_PeakNumericCustom8;
				m_PeakNumericCustom8 = m_NumericCustom8;
				return retval;
			}
		}

		[DispatcherSerializableField(PeakValue=true)]
		public int PeakNumericCustom9
		{ 
			get
			{
				int retval = m_PeakNumericCustom9;
				m_PeakNumericCustom9 = m_NumericCustom9;
				return retval;
			}
		}

		[DispatcherSerializableField(PeakValue=true)]
		public int PeakNumericCustom10
		{ 
			get
			{
				int retval = m_PeakNumericCustom10;
				m_PeakNumericCustom10 = m_NumericCustom10;
				return retval;
			}
		}

		#endregion

    	#endregion

		#region public List<string> MonitoringSupervisors
		/// <summary>
		/// Replacing the list through the setter marks the object for Update, as the Add and Remove
		/// helpers do.
		/// </summary>
		List<string> m_MonitoringSupervisors = new List<string>();
		[DispatcherSerializableField()]
		public List<string> MonitoringSupervisors
		{ get {return m_MonitoringSupervisors;} set { m_MonitoringSupervisors = value; Update = true; } }
		#endregion

		#region public bool IsRecording
		List<string> m_RecordingSupervisors = new List<string>();
		[DispatcherSerializableField()]
		public List<string> RecordingSupervisors
		{ get {return m_RecordingSupervisors;} set { m_RecordingSupervisors = value; Update = true; } }

		[DispatcherSerializableField()]
		public bool IsRecording
		{
			get 
			{
				// Reports the recording flag of the first active voice contact in key order; it
				// does not look at RecordingSupervisors, and it returns false when no voice
				// contact is active.
				foreach (string key in m_CurrentContacts.Keys)
				{
					if (m_CurrentContacts[key].Parameters.ContactType == MediaType.Voice)
					{
						if (m_CurrentContacts[key].ContactStateList.Current.Value == ContactState.Active)
						{
							return m_CurrentContacts[key].IsRecording;
						}
					}
				}
				return false;
			}
        }
		#endregion

		#region public List<string> ViewingSupervisors
		List<string> m_ViewingSupervisors = new List<string>();
		[DispatcherSerializableField()]
		public List<string> ViewingSupervisors
		{ get {return m_ViewingSupervisors;} set { m_ViewingSupervisors = value; Update = true; } }
		#endregion

		#region public List<string> ListeningSupervisors
		List<string> m_ListeningSupervisors = new List<string>();
		[DispatcherSerializableField()]
		public List<string> ListeningSupervisors
		{ get {return m_ListeningSupervisors;} set { m_ListeningSupervisors = value; Update = true; } }
		#endregion

		#region public int ActiveTargetedCallbacks
		int m_ActiveTargetedCallbacks = 0;
        [DispatcherSerializableField()]
        public int ActiveTargetedCallbacks
		{ get {return m_ActiveTargetedCallbacks;} set { m_ActiveTargetedCallbacks = value; Update = true; } }
        #endregion

        #region public int SoftphoneQualityLevel

        /// <summary>
        /// The softphone figures below are plain values; every setter marks the object for Update,
        /// even when the value is unchanged.
        /// </summary>
        int m_SoftphoneQualityLevel = 0;

        [DispatcherSerializableField()]
        public int SoftphoneQualityLevel
        { 
            get { return m_SoftphoneQualityLevel; }
            set { m_SoftphoneQualityLevel = value; Update = true; }
        }

        #endregion

        #region public int SoftphoneAvgInputBitRate

        int m_SoftphoneAvgInputBitRate = 0;

        [DispatcherSerializableField()]
        public int SoftphoneAvgInputBitRate
        {
            get { return m_SoftphoneAvgInputBitRate; }
            set { m_SoftphoneAvgInputBitRate = value; Update = true; }
        }

        #endregion

        #region public int SoftphoneAvgOutputBitRate

        int m_SoftphoneAvgOutputBitRate = 0;

        [DispatcherSerializableField()]
        public int SoftphoneAvgOutputBitRate
        {
            get { return m_SoftphoneAvgOutputBitRate; }
            set { m_SoftphoneAvgOutputBitRate = value; Update = true; }
        }

        #endregion

        #region public int SoftphoneAvgJitter

        int m_SoftphoneAvgJitter = 0;

        [DispatcherSerializableField()]
        public int SoftphoneAvgJitter
        {
            get { return m_SoftphoneAvgJitter; }
            set { m_SoftphoneAvgJitter = value; Update = true; }
        }

        #endregion

        #region public int SoftphoneMaxJitter

        int m_SoftphoneMaxJitter = 0;

        [DispatcherSerializableField()]
        public int SoftphoneMaxJitter
        {
            get { return m_SoftphoneMaxJitter; }
            set { m_SoftphoneMaxJitter = value; Update = true; }
        }

        #endregion

        #region public int SoftphoneAvgLoss

        int m_SoftphoneAvgLoss = 0;

        [DispatcherSerializableField()]
        public int SoftphoneAvgLoss
        {
            get { return m_SoftphoneAvgLoss; }
            set { m_SoftphoneAvgLoss = value; Update = true; }
        }

        #endregion

        #region public int SoftphoneMaxLoss

        int m_SoftphoneMaxLoss = 0;

        [DispatcherSerializableField()]
        public int SoftphoneMaxLoss
        {
            get { return m_SoftphoneMaxLoss; }
            set { m_SoftphoneMaxLoss = value; Update = true; }
        }

        #endregion

        #region public bool SoftphoneIntermediate

        bool m_SoftphoneIntermediate = false;

        [DispatcherSerializableField()]
        public bool SoftphoneIntermediate
        {
            get { return m_SoftphoneIntermediate; }
            set { m_SoftphoneIntermediate = value; Update = true; }
        }

        #endregion


        #region on deserialized
        /// <summary>
        /// After deserialization these lists can be null, so they are recreated empty to keep the
        /// Add and Remove helpers from throwing.
        /// </summary>
        [OnDeserialized()]
        private void InternalSetingStaticVar(StreamingContext contxt)
		{
			if(m_MonitoringSupervisors == null)
				m_MonitoringSupervisors = new List<string>();
			if(m_RecordingSupervisors == null)
				m_RecordingSupervisors = new List<string>();
			if(m_ViewingSupervisors == null)
				m_ViewingSupervisors = new List<string>();
			if(m_ListeningSupervisors == null)
				m_ListeningSupervisors = new List<string>();
		}
		#endregion


		#region InnerInit
		void InnerInit(string aAgentId)
		{
            // The supervisor lists and SoftphoneStats are not recreated here; they keep the lists
            // from their field initializers.
            AgtCounterHelper = new AgtCounterHelper {Id = aAgentId};
			m_ReadyInbound = new StringCollection();
			m_ReadyTeams = new StringCollection();
			m_ReadyQueues = new StringCollection();
			m_AgentStateList = new ListAgentState();
			m_AgentWaitingList = new ListAgentWaiting();
			m_CurrentContacts = new SortedList<string, ContactDescription>();
			m_SupervisionHistory = new AgentSupervisionHistory();
			m_Parameters = new AgentGlobalInformation();
			m_ContactTypeState = new SortedList<MediaType, AgentStateMediaItem>();
			// Seeds the three media entries so the per-media getters can index them without
			// checks.
			m_ContactTypeState.Add(MediaType.Voice, new AgentStateMediaItem(MediaType.Voice));
			m_ContactTypeState.Add(MediaType.Chat, new AgentStateMediaItem(MediaType.Chat));
			m_ContactTypeState.Add(MediaType.EMail, new AgentStateMediaItem(MediaType.EMail));
			_Production = new Production();
		}
		#endregion

		#region public AgentStateChange
		public bool AgentStateChange(AgentStates newState, DateTime changeTime, TimeSpan timeZone, string pauseId, string waitingId)
		{
			string currentId = string.Empty;
			// Picks the detail id by state: pauseId for Paused, waitingId for WaitingForAction or
			// OnACallFromQueue, and empty for any other state. The result of ValueChange is passed
			// back unchanged.
			if(newState == AgentStates.Paused)
				currentId = pauseId;
			else if(newState == AgentStates.WaitingForAction || newState == AgentStates.OnACallFromQueue)
				currentId = waitingId;
			bool retval = m_AgentStateList.ValueChange(newState, changeTime, timeZone, currentId);
			return retval;
		}
		#endregion

		#region public  AgentWaitingChange
		public bool AgentWaitingChange(AgentWaitingAction newState, DateTime changeTime, TimeSpan timeZone)
		{
			// No detail id is tracked for waiting actions, so an empty id is always passed.
			string currentId = string.Empty;
			bool retval = m_AgentWaitingList.ValueChange(newState, changeTime, timeZone, currentId);
			return retval;
		}
		#endregion

		#region SetGlobalAgentInformation
		public void SetGlobalAgentInformation<tpe>(tpe values)
		{

		}
		#endregion

		#region AddMonitoringSup
		/// <summary>
		/// Rejects duplicates: returns true and sets Update only when the id was not already
		/// present. The other Add helpers follow the same rule.
		/// </summary>
		public bool AddMonitoringSup(string supId)
		{
			if(! m_MonitoringSupervisors.Contains(supId))
			{
				m_MonitoringSupervisors.Add(supId);
				Update = true;
				return true;
			}
			return false;
		}
		#endregion

		#region RemoveMonitoringSup
		/// <summary>
		/// Returns false and leaves Update unchanged when the id is absent. List.Remove drops only
		/// the first match, but the Add helpers never store duplicates.
		/// </summary>
		public bool RemoveMonitoringSup(string supId)
		{
			if(m_MonitoringSupervisors.Contains(supId))
			{
				m_MonitoringSupervisors.Remove(supId);
				this.Update = true;
				return true;
			}
			return false;
		}
		#endregion

		#region AddListeningSup
		public bool AddListeningSup(string supId)
		{
			if(! m_ListeningSupervisors.Contains(supId))
			{
				m_ListeningSupervisors.Add(supId);
				Update = true;
				return true;
			}
			return false;
		}
		#endregion

		#region RemoveListeningSup
		public bool RemoveListeningSup(string supId)
		{
			if(m_ListeningSupervisors.Contains(supId))
			{
				m_ListeningSupervisors.Remove(supId);
				this.Update = true;
				return true;
			}
			return false;
		}
		#endregion

		#region AddViewingSup
		public bool AddViewingSup(string supId)
		{
			if(! m_ViewingSupervisors.Contains(supId))
			{
				m_ViewingSupervisors.Add(supId);
				Update = true;
				return true;
			}
			return false;
		}
		#endregion

		#region RemoveViewingSup
		public bool RemoveViewingSup(string supId)
		{
			if(m_ViewingSupervisors.Contains(supId))
			{
				m_ViewingSupervisors.Remove(supId);
				this.Update = true;
				return true;
			}
			return false;
		}
		#endregion

		#region AddRecordingSup
		public bool AddRecordingSup(string supId)
		{
			if(! m_RecordingSupervisors.Contains(supId))
			{
				m_RecordingSupervisors.Add(supId);
				Update = true;
				return true;
			}
			return false;
		}
		#endregion

		#region RemoveRecordingSup
		public bool RemoveRecordingSup(string supId)
		{
			if(m_RecordingSupervisors.Contains(supId))
			{
				m_RecordingSupervisors.Remove(supId);
				Update = true;
				return true;
			}
			return false;
		}
		#endregion

		#endregion

		#region Private Methods

        #region AgentDescription

        /// <summary>
        /// All construction goes through InnerInit, which builds the state, contact and media
        /// structures.
        /// </summary>
        public AgentDescription(string id)
        {
            InnerInit(id);
        }
        #endregion

		#endregion
	}
}
