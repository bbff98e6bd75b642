namespace Belnolia.Api.Models
{
    /// <summary>
    /// What a workflow asks the dialer to do with a contact: dial it (Retry), postpone it by the
    /// action's delay (Black) or never retry it (Dnr).
    /// </summary>
    public enum DialerActionType
    {
        Retry,
        Black,
        Dnr
    }
}
