using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models.Chat
{
    [DataContract]
    public enum ChatActionType
    {
        [EnumMember]
        Message,
        [EnumMember]
        Join,
        [EnumMember]
        Leave,
        [EnumMember]
        Typing,
        [EnumMember]
        StateChange
    }
}
