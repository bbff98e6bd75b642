namespace Belnolia.Api.Models.Chat
{
    /// <summary>
    /// A party of a chat conversation.
    /// </summary>
    public interface IChatParty
    {
        string ConversationId { get; }

        string PartyId { get; }

        string Name { get; }

        ChatPartyRole Role { get; }

        ChatPartyState State { get; }
    }
}
