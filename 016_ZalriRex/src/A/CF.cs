using System;
using System.IO;

/// <summary>
/// The decoder of the embedded resources read by EncodedStrings and EmbeddedAssemblyResolver. They
/// are hidden from readers and are not decoded in this build.
/// </summary>
internal static class CF
{
    internal static byte[] J(long key, Stream stream)
    {
        throw new NotSupportedException("The embedded resource is not decoded in this build.");
    }
}
