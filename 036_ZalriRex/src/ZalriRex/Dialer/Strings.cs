namespace ZalriRex.Dialer
{
    /// <summary>
    /// The dialer's hidden strings, read by offset from the part's string table.
    /// </summary>
    internal static class Strings
    {
        internal static string R(int offset)
        {
            return global::A.StringTable.Get(offset);
        }
    }
}
