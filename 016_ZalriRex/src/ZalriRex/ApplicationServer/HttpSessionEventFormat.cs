namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Format of the events sent to an event request (the "fmt" parameter of __events)
    /// </summary>
    public enum HttpSessionEventFormat
    {
        Json = 0,
        Text,
        XmlWriterString,
        Action,
        DotNetBinary
    }
}
