namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// The headers of an HTTP packet, by name or by index
    /// </summary>
    public interface IHttpHeadersCollection
    {
        int Count { get; }

        string[] Keys { get; }

        object[] Values { get; }

        IHttpHeader this[string headerName] { get; }

        IHttpHeader this[int index] { get; }

        void Add(string headerName, string headerValue);

        void Add(string headerName, IHttpHeaderValue headerValue);

        void Add(IHttpHeader header);

        void Set(IHttpHeader header);

        void Remove(string headerName);
    }
}
