namespace Belnolia.Api.Supervision.Models
{
    /// <summary>
    /// Dialing mode of an outbound activity as the supervision publishes it (the names and values
    /// of ZalriRex.Data.OutboundMode; an activity without a mode is "NONE").
    /// </summary>
    public enum DialingMode
    {
        NotSet = 1,
        BasicPreview = 2,
        ManualClosingOnly = 3,
        OutboundPowerDialing = 4,
        OutboundSearch = 5,
        Power = 6,
        Preview = 7
    }
}
