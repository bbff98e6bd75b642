using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models
{
    /// <summary>
    /// Meaning of a campaign field; values are those of ZalriRex.Admin.FieldMeanings, cast into it.
    /// </summary>
    [DataContract]
    public enum FieldMeaning
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Identifier = 1,
        [EnumMember]
        Customer = 2,
        [EnumMember]
        FirstName = 3,
        [EnumMember]
        LastName = 4,
        [EnumMember]
        PhoneNumber = 5,
        [EnumMember]
        AlternatePhoneNumber = 6,
        [EnumMember]
        DestinationNumber = 7,
        [EnumMember]
        DestinationOutboundNumber = 8,
        [EnumMember]
        OutboundSource = 9,
        [EnumMember]
        DestinationEmailAddress = 10,
        [EnumMember]
        AlternateEmailAddress = 11,
        [EnumMember]
        DestinationEmailSource = 12,
        [EnumMember]
        CallingNumber = 13,
        [EnumMember]
        CalledNumber = 14,
        [EnumMember]
        RequestNumber = 15,
        [EnumMember]
        CustomerAllowedContact = 16,
        [EnumMember]
        OptinTime = 17,
        [EnumMember]
        DistributionToDate = 18,
        [EnumMember]
        DistributionOnlyForOptinCategories = 19,
        [EnumMember]
        CLI = 20
    }
}
