/*
 * Holds a byte block that is read during class initialization from a manifest resource of this
 * assembly and passed through HN.J with 97. GetString turns an offset into that block into an
 * interned string; each entry there is a length prefix followed by UTF-16 bytes.
 */
using System;
using System.IO;
using System.Text;

namespace A
{
	internal class StringPool
	{
		internal static readonly byte[] Data;

		static StringPool()
		{
			if (Data == null)
			{
                string bs64 = "Q1JTaXBTZXJ2ZXIk";
                byte[] ab = Convert.FromBase64String(bs64);
                bs64 = System.Text.Encoding.UTF8.GetString(ab, 0, ab.Length);
                
                Stream S = System.Reflection.Assembly.GetExecutingAssembly().
                        GetManifestResourceStream(bs64);
                Data = HN.J(97, S);
			}
		}

		/// <summary>
		/// The top bits of the first byte choose the prefix size. If bit 7 is clear, one byte holds
		/// the length (0 to 127). The pattern 10 means two bytes with bit 7 masked off, and 11
		/// means four bytes with both top bits masked. For example, 0x81 0x04 gives
		/// (0x01&lt;&lt;8)|0x04 = 260. The length counts bytes, not characters.
		/// </summary>
		internal static string GetString(int offset)
		{
			int length = 0;
			
			if ((StringPool.Data[offset] & 128) == 0)
			{
				length = StringPool.Data[offset];
				offset++;
			}
			else if ((StringPool.Data[offset] & 64) == 0)
			{
				length = (StringPool.Data[offset] & -129) << 8;
				length |= StringPool.Data[offset + 1];
				offset += 2;
			}
			else
			{
				length = (StringPool.Data[offset] & -193) << 24;
				length |= StringPool.Data[offset + 1] << 16;
				length |= StringPool.Data[offset + 2] << 8;
				length |= StringPool.Data[offset + 3];
				offset += 4;
			}
			
			// A zero length returns the empty string without decoding anything.
			if (length < 1)
				return string.Empty;
			
			string R = System.Text.Encoding.Unicode.GetString(StringPool.Data, offset, length);
			
			// Interning gives every equal result the same shared instance.
			return string.Intern(R);
		}
	}
}
