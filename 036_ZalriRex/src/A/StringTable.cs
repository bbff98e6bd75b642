/*
 * Loads a byte table from an embedded resource once, when the type is first used, and decodes
 * strings from it by offset as a length prefix followed by UTF-16 bytes, returning interned
 * copies.
 */
using System;
using System.Reflection;

namespace A {
    internal class StringTable {
        internal static readonly byte[] data;

        static StringTable() {
            if (data == null) {
                String name = "RGlhbGVyJA==";
                Byte[] bytes = Convert.FromBase64String(name);
                name = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                System.IO.Stream stream = Assembly.GetExecutingAssembly().
                    GetManifestResourceStream(name);
                // Stores whatever KQ.A returns for this stream; every Get call indexes into it.
                data = KQ.A(97L, stream);
            }
        }

        public StringTable() {
        }

        internal static String Get(int offset) {
            Int32 length = 0;
            // Top bit clear means a one-byte length of 0 to 127. Bits 10 mean two bytes carrying
            // 14 length bits, e.g. 0x81 0x02 gives 258. Bits 11 mean four bytes carrying 30 length
            // bits.
            if ((data[offset] & 128) == 0) {
                length = data[offset];
                offset++;
            }
            else if ((data[offset] & 64) == 0) {
                length = (data[offset] & -129) << 8;
                length |= data[offset + 1];
                offset += 2;
            }
            else {
                length = (data[offset] & -193) << 24;
                length |= data[offset + 1] << 16;
                length |= data[offset + 2] << 8;
                length |= data[offset + 3];
                offset += 4;
            }
            if (length < 1) return String.Empty;
            // The length counts bytes, not characters, so 258 bytes yield 129 characters.
            System.String text = System.Text.Encoding.Unicode.GetString(data, offset, length);
            return System.String.Intern(text);
        }
    }
}
