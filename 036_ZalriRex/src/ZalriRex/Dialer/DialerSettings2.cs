using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Data;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// Dialer settings taken from the hosting application's own settings (its &lt;add key
    /// value/&gt; entries) when no settings file is given; the connection is the application's
    /// "dialerConnection" layered on the domain's.
    /// </summary>
    public class DialerSettings2 : DialerSettings
    {
        public DialerSettings2(HttpDomainSettings domainSettings, IApplicationDefinition appDefinition)
        {
            Load(appDefinition.Settings);
            m_DialerConnection = DBConnectionHelper.GetDBConnectionProperties(domainSettings, appDefinition, "dialerConnection");
        }
    }
}
