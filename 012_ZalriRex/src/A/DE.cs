using System;
using System.IO;

namespace A
{
    /// <summary>
    /// The decoder of the embedded string table read by EmbeddedStrings. The table is hidden from
    /// readers and is not decoded in this build.
    /// </summary>
    internal static class DE
    {
        internal static byte[] J(long key, Stream stream)
        {
            throw new NotSupportedException("The embedded string table is not decoded in this build.");
        }
    }
}
