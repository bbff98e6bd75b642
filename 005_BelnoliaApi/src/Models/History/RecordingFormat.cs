using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models.History
{
    [DataContract]
    public enum RecordingFormat
    {
        [EnumMember]
        Wav,
        [EnumMember]
        Mp3
    }
}
