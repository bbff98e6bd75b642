using System;

namespace ZalriRex
{
    /// <summary>
    /// Media of a contact, an activity or an agent's availability (flags; the spellings of one
    /// medium share its value)
    /// </summary>
    [Flags]
    public enum MediaType
    {
        None = 0,
        Unknown = 0,
        TCNone = 0,
        Voice = 1,
        eVoice = 1,
        VOICE = 1,
        Phone = 1,
        phone = 1,
        Telephone = 1,
        telephony = 1,
        Call = 1,
        TCStatsPhone = 1,
        Default = 1,
        Email = 2,
        EMail = 2,
        E_Mail = 2,
        email = 2,
        Mail = 2,
        VoiceEmail = 3,
        Chat = 4,
        eChat = 4,
        IM = 4,
        VoiceChat = 5,
        ChatEmail = 6,
        VoiceChatEmail = 7,
        Ticket = 8,
        SMS = 16,
        Fax = 32,
        FileTransfer = 64,
        GenericMedia = 128,
        Outbound = 256,
        All = 511
    }
}
