namespace Belnolia.Client
{
    /// <summary>
    /// Separators of the agent client's form and text data: "key=value" pairs, one item a line
    /// </summary>
    public static class ProtocolOptions
    {
        public static readonly char[] ValueSeparator = new char[] { '=' };
        public static readonly char[] LineSeparator = new char[] { '\r', '\n' };
    }
}
