using System;

namespace ZalriRex.Data
{
    /// <summary>
    /// What an agent does on a contact, as the state machines keep it per agent and contact and as
    /// the reporting rows store it (ActionId). The numbered spellings are the reporting codes of
    /// the same actions.
    /// </summary>
    public enum AgentContactAction
    {
        Unknown = 0,
        NotSelected_0 = Unknown,
        Dialing = 1,
        Dialing_1 = Dialing,
        DiallingCustomer = Dialing,
        Online = 2,
        OnLine_2 = Online,
        AgentContactOnline = Online,
        Active = Online,
        Connected = Online,
        Held = 3,
        OnHold_3 = Held,
        CallHolded = Held,
        Wrapup = 4,
        WrapUp_4 = Wrapup,
        AfterCallworkStart = Wrapup,
        Free_5 = 5,
        Manual_6 = 6,
        Offered = 7,
        Alerting = 8,
        Ringing = Alerting,
        Accepted = 9,
        AcceptedInboundInTeam = 10,
        Assign = 11,
        Offline = 12,
        Waiting = 13,
        Preview = 14,
        PreviewContect = Preview,
        PreviewOffered = 15,
        LeftPreview = 16,
        RejectedPreview = 17,
        Timeout = 18,
        NoResponse = 19,
        AgentNotFound = 20,
        OutboundAgentUnresponsive = 21,
        Unreachable = 22,
        UnreachableRetryWanted = 23,
        Pending = 24,
        InConsult = 25,
        Consulting = InConsult,
        Retrieved = 26,
        Resumed = Retrieved,
        Detached = 27,
        Disconnected = 28,
        Finished = 29,
        Qualified = 30,
        OutboundCall = 31,
        RequestedToParticipate = 32,
        InitiatedToParticipate = 33,
        AgentReadyToTake = 34
    }

    /// <summary>
    /// The part an agent plays on a contact.
    /// </summary>
    public enum AgentContactRole
    {
        Master = 0,
        Handle = 1,
        Handler = Handle,
        Supervisor = 2,
        Observer = 3,
        Monitor = Observer
    }

    /// <summary>
    /// The media an agent waits for (flags), or how the waiting ended.
    /// </summary>
    [Flags]
    public enum AgentWaitingAction
    {
        None = 0,
        Undefined = None,
        Voice = 0x01,
        Chat = 0x02,
        Mail = 0x04,
        LeaveWaiting = 0x08,
        StartWaitingNotSpecified = 0x10,
        Aborted = 0x20
    }

    public enum ContactDirection
    {
        None = 0,
        Undefined = None,
        Unknown = None,
        Inbound = 1,
        inbound = Inbound,
        Incoming = Inbound,
        Outbound = 2,
        outbound = Outbound,
        input = 3
    }

    /// <summary>
    /// Where the dialing of an outbound contact stands.
    /// </summary>
    public enum ContactInternalDialingState
    {
        Unknown = 0,
        NoDial = 1,
        WaitPreview = 2,
        WaitPreviewAnswer = 3,
        Accepted = 4,
        WaitPhoneArinting = 5,
        DialingAmd = 6
    }

    /// <summary>
    /// Kind of an IVR session on a contact: a user IVR or an answering machine detection.
    /// </summary>
    public enum IvrType
    {
        UlIvr = 0,
        Amd = 1
    }

    /// <summary>
    /// Result of a contact qualification: Success counts the contact as a success.
    /// </summary>
    public enum ZalriRexAction
    {
        None = 0,
        Success = 1
    }

    /// <summary>
    /// How a qualification maps onto the system's own results; Default is no particular mapping.
    /// </summary>
    public enum MappingType
    {
        Default = 0
    }

    /// <summary>
    /// Conversions between the admin and the statistics spellings of the same values.
    /// </summary>
    public static class ConvertList
    {
        /// <summary>
        /// The outbound mode of an activity's dialing mode name (any spelling of Admin.DialingMode):
        /// manual dialing is ManualClosingOnly, the preview modes Preview, power dialing Power,
        /// search OutboundSearch, the other automatic modes OutboundPowerDialing; Closed is None.
        /// </summary>
        public static OutboundMode DialingModeToOutboundMode(string dialingMode)
        {
            switch (dialingMode)
            {
                case "Closed":
                    return OutboundMode.None;
                case "Manual":
                case "ManualDialing":
                case "ManualDial":
                    return OutboundMode.ManualClosingOnly;
                case "Preview":
                case "PersonalPreviewDialing":
                case "DialingModePreview":
                case "QueuePreviewDialing":
                case "callingPreview":
                    return OutboundMode.Preview;
                case "Power":
                case "PowerDialing":
                    return OutboundMode.Power;
                case "Search":
                    return OutboundMode.OutboundSearch;
                default:
                    return OutboundMode.OutboundPowerDialing;
            }
        }
    }
}
