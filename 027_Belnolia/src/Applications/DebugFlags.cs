using System;

namespace Belnolia.Applications
{
    [Flags]
    internal enum DebugFlags
    {
        SystemDataUpdates = 256
    }
}
