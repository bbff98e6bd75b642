using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models.Chat
{
    [DataContract]
    public enum ChatPartyRole
    {
        [EnumMember]
        Customer,
        [EnumMember]
        Agent,
        [EnumMember]
        Supervisor,
        [EnumMember]
        System
    }
}
