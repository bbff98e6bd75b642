/*
 * Creates chat conversations, either bare or with a first party given by name, role and state
 * (Request by default).
 */
using Belnolia.Api.Models.Chat;
namespace Belnolia.Api.Channels
{
    public interface IChatApi
    {
        ChatConversation CreateConversation();
        ChatConversation CreateConversation(string firstPartyName, ChatPartyRole firstPartyRole, ChatPartyState firstPartyState = ChatPartyState.Request);
    }
}
