namespace ZalriRex.Statistics
{
    /// <summary>
    /// Numbers of the state machine's own error messages in its MessageList.
    /// </summary>
    public enum StateMachineMessages
    {
        AgentNotPresent = 21100,
        ContactNotPresent = 21101,
        ContactDisconnectedPresentOnce = 21102
    }
}
