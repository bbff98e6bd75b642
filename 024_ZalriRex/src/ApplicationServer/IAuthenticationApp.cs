using ZalriRex.Admin;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// The sign-on application of a domain (service "signon"), checking agents' passwords
    /// </summary>
    public interface IAuthenticationApp
    {
        bool AuthenticateUser(Agent agent, string password, bool trustedAuthentication);
    }
}
