namespace ZalriRex.ApplicationServer.Applications
{
    /// <summary>
    /// CheckNumber result of the US list: positive blocks the number, negative lets it through.
    /// </summary>
    public enum CheckDispostion
    {
        Permit = -1,
        Block = 1
    }
}
