namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// How the clients of a domain or an application authenticate (the "authentication" attribute
    /// of http.config's domain and application)
    /// </summary>
    public enum AuthenticationMode
    {
        /// <summary>Not set: an application falls back to the domain's mode</summary>
        Unset = 0,
        /// <summary>The account the server runs under</summary>
        CurrentDomain,
        Basic,
        Digest,
        Bearer
    }
}
