/*
 * Bit flags for debug output. Only SystemDataUpdates, with bit value 256, is defined.
 */
using System;

namespace Belnolia.Applications
{
    [Flags]
    internal enum DebugFlags
    {
        NONE = 0,
        SystemDataUpdates = 256
    }
}
