using System;

namespace ZalriRex.Data
{
    /// <summary>
    /// The events that EventShipping raises beside the ones of EventTypes.cs: each is built by its
    /// EventShipping method and read back by the state machines under the same property names.
    /// </summary>
    [Serializable]
    public class RecordingStart : ContactEvents
    {
        private string m_Filename;
        private string m_Counter;

        public string Filename
        {
            get { return m_Filename; }
            set { m_Filename = value; }
        }
        public string Counter
        {
            get { return m_Counter; }
            set { m_Counter = value; }
        }
    }

    [Serializable]
    public class RecordingStop : ContactEvents
    {
    }

    [Serializable]
    public class SetRecordingResourceId : ContactEvents
    {
        private string m_ResourceId;

        public string ResourceId
        {
            get { return m_ResourceId; }
            set { m_ResourceId = value; }
        }
    }

    [Serializable]
    public class SetRecordingForbidden : ContactEvents
    {
        private bool m_RecordingForbidden;

        public bool RecordingForbidden
        {
            get { return m_RecordingForbidden; }
            set { m_RecordingForbidden = value; }
        }
    }

    [Serializable]
    public class QueuePositionChanged : ContactEvents
    {
        private string m_QueueId;
        private int m_QueuePosition;
        private int m_BroadcastedQueuePosition;
        private int m_EstimatedWaiting;
        private int m_BroadcastedEstimatedWaiting;
        private QueueType m_QueueType;
        private int m_RepresentativeCount;
        private int m_Adjustment;

        public string QueueId
        {
            get { return m_QueueId; }
            set { m_QueueId = value; }
        }
        public int QueuePosition
        {
            get { return m_QueuePosition; }
            set { m_QueuePosition = value; }
        }
        public int BroadcastedQueuePosition
        {
            get { return m_BroadcastedQueuePosition; }
            set { m_BroadcastedQueuePosition = value; }
        }
        public int EstimatedWaiting
        {
            get { return m_EstimatedWaiting; }
            set { m_EstimatedWaiting = value; }
        }
        public int BroadcastedEstimatedWaiting
        {
            get { return m_BroadcastedEstimatedWaiting; }
            set { m_BroadcastedEstimatedWaiting = value; }
        }
        public QueueType QueueType
        {
            get { return m_QueueType; }
            set { m_QueueType = value; }
        }
        public int RepresentativeCount
        {
            get { return m_RepresentativeCount; }
            set { m_RepresentativeCount = value; }
        }
        public int Adjustment
        {
            get { return m_Adjustment; }
            set { m_Adjustment = value; }
        }
    }

    [Serializable]
    public class Dequeue : ContactEvents
    {
        private string m_QueueId;
        private int m_QueuePosition;
        private int m_BroadcastedQueuePosition;
        private int m_EstimatedWaiting;
        private int m_BroadcastedEstimatedWaiting;
        private QueueType m_QueueType;
        private int m_RepresentativeCount;
        private int m_Adjustment;
        private string m_ActivityId;
        private ContactDirection m_Direction;

        public string QueueId
        {
            get { return m_QueueId; }
            set { m_QueueId = value; }
        }
        public int QueuePosition
        {
            get { return m_QueuePosition; }
            set { m_QueuePosition = value; }
        }
        public int BroadcastedQueuePosition
        {
            get { return m_BroadcastedQueuePosition; }
            set { m_BroadcastedQueuePosition = value; }
        }
        public int EstimatedWaiting
        {
            get { return m_EstimatedWaiting; }
            set { m_EstimatedWaiting = value; }
        }
        public int BroadcastedEstimatedWaiting
        {
            get { return m_BroadcastedEstimatedWaiting; }
            set { m_BroadcastedEstimatedWaiting = value; }
        }
        public QueueType QueueType
        {
            get { return m_QueueType; }
            set { m_QueueType = value; }
        }
        public int RepresentativeCount
        {
            get { return m_RepresentativeCount; }
            set { m_RepresentativeCount = value; }
        }
        public int Adjustment
        {
            get { return m_Adjustment; }
            set { m_Adjustment = value; }
        }
        public string ActivityId
        {
            get { return m_ActivityId; }
            set { m_ActivityId = value; }
        }
        public ContactDirection Direction
        {
            get { return m_Direction; }
            set { m_Direction = value; }
        }
    }

    [Serializable]
    public class ActivityIsClosed : ContactEvents
    {
        private Reaction m_Reaction;
        private string m_ReactionValue;

        public Reaction Reaction
        {
            get { return m_Reaction; }
            set { m_Reaction = value; }
        }
        public string ReactionValue
        {
            get { return m_ReactionValue; }
            set { m_ReactionValue = value; }
        }
    }

    [Serializable]
    public class Overflow : ContactEvents
    {
        private OriginatorType m_OriginatorType;
        private string m_OriginatorId;
        private OverflowCondition m_Condition;
        private string m_ConditionValue;
        private Reaction m_Reaction;
        private string m_ReactionValue;

        public OriginatorType OriginatorType
        {
            get { return m_OriginatorType; }
            set { m_OriginatorType = value; }
        }
        public string OriginatorId
        {
            get { return m_OriginatorId; }
            set { m_OriginatorId = value; }
        }
        public OverflowCondition Condition
        {
            get { return m_Condition; }
            set { m_Condition = value; }
        }
        public string ConditionValue
        {
            get { return m_ConditionValue; }
            set { m_ConditionValue = value; }
        }
        public Reaction Reaction
        {
            get { return m_Reaction; }
            set { m_Reaction = value; }
        }
        public string ReactionValue
        {
            get { return m_ReactionValue; }
            set { m_ReactionValue = value; }
        }
    }

    [Serializable]
    public class AgentProcessing : ContactEvents
    {
        private string m_AgentId;
        private string m_TeamId;

        public string AgentId
        {
            get { return m_AgentId; }
            set { m_AgentId = value; }
        }
        public string TeamId
        {
            get { return m_TeamId; }
            set { m_TeamId = value; }
        }
    }

    [Serializable]
    public class ContactInitiated : ContactEvents
    {
        private string m_AgentId;
        private string m_ScriptId;

        public string AgentId
        {
            get { return m_AgentId; }
            set { m_AgentId = value; }
        }
        public string ScriptId
        {
            get { return m_ScriptId; }
            set { m_ScriptId = value; }
        }
    }

    [Serializable]
    public class VoiceConference : ContactEvents
    {
        private string m_AgentId;
        private bool m_ConferenceStarted;
        private bool m_Transferred;

        public string AgentId
        {
            get { return m_AgentId; }
            set { m_AgentId = value; }
        }
        public bool ConferenceStarted
        {
            get { return m_ConferenceStarted; }
            set { m_ConferenceStarted = value; }
        }
        public bool Transferred
        {
            get { return m_Transferred; }
            set { m_Transferred = value; }
        }
    }

    [Serializable]
    public class VoiceDisconnected : ContactEvents
    {
        private string m_AgentId;

        public string AgentId
        {
            get { return m_AgentId; }
            set { m_AgentId = value; }
        }
    }

    [Serializable]
    public class ContactTerminated : ContactEvents
    {
        private string m_AgentId;

        public string AgentId
        {
            get { return m_AgentId; }
            set { m_AgentId = value; }
        }
    }

    [Serializable]
    public class ContactTopic : ContactEvents
    {
        private string m_TopicId;
        private string m_Topic;
        private string m_Comment;
        private OriginatorType m_OriginatorType;
        private string m_OriginatorId;
        private int m_Positive;
        private bool m_Argued;
        private bool m_IsContactQualification;
        private string m_LanguageId;
        private int m_Logic;
        private string m_MoneySymbol;
        private double m_MoneyValue;
        private int m_Quantity;

        public string TopicId
        {
            get { return m_TopicId; }
            set { m_TopicId = value; }
        }
        public string Topic
        {
            get { return m_Topic; }
            set { m_Topic = value; }
        }
        public string Comment
        {
            get { return m_Comment; }
            set { m_Comment = value; }
        }
        public OriginatorType OriginatorType
        {
            get { return m_OriginatorType; }
            set { m_OriginatorType = value; }
        }
        public string OriginatorId
        {
            get { return m_OriginatorId; }
            set { m_OriginatorId = value; }
        }
        public int Positive
        {
            get { return m_Positive; }
            set { m_Positive = value; }
        }
        public bool Argued
        {
            get { return m_Argued; }
            set { m_Argued = value; }
        }
        public bool IsContactQualification
        {
            get { return m_IsContactQualification; }
            set { m_IsContactQualification = value; }
        }
        public string LanguageId
        {
            get { return m_LanguageId; }
            set { m_LanguageId = value; }
        }
        public int Logic
        {
            get { return m_Logic; }
            set { m_Logic = value; }
        }
        public string MoneySymbol
        {
            get { return m_MoneySymbol; }
            set { m_MoneySymbol = value; }
        }
        public double MoneyValue
        {
            get { return m_MoneyValue; }
            set { m_MoneyValue = value; }
        }
        public int Quantity
        {
            get { return m_Quantity; }
            set { m_Quantity = value; }
        }
    }

    [Serializable]
    public class ContactQualification : ContactEvents
    {
        private string m_ContactQualificationId;
        private OriginatorType m_OriginatorType;
        private string m_OriginatorId;
        private int m_Positive;
        private bool m_Argued;
        private int m_Action;
        private int m_SystemMapping;
        private string m_Parameters;
        private string m_Memo;

        public string ContactQualificationId
        {
            get { return m_ContactQualificationId; }
            set { m_ContactQualificationId = value; }
        }
        public OriginatorType OriginatorType
        {
            get { return m_OriginatorType; }
            set { m_OriginatorType = value; }
        }
        public string OriginatorId
        {
            get { return m_OriginatorId; }
            set { m_OriginatorId = value; }
        }
        public int Positive
        {
            get { return m_Positive; }
            set { m_Positive = value; }
        }
        public bool Argued
        {
            get { return m_Argued; }
            set { m_Argued = value; }
        }
        public int Action
        {
            get { return m_Action; }
            set { m_Action = value; }
        }
        public int SystemMapping
        {
            get { return m_SystemMapping; }
            set { m_SystemMapping = value; }
        }
        public string Parameters
        {
            get { return m_Parameters; }
            set { m_Parameters = value; }
        }
        public string Memo
        {
            get { return m_Memo; }
            set { m_Memo = value; }
        }
    }

    [Serializable]
    public class ContactRelationship : ContactEvents
    {
        private string m_RelationshipId;
        private RelationTypes m_RelationshipType;
        private OriginatorType m_OriginatorType;
        private string m_OriginatorId;

        public string RelationshipId
        {
            get { return m_RelationshipId; }
            set { m_RelationshipId = value; }
        }
        public RelationTypes RelationshipType
        {
            get { return m_RelationshipType; }
            set { m_RelationshipType = value; }
        }
        public OriginatorType OriginatorType
        {
            get { return m_OriginatorType; }
            set { m_OriginatorType = value; }
        }
        public string OriginatorId
        {
            get { return m_OriginatorId; }
            set { m_OriginatorId = value; }
        }
    }

    [Serializable]
    public class StartPhoneConsult : ContactEvents
    {
        private string m_Destination;
        private string m_ConsultationContactId;

        public string Destination
        {
            get { return m_Destination; }
            set { m_Destination = value; }
        }
        public string ConsultationContactId
        {
            get { return m_ConsultationContactId; }
            set { m_ConsultationContactId = value; }
        }
    }

    [Serializable]
    public class EndConsult : ContactEvents
    {
    }

    [Serializable]
    public class SendAutoReceive : ContactEvents
    {
    }

    [Serializable]
    public class SendAutoAnswer : ContactEvents
    {
    }

    [Serializable]
    public class DialerAction : ContactEvents
    {
        private string m_TriggerName;
        private int m_Action;
        private DateTime m_Time;
        private string m_ActivityChange;

        public string TriggerName
        {
            get { return m_TriggerName; }
            set { m_TriggerName = value; }
        }
        public int Action
        {
            get { return m_Action; }
            set { m_Action = value; }
        }
        public DateTime Time
        {
            get { return m_Time; }
            set { m_Time = value; }
        }
        public string ActivityChange
        {
            get { return m_ActivityChange; }
            set { m_ActivityChange = value; }
        }
    }

    [Serializable]
    public class ContactExtraData : ContactEvents
    {
        private ContactExternalTypes m_ContactExternalType;
        private string m_PropertyName;
        private object m_PropertyValue;

        public ContactExternalTypes ContactExternalType
        {
            get { return m_ContactExternalType; }
            set { m_ContactExternalType = value; }
        }
        public string PropertyName
        {
            get { return m_PropertyName; }
            set { m_PropertyName = value; }
        }
        public object PropertyValue
        {
            get { return m_PropertyValue; }
            set { m_PropertyValue = value; }
        }
    }

    [Serializable]
    public class RecordingEvent : ContactEvents
    {
        private string m_UserId;
        private string m_RecordingId;
        private int m_Type;

        public string UserId
        {
            get { return m_UserId; }
            set { m_UserId = value; }
        }
        public string RecordingId
        {
            get { return m_RecordingId; }
            set { m_RecordingId = value; }
        }
        public int Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }
    }

    [Serializable]
    public class LogEvent : Events
    {
        private string m_UserId;
        private string m_Id;
        private string m_Category;
        private int m_Type;
        private string m_Message;

        public string UserId
        {
            get { return m_UserId; }
            set { m_UserId = value; }
        }
        public string Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }
        public string Category
        {
            get { return m_Category; }
            set { m_Category = value; }
        }
        public int Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }
        public string Message
        {
            get { return m_Message; }
            set { m_Message = value; }
        }
    }

    [Serializable]
    public class EventserverStateChange : Events
    {
        private bool m_IsStarted;

        public bool IsStarted
        {
            get { return m_IsStarted; }
            set { m_IsStarted = value; }
        }
    }

    [Serializable]
    public class StateMachineReset : Events
    {
        private string m_Target;

        public string Target
        {
            get { return m_Target; }
            set { m_Target = value; }
        }
    }

    [Serializable]
    public class StateMachineSendDispatcher : Events
    {
        private DispatcherRefreshItem m_Item;
        private DispatcherRefreshType m_Type;

        public DispatcherRefreshItem Item
        {
            get { return m_Item; }
            set { m_Item = value; }
        }
        public DispatcherRefreshType Type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }
    }

    [Serializable]
    public class StateMachineSendPeakValues : Events
    {
    }

    [Serializable]
    public class StateMachineDispatchSupValues : Events
    {
    }
}
