using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using CRPop3Link;

namespace Belnolia.Protocols
{
    /// <summary>
    /// One POP3 session (RFC 1939) to a mailbox: connect (optionally over SSL), USER/PASS, STAT,
    /// UIDL, TOP n 0, RETR, DELE and QUIT. Message numbers are 1-based as on the wire. A refused
    /// login or a broken connection is reported as LinkException; a -ERR to any other command
    /// makes that command return false.
    /// </summary>
    public class Pop3Connection
    {
        private string m_Server;
        private int m_Port;
        private TcpClient m_Client;
        private Stream m_Stream;

        public Pop3Connection(string server, int port)
        {
            m_Server = server;
            m_Port = port;
        }

        public bool Connect(bool useSSL)
        {
            try
            {
                m_Client = new TcpClient(m_Server, m_Port);
                m_Client.ReceiveTimeout = 60000;
                m_Stream = m_Client.GetStream();
                if (useSSL)
                {
                    SslStream ssl = new SslStream(m_Stream, false);
                    ssl.AuthenticateAsClient(m_Server);
                    m_Stream = ssl;
                }
                return ReadLine().StartsWith("+OK");
            }
            catch (Exception e)
            {
                throw new LinkException(string.Format("Cannot connect to POP3 server {0}:{1}", m_Server, m_Port), e);
            }
        }

        public bool Authenticate(NetworkCredential credential)
        {
            string reply = Command("USER " + credential.UserName);
            if (reply.StartsWith("+OK"))
                reply = Command("PASS " + credential.Password);
            if (!reply.StartsWith("+OK"))
                throw new LinkException(string.Format("POP3 login refused for {0}: {1}", credential.UserName, reply));
            return true;
        }

        public bool GetStats(out int count, out int size)
        {
            count = 0;
            size = 0;
            string[] reply = Command("STAT").Split(' ');
            return reply[0] == "+OK" && reply.Length > 2 && int.TryParse(reply[1], out count) && int.TryParse(reply[2], out size);
        }

        /// <summary>
        /// Unique ids of all messages, in message number order (index 0 is message 1).
        /// </summary>
        public bool ListUids(out List<string> uids)
        {
            uids = new List<string>();
            if (!Command("UIDL").StartsWith("+OK"))
                return false;
            string line;
            while ((line = ReadDataLine()) != null)
            {
                string[] parts = line.Split(new char[] { ' ' }, 2);
                if (parts.Length == 2)
                    uids.Add(parts[1].Trim());
            }
            return true;
        }

        public bool GetMessageHeaders(int number, out NameValueCollection headers)
        {
            headers = new NameValueCollection();
            if (!Command("TOP " + number + " 0").StartsWith("+OK"))
                return false;
            string line, key = null, value = null;
            while ((line = ReadDataLine()) != null)
            {
                if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t'))
                {
                    if (key != null)
                        value += " " + line.Trim();
                    continue;
                }
                if (key != null)
                    headers.Add(key, value);
                key = null;
                int pos = line.IndexOf(':');
                if (pos > 0)
                {
                    key = line.Substring(0, pos);
                    value = line.Substring(pos + 1).Trim();
                }
            }
            if (key != null)
                headers.Add(key, value);
            return true;
        }

        /// <summary>
        /// Writes the message as received (CRLF lines, dot-stuffing removed) to the stream.
        /// </summary>
        public bool DownloadMessage(int number, Stream output)
        {
            if (!Command("RETR " + number).StartsWith("+OK"))
                return false;
            string line;
            while ((line = ReadDataLine()) != null)
            {
                byte[] data = Encoding.GetEncoding(28591).GetBytes(line + "\r\n");
                output.Write(data, 0, data.Length);
            }
            output.Flush();
            return true;
        }

        public bool DeleteMessage(int number)
        {
            return Command("DELE " + number).StartsWith("+OK");
        }

        public void Disconnect()
        {
            try
            {
                if (m_Stream != null)
                    Command("QUIT");
            }
            catch { }
            if (m_Client != null)
                m_Client.Close();
            m_Client = null;
            m_Stream = null;
        }

        private string Command(string command)
        {
            byte[] data = Encoding.GetEncoding(28591).GetBytes(command + "\r\n");
            try
            {
                m_Stream.Write(data, 0, data.Length);
                return ReadLine();
            }
            catch (Exception e)
            {
                throw new LinkException("POP3 connection lost", e);
            }
        }

        /// <summary>
        /// Next line of a multi-line answer, or null at its closing dot.
        /// </summary>
        private string ReadDataLine()
        {
            string line = ReadLine();
            if (line == ".")
                return null;
            if (line.StartsWith(".."))
                line = line.Substring(1);
            return line;
        }

        private string ReadLine()
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = m_Stream.ReadByte()) >= 0)
            {
                if (b == '\n')
                    return sb.ToString().TrimEnd('\r');
                sb.Append((char)b);
            }
            throw new LinkException("POP3 connection closed by the server");
        }
    }
}
