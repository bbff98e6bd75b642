using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models
{
    /// <summary>
    /// Media of a contact destination; names follow ZalriRex.MediaType, which is parsed into it by name.
    /// </summary>
    [DataContract]
    [Flags]
    public enum MediaType
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Phone = 1,
        [EnumMember]
        Default = Phone,
        [EnumMember]
        Email = 2,
        [EnumMember]
        Chat = 4,
        [EnumMember]
        Fax = 8,
        [EnumMember]
        Sms = 16,
        [EnumMember]
        Video = 32
    }
}
