namespace Belnolia.Client
{
    /// <summary>
    /// Commands of the agent client: the action names it sends (parsed by name, case-insensitive)
    /// and the codes of the command-state events (EventCodes.CommandState, "code,enabled[,active]")
    /// </summary>
    public enum CommandCodes
    {
        WaitForCall = 0,
        WaitForMail = 1,
        WaitForChat = 2,
        Pause = 3,
        SearchMode = 4,
        VoiceNewCall = 5,
        VoiceHold = 6,
        VoiceRetrieve = 7,
        VoiceHangup = 8,
        VoiceTransfer = 9,
        VoiceForward = 10,
        VoiceConference = 11,
        ExternalSpy = 12,
        VoiceRecord = 13,
        StartScript = 14,
        TerminateContact = 15,
        PriorityPickup = 16,
        MailReply = 17,
        MailReplySender = 18,
        MailForward = 19,
        ChatHold = 20,
        ChatRetrieve = 21,
        ChatHangup = 22,
        ChatForward = 23,
        ChatSpy = 24,
        VoiceListen = 25,
        ViewScreen = 26,
        SupervisionSelect = 27,
        RecordingSelect = 28,
        RequestAssistance = 29,
        Ready = 30,
        SendMessage = 31,
        ShowHistory = 32,
        SetQualification = 33,
        /// <summary>
        /// Extends the wrap-up of the active contact
        /// </summary>
        Extend = 34,
        VoicemailListen = 35,
        RecordingListen = 36,
        LastConversationListen = 37,
        ForbidRecording = 38,
        SuspendRecording = 39,
        ContactPickup = 40,
        MailNewMail = 41,
        ChatNewCall = 42
    }
}
