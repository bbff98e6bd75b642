/*
 * Loads one embedded resource into a shared byte buffer once, then reads length-prefixed UTF-16
 * strings out of that buffer by offset. The static constructor fills Data before any GetString
 * call can run, so every lookup reads the same buffer. Each returned string is interned, so
 * repeated lookups of the same text yield one shared instance.
 */
using System;
using System.IO;
using System.Reflection;

namespace A
{
  internal class ResourceStrings
  {
    internal static readonly byte[] Data;

    static ResourceStrings()
    {
      if (Data == null)
      {
        // The manifest resource name is kept as Base64 and turned back into text with UTF-8 before
        // the lookup.
        String resourceName = "RGF0YU1hbmFnZXIk";
        byte[] bytes = Convert.FromBase64String(resourceName);
        resourceName = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);

        Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);

        // The stream's contents are handed to LP.J together with 97, and the byte array it returns
        // becomes the buffer.
        Data = LP.J(97, stream);
      }
    }

    /// <summary>
    /// The offset must point at a length prefix. Its top bits choose the width: a clear high bit
    /// gives a 1-byte length of 0 to 127. Bits 10 give a 2-byte length of up to 14 bits. Bits 11
    /// give a 4-byte length of up to 30 bits. For example, bytes 0x81 0x02 give (0x01 &lt;&lt; 8) |
    /// 0x02 = 258 bytes, which is 129 UTF-16 characters starting at offset + 2.
    /// </summary>
    internal static string GetString(int offset)
    {
      int length = 0;

      if ((Data[offset] & 128) == 0)
      {
        length = Data[offset];
        offset++;
      }
      else if ((Data[offset] & 64) == 0)
      {
        length = (Data[offset] & ~128) << 8;
        length |= (Data[offset + 1]);
        offset += 2;
      }
      else
      {
        length = (Data[offset] & ~192) << 24;
        length |= (Data[offset + 1]) << 16;
        length |= (Data[offset + 2]) << 8;
        length |= Data[offset + 3];
        offset += 4;
      }

      // A zero length skips decoding and returns the empty string.
      if (length < 1)
        return string.Empty;

      String text = System.Text.Encoding.Unicode.GetString(Data, offset, length);
      return String.Intern(text);
    }
  }
}
