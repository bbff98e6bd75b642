using System;
using System.Text;

using ZalriRex.ApplicationServer.Formatting;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// A session event made of data fields, written one event a line: Json as an array of
    /// strings, Text as tab separated fields, XmlWriterString as comma separated escaped fields,
    /// Action as "event=" and the XmlWriterString form; DotNetBinary as the serialized fields
    /// </summary>
    public class BaseSessionEvent : IHttpSessionEvent
    {
        private readonly object[] m_EventData;

        public BaseSessionEvent(params object[] eventData)
        {
            m_EventData = eventData ?? new object[0];
        }

        /// <summary>
        /// Key of the event in its session's queue: a later event of the same key takes the place
        /// of this one while it is not yet sent. Null: never replaced.
        /// </summary>
        public string SwapKey { get; private set; }

        public void SetSwapKey(string swapKey)
        {
            SwapKey = swapKey;
        }

        public void ToStringBuilder(HttpSessionEventFormat format, StringBuilder sb)
        {
            switch (format)
            {
                case HttpSessionEventFormat.Json:
                    sb.Append('[');
                    for (int i = 0; i < m_EventData.Length; i++)
                    {
                        if (i > 0) sb.Append(',');
                        if (m_EventData[i] == null)
                        {
                            sb.Append("null");
                            continue;
                        }
                        sb.Append('"');
                        foreach (char c in Convert.ToString(m_EventData[i]))
                        {
                            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                            else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                            else sb.Append(c);
                        }
                        sb.Append('"');
                    }
                    sb.Append("]\r\n");
                    break;
                case HttpSessionEventFormat.Text:
                    for (int i = 0; i < m_EventData.Length; i++)
                    {
                        if (i > 0) sb.Append('\t');
                        sb.Append(Convert.ToString(m_EventData[i]).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '));
                    }
                    sb.Append("\r\n");
                    break;
                case HttpSessionEventFormat.Action:
                    sb.Append("event=");
                    ToStringBuilder(HttpSessionEventFormat.XmlWriterString, sb);
                    break;
                default:
                    for (int i = 0; i < m_EventData.Length; i++)
                    {
                        if (i > 0) sb.Append(',');
                        sb.Append(Uri.EscapeDataString(Convert.ToString(m_EventData[i])));
                    }
                    sb.Append("\r\n");
                    break;
            }
        }

        #region IHttpSessionEvent

        public void Format(HttpSessionEventFormat format, DataFormatter formatter)
        {
            formatter.Serialize(m_EventData);
        }

        public int Format(HttpSessionEventFormat format, byte[] buffer, int offset)
        {
            StringBuilder sb = new StringBuilder(128);
            ToStringBuilder(format, sb);
            string s = sb.ToString();
            return Encoding.UTF8.GetBytes(s, 0, s.Length, buffer, offset);
        }

        public int GetFormattedByteCount(HttpSessionEventFormat format)
        {
            StringBuilder sb = new StringBuilder(128);
            ToStringBuilder(format, sb);
            return Encoding.UTF8.GetByteCount(sb.ToString());
        }

        #endregion
    }
}
