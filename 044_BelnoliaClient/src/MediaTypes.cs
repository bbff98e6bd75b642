/*
 * Bit flags that combine media kinds; Any sets all eight bits.
 */
using System;

namespace Belnolia.Client
{
    [Flags]
    public enum MediaTypes : byte

    {
        None = 0x00,
        Voice = 0x01,
        Mail = 0x02,
        Chat = 0x04,
        Any = 0xFF,

    }
}
