/*
 * Tears down an agent's HTTP session, keeps per-session command button state in step with the
 * browser, and answers capacity and diagnostic queries. OnSessionClosed first releases supervision
 * screen views tied to the closing session, then ClearState cancels or releases the agent's
 * contacts, drops the session from m_IdentifiedSessions, and, when this server instance manages
 * the agent, marks it unavailable and disconnected in the dispatcher. The EnableAction family
 * builds CommandState events and either queues them on the session or appends them to a caller's
 * StringBuilder, caching the sent values in each ActionInfo. The CanGetMore methods compare
 * contact counts against configured limits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Data;
using System.Xml;
using System.Security.Cryptography;
using System.IO;
using System.Net.Sockets;
using System.Net.Mail;

using ZalriRex;
using ZalriRex.ApplicationServer;
using ZalriRex.LispStructure;
using ZalriRex.HttpServer;
using Belnolia.Client;

namespace Belnolia.Applications
{
    #region Public classes  
    public partial class ClientApp : ClientBaseApplication, Belnolia.Applications.AgentExtensions.IAgentExtensionRegistrar
    {

        #region Session Management implementation

        /// <summary>
        /// Needs the session that is closing, because the agent's registered session is only
        /// removed if it is this one. Order matters: contacts are released before the list is
        /// cleared, and dispatcher availability is reset last.
        /// </summary>
        private void ClearState(AgentStateMachine State, ZalriRex.ApplicationServer.IHttpSession session)
        {
            // Resets the remembered agent state and pause code, so nothing from this session
            // carries over to a later login.
            State.LastAgentStateCode = Client.AgentsStateCode.Off;
            State.LastPauseCodeId = null;

            // Any exception while building or writing this log is swallowed, so a logging failure
            // cannot stop the teardown below.
            try
            {
                StringBuilder sbe = new StringBuilder();
                sbe.Append("Agent ").Append(State.AgentID).AppendLine(" clearing session state");
                sbe.Append("Contacts ").Append(State.Contacts.Count).AppendLine();
                sbe.Append("RViews ").Append(State.ViewRestrictions.Length).AppendLine();
                sbe.Append("AViews ").Append(State.AllowedViews.Count).AppendLine();
                sbe.Append("Teams ").Append(State.Teams.Count).AppendLine();
                BaseApplication.Monitoring.Log(sbe.ToString());
            }
            catch
            {
            }

            // Cancels any pending delayed auto-ready for this session before the contacts are
            // released.
            DelayedAutoReadyCancel(session);

            // Contacts in state 'P' get a preview cancel and a delayed auto-dial cancel. Other
            // contacts are only released when Initiated: the agent is told the contact ended, the
            // contact is unlocked, and the flag is cleared. Non-initiated, non-preview contacts
            // get no dispatcher call.
            foreach (ContactInfo ci in State.Contacts)
            {
                if (ci.State == 'P')
                {
                    m_Dispatcher.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Contact, ci.Id, @"@@PreviewCancel", State.AgentID);
                    HandleDelayedAutoDialCancel(session);
                }
                else
                {
                    if (ci.Initiated)
                    {
                        m_Dispatcher.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, State.AgentID, @"@@ContactTerminated", ci.Id);
                        m_Dispatcher.UnlockItem(ZalriRex.Dispatcher.DispatcherItemTypes.Contact, ci.Id);
                        ci.Initiated = false;
                    }
                }
            }

            // The empty active contact is published to the dispatcher only when one was set, which
            // avoids a needless write.
            if (!String.IsNullOrEmpty(State.ActiveContactId))
            {
                State.ActiveContactId = String.Empty;
                m_Dispatcher.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, State.AgentID, @"@@ActiveContact", State.ActiveContactId);
            }

            // Cleared only after the loop above, since that loop enumerates this list.
            State.Contacts.Clear();

            // m_IdentifiedSessions maps agent id to the session registered for that agent. It is
            // shared with other handlers, so it is only read or changed under its own lock.
            lock (m_IdentifiedSessions)
            {
                if (m_IdentifiedSessions.ContainsKey(State.AgentID))
                {
                    String SID = m_IdentifiedSessions[State.AgentID].SessionID;

                    // A newer session owns the agent, so the method returns at once. The extension
                    // logout, the dispatcher reset and State.Valid = false below are skipped,
                    // leaving the agent's live state to the other session. An agent that is not in
                    // the map at all does not return here.
                    if (SID != session.SessionID)
                    {
                        Debug.WriteLine(String.Format("Agent {0} terminated while another session is already open", State.Account));
                        return;
                    }

                    m_IdentifiedSessions.Remove(State.AgentID);
                    BaseApplication.Monitoring.Log(String.Format("Agent {0} terminated", State.Account));
                }
            }

            if (m_ClientExtension != null)
            {
                // Exceptions from the extension's logout are swallowed so the dispatcher cleanup
                // still runs.
                try
                {
                    m_ClientExtension.AgentLogout(State.AdminAgent as ZalriRex.Admin.Agent);
                }
                catch
                {

                }
            }

            // @@SessionManager holds the id of the application server instance that manages this
            // agent. Only the instance whose AppDomain "ApplicationServerInstanceId" matches
            // resets the agent, so one instance cannot disconnect an agent managed elsewhere.
            Object tmp = m_Dispatcher.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, State.AgentID, @"@@SessionManager");
            if (tmp != null)
            {
                String dADomain = (String)tmp;
                String aSdID = (String)AppDomain.CurrentDomain.GetData("ApplicationServerInstanceId");
                if (dADomain == aSdID)
                {
                    m_Dispatcher.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, State.AgentID, @"@@SessionManager", String.Empty);
                    // Marks voice, mail and chat unavailable, with both flags false and a count of
                    // 0, so no new contacts are routed to the agent.
                    ZalriRex.Dispatcher.DispatcherExtensions.SetAgentAvailable(m_Dispatcher, State.AgentID,
                        new ZalriRex.Dispatcher.AgentMediaAvailability[] { 
                                new ZalriRex.Dispatcher.AgentMediaAvailability(MediaType.Voice, false, false, 0),
                                new ZalriRex.Dispatcher.AgentMediaAvailability(MediaType.Mail, false, false, 0),
                                new ZalriRex.Dispatcher.AgentMediaAvailability(MediaType.Chat, false, false, 0) });
                    m_Dispatcher.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, State.AgentID, @"@@Available", String.Empty);
                    // Clears @@Available and fires Disconnected so dispatcher listeners see the
                    // logout. The agent item itself is removed only when this state machine owns
                    // it.
                    m_Dispatcher.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, State.AgentID, @"@@SessionState", @"Disconnected");
                    if (State.OwnAgent)
                        m_Dispatcher.RemoveItem(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, State.AgentID);
                }
                else
                {
                    BaseApplication.Monitoring.Log(String.Format("Agent {0} has another session manager", State.Account));
                }
            }
            else
            {
                BaseApplication.Monitoring.Log(String.Format("Agent {0} has invalid session manager", State.Account));
            }

            // Marks the state machine unusable whichever branch above ran, except after the early
            // return.
            State.Valid = false;
        }

        /// <summary>
        /// Called when an HTTP session ends. It handles supervision links first, while the agent
        /// state is still attached, then clears the state and detaches it.
        /// </summary>
        private void OnSessionClosed(IHttpSession session)
        {
            if (session.ContainsKey("agent"))
            {
                AgentStateMachine State = session["agent"] as AgentStateMachine;

                if (State != null)
                {
                    // A supervisor's session runs the view-screen action with no parameters for
                    // itself. The else branch means a supervisor is not checked for supervisors
                    // watching it.
                    if ((State.Roles & Client.ClientRoles.Supervisor) == Client.ClientRoles.Supervisor)
                    {
                        ProcessActionViewScreen(session, null, new String[0]);
                    }
                    else if (State.SupervisorsViewing > 0)
                    {
                        // Copies the sessions under the lock and iterates the copy outside it.
                        // This way the view-screen action runs without holding
                        // m_IdentifiedSessions, and changes to the map cannot break the
                        // enumeration.
                        IHttpSession[] sessions = null;
                        lock (m_IdentifiedSessions)
                        {
                            sessions = new IHttpSession[m_IdentifiedSessions.Count];
                            m_IdentifiedSessions.Values.CopyTo(sessions, 0);
                        }
                        foreach (IHttpSession hs in sessions)
                        {
                            if (hs.ContainsKey("agent"))
                            {
                                AgentStateMachine sm = hs["agent"] as AgentStateMachine;
                                // Only sessions whose view-screen target is the closing agent are
                                // affected. Each of them runs the view-screen action with no
                                // parameters.
                                if (sm != null && sm.SupervisionViewScreenTarget == State.AgentID)
                                {
                                    ProcessActionViewScreen(hs, null, new String[0]);
                                }
                            }
                        }
                    }


                    ClearState(State, session);
                    // Sets the agent entry to null after ClearState, so later handlers on this
                    // session find no agent state.
                    session["agent"] = null;
                }
            }
            else
            {
                BaseApplication.Monitoring.Log("Agent terminated without active session");
            }
        }
        #endregion

        #region State helpers
        /// <summary>
        /// Re-sends the cached state of every standard action as queued session events.
        /// </summary>
        private void EnableAllAction(IHttpSession session)
        {
            EnableAllActions(session, null);
        }
        /// <summary>
        /// Re-emits each action's cached Enabled and Active values without changing them, for
        /// example to resynchronise a client. With sb set, the events go into sb, each prefixed
        /// with "event=", and nothing is queued on the session. The session must hold an
        /// AgentStateMachine under "agent".
        /// </summary>
        private void EnableAllActions(IHttpSession session, StringBuilder sb)
        {
            AgentStateMachine State = session["agent"] as AgentStateMachine;

            foreach (KeyValuePair<Client.CommandCodes, ActionInfo> kvp in State.StandardActions)
            {
                ActionInfo info = kvp.Value;
                // The payload is "code,enabled" plus an active field: 1 or 0, or -1 when Active is
                // null. For example, a command with code 5 that is enabled with no active value
                // gives "5,1,-1".
                BaseSessionEvent se = new BaseSessionEvent(new Object[]{
                    ((int)Client.EventCodes.CommandState).ToString(),
                    ((int)kvp.Key).ToString() + (info.Enabled ? ",1" : ",0") + (info.Active.HasValue ? (info.Active.Value ? ",1" : ",0") : ",-1"),
                    });
                if (sb != null)
                {
                    sb.Append("event=");
                    se.ToStringBuilder(HttpSessionEventFormat.XmlWriterString, sb);
                }
                else
                {
                    session.AddEvent(se);
                }
            }

        }

        private void EnableAllActions(IHttpSession session, Boolean enabled, Boolean? active)
        {
            EnableAllActions(session, enabled, active, null);
        }
        /// <summary>
        /// Sets every standard action to the same enabled and active values. An event is sent for
        /// each action even if it is unchanged, and the cache is overwritten after the event is
        /// built.
        /// </summary>
        private void EnableAllActions(IHttpSession session, Boolean enabled, Boolean? active, StringBuilder sb)
        {
            AgentStateMachine State = session["agent"] as AgentStateMachine;

            foreach (KeyValuePair<Client.CommandCodes, ActionInfo> kvp in State.StandardActions)
            {
                ActionInfo info = kvp.Value;

                BaseSessionEvent se = new BaseSessionEvent(new Object[]{
                    ((int)Client.EventCodes.CommandState).ToString(),
                    ((int)kvp.Key).ToString() + (enabled ? ",1" : ",0") + (active.HasValue ? (active.Value ? ",1" : ",0") : ",-1"),
                    });
                if (sb != null)
                {
                    sb.Append("event=");
                    se.ToStringBuilder(HttpSessionEventFormat.XmlWriterString, sb);
                }
                else
                {
                    session.AddEvent(se);
                }

                info.Enabled = enabled;
                info.Active = active;
            }
        }

        private void EnableAction(IHttpSession session, Client.CommandCodes code, Boolean enabled)
        {
            EnableAction(session, code, enabled, (StringBuilder)null);
        }
        /// <summary>
        /// Updates a single action without sending any active field. ai.Active keeps its cached
        /// value, so the client's and the server's notion of Active are untouched. Codes that are
        /// not in StandardActions are ignored.
        /// </summary>
        private void EnableAction(IHttpSession session, Client.CommandCodes code, Boolean enabled, StringBuilder sb)
        {
            AgentStateMachine State = session["agent"] as AgentStateMachine;

            if (State.StandardActions.ContainsKey(code))
            {
                ActionInfo ai = State.StandardActions[code];
                BaseSessionEvent se = new BaseSessionEvent(new Object[]{
                    ((int)Client.EventCodes.CommandState).ToString(),
                    ((int)code).ToString() + (enabled ? ",1" : ",0"),
                    });

                if (sb != null)
                {
                    sb.Append("event=");
                    se.ToStringBuilder(HttpSessionEventFormat.XmlWriterString, sb);
                }
                else
                {
                    session.AddEvent(se);
                }

                ai.Enabled = enabled;
            }
        }
        private void EnableAction(IHttpSession session, Client.CommandCodes code, Boolean enabled, Boolean? active)
        {
            EnableAction(session, code, enabled, active, null);
        }
        /// <summary>
        /// Same as the variant above, but also sends and caches Active, encoded as 1, 0, or -1 for
        /// null.
        /// </summary>
        private void EnableAction(IHttpSession session, Client.CommandCodes code, Boolean enabled, Boolean? active, StringBuilder sb)
        {
            AgentStateMachine State = session["agent"] as AgentStateMachine;

            if (State.StandardActions.ContainsKey(code))
            {
                ActionInfo ai = State.StandardActions[code];
                BaseSessionEvent se = new BaseSessionEvent(new Object[]{
                    ((int)Client.EventCodes.CommandState).ToString(),
                    ((int)code).ToString() + (enabled ? ",1" : ",0") + (active.HasValue? (active.Value? ",1":",0"):",-1"),
                    });

                if (sb != null)
                {
                    sb.Append("event=");
                    se.ToStringBuilder(HttpSessionEventFormat.XmlWriterString, sb);
                }
                else
                {
                    session.AddEvent(se);
                }

                ai.Enabled = enabled;
                ai.Active = active;
            }
        }



        /// <summary>
        /// Sends nothing when the cached Enabled already equals the requested value, which avoids
        /// flooding the client with duplicate events.
        /// </summary>
        private void EnableActionIfChanged(IHttpSession session, Client.CommandCodes code, Boolean enabled)
        {
            EnableActionIfChanged(session, code, enabled, (StringBuilder)null);
        }
        private void EnableActionIfChanged(IHttpSession session, Client.CommandCodes code, Boolean enabled, StringBuilder sb)
        {
            AgentStateMachine State = session["agent"] as AgentStateMachine;

            if (State.StandardActions.ContainsKey(code))
            {
                ActionInfo ai = State.StandardActions[code];
                if (ai.Enabled != enabled)
                {
                    EnableAction(session, code, enabled, sb);
                }
            }
        }
        private void EnableActionIfChanged(IHttpSession session, Client.CommandCodes code, Boolean enabled, Boolean? active)
        {
            EnableActionIfChanged(session, code, enabled, active, null);
        }
        /// <summary>
        /// Compares both Enabled and Active against the cache. A null active differs from false, so
        /// going from false to null still sends an event.
        /// </summary>
        private void EnableActionIfChanged(IHttpSession session, Client.CommandCodes code, Boolean enabled, Boolean? active, StringBuilder sb)
        {
            AgentStateMachine State = session["agent"] as AgentStateMachine;

            if (State.StandardActions.ContainsKey(code))
            {
                ActionInfo ai = State.StandardActions[code];
                if (ai.Enabled != enabled || ai.Active != active)
                {
                    EnableAction(session, code, enabled, active, sb);
                }
            }
        }

        /// <summary>
        /// Returns the total number of contacts and fills in the per-media counts. Contacts whose
        /// media is not 'V', 'M' or 'C' count only toward the total, so the total can exceed the
        /// sum of the three outs.
        /// </summary>
        private int GetContactCount(AgentStateMachine state, out int voiceCount, out int mailCount, out int chatCount)
        {
            int l = 0;

            voiceCount = 0;
            mailCount = 0;
            chatCount = 0;

            foreach (ContactInfo ci in state.Contacts)
            {
                switch (ci.Media)
                {
                    case 'V':
                        voiceCount++;
                        break;

                    case 'M':
                        mailCount++;
                        break;

                    case 'C':
                        chatCount++;
                        break;
                }
                l++;
            }

            return l;
        }

        /// <summary>
        /// True only when there is voice capacity and no voice contact is in preview state 'P'.
        /// </summary>
        private Boolean CanGetMoreVoice(AgentStateMachine state)
        {
            Boolean restrictedOutbound;
            return CanGetMoreVoice(state, out restrictedOutbound) && !restrictedOutbound;
        }

        private Boolean CanGetMoreVoice(AgentStateMachine state, out Boolean RestrictedOutbound)
        {
            return CanGetMoreVoice(state, out RestrictedOutbound, false);
        }
        /// <summary>
        /// Each limit starts from its setting, or its default when the setting does not parse, and
        /// is then decremented per contact. With the defaults of 1 and one connected ('C') voice
        /// contact, both active and total drop to 0, so the result is false. The others limit uses
        /// &gt;= 0, so a setting of 1 with one mail contact still passes, while two contacts give
        /// -1 and fail.
        /// </summary>
        private Boolean CanGetMoreVoice(AgentStateMachine state, out Boolean RestrictedOutbound, Boolean forAutoReady)
        {
            RestrictedOutbound = false;

            int allowedVoiceActive, allowedVoice, allowedVoiceOthers, allowedVoiceAutoReady;

            if (!Int32.TryParse(base.Settings["concurrentVoiceActive"], out allowedVoiceActive))
                allowedVoiceActive = 1;
            if (!Int32.TryParse(base.Settings["concurrentVoice"], out allowedVoice))
                allowedVoice = 1;
            if (!Int32.TryParse(base.Settings["concurrentVoiceOthers"], out allowedVoiceOthers))
                allowedVoiceOthers = Int32.MaxValue;
            // The auto-ready cap only applies when forAutoReady is set and the setting parses. It
            // can only lower allowedVoice: for example, a maxVoiceAutoReady of 2 and a
            // concurrentVoice of 3 give 2.
            if (!forAutoReady || !Int32.TryParse(base.Settings["maxVoiceAutoReady"], out allowedVoiceAutoReady))
                allowedVoiceAutoReady = Int32.MaxValue;

            if (allowedVoiceAutoReady < allowedVoice) allowedVoice = allowedVoiceAutoReady;

            foreach (ContactInfo ci in state.Contacts)
            {
                if (ci.Media == 'V')
                {
                    // A preview voice contact only flags restricted outbound. It still counts
                    // toward the total voice limit but not toward the active limit.
                    if (ci.State == 'P')
                    {
                        RestrictedOutbound = true;
                    }
                    else if (ci.State == 'C')
                    {
                        allowedVoiceActive--;
                    }
                    allowedVoice--;
                }
                else
                {
                    allowedVoiceOthers--;
                }
            }

            return allowedVoiceActive > 0 && allowedVoice > 0 && allowedVoiceOthers >= 0;
        }

        /// <summary>
        /// Counts every mail contact against concurrentMail (default 1), and every non-mail contact
        /// against concurrentMailOthers (default unlimited). Unlike voice and chat, there is no
        /// separate active limit.
        /// </summary>
        private Boolean CanGetMoreMail(AgentStateMachine state)
        {
            int allowedMail, allowedMailOthers;

            if (!Int32.TryParse(base.Settings["concurrentMail"], out allowedMail))
                allowedMail = 1;
            if (!Int32.TryParse(base.Settings["concurrentMailOthers"], out allowedMailOthers))
                allowedMailOthers = Int32.MaxValue;

            foreach (ContactInfo ci in state.Contacts)
            {
                if (ci.Media == 'M')
                {
                    allowedMail--;
                }
                else
                {
                    allowedMailOthers--;
                }
            }

            return allowedMail > 0 && allowedMailOthers >= 0;
        }

        /// <summary>
        /// Works like the voice check without the preview flag. Connected chats ('C') use up the
        /// active limit, every chat uses up the total limit, and other media use up the others
        /// limit, which fails only when it goes below zero.
        /// </summary>
        private Boolean CanGetMoreChat(AgentStateMachine state)
        {
            int allowedChatActive, allowedChat, allowedChatOthers;

            if (!Int32.TryParse(base.Settings["concurrentChatActive"], out allowedChatActive))
                allowedChatActive = 1;
            if (!Int32.TryParse(base.Settings["concurrentChat"], out allowedChat))
                allowedChat = 1;
            if (!Int32.TryParse(base.Settings["concurrentChatOthers"], out allowedChatOthers))
                allowedChatOthers = Int32.MaxValue;

            foreach (ContactInfo ci in state.Contacts)
            {
                if (ci.Media == 'C')
                {
                    if (ci.State == 'C') allowedChatActive--;
                    allowedChat--;
                }
                else
                {
                    allowedChatOthers--;
                }
            }

            return allowedChatActive > 0 && allowedChat > 0 && allowedChatOthers >= 0;
        }


        #endregion

        #region Action handling

        /// <summary>
        /// Only logs the connection and ends the request with Reject(200). No body is written.
        /// </summary>
        private void ProcessActionJS(IHttpRequest request, SortedDictionary<String, String> commands, String[] parameters)
        {
            BaseApplication.Monitoring.Log("Web client connected");
            request.Reject(200);
        }

        /// <summary>
        /// Answers 404 when the session has no agent state and 200 otherwise, with no body in
        /// either case.
        /// </summary>
        private void ProcessActionGetState(IHttpRequest request, SortedDictionary<String, String> commands, String[] parameters)
        {
            StringBuilder sb = new StringBuilder();

            AgentStateMachine State = null;
            if (request.Session.ContainsKey("agent"))
                State = request.Session["agent"] as AgentStateMachine;

            if (State == null)
            {
                request.Reject(404);
                return;
            }

            request.Reject(200);
        }
        /// <summary>
        /// Writes a diagnostic HTML page straight to the response stream. The XmlTextWriter gets a
        /// null encoding, so it writes UTF-8 without a declaration.
        /// </summary>
        private void ProcessActionGetSystemState(IHttpRequest request, SortedDictionary<String, String> commands, String[] parameters)
        {
            StringBuilder sb = new StringBuilder(500);

            using (Stream OutputStream = request.Response.GetResponseStream())
            using (XmlWriter output = new XmlTextWriter(OutputStream, null))
            {
                output.WriteStartElement("html");
                output.WriteStartElement("body");

                output.WriteStartElement("h1");
                output.WriteString(Assembly.GetExecutingAssembly().FullName);
                output.WriteEndElement();

                #region State data

                output.WriteStartElement("h2");
                output.WriteString("Collections");
                output.WriteEndElement();

                output.WriteStartElement("table");


                // Each shared collection is locked only while it is read, so the figures are
                // consistent per collection but not across all of them.
                lock (m_IdentifiedSessions)
                {
                    output.WriteStartElement("tr");
                    output.WriteStartElement("td");
                    output.WriteString("Identified sessions");
                    output.WriteEndElement();
                    output.WriteStartElement("td");
                    output.WriteString(String.Format("{0}", m_IdentifiedSessions.Count));
                    output.WriteEndElement();
                    output.WriteEndElement();
                }

                lock (m_SupEventsList)
                {
                    output.WriteStartElement("tr");
                    output.WriteStartElement("td");
                    output.WriteString("Supervision events");
                    output.WriteEndElement();
                    output.WriteStartElement("td");
                    // Shows the count against the list's current capacity, as "count/capacity".
                    output.WriteString(String.Format("{0}/{1}", m_SupEventsList.Count, m_SupEventsList.Capacity));
                    output.WriteEndElement();
                    output.WriteEndElement();
                }

                output.WriteEndElement();

                output.WriteStartElement("h2");
                output.WriteString("Add-on functions");
                output.WriteEndElement();

                lock (ExtensionFunctions)
                {

                    output.WriteStartElement("table");

                    foreach (Belnolia.Applications.AgentExtensions.IExtensionFunction ef in ExtensionFunctions)
                    {
                        output.WriteStartElement("tr");
                        output.WriteStartElement("td");
                        output.WriteString(ef.Name);
                        output.WriteEndElement();
                        output.WriteEndElement();
                    }

                    output.WriteEndElement();
                }

                // The per-session table is only produced when the request carries a "detail"
                // command key. Sessions without agent state show empty agent, account and role
                // cells.
                if (commands.ContainsKey("detail"))
                {
                    output.WriteStartElement("h2");
                    output.WriteString("Sessions");
                    output.WriteEndElement();

                    lock (m_IdentifiedSessions)
                    {
                        output.WriteStartElement("table");

                        foreach (IHttpSession session in m_IdentifiedSessions.Values)
                        {
                            output.WriteStartElement("tr");
                            output.WriteStartElement("td");
                            output.WriteString(session.SessionGroup);
                            output.WriteEndElement();
                            output.WriteStartElement("td");
                            output.WriteString(session.SessionID);
                            output.WriteEndElement();

                            AgentStateMachine asm = session.ContainsKey("agent") ? session["agent"] as AgentStateMachine : null;
                            output.WriteStartElement("td");
                            output.WriteString(asm == null ? "" : asm.AgentID);
                            output.WriteEndElement();
                            output.WriteStartElement("td");
                            output.WriteString(asm == null ? "" : asm.Account);
                            output.WriteEndElement();

                            output.WriteStartElement("td");
                            output.WriteString(asm == null ? "" : asm.Roles.ToString());
                            output.WriteEndElement();

                            output.WriteEndElement();
                        }
                        output.WriteEndElement();
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// Appends one line per qualification, in the form
        /// _Id=DisplayOrder;Parent;Argued;Positive;PositiveUpdatable;Action;CustomValue;;;Description.
        /// The text fields are passed through JScript escape, so separators inside them do not
        /// split the record.
        /// </summary>
        private void RecurseQualifications(StringBuilder sb,ZalriRex.Admin.Qualification q)
        {
            sb.Append("_");
            sb.Append(q.Id);
            sb.Append("=");
            sb.Append(q.DisplayOrder);
            sb.Append(";");
            sb.Append(q.Parent);
            sb.Append(";");
            sb.Append(q.Argued ? 1 : 0);
            sb.Append(";");
            sb.Append(q.Positive);
            sb.Append(";");
            sb.Append(q.PositiveUpdatable?'1':'0');
            sb.Append(";");
            sb.Append(q.Action);
            sb.Append(";");
            sb.Append(Microsoft.JScript.GlobalObject.escape(q.CustomValue));
            sb.Append(";;;");
            sb.Append(Microsoft.JScript.GlobalObject.escape(q.Description));
            sb.AppendLine();
            // Depth-first, with each parent before its children. The root is written whatever its
            // Active flag. An inactive child is skipped along with its whole subtree, even if its
            // descendants are active.
            foreach(ZalriRex.Admin.Qualification child in q.Children)
            {
                if(child.Active)
                {
                    RecurseQualifications(sb, child);
                }
            }
        }
        #endregion
    }

    #endregion



}
