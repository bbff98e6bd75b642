using System;

namespace ZalriRex
{
    /// <summary>
    /// Pause ids the system sets itself, apart from the admin pauses: each starts with Prefix
    /// </summary>
    public static class WellknownPauseIds
    {
        public const string Prefix = "@@";
        public const string Initial = Prefix + "Initial";
        public const string AutoReadyDelay = Prefix + "AutoReadyDelay";
        public const string Forced = Prefix + "Forced";
        public const string SystemPage = Prefix + "SystemPage";
    }
}
