using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models
{
    [DataContract]
    public enum ContactDirection
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Inbound = 1,
        [EnumMember]
        Outbound = 2
    }
}
