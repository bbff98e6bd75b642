namespace ZalriRex.Data
{
    /// <summary>
    /// Why an outbound contact was dialed: the callback type the dialer gives the contact
    /// (@@CallbackType), -1 when it is not a callback. Stored as the contacts' DialReasonId.
    /// </summary>
    public enum DialReason
    {
        None = -1,
        Dial = 0,
        Callback = 1
    }
}
