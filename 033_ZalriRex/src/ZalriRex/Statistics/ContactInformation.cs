using System;
using System.Collections.Generic;
using System.Collections;
using ZalriRex.Data;

namespace ZalriRex.Statistics
{
  #region Contact consult 

  /// <summary>
  /// Contact Consult item
  /// </summary>
  [Serializable]
  public class ContactConsultItem
  {
    /// <summary>
    /// Offset applied to this consult's times. It defaults to zero.
    /// </summary>
    private TimeSpan m_TimeZone;								                                      // The time zone offset

    private string m_Destination = "";                                                // Destination
    /// <summary>
    /// MaxValue marks a time that has not been set yet. The same holds for ConferenceStart and
    /// ConnectDateTimeValue.
    /// </summary>
    private DateTime m_DateTimeValue = DateTime.MaxValue;                             // Representing the beginning of the dialing
    private DateTime m_ConferenceStart = DateTime.MaxValue;                           // Representing the beginning of the conference
    private int m_ConferenceDuration = 0;                                            // Diration for the conference
    private bool m_Transfered = false;
    private int m_ConsultDuration = 0;                                                // ConsultDurationLength
    private bool _Connteced = false;                                                  // Indicating the consult was connected
    private DateTime _ConnectDateTimeValue = DateTime.MaxValue;                       // Representing the beginning of the converstion
    private string _Originator = "";                                                  // Who did this consult
    private string _RecordingId = "";                                                 // Agent RecordingId
    private bool m_IsSaved = false;                                                   // Indicates if Consult ever got connected to 3rd party and saved (i.e. user cancelled before the saved and so the consult isn't saved)
    private bool m_IsForward = false;                                                 // Indicates if Consult is for new INCALL (IA action forward)
    private int m_DiallingDuration = 0;
    /// <summary>
    /// -1 means no consulted agent action has been recorded.
    /// </summary>
    private int m_FirstConsultedAgentAction = -1;
    private bool m_DestinationIsInternal = false;


    public ContactConsultItem()
    {
    }

    public string RecordingId
    {
      get { return _RecordingId; }
      set { _RecordingId = value; }
    }
    public string Destination
    {
      get { return m_Destination; }
      set { m_Destination = value; }
    }
    public DateTime DateTimeValue
    {
      get { return m_DateTimeValue; }
      set { m_DateTimeValue = value; }
    }
    public DateTime ConferenceStart
    {
      get { return m_ConferenceStart; }
      set { m_ConferenceStart = value; }
    }
    public TimeSpan TimeZone
    {
      get { return m_TimeZone; }
      set { m_TimeZone = value; }
    }
    public int DiallingDuration
    {
      get { return m_DiallingDuration; }
      set { m_DiallingDuration = value; }
    }
    public int ConferenceDuration
    {
      get { return m_ConferenceDuration; }
      set { m_ConferenceDuration = value; }
    }
    public bool Transfered
    {
      get { return m_Transfered; }
      set { m_Transfered = value; }
    }
    public int ConsultDuration
    {
      get { return m_ConsultDuration; }
      set { m_ConsultDuration = value; }
    }
    public bool Connected
    {
      get { return _Connteced; }
      set { _Connteced = value; }
    }
    public DateTime ConnectDateTimeValue
    {
      get { return _ConnectDateTimeValue; }
      set { _ConnectDateTimeValue = value; }
    }
    public string Originator
    {
      get { return _Originator; }
      set { _Originator = value; }
    }
    public bool IsSaved
    {
      get { return m_IsSaved; }
      set { m_IsSaved = value; }
    }
    public bool IsForward
    {
      get { return m_IsForward; }
      set { m_IsForward = value; }
    }

    public int FirstConsultedAgentAction
    {
      get { return m_FirstConsultedAgentAction; }
      set { m_FirstConsultedAgentAction = value; }
    }
    public bool DestinationIsInternal
    {
      get { return m_DestinationIsInternal; }
      set { m_DestinationIsInternal = value; }
    }
  }
  #endregion
  #region Contact AgentAction
  /// <summary>
  /// Contact agentaction item
  /// </summary>
  [Serializable]
  public class ContactAgentActionItem : ItemDescription<AgentContactAction>
  {
	  /// <summary>
	  /// Starts at zero. Both ValueChange paths create items with zero, so any other value must be
	  /// set afterwards.
	  /// </summary>
	  private TimeSpan m_UsefullDuration = new TimeSpan();								// The usefull time for this state..mainly, here the wrapup nd tc duration is substracted

    public ContactAgentActionItem(){}
	  public ContactAgentActionItem(AgentContactAction value, DateTime startTime, TimeSpan duration, TimeSpan timeZone,TimeSpan usefullDuration ):base(value, startTime, duration, timeZone)
	  {
      m_UsefullDuration = usefullDuration;
	  }
	  public TimeSpan UsefullDuration
	  {
		  get{return m_UsefullDuration;}
		  set{m_UsefullDuration = value;}
	  }
  }

  /// <summary>
  /// Contact status for a specific agent
  /// </summary>
  [Serializable]
  public class ContactAgentActionList : ListItems<ContactAgentActionItem, AgentContactAction>
  {
    private string m_AgentId = "";                                                    // The agent id
    private AgentContactRole m_Role = AgentContactRole.Master;                        // the agent role in this contact (master or transfer / conference)
    private string m_TeamId = "";                                                     // The Team in which the agent was performing the action
    private bool m_ScriptPopup = false;                                               // Indicates if a script has been displayed on the agent screen
    private bool m_Connected = false;                                                // Indicates if the agent was talking to the cutomer
    private string m_ScriptId = "";                                                   // The script ID that has been displayed on the agent 
    private int m_ContactMsgSend = 0;                                                 // How many IM has been sent to the customer (for email indication)
    private int m_ContactMsgReceived = 0;                                             // how many IM has been received from the customer (for email indication)

    public ContactAgentActionList(){}

    public string AgentId
    {
      get { return m_AgentId; }
      set { m_AgentId = value; }
    }
    public AgentContactRole Role
    {
      get { return m_Role; }
      set { m_Role = value; }
    }
    public string TeamId
    {
      get { return m_TeamId; }
      set { m_TeamId = value; }
    }
    public bool ScriptPopup
    {
      get { return m_ScriptPopup; }
      set { m_ScriptPopup = value; }
    }
    public bool Connected
    {
      get { return m_Connected; }
      set { m_Connected = value; }
    }
    public string ScriptId
    {
      get { return m_ScriptId; }
      set { m_ScriptId = value; }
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
    /// <summary>
    /// Returns true only when a real change moves the current item into History. The first value
    /// and a repeated value both return false.
    /// </summary>
    public override bool ValueChange(AgentContactAction newValue, DateTime changeTime, TimeSpan timeZone)
    {
      if (m_Current == null)
      {
        // The first value starts the timeline at changeTime. No history entry is made yet.
        m_Current = new ContactAgentActionItem(newValue, changeTime, new TimeSpan(), timeZone,new TimeSpan());
        TimeLineDuration = new Duration(changeTime);
        return false;
      }
      else if (m_Current.Value == newValue)
        return false;
      else
      {
        m_Previous = m_Current;
        m_Current = new ContactAgentActionItem(newValue, changeTime, new TimeSpan(), timeZone,new TimeSpan());
        // The closed item's duration runs from the timeline start or the previous change up to
        // changeTime. For example, 10:00:00 to 10:00:30 gives 30 s.
        m_Previous.Duration = TimeLineDuration.Add(changeTime);
        History.Add(m_Previous);
        return true;
      }
    }
  }

  #endregion
  #region Contact queue
  /// <summary>
  /// COntact Queue information item
  /// Keep track of the queueNavigation (Route to) attempt to the contact
  /// </summary>
  [Serializable]
  public class ContactQueueInformation : DefaultListInformation
  {
    /// <summary>
    /// Counting is 1-based, so the first queue passage in a contact is 1.
    /// </summary>
    private int m_Sequence = 1;                                                       // The sequence within the context (using a base 1 index)
    private int m_QueuePostion = 0;
    private int m_QueueEstWaiting = 0;
    private int m_BroadcastedQueuePosition = 0;                                       // Position in the queue when broadcasted to the client
    private int m_BroadcastedQueueEstWaiting = 0;                                     // Estimated waiting time when broadcated to the client
    private bool m_IsToOverflow = false;                                              // Indicate if the contact needs to be sent to a the Overflow queue
    private QueueReason m_Reason = QueueReason.RoutedTo;
    private QueueType m_QueueType = QueueType.System;
    private int m_Adjustment = 0;
    private bool m_Abandoned = false;                                                 // indicate if the contact was abandoned while in queue
    private bool m_RespectingSLATime = false;                                             // Indicate if we're in the sla time

    public ContactQueueInformation
    (
	    string id, 
	    DateTime startDateTime, 
	    TimeSpan timeZone,
	    TimeSpan duration, 
	    int sequence,
      QueueReason reason,
      QueueType queueType
    )
      : base(id, startDateTime, timeZone, duration)
    {
      m_Sequence = sequence;
      m_Reason = reason;
      m_QueueType = queueType;
    }

    public int Sequence
    {
      get { return m_Sequence; }
      set { m_Sequence = value; }
    }
    public int QueuePostion
    {
      get { return m_QueuePostion; }
      set { m_QueuePostion = value; }
    }
    public int QueueEstWaiting
    {
      get { return m_QueueEstWaiting; }
      set { m_QueueEstWaiting = value; }
    }
    public int BroadcastedQueuePosition
    {
      get { return m_BroadcastedQueuePosition; }
      set { m_BroadcastedQueuePosition = value; }
    }
    public int BroadcastedQueueEstWaiting
    {
      get { return m_BroadcastedQueueEstWaiting; }
      set { m_BroadcastedQueueEstWaiting = value; }
    }
    public bool IsToOverflow
    {
      get { return m_IsToOverflow; }
      set { m_IsToOverflow = value; }
    }
    public QueueReason Reason
    {
      get { return m_Reason; }
      set { m_Reason = value; }
    }
    public QueueType QueueType
    {
      get { return m_QueueType; }
      set { m_QueueType = value; }
    }
    public int Adjustment
    {
      get { return m_Adjustment; }
      set { m_Adjustment = value; }
    }
    public bool Abandoned
    {
      get { return m_Abandoned; }
      set { m_Abandoned = value; }
    }
    public bool RespectingSLATime
    {
      get { return m_RespectingSLATime; }
      set { m_RespectingSLATime = value; }
    }
  }
  #endregion
  #region Contact IVR mappings
  [Serializable]
  public class ContactIvrInformation : DefaultListInformation
  {
    /// <summary>
    /// There is no initialiser, so this is 0 until it is set.
    /// </summary>
    private int m_EndState;                                                           // End State of contact when leaving the ivr
    private ContactIvrInfoList m_IvrInfoList;                                         // List of Ivr InfoItmes
    private bool m_IsPostProcessor;                                                   // Locate IVR information and Post Processor information
    private IvrType m_IvrType;                                                        // Ivr Type

    /// <summary>
    /// Construst an IVR Information list object
    /// </summary>
    public ContactIvrInformation
    (
      string id,
      DateTime startDateTime,
      TimeSpan timeZone,
      TimeSpan duration,
      string property,
      string value,
      bool isPostProcessor,
      IvrType type
    )
      : base(id, startDateTime, timeZone, duration)
    {
      m_IsPostProcessor = isPostProcessor;
      m_IvrInfoList = new ContactIvrInfoList();
      // The initial property becomes the list's current item. This first call always returns
      // false, so the result is unused.
      bool doesHistoryListChange = m_IvrInfoList.ValueChange(new ContactIvrInfoItem(property, value, startDateTime, TimeSpan.Zero, timeZone));
      m_IvrType = type;
    }

    public ContactIvrInfoList IvrInfoList
    {
      get { return m_IvrInfoList; }
    }
    public int EndState
    {
      get { return m_EndState; }
      set { m_EndState = value; }
    }
    public bool IsPostProcessor
    {
      get { return m_IsPostProcessor; }
      set { m_IsPostProcessor = value; }
    }
    public IvrType IvrType
    {
      get { return m_IvrType; }
      set { m_IvrType = value; }
    }
    public void AddProperty(string property, string value, DateTime dateTime, TimeSpan timeZoneOffset)
    {
      m_IvrInfoList.ValueChange(new ContactIvrInfoItem(property, value, dateTime, TimeSpan.Zero, timeZoneOffset));
    }
  }

  [Serializable]
  public class ContactIvrInfoItem : ItemDescription<string>
  {
    private string m_ValueField = "";

    public ContactIvrInfoItem() { }
    public ContactIvrInfoItem(string property, string value, DateTime startTime, TimeSpan duration, TimeSpan timeZone)
      : base(property, startTime, duration, timeZone)
    {
      m_ValueField = value;
    }
    public string ValueField
    {
      get { return m_ValueField; }
      set { m_ValueField = value; }
    }
  }
  [Serializable]
  public class ContactIvrInfoList : ListItems<ContactIvrInfoItem, string>
  {
    public ContactIvrInfoList() { }

    /// <summary>
    /// Unlike the agent action list, every item after the first is added even when it repeats the
    /// current property. The previous item is closed at the new item's start time.
    /// </summary>
    public bool ValueChange(ContactIvrInfoItem newItem)
    {
      if (m_Current == null)
      {
        m_Current = newItem;
        TimeLineDuration = new Duration(newItem.StartTime);
        return false;
      }

      // This value is not used. The stored duration comes from TimeLineDuration.
      TimeSpan duration = newItem.StartTime.Subtract(m_Current.StartTime);

      m_Previous = m_Current;
      m_Current = newItem;
      m_Previous.Duration = TimeLineDuration.Add(newItem.StartTime);
      History.Add(m_Previous);
      return true;
    }
  }
  #endregion Ivr Mappings

  #region Contact system processing
    [Serializable]
    public class ContactSystemProcessing : DefaultListInformation
    {
        /// <summary>
        /// Keeps the value passed to the constructor. It is false when the parameterless
        /// constructor is used.
        /// </summary>
        private bool m_ValueSet = false;

        public ContactSystemProcessing() { }
        public ContactSystemProcessing(string id, DateTime startDateTime, TimeSpan timeZone, TimeSpan duration, bool valueSet)
            : base(id, startDateTime, timeZone, duration)
        {
            m_ValueSet = valueSet;
        }
        public bool ValueSet
        {
            get { return m_ValueSet; }
            set { m_ValueSet = value; }
        }
    }


  #endregion
}
