namespace ZalriRex.Dialer
{
    /// <summary>
    /// How a dial that reached the customer's line finally ended: Ok when an agent took it,
    /// AgentNoAnswer when no agent did (an abandon).
    /// </summary>
    public enum FinalCallResult
    {
        Ok,
        AgentNoAnswer,
        TelephonyError,
        ContactCallback,
        Error
    }
}
