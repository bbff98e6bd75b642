/*
 * Turns phone, IVR, chat, dialer and server events into updates of per-contact records in
 * m_ContactList and per-agent counters in m_AgentList, and saves or restores the machine's state
 * on disk. Each contact handler looks the contact up by ContactId and changes its
 * ContactDescription. It then recomputes the state with CheckContactState and calls
 * ContactStateChanged only when SetContactState reports a change. Cleaning force-disconnects
 * contacts left too long in System state. SaveStateMachine writes each object through a staging
 * file and File.Replace, while LoadStatMachine first waits for a readable last event id, then
 * tries the primary files, then the backups, then GetRestoreDate.
 */
namespace ZalriRex.Statistics {
    using ZalriRex.ApplicationServer.Diagnostics;
    using ZalriRex.Data;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Threading;

    /// <summary>
    /// Klasse mit abstrakten Funktionen für Statemachine
    /// </summary>
    public abstract partial class StateMachine {

        #region Events

        #region Phone
        /// <summary>
        /// Outbound dial start for a phone contact. A known contact is updated in place, while an
        /// unknown one gets a new outbound record. Either way, the handler ends by re-deriving the
        /// contact state, so a changed dialing state and connected flag show up in the reported
        /// state.
        /// </summary>
        protected virtual void PhoneContactDialing(PhoneContactDialing info) {
            // Known contact: this path runs when an earlier event already created the record, for
            // example a dialing event repeated for the same ContactId.
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription Description)) {
                if (Description.Parameters.DialingMode == OutboundMode.BasicPreview) {

                    MonitoringLog(string.Format(global::A.CO.A(12921), info.ContactId), MonitoringLevel.Detail);

                    // For a callback that was enqueued, the callback flag is used up here, so a
                    // later dialing event for the same contact takes the connected branch instead.
                    if (Description.EnqueuedCallback) {
                        Description.IsConnected = false;
                        Description.EnqueuedCallback = false;
                    } else {
                        Description.IsConnected = true; // Das ist derzeit nur bei PD Bolt noetig. (Weil es keinen PBX Connected gibt)
                    }

                    Description.DialingState = ContactInternalDialingState.WaitPreview;

                } else {
                    // A non-preview contact that is already known is treated as unexpected:
                    // dialing is marked unfinished and reset to WaitPreview, then message 21001 is
                    // logged at Error level.
                    m_ContactList[info.ContactId].IsDialingFinished = false;
                    Description.DialingState = ContactInternalDialingState.WaitPreview;

                    MonitoringLog(m_MessageList.Message(21001), MonitoringLevel.Error);
                }

                // The state is computed from the flags set above, so this call has to follow them;
                // setting the state earlier would judge the old flags.
                if (m_ContactList[info.ContactId].SetContactState(CheckContactState(m_ContactList[info.ContactId]), info.UTCDateTime, info.TimezoneOffset)) {
                    ContactStateChanged(m_ContactList[info.ContactId]);
                }
                SetupDurationStart(info.UTCDateTime, m_ContactList[info.ContactId]);

                // Only non-empty values overwrite, so a later event with no recording id,
                // originator or destination keeps the values already stored.
                if (!string.IsNullOrEmpty(info.RecordingId)) {
                    Description.Parameters.RecordingId = info.RecordingId;
                }

                if (!string.IsNullOrEmpty(info.Originator)) {
                    Description.Parameters.Originator = info.Originator;
                }

                if (!string.IsNullOrEmpty(info.Destination)) {
                    Description.Parameters.Destination = info.Destination;
                }

            } else {

                // New contact: every parameter comes from this event, and the direction is fixed
                // to Outbound whatever the event carries.
                m_ContactList.Add(info.ContactId, new ContactDescription());
                m_ContactList[info.ContactId].CurrentEventId = info.EventId;
                m_ContactList[info.ContactId].Parameters.ContactId = info.ContactId;
                m_ContactList[info.ContactId].Parameters.ContactType = MediaType.TCStatsPhone;
                m_ContactList[info.ContactId].Parameters.ActivityId = info.ActivityId;
                m_ContactList[info.ContactId].Parameters.CampaignId = info.CampaignId;
                m_ContactList[info.ContactId].Parameters.Originator = info.Originator;
                m_ContactList[info.ContactId].Parameters.Destination = info.Destination;
                m_ContactList[info.ContactId].Parameters.ServerId = info.ServerId;
                m_ContactList[info.ContactId].Parameters.SiteId = info.SiteId;
                m_ContactList[info.ContactId].Parameters.UUI = info.UUI;
                m_ContactList[info.ContactId].Parameters.RecordingId = info.RecordingId;
                m_ContactList[info.ContactId].Parameters.ContactDirection = ContactDirection.Outbound;
                m_ContactList[info.ContactId].Parameters.DialingMode = info.DialingMode;
                m_ContactList[info.ContactId].Parameters.LockedDialing = info.LockedDialing;
                m_ContactList[info.ContactId].Parameters.DialReason = info.DialReason;

                m_ContactList[info.ContactId].IsDialingFinished = false;
                m_ContactList[info.ContactId].EnqueuedCallback = info.EnqueuedCallback;

                // In BasicPreview mode no setup start is stamped here and the contact waits for a
                // preview answer. Other modes stamp SetupStart with the event time and wait for
                // the preview.
                if (info.DialingMode == OutboundMode.BasicPreview) {
                    m_ContactList[info.ContactId].IsConnected = false; // Das ist derzeit nur bei PD Bolt noetig. (Weil es keinen PBX Connected gibt)
                    m_ContactList[info.ContactId].DialingState = ContactInternalDialingState.WaitPreviewAnswer;
                } else {
                    m_ContactList[info.ContactId].SetupStart = info.UTCDateTime;
                    m_ContactList[info.ContactId].DialingState = ContactInternalDialingState.WaitPreview;
                }

                // The state is set to Setup first and then to the derived state, so a new contact
                // always passes through Setup. Each change raises its own ContactStateChanged.
                if (m_ContactList[info.ContactId].SetContactState(ContactState.Setup, info.UTCDateTime, info.TimezoneOffset)) {
                    ContactStateChanged(m_ContactList[info.ContactId]);
                }

                if (m_ContactList[info.ContactId].SetContactState(CheckContactState(m_ContactList[info.ContactId]), info.UTCDateTime, info.TimezoneOffset)) {
                    ContactStateChanged(m_ContactList[info.ContactId]);
                }

            }
        }


        /// <summary>
        /// Inbound call offered. A duplicate offer for a known ContactId is only logged (message
        /// 21001) and changes nothing. A new id gets an Inbound record in WaitPhoneArinting with
        /// the setup duration started.
        /// </summary>
        protected virtual void PhoneContactOffered(PhoneContactOffered info) {
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription Description)) {
                MonitoringLog(m_MessageList.Message(21001), MonitoringLevel.Error);
            } else {
                m_ContactList.Add(info.ContactId, new ContactDescription());
                m_ContactList[info.ContactId].CurrentEventId = info.EventId;
                m_ContactList[info.ContactId].Parameters.ContactId = info.ContactId;
                m_ContactList[info.ContactId].Parameters.ContactType = MediaType.TCStatsPhone;

                if (m_ContactList[info.ContactId].Parameters.ContactType == MediaType.TCNone) {
                    m_ContactList[info.ContactId].Parameters.ContactType = MediaType.TCStatsPhone;
                }

                m_ContactList[info.ContactId].Parameters.ActivityId = info.ActivityId;
                m_ContactList[info.ContactId].Parameters.CampaignId = info.CampaignId;
                m_ContactList[info.ContactId].Parameters.Originator = info.Originator;
                m_ContactList[info.ContactId].Parameters.Destination = info.Destination;
                m_ContactList[info.ContactId].Parameters.UUI = info.UUI;
                m_ContactList[info.ContactId].Parameters.ServerId = info.ServerId;
                m_ContactList[info.ContactId].Parameters.SiteId = info.SiteId;
                m_ContactList[info.ContactId].Parameters.RecordingId = info.RecordingId;
                m_ContactList[info.ContactId].Parameters.ContactDirection = ContactDirection.Inbound;
                m_ContactList[info.ContactId].DialingState = ContactInternalDialingState.WaitPhoneArinting;


                SetupDurationStart(info.UTCDateTime, m_ContactList[info.ContactId]);

                // As with dialing, the state goes to Setup first and then to the derived state,
                // and each change is reported separately.
                if (m_ContactList[info.ContactId].SetContactState(ContactState.Setup, info.UTCDateTime, info.TimezoneOffset)) {
                    ContactStateChanged(m_ContactList[info.ContactId]);
                }

                if (m_ContactList[info.ContactId].SetContactState(CheckContactState(m_ContactList[info.ContactId]), info.UTCDateTime, info.TimezoneOffset)) {
                    ContactStateChanged(m_ContactList[info.ContactId]);
                }

            }
        }


        /// <summary>
        /// No-op default; a derived class may override it.
        /// </summary>
        protected virtual void PhoneContactRinging(PhoneContactRinging info) {
        }


        /// <summary>
        /// With Processing_UseVoiceReconnectForSetup on, the first reconnect of an inbound contact
        /// ends the setup duration and starts the communication duration at the same instant.
        /// </summary>
        protected virtual void PhoneContactReconnect(PhoneContactReconnect info) {
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription Description)) {
                if (Description.Parameters.ContactDirection == ContactDirection.Inbound && m_Config.Processing_UseVoiceReconnectForSetup) {
                    // DateTime.MinValue marks "no reconnect yet", so only the first reconnect
                    // moves the durations. Later reconnects leave the recorded time unchanged.
                    if (Description.FirstReconnectUtcDateTime == DateTime.MinValue) {
                        Description.FirstReconnectUtcDateTime = info.UTCDateTime;
                        ComDurationStart(info.UTCDateTime, Description);
                        SetupDurationStop(info.UTCDateTime, Description);
                    }
                }
            } else {
                // Unknown contact: message 21000 is logged and the event is dropped.
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Error);
            }
        }

        protected virtual void QueuePositionChanged(QueuePositionChanged info) {
        }

        #endregion

        #region General
        protected virtual void SendAutoAnswer(SendAutoAnswer info) {
        }


        protected virtual void SendAutoReceive(SendAutoReceive info) {
        }


        protected virtual void SetLanguage(SetLanguage info) {
        }


        /// <summary>
        /// Starts an IVR leg for a contact. The open entry at position 0 of CurrentIvrList is
        /// closed into HistoryIvrList before the new one is added.
        /// </summary>
        protected virtual void StartIVR(StartIVR info) {
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription Description)) {
                // The event id and IsTransferd reset happen before the duplicate check, so they
                // stay applied even when the event is then rejected.
                Description.CurrentEventId = info.EventId;
                Description.IsTransferd = false;

                if (Description.CurrentIvrList.Count > 0) {
                    // An IvrId that is already open is logged and the method returns, with no new
                    // entry and no state recomputation.
                    if (Description.CurrentIvrList.TryGetValue(info.IvrId, out ContactIvrInformation ivrInfo)) {
                        MonitoringLog(string.Format(global::A.CO.A(13087), info.ContactId, info.IvrId), MonitoringLevel.Error);
                        return;
                    }

                    ContactIvrInformation currentIvr = Description.CurrentIvrList.ElementAt(0).Value;
                    // The closed leg's duration runs from its start to this event's time. Example:
                    // a leg started at 10:00:00 and a new IVR at 10:00:45 gives 45 s.
                    currentIvr.Duration = info.UTCDateTime - Description.CurrentIvrList.ElementAt(0).Value.StartDateTime;

                    Description.HistoryIvrList.Add(Description.CurrentIvrList.ElementAt(0).Value);
                    Description.CurrentIvrList.Remove(Description.CurrentIvrList.ElementAt(0).Key);
                }


                // The new entry starts with zero duration and the IvrInfoStart property, and is
                // typed UlIvr; its duration is filled in when the next IVR replaces it.
                Description.CurrentIvrList.Add(info.IvrId, new ContactIvrInformation(info.IvrId, info.UTCDateTime, info.TimezoneOffset, new TimeSpan(0), Config.IvrInfoStart, global::A.CO.A(13192), info.IsPostProcessor, IvrType.UlIvr));

                if (m_ContactList[info.ContactId].SetContactState(CheckContactState(m_ContactList[info.ContactId]), info.UTCDateTime, info.TimezoneOffset)) {
                    ContactStateChanged(m_ContactList[info.ContactId]);
                }

            } else {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Error);
            }
        }


        protected virtual void StartPhoneConsult(StartPhoneConsult info) {
        }
        #endregion

        #region Server


        /// <summary>
        /// Only logs whether the event server started or stopped; no contact or agent data changes.
        /// </summary>
        protected virtual void EventserverStateChange(EventserverStateChange info) {
            if (info.IsStarted) {
                MonitoringLog(string.Format(global::A.CO.A(13201)), MonitoringLevel.Detail);
            } else {
                MonitoringLog(string.Format(global::A.CO.A(13296)), MonitoringLevel.Detail);
            }
        }

        protected virtual void LogEvent(LogEvent info) {
        }


        protected virtual void RecordingEvent(RecordingEvent info) {
        }
        #endregion

        #region Statistics
        protected virtual void ContactExtraData(ContactExtraData info) {
        }
        #endregion

        #region Text
        /// <summary>
        /// Counts chat traffic. Broadcast messages are only logged. For other messages, the sending
        /// agent, each receiving agent and the contact each get their counters raised.
        /// </summary>
        protected virtual void ChatMessage(ChatMessage info) {
            if (info.MessageType == MessageEventType.MessageBroadcast) {
                MonitoringLog(string.Format(global::A.CO.A(13391)), MonitoringLevel.Detail);
            } else {
                if (m_AgentList.TryGetValue(info.Originator, out AgentDescription Description)) {
                    Description.SupervisionHistory.ContactMsgSend++;
                }

                // Destination is a comma-separated list of agent ids. Ids that match no known
                // agent are skipped for agent counters.
                string[] agentList = info.Destination.Split(new char[] { ',' });

                for (int loop = 0; loop < agentList.Length; loop++) {
                    Description = null;
                    if (m_AgentList.TryGetValue(agentList[loop], out Description)) {
                        Description.SupervisionHistory.ContactMsgReceived++;
                    }
                }


                if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription contact)) {
                    // The contact's received count rises by the number of list entries, not by the
                    // number of agents found. Example: "a1,a2,x" adds 3 even if x is unknown, and
                    // an empty Destination still splits into one entry and adds 1.
                    contact.ContactMsgReceived += agentList.Length;
                    contact.ContactMsgSend++;
                }
            }
        }





        #endregion

        #region Dialer


        /// <summary>
        /// Copies the latest dialer trigger data onto the contact's parameters. A later
        /// DialerAction for the same contact overwrites all four fields.
        /// </summary>
        protected virtual void DialerAction(DialerAction info) {
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription contact)) {
                contact.CurrentEventId = info.EventId;

                contact.Parameters.DialerActionTriggerName = info.TriggerName;
                contact.Parameters.DialerAction = info.Action;
                contact.Parameters.DialerActionActivityChange = info.ActivityChange;
                contact.Parameters.DialerActionTime = info.Time;
            } else {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Error);
            }
        }



        /// <summary>
        /// Answer machine detection opens an Amd entry in CurrentIvrList only while the contact is
        /// in WaitPhoneArinting. In any other dialing state the event is ignored without logging.
        /// </summary>
        protected virtual void AnswerMachineDetectionStart(AnswerMachineDetectionStart info) {
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription Description)) {
                if (Description.DialingState == ContactInternalDialingState.WaitPhoneArinting) {
                    Description.CurrentIvrList.Add(info.AmdId, new ContactIvrInformation(info.AmdId, info.UTCDateTime, info.TimezoneOffset, new TimeSpan(0), Config.IvrInfoStart, global::A.CO.A(13192), false, IvrType.Amd));
                    Description.DialingState = ContactInternalDialingState.DialingAmd;
                    Description.IsInAnswerMachineDetection = true;
                }
            } else {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Error);
            }
        }


        /// <summary>
        /// Closes the detection. This only runs in DialingAmd; there it records the result and
        /// duration of the matching entry, then returns the contact to WaitPhoneArinting.
        /// </summary>
        protected virtual void AnswerMachineInfo(AnswerMachineInfo info) {
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription Description)) {
                if (Description.DialingState == ContactInternalDialingState.DialingAmd) {
                    if (Description.CurrentIvrList.TryGetValue(info.AmdId, out ContactIvrInformation ivr)) {
                        // AmdResult is stored as its integer value in EndState.
                        ivr.EndState = (int)info.AmdResult;

                        ivr.Duration = info.UTCDateTime.Subtract(ivr.StartDateTime);
                        ivr.AddProperty(Config.IvrInfoEnd, global::A.CO.A(2755), info.UTCDateTime, info.TimezoneOffset);

                        Description.HistoryIvrList.Add(ivr);
                    }

                    // The whole CurrentIvrList is cleared, not just the Amd entry. Any other open
                    // entries are dropped without being moved to history.
                    Description.CurrentIvrList.Clear();
                    Description.DialingState = ContactInternalDialingState.WaitPhoneArinting;
                    Description.IsInAnswerMachineDetection = false;
                }
            } else {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Error);
            }
        }


        #endregion  
        #endregion

        /// <summary>
        /// Force-disconnects contacts that stayed in System state longer than
        /// SystemProcessingTimeOut. Inbound contacts are included only when they have an
        /// ActivityId. Example: a 5 min timeout, a state start at 10:00 and an event at 10:06 give
        /// 6 min &gt; 5, so the contact is disconnected.
        /// </summary>
        protected virtual void Cleaning(Events info) {
            for (int i = 0; i < m_ContactsInSystemProcessing.Count; i++) {
                string contactId = m_ContactsInSystemProcessing[i];

                if (m_ContactList.ContainsKey(contactId)) {

                    if (m_ContactList[contactId].ContactStateList.Current.Value == ContactState.System &&
                        (info.UTCDateTime.Subtract(m_ContactList[contactId].ContactStateList.Current.StartTime) > m_Config.SystemProcessingTimeOut) &&
                        (!string.IsNullOrEmpty(m_ContactList[contactId].Parameters.ActivityId) ||
                        m_ContactList[contactId].Parameters.ContactDirection != ContactDirection.Inbound)) {

                        MonitoringLog(string.Format(global::A.CO.A(13468), contactId), MonitoringLevel.Detail);

                        // The synthetic disconnect is stamped with the start time and time zone of
                        // the System state, not with the current event time, and it carries end
                        // reason 9998 with an unknown party and mapped reason.
                        ContactDisconnected contactDisconnect = new ContactDisconnected();
                        contactDisconnect.ContactId = contactId;
                        contactDisconnect.DisconnectParty = DisconnectParty.Unknown;
                        contactDisconnect.EndReason = 9998;
                        contactDisconnect.EventId = 0;
                        contactDisconnect.MappedReason = MappedReason.Unknown;
                        contactDisconnect.Originator = global::A.CO.A(154);
                        contactDisconnect.ServerId = info.ServerId;
                        contactDisconnect.SiteId = info.SiteId;
                        contactDisconnect.TimezoneOffset = m_ContactList[contactId].ContactStateList.Current.TimeZone;
                        contactDisconnect.UTCDateTime = m_ContactList[contactId].ContactStateList.Current.StartTime;

                        // This goes through the normal ContactDisconnected handler, so any cleanup
                        // that handler performs also applies here.
                        ContactDisconnected(contactDisconnect);

                        // If the handler left the contact in m_ContactList, an error is logged and
                        // the index moves on.
                        if (m_ContactList.ContainsKey(contactDisconnect.ContactId)) {
                            MonitoringLog(string.Format(global::A.CO.A(13585), contactId), MonitoringLevel.Error);
                        } else {
                            // If the contact was removed, the index steps back one. This keeps the
                            // next entry from being skipped when the removal also shortened
                            // m_ContactsInSystemProcessing at position i.
                            i -= 1;
                            MonitoringLog(string.Format(global::A.CO.A(13684), contactId), MonitoringLevel.Detail);
                        }


                    }
                }
            }
        }
        protected virtual void StateMachineDispatchSupValues() {
        }


        /// <summary>
        /// Saves every state object when SaveStateMachine is configured, storing lastEventId in
        /// m_LastEventId first. Each object is written to a staging path and then moved over its
        /// target path.
        /// </summary>
        public virtual void SaveStateMachine(long lastEventId) {
            if (!m_Config.SaveStateMachine) {
                return;
            }

            m_LastEventId = lastEventId;
            MonitoringLog(global::A.CO.A(13773), MonitoringLevel.Detail);
            string[] list = GetStateMachineFilePaths();

            try {
                // A failure to create the directory is only logged. The saves still run and fail
                // per item if the directory is really missing.
                Directory.CreateDirectory(m_Config.File_Path);
            } catch (Exception e) {
                MonitoringLog(global::A.CO.A(13818), MonitoringLevel.FullInformation);
                MonitoringLog(e.ToString(), MonitoringLevel.FullInformation);
            }


            try {
                foreach (string item in list) {
                    MonitoringLog(string.Format(global::A.CO.A(13861), item), MonitoringLevel.Detail);
                    // A null object for a path means nothing is saved for that path this round.
                    object obj = GetObjectFromPath(item);

                    if (obj != null) {
                        try {
                            if (File.Exists(item + global::A.CO.A(13882))) {
                                File.Delete(item + global::A.CO.A(13882));
                            }

                            // The staging file is deleted and rewritten before the swap, so a
                            // partly written staging file is never moved over the target.
                            SaveStateMachineObject(obj, item + global::A.CO.A(13882));

                            try {
                                try {
                                    if (File.Exists(item + global::A.CO.A(179))) {
                                        // File.Replace puts the staging file's contents in the
                                        // target, removes the staging file and keeps the previous
                                        // target as the third path. With no target yet, File.Copy
                                        // is used instead and the staging file stays.
                                        File.Replace(item + global::A.CO.A(13882), item + global::A.CO.A(179), item + global::A.CO.A(13891));
                                    } else {
                                        File.Copy(item + global::A.CO.A(13882), item + global::A.CO.A(179));
                                    }
                                } catch {
                                    // One retry after 100 ms. A second failure is caught by the
                                    // enclosing handler and only logged, so the target keeps its
                                    // old contents.
                                    Thread.Sleep(100);

                                    if (File.Exists(item + global::A.CO.A(179))) {
                                        File.Replace(item + global::A.CO.A(13882), item + global::A.CO.A(179), item + global::A.CO.A(13891));
                                    } else {
                                        File.Copy(item + global::A.CO.A(13882), item + global::A.CO.A(179));
                                    }
                                }
                            } catch (Exception ex) {
                                MonitoringLog(string.Format(global::A.CO.A(13914), item + global::A.CO.A(13882), ex.ToString()),
                                    MonitoringLevel.FullInformation);
                            }
                        } catch (Exception e) {
                            MonitoringLog(string.Format(global::A.CO.A(14050), item + global::A.CO.A(13882), e.ToString()),
                                MonitoringLevel.FullInformation);
                        }

                    }
                }
            } catch (Exception e) {
                MonitoringLog(global::A.CO.A(14210), MonitoringLevel.FullInformation);
                MonitoringLog(e.ToString(), MonitoringLevel.FullInformation);
            }
        }



        internal virtual void StateMachineSendDispatcher(StateMachineSendDispatcher info) {
        }


        /// <summary>
        /// Restores the state on start-up and returns the event id to resume from. It blocks until
        /// a last event id is available, then tries the primary files, then the backup files, and
        /// finally GetRestoreDate, which yields 0 if it throws.
        /// </summary>
        public virtual long LoadStatMachine() {
            MonitoringLog(global::A.CO.A(14263), MonitoringLevel.Detail);
            MonitoringLog(global::A.CO.A(14324), MonitoringLevel.Detail);

            long lastEventId = -100L;

            // While LoadLastEventId returns -100 the method sleeps 60 s and tries again, with no
            // upper limit. An InvalidProgramException from LoadLastEventId is not caught and
            // leaves this method.
            while (lastEventId == -100L) {
                lastEventId = LoadLastEventId();

                if (lastEventId == -100L) {
                    MonitoringLog(string.Format(global::A.CO.A(14357), m_LastProcessedEvent), MonitoringLevel.Detail);
                    Thread.Sleep(60000);
                }
            }

            m_LastProcessedEvent = lastEventId;

            MonitoringLog(string.Format(global::A.CO.A(14428), m_LastProcessedEvent), MonitoringLevel.Detail);

            long num = -1L;
            string[] array = GetStateMachineFilePaths();

            try {
                // The suffix comes from GetFileSuffix, which yields "" or null. In C# a null
                // concatenates as an empty string, so both produce the plain path plus
                // File_Extention.
                string arg = GetFileSuffix(array);

                foreach (string text in array) {
                    MonitoringLog(string.Format(global::A.CO.A(14535), text), MonitoringLevel.Detail);
                    RestoreObject(LoadStateMachineObject(text + arg + m_Config.File_Extention));
                    MonitoringLog(string.Format(global::A.CO.A(14546), text + arg + m_Config.File_Extention), MonitoringLevel.Detail);
                }

                // On success the result is m_LastEventId as it stands after every object has been
                // restored.
                num = m_LastEventId;
                // A missing directory or file falls through to the backup attempt without logging.
                // Any other exception is logged with the file path first.
                return num;
            } catch (DirectoryNotFoundException) {
            } catch (FileNotFoundException) {
            } catch (Exception e) {
                MonitoringLog(string.Format(global::A.CO.A(14633), m_Config.File_Path, e.ToString()), MonitoringLevel.Error);
            }

            MonitoringLog(string.Format(global::A.CO.A(14793)), MonitoringLevel.Error);

            try {
                string arg = GetFileSuffix(array);

                foreach (string item in array) {
                    MonitoringLog(string.Format(global::A.CO.A(14886), item), MonitoringLevel.Detail);
                    // Backup files are named path + File_ExtentionBackup + File_Extention and are
                    // restored in the same order as the primaries.
                    RestoreObject(LoadStateMachineObject(item + arg + m_Config.File_ExtentionBackup + m_Config.File_Extention));
                    MonitoringLog(string.Format(global::A.CO.A(14911), item + arg + m_Config.File_ExtentionBackup + m_Config.File_Extention), MonitoringLevel.Detail);
                }

                num = m_LastEventId;
                return num;
            } catch (DirectoryNotFoundException) {
            } catch (FileNotFoundException) {
            } catch (Exception e) {
                MonitoringLog(string.Format(global::A.CO.A(15002), m_Config.File_Path, e.ToString()), MonitoringLevel.Error);
            }

            try {
                // Last fallback when neither set of files can be restored. Its value is returned
                // directly, and the log line records m_LastEventId and m_LastProcessedEvent for
                // comparison.
                long result = GetRestoreDate();

                MonitoringLog(string.Format(global::A.CO.A(15188), m_LastEventId, m_LastProcessedEvent), MonitoringLevel.FullInformation);
                return result;
            } catch {
                return 0L;
            }
        }


        /// <summary>
        /// Reads the stored last event id. It accepts a boxed long or int and returns -1 when the
        /// file or directory is missing or reading fails in any other way.
        /// </summary>
        internal long LoadLastEventId() {
            long result = -1L;

            try {
                object obj = LoadStateMachineObject(m_Config.File_Path + global::A.CO.A(15340));

                if (obj is long) {
                    result = (long)obj;
                } else {
                    // Any value that is not a long goes through an int cast. A null or another
                    // type throws here and ends in the general catch with -1.
                    result = (int)obj;
                }

                MonitoringLog(string.Format(global::A.CO.A(14546), m_Config.File_Path + global::A.CO.A(15340)), MonitoringLevel.Detail);

                return result;
            } catch (DirectoryNotFoundException) {
                MonitoringLog(string.Format(global::A.CO.A(15379), m_Config.File_Path + global::A.CO.A(15340)), MonitoringLevel.Error);
                return result;
            } catch (FileNotFoundException) {
                MonitoringLog(string.Format(global::A.CO.A(15492), m_Config.File_Path + global::A.CO.A(15340)), MonitoringLevel.Error);

                // The id file is missing, but at least one of the two other files checked here
                // exists, so the loader throws InvalidProgramException rather than returning -1.
                if (File.Exists(m_Config.File_Path + global::A.CO.A(15601)) || File.Exists(m_Config.File_Path + global::A.CO.A(15640))) {
                    throw new InvalidProgramException(global::A.CO.A(15693));
                }

                return result;
            } catch (SerializationException) {
                MonitoringLog(string.Format(global::A.CO.A(15746), m_Config.File_Path + global::A.CO.A(15340)), MonitoringLevel.Error);
                throw new InvalidProgramException(global::A.CO.A(15873));
            } catch (Exception e) {
                MonitoringLog(string.Format(global::A.CO.A(15926), m_Config.File_Path + global::A.CO.A(15340), e.ToString()), MonitoringLevel.FullInformation);
                return result;
            }
        }




        /// <summary>
        /// Returns "" when every name plus File_Extention exists, an empty array included.
        /// Otherwise flag is already false before the backup check, so the result is null whatever
        /// the backup files hold.
        /// </summary>
        internal string GetFileSuffix(string[] fileNames) {
            string result = m_Config.File_ExtentionBackup;
            bool flag = true;

            foreach (string text in fileNames) {
                if (!File.Exists(text + m_Config.File_Extention)) {
                    flag = false;
                }
            }

            bool flag2 = true;

            if (!flag) {
                foreach (string text2 in fileNames) {
                    if (!File.Exists(text2 + m_Config.File_ExtentionBackup + m_Config.File_Extention)) {
                        flag = false;
                    }
                }
            } else {
                result = "";
            }

            if (!flag || !flag2)
                return null;

            return result;
        }

        protected virtual void SendPeakValuesToDispatcher() {
        }


        /// <summary>
        /// Filters by level. With DebugActive on and start-up over, every level is logged under one
        /// source tag. Otherwise only Critical and FullInformation pass, under another tag, so
        /// Detail and Error messages from the handlers are dropped.
        /// </summary>
        protected void MonitoringLog(string text, MonitoringLevel monLevel) {

            if (m_Config.DebugActive) {
                if (m_StartUp) {
                    if (monLevel == MonitoringLevel.Critical || monLevel == MonitoringLevel.FullInformation) {
                        Monitoring.Log(text, global::A.CO.A(16108), monLevel);
                    }
                } else {
                    Monitoring.Log(text, global::A.CO.A(154), monLevel);
                }
            } else {
                if (monLevel == MonitoringLevel.Critical || monLevel == MonitoringLevel.FullInformation) {
                    Monitoring.Log(text, global::A.CO.A(16108), monLevel);
                }
            }
        }

        /// <summary>
        /// Logs at Debug level, which only passes when DebugActive is on and start-up is over.
        /// </summary>
        protected void MonitoringLog(string text) {
            MonitoringLog(text, MonitoringLevel.Debug);
        }

        /// <summary>
        /// The level argument is ignored; the text is logged like the single-argument overload.
        /// </summary>
        protected void DetailLog(string text, MonitoringLevel monLevel) {
            DetailLog(text);
        }

        /// <summary>
        /// Written only when DebugLevelDetail is set, always at Detail level. It does not depend on
        /// DebugActive or m_StartUp.
        /// </summary>
        protected void DetailLog(string text) {
            if (m_Config.DebugLevelDetail) {
                Monitoring.Log(text, global::A.CO.A(16135), MonitoringLevel.Detail);
            }
        }

    }
}
