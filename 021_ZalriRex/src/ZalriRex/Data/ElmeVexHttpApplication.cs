using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Dispatcher;

namespace ZalriRex.Data
{
    /// <summary>
    /// HTTP application hosting the event server: Start builds ElmeVex from the settings file the
    /// application names (settingsFile, default ElmeVex.config beside the program) with the
    /// domain's dispatcher and admin objects, and the requests get its status pages (?type=...).
    /// </summary>
    public class ElmeVexHttpApplication : BaseApplication
    {
        private HttpDomainSettings m_DomainSettings;
        private IApplicationDefinition m_AppDefinition;
        private ElmeVex m_ElmeVex;

        public ElmeVexHttpApplication(IDomain domain, HttpDomainSettings domainSettings)
        {
            m_DomainSettings = domainSettings;
        }

        public override bool Load(string appID, IApplicationDefinition appDefinition)
        {
            m_AppDefinition = appDefinition;
            return base.Load(appID, appDefinition);
        }

        public override bool Start()
        {
            string settingsFile = Settings["settingsFile"];
            if (string.IsNullOrEmpty(settingsFile))
                settingsFile = "ElmeVex.config";
            if (!Path.IsPathRooted(settingsFile))
                settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settingsFile);
            try
            {
                m_ElmeVex = new ElmeVex(settingsFile, m_DomainSettings, m_AppDefinition, Domain["Dispatcher"] as IDispatcher, Domain["AdminAccess"] as Admin.AdminAccess);
                m_ElmeVex.Start();
                return base.Start();
            }
            catch (Exception e)
            {
                if (Monitoring != null)
                    Monitoring.Log(e.ToString(), "ElmeVexHttpApplication", MonitoringLevel.Error);
                return false;
            }
        }

        public override bool Unload()
        {
            if (m_ElmeVex != null)
            {
                m_ElmeVex.Stop();
                m_ElmeVex.Dispose();
                m_ElmeVex = null;
            }
            return base.Unload();
        }

        public override void ProcessRequest(IHttpRequest request)
        {
            if (m_ElmeVex == null)
            {
                request.Reject(503, "Event server not started");
                return;
            }
            SortedDictionary<string, string> command = new SortedDictionary<string, string>();
            string query = request.Url.Query;
            if (!string.IsNullOrEmpty(query))
            {
                foreach (string pair in query.TrimStart('?').Split('&'))
                {
                    if (pair.Length == 0)
                        continue;
                    int index = pair.IndexOf('=');
                    string key = HttpUtility.UrlDecode(index < 0 ? pair : pair.Substring(0, index));
                    command[key] = index < 0 ? "" : HttpUtility.UrlDecode(pair.Substring(index + 1));
                }
            }
            request.Response.SendText(command.Count == 0 ? m_ElmeVex.GetStatus() : m_ElmeVex.GetStatus(command), ".html");
        }
    }
}
