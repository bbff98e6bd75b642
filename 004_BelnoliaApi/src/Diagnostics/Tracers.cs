/*
 * Holds shared trace sources built once by the static constructor. All levels pass unless
 * configuration under the source name changes that.
 */
using System.Diagnostics;

namespace Belnolia.Api.Diagnostics
{
    public static class Tracers
    {
        static readonly SourceLevels DefaultLevel = SourceLevels.All;

        public static readonly TraceSource RealtimeContacts;

        static Tracers()
        {
            RealtimeContacts = new TraceSource("Belnolia.Api.Realtime.Contacts", DefaultLevel);
        }
    }
}
