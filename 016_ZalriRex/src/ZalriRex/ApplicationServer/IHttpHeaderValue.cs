namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// One value of an HTTP header
    /// </summary>
    public interface IHttpHeaderValue
    {
        /// <summary>
        /// Gets or sets the value text
        /// </summary>
        string Value { get; set; }
    }
}
