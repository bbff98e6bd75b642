using System;
using System.IO;
using Belnolia.Api;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ContextData;
using ZalriRex.Dispatcher;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// Hosts the outbound dialer in an HTTP domain: on Start it builds the DialerEngine from the
    /// objects the domain shares (AdminAccess, Dispatcher, ApiManager) and starts it.
    /// Settings: "configFile" names the dialer's settings file (without it the dialer settings
    /// are this application's own &lt;add&gt; entries); "contextDataApplication" names the id of
    /// the domain's context data application, which supplies contacts' context data.
    /// </summary>
    public class DialerApplication : BaseApplication
    {
        private HttpDomainSettings m_DomainSettings;
        private IApplicationDefinition m_ApplicationDefinition;
        private DialerEngine m_Engine;

        public DialerApplication(IDomain domain, HttpDomainSettings domainSettings)
        {
            m_DomainSettings = domainSettings;
        }

        public override bool Load(string appID, IApplicationDefinition appDefinition)
        {
            m_ApplicationDefinition = appDefinition;
            return base.Load(appID, appDefinition);
        }

        public override bool Start()
        {
            AdminAccess admin = Domain["AdminAccess"] as AdminAccess;
            IDispatcher dispatcher = Domain["Dispatcher"] as IDispatcher;
            if (admin == null || dispatcher == null)
            {
                Monitoring.Log("Could not start the dialer because the domain has no admin access or dispatcher", "Dialer", MonitoringLevel.Error);
                return false;
            }

            IContextDataAccessor contextData = null;
            string contextDataApplication = Settings["contextDataApplication"];
            if (!string.IsNullOrEmpty(contextDataApplication))
            {
                HttpApplicationSettings settings = m_DomainSettings.GetApplicationSettings(contextDataApplication);
                if (settings != null)
                    contextData = settings.Application as IContextDataAccessor;
            }

            string configFile = Settings["configFile"];
            if (!string.IsNullOrEmpty(configFile))
                configFile = Path.GetFullPath(configFile);

            DialerEngine.Monitoring = Monitoring;
            m_Engine = new DialerEngine(configFile, admin, dispatcher, m_DomainSettings, m_ApplicationDefinition, Domain["ApiManager"] as IApiManager, contextData);
            try
            {
                m_Engine.Start();
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "Dialer", MonitoringLevel.Error);
                return false;
            }
            return base.Start();
        }

        public override bool Unload()
        {
            if (m_Engine != null)
            {
                try
                {
                    m_Engine.Stop();
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex, "Dialer", MonitoringLevel.Error);
                }
            }
            return base.Unload();
        }
    }
}
