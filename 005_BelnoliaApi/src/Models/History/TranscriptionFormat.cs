using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models.History
{
    [DataContract]
    public enum TranscriptionFormat
    {
        [EnumMember]
        Text,
        [EnumMember]
        Json,
        [EnumMember]
        Xml
    }
}
