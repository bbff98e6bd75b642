using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Small socket helpers for talking to the running server on 127.0.0.1.
    /// </summary>
    internal static class Net
    {
        /// <summary>Sends the text over TCP and reads until the server closes or the timeout passes.</summary>
        public static string Tcp(int port, string text, int timeout = 3000)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            {
                client.ReceiveTimeout = timeout;
                var stream = client.GetStream();
                byte[] data = Encoding.UTF8.GetBytes(text);
                stream.Write(data, 0, data.Length);
                var result = new MemoryStream();
                var buffer = new byte[8192];
                try
                {
                    int n;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                        result.Write(buffer, 0, n);
                }
                catch (IOException)
                {
                }
                return Encoding.UTF8.GetString(result.ToArray());
            }
        }

        /// <summary>
        /// Sends one HTTP/1.0 request to the server's HTTP channel, with the shipped host name and
        /// the body's Content-Length, and returns the whole reply.
        /// </summary>
        public static string Http(string verb, string path, string headers = "", string body = null, int timeout = 5000)
        {
            string request = verb + " " + path + " HTTP/1.0\r\nHost: 127.0.0.1:8088\r\n" + headers
                + (body == null ? "" : "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n") + "\r\n" + body;
            return Tcp(ServerFixture.Port(8088), request, timeout);
        }

        /// <summary>The body of an HTTP reply.</summary>
        public static string Body(string reply) => reply.Substring(reply.IndexOf("\r\n\r\n") + 4);

        /// <summary>The session id an HTTP reply sets.</summary>
        public static string Sid(string reply) => System.Text.RegularExpressions.Regex.Match(reply, "sessionid=([0-9a-f]+)").Groups[1].Value;

        public static byte[] Udp(int port, byte[] data, int timeout = 3000)
        {
            using (var client = new UdpClient("127.0.0.1", port))
            {
                client.Client.ReceiveTimeout = timeout;
                client.Send(data, data.Length);
                IPEndPoint from = null;
                return client.Receive(ref from);
            }
        }
    }
}
