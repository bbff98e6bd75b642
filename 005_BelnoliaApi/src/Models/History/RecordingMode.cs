using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models.History
{
    [DataContract]
    public enum RecordingMode
    {
        [EnumMember]
        Full,
        [EnumMember]
        Partial
    }
}
