using System;

namespace ZalriRex.Data
{
    /// <summary>
    /// Outbound mode of a contact
    /// </summary>
    public enum OutboundMode
    {
        None = 0,
        NotSet = 1,
        BasicPreview = 2,
        ManualClosingOnly = 3,
        OutboundPowerDialing = 4,
        OutboundSearch = 5,
        Power = 6,
        Preview = 7,
        PREVIEW = Preview
    }
}
