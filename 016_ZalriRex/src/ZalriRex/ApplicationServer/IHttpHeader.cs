using System.Collections;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// A named HTTP header holding one or more values
    /// </summary>
    public interface IHttpHeader : IEnumerable
    {
        string Name { get; }

        string Value { get; set; }

        int Count { get; }

        IHttpHeaderValue this[int index] { get; }

        int Add(string headerValue);

        int Add(IHttpHeaderValue headerValue);
    }
}
