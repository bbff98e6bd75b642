using System.Xml.Serialization;

namespace Belnolia.Client
{
    /// <summary>
    /// Identifies the type of the event
    /// </summary>
    public enum EventCodes
    {
        /// <summary>
        /// Numbers are explicit, and the aliases below reuse them, so a new code needs a number not
        /// yet taken.
        /// </summary>
        CommandState = 0,

        /// <summary>
        /// Server side notification of client status changes.
        /// </summary>
        ClientState = 1,

        ContactData = 2,

        /// <summary>
        /// Server side notification a change in the status of the active contact
        /// </summary>
        ContactState = 3,

        SupervisionData = 4,
        SupervisionItem = 5,

        AgentQueueState = 6,

        AgentWarning = 7,
        TeamsChanged = 8,
        AgentMessage = 9,
        ChatSpyMessage = 10,
        AgentDialInfoState = 11,

        ViewServerOperation = 12,

        Watch = 13,
        SelectionRelatedCommands = 14,

        OOBInfo = 15,

        ForcePause = 16,

        AgentProgress = 17,

        ContactOffered = 18,
        ContactWithdrawn = 19,

        // The names ClientApp's session events use for the same codes
        AgentInfoEvent = ContactData,
        /// <summary>
        /// An alias shares its number with the code it names, so ToString on that number may return
        /// either name.
        /// </summary>
        Supervision = SupervisionData,
        RemoveSupervisionData = SupervisionItem,
        AgentQueueStateEvent = AgentQueueState,
        AgentWarningEvent = AgentWarning,
        AgentTeamsChangedEvent = TeamsChanged,
        AgentMessageEvent = AgentMessage,
        AgentChatSpyEvent = ChatSpyMessage,
        AgentDialInfoEvent = AgentDialInfoState,
        AgentWatchEvent = Watch,
        AgentOOBInfoEvent = OOBInfo,
        AgentForcePauseEvent = ForcePause
    }

    /// <summary>
    /// Identifies the different types of 
    /// information resquets that are supported.
    /// </summary>
    public enum InfoCodes
    {
        /// <summary>
        /// Numbers are explicit, so reordering members does not change them.
        /// </summary>
        SystemStatus = 0,
        Qualifications = 1,
        PredefinedTexts = 2,
        Attachments = 3,
        AgentsInfo = 4,
        ContactProperty = 5,
        AgentSubState = 6,
        AgentProperty = 7,
        SupervisionData = 8,
        ContextData = 9,
        CallbacksAgenda = 10,
        AddressBook = 11,
        AppendToABHistory = 12,
        LoadABHistory = 13,
        SaveABHistory = 14,
        WaitingContacts = 15,
        PickupQueues = 16,
        RecordingPlayback = 17,
        RecordingSave = 18,
        SoftphoneStats = 19
    }
}
