using System;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;

namespace ZalriRex.Dialer.Loader
{
    internal class StreamDecoder
    {
        static StreamDecoder()
        {
            // The two buffers are shared by every decode and reused instead of being disposed, so
            // their contents are valid only until the next decode.
            _memoryCompressed = new MemoryStream(0);
            _memoryDecompressed = new MemoryStream(0);
            _lockObject = new object();
        }

        private static string GetAssemblyPublicKeyName(Assembly assembly)
        {
            string str = assembly.FullName;
            int n = str.IndexOf(',');
            // Keeps the simple name, the part of the full name before the first comma.
            if (n >= 0) str = str.Substring(0, n);
            return str;
        }

        private static byte[] GetAssemblyPublicKeyData(Assembly assembly)
        {
            try
            {
                String publicKeyClue = assembly.FullName;
                int pkoffs = publicKeyClue.IndexOf("PublicKeyToken=");
                if (pkoffs < 0)
                {
                    pkoffs = publicKeyClue.IndexOf("publickeytoken=");
                }
                if (pkoffs < 0)
                {
                    return null;
                }
                // Skips past the 15 characters of the "PublicKeyToken=" label. A value starting
                // with n means the assembly has no token, so null is returned.
                pkoffs += 15;
                if ((publicKeyClue[pkoffs] == 'n') || (publicKeyClue[pkoffs] == 'N'))
                {
                    return null;
                }
                String publicKeyStr = publicKeyClue.Substring(pkoffs, 16);
                long publicKeyDword = Int64.Parse(publicKeyStr, NumberStyles.HexNumber);
                byte[] publicKeyResult = BitConverter.GetBytes(publicKeyDword);
                // Reversed so the bytes follow the order of the hex text, first pair first.
                Array.Reverse(publicKeyResult);
                return publicKeyResult;

            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Lock protecting the two shared memory streams that cannot be accessed by more than one thread.
        /// </summary>
        private static readonly object _lockObject;

        /// <summary>
        /// Streams we need to avoid closing
        /// </summary>
        static readonly MemoryStream _memoryCompressed = null;
        static readonly MemoryStream _memoryDecompressed = null;

        static internal byte[] SharedDecode(Stream stream)
        {
            // The lock guards the shared buffers; two decodes at once would overwrite each other's
            // data.
            lock (_lockObject)
            {
                return InternalDecode(97L, stream);
            }
        }

        /// <summary>
        /// Decodes the stream under the shared lock, falling back to an unlocked decode on host protection errors.
        /// </summary>
        /// <param name="streamSeed"></param>
        /// <param name="stream"></param>
        /// <returns></returns>
        static internal byte[] SafeDecode(long streamSeed, Stream stream)
        {
            try
            {
                return SharedDecode(stream);
            }
            catch (System.Security.HostProtectionException)
            {
                // Falls back to decoding without the lock, which uses the same shared buffers.
                return InternalDecode(97L, stream);
            }
        }

        /// <summary>
        /// Global decryption procedure. It decrypts and/or decompresses the stream according to its header.
        /// </summary>
        /// <param name="streamSeed">The decryption seed: salt</param>
        /// <param name="stream">The stream to decrypt.</param>
        /// <returns>The decryted block as a byte[] array.</returns>
        static internal byte[] InternalDecode(long streamSeed, Stream stream)
        {
            Stream inputStream = stream;
            MemoryStream outStream = null;

            // The first header byte is stored inverted; bit 2 selects decryption and bit 8
            // decompression. The next two header bytes are skipped.
            ushort transformType = (ushort)stream.ReadByte(); transformType = (ushort)(~transformType);

            for (int i = 1; i < 3; i++)
                stream.ReadByte();


            // read the protection mode ...

            if ((transformType & 2) != 0)
            {
                DESCryptoServiceProvider desCrypto = new DESCryptoServiceProvider();
                byte[] IV = new byte[8];
                int rs = stream.Read(IV, 0, 8);
                desCrypto.IV = IV;
                byte[] key = new byte[8];
                int rk = stream.Read(key, 0, 8);
                bool nullK = true;
                foreach (byte b in key)
                    if (b != 0)
                    {
                        nullK = false;
                        break;
                    }
                if (nullK) key = GetAssemblyPublicKeyData(Assembly.GetExecutingAssembly());
                desCrypto.Key = key;
                _memoryCompressed.Position = 0;
                _memoryCompressed.SetLength(0);

                ICryptoTransform transform = desCrypto.CreateDecryptor();

                int inputSize = transform.InputBlockSize;
                int outputSize = transform.OutputBlockSize;

                byte[] output = new byte[transform.OutputBlockSize];
                byte[] block = new byte[transform.InputBlockSize];
                // DO IT
                int n = (int)stream.Position;
                // Whole blocks are decrypted while more than one block remains; the rest, up to a
                // full block, goes through TransformFinalBlock, which also removes the padding.
                for (; n + inputSize < stream.Length; n += inputSize)
                {
                    int r = (int)stream.Read(block, 0, inputSize);
                    int len = transform.TransformBlock(block, 0, inputSize, output, 0);
                    _memoryCompressed.Write(output, 0, len);
                }
                // FINISH
                int rx = stream.Read(block, 0, (int)(stream.Length - n));
                byte[] cpt = transform.TransformFinalBlock(block, 0, (int)(stream.Length - n));
                _memoryCompressed.Write(cpt, 0, cpt.Length);

                inputStream = _memoryCompressed; inputStream.Position = 0; // process to TFB the crypto result
                outStream = _memoryCompressed;
            }

            // decompress the data
            if ((transformType & 8) != 0)
            {
                // A decompression failure leaves outStream unchanged, so the caller gets the
                // decrypted bytes, or the raw remainder of the stream if nothing was decrypted.
                try
                {
                    _memoryDecompressed.Position = 0;
                    _memoryDecompressed.SetLength(0);
                    DeflateStream deflatedStream = new DeflateStream(inputStream, CompressionMode.Decompress);
                    const Int32 blockSize = 1000;
                    var block = new byte[blockSize];

                    Int32 thisBlock;
                    do
                    {
                        thisBlock = deflatedStream.Read(block, 0, blockSize);
                        if (thisBlock > 0)
                            _memoryDecompressed.Write(block, 0, thisBlock);
                    }
                    while (thisBlock >= blockSize);
                    outStream = _memoryDecompressed; // replace output stream
                }
                catch (Exception)
                {
                    // keep the data as it was before decompression
                }
            }

            if (outStream != null)
                return outStream.ToArray();

            // Seems that we cannot either decompress or decrypt

            byte[] output2 = new byte[stream.Length - stream.Position];

            int s1 = stream.Read(output2, 0, output2.Length);

            return output2;
        }
    }
}
