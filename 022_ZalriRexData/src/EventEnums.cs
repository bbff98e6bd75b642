using System;

namespace ZalriRex.Data
{
    /// <summary>
    /// Outcome of an answering machine detection, sent as its int value.
    /// </summary>
    public enum AmdResult
    {
        NoDecision = 0,
        Amd_human = 1,
        Amd_machine = 2,
        Amd_unsure = 3,
        CustomerFastHangup = 4
    }

    /// <summary>
    /// Where the extra data of a contact comes from.
    /// </summary>
    public enum ContactExternalTypes
    {
        UNKNOWN = 0,
        Unknown = 0
    }

    /// <summary>
    /// Who raised an overflow, a topic, a qualification or a relationship. Queue and queue are one
    /// originator.
    /// </summary>
    public enum OriginatorType
    {
        Undefined = 0,
        Agent = 1,
        Queue = 2,
        queue = 2,
        System = 3,
        DistributingPool = 4,
        email = 5
    }

    /// <summary>
    /// The condition that made a contact overflow.
    /// </summary>
    public enum OverflowCondition
    {
        None = 0,
        NoAgentAvailable = 1,
        EstimateWaitTime = 2,
        WorkWaitTime = 3,
        NoMatch = 4,
        WaittingCount = 5,
        EstimateTakeover = 6,
        Realtime = 7,
        Never = 8
    }

    public enum ContactHeldReason
    {
        Undefined = 0,
        OnHold = 1
    }

    /// <summary>
    /// Which supervision items a StateMachineSendDispatcher asks to publish again (flags), and
    /// which item a ready-agent counter change concerns: a team, queue or inbound activity counter
    /// is that item's real-time part.
    /// </summary>
    [Flags]
    public enum DispatcherRefreshItem
    {
        Agent = 0x01,
        Agents = Agent,
        Team = 0x02,
        Teams = Team,
        TeamRealTime = Team,
        Queue = 0x04,
        Queues = Queue,
        QueueRealTime = Queue,
        Activity = 0x08,
        Inbounds = Activity,
        InboundRealTime = Activity,
        Outbounds = 0x10,
        Campaigns = 0x20,
        Full = Agent | Team | Queue | Activity | Outbounds | Campaigns
    }

    /// <summary>
    /// Which values of the items a StateMachineSendDispatcher asks to publish (flags).
    /// </summary>
    [Flags]
    public enum DispatcherRefreshType
    {
        Parameter = 0x01,
        Realtime = 0x02,
        History = 0x04,
        Production = 0x08
    }
}
