using System;

namespace ZalriRex.Admin
{
    /// <summary>
    /// Action taken on an overflow or a closed planning
    /// </summary>
    public enum OverflowAction
    {
        None = 0,
        OvfDisconnect = 1,
        OvfTransfer = 2,
        OvfParam = 3,
        OvfRing = 4
    }

    /// <summary>
    /// Condition that makes a queue overflow
    /// </summary>
    public enum OverflowCondition
    {
        None = 0,
        Never = 0,
        WaittingCount = 1,
        NoAgentAvailable = 2,
        EstimateWaitTime = 3,
        WorkWaitTime = 4,
        EstimateTakeover = 5,
        Realtime = 6
    }

    /// <summary>
    /// What a planning closing does to an outbound activity
    /// </summary>
    public enum OutboundClosingAction
    {
        DoNothing = 0,
        NoDial = 1,
        Pause = 2,
        Paused = 2,
        Suspend = 2,
        DialingMode = 3,
        Mode = 3,
        ChangeSettings = 4
    }

    /// <summary>
    /// When queue information is told to a waiting caller
    /// </summary>
    public enum Frequency
    {
        OFF = 0,
        IMMEDIATE = 1,
        EveryPosition = 2,
        OnceEveryPosition = 3
    }
}
