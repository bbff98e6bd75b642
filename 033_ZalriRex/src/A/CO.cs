namespace A
{
    /// <summary>
    /// Accessor of this part's string table: the number is the entry's offset in
    /// ResourceLoading.ResourceStrings.
    /// </summary>
    internal static class CO
    {
        internal static string A(int offset)
        {
            return ResourceLoading.ResourceStrings.GetString(offset);
        }
    }
}
