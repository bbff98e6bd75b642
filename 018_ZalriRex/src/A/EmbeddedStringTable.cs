/*
 * Reads a byte table once from a manifest resource, through MG.J, and returns strings stored in it
 * by offset as interned strings. Each entry is a big-endian length prefix, one, two or four bytes
 * wide by its top bits, followed by that many bytes of UTF-16 text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace A
{
	internal class EmbeddedStringTable
	{
		internal static readonly byte[] Data;

		static EmbeddedStringTable()
		{
			if (Data == null)
			{
				string text = "Q1JEZWZhdWx0Q29udHJvbGxlciQ=";
				byte[] array = Convert.FromBase64String(text);
				text = Encoding.UTF8.GetString(array, 0, array.Length);
				Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(text);
				Data = MG.J(97L, manifestResourceStream);
			}
		}

		internal static string GetString(int offset)
		{
			int num = 0;

			if ((Data[offset] & 128) == 0)
			{
				num = Data[offset];
				offset++;
			}
			else if ((Data[offset] & 64) == 0)
			{
				// Two-byte form: 0x81 0x02 clears the flag bit, giving a length of 0x0102 = 258
				// bytes.
				num = (Data[offset] & -129) << 8;
				num |= Data[offset + 1];
				offset += 2;
			}
			else
			{
				num = (Data[offset] & -193) << 24;
				num |= Data[offset + 1] << 16;
				num |= Data[offset + 2] << 8;
				num |= Data[offset + 3];
				offset += 4;
			}
			if (num < 1)
			{
				return string.Empty;
			}
			string @string = Encoding.Unicode.GetString(Data, offset, num);
			return string.Intern(@string);
		}
	}
}
