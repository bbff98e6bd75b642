using System;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// A cookie received in a request or set by a response
    /// </summary>
    public interface IHttpCookie : IHttpHeaderValue
    {
        string CookieName { get; }

        string CookieValue { get; set; }

        string Domain { get; set; }

        string Path { get; set; }

        DateTime Expires { get; set; }
    }
}
