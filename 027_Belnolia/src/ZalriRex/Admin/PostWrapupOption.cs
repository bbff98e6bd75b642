using System;

namespace ZalriRex.Admin
{
    /// <summary>
    /// What may follow the wrap-up of a contact (flags; ExtendDelay, ReduceDelay, OverrideDelay
    /// and Ready are the older names of the wrap-up time and ready options)
    /// </summary>
    [Flags]
    public enum PostWrapupOption
    {
        None = 0,
        AddWrapupTime = 1,
        ExtendDelay = 1,
        SubWrapupTime = 2,
        ReduceDelay = 2,
        SetWrapupTime = 4,
        OverrideDelay = 4,
        ForceReady = 8,
        Ready = 8,
        ForceTerminate = 16,
        AlertAgent = 32,
        AlertSupervisor = 64,
        Auto = 128
    }
}
