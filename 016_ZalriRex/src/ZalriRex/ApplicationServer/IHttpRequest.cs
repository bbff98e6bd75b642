using System;
using System.Net;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// A request received by the server and handed to an application
    /// </summary>
    public interface IHttpRequest : IHttpPacket
    {
        IApplication Application { get; set; }

        string Host { get; }

        string UserName { get; }

        string Query { get; }

        TimeSpan Timeout { get; set; }

        IHttpResponse Response { get; }

        void SetAsync(bool eventRequest);

        bool IsAsync { get; }

        bool IsEventRequest { get; }

        void Redirect(string destinationUrl);

        void Redirect(int statuscode, string destinationUrl);

        void Reject(int statusCode);

        void Reject(int statusCode, string body);

        bool AddAuthorization(string challenge, NetworkCredential credential);

        bool AddAuthorization(string challenge, NetworkCredential credential, string headerName);
    }
}
