/*
 * Handles the phone-extension login and logout actions, serves static web files with per-browser
 * variants, and records an agent's qualification of a contact. A login stores an AgentStateMachine
 * in m_SipRegistrations, keyed by extension, and publishes the agent session on the dispatcher;
 * logout removes that entry and signals disconnection. A request for a text-like static file
 * regenerates a browser-specific copy under m_StaticFilesLock whenever the source is newer, then
 * serves it with cache headers. Qualification resolves a qualification definition and builds an
 * action from it. It passes that action through up to four workflows in the order global,
 * campaign, activity, qualification, each of which may rewrite both the contact and the action. It
 * then checks that the agent may qualify, publishes dispatcher events, writes last-handling
 * columns for inbound or search contacts, and sets the dialer action.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.IO;
using System.Text;

using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Dispatcher;

using Belnolia.Api;
using Belnolia.Api.Models;
using Belnolia.Api.Models.WorkflowModels;
using Belnolia.Applications.AgentExtensions;
using Belnolia.Client;

namespace Belnolia.Applications
{
    public partial class ClientApp : ClientBaseApplication, IAgentExtensionRegistrar
    {
        // SNOM
        private void ProcessActionSipLogin(ZalriRex.ApplicationServer.IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            // Check command list
            if (!commands.ContainsKey("ext"))
            {
                // Without an extension there is nothing to bind the login to, so the request ends
                // with 400 and no XML body.
                request.Reject(400);
                return;
            }

            // res collects the XML body. It holds the input screen on the first step and stays
            // empty after a successful login, so that reply is an empty text/xml body.
            StringBuilder res = new StringBuilder();

            if (!commands.ContainsKey("account"))
            {
                // First step, with no account parameter yet: reply with a phone input screen that
                // submits to the request URL up to the '?'. Its query string is action=~sip_login,
                // the same ext, and the typed account. For example, a request to
                // /app?action=~sip_login&ext=201 yields a URL of /app and echoes ext=201 in
                // QueryStringParam.
                res.AppendFormat("<SnomIPPhoneInput><Title>Belnolia login</Title><Prompt>Prompt</Prompt><URL>{0}</URL><InputItem><DisplayName>User account</DisplayName><QueryStringParam>action=~sip_login&ext={1}&account</QueryStringParam><DefaultValue/><InputFlags>n</InputFlags></InputItem></SnomIPPhoneInput>", ((IHttpPacket)request).Url.AbsoluteUri.Substring(0, ((IHttpPacket)request).Url.AbsoluteUri.IndexOf('?')), commands["ext"]);
            }
            else
            {
                // oldState ends up as the machine previously registered for this extension,
                // reused, or as a new machine built on the request's HTTP session.
                AgentStateMachine oldState = null;

                // Check user account
                Agent agent = null;
                if (commands.ContainsKey("account"))
                {
                    if (string.IsNullOrEmpty(commands["account"]))
                    {
                        res.Append("<SnomIPPhoneText><Title>Error</Title><Prompt>Invalid user account</Prompt><Text>Invalid user account.</Text></SnomIPPhoneText>");
                    }
                    else
                    {
                        // Any registration already held by this extension is taken out first, so
                        // the Add at the end does not meet an existing entry for the same key.
                        if (m_SipRegistrations.TryGetValue(commands["ext"], out oldState))
                        {
                            m_SipRegistrations.Remove(commands["ext"]);
                        }

                        // A still-valid previous machine gets its agent session signalled
                        // Disconnected, and the same object is then refilled for the new login.
                        if (oldState != null && oldState.Valid)
                        {
                            m_Dispatcher.TriggerItem(DispatcherItemTypes.AgentSession, oldState.AgentID, "@@SessionState", "Disconnected");
                        }
                        else
                        {
                            // An invalid or missing previous machine is dropped, and a fresh one
                            // is created for the current HTTP session.
                            oldState = new AgentStateMachine(this, ((IHttpPacket)request).Session);
                        }

                        // Lookup errors are swallowed, leaving agent null so the check below
                        // rejects the request with 404.
                        try
                        {
                            oldState.Account = commands["account"];
                            agent = m_AdminAccess.GetAgentByAccount(oldState.Account);
                        }
                        catch
                        {
                        }
                    }

                    // This is also reached for an empty account, because agent stays null there,
                    // so that case ends with 404 rather than the error text in res.
                    if (agent == null || !agent.Active)
                    {
                        request.Reject(404, "Invalid user identification");
                        return;
                    }

                    // The agent must belong to at least one team, because the team ids are
                    // published on the session item below.
                    if (agent.AgentTeams.Count < 1)
                    {
                        request.Reject(404, "User must be member of a team, please contact your administrator");
                        return;
                    }

                    // The machine takes its identity from the agent record, and Account is
                    // overwritten with the stored form rather than the typed one.
                    oldState.SessionID = ((IHttpPacket)request).Session.SessionID;
                    oldState.AgentID = agent.Id;
                    oldState.Account = agent.Account;
                    oldState.Name = agent.Description;
                    oldState.Extension = commands["ext"];

                    // A null data list means the dispatcher has no session item for this agent
                    // yet. This login then creates it and marks the machine as its owner through
                    // OwnAgent; an existing item is reused without that flag.
                    var items = m_Dispatcher.ListItemData(DispatcherItemTypes.AgentSession, oldState.AgentID);
                    if (items == null)
                    {
                        oldState.OwnAgent = true;
                        m_Dispatcher.AddItem(DispatcherItemTypes.AgentSession, oldState.AgentID);
                    }

                    m_Dispatcher.SetItemData(DispatcherItemTypes.AgentSession, oldState.AgentID, "@@Extension", commands["ext"]);
                    // Team ids are copied in AgentTeams order into a plain array stored under
                    // @@Teams.
                    string[] teams = new string[agent.AgentTeams.Count];
                    for (int i = 0; i < teams.Length; i++) teams[i] = agent.AgentTeams[i].TeamId;

                    // Records which application server instance manages the session, read from
                    // AppDomain data. The 'as string' cast yields null when that value is absent
                    // or not a string.
                    m_Dispatcher.SetItemData(DispatcherItemTypes.AgentSession, oldState.AgentID, "@@SessionManager", AppDomain.CurrentDomain.GetData("ApplicationServerInstanceId") as string);

                    m_Dispatcher.SetItemData(DispatcherItemTypes.AgentSession, oldState.AgentID, new string[] { "@@Account", "@@Teams" }, new object[] { oldState.Account, teams });
                    // Connected is triggered last, after the extension, manager, account and teams
                    // are already stored on the item.
                    m_Dispatcher.TriggerItem(DispatcherItemTypes.AgentSession, oldState.AgentID, "@@SessionState", "Connected");

                    // Registering the machine under its extension lets logout and a later login on
                    // the same extension find it.
                    m_SipRegistrations.Add(commands["ext"], oldState);
                }
            }

            ((IHttpPacket)request.Response).Headers.Add("content-type", "text/xml");
            // TrimEnd drops trailing whitespace; after a successful login the body sent is empty.
            request.Response.SendText(res.ToString().TrimEnd());
        }

        /// <summary>
        /// Ends the extension's registration; the dispatcher session item itself is not removed
        /// here, only signalled.
        /// </summary>
        private void ProcessActionSipLogout(ZalriRex.ApplicationServer.IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            // Check command list
            if (!commands.ContainsKey("ext"))
            {
                // Without an extension there is no registration to look up.
                request.Reject(400);
                return;
            }

            AgentStateMachine machine = null;
            // An unknown extension is not an error, and the reply is still 200.
            if (m_SipRegistrations.TryGetValue(commands["ext"], out machine))
            {
                m_SipRegistrations.Remove(commands["ext"]);

                // Only a valid machine raises Disconnected; an invalid one is just removed from
                // the map.
                if (machine != null && machine.Valid)
                {
                    m_Dispatcher.TriggerItem(DispatcherItemTypes.AgentSession, machine.AgentID, "@@SessionState", "Disconnected");
                }
            }

            // send response
            request.Reject(200);
        }
        #region WebRequests Section

        void MakeSpecificFile(string fileName, string specificFileName, ZalriRex.ApplicationServer.BrowserType browserType)
        {
            // Serializes generation so concurrent requests do not read and write the same target
            // file at once.
            lock (m_StaticFilesLock)
            {
                var targetedLines = new StringBuilder();
                var replaceDefinitions = new NameValueCollection();
                // Lines are copied while this is true; it starts true, so text before any marker
                // is always kept.
                bool acceptLine = true;

                string[] lines = File.ReadAllLines(fileName);
                for (int i = 0; i < lines.Length; i++)
                {
                    // The _NOT and _ELSE forms must be tested before plain IS_BROWSER, since
                    // StartsWith("<!IS_BROWSER") also matches them.
                    if (lines[i].StartsWith("<!IS_BROWSER_NOT") || lines[i].StartsWith("/*<!IS_BROWSER_NOT") || lines[i].StartsWith("//<!IS_BROWSER_NOT"))
                    {
                        string[] values = lines[i].Split(' ', ',', '>');

                        // The line is accepted unless the current variant is one of the listed
                        // names.
                        acceptLine = true;
                        for (int j = 1; j < values.Length; j++)
                        {
                            if (values[j].Length > 0 && values[j][0] != '*')
                            {
                                try
                                {
                                    BrowserVariants value = (BrowserVariants)Enum.Parse(typeof(BrowserVariants), values[j], true);
                                    if (browserType.Variant == value)
                                    {
                                        acceptLine = false;
                                        break;
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    else if (lines[i].StartsWith("<!IS_BROWSER_ELSE") || lines[i].StartsWith("/*<!IS_BROWSER_ELSE") || lines[i].StartsWith("//<!IS_BROWSER_ELSE"))
                    {
                        // ELSE simply inverts the current state, so it applies to the nearest
                        // preceding condition and does not nest.
                        acceptLine = !acceptLine;
                    }
                    else if (lines[i].StartsWith("<!IS_BROWSER") || lines[i].StartsWith("/*<!IS_BROWSER") || lines[i].StartsWith("//<!IS_BROWSER"))
                    {
                        // acceptLine becomes false as soon as any listed name parses, and true
                        // again only when the variant matches. A marker with no valid names
                        // therefore leaves acceptance on, which lets a bare "<!IS_BROWSER>" end a
                        // conditional block.
                        string[] values = lines[i].Split(' ', ',', '>');

                        acceptLine = true;
                        for (int j = 1; j < values.Length; j++)
                        {
                            if (values[j].Length > 0 && values[j][0] != '*')
                            {
                                try
                                {
                                    BrowserVariants value = (BrowserVariants)Enum.Parse(typeof(BrowserVariants), values[j], true);
                                    acceptLine = false;
                                    if (browserType.Variant == value)
                                    {
                                        acceptLine = true;
                                        break;
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    else if (lines[i].StartsWith("<!REPLACE") || lines[i].StartsWith("/*<!REPLACE") || lines[i].StartsWith("//<!REPLACE"))
                    {
                        // A REPLACE inside a rejected block is ignored. words[1] is the key and
                        // words[2] the value, so the value cannot hold a literal space, comma or
                        // '>' and must use the entities decoded below. For example, "<!REPLACE KEY
                        // a&lt;b>" maps KEY to "a<b".
                        if (acceptLine)
                        {
                            string[] words = lines[i].Split(' ', ',', '>');
                            if (words.Length > 2)
                            {
                                replaceDefinitions.Add(words[1], words[2]);
                            }
                        }
                    }
                    else
                    {
                        if (acceptLine)
                        {
                            targetedLines.AppendLine(lines[i]);
                        }
                    }
                }

                // Replacements run over the whole accepted text after all lines are read, so a
                // REPLACE also affects lines that came before it. NameValueCollection joins the
                // values of a repeated key with a comma.
                for (int i = 0; i < replaceDefinitions.Count; i++)
                {
                    string replaceValue = replaceDefinitions[i];
                    replaceValue = replaceValue.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&").Replace("&nbsp;", " ").Replace("&quot;", "\"");
                    targetedLines.Replace(replaceDefinitions.GetKey(i), replaceValue);
                }

                // Fixed placeholders are filled after the REPLACE pass with the application id,
                // the browser variant name and the server version.
                targetedLines.Replace("<!CR_LOCATION>", m_AppID);
                targetedLines.Replace("<!CR_BROWSER>", browserType.Variant.ToString());
                targetedLines.Replace("<!CR_VERSION>", ZalriRex.ApplicationServer.BasePacket.ServerVersion);

                // Overwrites the target as UTF-8; the new write time is what
                // ProcessNonQueryRequest compares on later requests.
                File.WriteAllText(specificFileName, targetedLines.ToString(), System.Text.Encoding.UTF8);
            }
        }

        /// <summary>
        /// Serves a file from m_StaticFilesPath named by the third URL segment. For "/app/page.htm"
        /// the segments are "/", "app/" and "page.htm", so page.htm is served; any deeper segments
        /// are ignored.
        /// </summary>
        public void ProcessNonQueryRequest(ZalriRex.ApplicationServer.IHttpRequest request)
        {
            HttpSession session = (HttpSession)((IHttpPacket)request).Session;

            // Paths with fewer than three segments name no file.
            if (((IHttpPacket)request).Url.Segments.Length < 3)
            {
                request.Reject(404);
                return;
            }

            // Get request full file path
            var requestPath = ((IHttpPacket)request).Url.Segments[2];

            string requestedFileName = Path.Combine(m_StaticFilesPath, requestPath);

            // Create browser specific version of the file
            string truePath;
            // The extension is looked up as a substring of ".htm.html.js.vbs.txt". A file with no
            // extension gives an empty string, which IndexOf finds at 0, so it also takes this
            // branch.
            if (".htm.html.js.vbs.txt".IndexOf(Path.GetExtension(requestedFileName).ToLowerInvariant()) >= 0)
            {
                // The variant copy sits beside the source as name.Family.Variant.ext; for example,
                // page.htm becomes page.<Family>.<Variant>.htm.
                truePath = Path.GetDirectoryName(requestedFileName) + "\\" + Path.GetFileNameWithoutExtension(requestedFileName) + "." + session.Browser.Family + "." + session.Browser.Variant + Path.GetExtension(requestedFileName);
                // Regenerates when the source exists and the copy is missing or older. If the
                // source is gone, an existing copy is still served.
                if (File.Exists(requestedFileName) && (!File.Exists(truePath) || File.GetLastWriteTimeUtc(requestedFileName) > File.GetLastWriteTimeUtc(truePath)))
                {
                    MakeSpecificFile(requestedFileName, truePath, session.Browser);
                }
            }
            else
            {
                // Other files are served as they are, without preprocessing.
                truePath = requestedFileName;
            }

            // Check file
            if (!File.Exists(truePath))
            {
                // Covers both a missing plain file and a variant copy that could not be built
                // because no source exists.
                request.Reject(404);
                return;
            }

            // Last-Modified and ETag both come from the served file's write time. The ETag is the
            // quoted tick count, so it changes every time the copy is regenerated.
            DateTime t = File.GetLastWriteTimeUtc(truePath);
            ((IHttpPacket)request.Response).Headers.Add("Last-Modified", t.ToString("r"));
            ((IHttpPacket)request.Response).Headers.Add("ETag", new ZalriRex.ApplicationServer.StringValue(t.Ticks.ToString(), true, '\"'));

            string dateString = DateTime.UtcNow.ToString("r");
            // 300000 ms is 300 seconds, so Expires lies five minutes after Date, with
            // Cache-Control private.
            string expireMaxString = DateTime.UtcNow.AddTicks(TimeSpan.TicksPerMillisecond * 300000L).ToString("r");

            ((IHttpPacket)request.Response).Headers.Add("Date", dateString);
            ((IHttpPacket)request.Response).Headers.Add("Cache-Control", "private");
            ((IHttpPacket)request.Response).Headers.Add("Expires", expireMaxString);

            request.Response.SendFile(truePath);
        }
        #endregion WebRequests Section
        #region QualificationSection

        /// <summary>
        /// Returns false only when another agent is active on the contact; every other path,
        /// including the logged skips, returns true. cinfo may be modified by workflows and by the
        /// SystemDataUpdated flag.
        /// </summary>
        private bool SetQualification(ContactInfo cinfo, string qualificationIdentifier, ZalriRex.ApplicationServer.IHttpSession session, AgentStateMachine state, string callbackDate, string callbackPhone, string memo, string callbackTargetAgent, int qualificationValue)
        {
            // The identifier is first tried as a qualification id.
            ZalriRex.Admin.Qualification q = m_AdminAccess.GetQualification(qualificationIdentifier);

            //Try to get qualification based on custom code fallback on service campaign
            if (q == null)
            {
                // Falls back to matching the identifier as a custom code within the qualification
                // tree configured on the contact's campaign.
                q = GetQualificationIdByCustomCode(qualificationIdentifier, m_AdminAccess.GetQualification(m_AdminAccess.GetCampaign(cinfo.CampaignId).Qualification));
                if (q != null)
                {
                    ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log(string.Format("Retrieval of qualification by custom code [{0}] in the context of {1} returned {2}",
                        qualificationIdentifier,
                        cinfo.CampaignId,
                        q.Id),
                        "CrBelnoliaClient");
                }
            }

            if (q != null)
            {
                // A positive value above 0 overrides Positive on the definition only when it is
                // marked updatable; 0 or a negative value keeps the configured one.
                if (q.PositiveUpdatable && qualificationValue > 0)
                    q.Positive = qualificationValue;
            }


            // "*" stands for no callback number and is turned into an empty string.
            if (callbackPhone == "*") callbackPhone = "";

            // This default is used if the activity lookup fails. An outbound activity supplies its
            // own callback rule, and an inbound one uses its callback activity's rule when it has
            // one. Any exception keeps the last value assigned.
            int validity = 4320;
            try
            {
                ZalriRex.Admin.IActivity act = m_AdminAccess.GetActivity(cinfo.ActivityId);
                if (act is ZalriRex.Admin.OutboundActivity)
                {
                    ZalriRex.Admin.OutboundActivity oact = act as ZalriRex.Admin.OutboundActivity;
                    validity = oact.CallbackRule.CallbackValidity;
                }
                else
                {
                    ZalriRex.Admin.InboundActivity iact = act as ZalriRex.Admin.InboundActivity;
                    if (!string.IsNullOrEmpty(iact.CallbackActivityId))
                    {
                        ZalriRex.Admin.OutboundActivity oact = m_AdminAccess.GetOutboundActivity(iact.CallbackActivityId);
                        validity = oact.CallbackRule.CallbackValidity;
                    }
                }
            }
            catch
            {
            }

            // Builds the action that the workflow stages below may replace; from here on the
            // action, not q, drives what is recorded.
            AgentQualificationAction action = q.ToApiModel(qualificationIdentifier, memo, callbackDate, callbackPhone, callbackTargetAgent, validity);

            // Global Workflow
            try
            {
                // The global workflow id is parsed as a Guid, so a non-Guid value throws. That
                // error is logged and skips only this stage.
                if (!string.IsNullOrEmpty(m_AdminAccess.GlobalWorkflow))
                {
                    Guid wfId = Guid.Parse(m_AdminAccess.GlobalWorkflow);
                    Belnolia.Api.IApiManager apiManager = this.Domain["ApiManager"] as Belnolia.Api.IApiManager;
                    AgentContactInfo acinfo = cinfo.ToApiModel();
                    // The result maps class-mapping keys to models. A contact entry is written
                    // back into cinfo, and an action entry replaces action, becoming null if the
                    // entry is not an AgentQualificationAction.
                    var res = apiManager.WorkflowController.Invoke(wfId, WorkflowEventCodes.QualificationEvaluated, acinfo, action);

                    // Need to eat back modifications
                    var entry = Belnolia.Api.Models.WorkflowModels.ClassMapping.GetClassMapping(typeof(AgentContactInfo));
                    if (res != null && res.ContainsKey(entry.Key))
                    {
                        cinfo.UpdateFromApiModel(res[entry.Key] as AgentContactInfo);
                    }

                    // Need to eat back action too
                    var actionModel = ClassMapping.GetClassMapping(typeof(AgentQualificationAction));
                    if (res != null && res.ContainsKey(actionModel.Key))
                    {
                        action = res[actionModel.Key] as AgentQualificationAction;
                    }
                }
            }
            catch (Exception ex)
            {
                ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log(ex, "CrBelnoliaClient");
            }

            // Campaign Workflow
            try
            {
                // The campaign stage receives the contact and action as left by the global stage,
                // and so on down the chain.
                ZalriRex.Admin.Campaign camp = m_AdminAccess.GetCampaign(cinfo.CampaignId);
                if (camp != null)
                {
                    if (!string.IsNullOrEmpty(camp.WorkflowId))
                    {
                        Guid wfId = Guid.Parse(camp.WorkflowId);
                        Belnolia.Api.IApiManager apiManager = this.Domain["ApiManager"] as Belnolia.Api.IApiManager;
                        AgentContactInfo acinfo = cinfo.ToApiModel();
                        var res = apiManager.WorkflowController.Invoke(wfId, WorkflowEventCodes.QualificationEvaluated, acinfo, action);

                        // Need to eat back modifications
                        var entry = Belnolia.Api.Models.WorkflowModels.ClassMapping.GetClassMapping(typeof(AgentContactInfo));
                        if (res != null && res.ContainsKey(entry.Key))
                        {
                            cinfo.UpdateFromApiModel(res[entry.Key] as AgentContactInfo);
                        }

                        // Need to eat back action too
                        var actionModel = ClassMapping.GetClassMapping(typeof(AgentQualificationAction));
                        if (res != null && res.ContainsKey(actionModel.Key))
                        {
                            action = res[actionModel.Key] as AgentQualificationAction;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log(ex, "CrBelnoliaClient");
            }

            // Activity Workflow
            try
            {
                // The activity stage runs third, after the global and campaign stages.
                ZalriRex.Admin.IActivity a = m_AdminAccess.GetActivity(cinfo.ActivityId);
                if (a != null)
                {
                    if (!string.IsNullOrEmpty(a.WorkflowId))
                    {
                        Guid wfId = Guid.Parse(a.WorkflowId);
                        Belnolia.Api.IApiManager apiManager = this.Domain["ApiManager"] as Belnolia.Api.IApiManager;
                        AgentContactInfo acinfo = cinfo.ToApiModel();
                        var res = apiManager.WorkflowController.Invoke(wfId, WorkflowEventCodes.QualificationEvaluated, acinfo, action);

                        // Need to eat back modifications
                        var entry = Belnolia.Api.Models.WorkflowModels.ClassMapping.GetClassMapping(typeof(AgentContactInfo));
                        if (res != null && res.ContainsKey(entry.Key))
                        {
                            cinfo.UpdateFromApiModel(res[entry.Key] as AgentContactInfo);
                        }

                        // Need to eat back action too
                        var actionModel = ClassMapping.GetClassMapping(typeof(AgentQualificationAction));
                        if (res != null && res.ContainsKey(actionModel.Key))
                        {
                            action = res[actionModel.Key] as AgentQualificationAction;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log(ex, "CrBelnoliaClient");
            }

            // Qualification Workflow
            try
            {
                // The qualification's own workflow runs last, so its changes to the action are the
                // ones applied.
                if (q != null)
                {
                    if (!string.IsNullOrEmpty(q.WorkflowId))
                    {
                        Guid wfId = Guid.Parse(q.WorkflowId);
                        Belnolia.Api.IApiManager apiManager = this.Domain["ApiManager"] as Belnolia.Api.IApiManager;
                        AgentContactInfo acinfo = cinfo.ToApiModel();
                        var res = apiManager.WorkflowController.Invoke(wfId, WorkflowEventCodes.QualificationEvaluated, acinfo, action);

                        // Need to eat back modifications
                        var entry = Belnolia.Api.Models.WorkflowModels.ClassMapping.GetClassMapping(typeof(AgentContactInfo));
                        if (res != null && res.ContainsKey(entry.Key))
                        {
                            cinfo.UpdateFromApiModel(res[entry.Key] as AgentContactInfo);
                        }

                        // Need to eat back action too
                        var actionModel = ClassMapping.GetClassMapping(typeof(AgentQualificationAction));
                        if (res != null && res.ContainsKey(actionModel.Key))
                        {
                            action = res[actionModel.Key] as AgentQualificationAction;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log(ex, "CrBelnoliaClient");
            }


            // At this point, the workflows have been executed, can proceed with the actual real qualification
            if (action != null)
            {
                // Both the agent id and the contact id are needed to address the dispatcher items
                // below.
                if (!string.IsNullOrEmpty(state.AgentID) && !string.IsNullOrEmpty(cinfo.Id))
                {
                    // When @@ActiveAgent is set, only that agent or a conference member may
                    // qualify. When it is unset, any agent passes.
                    var activeAgent = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, cinfo.Id, "@@ActiveAgent") as string;
                    if (activeAgent != null && !(String.Equals(activeAgent, state.AgentID) || cinfo.ConferenceMembers.Contains(state.AgentID)))
                    {
                        ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log(string.Format("Agent {0} is not primary on contact {1} and cannot qualify", state.AgentID, cinfo.Id));
                        return false;
                    }

                    // Records the final action as a ContactQualification. Parameters joins the
                    // callback start, number and target agent with ';'; for example, number "123"
                    // with no target gives "<start>;123;".
                    var qualification = new ContactQualification();

                    qualification.Argued = action.Argued;
                    qualification.ContactId = cinfo.Id;
                    qualification.ContactQualificationId = action.Id;
                    qualification.OriginatorId = state.AgentID;
                    qualification.OriginatorType = OriginatorType.Agent;
                    qualification.Positive = action.Positive;
                    qualification.SystemMapping = action.SystemMapping;
                    qualification.Action = (int)action.Action;
                    qualification.ServerId = "";
                    qualification.SiteId = "";
                    qualification.Parameters = action.CallbackStartTime + ";" + action.CallbackNumber + ";" + action.CallbackTargetAgent;
                    // An empty memo is stored as null.
                    qualification.Memo = string.IsNullOrEmpty(action.Memo) ? null : action.Memo;

                    // The record goes to the agent's session item as a statistics event.
                    m_Dispatcher.TriggerItem(DispatcherItemTypes.AgentSession, qualification.OriginatorId, "@@StatEvent", qualification);

                    ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log("Trigger @@DialerQualificationGiven", "CrBaseDataScript");

                    // The contact item receives the qualification id and its argued, positive and
                    // exportable flags.
                    m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, cinfo.Id, "@@DialerQualificationGiven", new object[] { action.Id, action.Argued, action.Positive, action.Exportable });

                    // Last qualification
                    if ((cinfo.Direction == "I" || cinfo.IsSearchMode) && !string.IsNullOrEmpty(cinfo.ContactListId))// SP3: Update lasts handling fields on backward handling
                    {
                        // Only inbound ("I") or search-mode contacts tied to a list row get their
                        // last-handling columns written here. Any database error is logged and
                        // does not stop the dialer action below.
                        try
                        {
                            var campaign = m_AdminAccess.GetCampaign(cinfo.CampaignId);

                            using (SqlConnection conn = campaign.ConnectionProperties.CreateConnection(null, null))
                            {
                                conn.MonitorConnection();
                                conn.Open();

                                using (SqlCommand cmd = conn.CreateCommand())
                                {
                                    // Doubling ']' keeps the table name inside its [ ] quoting
                                    // under SQL Server rules.
                                    string systemTable = campaign.SystemTable.Replace("]", "]]");

                                    // The first qualification on this contact also writes State,
                                    // the handler, activity, contact id and time, then sets
                                    // SystemDataUpdated. Later qualifications on the same cinfo
                                    // update only the qualification columns.
                                    if (!cinfo.SystemDataUpdated)
                                    {
                                        cmd.CommandText = string.Format("UPDATE [{0}] SET [State]=9, LastHandler=@LastHandler,LastHandlerActivity=@LastHandlerActivity,LastContactId=@LastContactId,LastQualification=@LastQualification,LastHandlingTime=@LastHandlingTime,LastQualificationArgued=@LastQualificationArgued,LastQualificationPositive=@LastQualificationPositive,LastQualificationExportable=@LastQualificationExportable WHERE Internal__Id__=@Internal__Id__", systemTable);

                                        cmd.Parameters.AddWithValue("@LastHandler", state.AgentID);
                                        cmd.Parameters.AddWithValue("@LastHandlerActivity", cinfo.ActivityId);
                                        cmd.Parameters.AddWithValue("@LastContactId", cinfo.Id);
                                        // Handling time is server local time.
                                        cmd.Parameters.AddWithValue("@LastHandlingTime", DateTime.Now);
                                        cinfo.SystemDataUpdated = true;
                                    }
                                    else
                                    {
                                        cmd.CommandText = string.Format("UPDATE [{0}] SET LastQualification=@LastQualification,LastQualificationArgued=@LastQualificationArgued,LastQualificationPositive=@LastQualificationPositive,LastQualificationExportable=@LastQualificationExportable WHERE Internal__Id__=@Internal__Id__", systemTable);
                                    }
                                    cmd.Parameters.AddWithValue("@LastQualification", action.Id);
                                    cmd.Parameters.AddWithValue("@LastQualificationArgued", action.Argued);
                                    cmd.Parameters.AddWithValue("@LastQualificationPositive", action.Positive);
                                    cmd.Parameters.AddWithValue("@LastQualificationExportable", action.Exportable);
                                    // The row is matched by the contact's list id in
                                    // Internal__Id__.
                                    cmd.Parameters.AddWithValue("@Internal__Id__", cinfo.ContactListId);

                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log(ex);
                        }
                    }

                    // Set only by the two retry branches; otherwise it stays MinValue.
                    DateTime callbackTime = DateTime.MinValue;
                    // Each action type stores a type-specific array in @@DialerAction on the
                    // contact item, then calls DispatchSystemAction. None clears the stored
                    // action, and any type not listed sets nothing.
                    if (action.Action == QualificationActionType.None)
                    {
                        m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, cinfo.Id, "@@DialerAction", null);

                        DispatchSystemAction(cinfo.Id, Belnolia.Client.QualificationAction.None, DateTime.MinValue, null);
                    }
                    else if (action.Action == QualificationActionType.Blacklist)
                    {
                        ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log("Trigger @@DialerBlacklistRequest", "CrBaseDataScript");

                        // Blacklist carries the agent id but dispatches the same DoNotRetry system
                        // action as the next branch.
                        m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, cinfo.Id, "@@DialerAction", new object[] { "@@DialerBlacklistRequest", state.AgentID, ZalriRex.ContactState.Mailbox });

                        DispatchSystemAction(cinfo.Id, Belnolia.Client.QualificationAction.DoNotRetry, DateTime.MinValue, null);
                    }
                    else if (action.Action == QualificationActionType.DoNotRetry)
                    {
                        ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log("Trigger @@DialerDoNotRetryRequest", "CrBaseDataScript");

                        m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, cinfo.Id, "@@DialerAction", new object[] { "@@DialerDoNotRetryRequest", null, ZalriRex.ContactState.Mailbox });

                        DispatchSystemAction(cinfo.Id, Belnolia.Client.QualificationAction.DoNotRetry, DateTime.MinValue, null);
                    }
                    else if (action.Action == QualificationActionType.RetryAt)
                    {
                        ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log("Trigger @@DialerRetryAtRequest", "CrBaseDataScript");
                        var d1 = DateTime.Now;
                        // The delay is relative to local now; for example, a 30-minute RetryDelay
                        // at 14:00 gives 14:30.
                        callbackTime = d1.Add(action.RetryDelay);

                        m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, cinfo.Id, "@@DialerAction", new object[] { "@@DialerRetryAtRequest", ZalriRex.ContactState.Mailbox, callbackTime, 0, state.AgentID, action.NewActivityId, action.IgnoreMaxDialAttempts });

                        DispatchSystemAction(cinfo.Id, Belnolia.Client.QualificationAction.RetryAt, callbackTime, null);
                    }
                    else if (action.Action == QualificationActionType.RetryNotBefore)
                    {
                        ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log("Trigger @@DialerRetryNotBeforeRequest", "CrBaseDataScript");
                        var d1 = DateTime.Now;
                        // Computed the same way as RetryAt; only the request name and system
                        // action differ.
                        callbackTime = d1.Add(action.RetryDelay);

                        m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, cinfo.Id, "@@DialerAction", new object[] { "@@DialerRetryNotBeforeRequest", ZalriRex.ContactState.Mailbox, callbackTime, 0, state.AgentID, action.NewActivityId, action.IgnoreMaxDialAttempts });

                        DispatchSystemAction(cinfo.Id, Belnolia.Client.QualificationAction.RetryNotBefore, callbackTime, null);
                    }
                    else if (action.Action == QualificationActionType.Callback)
                    {
                        // MinValue means no start time was given, so the callback is only logged
                        // and no dialer action is set.
                        if ((action.CallbackStartTime != DateTime.MinValue))
                        {
                            ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log(string.Format("Trigger @@DialerCallbackRequest {0} {1} {2}", action.CallbackNumber, action.CallbackStartTime, action.CallbackEndTime), "CrBaseDataScript");

                            m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, cinfo.Id, "@@DialerAction", new object[] { "@@DialerCallbackRequest", state.AgentID, null, action.CallbackNumber, action.CallbackStartTime, action.CallbackEndTime, 0, action.NewActivityId, action.IgnoreMaxDialAttempts });

                            DispatchSystemAction(cinfo.Id, Belnolia.Client.QualificationAction.Callback, action.CallbackStartTime, null);
                        }
                        else
                        {
                            ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log("Could not trigger @@DialerCallbackRequest because the date is null or the phone is null", "CrBelnoliaClient");
                        }
                    }
                    else if (action.Action == QualificationActionType.TargetedCallback)
                    {
                        if (action.CallbackStartTime != DateTime.MinValue)
                        {
                            ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log(string.Format("Trigger @@DialerCallbackRequest {0} {1} {2}", action.CallbackNumber, action.CallbackStartTime, action.CallbackEndTime), "CrBaseDataScript");

                            // The target is CallbackTargetAgent when it is non-empty, otherwise
                            // the qualifying agent. The integer element is 3 here and 0 in the
                            // plain callback request.
                            m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, cinfo.Id, "@@DialerAction", new object[] { "@@DialerCallbackRequest", state.AgentID, (action.CallbackTargetAgent != null && !string.IsNullOrEmpty(action.CallbackTargetAgent)) ? action.CallbackTargetAgent : state.AgentID, action.CallbackNumber, action.CallbackStartTime, action.CallbackEndTime, 3, action.NewActivityId, action.IgnoreMaxDialAttempts });
                            DispatchSystemAction(cinfo.Id, Belnolia.Client.QualificationAction.TargetedCallback, action.CallbackStartTime, null);
                        }
                        else
                        {
                            ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log("Could not trigger @@DialerCallbackRequest because the date is null or the phone is null", "CrBelnoliaClient");
                        }
                    }

                    // Hangup is requested only when the action asks for it and the contact state
                    // is 'C'. An active supervision listen by this agent is stopped as well.
                    if (action.TriggerHangup && cinfo.State == 'C')
                    {
                        m_Dispatcher.TriggerItem(DispatcherItemTypes.AgentSession, state.AgentID, "@@DoHangup", cinfo.Id);
                        if (state.SupervisionVoiceListenTarget != null && state.SupervisionVoiceListening)
                        {
                            m_Dispatcher.TriggerItem(DispatcherItemTypes.AgentSession, state.AgentID, "@@VoiceListeningStop", null);
                        }
                    }
                }
                else
                {
                    // Logged at agent-trace level, and the method still returns true.
                    ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log("Could not trigger qualification due to invalid active contact id or invalid agent id", "", MonitoringLevel.AgentTrace);
                }
            }
            else
            {
                // Reached when a workflow stage left the action null, and the method still returns
                // true.
                ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log("Could not trigger qualification due to invalid agent session object or invalid qualification", "", MonitoringLevel.AgentTrace);
            }

            // True means the agent was not refused, not that a qualification was recorded.
            return true;
        }
        #endregion
    }
}
