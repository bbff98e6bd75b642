using System;
using System.Runtime.Serialization;

namespace Belnolia.Api.Models
{
    /// <summary>
    /// Action of a qualification; values are those of ZalriRex.Admin.QualificationAction, cast into it.
    /// </summary>
    [DataContract]
    public enum QualificationActionType
    {
        [EnumMember]
        None = 0,
        [EnumMember]
        Recall = 1,
        [EnumMember]
        RetryAt = 2,
        [EnumMember]
        RetryNotBefore = 3,
        [EnumMember]
        DoNotRetry = 4,
        [EnumMember]
        DoNotRetryRequest = 5,
        [EnumMember]
        DoNotRetryRequestWithCallback = 6,
        [EnumMember]
        DoNotRetryRequestWithCallbackCall = 7,
        [EnumMember]
        Callback = 8,
        [EnumMember]
        TargetedCallback = 9,
        [EnumMember]
        ChangeActivity = 10,
        [EnumMember]
        Black = 11,
        Blacklist = Black,
        [EnumMember]
        Preview = 12,
        [EnumMember]
        Search = 13,
        [EnumMember]
        SuggestCallback = 14,
        [EnumMember]
        SuggestCallbackAgentId = 15,
        [EnumMember]
        SuggestCallbackSameTarget = 16,
        [EnumMember]
        SuggestDoNotRetry = 17,
        [EnumMember]
        SuggestHistoryEndDate = 18,
        [EnumMember]
        SuggestRetryAt = 19,
        [EnumMember]
        SuggestRetryNotBefore = 20,
        [EnumMember]
        FutureCallback = 21
    }
}
