namespace ZalriRex.ApplicationServer.Applications
{
    /// <summary>
    /// Level bits of a blacklist row: bit 1 blocks every call, bit 2 marks the national
    /// do-not-call register; a row with both has level 3.
    /// </summary>
    public enum BlackListLevel
    {
        BlacklistedAll = 1,
        BlacklistedDNCR = 2
    }

    /// <summary>
    /// The level a cached number keeps when it is added again: levels 1 and 2 combine into 3, as
    /// the providers' commands combine them in the table.
    /// </summary>
    public static class BlackListLevels
    {
        public static int Merge(int oldLevel, int level)
        {
            const int both = (int)(BlackListLevel.BlacklistedAll | BlackListLevel.BlacklistedDNCR);
            if ((level == (int)BlackListLevel.BlacklistedDNCR && (oldLevel == (int)BlackListLevel.BlacklistedAll || oldLevel == both))
                || (level == (int)BlackListLevel.BlacklistedAll && (oldLevel == (int)BlackListLevel.BlacklistedDNCR || oldLevel == both)))
                return both;
            return level;
        }
    }
}
