using System;
using Belnolia.Api.Models.Chat;

namespace Belnolia.Api.Channels
{
    /// <summary>
    /// Opens chat conversations: a new conversation gets an id and, when a first party is given,
    /// that party as its owner and only member (the conversation then waits for the others).
    /// </summary>
    public class ChatApi : IChatApi
    {
        public ChatConversation CreateConversation()
        {
            return new Conversation(Guid.NewGuid().ToString("N"), null);
        }

        public ChatConversation CreateConversation(string firstPartyName, ChatPartyRole firstPartyRole, ChatPartyState firstPartyState = ChatPartyState.Request)
        {
            string conversationId = Guid.NewGuid().ToString("N");
            return new Conversation(conversationId, new Party(conversationId, firstPartyName, firstPartyRole, firstPartyState));
        }

        private class Party : ChatParty
        {
            public Party(string conversationId, string name, ChatPartyRole role, ChatPartyState state)
            {
                ConversationId = conversationId;
                PartyId = Guid.NewGuid().ToString("N");
                Name = name;
                Role = role;
                State = state;
                ConnectionTime = DateTime.Now;
                LastActionTime = ConnectionTime;
            }
        }

        private class Conversation : ChatConversation
        {
            public Conversation(string conversationId, ChatParty owner)
            {
                ConversationId = conversationId;
                Owner = owner;
                Parties = owner == null ? new ChatParty[0] : new[] { owner };
                if (owner != null)
                    State = ChatConversationState.Waiting;
            }
        }
    }
}
