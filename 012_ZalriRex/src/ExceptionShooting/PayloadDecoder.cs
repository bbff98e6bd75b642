using System;
using System.IO;

namespace ExceptionShooting
{
    /// <summary>
    /// Decoder of the embedded, encoded assembly payload read by EmbeddedAssemblyLoader. The
    /// payload is hidden content of the original build and is not decoded here.
    /// </summary>
    internal static class PayloadDecoder
    {
        internal static byte[] Decode(long key, Stream payload)
        {
            throw new NotSupportedException("Embedded payload decoding is not available.");
        }
    }
}
