namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// How the body of an HTTP packet is transferred
    /// </summary>
    public enum HttpServerTransferMode
    {
        Default = 0
    }
}
