/*
 * Starts the context-data HTTP application and guards its requests with one configured credential.
 * Start reuses or builds the admin data access, wraps the domain's dispatcher, and registers two
 * extension functions when an agent session manager exists. GetCredential and Authorize both read
 * the "authorize" setting as user:password with an optional third domain part. IsAuthorized hands
 * digest validation this application and answers failures with 401 plus a challenge, or 403.
 */
using System;
using System.Net;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Dispatcher;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Admin;
using ZalriRex.Data;
using Belnolia.Applications;
using Belnolia.Api;
using Belnolia.Api.ContextData;


namespace ZalriRex.ContextData
{
    public partial class HttpApplication : BaseApplication, IContextDataAccessor, IBelnoliaDirectDataApi, IContextDataApi
    {
        public override bool Start()
        {
            if (!base.Start())
                return false;

            // Prefers an AdminAccess already stored in the domain; only when none exists does it
            // build and start its own from the "adminConnection" settings.
            m_AdminAccess = Domain["AdminAccess"] as AdminAccess;
            if (m_AdminAccess == null)
            {
                try
                {
                    m_AdminAccess = new AdminAccess(DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_ApplicationDefinition, "adminConnection"));
                    m_AdminAccess.Start(true);
                }
                catch (Exception ex)
                {
                    // A failure is alerted as critical but does not fail Start; AdminAccess then
                    // stays null, so users of the AdminAccess property must handle null.
                    BaseApplication.Monitoring.Alert(ex, MonitoringLevel.Critical);
                    m_AdminAccess = null;
                }
            }
            m_Dispatcher = new DispatcherClient(Domain["Dispatcher"] as IDispatcher);

            if (Domain["AgentSessionManager"] != null)
            {
                // The cast throws if the domain entry is not a ClientApp.
                ClientApp ClientApp = (ClientApp)Domain["AgentSessionManager"];
                ClientApp.RegisterExtensionFunction(new ContextDataExecute(this));
                ClientApp.RegisterExtensionFunction(new ContextDataListMatching(this));
            }

            return true;
        }

        public override NetworkCredential GetCredential(string userName, IHttpSession session)
        {
            string credentialEntry = Settings["authorize"];
            if (!string.IsNullOrEmpty(credentialEntry))
            {
                // Example: "svc:pw:CORP" gives user svc, password pw, domain CORP; "svc:pw" gives
                // a null domain. A password containing ':' is split, so only its first piece is
                // used.
                string[] bits = credentialEntry.Split(':');
                if (bits.Length >= 2)
                {
                    return new NetworkCredential(bits[0], bits[1], bits.Length > 2 ? bits[2] : null);
                }
            }

            // Without a usable setting the base lookup answers.
            return base.GetCredential(userName, session);
        }

        public override bool Authorize(NetworkCredential credential, IHttpSession session)
        {
            string credentialEntry = Settings["authorize"];
            if (!string.IsNullOrEmpty(credentialEntry))
            {
                string[] bits = credentialEntry.Split(':');
                if (bits.Length >= 2)
                {
                    // User name and domain compare case-insensitively, the password exactly; a
                    // two-part setting accepts any domain.
                    if (bits[0].Equals(credential.UserName, StringComparison.OrdinalIgnoreCase) && bits[1].Equals(credential.Password) && (bits.Length < 3 || bits[2].Equals(credential.Domain, StringComparison.OrdinalIgnoreCase)))
                        return true;
                }
            }


            // With no setting, or fewer than two parts, nothing is authorized.
            return false;
        }

        private bool IsAuthorized(IHttpRequest request)
        {
            // An empty or missing setting leaves every request authorized.
            if (!string.IsNullOrEmpty(Settings["authorize"]))
            {
                IHttpHeader authorizationHeader = request.Headers["authorization"];
                string wwwAuthenticate = null;
                if (!DigestAuthentication.ValidateAuthentication(this, request.Session, request.Verb, request.Url.PathAndQuery, authorizationHeader != null ? authorizationHeader.Value : null, out wwwAuthenticate))
                {
                    // A challenge string lets the client retry, so it is sent with 401; otherwise
                    // the request is refused with 403.
                    if (!string.IsNullOrEmpty(wwwAuthenticate))
                    {
                        request.Response.AddHeader("www-authenticate", wwwAuthenticate);
                        request.Response.SendError(401);
                    }
                    else
                    {
                        request.Response.SendError(403);
                    }

                    return false;
                }
            }

            return true;
        }

        internal DispatcherClient Dispatcher { get { return m_Dispatcher; } }
        internal AdminAccess AdminAccess { get { return m_AdminAccess; } }
    }
}
