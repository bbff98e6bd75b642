/*
 * Writes the content of each incoming request to the monitoring log and answers 200. A POST logs
 * its body once the body has arrived. Other verbs log the query string. Each entry is prefixed by
 * the client endpoint. Load registers the instance in Domain under "TraceProvider".
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;

using ZalriRex.ApplicationServer.IO;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.CommonApi;
using ZalriRex.ApplicationServer.Routing;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.ApplicationServer.Applications
{
    public class TraceProvider : BaseApplication
    {
        #region Variables
        // configuration variables
        private HttpDomainSettings m_DomainSettings;

        private IApplicationDefinition m_ApplicationDefinition;
        #endregion

        #region Constructor

        public TraceProvider(IDomain domain, HttpDomainSettings domainSettings)
        {
            m_DomainSettings = domainSettings;
        }
        #endregion

        #region Load & Start
        /// <summary>
        /// Returns false only when base.Load reports failure. An exception is logged, and the
        /// instance is still registered and Load returns true.
        /// </summary>
        public override bool Load(string appID, IApplicationDefinition appDefinition)
        {
            Monitoring.Log("Loading...", "TraceProvider");

            try
            {
                m_ApplicationDefinition = appDefinition;

                if (!base.Load(appID, appDefinition))
                    return false;


            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), "TraceProvider");
            }
            
            // Adds this instance to Domain under the key "TraceProvider".
            Domain.Add("TraceProvider", this);

            return true;
        }

        public override bool Start()
        {
            if (!base.Start())
                return false;

            Monitoring.Log("Starting Trace Provider", "TraceProvider", MonitoringLevel.Standard);

            return true;
        }
        #endregion

        #region Process Requests

        public override void ProcessRequest(IHttpRequest request)
        {
            string clientEndPoint = string.Empty;

            // If the endpoint cannot be read, the exception is swallowed and the prefix stays
            // empty; otherwise the prefix is the endpoint followed by " <- ".
            try
            {
                clientEndPoint = request.ClientChannel.ClientEndPoint.ToString() + " <- ";
            }
            catch
            { ;}

            if (request.Verb == "POST")
            {
                // Waits with a limit of 5000 for the body. If the wait fails or RawData is null,
                // nothing is logged, but the reply is still 200.
                if (request.WaitForCompletion(5000))
                {
                    if(request.RawData != null)
                        Monitoring.Log(clientEndPoint + Encoding.Default.GetString(request.RawData), "TraceProvider");
                }
            }
            else
            {
                // Logs the query without its leading '?', or just the prefix when there is no
                // query.
                Monitoring.Log(clientEndPoint + (request.Url.Query.Length > 0 ? request.Url.Query.Substring(1) : string.Empty), "TraceProvider");
            }

            request.Reject(200);
        }
        #endregion
    }
}
