using System;
using System.IO;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// A fixed-size data buffer used by the asynchronous socket operations, taken from and given
    /// back to a <see cref="Pool{T}"/>. Owner is the channel or server the buffer works for; Count
    /// is the number of bytes of Data in use.
    /// </summary>
    public class AsyncBuffer
    {
        public const int DataSize = 8192;

        private readonly byte[] m_Data = new byte[DataSize];

        public byte[] Data
        { get { return m_Data; } }

        public int Count { get; set; }

        public object Owner { get; set; }

        /// <summary>
        /// Restarts the buffer for owner and fills it from stream (when not null) until the buffer
        /// is full or the stream ends. Returns the number of bytes read.
        /// </summary>
        public int Fill(object owner, Stream stream)
        {
            Owner = owner;
            Count = 0;
            if (stream != null)
            {
                int read;
                while (Count < DataSize && (read = stream.Read(m_Data, Count, DataSize - Count)) > 0)
                    Count += read;
            }
            return Count;
        }

        /// <summary>
        /// Restarts the buffer for owner with as much of data[offset..offset+count) as fits.
        /// Returns the number of bytes copied.
        /// </summary>
        public int Fill(object owner, byte[] data, int offset, int count)
        {
            Owner = owner;
            Count = 0;
            return Append(data, offset, count);
        }

        /// <summary>
        /// Appends as much of data[offset..offset+count) as fits; returns the number of bytes copied.
        /// </summary>
        public int Append(byte[] data, int offset, int count)
        {
            int n = Math.Min(count, DataSize - Count);
            if (n <= 0)
                return 0;
            Buffer.BlockCopy(data, offset, m_Data, Count, n);
            Count += n;
            return n;
        }

        /// <summary>
        /// Moves the content up by count bytes and puts data[offset..offset+count) in front; with
        /// data null the room is left for the caller to fill. Returns the bytes inserted.
        /// </summary>
        public int Insert(byte[] data, int offset, int count)
        {
            int n = Math.Min(count, DataSize - Count);
            if (n <= 0)
                return 0;
            Buffer.BlockCopy(m_Data, 0, m_Data, n, Count);
            if (data != null)
                Buffer.BlockCopy(data, offset, m_Data, 0, n);
            Count += n;
            return n;
        }
    }
}
