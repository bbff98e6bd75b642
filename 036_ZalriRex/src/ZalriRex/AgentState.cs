namespace ZalriRex
{
    /// <summary>
    /// State of an agent as the dialer and the supervision feed see it: logged off, ready,
    /// not ready, online (in a conversation) or in wrap-up, and the client's transitional
    /// states around logging in and out.
    /// </summary>
    public enum AgentState
    {
        LoggedOff = 0,
        Ready = 1,
        NotReady = 2,
        Online = 3,
        Wrapup = 4,
        Disconnected = 5,
        LoggingIn = 6,
        LoggingOut = 7,
        HomeLogin = 8
    }
}
