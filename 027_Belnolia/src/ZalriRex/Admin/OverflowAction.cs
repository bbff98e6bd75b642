// The overflow action of the admin objects is the reaction the statistics record (one enum, the
// Ovf* spellings are its members); their overflow condition is ZalriRex.Data.OverflowCondition.
global using OverflowAction = ZalriRex.Data.Reaction;
using System;

namespace ZalriRex.Admin
{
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
