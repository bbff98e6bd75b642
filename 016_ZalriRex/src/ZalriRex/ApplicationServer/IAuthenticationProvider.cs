namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Checks the credentials of a domain's clients for one <see cref="AuthenticationMode"/>
    /// (see HttpDomainSettings.GetAuthenticationProvider)
    /// </summary>
    public interface IAuthenticationProvider
    {
    }
}
