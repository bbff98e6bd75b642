/*
 * Defines the integer codes for message events, reactions, relation kinds, queue types, queue
 * reasons and mapped call-end reasons. Many members are aliases that reuse another member's value,
 * so several names compare equal and cast to the same number. Parsing accepts any alias, but
 * turning a shared value back into text gives only one of its names, and callers should not rely
 * on which one.
 */
namespace ZalriRex.Data
{
    public enum MessageEventType
    {
        Enter = 0x0,
        Leave = 0x1,
        Say = 0x2,
        Whisper = 0x3,
        Activate = 0x4,
        Wait = 0x5,
        Notify = 0x6,
        MessageBroadcast = 0x7
    }

    public enum Reaction
    {
        None = 0x0,
        /// <summary>
        /// Unknown shares 0 with None, so an unset reaction and an unknown one cannot be told apart
        /// once stored.
        /// </summary>
        Unknown = None,
        Disconnect = 0x1,
        Message = 0x2,
        IVR = 0x3,
        Rerout = 0x4,
        // The overflow actions of the admin objects, under their own names
        OvfDisconnect = Disconnect,
        OvfRing = Message,
        OvfParam = IVR,
        OvfTransfer = Rerout
    }

    public enum RelationTypes
    {
        Undefined = 0,
        InboundCallback = 1,
        OutboundCallback = 2,
        CallInContext = 3,
        ActivityChange = 4,
        ActivityConsultation = 5,
        CallbackRequest = InboundCallback,
        CallbackRequestSchedule = OutboundCallback
    }

    public enum QueueType
    {
        Undefined = 0,
        None = Undefined,
        Standard = 1,
        InboundQueue = Standard,
        Personnel = 2,
        Personal = Personnel,
        /// <summary>
        /// This differs from Personal only in case. C# names are case-sensitive, so both can exist,
        /// and each means 2.
        /// </summary>
        personal = Personnel,
        PersonalQueue = Personnel,
        Private = Personnel,
        AgentQueue = Personnel,
        VirtualQueue = Standard,
        Email = 3,
        System = 4,
        SuperviseOnly = 5,
        Overflow = 6,
        Callback = 7,
        OUTBOUND = 8,
        bestagent = 9
    }

    public enum QueueReason
    {
        Undefined = 0,
        Queued = 1,
        General = Queued,
        QueuePreprocessing = 2,
        RoutedTo = 3,
        AfterIvr = 4
    }

    public enum MappedReason
    {
        Undefined = 0,
        Unknown = Undefined,
        None = Undefined,
        NONE = Undefined,
        Fax = 1,
        Disturbed = 2,
        BadNumber = Disturbed,
        NoAnswer = 3,
        RingNoAnswer = NoAnswer,
        AnwseringMachine = 4,
        AnswerMachine = AnwseringMachine,
        AnsweringMachine = AnwseringMachine,
        Busy = 5,
        LineBusy = Busy,
        /// <summary>
        /// Values 6 and 7 have no name here, so casting either of them gives an unnamed
        /// MappedReason.
        /// </summary>
        NormalClearing = 8,
        NormalCall = NormalClearing,
        Congestion = 9,
        NoLineFree = Congestion,
        IvrDetected = 10,
        Amd = 11,
        System = 12,
        LogoutRequested = 13,
        AssociatedAgentIsOffline = 14,
        ERROR_CONV = 15,
        AnsweredTransferred = 16,
        TicketsControllerNoResponseWithUnit = 17
    }
}
