using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models
{
    [DataContract]
    public enum SignatureAlgorithm
    {
        [EnumMember]
        None,
        [EnumMember]
        HMACSHA1,
        [EnumMember]
        HMACSHA256
    }
}
