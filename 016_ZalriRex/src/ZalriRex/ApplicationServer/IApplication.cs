using System.Collections.Specialized;
using System.Net;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// An application of a domain: it is loaded from its definition, started, handed the requests
    /// addressed to it, and unloaded
    /// </summary>
    public interface IApplication
    {
        bool Load(string appID, IApplicationDefinition appDefinition);

        bool Start();

        bool Unload();

        void Add(string key, string value);

        void Remove(string key);

        string this[string key] { get; set; }

        string ApplicationID { get; }

        IDomain Domain { get; }

        NameValueCollection Settings { get; }

        bool Authorize(NetworkCredential credential, IHttpSession session);

        NetworkCredential GetCredential(string userName, IHttpSession session);

        void ProcessRequest(IHttpRequest request);
    }
}
