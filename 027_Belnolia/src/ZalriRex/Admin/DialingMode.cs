using System;

namespace ZalriRex.Admin
{
    /// <summary>
    /// Dialing mode of an outbound activity (the spellings of one mode share its value)
    /// </summary>
    public enum DialingMode
    {
        Closed = 0,
        Manual = 1,
        ManualDialing = 1,
        ManualDial = 1,
        Preview = 2,
        PersonalPreviewDialing = 2,
        DialingModePreview = 2,
        QueuePreviewDialing = 3,
        Progressive = 4,
        OutboundProgressive = 4,
        Predictive = 5,
        TracDialing = 5,
        OutboundPredictive = 5,
        Predictable = 5,
        Power = 6,
        PowerDialing = 6,
        RestrictedPowerDialing = 7,
        AutoDialing = 7,
        Agentless = 8,
        UnattendedDialing = 8,
        UnattendedOutbound = 8,
        NonStop = 9,
        Search = 10,
        Direct = 11,
        BehindSafeOutboundProgressive = 12,
        RestrictedBlending = 13,
        RestrictedRouting = 14,
        UnattendedBlending = 15,
        UnattendedRouting = 16,
        callingPreview = 17,
        All = 255
    }
}
