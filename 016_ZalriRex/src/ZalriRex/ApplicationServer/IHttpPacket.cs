using System;
using System.IO;
using System.Collections.Specialized;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// An HTTP-like packet (request or response) received or sent on a client channel
    /// </summary>
    public interface IHttpPacket
    {
        bool Chunked { get; }

        Stream RawDataStream { get; set; }

        int NeedRawData { get; }

        bool Completed { get; }

        byte[] HashCode { get; set; }

        byte[] RawData { get; set; }

        void SetRawData(byte[] buffer, int offset, int count);

        void AddHeader(string headerName, string headerValue);

        void AddLine(string lineData);

        bool WaitForCompletion(TimeSpan timeout);

        bool WaitForCompletion(int timeout);

        void Prepare();

        void PrepareChunked();

        void UnPrepare();

        bool Prepared { get; }

        void SendPrepared();

        void SendChunk(byte[] buffer, int offset, int count);

        void SendChunkTrailer();

        void SendRawStream();

        void Send();

        IHttpCookie AddCookie(string name, string value);

        IHttpCookie AddCookie(string name, string value, string path);

        IHttpCookie AddCookie(string name, string value, string path, string domain);

        IHttpCookie AddCookie(string name, string value, string path, string domain, DateTime expires);

        string ContentEncoding { get; set; }

        string RawURL { get; set; }

        string Verb { get; set; }

        int StatusCode { get; set; }

        Uri Url { get; }

        DateTime CreationTime { get; }

        string QueryString { get; set; }

        IHttpCookiesCollection Cookies { get; }

        NameValueCollection Parameters { get; }

        string SessionID { get; }

        IHttpSession Session { get; set; }

        IHttpHeadersCollection Headers { get; }

        IClientChannel ClientChannel { get; set; }

        string Protocol { get; }

        bool DebugMode { get; set; }

        int DebugLevel { get; set; }

        bool PersistentConnection { get; set; }

        HttpServerTransferMode TransferMode { get; set; }
    }
}
