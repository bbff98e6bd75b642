using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models.Chat
{
    [DataContract]
    public enum ChatConversationState
    {
        [EnumMember]
        Undefined,
        [EnumMember]
        Waiting,
        [EnumMember]
        Active,
        [EnumMember]
        Closed
    }
}
