namespace ZalriRex.Tools.Remoting
{
    /// <summary>
    /// Formatter of objects sent over streams; EventImport holds one and calls none of its members.
    /// </summary>
    public class StreamFormatter
    {
    }
}
