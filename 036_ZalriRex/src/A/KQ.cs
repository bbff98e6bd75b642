using System;
using System.IO;

namespace A
{
    /// <summary>
    /// Decoder of the dialer's hidden string table and embedded resources; its member is missing
    /// and is not rebuilt, so reading the table stops here.
    /// </summary>
    internal static class KQ
    {
        internal static byte[] A(long seed, Stream stream)
        {
            throw new NotSupportedException("Hidden string table decoder is not available");
        }
    }
}
