using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace ZalriRex.ApplicationServer.Formatting
{
    /// <summary>
    /// Text buffer of the dispatcher's text replies: plain text, and objects written as the
    /// base64 of their <see cref="BinaryFormatter"/> form (as crd reads the lines "name=base64").
    /// Instances are pooled.
    /// </summary>
    public class FormatterTool
    {
        private static readonly ConcurrentBag<FormatterTool> m_Pool = new ConcurrentBag<FormatterTool>();

        private readonly MemoryStream m_Data = new MemoryStream(1024);
        private readonly BinaryFormatter m_Formatter = new BinaryFormatter();

        private FormatterTool()
        {
        }

        public static FormatterTool GetFromPool()
        {
            FormatterTool tool;
            if (!m_Pool.TryTake(out tool)) tool = new FormatterTool();
            return tool;
        }

        public static void ReleaseToPool(FormatterTool tool)
        {
            tool.m_Data.SetLength(0);
            m_Pool.Add(tool);
        }

        public void ReleaseToPool()
        {
            ReleaseToPool(this);
        }

        /// <summary>
        /// Appends text (ASCII)
        /// </summary>
        public void Add(string text)
        {
            Add(text, Encoding.ASCII);
        }

        public void Add(string text, Encoding encoding)
        {
            byte[] bytes = encoding.GetBytes(text);
            m_Data.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Appends the base64 of the object's binary serialization
        /// </summary>
        public void Serialize(object value)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                m_Formatter.Serialize(ms, value);
                Add(Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length));
            }
        }

        /// <summary>
        /// Reads an object from the base64 of its binary serialization
        /// </summary>
        public object Deserialize(string data)
        {
            return Deserialize(Convert.FromBase64String(data.Trim()));
        }

        /// <summary>
        /// Reads an object from its binary serialization
        /// </summary>
        public object Deserialize(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data, false))
            {
                return m_Formatter.Deserialize(ms);
            }
        }

        /// <summary>
        /// The text written (UTF-8)
        /// </summary>
        public string GetData()
        {
            return Encoding.UTF8.GetString(m_Data.GetBuffer(), 0, (int)m_Data.Length);
        }

        public void GetData(out byte[] buffer, out int index, out int count)
        {
            buffer = m_Data.GetBuffer();
            index = 0;
            count = (int)m_Data.Length;
        }
    }
}
