using System;

namespace ZalriRex.Admin
{
    /// <summary>
    /// Action of a qualification or of a callback rule
    /// </summary>
    public enum QualificationAction
    {
        None = 0,
        Recall = 1,
        RetryAt = 2,
        RetryNotBefore = 3,
        DoNotRetry = 4,
        DoNotRetryRequest = 5,
        DoNotRetryRequestWithCallback = 6,
        DoNotRetryRequestWithCallbackCall = 7,
        Callback = 8,
        TargetedCallback = 9,
        ChangeActivity = 10,
        Black = 11,
        Preview = 12,
        Search = 13,
        SuggestCallback = 14,
        SuggestCallbackAgentId = 15,
        SuggestCallbackSameTarget = 16,
        SuggestDoNotRetry = 17,
        SuggestHistoryEndDate = 18,
        SuggestRetryAt = 19,
        SuggestRetryNotBefore = 20
    }
}
