using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models.History
{
    [DataContract]
    public enum PayloadEncoding
    {
        [EnumMember]
        None,
        [EnumMember]
        Base64
    }
}
