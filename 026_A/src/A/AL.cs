namespace A
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Text;

    /// <remarks>Storage of encrypted <see cref="String"/> values.</remarks>
    internal class AL
    {
        /// <summary>
        /// Storage space for internal keyval table.
        /// </summary>
        internal static readonly byte[] v = null;

        /// <summary>
        /// Loads the embedded table once per AppDomain, before any text is read.
        /// </summary>
        static AL()
        {
            if (AL.v == null)
            {
                var s = "Q3JOaXh4aXNBZ2VuZGEk";
                var bKeyValSrc = System.Convert.FromBase64String(s);
                s = Encoding.UTF8.GetString(bKeyValSrc, 0, bKeyValSrc.Length);
                Stream fsKeyVal = Assembly.GetExecutingAssembly().GetManifestResourceStream(s);

                // Every AL.A lookup reads from this decoded byte table.
                AL.v = ZK.A(97L, fsKeyVal);
            }
        }

        /// <summary>
        /// Gets string at specified position in AL file and returns readed <b>String</b> instance.
        /// </summary>
        /// <remarks>It is guarantied that the returned string is interned by common language runtime. Format of the data in
        /// the KeyVal file is: the string length is stored int 7bit-encoded format starting at <paramref name="nPosition"/>
        /// byte. The length is followed by the actual string data that are UTF16 coded.</remarks>
        /// <param name="nPosition">File position.</param>
        /// <returns>Instance of <b>String</b> class.</returns>
        internal static string A(int nPosition)
        {
            // The length is counted in bytes, not characters, because it is passed directly to the
            // UTF-16 decoder.
            Int32 nLength = 0;

            // extract 7bit encoded length
            if ((v[nPosition] & 0x80) == 0)
            {
                // if the highest bit is 0 then it is one byte length
                nLength = v[nPosition++];
            }
            else if ((v[nPosition] & 0x40) == 0)
            {
                // if the bit 6 is zero then it is two byte length
                nLength = (v[nPosition++] & ~0x80) << 8;
                // Two-byte form: bit 7 is masked off, giving lengths up to 0x3FFF; for example
                // 0x81 0x00 gives 256.
                nLength |= v[nPosition++];
            }
            else
            {
                // otherwise it is 4 byte length
                nLength = (v[nPosition++] & ~0xc0) << 24;
                // Four-byte form: the top two bits of the first byte are flags, and the remaining
                // 30 bits are the big-endian length.
                nLength |= v[nPosition++] << 16;
                nLength |= v[nPosition++] << 8;
                nLength |= v[nPosition++];
            }

            // A zero length yields an empty string without decoding anything.
            if (nLength < 1)
                return String.Empty;

            String sResult = Encoding.Unicode.GetString(v, nPosition, nLength);
            // Interning lets repeated lookups of the same offset share a single string instance.
            return string.Intern(sResult);
        }
    }
}
