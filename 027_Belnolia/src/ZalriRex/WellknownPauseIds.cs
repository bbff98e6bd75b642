using System;

namespace ZalriRex
{
    /// <summary>
    /// Pause ids the system sets itself, apart from the admin pauses: each starts with Prefix.
    /// AutoReadyDelay is the id the agent client knows (Belnolia.Client.WellknownPauseIds).
    /// </summary>
    public static class WellknownPauseIds
    {
        public const string Prefix = "0000000000000000000011100000000";
        public const string AutoReadyDelay = Prefix + "1";
        public const string Initial = Prefix + "2";
        public const string Forced = Prefix + "3";
        public const string SystemPage = Prefix + "4";
    }
}
