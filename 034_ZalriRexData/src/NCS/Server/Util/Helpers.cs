namespace NCS.Server.Util
{
    public static class Helpers
    {
        /// <summary>
        /// The text cut to at most maxLength characters; null stays null.
        /// </summary>
        public static string TruncateString(string value, int maxLength)
        {
            if (value == null || value.Length <= maxLength)
                return value;
            return value.Substring(0, maxLength);
        }
    }
}
