/*
 * Turns a resource stream into plain bytes. A header byte, stored inverted, flags whether the
 * payload is DES-decrypted, deflate-inflated, both or neither, and B applies the flagged steps in
 * that order. Intermediate data goes into two static memory streams shared by all calls. The
 * keyless A overload holds syncRoot while B runs, and the keyed overload calls B directly when a
 * HostProtectionException is raised.
 */
namespace A
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using System.Security.Cryptography;

    internal class ZK
    {
        /// <summary>
        /// These buffers are reused across calls: B resets their position to zero each time instead
        /// of allocating new streams.
        /// </summary>
        private static readonly object syncRoot;
        private static readonly MemoryStream decrypted;
        private static readonly MemoryStream inflated;

        static ZK()
        {
            ZK.decrypted = new MemoryStream(0);
            ZK.inflated = new MemoryStream(0);
            ZK.syncRoot = new object();
        }

        /// <summary>
        /// Parses the public key token from the assembly display name into 8 bytes. It returns null
        /// when the name has no token, shows a null token, or cannot be parsed.
        /// </summary>
        private static byte[] GetPublicKeyToken(Assembly assembly)
        {
            try
            {
                String sAL = assembly.FullName;
                int nCut = sAL.IndexOf("PublicKeyToken=");
                if (nCut < 0)
                    nCut = sAL.IndexOf("publickeytoken=");
                if (nCut < 0)
                    return null;

                // 15 is the length of the search text, which leaves nCut on the first hex digit; a
                // token shown as null begins with n.
                nCut += 15;
                if ((sAL[nCut] == 'n') || (sAL[nCut] == 'N'))
                    return null;

                String sALToken = sAL.Substring(nCut, 16);
                Int64 nValue = Int64.Parse(sALToken, System.Globalization.NumberStyles.HexNumber);
                byte[] vOutput = BitConverter.GetBytes(nValue);
                // Int64.Parse reads the 16 hex digits as one number, and BitConverter writes it in
                // machine byte order. Reversing on a little-endian machine restores the text
                // order, so 0123456789abcdef gives the bytes 01 23 45 67 89 ab cd ef.
                Array.Reverse(vOutput);

                return vOutput;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Standard decrypt with <see cref="ZK"/> (data cipher) method.
        /// </summary>
        internal static byte[] A(Stream input)
        {
            lock (ZK.syncRoot)
            {
                return ZK.B(97L, input);
            }
        }

        internal static byte[] A(long key, Stream input)
        {
            try
            {
                return ZK.A(input);
            }
            catch (System.Security.HostProtectionException)
            {
                return ZK.B(97L, input);
            }
        }

        internal static byte[] B(long key, Stream input)
        {
            Stream fsStream = input;
            MemoryStream msResult = null;

            // The first byte is inverted to give the flags: a stored 0xF5 yields 0x0A, which sets
            // bit value 2 (decrypt) and bit value 8 (inflate). The next two header bytes are
            // skipped.
            ushort nEncFlags = (ushort)input.ReadByte();
            nEncFlags = (ushort)~nEncFlags;
            for (Int32 i = 1; i < 3; i++)
                { input.ReadByte(); }

            if ((nEncFlags & 2) != 0)
            {
                DESCryptoServiceProvider cpLite = new DESCryptoServiceProvider();
                byte[] vIVBlock = new byte[8];
                input.Read(vIVBlock, 0, vIVBlock.Length);
                cpLite.IV = vIVBlock;

                // The 8 bytes after the IV are the key; when they are all zero, the assembly's
                // public key token is used as the key instead.
                byte[] vAL = new byte[8];
                input.Read(vAL, 0, vAL.Length);
                bool emptyKey = true;
                foreach (byte test in vAL) if (test != 0) { emptyKey = false; break; }
                if (emptyKey) { vAL = GetPublicKeyToken(Assembly.GetExecutingAssembly()); }
                cpLite.Key = vAL;

                ZK.decrypted.Position = 0;

                //
                // Custom CBC decryption
                //
                ICryptoTransform transform = cpLite.CreateDecryptor();
                int block = transform.InputBlockSize;
                byte[] bufTransformed = new byte[transform.OutputBlockSize];
                byte[] bufIn = new byte[transform.InputBlockSize];
                int position = (int)input.Position;
                // Whole blocks are transformed only while more than one block remains, which
                // leaves the last block for TransformFinalBlock to strip the padding. With 8-byte
                // blocks, data starting at 19 and a length of 43, the loop reads at 19 and 27,
                // then the final read takes the 8 bytes at 35.
                for (; position + block < input.Length; position += block)
                {
                    input.Read(bufIn, 0, block);
                    int count = transform.TransformBlock(bufIn, 0, block, bufTransformed, 0);
                    ZK.decrypted.Write(bufTransformed, 0, count);
                }
                // final block with padding
                input.Read(bufIn, 0, (int)(input.Length - position));
                byte[] bufFinalT = transform.TransformFinalBlock(bufIn, 0, (int)(input.Length - position));
                ZK.decrypted.Write(bufFinalT, 0, bufFinalT.Length);

                fsStream = ZK.decrypted;
                fsStream.Position = 0;
                msResult = ZK.decrypted;
            }

            // Inflation reads from the decrypted buffer when the decrypt flag was set, otherwise
            // straight from the input after the header. A failure while inflating is ignored, and
            // the result stays as it was set before.
            if ((nEncFlags & 8) != 0)
                try
                {
                    ZK.inflated.Position = 0;

                    DeflateStream zsDecompress = new DeflateStream(fsStream, CompressionMode.Decompress);

                    int block = 1000;
                    byte[] vDecomp = new byte[block];
                    int cnt = 0;
                    do
                    {
                        // Reading stops at the first read shorter than the 1000-byte buffer.
                        cnt = zsDecompress.Read(vDecomp, 0, block);
                        if (cnt > 0) { ZK.inflated.Write(vDecomp, 0, cnt); }
                    }
                    while (cnt >= block);

                    msResult = ZK.inflated;
                }
                catch (Exception) { }

            // With neither flag set, the bytes remaining after the three header bytes are returned
            // unchanged.
            if (msResult != null)
                return msResult.ToArray();

            // use the passed stream as is
            byte[] vResult = new byte[input.Length - input.Position];
            input.Read(vResult, 0, vResult.Length);
            return vResult;
        }
    }
}
