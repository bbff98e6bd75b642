using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace ZalriRex.ApplicationServer.Formatting
{
    /// <summary>
    /// Binary buffer for the .NET binary formats (dispatcher batches and events, session events
    /// in <see cref="HttpSessionEventFormat.DotNetBinary"/>): single bytes and objects written with
    /// the <see cref="BinaryFormatter"/>, read back in the same order. Instances are pooled.
    /// </summary>
    public class DataFormatter
    {
        private static readonly ConcurrentBag<DataFormatter> m_Pool = new ConcurrentBag<DataFormatter>();

        private readonly MemoryStream m_OwnStream = new MemoryStream(1024);
        private MemoryStream m_Stream;
        private readonly BinaryFormatter m_Formatter = new BinaryFormatter();

        private DataFormatter()
        {
            m_Stream = m_OwnStream;
        }

        public static DataFormatter GetFromPool()
        {
            DataFormatter formatter;
            if (!m_Pool.TryTake(out formatter)) formatter = new DataFormatter();
            return formatter;
        }

        /// <summary>
        /// Empties the formatter and returns it to the pool
        /// </summary>
        public static void ReleaseToPool(DataFormatter formatter)
        {
            formatter.m_OwnStream.SetLength(0);
            formatter.m_Stream = formatter.m_OwnStream;
            m_Pool.Add(formatter);
        }

        /// <summary>
        /// Reads (or rewrites) the given part of a buffer instead of the formatter's own
        /// </summary>
        public void Initialize(byte[] buffer, int offset, int count, bool writable)
        {
            m_Stream = new MemoryStream(buffer, offset, count, writable, true);
        }

        /// <returns>The next byte, -1 at the end</returns>
        public int ReadByte()
        {
            return m_Stream.ReadByte();
        }

        public void WriteByte(byte value)
        {
            m_Stream.WriteByte(value);
        }

        public void Serialize(object value)
        {
            m_Formatter.Serialize(m_Stream, value);
        }

        public object Deserialize()
        {
            return m_Formatter.Deserialize(m_Stream);
        }

        /// <summary>
        /// Bytes written
        /// </summary>
        public long Length
        {
            get { return m_Stream.Length; }
        }

        /// <summary>
        /// The buffer written to; its first <see cref="Length"/> bytes are the data
        /// </summary>
        public byte[] UnderlyingBuffer
        {
            get { return m_Stream.GetBuffer(); }
        }
    }
}
