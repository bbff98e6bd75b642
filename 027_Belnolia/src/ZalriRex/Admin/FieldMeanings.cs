using System;

namespace ZalriRex.Admin
{
    /// <summary>
    /// Meaning of a campaign data field (the spellings of one meaning share its value)
    /// </summary>
    public enum FieldMeanings
    {
        None = 0,
        Identifier = 1,
        Idsched = 1,
        Customer = 2,
        FirstName = 3,
        LastName = 4,
        PhoneNumber = 5,
        Telephone = 5,
        TelephoneNumber = 5,
        ALT_TEL = 6,
        DestinationNumber = 7,
        DestinationOutboundNumber = 8,
        OutboundSource = 9,
        DestinationEmailAddress = 10,
        EMAIL = 10,
        EMAIL_BIS = 11,
        DestinationEmailSource = 12,
        ANI = 13,
        CALLING_PARTY_TELEPHONE_NUMBER = 13,
        DNIS = 14,
        REQUEST_TELEPHONE_NUMBER = 15,
        FLDMEAN_CustomerAllowedContact = 16,
        FLDMEAN_OptinTime = 17,
        DISTRIBUTION_TO_DATE = 18,
        DISTRIBUTION_ONLY_FOR_OPTIN_OPTOUT9_CATEGORIES = 19,
        CLI = 20
    }
}
