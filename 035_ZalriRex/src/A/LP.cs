using System;
using System.IO;

namespace A
{
  /// <summary>
  /// Decoder of the part's hidden string table (ResourceStrings); its member is missing and is not
  /// rebuilt, so reading the table stops here.
  /// </summary>
  internal static class LP
  {
    internal static byte[] J(int seed, Stream stream)
    {
      throw new NotSupportedException("Hidden string table decoder is not available");
    }
  }
}
