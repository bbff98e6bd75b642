using System;

namespace ZalriRex.Admin
{
    /// <summary>
    /// Kind of call a numbering rule applies to (flags)
    /// </summary>
    [Flags]
    public enum NumberingCallType
    {
        ManualDial = 1,
        ShortCallOut = 2,
        InFromPhone = 4,
        InFromGateway = 8,
        Ingress = 12,
        Both = 3
    }
}
