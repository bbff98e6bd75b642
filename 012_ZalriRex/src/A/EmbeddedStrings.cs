/*
 * Loads a byte table once, in the static constructor, and serves length-prefixed UTF-16 strings
 * from it by byte offset. The resource name is kept Base64-encoded and decoded at type
 * initialisation. The resource stream, opened from the executing assembly's manifest, goes with
 * the constant 97L to DE.J, and the result becomes Data. GetString reads a 1-, 2- or 4-byte
 * big-endian length header at the given offset and returns the interned string that follows it.
 */
using System;
using System.IO;
using System.Reflection;

namespace A
{
    class EmbeddedStrings
    {
        private const int defLength_Variable = 0x80;
        private const int defLength_Long = 0x40;

        /// <summary>
        /// Assigned only in the static constructor, so every GetString call sees the table loaded
        /// by then.
        /// </summary>
        internal static readonly byte[] Data;

        static EmbeddedStrings()
        {
            #region Global Data
            if(Data == null)
			{
                #region Resource data
				string resname = "Q1JBcHBTZXJ2ZXIk";
				byte[] resdata = Convert.FromBase64String(resname);
				resname = System.Text.Encoding.UTF8.GetString(resdata);
				Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resname);
				Data = DE.J(97L, stream);
                #endregion
            }
            #endregion
        }

        internal static string GetString(int offset)
        {
            int L = 0;
            // The top two bits of the first byte choose the header size. With 0x80 clear, one byte
            // holds a 7-bit length. With 0x80 set and 0x40 clear, two bytes hold a 14-bit length.
            // With both set, four bytes hold a 30-bit length. For example, bytes 0x81 0x2C give
            // (0x01 << 8) | 0x2C = 300.
            if(((Data[offset] & defLength_Variable) == 0))
            {
                L = Data[offset];
                offset += 1;
            }
            else if(((Data[offset] & defLength_Long) == 0))
            {
                L = ((Data[offset] & ~defLength_Variable) << 8);
                L |= Data[(offset + 1)];
                offset += 2;
            }
            else
            {
                L = ((Data[offset] & ~(defLength_Variable | defLength_Long)) << 24);
                L |= (Data[(offset + 1)] << 16);
                L |= (Data[(offset + 2)] << 8);
                L |= Data[(offset + 3)];
                offset += 4;
            }
            // L counts bytes, not characters: a header of 10 yields five UTF-16 characters, and a
            // zero length returns an empty string without reading any payload.
            if((L < 1))
                return String.Empty;
            string s = System.Text.Encoding.Unicode.GetString(Data, offset, L);
            // Interning makes repeated reads of equal text return one shared string instance.
            return String.Intern(s);
        }
    }
}
