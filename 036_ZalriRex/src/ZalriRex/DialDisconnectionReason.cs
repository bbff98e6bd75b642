namespace ZalriRex
{
    /// <summary>
    /// Why a dial attempt ended. The values grow with how bad the outcome is for the contact, so
    /// the dialer rules keep the greatest reason of all dialed destinations. Several spellings
    /// (the telephony layer's and the old CR_ constants) name the same value.
    /// </summary>
    public enum DialDisconnectionReason
    {
        NotSet = 0,
        ConnectionReasonNotValid = NotSet,
        Normal = 1,
        ConnectionNormal = Normal,
        CR_DIALDISC_NORMAL = Normal,
        Progress = 2,
        Complete = 3,
        ContactCallback = 4,
        ContactRemoved = 5,
        CustomerTransferedToAnotherAgent = 6,
        NoAnswer = 7,
        CustomerNoAnswer = NoAnswer,
        LineBusy = 8,
        Busy = 9,
        CustomersLineBusy = Busy,
        AnsweringMachine = 10,
        Fax = 11,
        Congestion = 12,
        Disturbed = 13,
        AgentNoAnswer = 14,
        AgentUnavailable = 15,
        CR_DIALDISC_NO_AGENT = AgentUnavailable,
        Abandoned = 16,
        ValidityEllapsed = 17,
        TimedOut = 18,
        Disconnected = 19,
        NoResource = 20,
        TelephonyError = 21,
        NotInService = 22,
        Invalid = 23,
        NumberNotValid = Invalid,
        NotToCall = 24,
        DoNotRetry = 25,
        ConsoleSimulatorInvalid = 26
    }
}
