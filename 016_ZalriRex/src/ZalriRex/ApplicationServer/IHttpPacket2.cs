namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// An HTTP packet whose body may be received into a temporary file and handled once complete
    /// </summary>
    public interface IHttpPacket2 : IHttpPacket
    {
        bool HandleAfterCompletion { get; set; }

        bool UseTempFile { get; set; }

        string TempFileName { get; }
    }
}
