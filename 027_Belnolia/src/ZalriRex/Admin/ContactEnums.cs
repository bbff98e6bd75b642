using System;

namespace ZalriRex.Admin
{
    /// <summary>
    /// State of a contact row in a campaign database
    /// </summary>
    public enum enCampaignState
    {
        CS_NEW = 0,
        CS_PROCESSING = 1,
        CS_PROCESSED = 2
    }

    /// <summary>
    /// How a contact row of a campaign database is dialed
    /// </summary>
    public enum enDialingMode
    {
        AutomaticDialingMode = 0,
        CPDDialingMode = 1
    }
}
