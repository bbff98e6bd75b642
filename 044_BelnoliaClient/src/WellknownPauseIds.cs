/*
 * Holds one shared, read-only pause identifier string for callers to reuse.
 */
namespace Belnolia.Client
{
    public static class WellknownPauseIds
    {
        public static readonly string AutoReadyDelay = "00000000000000000000111000000001";
    }
}
