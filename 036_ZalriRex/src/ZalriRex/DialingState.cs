namespace ZalriRex
{
    /// <summary>
    /// Progress of a dial as the telephony layer reports it through @@DialingProgress. The end of
    /// a dial is one value, named Idle by the telephony layer, NotDialing, Disconnected and
    /// Unlocked by the dialer's engines.
    /// </summary>
    public enum DialingState
    {
        Idle = 0,
        NotDialing = Idle,
        Disconnected = Idle,
        Unlocked = Idle,
        Dialing = 1,
        Progressing = 2,
        Progress = Progressing,
        Ringing = 3,
        Connected = 4,
        CR_DIALING_STATE_CONNECTED = Connected,
        InCommunication = 5,
        CR_DIALING_STATE_AGENT = InCommunication,
        CR_DIALING_STATE_NO_AGENT = 6,
        CallModeChoice = 7,
        SearchMode = 8
    }
}
