/*
 * Handles dispatcher events for voice contacts and supervision on the client side. Each handler
 * first finds the HTTP session, the agent state and, where needed, the contact. It then updates
 * the contact's state flags, queues client events and turns the agent's call actions on or off.
 * The connect and disconnect handlers hold the session's event queue between LockEvents and
 * ReleaseEvents, so a state change and its action updates are queued as one batch; afterwards they
 * tell supervisors who have that agent selected. The supervision handlers change counters on the
 * watched agent's state with Interlocked calls and refresh the supervisor's enable states. These
 * handlers read m_IdentifiedSessions under a lock; NotifySelectingSups and OnRecordingStart copy
 * its values and walk the copy outside the lock.
 */
using ZalriRex.ApplicationServer;
using ZalriRex.Dispatcher;
using ZalriRex.ApplicationServer.Chat;
using ZalriRex.ApplicationServer.Voice;
using Belnolia.Client;
using Belnolia.Client.Voice;
using Belnolia.Client.Supervision;
using Monitorb;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Belnolia.Persistence;
using Microsoft.JScript;
using Belnolia.Client.Admin;
using ZalriRex.Admin;
using Belnolia.Client.Adherences;
using Belnolia.Admin;
using ZalriRex.ApplicationServer.Diagnostics;

namespace Belnolia.Applications
{
    using ContextData;
    using IdDictionary = SortedDictionary<string, string>;

    public partial class ClientApp
    {
        /// <summary>
        /// Does anything only when the popupOnConnection setting parses as true; a missing or
        /// unparsable value leaves it off. It then loads the contact's customer data, marks the
        /// contact 'A', flags it as not real and makes it the agent's active contact. Among the
        /// call actions, only hangup stays enabled.
        /// </summary>
        private void OnAnnouncing(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            bool popupOnConnection = false;

            if (base.Settings["popupOnConnection"] != null)
            {
                // TryParse already yields false on failure; the explicit assignment keeps the flag
                // off for values such as "yes" or "1".
                if (!bool.TryParse(base.Settings["popupOnConnection"], out popupOnConnection)) popupOnConnection = false;
            }

            if (popupOnConnection)
            {
                IHttpSession session;
                ContactInfo cInfo;
                AgentStateMachine agent;
                // Session and agent can be found without a contact. In that case the contact block
                // is skipped, but the actions are still set.
                IdentifyContactEvent(itemId, parameters, 'V', out session, out agent, out cInfo);
                if (session != null && agent != null)
                {
                    if (cInfo != null)
                    {
                        // Here we want to start fetching enqueued contact customer data
                        ReadContactData(agent, cInfo, session);

                        // The state event is queued only when the state really changes, so a
                        // repeated announcement sends nothing new to the client.
                        if (cInfo.State != 'A')
                        {
                            cInfo.State = 'A';
                            session.AddEvent(new ContactStateEvent(cInfo));
                        }

                        // Marks the contact as not real for now; OnVoiceConnected sets RealContact
                        // back to true once the call connects.
                        cInfo.RealContact = false;
                        SetActiveAgentAndCheckQualifActionState(cInfo.Id, agent.AgentID);
                    }

                    // While the contact is announced, every call action except hangup is disabled.
                    // OnVoiceConnected enables them again when the call connects.
                    EnableAction(session, CommandCodes.VoiceNewCall, false);
                    EnableAction(session, CommandCodes.VoiceHold, false);
                    EnableAction(session, CommandCodes.VoiceRetrieve, false);
                    EnableAction(session, CommandCodes.VoiceTransfer, false);
                    EnableAction(session, CommandCodes.VoiceConference, false);
                    EnableAction(session, CommandCodes.ExternalSpy, false);
                    EnableAction(session, CommandCodes.VoiceForward, false);
                    EnableAction(session, CommandCodes.VoicemailListen, false);
                    EnableAction(session, CommandCodes.LastConversationListen, false);
                    EnableAction(session, CommandCodes.VoiceHangup, true);

                    // The Supervisor flag must be set in full in the Roles bitmask for this block
                    // to be skipped. Non-supervisors get the record action off; forbid and suspend
                    // follow the contact's RecordingForbidden mode, but only when a contact is
                    // known.
                    if ((agent.Roles & ClientRoles.Supervisor) != ClientRoles.Supervisor)
                    {
                        EnableAction(session, CommandCodes.VoiceRecord, false, false);
                        if (cInfo != null)
                        {
                            EnableAction(session, CommandCodes.ForbidRecording, RecordingForbiddenAllowed(cInfo, agent), cInfo.RecordingForbidden == RecordingAuthorizationMode.Forbidden);
                            EnableAction(session, CommandCodes.SuspendRecording, RecordingSuspendedAllowed(cInfo, agent), cInfo.RecordingForbidden == RecordingAuthorizationMode.Suspended);
                        }
                    }

                    // Re-sends voice availability, because the action changes above can affect
                    // what the client shows.
                    SetAvailableVoice(session, agent, agent.AvailableVoice);
                }
            }
        }
        /// <summary>
        /// Keeps the contact's conference flag and member list in step with the dispatcher.
        /// parameters must be an object[] with a bool at index 1; any other shape throws, and the
        /// exception is caught and logged below.
        /// </summary>
        private void OnVoiceConference(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            try
            {
                IHttpSession session;
                ContactInfo cInfo;
                AgentStateMachine agent;
                IdentifyContactEvent(itemId, parameters, 'V', out session, out agent, out cInfo);
                if (cInfo != null && agent != null)
                {
                    // The cast throws if index 1 is missing or not a bool. The outer catch then
                    // logs it and the contact is left unchanged.
                    bool inConference = (bool)((object[])parameters)[1];
                    cInfo.IsConference = inConference;
                    // The Contains check keeps each itemId in ConferenceMembers only once, even if
                    // the conference event repeats.
                    if (inConference && !cInfo.ConferenceMembers.Contains(itemId))
                        cInfo.ConferenceMembers.Add(itemId);
                    // When the conference ends, call actions come back only if this contact is
                    // still the agent's active one, so a background contact never changes the
                    // toolbar.
                    if (!cInfo.IsConference)
                    {
                        if (agent.ActiveContactId == cInfo.Id)
                        {
                            // New call needs either AllowConsultInConference, or no consultation
                            // in either direction. Example: AllowConsultInConference false and
                            // IsConsulting true gives false, so the action stays disabled.
                            EnableAction(session, CommandCodes.VoiceNewCall, agent.AllowConsultInConference || (!cInfo.IsConsulting && cInfo.ConsultedBy == null) );
                            EnableAction(session, CommandCodes.VoiceHold, true);
                            EnableAction(session, CommandCodes.VoiceRetrieve, true);
                            EnableAction(session, CommandCodes.VoiceConference, true);
                            EnableAction(session, CommandCodes.ExternalSpy, true);
                            EnableAction(session, CommandCodes.VoiceForward, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), MonitoringLevel.Error);
            }
        }

        /// <summary>
        /// Marks the contact as consulting and blocks a further new call for as long as the
        /// consultation runs.
        /// </summary>
        private void OnConsultationStart(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            try
            {
                IHttpSession session;
                ContactInfo cInfo;
                AgentStateMachine agent;
                IdentifyContactEvent(itemId, parameters, 'V', out session, out agent, out cInfo);
                if (cInfo != null && agent != null)
                {
                    cInfo.IsConsulting = true;
                    EnableAction(session, CommandCodes.VoiceNewCall, false);
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), MonitoringLevel.Error);
            }
        }

        /// <summary>
        /// Ends consultation mode. VoiceNewCall is re-enabled here without checking the conference
        /// state, unlike in OnVoiceConnected.
        /// </summary>
        private void OnConsultationStop(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            try
            {
                IHttpSession session;
                ContactInfo cInfo;
                AgentStateMachine agent;
                IdentifyContactEvent(itemId, parameters, 'V', out session, out agent, out cInfo);
                if (cInfo != null && agent != null)
                {
                    cInfo.IsConsulting = false;
                    EnableAction(session, CommandCodes.VoiceNewCall, true);
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), MonitoringLevel.Error);
            }
        }

        /// <summary>
        /// Runs when a voice contact connects. It updates contact state, starts any automatic or
        /// supervisor recording, puts the agent's other voice contacts on hold, and rebuilds the
        /// call actions. All of this happens while the session's events are locked.
        /// </summary>
        private void OnVoiceConnected(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            IHttpSession session;
            ContactInfo cInfo;
            AgentStateMachine agent;
            IdentifyContactEvent(itemId, parameters, 'V', out session, out agent, out cInfo);
            if (session != null && agent != null)
            {
                bool generateChange = false;
                // Event queuing is held from here to the finally block, so ReleaseEvents still
                // runs if any step throws.
                session.LockEvents();
                try
                {
                    if (cInfo != null)
                    {
                        // An offer still pending for this agent is withdrawn first. Failures are
                        // swallowed so that the connection handling still runs.
                        if (agent.OfferedContact != null)
                        {
                            try { SendContactWithdrawn(agent, session); }
                            catch { }
                        }
                        // When this agent was the one consulting on the contact, connecting ends
                        // that link. This matters because the new-call check below requires
                        // ConsultedBy to be null.
                        if (cInfo.ConsultedBy != null && cInfo.ConsultedBy == agent.AgentID)
                        {
                            cInfo.ConsultedBy = null;
                        }

                        HandleDelayedAutoDialCancel(session);
                        SetActiveAgentAndCheckQualifActionState(cInfo.Id, agent.AgentID);

                        ReadContactData(agent, cInfo, session);
                        // System data is updated only for inbound contacts (Direction "I") or for
                        // contacts in search mode.
                        if (cInfo.Direction == "I" || cInfo.IsSearchMode)
                            UpdateContactSystemData(agent, cInfo);
                        // Only the first change to 'C' queues a state event, sets generateChange,
                        // checks auto-recording and reads the recording flag. A repeated connect
                        // event skips all of these.
                        if (cInfo.State != 'C')
                        {
                            generateChange = true;
                            cInfo.State = 'C';
                            session.AddEvent(new ContactStateEvent(cInfo));
                            // AutoRecording holds either "*" for every agent, or a comma-separated
                            // list of accounts that the test below matches.
                            string recordAllConversations = m_Settings["AutoRecording"];
                            // A supervisor's contact becomes type "L" (listening). For anyone
                            // else, the dispatcher's @@IsRecording value is copied; if that read
                            // fails, IsRecording keeps its current value.
                            if ((agent.ActiveRole & ClientRoles.Supervisor) != 0)
                            {
                                cInfo.ContactType = "L";            // Spying/Monitoring/Listening
                            }
                            else
                            {
                                try
                                {
                                    var recordvf = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, cInfo.Id, "@@IsRecording");
                                    if (recordvf != null)
                                        cInfo.IsRecording = (bool)recordvf;
                                }
                                catch { }
                            }
                            // Listening contacts are never auto-recorded, whatever AutoRecording
                            // says.
                            if ((cInfo.ContactType != "L") && (!string.IsNullOrEmpty(recordAllConversations)))
                            {
                                // Spaces are removed and the list is wrapped in commas so that
                                // only whole accounts match. Example: "ann, bob" becomes
                                // ",ann,bob,". Account "bob" finds ",bob,", but account "bo" does
                                // not find ",bo,".
                                if ((recordAllConversations == "*") || ((@"," + recordAllConversations.Replace(@" ", @"") + @",").IndexOf(@"," + agent.Account + @",") >= 0))
                                {
                                    m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, agent.AgentID, "@@DoStartRecording", cInfo.Id);
                                }
                            }
                        }
                        // Only one voice contact is treated as live at a time. Every other voice
                        // contact of the agent that is not yet on hold is marked held, and its
                        // state event is queued.
                        foreach (ContactInfo other in agent.Contacts)
                        {
                            if (!other.Id.Equals(cInfo.Id) && other.Media == 'V' && !other.OnHold)
                            {
                                other.OnHold = true;
                                session.AddEvent(new ContactStateEvent(other));
                            }
                        }
                        // Initiation happens once per contact: the dispatcher item is locked and
                        // @@ContactInitiated is triggered with the contact id and its script.
                        if (!cInfo.Initiated)
                        {
                            cInfo.Initiated = true;
                            m_Dispatcher.LockItem(DispatcherItemTypes.Contact, cInfo.Id);
                            m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, agent.AgentID, "@@ContactInitiated", new object[] { cInfo.Id, cInfo.Script });
                        }
                        // On the first connection only, other identified sessions are checked for
                        // supervisors who target this agent. The lock on m_IdentifiedSessions is
                        // held while the triggers are sent.
                        if (!cInfo.WasConnected)    // Contact not connected before
                        {
                            cInfo.WasConnected = true;
                            lock (m_IdentifiedSessions)
                            {
                                foreach (IHttpSession iSession in m_IdentifiedSessions.Values)
                                {
                                    if (iSession.SessionID == session.SessionID) continue;
                                    if (!iSession.ContainsKey("agent")) continue;

                                    AgentStateMachine supervisorState = iSession["agent"] as AgentStateMachine;

                                    // Listening starts only when this agent is the supervisor's
                                    // listen target and the supervisor is not listening yet, so a
                                    // listen already running is not restarted.
                                    if ((supervisorState.SupervisionVoiceListenTarget != null) && (supervisorState.SupervisionVoiceListenTarget == agent.AgentID) && (!supervisorState.SupervisionVoiceListening))
                                    {
                                        m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, supervisorState.AgentID, "@@VoiceListeningStart", agent.AgentID);
                                    }
                                    // Supervisors who have this agent among their record targets
                                    // start recording this contact.
                                    if (supervisorState.SupervisionVoiceRecordTargets.Contains(agent.AgentID))
                                    {
                                        m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, supervisorState.AgentID, "@@DoStartRecording", cInfo.Id);
                                    }
                                }
                            }
                        }
                        cInfo.RealContact = true;
                    }
                    // The call actions below depend on the contact, so they are set only when the
                    // contact was identified.
                    if (cInfo != null)
                    {
                        if (cInfo.OnHold)
                        {
                            cInfo.OnHold = false;
                            session.AddEvent(new ContactStateEvent(cInfo));
                        }
                        // A conference disables hold, retrieve, conference, spy and forward. New
                        // call is allowed only by AllowConsultInConference, or when there is no
                        // conference, no consulter and no consultation running.
                        EnableAction(session, CommandCodes.VoiceNewCall, agent.AllowConsultInConference || (!cInfo.IsConference && cInfo.ConsultedBy == null && !cInfo.IsConsulting));
                        EnableAction(session, CommandCodes.VoiceHold, (!cInfo.IsConference));
                        EnableAction(session, CommandCodes.VoiceRetrieve, (!cInfo.IsConference));
                        EnableAction(session, CommandCodes.VoiceTransfer, true);
                        EnableAction(session, CommandCodes.VoiceConference, (!cInfo.IsConference));
                        EnableAction(session, CommandCodes.ExternalSpy, (!cInfo.IsConference));
                        EnableAction(session, CommandCodes.VoiceForward, (!cInfo.IsConference));
                        EnableAction(session, CommandCodes.VoicemailListen, false);
                        EnableAction(session, CommandCodes.LastConversationListen, false);
                        EnableAction(session, CommandCodes.VoiceHangup, true);

                        if ((agent.Roles & ClientRoles.Supervisor) != ClientRoles.Supervisor)
                        {
                            // Non-supervisors get the record, forbid and suspend actions. Their
                            // enabled and feedback values come from the recording-rule helpers and
                            // the contact's RecordingForbidden mode.
                            EnableAction(session, CommandCodes.VoiceRecord, AgentRecordingAllowed(cInfo, agent), AgentRecordingFeedback(cInfo, agent));
                            EnableAction(session, CommandCodes.ForbidRecording, RecordingForbiddenAllowed(cInfo, agent), cInfo.RecordingForbidden == RecordingAuthorizationMode.Forbidden);
                            EnableAction(session, CommandCodes.SuspendRecording, RecordingSuspendedAllowed(cInfo, agent), cInfo.RecordingForbidden == RecordingAuthorizationMode.Suspended);
                        }
                    }

                    // Availability is refreshed for every channel, because a connected voice call
                    // can affect mail and chat as well.
                    SetAvailableVoice(session, agent, agent.AvailableVoice);
                    SetAvailableMail(session, agent, agent.AvailableMail);
                    SetAvailableChat(session, agent, agent.AvailableChat);

                    // Only V2 clients get these actions. A null AllowShowHistory means hidden. A
                    // null DisableManualQualification makes the negation null, so ?? gives true
                    // and qualification stays enabled; true gives disabled.
                    if (agent.IsV2 && cInfo != null) { 
                        EnableActionIfChanged(session, CommandCodes.ShowHistory, (cInfo.AllowShowHistory ?? false));
                        EnableActionIfChanged(session, CommandCodes.SetQualification, (!cInfo.DisableManualQualification ?? true));
                    }
                }
                finally
                {
                    session.ReleaseEvents();
                }
                // Supervisors are told only after the events are released, and only when the state
                // actually changed to 'C'.
                if (generateChange)
                {
                    NotifySelectingSups(agent, cInfo, SupNotificationType.VoiceListen | SupNotificationType.VoiceRecord);
                }
            }
        }
        
        /// <summary>
        /// Updates the voicemail and last-conversation listen actions when playback starts or
        /// stops. parameters must be an object[] holding an id, a file name and a playing bool. The
        /// file name is compared with the files of the agent's active contact.
        /// </summary>
        private void OnListeningRecording(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            IHttpSession session;
            AgentStateMachine agent;
            object[] parameter = parameters as object[];
            string eventId = parameter[0] as string;
            string fileName = parameter[1] as string;
            bool playing = (bool)parameter[2];
            IdentifyGenericEvent(itemId, out session, out agent);
            if (session != null && agent != null)
            {
                object[] values = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, agent.ActiveContactId, new[] { "@@Voicemail", "@@LastRecordingFile" });
                string voiceMail = values[0] as string;
                string lastAudioFile = values[1] as string;
                // Only the part before the first dot is kept, so "call1.wav" becomes "call1". That
                // is the form the incoming fileName is compared against.
                if (lastAudioFile != null) lastAudioFile = lastAudioFile.Split('.')[0];
                // While one file is playing, the other listen action is disabled. This means only
                // one playback control is usable at a time.
                if (voiceMail == fileName)
                {
                    EnableAction(session, CommandCodes.VoicemailListen, true, playing);
                    EnableAction(session, CommandCodes.LastConversationListen, (!string.IsNullOrEmpty(lastAudioFile)) && !playing);
                }
                else if (lastAudioFile == fileName)
                {
                    EnableAction(session, CommandCodes.LastConversationListen, true, playing);
                    EnableAction(session, CommandCodes.VoicemailListen, (!string.IsNullOrEmpty(agent.SelectedRecording) || !string.IsNullOrEmpty(voiceMail)) && !playing);
                }
                else
                {
                    // An unknown file is handled like voicemail playback, for example a recording
                    // the agent selected elsewhere.
                    EnableAction(session, CommandCodes.VoicemailListen, true, playing);
                    EnableAction(session, CommandCodes.LastConversationListen, (!string.IsNullOrEmpty(lastAudioFile)) && !playing);
                }
            }
        }

        /// <summary>
        /// Runs when a voice contact disconnects. It moves the contact to 'D', resets the call
        /// actions and recording flag, and starts or finishes wrap-up, all with the session's
        /// events locked. The blank media code is passed in place of 'V'.
        /// </summary>
        private void OnVoiceDisconnected(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            IHttpSession session;
            ContactInfo cInfo;
            AgentStateMachine agent;
            IdentifyContactEvent(itemId, parameters, ' ', out session, out agent, out cInfo);
            if (session != null && agent != null)
            {
                bool generateChange = false;
                session.LockEvents();
                try
                {
                    // With no matching contact, a pending offer for the agent is withdrawn; errors
                    // from that are ignored.
                    if (cInfo == null && agent.OfferedContact != null)
                    {
                        try { SendContactWithdrawn(agent, session); }
                        catch { }
                    }
                    if (cInfo != null)
                    {
                        // A preview contact that never connected is only logged. It keeps its
                        // state, so it does not enter disconnected or wrap-up state here.
                        if (cInfo.IsPreview && !cInfo.WasConnected)
                        {
                            Monitoring.Log(string.Format("Preview call connection rejected (Agent:{0} {1} Extension:{2}", agent.Account, agent.AgentID, agent.Extension));
                        }
                        else
                        {
                            // The first disconnect sets 'D', clears the hold flag and stamps
                            // WrapupStarted. A repeat disconnect leaves these alone.
                            if (cInfo.State != 'D')
                            {
                                generateChange = true;
                                cInfo.State = 'D';
                                cInfo.OnHold = false;
                                cInfo.WrapupStarted = DateTime.Now;
                                session.AddEvent(new ContactStateEvent(cInfo));
                            }
                        }
                        // IsRecording is cleared for every disconnect of a known contact,
                        // including a rejected preview.
                        cInfo.IsRecording = false;
                        // The toolbar is rebuilt only when the disconnected contact is the active
                        // one, so a held contact hanging up leaves the live call's actions as they
                        // are.
                        if (cInfo.Id == agent.ActiveContactId)
                        {
                            // Example: a preview contact not in state 'P', with AutoRedial false
                            // and AllowConsultInConference false, disables new call. A non-preview
                            // contact with no consultation enables it.
                            EnableAction(session, CommandCodes.VoiceNewCall, agent.AllowConsultInConference || (((!cInfo.IsPreview || cInfo.State == 'P' || agent.AutoRedial) && !cInfo.IsConsulting) && cInfo.ConsultedBy == null));
                            EnableAction(session, CommandCodes.VoiceHold, false);
                            EnableAction(session, CommandCodes.VoiceRetrieve, false);
                            EnableAction(session, CommandCodes.VoiceTransfer, false);
                            EnableAction(session, CommandCodes.VoiceConference, false);
                            EnableAction(session, CommandCodes.ExternalSpy, false);
                            EnableAction(session, CommandCodes.VoiceForward, false);

                            // After the call, listening is offered if a voicemail or a recording
                            // selected by the agent exists. Last conversation is offered if a last
                            // recording file exists. Neither starts out as playing.
                            object[] values = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, cInfo.Id, new[] { "@@Voicemail", "@@LastRecordingFile" });
                            string voiceMail = values[0] as string;
                            string lastAudioFile = values[1] as string;

                            EnableAction(session, CommandCodes.VoicemailListen, (!string.IsNullOrEmpty(agent.SelectedRecording)) || (!string.IsNullOrEmpty(voiceMail)), false);
                            EnableAction(session, CommandCodes.LastConversationListen, (!string.IsNullOrEmpty(lastAudioFile)), false);
                            
                            EnableAction(session, CommandCodes.VoiceHangup, false);

                            if ((agent.Roles & ClientRoles.Supervisor) != ClientRoles.Supervisor)
                            {
                                EnableAction(session, CommandCodes.VoiceRecord, false, false);

                                EnableAction(session, CommandCodes.ForbidRecording, RecordingForbiddenAllowed(cInfo, agent), cInfo.RecordingForbidden == RecordingAuthorizationMode.Forbidden);
                                EnableAction(session, CommandCodes.SuspendRecording, RecordingSuspendedAllowed(cInfo, agent), cInfo.RecordingForbidden == RecordingAuthorizationMode.Suspended);
                            }
                        }
                    }
                    SetAvailableVoice(session, agent, agent.AvailableVoice);
                    if (cInfo != null)
                    {
                        // Wrap-up must be handled or not? if delay=0 & channel timeout=0 then NO
                        bool isWrapup, wasConnected, isVoice;
                        PostWrapupOption voicePostWrapupOption;
                        // A null delay means no wrap-up is handled, for example when both the
                        // delay and the channel timeout are 0 (see the comment above).
                        int? delay = ComputeWrapupTime(agent, cInfo, out isWrapup, out wasConnected, out isVoice, out voicePostWrapupOption);

                        // Any pending wrap-up close is cancelled before a new one is scheduled or
                        // run.
                        HandleWrapupCloseCancel(session);
                        if (delay != null)
                        {
                            // The delay is in milliseconds; the progress bar and SetProgressStart
                            // show whole seconds. Example: 5000 ms shows 5 sec with Extend
                            // available for voice. A delay of 200 ms or less closes wrap-up right
                            // away through HandleWrapupClose.
                            if (delay > 200)
                            {
                                EnableActionIfChanged(session, CommandCodes.Extend, isVoice);
                                session.AddEvent(new AgentProgressEvent(CommandCodes.Extend.ToString(), "Wrapup is ending", 0, (int)(delay.Value / 1000.0), "sec"));
                                cInfo.SetProgressStart("Wrapup is ending", (int)(delay.Value / 1000.0), "sec", isVoice);        // Used by Chat channel to decide about Autorefresh mode
                                WrapupClose(session, cInfo, isWrapup, wasConnected, delay.Value, voicePostWrapupOption);
                            }
                            else
                            {
                                // The flag is set before HandleWrapupClose runs, and the arguments
                                // are packed into an object array.
                                agent.DelayedWrapupClose = true;
                                HandleWrapupClose(new object[]{ session, cInfo, isWrapup, wasConnected, voicePostWrapupOption });
                            }
                        }
                    }
                }
                finally
                {
                    session.ReleaseEvents();
                }
                // Supervisors are told after the events are released, only when the state really
                // became 'D'.
                if (generateChange)
                {
                    NotifySelectingSups(agent, cInfo, SupNotificationType.VoiceListen | SupNotificationType.VoiceRecord);
                }
                // Errors from the client-state event are logged here, so they do not reach the
                // dispatcher.
                try
                {
                    GenerateClientStateEvent(session, agent);
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.ToString(), "ClientApp");
                }
            }
        }

        /// <summary>
        /// Refreshes the listen, record and view-screen enable states for every supervisor whose
        /// selected agent is SpiedState. Which ones are refreshed depends on the flags in
        /// notificationType. It returns at once when no supervisor is selecting this agent.
        /// </summary>
        private void NotifySelectingSups(AgentStateMachine SpiedState, ContactInfo cInfo, SupNotificationType notificationType)
        {
            if (SpiedState.SupervisorsSelecting > 0)
            {
                IHttpSession[] sessions;
                lock (m_IdentifiedSessions)
                {
                    // The session values are copied under the lock, so the slower enable-state
                    // updates run without blocking other handlers.
                    sessions = new IHttpSession[m_IdentifiedSessions.Count];
                    m_IdentifiedSessions.Values.CopyTo(sessions, 0);
                }
                foreach (IHttpSession supSession in sessions)
                {
                    try
                    {
                        if (supSession != null && supSession.ContainsKey("agent"))
                        {
                            AgentStateMachine supState = supSession["agent"] as AgentStateMachine;
                            if (supState.SupervisionSelectedAgentId == SpiedState.AgentID)
                            {
                                if ((notificationType & SupNotificationType.VoiceListen) == SupNotificationType.VoiceListen)
                                    HandleVoiceListenEnableState(supSession);
                                if ((notificationType & SupNotificationType.VoiceRecord) == SupNotificationType.VoiceRecord)
                                    HandleVoiceRecordEnableState(supSession);
                                if ((notificationType & SupNotificationType.ViewScreen) == SupNotificationType.ViewScreen)
                                    HandleViewScreenEnableState(supSession);
                            }
                        }
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Starts screen viewing. itemId is the supervisor, and parameters is the watched agent's
        /// id as a string. The agent's SupervisorsViewing counter goes up, and the supervisor's
        /// session is flagged as viewing.
        /// </summary>
        public void OnViewScreenStart(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            try
            {
                IHttpSession session, supSession;

                string agentId = parameters as string;

                Monitoring.Log(String.Format(@"@@ViewScreenStart handling (Supervisor={0})", itemId), "ClientApp");

                AgentStateMachine spiedState = null;

                lock (m_IdentifiedSessions)
                {
                    if (m_IdentifiedSessions.TryGetValue(agentId, out supSession) && supSession != null && supSession.ContainsKey("agent"))
                    {
                        spiedState = supSession["agent"] as AgentStateMachine;
                    }
                    m_IdentifiedSessions.TryGetValue(itemId, out session);
                }

                if (spiedState != null)
                {
                    // The counter is public state shared across threads, so it is changed with
                    // Interlocked instead of ++. OnViewScreenStop decrements it.
                    Interlocked.Increment(ref spiedState.SupervisorsViewing);
                    NotifySelectingSups(spiedState, null, SupNotificationType.ViewScreen);
                }
                // The supervisor's own enable state is refreshed after the flag is set, so the
                // view action reflects the session that just started.
                if (session != null && session.ContainsKey("agent"))
                {
                    AgentStateMachine supState = session["agent"] as AgentStateMachine;
                    if (supState != null)
                    {
                        supState.SupervisionViewing = true;
                    }

                    HandleViewScreenEnableState(session);
                }
                else
                {
                    Monitoring.Log(String.Format(@"@@ViewScreenStart: could not retrieve Supervisor session", itemId), "ClientApp");
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), "ClientApp");
            }
        }

        public void OnViewScreenStop(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            try
            {
                String agentId = m_Dispatcher.GetItemData(itemType, itemId, @"@@ViewedAgent") as string;
                Monitoring.Log(String.Format(@"@@ViewScreenStop handling (Supervisor={0}, Agent={1})", itemId, agentId), "ClientApp");

                IHttpSession session, supSession;

                AgentStateMachine spiedState = null;

                lock (m_IdentifiedSessions)
                {
                    if (m_IdentifiedSessions.TryGetValue(agentId, out supSession) && supSession != null && supSession.ContainsKey("agent"))
                    {
                        spiedState = supSession["agent"] as AgentStateMachine;
                    }
                    m_IdentifiedSessions.TryGetValue(itemId, out session);
                }
                if (spiedState != null)
                {
                    // Matches the Interlocked.Increment in OnViewScreenStart, so viewers are
                    // counted per start and stop pair.
                    Interlocked.Decrement(ref spiedState.SupervisorsViewing);
                    NotifySelectingSups(spiedState, null, SupNotificationType.ViewScreen);
                }
                if (session != null && session.ContainsKey("agent"))
                {
                    AgentStateMachine supState = session["agent"] as AgentStateMachine;
                    if (supState != null)
                    {
                        supState.SupervisionViewing = false;
                    }

                    // This will force the session manager social monitor to redirect all requests (images) to relative directory 
                    //   since the folder name will be empty as well as the image file name, this will result into a directory redirect
                    session.AddEvent(new Watch(false, null, null)); 
                    HandleViewScreenEnableState(session);
                }
                else
                {
                    Monitoring.Log(String.Format(@"@@ViewScreenStop: could not retrieve Supervisor session", itemId), "ClientApp");
                }
                // The stop notice to the watched agent's session is queued outside the lock, using
                // the TryGetValue result from above.
                if (supSession != null)
                {
                    supSession.AddEvent(new ViewServerOperation(itemId, false, null, null));
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), "ClientApp");
            }
        }

        /// <summary>
        /// Starts voice monitoring. parameters must be an object[] with the watched agent's id at
        /// index 1. That agent's SupervisorsListening goes up, and the supervisor's session is
        /// marked as listening.
        /// </summary>
        public void OnMonitorStart(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            try
            {
                IHttpSession session, supSession;

                string agentId = ((object[])parameters)[1] as string;

                lock (m_IdentifiedSessions)
                {
                    if (m_IdentifiedSessions.TryGetValue(agentId, out supSession))
                    {
                        AgentStateMachine spiedState = supSession[@"agent"] as AgentStateMachine;
                        if (spiedState != null)
                        {
                            // Interlocked matches the decrement in OnMonitorEnd. Unlike screen
                            // viewing, selecting supervisors are not notified here.
                            Interlocked.Increment(ref spiedState.SupervisorsListening);
                        }
                    }
                    m_IdentifiedSessions.TryGetValue(itemId, out session);
                }
                if (session != null)
                {
                    AgentStateMachine supState = session[@"agent"] as AgentStateMachine;
                    if (supState != null)
                    {
                        supState.SupervisionVoiceListening = true;
                    }

                    HandleVoiceListenEnableState(session);
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), "ClientApp");
            }
        }

        public void OnMonitorEnd(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            try
            {
                String agentId = m_Dispatcher.GetItemData(itemType, itemId, @"@@MonitoredAgent") as String;

                if (String.IsNullOrEmpty(agentId)) 
                    return;

                IHttpSession session;

                lock (m_IdentifiedSessions)
                {
                    IHttpSession supSession;
                    if (m_IdentifiedSessions.TryGetValue(agentId, out supSession))
                    {
                        AgentStateMachine spiedState = supSession[@"agent"] as AgentStateMachine;
                        if (spiedState != null)
                        {
                            Interlocked.Decrement(ref spiedState.SupervisorsListening);
                        }
                    }
                    m_IdentifiedSessions.TryGetValue(itemId, out session);
                }
                if (session != null)
                {
                    AgentStateMachine supState = session[@"agent"] as AgentStateMachine;
                    if (supState != null)
                    {
                        supState.SupervisionVoiceListening = false;
                    }

                    HandleVoiceListenEnableState(session);
                }

            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), "ClientApp");
            }
        }

        /// <summary>
        /// Turns voice listening off for the supervisor in itemId by running
        /// ProcessActionVoiceListen with an empty argument array. This happens while the sessions
        /// lock is held.
        /// </summary>
        public void OnDisableVoiceListen(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            try
            {
                lock (m_IdentifiedSessions)
                {
                    IHttpSession session;
                    if (m_IdentifiedSessions.TryGetValue(itemId, out session))
                    {
                        ProcessActionVoiceListen(session, null, new String[] { });
                    }
                }

            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), "ClientApp");
            }
        }

        /// <summary>
        /// itemId is a contact id. Each session whose agent holds that contact, for example several
        /// agents in a conference, gets IsRecording set, its record, forbid and suspend actions
        /// refreshed, and its selecting supervisors notified.
        /// </summary>
        public void OnRecordingStart(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            try
            {
                IHttpSession[] sessions;
                lock (m_IdentifiedSessions)
                {
                    // Working on a copy lets the per-session updates and supervisor notifications
                    // run without holding the lock. NotifySelectingSups takes that same lock
                    // again.
                    sessions = new IHttpSession[m_IdentifiedSessions.Count];
                    m_IdentifiedSessions.Values.CopyTo(sessions, 0);
                }

                foreach (IHttpSession session in sessions)
                {
                    AgentStateMachine agent = session["agent"] as AgentStateMachine;
                    ContactInfo cInfo = null;
                    if (agent != null && (cInfo = agent.Contacts.Find(itemId)) != null)
                    {
                        cInfo.IsRecording = true;
                        EnableAction(session, CommandCodes.VoiceRecord, AgentRecordingAllowed(cInfo, agent), AgentRecordingFeedback(cInfo, agent));
                        EnableAction(session, CommandCodes.ForbidRecording, RecordingForbiddenAllowed(cInfo, agent), cInfo.RecordingForbidden == RecordingAuthorizationMode.Forbidden);
                        EnableAction(session, CommandCodes.SuspendRecording, RecordingSuspendedAllowed(cInfo, agent), cInfo.RecordingForbidden == RecordingAuthorizationMode.Suspended);

                        NotifySelectingSups(agent, cInfo, SupNotificationType.VoiceRecord);
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), "ClientApp");
            }
        }
    }
}
