namespace ZalriRex.Shared
{
    /// <summary>
    /// Log sources of the settings classes: Event for the settings read, Warning for the errors
    /// that are logged even with debugging off.
    /// </summary>
    public static class DebugLevels
    {
        public const string Event = "Event";
        public const string Warning = "Warning";
    }
}
