namespace ZalriRex.ApplicationServer.Applications
{
    /// <summary>
    /// CheckNumber result: positive blocks the number, negative lets it through.
    /// </summary>
    public enum BlackListCheckResult
    {
        NotBlacklisted = -1,
        Blacklisted = 1
    }
}
