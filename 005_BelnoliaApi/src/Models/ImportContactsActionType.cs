using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models
{
    [DataContract]
    public enum ImportContactsActionType
    {
        [EnumMember]
        None,
        [EnumMember]
        Import,
        [EnumMember]
        Skip,
        [EnumMember]
        Replace
    }
}
