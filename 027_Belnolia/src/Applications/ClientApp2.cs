/*
 * Handles agent actions that arrive as HTTP requests: terminating a contact, mail reply and
 * forward, chat hold, retrieve, hang-up and forward, chat spying, and starting, stopping,
 * forbidding or suspending voice recording. Most handlers read the agent's AgentStateMachine from
 * the session under "agent" and take the contact id from ActiveContactId unless a parameter
 * overrides it. They then send "@@" triggers or item data to m_Dispatcher, update local contact
 * flags and push events into the session so the client UI follows. Replies go through
 * request.Reject: 200 for handled requests and 404 for a missing parameter or unknown contact.
 * Contact removal runs under a lock on the agent state, and supervisor recording uses
 * m_IdentifiedSessions to reach another agent's state.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Serialization;
using Belnolia.Client.BusinessContext;
using Belnolia.Client.Lists;
using Microsoft.JScript;
using ZalriRex;
using ZalriRex.Admin;
using ZalriRex.Allocator;
using ZalriRex.ApplicationServer;
using ZalriRex.Dispatcher;
using ZalriRex.History;
using ZalriRex.EventLog;
using ZalriRex.Data;
using ZalriRex.Providers;
using ZalriRex.Resources;
using ZalriRex.GoalData;
using Belnolia.Client;
using ZalriRex.Emails;
using ZalriRex.CallControl;
using ZalriRex.Data2.Providers;
using ZalriRex.Scripting;
using ZalriRex.Search;
using ZalriRex.Tracing;
using ZalriRex.Documents.Storage;
using ZalriRex.Documents.Conversion;
using ZalriRex.Documents.DataModel;
using ZalriRex.TaskScheduling;
using ZalriRex.VoiceCallRecording;
using OurPair = System.Collections.Generic.KeyValuePair<int, int>;
using Belnolia.Client.Providers.Dialer;
using ContextDataHelpers;
using Belnolia.Client.Search;
using System.Runtime.Remoting.Contexts;
using System.Configuration.Install;
using System.Net.NetworkInformation;
using System.Net.Http;

namespace Belnolia.Applications
{
	public partial class ClientApp : ClientBaseApplication, AgentExtensions.IAgentExtensionRegistrar
	{
        /// <summary>
        /// Closes the contact named by parameters[0], either for an HTTP request or internally with
        /// a null request and explicit session and state. It finds the contact under the agent lock
        /// and applies the qualification guard. It then removes the contact locally or asks the
        /// dispatcher to close it, and may start auto-ready. After the lock is released it writes
        /// handling durations to the campaign's contact-list database.
        /// </summary>
        void ProcessActionTerminateContact(IHttpRequest request, IHttpSession session, AgentStateMachine state, SortedDictionary<string,string> commands, string[] parameters)
        {
            // Both fallbacks read from request, so a caller passing a null request must supply
            // both session and state.
            IHttpSession evtSession = session == null ? request.Session : session;
            AgentStateMachine st = state == null ? request.Session["agent"] as AgentStateMachine : state;

            ContactInfo ci = null;
            // Without a contact id nothing changes; the 404 is sent only when there is a request
            // to answer.
            if (parameters.Length < 1)
            {
                if (request != null)
                    request.Reject(404);
            }
            else
            {
                string cid = parameters[0];

                // Holding the agent state lock keeps the contact list, the active contact id and
                // the ready flags consistent while this method reads and changes them. The early
                // returns inside release it normally.
                lock (st)
                {
                    // Finds the contact by Id; the first match wins, and if none matches, ci stays
                    // null and everything down to the final reply is skipped.
                    for (int cci = 0; cci < st.Contacts.Count; cci++)
                    {
                        if (st.Contacts[cci].Id == cid)
                        {
                            ci = st.Contacts[cci];
                            break;
                        }
                    }

                    if (ci != null)
                    {
                        // Qualification guard. A real, non-dummy contact with no qualification
                        // yet, whose activity requires one, is kept while this agent is still the
                        // dispatcher's "@@ActiveAgent" for it. Setting ci to null skips removal
                        // and the database update, but the caller still gets 200.
                        if (!ci.IsDummyContact && ci.LastQualification == null && ci.RealContact)
                        {
                            if (!String.IsNullOrEmpty(ci.ActivityId))
                            {
                                IActivity activity = m_AdminAccess.GetActivity(ci.ActivityId);
                                if (activity != null)
                                {
                                    if (activity.QualificationRequired && activity.Qualification != null)
                                    {
                                        string aa = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, ci.Id, "@@ActiveAgent") as string;

                                        // String.Equals here is an ordinal, case-sensitive
                                        // comparison with the agent id.
                                        if (aa != null && String.Equals(aa, st.AgentID))
                                        {
                                            ci = null;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (ci != null)
                    {
                        // Any wrap-up close or cancel is handled for each contact that passes the
                        // guard, before its state changes.
                        HandleWrapupCloseCancel(evtSession);

                        // For V2 agents ending the active contact, the Extend action is disabled.
                        // A progress event with -1 values clears the client's counter, and the
                        // contact's progress start is reset.
                        if (st.IsV2)
                        {
                            if (cid == st.ActiveContactId)
                            {
                                EnableActionIfChanged(evtSession, CommandCodes.Extend, false, false);
                                evtSession.AddEvent(new AgentProgressEvent(CommandCodes.Extend.ToString(), String.Empty, -1, -1, "sec"));

                                ci.ResetProgressStart();
                            }
                        }

                        // Dummy contacts are removed at once and the request answered. The
                        // dispatcher unlock, auto-ready, SetReady, database update and final
                        // voice-connection check are all skipped.
                        if (ci.IsDummyContact)
                        {
                            ci.State = 'X';
                            st.Contacts.Remove(ci);
                            GenerateClientStateEvent(evtSession, st);

                            if (cid == st.ActiveContactId)
                            {
                                st.ActiveContactId = String.Empty;
                                m_Dispatcher.SetItemData(DispatcherItemTypes.Agent, st.AgentID, "@@ActiveContact", st.ActiveContactId);
                            }

                            evtSession.AddEvent(new ContactStateEvent(ci));

                            if (request != null)
                                request.Reject(200);

                            return;
                        }
                        else if (ci.State == 'P')
                        {
                            m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, ci.Id, "@@PreviewCancel", st.AgentID);
                            HandleDelayedAutoDialCancel(evtSession);
                        }
                        else
                        {
                            // Ending a preview contact in any other state re-enables starting a
                            // new voice call.
                            if (ci.IsPreview)
                                EnableAction(evtSession, CommandCodes.VoiceNewCall, true);
                        }

                        // Mail contacts whose ContentType has bit 4 set are hung up in the
                        // dispatcher and marked 'D', so the removal branch below handles them in
                        // this same call. For example, ContentType 5 gives 5 & 4 = 4 and hangs up,
                        // while 3 gives 0 and does not.
                        if (ci.Media == 'M' && ci.State != 'D' && (ci.ContentType & 4) == 4)
                        {
                            m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, st.AgentID, "@@DoHangup", ci.Id);
                            ci.State = 'D';
                        }

                        // Only blank, 'D' and 'P' states are removed here. Any other state is
                        // handed to the dispatcher with "@@ContactToClose", and ci is nulled so no
                        // state event or database update follows.
                        if (ci.State == ' ' || ci.State == 'D' || ci.State == 'P')
                        {
                            ci.State = 'X';
                            st.Contacts.Remove(ci);
                            GenerateClientStateEvent(evtSession, st);

                            // An initiated contact is reported as terminated and its dispatcher
                            // item unlocked. The flag is then cleared so a repeated call does not
                            // notify twice.
                            if (ci.Initiated)
                            {
                                m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, st.AgentID, "@@ContactTerminated", ci.Id);
                                m_Dispatcher.UnlockItem(DispatcherItemTypes.Contact, ci.Id);

                                ci.Initiated = false;
                            }

                            if (cid == st.ActiveContactId)
                            {
                                st.ActiveContactId = String.Empty;
                                m_Dispatcher.SetItemData(DispatcherItemTypes.Agent, st.AgentID, "@@ActiveContact", st.ActiveContactId);
                            }

                            // Supervisors are put into pause, which blocks auto-ready below and
                            // lets the final check release the voice connection once no contacts
                            // remain.
                            if ((st.ActiveRole & ClientRoles.Supervisor) != 0)
                                st.Pause = true;

                            int maxVoice, maxMail, maxChat;

                            // A missing or non-numeric setting yields Int32.MaxValue, so that
                            // limit never blocks. With "2", three voice contacts (vcc 3) would
                            // block auto-ready.
                            if (!Int32.TryParse(Settings["maxVoiceAutoReady"], out maxVoice))
                                maxVoice = Int32.MaxValue;

                            if (!Int32.TryParse(Settings["maxMailAutoReady"], out maxMail))
                                maxMail = Int32.MaxValue;

                            if (!Int32.TryParse(Settings["maxChatAutoReady"], out maxChat))
                                maxChat = Int32.MaxValue;

                            int vcc, mcc, ccc;

                            GetContactCount(st, out vcc, out mcc, out ccc);

                            bool dummy;

                            // The out flag from CanGetMoreVoice is part of the auto-ready
                            // condition: when it is true, auto-ready is skipped.
                            bool cgmv = CanGetMoreVoice(st, out dummy);
                            bool cgmm = CanGetMoreMail(st);
                            bool cgmc = CanGetMoreChat(st);

                            // Auto-ready is considered only for voice contacts. Within this branch
                            // the inner Media == 'V' checks are always true, so AutoReadyVoice
                            // does not matter and the delay is always computed.
                            if(ci.Media == 'V')
                            {
                                if (!st.Pause && !st.AvailableVoice && !dummy && (ci.Media == 'V' || st.AutoReadyVoice) && vcc <= maxVoice && !ci.WrapupHandled)
                                {
                                    // ComputeAutoReadyDelay returning null switches voice
                                    // auto-ready off. A value over 200 takes the delayed path, and
                                    // 200 or less falls through to SetReady like any other
                                    // removal.
                                    int? delay = ci.Media == 'V' ? ComputeAutoReadyDelay(st, ci) : 0;

                                    if (delay.HasValue)
                                    {
                                        if (delay.Value > 200)
                                        {
                                            // Delayed path: the agent gets the AutoReadyDelay
                                            // pause code and is marked available, and a delayed
                                            // auto-ready is scheduled. Returning here skips
                                            // SetReady and the final voice-connection check.
                                            // Because ci is still set when returning, the
                                            // contact-list database update below is skipped as
                                            // well.
                                            st.PauseCodeId = ZalriRex.WellknownPauseIds.AutoReadyDelay;
                                            SetAvailableState(evtSession, st, true);
                                            DelayedAutoReady(evtSession, delay.Value);
                                            evtSession.AddEvent(new ContactStateEvent(ci));

                                            if (request != null)
                                                request.Reject(200);

                                            return;
                                        }
                                    }
                                    else
                                    {
                                        st.AutoReadyVoice = false;
                                    }
                                }
                            }

                            // Each removed contact that does not take the delayed path reaches
                            // this call; it runs even when auto-ready was not applicable.
                            SetReady(evtSession, st, false);
                        }
                        else
                        {
                            m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, st.AgentID, "@@ContactToClose", ci.Id);
                            ci = null;
                        }
                    }
                }

                // ci is non-null here only for a contact removed in this call. The database work
                // runs after the lock is released, so SQL latency does not hold up other actions
                // on this agent.
                if (ci != null)
                {
                    evtSession.AddEvent(new ContactStateEvent(ci));

                    // Inbound and search-mode contacts update the campaign's own system table.
                    // Closing brackets in the table name are doubled so it stays one bracketed
                    // identifier; for example, a name "a]b" becomes "[a]]b]".
                    if ((ci.Direction == "I" || ci.IsSearchMode) && !String.IsNullOrEmpty(ci.ContactListId))
                    {
                        try
                        {
                            Campaign camp = m_AdminAccess.GetCampaign(ci.CampaignId);

                            using (SqlConnection conn = camp.ConnectionProperties.CreateConnection())
                            {
                                conn.MonitorConnection();
                                conn.Open();

                                using (SqlCommand cmd = conn.CreateCommand())
                                {
                                    string systemTable = camp.SystemTable == null ? null : camp.SystemTable.Replace("]", "]]");

                                    // On the first update for a contact, State becomes 9 and the
                                    // last-handler fields are written. SystemDataUpdated then
                                    // keeps later updates to durations and the handler count only.
                                    // Both variants add one to TotalHandlers.
                                    if (!ci.SystemDataUpdated)
                                    {
                                        cmd.CommandText = String.Format("UPDATE [{0}] SET [State]=9, LastHandler=@LastHandler,LastHandlerActivity=@LastHandlerActivity,LastContactId=@LastContactId,LastHandlingTime=@LastHandlingTime," +
                                            "LastHandlingDuration=@LastHandlingDuration, TotalHandlingDuration=case when TotalHandlingDuration is null then @LastHandlingDuration else TotalHandlingDuration+@LastHandlingDuration end, " +
                                            "TotalHandlers=case when TotalHandlers is null then 1 else TotalHandlers+1 end WHERE Internal__Id__=@Internal__Id__", systemTable);

                                        cmd.Parameters.AddWithValue("@LastHandler", st.AgentID);
                                        cmd.Parameters.AddWithValue("@LastHandlerActivity", ci.ActivityId);
                                        cmd.Parameters.AddWithValue("@LastContactId", ci.Id);
                                        cmd.Parameters.AddWithValue("@LastHandlingTime", DateTime.Now);
                                        ci.SystemDataUpdated = true;
                                    }
                                    else
                                    {
                                        cmd.CommandText = String.Format("UPDATE [{0}] SET LastHandlingDuration=@LastHandlingDuration, " +
                                            "TotalHandlingDuration=case when TotalHandlingDuration is null then @LastHandlingDuration else TotalHandlingDuration+@LastHandlingDuration end, " +
                                            "TotalHandlers=case when TotalHandlers is null then 1 else TotalHandlers+1 end WHERE Internal__Id__=@Internal__Id__", systemTable);
                                    }

                                    // The duration is whole seconds since the contact's StartTime,
                                    // truncated by the cast: 95.7 seconds is stored as 95.
                                    cmd.Parameters.AddWithValue("@LastHandlingDuration", (int)DateTime.Now.Subtract(ci.StartTime).TotalSeconds);
                                    cmd.Parameters.AddWithValue("@Internal__Id__", ci.ContactListId);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Monitoring.Log(ex);
                        }
                    }
                    else if (!String.IsNullOrEmpty(ci.ContactListId))
                    {
                        try
                        {
                            Campaign camp = m_AdminAccess.GetCampaign(ci.CampaignId);

                            using (SqlConnection conn = camp.ConnectionProperties.CreateConnection())
                            {
                                conn.MonitorConnection();
                                conn.Open();

                                using (SqlCommand cmd = conn.CreateCommand())
                                {
                                    cmd.CommandText = "UPDATE [SystemData] SET LastHandlingDuration=@LastHandlingDuration, " +
                                        "TotalHandlingDuration=case when TotalHandlingDuration is null then @LastHandlingDuration else TotalHandlingDuration+@LastHandlingDuration end WHERE Internal__Id__=@Internal__Id__";

                                    cmd.Parameters.AddWithValue("@LastHandlingDuration", (int)DateTime.Now.Subtract(ci.StartTime).TotalSeconds);
                                    cmd.Parameters.AddWithValue("@Internal__Id__", ci.ContactListId);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Monitoring.Log(ex);
                        }
                    }
                }

                // Reached after every path that did not return early, including the guard and
                // close-request paths. A paused agent with no contacts left is told its voice
                // connection is no longer needed.
                if(st.Pause && st.Contacts.Count == 0){
                    m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, st.AgentID, "@@VoiceConnectionNotNeeded", null);
                }

                if (request != null)
                    request.Reject(200);
            }
        }

		/// <summary>
		/// Sends a reply request for the contact in parameters[0], or the active contact when no
		/// parameter is given, with "*" as the second element. Nothing is sent when the resulting
		/// id is empty. The state is used without a null check.
		/// </summary>
		void ProcessActionMailReply(IHttpRequest request, SortedDictionary<string,string> commands, string[] parameters)
        {
            AgentStateMachine st = request.Session["agent"] as AgentStateMachine;

            string cid = st.ActiveContactId;

            if (parameters.Length >= 1)
                cid = parameters[0];

            if (!String.IsNullOrEmpty(cid))
            {
                m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, st.AgentID, "@@DoSendReply", new string[] { cid, "*" });
            }

            request.Reject(200);
        }

        void ProcessActionMailReplySender(IHttpRequest request, SortedDictionary<string,string> commands, string[] parameters)
        {
            AgentStateMachine st = request.Session["agent"] as AgentStateMachine;

            string cid = st.ActiveContactId;

            if (parameters.Length >= 1)
                cid = parameters[0];

            if (!String.IsNullOrEmpty(cid))
            {
                m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, st.AgentID, "@@DoSendReply", new string[] { cid, null });
            }

            request.Reject(200);
        }

        void ProcessActionMailForward(IHttpRequest request, SortedDictionary<string,string> commands, string[] parameters)
        {
            AgentStateMachine st = request.Session["agent"] as AgentStateMachine;

            string cid = st.ActiveContactId;

            if (parameters.Length < 1)
            {
                request.Reject(404);
            }
            else
            {
                if (parameters.Length >= 2 && !String.IsNullOrEmpty(parameters[1]))
                    cid = parameters[1];

                if (!String.IsNullOrEmpty(cid))
                {
                    m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, st.AgentID, "@@DoForward", new string[] { cid, parameters[0], (parameters.Length > 2 ? parameters[2] : ""), (parameters.Length > 3 ? parameters[3] : "") });
                }

                request.Reject(200);
            }
        }

        void ProcessActionChatHold(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            AgentStateMachine st = request.Session["agent"] as AgentStateMachine;

            string cid = st.ActiveContactId;

            if (parameters.Length >= 1)
                cid = parameters[0];

            if (!String.IsNullOrEmpty(cid))
            {
                ContactInfo ci = st.Contacts.Find(cid);

                if (ci == null)
                {
                    request.Reject(404);
                    return;
                }
                
                m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, st.AgentID, "@@DoHold", cid);

                if (!ci.OnHold)
                {
                    ci.OnHold = true;
                    request.Session.AddEvent(new ContactStateEvent(ci));
                }
            }

            request.Reject(200);
        }

        void ProcessActionChatRetrieve(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            AgentStateMachine st = request.Session["agent"] as AgentStateMachine;

            string cid = st.ActiveContactId;

            if (parameters.Length >= 1)
                cid = parameters[0];

            if (!String.IsNullOrEmpty(cid))
            {
                ContactInfo ci = st.Contacts.Find(cid);

                if (ci == null)
                {
                    request.Reject(404);
                    return;
                }

                m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, st.AgentID, "@@DoRetrieve", cid);

                if (ci.OnHold)
                {
                    ci.OnHold = false;
                    request.Session.AddEvent(new ContactStateEvent(ci));
                }
            }

            request.Reject(200);
        }

        /// <summary>
        /// Unlike hold and retrieve, the id is not checked against the agent's contact list; any
        /// non-empty id is sent to the dispatcher.
        /// </summary>
        void ProcessActionChatHangup(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            AgentStateMachine st = request.Session["agent"] as AgentStateMachine;

            string cid = st.ActiveContactId;

            if (parameters.Length >= 1)
                cid = parameters[0];

            if (!String.IsNullOrEmpty(cid))
            {
                m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, st.AgentID, "@@DoHangup", cid);
            }

            request.Reject(200);
        }

        /// <summary>
        /// parameters[0] is the forward target and parameters[1] optionally overrides the contact.
        /// The id is not checked for emptiness here, unlike the mail forward.
        /// </summary>
        void ProcessActionChatForward(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            AgentStateMachine st = request.Session["agent"] as AgentStateMachine;

            string cid = st.ActiveContactId;

            if (parameters.Length > 1)
                cid = parameters[1];

            if (parameters.Length < 1)
            {
                request.Reject(404);
            }
            else
            {
                m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, st.AgentID, "@@DoForward", new string[] { cid, parameters[0] });
                request.Reject(200);
            }
        }

        /// <summary>
        /// Only valid supervisors can change the spied agent; other callers just get 200. A missing
        /// or empty agent id, or mode 0, clears the spy target. Otherwise SupCheckFilter decides
        /// with the "Realtime" right whether to set it or send a not-authorized warning.
        /// </summary>
        void ProcessActionChatSpy(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            AgentStateMachine st = request.Session["agent"] as AgentStateMachine;

            int spyMode = 1;

            if (st != null && ((st.ActiveRole & ClientRoles.Supervisor) != 0 && st.Valid))
            {
                // Int32.Parse throws on a non-numeric mode, which ends the handler before any
                // reply is sent.
                if (parameters.Length > 1)
                    spyMode = Int32.Parse(parameters[1]);

                if (parameters.Length >= 1 && !String.IsNullOrEmpty(parameters[0]) && spyMode != 0)
                {
                    if (SupCheckFilter.IsAllowed(m_AdminAccess, st, parameters[0], "Realtime"))
                        st.ChatSpyAgentId = parameters[0];
                    else
                        request.Session.AddEvent(new AgentWarningEvent(WarningCodes.NotAuthorized, new string[] { "Not authorized." }));
                }
                else
                {
                    st.ChatSpyAgentId = null;
                }
            }

            request.Reject(200);
        }

        void ProcessActionVoiceRecord(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            bool? wantRecording = null;

            // "true" or "false" becomes an explicit wish. A missing or empty value, or "null",
            // leaves it null, which the agent path treats as a toggle and the supervisor path as a
            // removal. Boolean.Parse throws on any other text.
            if (parameters.Length != 0 && !String.IsNullOrEmpty(parameters[0]) && !parameters[0].Equals("null"))
                wantRecording = Boolean.Parse(parameters[0]);

            AgentStateMachine st = request.Session["agent"] as AgentStateMachine;

            if (st != null && st.Valid)
            {
                if ((st.ActiveRole & ClientRoles.Supervisor) != 0)
                {
                    // Supervisors must name the target agent in parameters[1]; otherwise the
                    // request is logged and rejected with 404.
                    if (parameters.Length < 2)
                    {
                        Monitoring.Log("Not enough parameter when requesting recording", "ClientApp");
                        request.Reject(404);
                        return;
                    }

                    string targetAgentId = parameters[1];

                    IHttpSession targetSession = null;
                    AgentStateMachine targetState = null;

                    Agent agent = m_AdminAccess.GetAgent(targetAgentId);

                    bool adding = false;
                    bool removing = false;

                    // The identified-session table is locked while reading the target's state and
                    // editing the supervisor's target list. The flags record the change so that
                    // dispatcher triggers are sent only after the lock is released. Nothing
                    // changes when the target has no live session or state.
                    lock (m_IdentifiedSessions)
                    {
                        if (m_IdentifiedSessions.TryGetValue(targetAgentId, out targetSession) && targetSession != null)
                        {
                            targetState = targetSession["agent"] as AgentStateMachine;

                            if (targetState != null)
                            {
                                if (wantRecording.HasValue)
                                {
                                    if (wantRecording.Value)
                                    {
                                        if (!st.SupervisionVoiceRecordTargets.Contains(targetState.AgentID))
                                        {
                                            st.SupervisionVoiceRecordTargets.Add(targetState.AgentID);
                                            adding = true;
                                        }
                                    }
                                    else
                                    {
                                        if (st.SupervisionVoiceRecordTargets.Contains(targetState.AgentID))
                                        {
                                            st.SupervisionVoiceRecordTargets.Remove(targetState.AgentID);
                                            removing = true;
                                        }
                                    }
                                }
                                else
                                {
                                    // With no explicit wish, a supervisor request only removes an
                                    // existing recording target and never adds one.
                                    if (st.SupervisionVoiceRecordTargets.Contains(targetState.AgentID))
                                    {
                                        st.SupervisionVoiceRecordTargets.Remove(targetState.AgentID);
                                        removing = true;
                                    }
                                }
                            }
                        }
                    }

                    // The add or remove request goes to the target agent's dispatcher item, with
                    // the supervisor's id as the argument.
                    if (adding)
                    {
                        m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, targetAgentId, "@@AddRecordingRequest", st.AgentID);
                    }

                    if (removing)
                    {
                        m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, targetAgentId, "@@RemoveRecordingRequest", st.AgentID);
                    }

                    if (targetState != null)
                    {
                        // A null active id gives no contact; the supervisor's recording controls
                        // are refreshed either way.
                        ContactInfo ci = targetState.ActiveContactId == null ? null : targetState.Contacts.Find(targetState.ActiveContactId);

                        HandleVoiceRecordEnableState(request.Session);

                        if (ci != null)
                        {
                            // Recording is started or stopped only on a connected ('C') contact.
                            // With no explicit wish, the target's recording is stopped only when
                            // the contact is ForbiddenSuspend.
                            if (ci.State == 'C')
                            {
                                if (wantRecording.HasValue)
                                {
                                    if (wantRecording.Value)
                                        m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, targetAgentId, "@@DoStartRecording", targetState.ActiveContactId);
                                    else
                                        m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, targetAgentId, "@@DoStopRecording", targetState.ActiveContactId);
                                }
                                else 
                                {
                                    if (ci.RecordingForbidden == RecordingAuthorizationMode.ForbiddenSuspend)
                                    {
                                        m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, targetAgentId, "@@DoStopRecording", targetState.ActiveContactId);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // For agents, parameters[0] is the wish and parameters[1] optionally selects
                    // the contact; an unknown contact gives 404.
                    string cid = st.ActiveContactId;

                    if (parameters.Length > 1)
                        cid = parameters[1];

                    ContactInfo ci = st.Contacts.Find(cid);

                    if (ci == null)
                    {
                        request.Reject(404);
                        return;
                    }

                    // Only connected contacts are affected. A null wish toggles AgentIsRecording;
                    // for example, if it is true, the wish becomes false and "@@DoStopRecording"
                    // is sent. Triggers go out only when the flag actually changes.
                    if (ci.State == 'C')
                    {
                        if (!wantRecording.HasValue)
                            wantRecording = !ci.AgentIsRecording;

                        if (wantRecording.Value)
                        {
                            if (!ci.AgentIsRecording)
                            {
                                m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, st.AgentID, "@@DoStartRecording", cid);
                                ci.AgentIsRecording = true;
                            }
                        }
                        else
                        {
                            if (ci.AgentIsRecording)
                            {
                                m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, st.AgentID, "@@DoStopRecording", cid);
                                ci.AgentIsRecording = false;
                            }
                        }

                        // The record, forbid and suspend controls are recomputed from the
                        // contact's new recording flags so the client buttons match.
                        EnableAction(request.Session, CommandCodes.VoiceRecord, AgentRecordingAllowed(ci, st), AgentRecordingFeedback(ci, st));
                        EnableActionIfChanged(request.Session, CommandCodes.ForbidRecording, RecordingForbiddenAllowed(ci, st), ci.RecordingForbidden == RecordingAuthorizationMode.Forbidden);
                        EnableActionIfChanged(request.Session, CommandCodes.SuspendRecording, RecordingSuspendedAllowed(ci, st), ci.RecordingForbidden == RecordingAuthorizationMode.ForbiddenSuspend);
                    }
                }
            }

            request.Reject(200);
        }

        /// <summary>
        /// Sets the contact's recording mode to Forbidden, both locally and in the dispatcher's
        /// contact data, whatever the contact's state. This handler has no way to undo it. Unknown
        /// contacts give 404, and invalid states are ignored with 200.
        /// </summary>
        void ProcessActionForbidRecording(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            AgentStateMachine st = request.Session["agent"] as AgentStateMachine;
            
            if (st != null && st.Valid)
            {
                string cid = st.ActiveContactId;

                if (parameters.Length > 1)
                    cid = parameters[1];

                ContactInfo ci = st.Contacts.Find(cid);

                if (ci == null)
                {
                    request.Reject(404);
                    return;
                }

                ci.RecordingForbidden = RecordingAuthorizationMode.Forbidden;
                m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, ci.Id, "@@RecordingForbidden", RecordingAuthorizationMode.Forbidden);

                EnableAction(request.Session, CommandCodes.VoiceRecord, AgentRecordingAllowed(ci, st), AgentRecordingFeedback(ci, st));
                EnableActionIfChanged(request.Session, CommandCodes.SuspendRecording, RecordingSuspendedAllowed(ci, st), ci.RecordingForbidden == RecordingAuthorizationMode.ForbiddenSuspend);
                EnableActionIfChanged(request.Session, CommandCodes.ForbidRecording, RecordingForbiddenAllowed(ci, st), ci.RecordingForbidden == RecordingAuthorizationMode.Forbidden);
            }

            request.Reject(200);
        }

        /// <summary>
        /// Toggles suspension. ForbiddenSuspend returns to Authorized and restarts recording
        /// through the dispatcher, while any other mode, Forbidden included, becomes
        /// ForbiddenSuspend. For example, Forbidden then ForbiddenSuspend then Authorized takes two
        /// calls.
        /// </summary>
        void ProcessActionSuspendRecording(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            AgentStateMachine st = request.Session["agent"] as AgentStateMachine;

            if (st != null && st.Valid)
            {
                string cid = st.ActiveContactId;

                if (parameters.Length > 1)
                    cid = parameters[1];

                ContactInfo ci = st.Contacts.Find(cid);

                if (ci == null)
                {
                    request.Reject(404);
                    return;
                }

                if (ci.RecordingForbidden == RecordingAuthorizationMode.ForbiddenSuspend)
                {
                    ci.RecordingForbidden = RecordingAuthorizationMode.Authorized;
                    m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, ci.Id, "@@RecordingForbidden", RecordingAuthorizationMode.Authorized);
                    m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, st.AgentID, "@@DoStartRecording", cid);
                }
                else
                {
                    ci.RecordingForbidden = RecordingAuthorizationMode.ForbiddenSuspend;
                    m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, ci.Id, "@@RecordingForbidden", RecordingAuthorizationMode.ForbiddenSuspend);
                }

                // Only the record and suspend controls are refreshed here, since the forbid state
                // cannot change in this handler.
                EnableAction(request.Session, CommandCodes.VoiceRecord, AgentRecordingAllowed(ci, st), AgentRecordingFeedback(ci, st));
                EnableActionIfChanged(request.Session, CommandCodes.SuspendRecording, RecordingSuspendedAllowed(ci, st), ci.RecordingForbidden == RecordingAuthorizationMode.ForbiddenSuspend);
            }

            request.Reject(200);
        }

        /// <summary>
        /// HTTP entry point that runs the session-based overload with the request's session and
        /// then answers 200.
        /// </summary>
        void ProcessActionViewScreen(IHttpRequest request, SortedDictionary<string, string> commands, string[] parameters)
        {
            ProcessActionViewScreen(request.Session, commands, parameters);
            request.Reject(200);
        }
    }
}
