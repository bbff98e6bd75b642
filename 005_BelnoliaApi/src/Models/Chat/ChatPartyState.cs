using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models.Chat
{
    [DataContract]
    public enum ChatPartyState
    {
        [EnumMember]
        Request,
        [EnumMember]
        Connected,
        [EnumMember]
        Disconnected
    }
}
