/*
 * Hosts a reporting engine in its own AppDomain behind the application server. On load, the add-on
 * registers a type factory under "BelnoliaReportingApp", and on stop it removes it; the server
 * uses that factory to build the HTTP application. When that application loads, it recreates the
 * "CrReporting" AppDomain, creates the engine there through remoting, keeps the engine's proxy
 * alive with a lease sponsor, forwards settings events to it and adds it to the domain. Start then
 * hands off to the engine. Every class that logs uses the static Monitoring instance read from the
 * current AppDomain's data.
 */
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Http;
using System;
using System.Threading.Tasks;
using System.Reflection;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;

namespace Belnolia.Applications
{
    public class CrReportingServerAddon : ZalriRex.ApplicationServer.IApplicationServerAddOn
    {
        static IMonitoring Monitoring;

        static CrReportingServerAddon()
        {
            // If the "Monitoring" slot is unset or holds some other type, the "as" cast leaves
            // Monitoring null.
            try { Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring; }
            catch { }
        }

        string m_SettingsFile;

        public void OnLoad(IApplicationServer mainApplication, string[] args, string settings)
        {
            mainApplication.RegisterTypeFactory("BelnoliaReportingApp", new CrReportingServerAppTypeFactory());
            m_SettingsFile = settings;
        }
        public void OnStart(IApplicationServer mainApplication)
        {
            // The default file name is used only when OnLoad received a null settings string, and
            // it resolves next to the entry assembly.
            if (m_SettingsFile == null) m_SettingsFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "nixxisreporting.config");
        }
        public void OnStop(IApplicationServer mainApplication)
        {
            mainApplication.UnregisterTypeFactory("BelnoliaReportingApp");
        }
    }

    public class CrReportingServerAppTypeFactory : IApplicationServerTypeFactory
    {
        public Type GetRealType()
        {
            return typeof(CrReportingServerHttpApplication);
        }

        public object CreateInstance(object[] activationData)
        {
            // The first two activation entries are cast with "as", so entries of the wrong type
            // reach the constructor as null.
            return new CrReportingServerHttpApplication(activationData[0] as IDomain, activationData[1] as HttpDomainSettings);
        }
    }

    [Serializable]
    public class Sponsor : ISponsor
    {
        public bool Release { get; set; }
        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
        public TimeSpan Renewal(ILease lease)
        {
            // Returning TimeSpan.Zero declines renewal, so once Release is set the lease can
            // expire and the remote engine can be collected.
            if (lease == null || Release)
                return TimeSpan.Zero;
            // Otherwise each renewal extends the lease by the remoting on-call time, which keeps
            // the cross-domain proxy usable while it is idle.
            return LifetimeServices.RenewOnCallTime;
        }
    }

    public class CrReportingServerHttpApplication : BaseApplication
    {
        private HttpDomainSettings m_DomainSettings;
        Sponsor m_Sponsor=null;
        AppDomain m_ReportingDomain;
        ICrossAppDomainApplication m_CreportingApp;
        public CrReportingServerHttpApplication(IDomain domain, HttpDomainSettings domainSettings)
        {
            m_DomainSettings = domainSettings;
        }

        public override bool Load(string appID, IApplicationDefinition appDefinition)
        {
            Monitoring.Log("Load...", "CrReportingServerHttpApplication");
            if (base.Load(appID, appDefinition))
            {
                try
                {
                    if (m_ReportingDomain != null)
                    {
                        // The old sponsor is released before its domain is unloaded so that it
                        // stops extending a lease for an engine that is going away.
                        if(m_Sponsor!=null)
                        {
                            m_Sponsor.Release = true;
                            m_Sponsor = null;
                        }

                        AppDomain.Unload(m_ReportingDomain);
                    }



                    // The new domain copies the current domain's setup, so it probes the same base
                    // directory when loading CRAppServer.
                    m_ReportingDomain = AppDomain.CreateDomain("CrReporting", null, AppDomain.CurrentDomain.SetupInformation);
                    // The engine receives the HTTP settings, the definition and the shared
                    // Monitoring instance as constructor arguments, and the call returns a proxy
                    // to it.
                    m_CreportingApp = (ICrossAppDomainApplication)m_ReportingDomain.CreateInstance("CRAppServer", "CRReportingServer.CRReportingEngine", false, BindingFlags.Default, null, new object[] { m_DomainSettings, appDefinition, Monitoring }, null, null).Unwrap();
                    MarshalByRefObject proxy = m_CreportingApp as MarshalByRefObject;
                    ILease lease;
                    lease=RemotingServices.GetLifetimeService(proxy) as ILease;
                    if(m_Sponsor==null)
                        m_Sponsor = new Sponsor();
                    // Registering the sponsor on the proxy's lease keeps the engine alive between
                    // calls.
                    lease.Register(m_Sponsor);
                    if (m_CreportingApp == null)
                    {
                        Monitoring.Log("CrReportingEngine could not be created...", "CrReportingServerHttpApplication");
                    }

                    if (appDefinition is BaseSettings)
                    {
                        (appDefinition as BaseSettings).SettingsAdded += SettingsChanged;
                        (appDefinition as BaseSettings).SettingsChanged += SettingsChanged;
                        (appDefinition as BaseSettings).SettingsRemoved += SettingsChanged;

                        // All three settings events go to one handler, and this first call pushes
                        // the current settings to the engine before it loads.
                        SettingsChanged(appDefinition as BaseSettings);
                    }

                    m_CreportingApp.Load(appID, appDefinition);

                    Domain.Add("CrReporting", m_CreportingApp);
                }
                catch(Exception ex)
                {
                    // Any failure here is only logged, and Load still returns true.
                    Monitoring.Log(ex.ToString(), "CrReportingServerHttpApplication");
                }
                return true;
            }
            return false;
        }

        private void SettingsChanged(BaseSettings settings)
        {
            try
            {
                m_CreportingApp.SettingsChanged(settings as IApplicationDefinition);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "CrReportingServerHttpApplication");
            }
        }

        public override bool Unload()
        {
            if (base.Unload())
            {
                if (m_ReportingDomain != null)
                {
                    AppDomain.Unload(m_ReportingDomain);
                    // Clearing the field keeps a later Load from unloading this domain a second
                    // time.
                    m_ReportingDomain = null;
                }
                return true;
            }
            return false;
        }

        public override bool Start()
        {
            Monitoring.Log("Start...", "CrReportingServerHttpApplication");
            if (m_CreportingApp != null)
                return m_CreportingApp.Start();
            else
            {
                Monitoring.Log("Could not start due to null internal application...", "CrReportingServerHttpApplication");
                return false;
            }
        }
    }
}
