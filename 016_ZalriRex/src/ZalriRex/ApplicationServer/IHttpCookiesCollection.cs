namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// The cookies of an HTTP packet
    /// </summary>
    public interface IHttpCookiesCollection
    {
        int Count { get; }

        string[] Keys { get; }

        IHttpCookie this[int index] { get; }

        IHttpCookie this[string cookieName] { get; }

        void Add(string cookieName, string cookieValue);

        void Add(IHttpCookie cookie);

        void Remove(string cookieName);
    }
}
