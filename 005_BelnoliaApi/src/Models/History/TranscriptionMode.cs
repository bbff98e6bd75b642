using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models.History
{
    [DataContract]
    public enum TranscriptionMode
    {
        [EnumMember]
        Automatic,
        [EnumMember]
        Manual
    }
}
