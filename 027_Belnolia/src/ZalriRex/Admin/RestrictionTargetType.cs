using System;

namespace ZalriRex.Admin
{
    /// <summary>
    /// Kind of object a supervisor view restriction targets
    /// </summary>
    public enum RestrictionTargetType
    {
        None = 0,
        Agent = 1,
        Team = 2,
        Queue = 3,
        Campaign = 4,
        Activity = 5,
        InboundActivity = 6,
        OutboundActivity = 7,
        Inbound = 6,
        Outbound = 7,
        Dialing = 8,
        Supervisors = 9
    }

    /// <summary>
    /// What a view restriction lets the supervisor see
    /// </summary>
    public enum RestrictionInformationLevel
    {
        None = 0,
        RemarkOnly = 1,
        AllInformation = 2
    }

    /// <summary>
    /// Recording of conversations (flags)
    /// </summary>
    [Flags]
    public enum RecordingMode
    {
        None = 0,
        AutoRecordPhoneCalls = 1,
        AutoRecordIvrCalls = 2,
        OnDemand = 4,
        Agent = 8,
        AlwaysAtBothEnd = 16,
        Unmixed = 16,
        SingleFileMode = 32,
        SingleMixed = 32,
        PausingRecording = 64,
        SynchronizedPausing_Both = 128
    }
}
