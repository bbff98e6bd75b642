namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Keeps the sessions of a domain (http.config domain "sessiontype"), grouped by the session
    /// key of their applications
    /// </summary>
    public interface ISessionMaster
    {
        HttpSessionGroup this[string sessionKey] { get; }
    }
}
