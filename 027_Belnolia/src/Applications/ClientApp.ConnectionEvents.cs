/*
 * Reacts to dispatcher notifications about contacts connecting and disconnecting (consulted voice,
 * mail and chat), a recording stopping, an agent's media availability changing and a supervision
 * item being removed. Each contact handler first resolves the session, agent and contact through
 * IdentifyContactEvent and ignores the event when there is no session or agent. It then changes
 * the contact's state character, posting a ContactStateEvent only when the state really changes,
 * and enables or disables the session's command actions. Disconnect handlers go on to wrapup
 * handling, either a timed WrapupClose or an immediate HandleWrapupClose with DelayedWrapupClose
 * set. The shared collections m_IdentifiedSessions, m_SupEventsList and m_SupInfoCache are only
 * touched under a lock on themselves.
 */
namespace Belnolia.Applications
{
    using ZalriRex;
    using ZalriRex.Admin;
    using ZalriRex.ApplicationServer;
    using ZalriRex.Dispatcher;
    using Microsoft.JScript;
    using Belnolia.Client;
    using Belnolia.Client.Dispatcher;
    using Belnolia.Client.Voice.Dialer;
    using Belnolia.Common;
    using Belnolia.Core.Common;
    using Belnolia.Engines.Voice.Dialer;
    using Belnolia.Voice.Dialer.POCO;
    using Belnolia.Voice.Dialer.POCO.Admin;
    using Belnolia.Voice.Dialer.Value;
    using BelnoliaClient;
    using BelnoliaClient.Common;
    using BelnoliaClient.Configuration;
    using BelnoliaClient.Contact.DA;
    using BelnoliaClient.DataAccess;
    using BelnoliaClient.DataAccess.Admin;
    using BelnoliaClient.Dispatcher.Types;
    using BelnoliaClient.DispatcherController;
    using BelnoliaClient.Marshal;
    using BelnoliaClient.Reporting.DA;
    using BelnoliaClient.Tree;
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Configuration.Install;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Net.Mail;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Permissions;
    using System.Timers;
    using System.Web;
    using System.Xml.Serialization;

    public partial class ClientApp : ClientBaseApplication, Belnolia.Applications.AgentExtensions.IAgentExtensionRegistrar
    {
        /// <summary>
        ///     One of the dispatcher items has changed state
        /// </summary>
        /// <param name="itemType">Type of item changed</param>
        /// <param name="itemId">Id of the item changed</param>
        /// <param name="triggerId">Trigger that caused the change</param>
        /// <param name="parameters">Parameter(s) passed to the trigger</param>
        public void OnRecordingStop(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            // Any exception from the snapshot or from the action updates is logged under
            // "ClientApp" and is not passed back to the dispatcher.
            try
            {
                IHttpSession[] arr;
                // The sessions are copied into an array under the lock, so the loop below runs
                // without holding m_IdentifiedSessions while it calls EnableAction and
                // NotifySelectingSups.
                lock (m_IdentifiedSessions)
                {
                    arr = new IHttpSession[m_IdentifiedSessions.Count];
                    m_IdentifiedSessions.Values.CopyTo(arr, 0);
                }

                // Every session whose agent holds the contact is updated, not just the first one
                // found.
                foreach (IHttpSession session in arr)
                {
                    // A missing "agent" entry, or one of another type, gives null through the
                    // as-cast, and that session is skipped.
                    AgentStateMachine agent = session["agent"] as AgentStateMachine;
                    ContactInfo call;
                    if (agent != null && (call = agent.Contacts.Find(itemId)) != null)
                    {
                        // The flag is cleared before the recording actions are recomputed, so the
                        // helpers below see the contact as no longer recording.
                        call.IsRecording = false;
                        this.EnableAction(session, CommandCodes.VoiceRecord, this.AgentRecordingAllowed(call, agent), this.AgentRecordingFeedback(call, agent));
                        // The last argument is true exactly when the contact's mode is forbidden;
                        // the suspend line below does the same for the suspended mode.
                        this.EnableAction(session, CommandCodes.ForbidRecording, RecordingForbiddenAllowed(call, agent), call.RecordingForbidden == RecordingAuthorizationMode.forbidden);
                        this.EnableAction(session, CommandCodes.SuspendRecording, RecordingSuspendedAllowed(call, agent), call.RecordingForbidden == RecordingAuthorizationMode.suspended);
                        // Supervisors are notified with only the VoiceRecord flag, since only the
                        // recording state has changed here.
                        this.NotifySelectingSups(agent, call, SupNotificationType.VoiceRecord);
                    }
                }
            }
            catch (Exception ex)
            {
                BaseApplication.Monitoring.Log(ex.ToString(), "ClientApp");
            }
        }

        /// <summary>
        ///     One of the dispatcher items has changed state
        /// </summary>
        /// <param name="itemType">Type of item changed</param>
        /// <param name="itemId">Id of the item changed</param>
        /// <param name="triggerId">Trigger that caused the change</param>
        /// <param name="parameters">Parameter(s) passed to the trigger</param>
        private void OnConsultedAlerting(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            IHttpSession session;
            AgentStateMachine agent;
            ContactInfo call;

            // The flag defaults to false. A missing setting or a value bool.TryParse rejects, such
            // as "1" or "yes", also leaves it false, while "True" or "true" set it.
            bool popupOnConnection = false;
            if (Settings["popupOnConnection"] != null)
            {
                if (!bool.TryParse(Settings["popupOnConnection"], out popupOnConnection))
                    popupOnConnection = false;
            }
            // With popups on connection enabled, a space is passed as the media character in place
            // of 'V'.
            IdentifyContactEvent(itemId, parameters, (popupOnConnection) ? ' ' : 'V', out session, out agent, out call);
            if (session != null && agent != null)
            {
                if (call != null)
                {
                    // ConsultedBy records the consulting agent; OnConsultedVoiceDisconnected
                    // clears it again.
                    call.ConsultedBy = agent.AgentID;
                    ReadContactData(agent, call, session);
                    // The guard keeps a repeated alerting notification from posting a second
                    // ContactStateEvent.
                    if (call.State != 'A')
                    {
                        call.State = 'A';
                        session.AddEvent(new ContactStateEvent(call));
                    }

                    // The contact is not treated as real while it is only ringing;
                    // OnConsultedVoiceConnected sets RealContact to true.
                    call.RealContact = false;
                }

                // While the consulted call rings, every voice action in this list except hangup is
                // turned off, whether or not a contact was found.
                this.EnableAction(session, CommandCodes.VoiceNewCall, false);
                this.EnableAction(session, CommandCodes.VoiceHold, false);
                this.EnableAction(session, CommandCodes.VoiceRetrieve, false);
                this.EnableAction(session, CommandCodes.VoiceTransfer, false);
                this.EnableAction(session, CommandCodes.VoiceConference, false);
                this.EnableAction(session, CommandCodes.ExternalSpy, false);
                this.EnableAction(session, CommandCodes.VoiceForward, false);
                this.EnableAction(session, CommandCodes.VoicemailListen, false);
                this.EnableAction(session, CommandCodes.LastConversationListen, false);
                this.EnableAction(session, CommandCodes.VoiceHangup, true);

                // For non-supervisors, recording is disabled and shown as off during alerting, and
                // the forbid and suspend toggles mirror the contact's mode. Supervisors keep
                // whatever recording action states they already had.
                if ((agent.Roles & ClientRoles.Supervisor) != ClientRoles.Supervisor && call != null)
                {
                    this.EnableAction(session, CommandCodes.VoiceRecord, false, false);
                    this.EnableAction(session, CommandCodes.ForbidRecording, RecordingForbiddenAllowed(call, agent), call.RecordingForbidden == RecordingAuthorizationMode.forbidden);
                    this.EnableAction(session, CommandCodes.SuspendRecording, RecordingSuspendedAllowed(call, agent), call.RecordingForbidden == RecordingAuthorizationMode.suspended);
                }

                // The agent's own current voice availability is passed back in, so the session is
                // refreshed without changing the value.
                SetAvailableVoice(session, agent, agent.AvailableVoice);
            }
        }

        /// <summary>
        /// Handles a consulted voice contact becoming connected. It moves the contact to state 'C',
        /// puts the agent's other voice contacts on hold, starts automatic and supervisor
        /// recording, starts supervisor listening, and sets the voice actions. All session events
        /// are batched between LockEvents and ReleaseEvents, and supervisors are notified only
        /// after the batch is released.
        /// </summary>
        private void OnConsultedVoiceConnected(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            IHttpSession session;
            AgentStateMachine agent;
            ContactInfo call;

            // Unlike the alerting handler, the media character here is always 'V'.
            IdentifyContactEvent(itemId, parameters, 'V', out session, out agent, out call);
            if (session != null && agent != null)
            {
                // This becomes true only on the transition into state 'C'. It is acted on after
                // ReleaseEvents, so the supervisor notification happens outside the locked event
                // batch.
                var notifySups = false;
                // It is paired with ReleaseEvents in the finally block, so the session's event
                // lock is released even if a step below throws.
                session.LockEvents();
                try
                {
                    if (call != null)
                    {
                        call.ConsultedBy = agent.AgentID;
                        ReadContactData(agent, call, session);
                        // System data is updated for inbound contacts ("I") and for contacts in
                        // search mode.
                        if (call.Direction == "I" || call.IsSearchMode)
                            UpdateContactSystemData(agent, call);
                        if (call.State != 'C')
                        {
                            call.State = 'C';
                            notifySups = true;

                            session.AddEvent(new ContactStateEvent(call));

                            // AutoRecording is either "*" for every agent or a comma-separated
                            // list of accounts. For example, "a1, b2" becomes ",a1,b2," after
                            // spaces are removed and is searched for ",b2,", so account b2 matches
                            // while "b" does not.
                            var record = this.m_Settings["AutoRecording"];
                            try
                            {
                                // The dispatcher's recording flag overrides the local one. Any
                                // failure, including a non-bool value failing the cast, is
                                // swallowed, and a null result leaves IsRecording unchanged.
                                var recData = this.m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, call.Id, "@@IsRecording");
                                if (recData != null)
                                    call.IsRecording = (bool)recData;
                            }
                            catch
                            {
                            }

                            if (!string.IsNullOrEmpty(record))
                            {
                                if (record == "*" || ("," + record.Replace(" ", "") + ",").IndexOf("," + agent.Account + ",") >= 0)
                                {
                                    // Automatic recording is started by triggering
                                    // "@@DoStartRecording" on the agent's client item with the
                                    // contact id. This happens only on the first move into state
                                    // 'C'.
                                    m_Dispatcher.TriggerItem(DispatcherItemTypes.Client, agent.AgentID, "@@DoStartRecording", call.Id);
                                }
                            }
                        }

                        // Every other voice contact of this agent that is not already on hold is
                        // marked OnHold locally and reported with a state event. Mail and chat
                        // contacts are left alone, and no dispatcher call is made here.
                        foreach (ContactInfo otherCall in agent.Contacts)
                            if (!otherCall.Id.Equals(call.Id) && otherCall.Media == 'V' && !otherCall.OnHold)
                            {
                                otherCall.OnHold = true;
                                session.AddEvent(new ContactStateEvent(otherCall));
                            }

                        // Initiated makes the dispatcher lock and the "@@ContactInitiated" trigger
                        // happen once per contact. The trigger is skipped when the contact has no
                        // script, unlike the mail handler.
                        if (!call.Initiated)
                        {
                            call.Initiated = true;
                            m_Dispatcher.LockItem(DispatcherItemTypes.Contact, call.Id);
                            if (!string.IsNullOrEmpty(call.Script))
                            {
                                m_Dispatcher.TriggerItem(DispatcherItemTypes.Client, agent.AgentID, "@@ContactInitiated", new object[] { call.Id, call.Script });
                            }
                        }

                        // For each agent supervising this one, check if supervision must "dial in"

                        if (!call.WasConnected)
                        {
                            // WasConnected makes the supervisor dial-in below happen once per
                            // contact. OnConsultedVoiceDisconnected also reads it to tell a
                            // rejected preview call from a real one.
                            call.WasConnected = true;
                            // Here the live dictionary is iterated while the lock is held, so the
                            // dispatcher triggers below run inside the lock.
                            lock (m_IdentifiedSessions)
                            {
                                foreach (IHttpSession s in m_IdentifiedSessions.Values)
                                {
                                    // The agent's own session is skipped, as are sessions without
                                    // an "agent" entry.
                                    if (s.SessionID != session.SessionID && s.ContainsKey("agent"))
                                    {
                                        var supState = s["agent"] as AgentStateMachine;

                                        // Listening is started only for a supervisor whose listen
                                        // target is this agent and who is not already listening.
                                        if (supState.SupervisionVoiceListenTarget != null && supState.SupervisionVoiceListenTarget == agent.AgentID && !supState.SupervisionVoiceListening)
                                        {
                                            m_Dispatcher.TriggerItem(DispatcherItemTypes.Client, supState.AgentID, "@@VoiceListeningStart", agent.AgentID);
                                        }

                                        // A supervisor who has this agent among its record targets
                                        // starts recording on this contact.
                                        if (supState.SupervisionVoiceRecordTargets.Contains(agent.AgentID))
                                        {
                                            m_Dispatcher.TriggerItem(DispatcherItemTypes.Client, supState.AgentID, "@@DoStartRecording", call.Id);
                                        }
                                    }
                                }
                            }
                        }

                        // Once connected, the contact counts as real, which reverses the false set
                        // while alerting.
                        call.RealContact = true;
                    }

                    // These are the same voice action settings as during alerting; only hangup
                    // stays enabled.
                    this.EnableAction(session, CommandCodes.VoiceNewCall, false);
                    this.EnableAction(session, CommandCodes.VoiceHold, false);
                    this.EnableAction(session, CommandCodes.VoiceRetrieve, false);
                    this.EnableAction(session, CommandCodes.VoiceTransfer, false);
                    this.EnableAction(session, CommandCodes.VoiceConference, false);
                    this.EnableAction(session, CommandCodes.ExternalSpy, false);
                    this.EnableAction(session, CommandCodes.VoiceForward, false);
                    this.EnableAction(session, CommandCodes.VoicemailListen, false);
                    this.EnableAction(session, CommandCodes.LastConversationListen, false);
                    this.EnableAction(session, CommandCodes.VoiceHangup, true);

                    // Unlike alerting, the record action now follows AgentRecordingAllowed and
                    // AgentRecordingFeedback for non-supervisors.
                    if ((agent.Roles & ClientRoles.Supervisor) != ClientRoles.Supervisor && call != null)
                    {
                        this.EnableAction(session, CommandCodes.VoiceRecord, this.AgentRecordingAllowed(call, agent), this.AgentRecordingFeedback(call, agent));
                        this.EnableAction(session, CommandCodes.ForbidRecording, RecordingForbiddenAllowed(call, agent), call.RecordingForbidden == RecordingAuthorizationMode.forbidden);
                        this.EnableAction(session, CommandCodes.SuspendRecording, RecordingSuspendedAllowed(call, agent), call.RecordingForbidden == RecordingAuthorizationMode.suspended);
                    }

                    // All three media availabilities are re-applied after a voice contact
                    // connects, as the mail and chat connect handlers also do.
                    SetAvailableVoice(session, agent, agent.AvailableVoice);
                    SetAvailableMail(session, agent, agent.AvailableMail);
                    SetAvailableChat(session, agent, agent.AvailableChat);
                }
                finally
                {
                    session.ReleaseEvents();
                }

                // This runs outside the event batch and only when the state changed to 'C' in this
                // call. The call is non-null whenever this is true.
                if (notifySups)
                {
                    NotifySelectingSups(agent, call, SupNotificationType.VoiceListen | SupNotificationType.VoiceRecord);
                }
            }
        }

        /// <summary>
        /// Handles a consulted voice contact disconnecting. It clears consultation and recording
        /// flags, moves the contact to state 'D' unless it was a preview call that never connected,
        /// resets the actions for the agent's active contact, and starts wrapup closing with fixed
        /// options.
        /// </summary>
        private void OnConsultedVoiceDisconnected(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            IHttpSession session;
            AgentStateMachine agent;
            ContactInfo call;
            IdentifyContactEvent(itemId, parameters, ' ', out session, out agent, out call);
            if (session != null && agent != null)
            {
                bool bNotifySups = false;
                session.LockEvents();
                try
                {
                    if (call != null)
                    {
                        // The consultation link set on alerting and connection is cleared.
                        call.ConsultedBy = null;

                        // A preview call that never reached connection is only logged, and its
                        // state is left as it was, so no supervisor notification follows.
                        if (call.IsPreview && !call.WasConnected)
                        {
                            BaseApplication.Monitoring.Log($"Preview call connection rejected (Agent:{agent.Account} {agent.AgentID} Extension:{agent.Extension}");
                        }
                        else
                        {
                            // On the first move to 'D', the contact leaves hold and WrapupStarted
                            // records the start of wrapup.
                            if (call.State != 'D')
                            {
                                bNotifySups = true;
                                call.State = 'D';
                                call.OnHold = false;
                                call.WrapupStarted = DateTime.Now;
                                session.AddEvent(new ContactStateEvent(call));
                            }
                        }

                        // Recording is marked stopped whichever branch ran above.
                        call.IsRecording = false;

                        // The actions are reset only when the disconnected contact is the agent's
                        // active one; otherwise another contact's buttons are left untouched.
                        if (call.Id == agent.ActiveContactId)
                        {
                            // New call is allowed if consulting in conference is permitted, or if
                            // the contact is not in consultation and is non-preview, in state 'P',
                            // or the agent auto-redials. For example, a rejected preview left in
                            // 'P' and not consulting enables it, while a preview now in 'D' with
                            // auto-redial off does not.
                            this.EnableAction(session, CommandCodes.VoiceNewCall, agent.AllowConsultInConference || ((!call.IsPreview || call.State == 'P' || agent.AutoRedial) && !call.IsConsulting));
                            this.EnableAction(session, CommandCodes.VoiceHold, false);
                            this.EnableAction(session, CommandCodes.VoiceRetrieve, false);
                            this.EnableAction(session, CommandCodes.VoiceTransfer, false);
                            this.EnableAction(session, CommandCodes.VoiceConference, false);
                            this.EnableAction(session, CommandCodes.ExternalSpy, false);
                            this.EnableAction(session, CommandCodes.VoiceForward, false);

                            // Supervisors keep their hangup action after the disconnect.
                            if ((agent.Roles & ClientRoles.Supervisor) != ClientRoles.Supervisor)
                                this.EnableAction(session, CommandCodes.VoiceHangup, false);
                            this.EnableAction(session, CommandCodes.VoiceRecord, false, false);
                            this.EnableAction(session, CommandCodes.ForbidRecording, RecordingForbiddenAllowed(call, agent), call.RecordingForbidden == RecordingAuthorizationMode.forbidden);
                            this.EnableAction(session, CommandCodes.SuspendRecording, RecordingSuspendedAllowed(call, agent), call.RecordingForbidden == RecordingAuthorizationMode.suspended);

                            // Voicemail recording test
                            var props = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, call.Id, "@@Voicemail", "@@LastRecordingFile");
                            // The returned array follows the order of the requested keys. A value
                            // that is not a string becomes null and counts as absent.
                            var voicemail = props[0] as string;
                            var lastRec = props[1] as string;
                            // Voicemail listening is enabled when the agent has a selected
                            // recording or the contact has a voicemail.
                            this.EnableAction(session, CommandCodes.VoicemailListen, !string.IsNullOrEmpty(agent.SelectedRecording) || !string.IsNullOrEmpty(voicemail));
                            this.EnableAction(session, CommandCodes.LastConversationListen, !string.IsNullOrEmpty(lastRec));
                        }
                    }

                    SetAvailableVoice(session, agent, agent.AvailableVoice);

                    // We should start the wrapups closing stuff after connections stuff is terminated
                    if (call != null)
                    {
                        // Any pending wrapup close is cancelled before a new one is started. The
                        // object array's order (session, contact, stay connected, auto accept,
                        // mode) matches the mail and chat handlers. Here stay connected is fixed
                        // at true, auto accept at false, and the mode at Auto, without
                        // ComputeWrapupTime.
                        HandleWrapupCloseCancel(session);
                        agent.DelayedWrapupClose = true;

                        PostWrapupOption wrapupMode = PostWrapupOption.Auto;

                        this.HandleWrapupClose(new object[] { session, call, true, false, wrapupMode });
                    }
                }
                finally
                {
                    // The events are released before supervisors are notified below.
                    session.ReleaseEvents();
                }

                if (bNotifySups)
                {
                    NotifySelectingSups(agent, call, SupNotificationType.VoiceListen | SupNotificationType.VoiceRecord);
                }
            }
        }

        /// <summary>
        /// Handles a mail contact becoming connected. It marks the agent as the active handler,
        /// moves the contact to 'C', initiates it once, and enables the mail actions and the V2
        /// history and qualification actions.
        /// </summary>
        private void OnMailConnected(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            IHttpSession session;
            AgentStateMachine agent;
            ContactInfo call;

            IdentifyContactEvent(itemId, parameters, 'M', out session, out agent, out call);
            if (session != null && agent != null)
            {
                if (call != null)
                {
                    // This runs before the contact data is read, so the active agent is recorded
                    // first.
                    this.SetActiveAgentAndCheckQualifActionState(call.Id, agent.AgentID);
                    ReadContactData(agent, call, session);
                    // Only inbound mail gets its system data updated; search mode is not checked
                    // here, unlike voice.
                    if (call.Direction == "I")
                        UpdateContactSystemData(agent, call);
                    if (call.State != 'C')
                    {
                        call.State = 'C';
                        session.AddEvent(new ContactStateEvent(call));
                    }
                    // Initiated makes the lock and the "@@ContactInitiated" trigger happen once
                    // per contact. Unlike voice, the trigger fires even when Script is empty.
                    if (!call.Initiated)
                    {
                        call.Initiated = true;
                        m_Dispatcher.LockItem(DispatcherItemTypes.Contact, call.Id);
                        m_Dispatcher.TriggerItem(DispatcherItemTypes.Client, agent.AgentID, "@@ContactInitiated", new object[] { call.Id, call.Script });
                    }
                    call.RealContact = true;
                }

                // Bit value 4 of ContentType disables both reply actions. For example, 5 or 6
                // disable them, while 3 leaves them enabled, and so does a missing contact.
                if (call != null && (call.ContentType & 4) == 4)
                {
                    this.EnableAction(session, CommandCodes.MailReply, false);
                    this.EnableAction(session, CommandCodes.MailReplySender, false);
                }
                else
                {
                    this.EnableAction(session, CommandCodes.MailReply, true);
                    this.EnableAction(session, CommandCodes.MailReplySender, true);
                }
                this.EnableAction(session, CommandCodes.MailForward, true);

                // For V2 agents, a null AllowShowHistory hides history, and a null
                // DisableManualQualification leaves qualification enabled.
                if (agent.IsV2 && call != null)
                {
                    EnableActionIfChanged(session, CommandCodes.ShowHistory, call.AllowShowHistory ?? false);
                    EnableActionIfChanged(session, CommandCodes.SetQualification, !(call.DisableManualQualification ?? false));
                }
                SetAvailableVoice(session, agent, agent.AvailableVoice);
                SetAvailableMail(session, agent, agent.AvailableMail);
                SetAvailableChat(session, agent, agent.AvailableChat);
            }
        }

        /// <summary>
        /// Handles a mail contact disconnecting. It moves the contact to 'D', disables the mail
        /// actions when it was the active contact, then computes wrapup time and closes wrapup
        /// either on a timer or at once.
        /// </summary>
        private void OnMailDisconnected(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            IHttpSession session;
            AgentStateMachine agent;
            ContactInfo call;

            IdentifyContactEvent(itemId, parameters, ' ', out session, out agent, out call);
            if (session != null && agent != null)
            {
                if (call != null)
                {
                    // Unlike the voice and chat handlers, OnHold is not reset here.
                    if (call.State != 'D')
                    {
                        call.State = 'D';
                        call.WrapupStarted = DateTime.Now;
                        session.AddEvent(new ContactStateEvent(call));
                    }

                    if (call.Id == agent.ActiveContactId)
                    {
                        this.EnableAction(session, CommandCodes.MailNewMail, false);
                        this.EnableAction(session, CommandCodes.MailReply, false);
                        this.EnableAction(session, CommandCodes.MailReplySender, false);
                        this.EnableAction(session, CommandCodes.MailForward, false);
                    }
                }

                SetAvailableMail(session, agent, agent.AvailableMail);

                if (call != null)
                {
                    bool stayConnected, autoAccept, isWrapUpAuto;
                    PostWrapupOption wrapupMode;
                    // When no time is returned (null), only the pending close is cancelled below
                    // and no new close is started.
                    int? wrapMs = this.ComputeWrapupTime(agent, call, out stayConnected, out autoAccept, out isWrapUpAuto, out wrapupMode);

                    HandleWrapupCloseCancel(session);

                    // We should start the wrapups closing stuff after event loop is terminated
                    if (wrapMs.HasValue && wrapMs.Value > 200)
                    {
                        // Extend is offered only when the wrapup is automatic.
                        EnableActionIfChanged(session, CommandCodes.Extend, isWrapUpAuto);
                        session.AddEvent(new AgentProgressEvent(CommandCodes.Extend.ToString(), "Wrapup is ending", 0, (int)(wrapMs.Value / 1000), "sec"));
                        // The contact keeps the same progress label, length and unit as the event
                        // just posted to the session.
                        call.SetProgressStart("Wrapup is ending", (int)(wrapMs.Value / 1000), "sec", isWrapUpAuto, null);
                        this.WrapupClose(session, call, stayConnected, autoAccept, wrapMs.Value, wrapupMode);
                    }
                    else if (wrapMs.HasValue)
                    {
                        agent.DelayedWrapupClose = true;
                        this.HandleWrapupClose(new object[] { session, call, stayConnected, autoAccept, wrapupMode });
                    }
                }
            }
        }

        private void OnChatConnected(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            IHttpSession session;
            AgentStateMachine agent;
            ContactInfo call;

            IdentifyContactEvent(itemId, parameters, 'C', out session, out agent, out call);
            if (session != null && agent != null)
            {
                if (call != null)
                {
                    this.SetActiveAgentAndCheckQualifActionState(call.Id, agent.AgentID);
                    ReadContactData(agent, call, session);
                    if (call.Direction == "I")
                        UpdateContactSystemData(agent, call);
                    if (call.State != 'C')
                    {
                        call.State = 'C';
                        session.AddEvent(new ContactStateEvent(call));
                        // The trigger fires on every move into state 'C', while the dispatcher
                        // lock below happens only once per contact.
                        m_Dispatcher.TriggerItem(DispatcherItemTypes.Client, agent.AgentID, "@@ContactInitiated", new object[] { call.Id, call.Script });
                    }
                    if (!call.Initiated)
                    {
                        call.Initiated = true;
                        m_Dispatcher.LockItem(DispatcherItemTypes.Contact, call.Id);
                    }

                    call.RealContact = true;
                }

                // The chat actions are enabled even when no contact was found.
                this.EnableAction(session, CommandCodes.ChatHangup, true);
                this.EnableAction(session, CommandCodes.ChatHold, true);
                this.EnableAction(session, CommandCodes.ChatRetrieve, true);
                this.EnableAction(session, CommandCodes.ChatForward, true);

                if (agent.IsV2 && call != null)
                {
                    EnableActionIfChanged(session, CommandCodes.ShowHistory, call.AllowShowHistory ?? false);
                    EnableActionIfChanged(session, CommandCodes.SetQualification, !(call.DisableManualQualification ?? false));
                }
                SetAvailableVoice(session, agent, agent.AvailableVoice);
                SetAvailableMail(session, agent, agent.AvailableMail);
                SetAvailableChat(session, agent, agent.AvailableChat);
            }
        }

        /// <summary>
        /// Handles a chat contact disconnecting. It moves the contact to 'D' and off hold, disables
        /// the chat actions for the active contact, and runs the same wrapup timing logic as mail.
        /// </summary>
        private void OnChatDisconnected(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            IHttpSession session;
            AgentStateMachine agent;
            ContactInfo call;

            IdentifyContactEvent(itemId, parameters, ' ', out session, out agent, out call);
            if (session != null && agent != null)
            {
                if (call != null)
                {
                    if (call.State != 'D')
                    {
                        call.State = 'D';
                        call.OnHold = false;
                        call.WrapupStarted = DateTime.Now;
                        session.AddEvent(new ContactStateEvent(call));
                    }
                }

                // The action reset is skipped when the contact is missing or is not the agent's
                // active contact.
                if (call != null && call.Id == agent.ActiveContactId)
                {
                    this.EnableAction(session, CommandCodes.ChatNewCall, false);
                    this.EnableAction(session, CommandCodes.ChatHangup, false);
                    this.EnableAction(session, CommandCodes.ChatHold, false);
                    this.EnableAction(session, CommandCodes.ChatRetrieve, false);
                    this.EnableAction(session, CommandCodes.ChatForward, false);
                }

                SetAvailableChat(session, agent, agent.AvailableChat);
                if (call != null)
                {
                    bool stayConnected, autoAccept, isWrapUpAuto;
                    PostWrapupOption wrapupMode;
                    // As for mail, a null time only cancels the pending close. More than 200 ms
                    // runs a timed close with a progress display, and anything else closes at
                    // once.
                    int? wrapMs = this.ComputeWrapupTime(agent, call, out stayConnected, out autoAccept, out isWrapUpAuto, out wrapupMode);

                    HandleWrapupCloseCancel(session);
                    // We should start the wrapups closing stuff after event loop is terminated
                    if (wrapMs.HasValue && wrapMs.Value > 200)
                    {
                        EnableActionIfChanged(session, CommandCodes.Extend, isWrapUpAuto);
                        session.AddEvent(new AgentProgressEvent(CommandCodes.Extend.ToString(), "Wrapup is ending", 0, (int)(wrapMs.Value / 1000), "sec"));
                        call.SetProgressStart("Wrapup is ending", (int)(wrapMs.Value / 1000), "sec", isWrapUpAuto, null);
                        this.WrapupClose(session, call, stayConnected, autoAccept, wrapMs.Value, wrapupMode);
                    }
                    else if (wrapMs.HasValue)
                    {
                        agent.DelayedWrapupClose = true;
                        this.HandleWrapupClose(new object[] { session, call, stayConnected, autoAccept, wrapupMode });
                    }
                }
            }
        }

        /// <summary>
        /// Applies per-media availability reported for an agent. Each media's reported value is
        /// forced to false when the agent cannot take more of that media. Only the media whose
        /// value actually changes are stored and have their wait action updated, and the overall
        /// state is set only if at least one changed.
        /// </summary>
        private void OnAgentAvailable(string agentId, IEnumerable<AgentMediaAvailability> availabilities)
        {
            IHttpSession session;
            AgentStateMachine agent;

            IdentifyGenericEvent(agentId, out session, out agent);

            if (session != null && agent != null)
            {
                // Here available means that at least one media changed. isAvail is the AND of
                // every entry's NoPause, not of Available, so an empty list leaves it true. For
                // example, voice NoPause true and chat false gives false.
                bool available = false, noPause, maxed;
                var isAvail = true;

                foreach (var available_ in availabilities)
                {
                    var thisAvail = available_.Available;
                    var thisNoPause = available_.NoPause;
                    // This is ANDed before the media type is checked, so entries of other media
                    // types still count toward isAvail.
                    isAvail &= thisNoPause;

                    if (available_.MediaType == ZalriRex.MediaType.Voice)
                    {
                        // When CanGetMoreVoice returns false, the reported availability is
                        // overridden to false. For example, Available true with CanGetMoreVoice
                        // false on an agent marked available changes it to false and disables
                        // WaitForCall.
                        maxed = this.CanGetMoreVoice(agent, out noPause);
                        if (!maxed)
                        {
                            thisAvail = false;
                        }

                        // Search mode is offered only when more voice is possible and the helper's
                        // noPause output is false.
                        this.EnableActionIfChanged(session, CommandCodes.SearchMode, maxed && !noPause);
                        if (thisAvail != agent.AvailableVoice)
                        {
                            available = true;
                            agent.AvailableVoice = thisAvail;
                            // WaitForCall is enabled when the agent is available or can take more,
                            // and its feedback shows the stored availability. The
                            // non-short-circuit | gives the same result as ||.
                            this.EnableAction(session, CommandCodes.WaitForCall, agent.AvailableVoice | maxed, agent.AvailableVoice);
                        }
                    }
                    else if (available_.MediaType == ZalriRex.MediaType.Email)
                    {
                        // Mail follows the same override and change check as voice, without a
                        // search mode action.
                        maxed = this.CanGetMoreMail(agent);
                        if (!maxed)
                        {
                            thisAvail = false;
                        }

                        if (thisAvail != agent.AvailableMail)
                        {
                            available = true;
                            agent.AvailableMail = thisAvail;
                            this.EnableAction(session, CommandCodes.WaitForMail, agent.AvailableMail | maxed, agent.AvailableMail);
                        }
                    }
                    else if (available_.MediaType == ZalriRex.MediaType.Chat)
                    {
                        // Chat follows the same override and change check as mail.
                        maxed = this.CanGetMoreChat(agent);
                        if (!maxed)
                        {
                            thisAvail = false;
                        }

                        if (thisAvail != agent.AvailableChat)
                        {
                            available = true;
                            agent.AvailableChat = thisAvail;
                            this.EnableAction(session, CommandCodes.WaitForChat, agent.AvailableChat | maxed, agent.AvailableChat);
                        }
                    }
                }

                // The overall state is set only when some media changed, using the combined
                // NoPause value.
                if (available)
                    this.SetAvailableState(session, agent, isAvail);
            }
            else
            {
                BaseApplication.Monitoring.Log("Invalid session and/or state", "OnAgentAvailable");
            }
        }

        /// <summary>
        /// Reacts to a supervision item being removed from the dispatcher. It queues a supervision
        /// loop item for it and drops its cached supervision info. Other item types are ignored.
        /// </summary>
        private void OnDispatcherItemRemoved(DispatcherItemTypes sourceItem, string sourceId)
        {
            if (sourceItem == DispatcherItemTypes.Supervision)
            {
                // Only ids with an underscore after the first character are handled. For example,
                // "a_b" gives index 1 and is handled, while "_b" (index 0) and ids without one
                // (-1) are ignored.
                if (sourceId.IndexOf('_') > 0)
                {
                    lock (m_SupEventsList)
                    {
                        // The item carries only the source id and is appended under the list's own
                        // lock.
                        m_SupEventsList.Add(new SupervisionLoopItem() { SourceId = sourceId });
                    }

                    // Any cached info for the removed supervision item is removed under the
                    // cache's own lock, after checking that the key is present.
                    lock (m_SupInfoCache)
                    {
                        if (m_SupInfoCache.ContainsKey(sourceId))
                        {
                            m_SupInfoCache.Remove(sourceId);
                        }
                    }
                }
            }
        }
    }
}
