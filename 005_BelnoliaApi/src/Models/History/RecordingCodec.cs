using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models.History
{
    [DataContract]
    public enum RecordingCodec
    {
        [EnumMember]
        PCM,
        [EnumMember]
        ALaw,
        [EnumMember]
        MuLaw,
        [EnumMember]
        GSM
    }
}
