/*
 * Handles the agent client's session-level HTTP actions: login, logout, role changes, a small
 * key-value store kept on the dispatcher, GUID generation and disconnect, plus the helpers that
 * publish an agent's availability and readiness. A login request parses a domain\account:password
 * identifier and optional name=value parameters. DoLogin then authenticates the agent, builds or
 * reuses the AgentStateMachine kept under the session's "agent" key, claims the agent on the
 * dispatcher and evicts any other session registered for the same agent in m_IdentifiedSessions.
 * The login and change-settings handlers work out the pause state, enable the actions the active
 * role allows and reply with a text/plain body built in one StringBuilder, while SetReady updates
 * availability and then calls SetAvailableState so the published pause and Ready values reflect
 * it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZalriRex;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Admin;
using ZalriRex.Dispatcher;
using System.Net;
using Belnolia.Client;
using Belnolia.Applications.AgentExtensions;
using ZalriRex.Admin.BelnoliaPackage;
using ZalriRex.ApplicationServer.Configuration;
using System.Linq;
using Belnolia.Client.Recording.Entries;
using Belnolia.Client.Recording;
using System.Configuration.Install;
using ContextDataHelpers;
using ZalriRex.Dispatcher.ComponentInterfaces;
using ZalriRex.Dispatcher.ComponentModel;
using System.Reflection;
using ZalriRex.ApplicationServer.Controls;

namespace Belnolia.Applications
{
    #region ClientApp

    public partial class ClientApp : ClientBaseApplication, IAgentExtensionRegistrar
    {       
        #region Actions selection

        /// <summary>
        /// Returns the agent state stored in the session on success, or null when the account is
        /// unknown or inactive or when authentication fails or throws; the caller then rejects the
        /// request. Order matters here: the session's previous agent is taken out first, the
        /// dispatcher item is claimed and tagged before the previous state is compared, and the
        /// result is written back to the session only at the very end.
        /// </summary>
        private AgentStateMachine DoLogin(IHttpRequest request, string userAccount, string password, string domain, string extension, ClientRoles roles)
        {
            AgentStateMachine agent = null;
            AgentStateMachine reconnectedAgentState = null;
            bool reconnecting = false;

            // The previous state is removed from the session before any check, so a failed login
            // leaves the session with no agent entry.
            if (request.Session.ContainsKey("agent"))
            {
                agent = request.Session["agent"] as AgentStateMachine;
                request.Session.Remove("agent");
            }

            // A fresh state machine is always built; further down it is replaced by the old one
            // when both belong to the same agent ID.
            reconnectedAgentState = new AgentStateMachine(this, request.Session);

            Agent newAgent = null;
            try
            {
                // Failures of UpdateRequestInfo are ignored, so login proceeds without it.
                reconnectedAgentState.UpdateRequestInfo(request);
            }
            catch
            {

            }

            try
            {
                // A lookup exception is logged as critical and leaves newAgent null, which the
                // check below turns into a failed login.
                newAgent = m_AdminAccess.GetAgentByAccount(userAccount);
            }
            catch (Exception e)
            {
                BaseApplication.Monitoring.Log(e, MonitoringLevel.Critical);
            }

            if (newAgent == null || !newAgent.Active)
            {
                BaseApplication.Monitoring.Log(String.Format("Agent {0} not found", userAccount));
                return null;
            }

            try
            {
                IAuthenticationApp authApp = null;
                try
                {
                    // The authentication application is the one configured for the "signon"
                    // service. If it is missing, is not an IAuthenticationApp, or the lookup
                    // throws, authApp stays null and the admin password check is used instead.
                    authApp = m_DomainSettings.GetApplicationSettingsByServiceId("signon").Application as IAuthenticationApp;
                }
                catch
                {
                }
                if (authApp != null)
                {
                    // The password is tried twice, first with the flag false and then with it
                    // true; the login is refused only when both calls fail.
                    if (!authApp.AuthenticateUser(newAgent, password, false))
                    {
                        if (!authApp.AuthenticateUser(newAgent, password, true))
                        {
                            return null;
                        }
                    }
                }
                else
                {
                    // Without a sign-on application the password is checked as given and then in
                    // its EncryptPassword form, and a match on either one passes.
                    if (!m_AdminAccess.VerifyAgentPassword(newAgent, password))
                    {
                        if (!m_AdminAccess.VerifyAgentPassword(newAgent, m_AdminAccess.EncryptPassword(password)))
                        {
                            return null;
                        }
                    }
                }

            }
            catch
            {
                // Any exception during authentication counts as a failed login.
                return null;
            }
            // An extension of "*" is replaced by the short code of the agent's configured phone;
            // if that lookup throws, the literal "*" is kept.
            if (extension == "*")
            {
                try
                {
                    extension = m_AdminAccess.GetPhone(newAgent.PhoneId).ShortCode;
                }
                catch
                {

                }
            }

            //register agent on login event for good PBX agent status
            if (m_ClientExtension != null)
            {
                // Errors from the client extension are swallowed so they cannot block the login.
                try
                {
                    m_ClientExtension.AgentLogin(newAgent, extension);

                }
                catch
                {

                }
            }

            // Admin data, session ID and extension go onto the new state before the reconnect
            // decision below; in the reconnect case this object is dropped.
            reconnectedAgentState.FillAdminData(newAgent);
            reconnectedAgentState.SessionID = request.Session.SessionID;
            reconnectedAgentState.Extension = extension;

            // An agent with no teams can still log in, but this flag makes the login reply add an
            // IncorrectAdminSettings warning.
            if (newAgent.AgentTeams.Count < 1)
            {
                reconnectedAgentState.AdministrativeWarning = true;
            }

            // "@@SessionManager" holds the application server instance ID written below. When it
            // is empty or matches this process's ApplicationServerInstanceId, this server takes
            // ownership and adds the agent item; otherwise OwnAgent stays false here and may still
            // be set during session eviction below.
            string instanceID = m_Dispatcher.GetItemData(DispatcherItemTypes.Agent, reconnectedAgentState.AgentID, "@@SessionManager") as string;
            if (string.IsNullOrEmpty(instanceID) || instanceID.Equals(AppDomain.CurrentDomain.GetData("ApplicationServerInstanceId")))
            {
                reconnectedAgentState.OwnAgent = true;
                m_Dispatcher.AddItem(DispatcherItemTypes.Agent, reconnectedAgentState.AgentID);
            }

            // The extension is always written, as an empty string when none was given, so a value
            // left from an earlier login is overwritten.
            if (!string.IsNullOrEmpty(extension))
            {
                m_Dispatcher.SetItemData(DispatcherItemTypes.Agent, reconnectedAgentState.AgentID, "@@Extension", extension);
            }
            else
            {
                m_Dispatcher.SetItemData(DispatcherItemTypes.Agent, reconnectedAgentState.AgentID, "@@Extension", string.Empty);
            }

            // A previous state for the same agent ID is kept as a reconnection, with whatever it
            // already holds; a state for a different agent is cleared.
            if (agent != null)
            {
                if (agent.AgentID == reconnectedAgentState.AgentID)
                {
                    reconnectedAgentState = agent;
                    reconnecting = true;
                }
                else
                {
                    ClearState(agent, request.Session);
                }
            }

            // Team IDs are copied into a plain array for the dispatcher's "@@Teams" value.
            string[] teams = new string[newAgent.AgentTeams.Count];
            for (int t = 0; t < teams.Length; t++) teams[t] = newAgent.AgentTeams[t].TeamId;

            // The restrictions are a shallow copy of the returned array.
            reconnectedAgentState.ViewRestrictions = m_AdminAccess.GetAgentViewRestrictions(reconnectedAgentState.AgentID).Clone() as ViewRestriction[];

            // Requested roles are kept only as far as the admin data allows: for a non-supervisor,
            // Agent|Supervisor becomes Agent. All remaining roles start out active.
            reconnectedAgentState.Roles = roles;
            if (!m_AdminAccess.IsSupervisor(reconnectedAgentState.AgentID))
                reconnectedAgentState.Roles = reconnectedAgentState.Roles & ~ClientRoles.Supervisor;

            reconnectedAgentState.ActiveRole = reconnectedAgentState.Roles;

            // "@@SessionManager" now names this instance, "@@SourceIP" falls back to the remote
            // endpoint's address when the state has none, and "@@ClientRoles" is the granted role
            // mask as an int.
            m_Dispatcher.SetItemData(DispatcherItemTypes.Agent, reconnectedAgentState.AgentID,
                new string[] { "@@SessionManager", "@@SourceIP", "@@Account", "@@Teams", "@@ClientRoles" },
                new object[] { AppDomain.CurrentDomain.GetData("ApplicationServerInstanceId") as string, reconnectedAgentState.SourceIP ?? ((IPEndPoint)request.ClientChannel.ClientEndPoint).Address.ToString(), reconnectedAgentState.Account, teams, (int)reconnectedAgentState.Roles });

            // A reconnect skips the "Connected" trigger and the session bookkeeping, since this
            // session already held the agent.
            if (!reconnecting)
            {
                m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, reconnectedAgentState.AgentID, "@@SessionState", "Connected");
                // m_IdentifiedSessions maps each agent ID to one session; the lock makes the
                // lookup, replacement and eviction of an older session one step.
                lock (m_IdentifiedSessions)
                {
                    IHttpSession oldSession;
                    if (m_IdentifiedSessions.TryGetValue(reconnectedAgentState.AgentID, out oldSession))
                    {
                        // Only a different session is evicted; a repeat login from the same
                        // session leaves the map unchanged.
                        if (oldSession.SessionID != request.Session.SessionID)
                        {
                            try
                            {
                                m_IdentifiedSessions.Remove(reconnectedAgentState.AgentID);
                            }
                            catch
                            {

                            }
                            m_IdentifiedSessions.Add(reconnectedAgentState.AgentID, request.Session);
                            // If the evicted session owned the agent, the new state inherits
                            // ownership before OnSessionClosed runs on the old session.
                            if (oldSession.ContainsKey("agent") && oldSession["agent"] != null)
                            {
                                if (((AgentStateMachine)oldSession["agent"]).OwnAgent) reconnectedAgentState.OwnAgent = true;
                                OnSessionClosed(oldSession);
                                oldSession["agent"] = null; // Clear the register so the CloseClient method doesn't have to 
                            }
                            else
                            {
                                // With no state to inherit from, the new session takes ownership
                                // and the anomaly is logged.
                                reconnectedAgentState.OwnAgent = true;
                                BaseApplication.Monitoring.Log("Found identified session without agent state!", MonitoringLevel.Warning);
                            }
                            // The old session is told why it lost the agent, naming the new
                            // extension when there is one.
                            if (string.IsNullOrEmpty(extension))
                                oldSession.AddEvent(new AgentWarningEvent(WarningCodes.SessionStolen, "Session disconnected due to new login request"));
                            else
                                oldSession.AddEvent(new AgentWarningEvent(WarningCodes.SessionStolen, "Session disconnected due to new login request from {0}", extension));
                        }
                    }
                    else
                    {
                        m_IdentifiedSessions.Add(reconnectedAgentState.AgentID, request.Session);
                    }
                }
            }
            // The state is stored under "agent" only on success; the other handlers read it from
            // there.
            request.Session["agent"] = reconnectedAgentState;
            return reconnectedAgentState;
        }

        /// <summary>
        /// Expects parameters[0] as domain\account:password, with later entries either a bare
        /// extension in second position or roles=, extension= and activerole= pairs whose names
        /// match case-insensitively. Replies 400 without parameters, 404 when no agent state
        /// results, and otherwise text/plain lines holding the login reply, the enabled actions and
        /// any configured lists.
        /// </summary>
        private void ProcessActionLogin(IHttpRequest request,
            SortedDictionary<string, string> commands, string[] parameters)
        {
            StringBuilder buffer = new StringBuilder(5000);
            string version = System.Reflection.Assembly.GetExecutingAssembly().FullName.Substring(System.Reflection.Assembly.GetExecutingAssembly().FullName.IndexOf("Version=") + 8);
            string extansionVersion = version.Substring(0, version.IndexOf(','));
            AgentStateMachine reconnectedAgentState = null;
            // A state already in the session is kept when the identifier lacks either separator,
            // because DoLogin is then skipped and this value is used as is.
            if (request.Session.ContainsKey("agent")) reconnectedAgentState = request.Session["agent"] as AgentStateMachine;

            if (parameters.Length < 1)
            {
                request.Reject(400);
                return;
            }

            string identifier = parameters[0];
            int separatorIndex = identifier.IndexOf('\\');
            int passwordIndex = identifier.IndexOf(':');
            // The second parameter is first taken as the extension as given; an explicit
            // extension= entry later in the list overrides it.
            string extension = parameters.Length > 1 ? parameters[1] : null;
            string activeRole = null;
            ClientRoles roles = ClientRoles.None;

            for (int paramIndex = 1; paramIndex < parameters.Length; paramIndex++)
            {
                string[] nameValue = parameters[paramIndex].Split(new char[] { '=' }, 2);

                if (nameValue[0].Equals("roles", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // An unparsable roles value is ignored and leaves roles at None;
                        // Enum.Parse also accepts comma lists, so "Agent,Supervisor" sets both
                        // flags.
                        roles = (ClientRoles)Enum.Parse(typeof(ClientRoles), nameValue[1], true);
                    }
                    catch
                    {
                    }
                }
                else if (nameValue[0].Equals("extension", StringComparison.OrdinalIgnoreCase))
                    extension = nameValue[1];
                else if (nameValue[0].Equals("activerole", StringComparison.OrdinalIgnoreCase))
                    activeRole = nameValue[1];
            }

            // For "DOM\agent1:pw", separatorIndex is 3 and passwordIndex is 10, giving domain
            // "DOM", account Substring(4, 6) = "agent1" and password "pw". The first colon splits,
            // so a password may contain colons; the backslash must come before it, or the negative
            // length makes Substring throw.
            if (separatorIndex >= 0 && passwordIndex >= 0)
            {
                reconnectedAgentState = DoLogin(request,
                    identifier.Substring(separatorIndex + 1, passwordIndex - (separatorIndex + 1)),
                    identifier.Substring(passwordIndex + 1),
                    identifier.Substring(0, separatorIndex),
                    extension,
                    roles);
            }

            if (reconnectedAgentState == null)
            {
                request.Reject(404, "Invalid user identification");
                return;
            }
            ClientRoles allowedRoles = reconnectedAgentState.Roles;
            if (!string.IsNullOrEmpty(activeRole))
            {
                try
                {
                    // The requested active role is masked by the granted roles, so asking for
                    // Supervisor with only Agent granted yields None; an unparsable name keeps the
                    // ActiveRole that DoLogin set.
                    reconnectedAgentState.ActiveRole = (ClientRoles)Enum.Parse(typeof(ClientRoles), activeRole, true) & reconnectedAgentState.Roles;
                }
                catch { }
            }

            if (reconnectedAgentState.AdministrativeWarning)
            {
                request.Session.AddEvent(new AgentWarningEvent(WarningCodes.IncorrectAdminSettings, "User could have incorrect administration settings, please contact your administrator"));
            }

            PrepareConnectOrLoginReply(reconnectedAgentState, buffer);

            // Events stay locked while the pause state and actions are rebuilt; the finally
            // releases them in Action format, with the reply buffer passed in, even if a step
            // throws.
            request.Session.LockEvents();
            try
            {
                // An agent with no medium available, no contacts and no pause code gets the
                // Initial pause code, which SetAvailableState then publishes with the pause flag.
                if ((reconnectedAgentState.ActiveRole & ClientRoles.Agent) != 0 && !reconnectedAgentState.AvailableVoice
                    && !reconnectedAgentState.AvailableMail && !reconnectedAgentState.AvailableChat
                    && reconnectedAgentState.Contacts.Count == 0
                    && reconnectedAgentState.PauseCodeId == null)
                {
                    reconnectedAgentState.PauseCodeId = ZalriRex.WellknownPauseIds.Initial;
                }

                SetAvailableState(request.Session, reconnectedAgentState);
                EnableAllActions(request.Session, false, false, buffer);

                // Agent-specific actions need ActiveRole to be exactly Agent; with Agent and
                // Supervisor both active, only the shared actions below are enabled. The wait and
                // search actions follow what each CanGetMore check allows.
                if (reconnectedAgentState.ActiveRole == ClientRoles.Agent)
                {

                    bool voiceAllowed = CanGetMoreVoice(reconnectedAgentState);
                    bool chatAllowed = CanGetMoreChat(reconnectedAgentState);
                    bool mailAllowed = CanGetMoreMail(reconnectedAgentState);

                    EnableAction(request.Session, CommandCodes.StartScript, true);
                    EnableAction(request.Session, CommandCodes.TerminateContact, true);
                    EnableAction(request.Session, CommandCodes.WaitForCall, voiceAllowed);
                    EnableAction(request.Session, CommandCodes.WaitForChat, chatAllowed);
                    EnableAction(request.Session, CommandCodes.WaitForMail, mailAllowed);
                    EnableAction(request.Session, CommandCodes.Pause, true, true);
                    EnableAction(request.Session, CommandCodes.SearchMode, voiceAllowed);
                    EnableAction(request.Session, CommandCodes.ContactPickup, voiceAllowed || chatAllowed || mailAllowed);

                    // Ready and RequestAssistance are offered only to V2 clients.
                    if (reconnectedAgentState.IsV2)
                    {
                        EnableAction(request.Session, CommandCodes.Ready, voiceAllowed || chatAllowed || mailAllowed, false);
                        EnableAction(request.Session, CommandCodes.RequestAssistance, true);
                    }
                }
                if (reconnectedAgentState.ActiveRole == ClientRoles.Supervisor)
                {
                    if (reconnectedAgentState.IsV2)
                    {
                        EnableAction(request.Session, CommandCodes.SupervisionSelect, true);
                    }
                }

                // These three are enabled for every active role.
                EnableAction(request.Session, CommandCodes.VoiceNewCall, true);
                EnableAction(request.Session, CommandCodes.RecordingSelect, true);
                EnableAction(request.Session, CommandCodes.RecordingListen, true);
            }
            finally
            {
                request.Session.ReleaseEvents(HttpSessionEventFormat.Action, buffer);
            }

            // Return static values
            if (m_Settings["ManualCallList"] != null) buffer.Append("manualcalllist=").AppendLine(m_Settings["ManualCallList"]);
            if (m_Settings["WellKnownChatList"] != null) buffer.Append("wellknownchatlist=").AppendLine(m_Settings["WellKnownChatList"]);
            if (m_Settings["WellKnownMailList"] != null) buffer.Append("wellknownmaillist=").AppendLine(m_Settings["WellKnownMailList"]);

            // TrimEnd drops the line break that AppendLine leaves after the last line.
            request.Response.Headers.Add("content-type", "text/plain");
            request.Response.SendText(buffer.ToString().TrimEnd());
        }

        /// <summary>
        /// Runs the session-closed handling for this session and answers with a bare 200; unlike
        /// the disconnect action, it does not call Dispose on the session.
        /// </summary>
        private void ProcessActionLogout(IHttpRequest request,
            SortedDictionary<string, string> commands, string[] parameters)
        {
            OnSessionClosed(request.Session);
            request.Reject(200);
        }

        /// <summary>
        /// Adds roles and switches the active role for a session that already has an agent state;
        /// roles are only added here, never removed. Rejects with 400 when there is no agent state
        /// or no parameter.
        /// </summary>
        private void ProcessActionChangeSettings(IHttpRequest request,
            SortedDictionary<string, string> commands, string[] parameters)
        {
            AgentStateMachine reconnectedAgentState = null;
            if (request.Session.ContainsKey("agent")) reconnectedAgentState = request.Session["agent"] as AgentStateMachine;

            if (reconnectedAgentState == null || parameters.Length < 1)
            {
                request.Reject(400);
                return;
            }

            ClientRoles addedRoles = ClientRoles.None;
            StringBuilder buffer = new StringBuilder(1000);

            // This first pass collects roles only, so the activerole pass below can use roles
            // added in the same request whatever the parameter order. For example,
            // "activerole=Supervisor" placed before "roles=Supervisor" still activates Supervisor
            // for a supervisor account.
            for (int paramIndex = 0; paramIndex < parameters.Length; paramIndex++)
            {
                string[] nameValue = parameters[paramIndex].Split(new char[] { '=' }, 2);

                if (nameValue[0].Equals("roles", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        addedRoles = (ClientRoles)Enum.Parse(typeof(ClientRoles), nameValue[1], true);
                    }
                    catch
                    {
                    }
                }
            }

            // Supervisor is stripped unless the admin data marks the agent as supervisor, and the
            // rest is OR-ed into the granted roles.
            if (!m_AdminAccess.IsSupervisor(reconnectedAgentState.AgentID))
                addedRoles = addedRoles & ~ClientRoles.Supervisor;

            reconnectedAgentState.Roles = reconnectedAgentState.Roles | addedRoles;

            ClientRoles allowedRoles = reconnectedAgentState.Roles;

            for (int paramIndex = 0; paramIndex < parameters.Length; paramIndex++)
            {
                string[] nameValue = parameters[paramIndex].Split(new char[] { '=' }, 2);

                if (nameValue[0].Equals("activerole", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        reconnectedAgentState.ActiveRole = (ClientRoles)Enum.Parse(typeof(ClientRoles), nameValue[1], true) & reconnectedAgentState.Roles;
                    }
                    catch
                    {
                    }
                }
            }

            request.Session.LockEvents();
            try
            {
                // Unlike login, this check needs ActiveRole to be exactly Agent and ignores an
                // existing pause code, so switching back to Agent with nothing available resets it
                // to Initial.
                if (reconnectedAgentState.ActiveRole == ClientRoles.Agent && !reconnectedAgentState.AvailableVoice
                    && !reconnectedAgentState.AvailableMail && !reconnectedAgentState.AvailableChat
                    && reconnectedAgentState.Contacts.Count == 0)
                {
                    reconnectedAgentState.PauseCodeId = ZalriRex.WellknownPauseIds.Initial;
                }

                // The reply buffer is passed on so the Ready update inside SetAvailableState gets
                // it.
                SetAvailableState(request.Session, reconnectedAgentState, false, buffer);
                EnableAllActions(request.Session, false, false, buffer);
                if (reconnectedAgentState.ActiveRole == ClientRoles.Agent)
                {
                    bool voiceAllowed = CanGetMoreVoice(reconnectedAgentState);
                    bool chatAllowed = CanGetMoreChat(reconnectedAgentState);
                    bool mailAllowed = CanGetMoreMail(reconnectedAgentState);

                    EnableAction(request.Session, CommandCodes.StartScript, true, buffer);
                    EnableAction(request.Session, CommandCodes.TerminateContact, true, buffer);
                    EnableAction(request.Session, CommandCodes.WaitForCall, voiceAllowed, reconnectedAgentState.AvailableVoice, buffer);
                    EnableAction(request.Session, CommandCodes.WaitForChat, chatAllowed, reconnectedAgentState.AvailableChat, buffer);
                    EnableAction(request.Session, CommandCodes.WaitForMail, mailAllowed, reconnectedAgentState.AvailableMail, buffer);
                    EnableAction(request.Session, CommandCodes.Pause, false, true, buffer);
                    EnableAction(request.Session, CommandCodes.SearchMode, voiceAllowed, buffer);
                    EnableAction(request.Session, CommandCodes.ContactPickup, voiceAllowed || chatAllowed || mailAllowed, buffer);

                    if (reconnectedAgentState.IsV2)
                    {
                        // Ready takes one of three values: true when voice, chat and mail are all
                        // available, null when only some are, false when none are.
                        EnableAction(request.Session, CommandCodes.Ready, voiceAllowed || chatAllowed || mailAllowed,
                            !reconnectedAgentState.AvailableVoice || !reconnectedAgentState.AvailableChat || !reconnectedAgentState.AvailableMail
                                ? (reconnectedAgentState.AvailableVoice || reconnectedAgentState.AvailableChat || reconnectedAgentState.AvailableMail
                                    ? (bool?)null
                                    : false)
                                : true, buffer);
                        EnableAction(request.Session, CommandCodes.RequestAssistance, true, buffer);
                    }
                }
                if (reconnectedAgentState.ActiveRole == ClientRoles.Supervisor)
                {
                    if (reconnectedAgentState.IsV2)
                    {
                        EnableAction(request.Session, CommandCodes.SupervisionSelect, true);
                    }
                }

                EnableAction(request.Session, CommandCodes.VoiceNewCall, true);
                EnableAction(request.Session, CommandCodes.RecordingSelect, true);
                EnableAction(request.Session, CommandCodes.RecordingListen, true);
            }
            finally
            {
                request.Session.ReleaseEvents(HttpSessionEventFormat.Action, buffer);
            }

            // Entering the supervisor role resets SupInfoProgressLevel to 1.
            if (reconnectedAgentState.ActiveRole == ClientRoles.Supervisor)
            {
                reconnectedAgentState.SupInfoProgressLevel = 1;
            }
            // Here the dispatcher receives the active role mask, while login stores the full
            // granted mask under the same key.
            m_Dispatcher.SetItemData(DispatcherItemTypes.Agent, reconnectedAgentState.AgentID,
                "@@ClientRoles", (int)reconnectedAgentState.ActiveRole);

            request.Response.Headers.Add("content-type", "text/plain");
            request.Response.SendText(buffer.ToString().TrimEnd());
        }

        /// <summary>
        /// Stores one value under a key in the dispatcher's shared "BelnoliaClientPersistentData"
        /// misc item and replies with the key. A key= command takes priority, with the value from
        /// value= or else the raw request body; otherwise parameters[0] is the key and
        /// parameters[1] the optional value. An empty key gets a fresh 32-hex-digit GUID, which the
        /// reply hands back to the client.
        /// </summary>
        private void ProcessActionSaveData(IHttpRequest request,
            SortedDictionary<string, string> commands, string[] parameters)
        {
            string key = null;
            object value = null;

            if(commands.ContainsKey("key"))
            {
                key = commands["key"];
                if(string.IsNullOrEmpty(key))
                    key = Guid.NewGuid().ToString("N");
                if (commands.ContainsKey("value"))
                {
                    value = commands["value"];
                }
                else
                {
                    value = request.RawData;
                }
            }
            else
            {
                // Without a key command or any parameter the request is rejected with 404.
                if (parameters.Length < 1)
                {
                    request.Reject(404, "No parameters");
                    return;
                }

                key = parameters[0];
                
                if(string.IsNullOrEmpty(key))
                    key = Guid.NewGuid().ToString("N");

                value = parameters.Length > 1 ? parameters[1] : null;
            }
            // Values pass through JScript unescape, which reverses %XX and %uXXXX escapes (for
            // example "a%20b" becomes "a b"); a missing value is stored as null.
            m_Dispatcher.SetItemData(DispatcherItemTypes.Misc, "BelnoliaClientPersistentData", key,
                value == null ? null : Microsoft.JScript.GlobalObject.unescape(value), true);
            request.Response.SendText(key);
        }

        /// <summary>
        /// Reads a key from key= or parameters[0] and sends the stored value, byte arrays as a raw
        /// buffer and anything else as its string form. The keys SimulateChat and SimulateMail, in
        /// any letter case, start a simulated contact instead of a lookup, so data saved under
        /// those keys cannot be read back here. A missing key gives 404 and a missing value a bare
        /// 200.
        /// </summary>
        private void ProcessActionLoadData(IHttpRequest request,
            SortedDictionary<string, string> commands, string[] parameters)
        {
            string key = null;
            object value = null;
            if(commands.ContainsKey("key"))
            {
                key = commands["key"];
            }
            else
            {
                if(parameters.Length!=0)key = parameters[0];
            }

            if (key == null)
            {
                request.Reject(404, "No key");
                return;
            }
            if (key.Equals("SimulateChat", StringComparison.OrdinalIgnoreCase))
            {
                SimulateChatContact(request.Session);
                request.Reject(200);
                return;
            }
            if (key.Equals("SimulateMail", StringComparison.OrdinalIgnoreCase))
            {
                SimulateMailContact(request.Session);
                request.Reject(200);
                return;
            }

            value = m_Dispatcher.GetItemData(DispatcherItemTypes.Misc, "BelnoliaClientPersistentData", key);

            if (value == null)
            {
                request.Reject(200);
                return;
            }

            if (value is byte[])
            {
                request.Response.SendBuffer((byte[])value);
            }
            else
            {
                request.Response.SendText(value.ToString());
            }
        }

        /// <summary>
        /// Replies with a new GUID in the same 32-hex-digit form that SaveData uses for generated
        /// keys.
        /// </summary>
        private void ProcessActionNewGuid(IHttpRequest request,
    SortedDictionary<string, string> commands, string[] parameters)
        {
            request.Response.SendText(Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Disposes the session before answering 200 on the request.
        /// </summary>
        private void ProcessActionDisconnect(IHttpRequest request,
            SortedDictionary<string, string> commands, string[] parameters)
        {
            request.Session.Dispose();
            request.Reject(200);
        }

        #region Processing methods

        /// <summary>
        /// Shorthand for NoPause false and no buffer.
        /// </summary>
        private void SetAvailableState(IHttpSession session, AgentStateMachine state)
        {
            SetAvailableState(session, state, false);
        }

        private void SetAvailableState(IHttpSession session, AgentStateMachine state, bool NoPause)
        {
            SetAvailableState(session, state, NoPause, null);
        }

        /// <summary>
        /// Works out the pause flag from availability, publishes availability, pause and pause code
        /// to the dispatcher, then refreshes Ready for V2 clients and emits the client state event.
        /// Any available medium clears both pause and pause code; none available with no contacts
        /// sets pause unless NoPause is true; with contacts open, Pause keeps its earlier value.
        /// </summary>
        private void SetAvailableState(IHttpSession session, AgentStateMachine state, bool NoPause, StringBuilder SB)
        {
            StringBuilder available = new StringBuilder();

            if (state.AvailableVoice || state.AvailableMail || state.AvailableChat)
            {
                state.Pause = false;
                state.PauseCodeId = null;
            }

            if (!state.AvailableVoice && !state.AvailableMail && !state.AvailableChat && state.Contacts.Count==0 && !NoPause)
            {
                state.Pause = true;
            }

            EnableAction(session, CommandCodes.Pause, true, state.Pause);

            // Availability is published as letters in fixed V, M, C order: voice plus chat gives
            // "VC", all three "VMC", none an empty string.
            if (state.AvailableVoice) available.Append('V');
            if (state.AvailableMail) available.Append('M');
            if (state.AvailableChat) available.Append('C');

            // A null pause code is sent as an empty string, and Pause as the text "True" or
            // "False".
            m_Dispatcher.SetItemData(DispatcherItemTypes.Agent, state.AgentID,
                new string[] { "@@Available", "@@PauseCodeId", "@@Pause" },
                new string[] { available.ToString(), string.IsNullOrEmpty(state.PauseCodeId) ? string.Empty : state.PauseCodeId, state.Pause.ToString() });
            // Only a pause with no open contacts fires "@@VoiceConnectionNotNeeded".
            if (state.Pause && state.Contacts.Count == 0) // If pause 
            {
                m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, state.AgentID,
                    "@@VoiceConnectionNotNeeded", null);
            }

            if (state.IsV2)
            {
                bool wfc = state.StandardActions[CommandCodes.WaitForCall].Enabled;
                bool wfchat = state.StandardActions[CommandCodes.WaitForChat].Enabled;
                bool wfmail = state.StandardActions[CommandCodes.WaitForMail].Enabled;

                bool wfAny = wfc || wfchat || wfmail;
                bool wfAll = (!wfc || state.AvailableVoice) && (!wfchat || state.AvailableChat) && (!wfmail || state.AvailableMail);

                // fillReady is true when at least one wait action is enabled and every enabled
                // medium is available; otherwise it is null if some medium is available and false
                // if none is. For example, WaitForCall and WaitForChat enabled with only voice
                // available gives wfAny true, wfAll false and so null.
                bool? fillReady = !wfAny || !wfAll ? (state.AvailableVoice || state.AvailableChat || state.AvailableMail ? (bool?)null : false) : true;

                EnableActionIfChanged(session, CommandCodes.Ready, wfAny, fillReady, SB);
            }
            // The client state event is generated last, after pause and availability are final.
            GenerateClientStateEvent(session, state);
        }

        /// <summary>
        /// Applies the same force flag to voice, mail and chat.
        /// </summary>
        private void SetReady(IHttpSession session, AgentStateMachine state, bool forceReady)
        {
            SetReady(session, state, forceReady, forceReady, forceReady);
        }

        /// <summary>
        /// Checks each medium against its CanGetMore result and, for media with auto-ready on,
        /// applies the change and reports it to the dispatcher. A true force flag turns that
        /// medium's AutoReady flag on, while false leaves it as it was, so calling with all false
        /// only re-checks media already on auto-ready.
        /// </summary>
        private void SetReady(IHttpSession session, AgentStateMachine state, bool forceReadyVoice, bool forceReadyMail, bool forceReadyChat)
        {
            // A pending delayed auto-ready is cancelled first, and events stay locked until the
            // finally releases them.
            DelayedAutoReadyCancel(session);
            session.LockEvents();
            bool voiceChanged = false;
            bool chatChanged = false;
            bool mailChanged = false;
            bool restrictedOutbound = false;

            // The voice check also reports whether voice is limited to restricted outbound; its
            // last argument is the inverse of the voice force flag.
            bool voiceAllowed = CanGetMoreVoice(state, out restrictedOutbound, !forceReadyVoice);
            bool mailAllowed = CanGetMoreMail(state);
            bool chatAllowed = CanGetMoreChat(state);

            if (forceReadyVoice)
            {
                state.AutoReadyVoice = true;
            }
            if (forceReadyMail)
            {
                state.AutoReadyMail = true;
            }
            if (forceReadyChat)
            {
                state.AutoReadyChat = true;
            }

            try
            {
                // Voice counts as changed when its allowed state or the outbound restriction
                // differs, but only the restriction is stored on the state here.
                if ((state.AvailableVoice != voiceAllowed || state.RestrictedOutbound != restrictedOutbound) && state.AutoReadyVoice)
                {
                    state.RestrictedOutbound = restrictedOutbound;
                    voiceChanged = true;
                }

                if (state.AvailableChat != chatAllowed && state.AutoReadyChat)
                {
                    state.AvailableChat = chatAllowed;
                    chatChanged = true;
                }

                if (state.AvailableMail != mailAllowed && state.AutoReadyMail)
                {
                    state.AvailableMail = mailAllowed;
                    mailChanged = true;
                }

                // WaitForCall stays disabled in the same call that reports a voice change; mail
                // and chat simply follow their checks.
                EnableAction(session, CommandCodes.WaitForCall, !voiceChanged && voiceAllowed, state.AvailableVoice);
                EnableAction(session, CommandCodes.WaitForMail, mailAllowed, state.AvailableMail);
                EnableAction(session, CommandCodes.WaitForChat, chatAllowed, state.AvailableChat);
                // Search needs voice allowed without the outbound restriction.
                EnableAction(session, CommandCodes.SearchMode, voiceAllowed && !restrictedOutbound);
                EnableAction(session, CommandCodes.ContactPickup, voiceAllowed || mailAllowed || chatAllowed);
                if (forceReadyVoice || forceReadyMail || forceReadyChat)
                    state.Pause = false;

                // SetAvailableState runs after the media are updated and the pause flag is
                // cleared, so it publishes the new availability and recomputes Ready.
                SetAvailableState(session, state);

                // Only media that changed are listed, and the voice entry carries the restriction
                // flag; with nothing changed the list is empty but is still sent.
                List<AgentMediaAvailability> AgentMediaAvailabilities = new List<AgentMediaAvailability>();
                if (voiceChanged) AgentMediaAvailabilities.Add(new AgentMediaAvailability(MediaType.Voice, true, false, 0, restrictedOutbound));
                if (chatChanged) AgentMediaAvailabilities.Add(new AgentMediaAvailability(MediaType.Chat, true, false, 0));
                if (mailChanged) AgentMediaAvailabilities.Add(new AgentMediaAvailability(MediaType.Mail, true, false, 0));

                // IndirectAvailable chooses which dispatcher call receives the list.
                if (state.IndirectAvailable)
                    m_Dispatcher.SetIndirectAgentAvailable(state.AgentID, AgentMediaAvailabilities);
                else
                    m_Dispatcher.SetAgentAvailable(state.AgentID, AgentMediaAvailabilities);
            }
            finally
            {
                session.ReleaseEvents();
            }
        }

        #endregion
        #endregion
    }

    #endregion
}
