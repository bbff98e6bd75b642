namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// A domain of the server: the objects its applications share, by name
    /// </summary>
    public interface IDomain
    {
        string DomainId { get; }

        object this[string key] { get; set; }

        void Add(string key, object value);
    }
}
