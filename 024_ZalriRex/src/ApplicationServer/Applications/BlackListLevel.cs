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
}
