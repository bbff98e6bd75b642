/*
 * Serves the agent web client over HTTP and computes the delay before an agent is set back to
 * ready after wrap-up. ProcessRequest checks the session, then fetches the shared AdminAccess
 * object once and keeps it in m_AdminAccess. It then routes each request one of three ways: a
 * "salesforce" page path that logs in from posted form data, query-less requests that serve static
 * files and handle the login form post, and query-string requests that dispatch an "action"
 * parameter. Both login paths call DoLogin, disable every action, then enable the commands that
 * match the agent's roles and media capacity. The per-session "agent" entry decides whether a
 * caller counts as logged in on every path. ComputeAutoReadyDelay layers activity, team,
 * qualification and agent settings over a direction-based default.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime;
using System.Text;
using System.Timers;
using System.Diagnostics;
using ZalriRex;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Applications;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Protocols.Http;
using ZalriRex.Admin;
using ZalriRex.Dispatcher;
using ZalriRex.Entities;
using Microsoft.JScript;
using Belnolia.Client;
using Belnolia.Applications.AgentExtensions;

using AgtExtensions = Belnolia.Applications.AgentExtensions;
using PostWrapupOptions = ZalriRex.Admin.PostWrapupOption;

#endregion

namespace Belnolia.Applications
{
#pragma warning disable CS8618

    public partial class ClientApp : ClientBaseApplication, IAgentExtensionRegistrar
    {

        #region Private methods

        /// <summary>
        /// Starts from a default delay, then applies up to four layers in a fixed order: activity,
        /// team, qualification, agent. Each layer can extend, reduce or override the running delay,
        /// and can request or deny Ready. Example: default 30, activity with ExtendDelay and
        /// AutoReadyDelay 10 gives 40, team with OverrideDelay and 15 gives 15, agent with
        /// ReduceDelay and 20 gives -5, which is clamped to 0. Returns null unless Ready was
        /// requested somewhere and denied nowhere.
        /// </summary>
        private int? ComputeAutoReadyDelay(AgentStateMachine state, ContactInfo cInfo)
        {
            // These are constants set to true, so every deny check they guard runs; setting one to
            // false would make that layer's denied Ready flag ignored.
            const bool AllowActivity = true;
            const bool AllowTeam = true;
            const bool AllowQualif = true;
            const bool AllowAgent = true;
            // Both flags accumulate across the global settings and each layer, and both start
            // false.
            bool requestDirective = false;
            bool denyDirective = false;

            // Only Direction "O" selects the outbound default; any other value, including null,
            // uses the inbound default.
            int delay = cInfo.Direction == "O"
                ? m_AdminAccess.OutboundAutoReadyDelay
                : m_AdminAccess.InboundAutoReadyDelay;
            

            // The global allowed Ready bit seeds the request flag, and the global denied Ready bit
            // seeds the deny flag.
            requestDirective = (m_AdminAccess.AllowedPostWrapupOptions & PostWrapupOptions.Ready) != 0;
            if (AllowQualif) 
                denyDirective = (m_AdminAccess.DeniedPostWrapupOptions & PostWrapupOptions.Ready) != 0;

            // Tags every log line of this computation with the agent and contact ids so one
            // decision can be followed in the monitoring output.
            string diagId = "AutoReady A:" + state.AgentID + " C:" + cInfo.Id;

            BaseApplication.Monitoring.Log(
                "Default delay is " + delay, diagId, MonitoringLevel.Information
                );

            // Check activity settings
            IActivity activity = null;
            Team team = null;
            Qualification qualification = null;
            // The admin agent is used only if it is an Agent; any other type, or null, leaves
            // agent null and skips the last layer.
            Agent agent = state.AdminAgent as Agent;

            // Each lookup is skipped when its key is null, and a lookup that returns null also
            // skips its layer below.
            if (cInfo.ActivityId != null) 
                activity = m_AdminAccess.GetActivity(cInfo.ActivityId);

            // The team id comes from the dispatcher's "@@Team" item data for the contact, not from
            // ContactInfo; a value that is not a string gives null and no team layer.
            string teamId = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, cInfo.Id, "@@Team") as string;
            if (teamId != null) 
                team = m_AdminAccess.GetTeam(teamId);

            if (cInfo.LastQualification != null) 
                qualification = m_AdminAccess.GetQualification(cInfo.LastQualification);

            // Within a layer, extend and reduce both apply when both bits are set and cancel out,
            // then override replaces whatever resulted. Example: delay 30 and AutoReadyDelay 10
            // with Extend and Reduce stays 30; with Override also set it becomes 10.
            if (activity != null)
            {
                if ((activity.AllowedPostWrapupOptions & PostWrapupOptions.ExtendDelay) != 0)
                    delay += activity.AutoReadyDelay;

                if ((activity.AllowedPostWrapupOptions & PostWrapupOptions.ReduceDelay) != 0)
                    delay -= activity.AutoReadyDelay;

                if ((activity.AllowedPostWrapupOptions & PostWrapupOptions.OverrideDelay) != 0)
                    delay = activity.AutoReadyDelay;

                // Flags are OR-accumulated, so any one layer can set request or deny, and a later
                // layer cannot clear them.
                requestDirective |= (activity.AllowedPostWrapupOptions & PostWrapupOptions.Ready) != 0;
                if (AllowActivity) 
                    denyDirective |= (activity.DeniedPostWrapupOptions & PostWrapupOptions.Ready) != 0;

                BaseApplication.Monitoring.Log(
                    "Activity " + activity.Id
                        + " applied, delay=" + delay
                        + "; requests " + requestDirective + "; denies " + denyDirective
                    , diagId, MonitoringLevel.Information
                    );
            }
            // The team layer works on the delay left by the activity layer, so a team override
            // discards any activity adjustment.
            if (team != null)
            {
                if ((team.AllowedPostWrapupOptions & PostWrapupOptions.ExtendDelay) != 0)
                    delay += team.AutoReadyDelay;

                if ((team.AllowedPostWrapupOptions & PostWrapupOptions.ReduceDelay) != 0)
                    delay -= team.AutoReadyDelay;

                if ((team.AllowedPostWrapupOptions & PostWrapupOptions.OverrideDelay) != 0)
                    delay = team.AutoReadyDelay;

                requestDirective |= (team.AllowedPostWrapupOptions & PostWrapupOptions.Ready) != 0;
                if (AllowTeam) 
                    denyDirective |= (team.DeniedPostWrapupOptions & PostWrapupOptions.Ready) != 0;

                BaseApplication.Monitoring.Log(
                    "Team " + team.Id
                        + " applied, delay=" + delay
                        + "; requests " + requestDirective + "; denies " + denyDirective
                    , diagId, MonitoringLevel.Information
                    );
            }
            // The qualification layer is keyed by the contact's last qualification and builds on
            // the team result.
            if (qualification != null)
            {
                if ((qualification.AllowedPostWrapupOptions & PostWrapupOptions.ExtendDelay) != 0)
                    delay += qualification.AutoReadyDelay;

                if ((qualification.AllowedPostWrapupOptions & PostWrapupOptions.ReduceDelay) != 0)
                    delay -= qualification.AutoReadyDelay;

                if ((qualification.AllowedPostWrapupOptions & PostWrapupOptions.OverrideDelay) != 0)
                    delay = qualification.AutoReadyDelay;

                requestDirective |= (qualification.AllowedPostWrapupOptions & PostWrapupOptions.Ready) != 0;
                if (AllowQualif) 
                    denyDirective |= (qualification.DeniedPostWrapupOptions & PostWrapupOptions.Ready) != 0;

                BaseApplication.Monitoring.Log(
                    "Qualification " + qualification.Id
                        + " applied, delay=" + delay
                        + "; requests " + requestDirective + "; denies " + denyDirective
                    , diagId, MonitoringLevel.Information
                    );
            }
            // The agent layer runs last, so an agent override takes precedence over every earlier
            // layer.
            if (agent != null)
            {
                if ((agent.AllowedPostWrapupOptions & PostWrapupOptions.ExtendDelay) != 0)
                    delay += agent.AutoReadyDelay;

                if ((agent.AllowedPostWrapupOptions & PostWrapupOptions.ReduceDelay) != 0)
                    delay -= agent.AutoReadyDelay;

                if ((agent.AllowedPostWrapupOptions & PostWrapupOptions.OverrideDelay) != 0)
                    delay = agent.AutoReadyDelay;

                requestDirective |= (agent.AllowedPostWrapupOptions & PostWrapupOptions.Ready) != 0;
                if (AllowAgent) 
                    denyDirective |= (agent.DeniedPostWrapupOptions & PostWrapupOptions.Ready) != 0;

                BaseApplication.Monitoring.Log(
                    "Agent " + agent.Id
                        + " applied, delay=" + delay
                        + "; requests " + requestDirective + "; denies " + denyDirective
                    , diagId, MonitoringLevel.Information
                    );
            }

            // Reductions can push the total below zero; the result is clamped to 0, never
            // negative.
            if (delay < 0) 
                delay = 0;

            // A deny from any source wins over any request.
            requestDirective &= !denyDirective;

            // null signals that auto-ready does not apply; a computed delay of 0 is still returned
            // as 0, not as null.
            if (!requestDirective) return null;
            else return delay;
        }

        #endregion

        #region Overridden methods

        /// <summary>
        /// Handles every HTTP request for the client app. The order is fixed: session check, admin
        /// data lookup, segment count check, then routing to the salesforce page, static files or
        /// dynamic actions. Each branch ends by redirecting, rejecting or sending a response.
        /// </summary>
        public override void ProcessRequest(IHttpRequest request)
        {
            // A request without a session cannot carry agent state, so it is rejected with 500
            // before anything else runs.
            if (request.Session == null)
            {
                request.Reject(500, "<html><head></head><body><h2>No valid session</h2></body></html>");
                return;
            }

            // The close handler is attached only on the session's first request, so it is not
            // subscribed again on later requests.
            if (request.Session.IsNewSession)
            {
                request.Session.SessionClosed += OnSessionClosed;
            }

            // Access administrative objects
            if (m_AdminAccess == null)
            {
                // The admin data comes from the application domain's "AdminAccess" entry and is
                // cached in the field after the first success. If it is missing, the request gets
                // a 400 and the lookup is retried on the next request because the field stays
                // null.
                lock (AppDomain.CurrentDomain)
                {
                    m_AdminAccess = this.Domain["AdminAccess"] as AdminAccess;
                }
                if (m_AdminAccess == null)
                {
                    request.Reject(400, "<html><head></head><body>Administrative date is not accessible</body></html>");
                    return;
                }
            }

            // Check if non-static request
            if (request.Url.Segments.Length < 2)
            {
                // A URL with fewer than two segments, such as "/", has no application path and is
                // rejected with 400.
                request.Reject(400, "<html><head></head><body>Invalid request: " + request.Url.AbsolutePath + "</body></html>");
                return;
            }

            #region Static Files
            // Matches exactly three segments with a third beginning with "salesforce", for example
            // "/app/salesforce.html", which gives "/", "app/" and "salesforce.html". This check
            // runs before any query handling, so a query string does not change the route.
            if (request.Url.Segments.Length == 3 && request.Url.Segments[2].StartsWith("salesforce", StringComparison.OrdinalIgnoreCase))
            {
                // This processor is built per request and appends ";sessionid='<id>'" to the
                // static settings, unlike the shared m_StaticFilesProcessor.
                StaticFilesProcessor sfProcessor = new StaticFilesProcessor(m_StaticFilesPath, m_StaticFilesSettings + ";sessionid='" + request.SessionID + "'");

                // Treated as not logged in when there is no "agent" entry, the entry is null, or
                // its state is not Valid. Only then is a login attempted from the posted body.
                if (!request.Session.ContainsKey("agent") || request.Session["agent"] == null || !((AgentStateMachine)request.Session["agent"]).Valid)
                {
                    // Waits up to 5000 for the body; a timeout or an empty body skips login and
                    // serves the salesforce login file below.
                    if (request.WaitForCompletion(5000) && request.RawData != null)
                    {
                        string account = string.Empty;
                        string pwd = string.Empty;
                        string d = string.Empty;
                        // The extension starts as null rather than empty, so a body without an
                        // "extension" field passes null to DoLogin.
                        string e = null;
                        string startPage = m_Settings["defaultPage"];
                        string rolesValue = string.Empty;

                        // The body is read as form data: pairs are split on '&', each pair is
                        // split once on ValueSeparator, and the value is unescaped. Keys match
                        // case-insensitively, a repeated key keeps its last value, and a pair
                        // without a separator is ignored.
                        string rawData = Encoding.UTF8.GetString(request.RawData);
                        string[] kvps = rawData.TrimEnd('\r', '\n').Split('&');
                        for (int i = 0; i < kvps.Length; i++)
                        {
                            string[] kvp = kvps[i].TrimEnd('\r', '\n').Split(ProtocolOptions.ValueSeparator, 2);
                            if (kvp.Length > 1)
                            {
                                try
                                {
#pragma warning disable CS0618
                                    // If unescaping throws, the raw value is kept and parsing
                                    // continues with the next step.
                                    kvp[1] = GlobalObject.unescape(kvp[1]);
#pragma warning restore CS0618
                                }
                                catch
                                {
                                    //invalid qs data
                                }
                                if (kvp[0].Equals("useraccount", StringComparison.OrdinalIgnoreCase))
                                    account = kvp[1];
                                else if (kvp[0].Equals("password", StringComparison.OrdinalIgnoreCase))
                                    pwd = kvp[1];
                                else if (kvp[0].Equals("domain", StringComparison.OrdinalIgnoreCase))
                                    d = kvp[1];
                                else if (kvp[0].Equals("extension", StringComparison.OrdinalIgnoreCase))
                                    e = kvp[1];
                                else if (kvp[0].Equals("startpage", StringComparison.OrdinalIgnoreCase))
                                    startPage = kvp[1];
                                else if (kvp[0].Equals("roles", StringComparison.OrdinalIgnoreCase))
                                    rolesValue = kvp[1];
                            }
                        }

                        AgentStateMachine state = null;

                        // This path always logs in with the Agent role, whatever a posted "roles"
                        // field says.
                        if ((state = DoLogin(request, account, pwd, d, e, ClientRoles.Agent)) != null)
                        {
                            // Every action is disabled first, then the agent set is enabled, so
                            // the session starts from a known baseline.
                            EnableAllActions(request.Session, false, false);
                            
                            // A login whose state is not Valid still proceeds; a warning event
                            // about the admin settings is added to the session.
                            if (!state.Valid)
                            {
                                request.Session.AddEvent(new AgentWarningEvent(
                                    WarningCodes.IncorrectAdminSettings,
                                    new string[] { "User could have incorrect administration settings, please contact your administrator" }
                                ));
                            }

                            if ((state.Roles & ClientRoles.Agent) != 0)
                            {
                                // Each medium's spare capacity decides its wait command. Ready and
                                // ContactPickup are enabled when any medium has capacity, and
                                // SearchMode follows voice capacity.
                                bool canGetMoreVoice = CanGetMoreVoice(state);
                                bool canGetMoreChat = CanGetMoreChat(state);
                                bool canGetMoreEMail = CanGetMoreMail(state);

                                EnableAction(request.Session, CommandCodes.StartScript, true);
                                EnableAction(request.Session, CommandCodes.TerminateContact, true);
                                EnableAction(request.Session, CommandCodes.WaitForCall, canGetMoreVoice);
                                EnableAction(request.Session, CommandCodes.WaitForChat, canGetMoreChat);
                                EnableAction(request.Session, CommandCodes.WaitForMail, canGetMoreEMail);
                                EnableAction(request.Session, CommandCodes.Pause, false, true);
                                EnableAction(request.Session, CommandCodes.SearchMode, canGetMoreVoice);
                                EnableAction(request.Session, CommandCodes.Ready, (canGetMoreVoice || canGetMoreChat || canGetMoreEMail), false);
                                EnableAction(request.Session, CommandCodes.RequestAssistance, true);
                                EnableAction(request.Session, CommandCodes.VoiceNewCall, true);
                                EnableAction(request.Session, CommandCodes.ContactPickup, canGetMoreVoice || canGetMoreChat || canGetMoreEMail);
                            }

                            // Pending session events are cleared before the agent page is served.
                            request.Session.ClearEvents();

                            // After a successful login the salesforce agent file is served with
                            // the same per-request processor.
                            sfProcessor.ProcessRequest(request, m_Settings, m_Settings["sfAgtFile"]);

                            return;
                        }

                    }

                    // Reached when the body was missing, timed out, or DoLogin returned null.
                    sfProcessor.ProcessRequest(request, m_Settings, m_Settings["sfLoginFile"]);
                }
                else
                {
                    // A caller already holding a valid agent state gets the salesforce agent file
                    // directly, without a new login.
                    sfProcessor.ProcessRequest(request, m_Settings, m_Settings["sfAgtFile"]);
                }
                return;
            }


            // A request without a query string is treated as a page request: directory redirects,
            // page guards, the login form post, and static files.
            if (string.IsNullOrEmpty(request.Url.Query))
            {
                if (request.Headers["content-type"] != null
                        && request.Headers["content-type"].Value.Equals("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                {

                }
                // The last segment is the target: "/app/" gives "app/" and "/app/agent.html" gives
                // "agent.html".
                string filePath = request.Url.Segments[request.Url.Segments.Length - 1];
                // The shared processor is created on first use and reused for later requests.
                if (m_StaticFilesProcessor == null)
                    m_StaticFilesProcessor = new StaticFilesProcessor(m_StaticFilesPath, m_StaticFilesSettings);

                // A segment with no dot, or with a dot only at the first character, is treated as
                // a directory. It redirects to defaultFile when logged in and to loginFile
                // otherwise.
                if (filePath.IndexOf('.') <= 0)
                {
                    //directory, send default file
                    string redirectTarget = m_Settings["defaultFile"];
                    if (!request.Session.ContainsKey("agent") || request.Session["agent"] == null || !((AgentStateMachine)request.Session["agent"]).Valid)
                    {
                        redirectTarget = m_Settings["loginFile"];
                    }

                    if (redirectTarget != null)
                    {
                        // Without a trailing slash, "/" is added so the target resolves inside
                        // that directory, e.g. ".../app" plus "/login.html". With a slash, the
                        // target is resolved relative to the URL. A null target falls through to
                        // static serving.
                        if (!filePath.EndsWith("/")) request.Redirect(new Uri(request.Url.ToString() + "/" + redirectTarget).ToString());
                        else request.Redirect(new Uri(request.Url, redirectTarget).ToString());
                        return;
                    }
                }
                else
                {
                    //if file target is the agent or supervisor file but not logged in => redirect to login
                    if ((filePath.Equals(m_Settings["agtFile"], StringComparison.OrdinalIgnoreCase) || filePath.Equals(m_Settings["supFile"], StringComparison.OrdinalIgnoreCase)) && ((!request.Session.ContainsKey("agent") || request.Session["agent"] == null) ||
                        !((AgentStateMachine)request.Session["agent"]).Valid))
                    {
                        // Guards the agent and supervisor pages: a caller who is not logged in is
                        // redirected to the login file, resolved relative to the current URL.
                        string redirectTarget = m_Settings["loginFile"];
                        request.Redirect(new Uri(request.Url, redirectTarget).ToString());
                        return;
                    }
                    else if (filePath.Equals(m_Settings["loginFile"], StringComparison.OrdinalIgnoreCase))
                    {
                        // Only a POST to the login file attempts a login; a GET falls through and
                        // the login page is served as a static file.
                        if (request.Verb.Equals("POST", StringComparison.OrdinalIgnoreCase))
                        {
                            string account = string.Empty;
                            string pwd = string.Empty;
                            string d = string.Empty;
                            string e = null;
                            string startPage = m_Settings["defaultPage"];
                            string rolesValue = string.Empty;

                            // Parses the login form the same way as the salesforce branch, with a
                            // 5000 wait for the body.
                            if (request.WaitForCompletion(5000) && request.RawData != null)
                            {
                                string rawData = Encoding.UTF8.GetString(request.RawData);
                                string[] kvps = rawData.TrimEnd('\r', '\n').Split('&');
                                for (int i = 0; i < kvps.Length; i++)
                                {
                                    string[] kvp = kvps[i].TrimEnd('\r', '\n').Split(ProtocolOptions.ValueSeparator, 2);
                                    if (kvp.Length > 1)
                                    {
                                        try
                                        {
#pragma warning disable CS0618
                                            kvp[1] = GlobalObject.unescape(kvp[1]);
#pragma warning restore CS0618
                                        }
                                        catch
                                        {
                                            //invalid qs data
                                        }
                                        if (kvp[0].Equals("useraccount", StringComparison.OrdinalIgnoreCase))
                                            account = kvp[1];
                                        else if (kvp[0].Equals("password", StringComparison.OrdinalIgnoreCase))
                                            pwd = kvp[1];
                                        else if (kvp[0].Equals("domain", StringComparison.OrdinalIgnoreCase))
                                            d = kvp[1];
                                        else if (kvp[0].Equals("extension", StringComparison.OrdinalIgnoreCase))
                                            e = kvp[1];
                                        else if (kvp[0].Equals("startpage", StringComparison.OrdinalIgnoreCase))
                                            startPage = kvp[1];
                                        else if (kvp[0].Equals("roles", StringComparison.OrdinalIgnoreCase))
                                            rolesValue = kvp[1];
                                    }
                                }
                            }

                            AgentStateMachine state = null;
                            // Roles default to None when parsing fails.
                            ClientRoles roles = ClientRoles.None;
                            try
                            {
                                // Enum.Parse matches names case-insensitively and accepts
                                // comma-separated flag names such as "agent,supervisor"; an empty
                                // or unknown value throws and leaves None.
                                roles = (ClientRoles)Enum.Parse(typeof(ClientRoles), rolesValue, true);
                            }
                            catch
                            {
                            }

                            // On success the target page is picked by role; on failure the caller
                            // is sent back to the login file.
                            if ((state = DoLogin(request, account, pwd, d, e, roles)) != null)
                            {
                                string url = null;

                                EnableAllActions(request.Session, false, false);

                                // The full Supervisor bits must be set; a user holding both
                                // Supervisor and Agent gets the supervisor page and none of the
                                // agent commands below.
                                if ((state.Roles & ClientRoles.Supervisor) == ClientRoles.Supervisor)
                                {
                                    url = m_Settings["supFile"];
                                    EnableAction(request.Session, CommandCodes.ChatSpy, true);

                                    // For V2 states the supervisor's RequestAssistance command is
                                    // explicitly turned off.
                                    if (state.IsV2)
                                    {
                                        EnableAction(request.Session, CommandCodes.RequestAssistance, false);
                                    }
                                }
                                else
                                {
                                    url = m_Settings["agtFile"];

                                    if (!state.Valid)
                                    {
                                        request.Session.AddEvent(new AgentWarningEvent(
                                            WarningCodes.IncorrectAdminSettings,
                                            new string[] { "User could have incorrect administration settings, please contact your administrator" }
                                        ));
                                    }

                                    if ((state.Roles & ClientRoles.Agent) != 0)
                                    {
                                        bool canGetMoreVoice = CanGetMoreVoice(state);
                                        bool canGetMoreChat = CanGetMoreChat(state);
                                        bool canGetMoreEmail = CanGetMoreMail(state);

                                        EnableAction(request.Session, CommandCodes.StartScript, true);
                                        EnableAction(request.Session, CommandCodes.TerminateContact, true);
                                        EnableAction(request.Session, CommandCodes.WaitForCall, canGetMoreVoice);
                                        EnableAction(request.Session, CommandCodes.WaitForChat, canGetMoreChat);
                                        EnableAction(request.Session, CommandCodes.WaitForMail, canGetMoreEmail);
                                        EnableAction(request.Session, CommandCodes.Pause, false, true);
                                        EnableAction(request.Session, CommandCodes.SearchMode, canGetMoreVoice);
                                        EnableAction(request.Session, CommandCodes.ContactPickup, canGetMoreVoice || canGetMoreChat || canGetMoreEmail);

                                        // On this path Ready and RequestAssistance are enabled
                                        // only for V2 states, while the salesforce path enables
                                        // them without that check.
                                        if (state.IsV2)
                                        {
                                            EnableAction(request.Session, CommandCodes.Ready, (canGetMoreVoice || canGetMoreChat || canGetMoreEmail), false);
                                            EnableAction(request.Session, CommandCodes.RequestAssistance, true);
                                        }
                                    }
                                }
                                
                                // VoiceNewCall is enabled whenever the chosen page setting is not
                                // null.
                                if (url != null)
                                {
                                    EnableAction(request.Session, CommandCodes.VoiceNewCall, true);
                                }

                                request.Session.ClearEvents();

                                // The role's page replaces any posted startpage. If both are empty
                                // no redirect happens, and the login file is served statically
                                // below.
                                if (!string.IsNullOrEmpty(url)) startPage = url;
                                if (!string.IsNullOrEmpty(startPage))
                                {
                                    Uri newUri = new Uri(request.Url, startPage);
                                    request.Redirect(newUri.ToString());

                                    return;
                                }
                            }
                            else
                            {
                                // A failed login redirects to the login file with "?status=404" in
                                // its query.
                                Uri newUri = new Uri(request.Url, m_Settings["loginFile"]);
                                request.Redirect(newUri.ToString() + "?status=404");
                            }
                        }

                    }
                }
                // Serves the requested file through the shared processor with the app settings.
                m_StaticFilesProcessor.ProcessRequest(request, m_Settings);

                return;
            }

            #endregion

            #region Dynamic Requests

            // Dynamic requests split the query on QuerySeparator, dropping empty parts, and store
            // keys lowercased. A key without a value maps to null. A repeated key makes Add throw,
            // and this happens before the try block below.
            string[] queryTokens = request.Url.Query.Substring(1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries);
            SortedDictionary<string, string> parameters = new SortedDictionary<string, string>();
            string[] postParams = new String[0];

            int postParamsCount = 0;

            foreach (string qsPart in queryTokens)
            {
                string[] kvp = qsPart.Split(ValueSeparator, 2);
                parameters.Add(kvp[0].ToLowerInvariant(), 
                    kvp.Length > 1 ? kvp[1] : null);

                // Keys starting with "__p" are positional parameters numbered from 1, so "__p2=x"
                // puts "x" at index 1. Numbers must run 1..count; "__p1" and "__p3" alone give an
                // array of 2, and index 2 throws.
                if (kvp[0].StartsWith("__p")) postParamsCount++;
            }
            if (postParamsCount > 0)
            {
                postParams = new string[postParamsCount];
                foreach (string key in parameters.Keys)
                {
                    if (key.StartsWith("__p")) postParams[Int32.Parse(key.Substring(3)) - 1] = parameters[key];
                }
            }

            // Get post method parameters
            if (request.Verb.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                if (request.WaitForCompletion(5000) && request.RawData != null)
                {
                    string rawData = Encoding.UTF8.GetString(request.RawData);
                    postParams = rawData.TrimEnd('\r', '\n').Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    if (parameters.ContainsKey("fmt"))
                    {
                        // With fmt=uri each line is unescaped, and a line that fails to unescape
                        // is kept raw.
                        if (parameters["fmt"] == "uri")
                        {
                            for (int i = 0; i < postParams.Length; i++)
                            {
                                try
                                {
#pragma warning disable CS0618
                                    postParams[i] = GlobalObject.unescape(postParams[i]);
#pragma warning restore CS0618
                                }
                                catch
                                {
                                    //invalid qs data
                                }
                            }
                        }
                        else if (parameters["fmt"] == "form")
                        {
                            // With fmt=form the body is split on '&' and the array keeps one slot
                            // per pair, cleared to null. "p<n>" fills slot n-1 and other names are
                            // added as named parameters. Example: "p1=a&p2=b&x=1" gives
                            // ["a","b",null] and parameters["x"]="1"; a failing pair is skipped.
                            postParams = rawData.Split('&');
                            string[] formParts = (string[])postParams.Clone();
                            for (int i = 0; i < postParams.Length; i++)
                                postParams[i] = null;
                            for (int i = 0; i < formParts.Length; i++)
                            {
                                string[] parts = formParts[i].Split(ValueSeparator, 2);
                                try
                                {
                                    if (parts[0].StartsWith("p"))
                                        postParams[Int32.Parse(parts[0].Substring(1)) - 1] = GlobalObject.unescape(parts[1]);
                                    else
                                        parameters.Add(parts[0].ToLowerInvariant(), GlobalObject.unescape(parts[1]));
                                }
                                catch
                                {
                                    //invalid qs data
                                }
                            }
                        }
                    }
                }
            }

            bool found = false;

            // Check if special "action" parameter
            if (!parameters.ContainsKey("action"))
            {
                // A query without an "action" parameter is served as a static file, without the
                // app settings.
                if (m_StaticFilesProcessor == null)
                    m_StaticFilesProcessor = new StaticFilesProcessor(m_StaticFilesPath, m_StaticFilesSettings);

                m_StaticFilesProcessor.ProcessRequest(request);
                return;
            }

            // Set timestamps and cache functionality
            DateTime now = DateTime.Now;
            // Date and expires are both set to the current time in RFC 1123 format, and together
            // with no-cache they keep clients from reusing action results.
            string nowHeaderValue = now.ToString("r");

            request.Response.Headers.Add("date", nowHeaderValue);
            request.Response.Headers.Add("cache-control", "no-cache");
            request.Response.Headers.Add("expires", nowHeaderValue);
            try
            {
                string action = parameters["action"].ToLowerInvariant();
                ActionInfo info = null;

                // Actions beginning with '~' are system actions looked up in m_SystemActions; an
                // unknown one leaves info null and gets a 404. An empty action makes action[0]
                // throw, which is also answered with a 404 below.
                if (action[0] == '~')
                {
                    m_SystemActions.TryGetValue(action, out info); 
                }
                else
                {
                    AgentStateMachine state = null;
                    // The state may be null when nobody is logged in; extension functions still
                    // receive it.
                    if (request.Session.ContainsKey("agent")) state = request.Session["agent"] as AgentStateMachine;

                    // A registered extension function takes precedence over a standard command
                    // with the same name.
                    if (ExtensionFunctions.Contains(action))
                    {
                        AgtExtensions.IExtensionFunction function = ExtensionFunctions[action];
                        // parms has one slot per declared parameter; missing post parameters leave
                        // null and extra ones are ignored. String values pass as is, while Int and
                        // Float turn empty into 0. A parse failure throws and is answered with a
                        // 404 below.
                        object[] parms = new object[function.Parameters.Length];
                        for (int i = 0; i < postParams.Length && i < function.Parameters.Length; i++)
                        {
                            switch (function.Parameters[i].DataType)
                            {
                                case AgtExtensions.SimpleDataType.String: parms[i] = postParams[i]; break;
                                case AgtExtensions.SimpleDataType.Int: parms[i] = string.IsNullOrEmpty(postParams[i]) ? 0 : int.Parse(postParams[i]); break;
                                case AgtExtensions.SimpleDataType.Float: parms[i] = string.IsNullOrEmpty(postParams[i]) ? 0f : float.Parse(postParams[i]); break;
                                case AgtExtensions.SimpleDataType.DateTime:
                                    // DateTime values are milliseconds since the Unix epoch in
                                    // UTC, converted to local time: "86400000" is 1970-01-02 00:00
                                    // UTC.
                                    DateTime date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                    date = date.AddMilliseconds(string.IsNullOrEmpty(postParams[i]) ? 0 : double.Parse(postParams[i]));
                                    parms[i] = date.ToLocalTime();
                                    break;
                            }
                        }
                        object returnValue = null;

                        // IExtensionFunction2 also receives the request. When IsRequestProcessor
                        // is true, this method returns without writing anything and leaves the
                        // response to the function.
                        if (function is AgtExtensions.IExtensionFunction2)
                        {
                            returnValue = ((AgtExtensions.IExtensionFunction2)function).Invoke(request.Session, request, state, parms);

                            if (((AgtExtensions.IExtensionFunction2)function).IsRequestProcessor) return;
                        }
                        else
                        {
                            returnValue = function.Invoke(request.Session, state, parms);
                        }

                        // send response
                        if (returnValue != null)
                        {
                            Type returnType = returnValue.GetType();
                            // For an array, elements that are not arrays are separated by line
                            // breaks, and each nested array is written as a comma-separated list.
                            // The initial capacity of 100 characters per element is only a size
                            // hint. A null element makes GetType throw, which is answered with a
                            // 404.
                            if (returnType.IsArray)
                            {
                                System.Text.StringBuilder sb = new StringBuilder(((System.Array)returnValue).Length * 100);
                                for (int i = 0; i < ((Array)returnValue).Length; i++)
                                {
                                    object item = ((Array)returnValue).GetValue(i);
                                    Type itemType = item.GetType();

                                    if (itemType.IsArray)
                                    {
                                        for (int j = 0; j < ((Array)item).Length; j++)
                                        {
                                            object subitem = ((Array)item).GetValue(j);
                                            Type subitemType = subitem.GetType();

                                            if (j > 0) sb.Append(',');
                                            if (subitem is DateTime)
                                            {
                                                // DateTime values are sent as whole milliseconds
                                                // since the Unix epoch in UTC: one second after the
                                                // epoch is "1000".
                                                sb.Append((((((DateTime)subitem).ToUniversalTime().Ticks - (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks) / TimeSpan.TicksPerMillisecond).ToString()));
                                            }
                                            else
                                            {
                                                sb.Append(subitem.ToString());
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (i > 0) sb.AppendLine();
                                        if (item is DateTime)
                                        {
                                            sb.Append((((((DateTime)item).ToUniversalTime().Ticks - (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks) / TimeSpan.TicksPerMillisecond).ToString()));
                                        }
                                        else
                                        {
                                            sb.Append(item.ToString());
                                        }
                                    }
                                }
                                request.Response.SendText(sb.ToString());
                                return;
                            }
                            else
                            {
                                string strValue;

                                // A scalar DateTime uses the same epoch-millisecond form; any
                                // other value is sent via ToString.
                                if (returnValue is DateTime)
                                {
                                    strValue = ((((DateTime)returnValue).ToUniversalTime().Ticks - (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks) / TimeSpan.TicksPerMillisecond).ToString();
                                }
                                else
                                {
                                    strValue = returnValue.ToString();
                                }
                                request.Response.SendText(strValue);
                                return;
                            }
                        }
                    }
                    else
                    {
                        if (state != null)
                        {
                            // A standard command needs a logged-in state: the action name is
                            // parsed case-insensitively into CommandCodes and looked up in the
                            // state's StandardActions. An unknown name throws ArgumentException,
                            // which the catch below answers with 404 and the exception message.
                            CommandCodes c = (CommandCodes)Enum.Parse(typeof(CommandCodes), action, true);
                            info = state.StandardActions[c];
                        }
                    }
                }
                // The handler is a delegate invoked with request, parameters and postParams in
                // that order, so a handler that throws surfaces here as a
                // TargetInvocationException.
                if (info != null) info.Handler.DynamicInvoke(new object[] { request, parameters, postParams });
                else request.Reject(404, "Unknown action");
            }
            catch (TargetInvocationException ex)
            {
                // Logs the innermost exception but rejects with the wrapper's message.
                BaseApplication.Monitoring.Log(ex.GetBaseException());

                request.Reject(404, ex.Message);
            }
            catch (Exception se)
            {
                BaseApplication.Monitoring.Log(se);
                // Any other failure, including parse errors and failed lookups above, is logged
                // and answered with 404 and the exception message.
                request.Reject(404, se.Message);
            }
            #endregion
        }

        #endregion

    }
}
