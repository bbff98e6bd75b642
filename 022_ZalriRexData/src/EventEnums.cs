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
        WorkWaitTime = 3
    }

    public enum ContactHeldReason
    {
        Undefined = 0,
        OnHold = 1
    }

    /// <summary>
    /// Which supervision items a StateMachineSendDispatcher asks to publish again.
    /// </summary>
    public enum DispatcherRefreshItem
    {
        Full = 0,
        Agent = 1,
        Team = 2,
        Queue = 3,
        Activity = 4,
        TeamRealTime = 5,
        QueueRealTime = 6,
        InboundRealTime = 7
    }

    /// <summary>
    /// Which values of the items a StateMachineSendDispatcher asks to publish.
    /// </summary>
    public enum DispatcherRefreshType
    {
        Production = 0,
        History = 1,
        Parameter = 2,
        Realtime = 3
    }
}
