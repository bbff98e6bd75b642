namespace ZalriRex.Dialer
{
    /// <summary>
    /// The system data columns (table alias SD) a campaign's contact lists keep beside the
    /// customer data; a setting that names a system field gives its number after the
    /// "z10000000000000000000000000001" prefix, and the name is the column.
    /// </summary>
    public enum SystemFieldMeanings
    {
        State = 0,
        CurrentActivity = 1,
        DialStartDate = 2,
        DialEndDate = 3,
        DialingModeOverride = 4,
        Excluded = 5,
        ExpectedProfit = 6,
        ImportSequence = 7,
        ImportTag = 8,
        LastDialStatus = 9,
        LastDialStatusCount = 10,
        LastHandlerActivity = 11,
        LastOriginator = 12,
        MaxDialAttempts = 13,
        OriginatorStrategy = 14,
        TargetDestination = 15,
        TargetHandler = 16,
        TargetMedia = 17,
        TotalDialed = 18,
        UUI = 19,
        Voicemail = 20,
        VoicemailResource = 21
    }
}
