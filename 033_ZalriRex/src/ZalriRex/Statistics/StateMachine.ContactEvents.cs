/*
 * Applies contact-level events to the contacts held in m_ContactList: chat offers, disconnects,
 * holds, previews, script initiations, qualifications, topics, recording and forward/conference
 * results. Each handler looks the contact up by ContactId and, when it is absent, only logs a
 * warning; ChatContactOffered is the one handler that creates an entry instead, so it or other
 * code must add a contact before the other handlers can act on it. A handler edits the
 * ContactDescription, then asks CheckContactState for the state the contact should now have and
 * calls ContactStateChanged only when SetContactState reports an actual change; per-agent actions
 * follow the same pattern with SetAgentContactAction and AgentContactActionChanged. Consults are
 * kept as a queue whose head, CurrentConsultList[0], is the one being processed, and a finished
 * consult is moved to HistoryConsultList.
 */
namespace ZalriRex.Statistics
{
    using System;
    using System.IO;
    using System.Data.SqlTypes;
    using ZalriRex;
    using ZalriRex.ApplicationServer;
    using ZalriRex.ApplicationServer.Diagnostics;
    using ZalriRex.Data;
    using ZalriRex.Admin;
    using ZalriRex.NCS;
    using ZalriRex.SP.NET;
    using ZalriRex.SP.NET.MSSQLServer;
    using System.Linq;
    
    #region //--------- abstract class StateMachine ---------------------
    //--------------------------------------------------------------
    //  
    /// <summary>
    /// Behandelt Events
    /// </summary>
    //--------------------------------------------------------------
    public abstract partial class StateMachine
        //--------------------------------------------------------------
    {
        #region Methoden

        /// <summary>
        /// Handles the outcome of a forward attempt. The event id is recorded first, even when the
        /// handler then stops because the head consult is not a forward. A transferred contact has
        /// its state recomputed. If a consult is pending, the handler stores the transfer flag and
        /// the dialling duration on it and moves it into the history.
        /// </summary>
        protected virtual void tempForwardResult(tempForwardResult info)
        {
            ContactDescription contact;

            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                contact.CurrentEventId = info.EventId;

                // A head consult that is not a forward belongs to a different flow, such as a
                // consult call, so it is left untouched, and so is the contact's transfer flag.
                if (contact.CurrentConsultList.Count > 0
                    && !contact.CurrentConsultList[0].IsForward)
                    return;

                contact.IsTransferd = info.Transfered;
                if (contact.IsTransferd)
                {
                    // The state is recomputed only when a transfer happened. CheckContactState
                    // reads the IsTransferd value just set, so that assignment has to come first.
                    if(m_ContactList[info.ContactId].SetContactState(
                        CheckContactState(m_ContactList[info.ContactId]),
                        info.UTCDateTime,
                        info.TimezoneOffset))
                        ContactStateChanged(
                            m_ContactList[info.ContactId]);
                }
                //if no consult 
                if (contact.CurrentConsultList.Count < 1)
                    return;
              
                contact.CurrentConsultList[0].Transfered = info.Transfered;
                try
                {
                    // DateTime.MaxValue marks a consult that never connected, and such a consult
                    // keeps its DiallingDuration. Example: connected at 10:00:00 and result at
                    // 10:00:42.6 gives TotalSeconds 42.6, which Convert.ToInt32 rounds to 43.
                    if (contact.CurrentConsultList[0].ConnectDateTimeValue != DateTime.MaxValue)
                    {
                        contact.CurrentConsultList[0].DiallingDuration = 
                            Convert.ToInt32(
                            info.UTCDateTime.Subtract(
                            contact.CurrentConsultList[0].ConnectDateTimeValue).
                            TotalSeconds);
                    }
                }
                catch (Exception)
                {
                    // Convert.ToInt32 throws when the seconds fall outside the int range. The
                    // handler then logs a warning, stores 0 and still archives the consult.
                    MonitoringLog(
                        global::A.CO.A(7499),
                        MonitoringLevel.Warn);
                    contact.CurrentConsultList[0].DiallingDuration = 0;
                }
                // The consult is added to the history before it is removed from the head, so the
                // object is never dropped. The next pending consult then becomes index 0.
                contact.HistoryConsultList.Add(contact.CurrentConsultList[0]);
                contact.CurrentConsultList.RemoveAt(0);
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warn);
            }
        }

        /// <summary>
        /// Keeps the last non-empty recording resource id. A null or empty id leaves the stored
        /// value as it was.
        /// </summary>
        protected virtual void SetRecordingResourceId(SetRecordingResourceId info)
        {
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                if (!String.IsNullOrEmpty(info.ResourceId))
                    contact.Parameters.LastResourceId = info.ResourceId;
            }
            else
                MonitoringLog(
                    m_MessageList.Message(21000),
                    MonitoringLevel.Warn);
        }

        /// <summary>
        /// Copies the flag unconditionally, so a later event can clear it as well as set it.
        /// </summary>
        protected virtual void SetRecordingForbidden(SetRecordingForbidden info)
        {
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                contact.Parameters.RecordingForbidden = info.RecordingForbidden;
            }
            else
                MonitoringLog(
                    m_MessageList.Message(21000),
                    MonitoringLevel.Warn);
        }

        /// <summary>
        /// Marks the contact as recording and returns the ids of the agents currently on the
        /// contact, or an empty array when the contact is unknown or has no agents.
        /// </summary>
        protected virtual string[] RecordingStart(RecordingStart info)
        {
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                contact.IsRecording = true;
                // Only a non-empty counter replaces the stored suffix, so the previous suffix
                // survives an event that carries none.
                if (!String.IsNullOrEmpty(info.Counter))
                    contact.Parameters.LastRecordingSuffix = info.Counter;
                // RecordingId is derived once, from the first recording that starts. Later
                // recordings of the same contact change only the suffix.
                if (String.IsNullOrEmpty(contact.Parameters.RecordingId))
                {
                    // Example: "abc.def.wav" becomes "abc.def". If that name contains the checked
                    // substring it is cut at the first dot, giving "abc"; otherwise the whole name
                    // is kept.
                    string fileName = Path.GetFileNameWithoutExtension(info.Filename);
                    if (fileName.Contains(global::A.CO.A(8005)))
                        fileName = fileName.Split(new char[] { '.' })[0];
                    contact.Parameters.RecordingId = fileName;
                }
                if (contact.CurrentAgentList.Values.Count > 0)
                    return contact.CurrentAgentList.Values.Select(agt => agt.AgentId).ToArray();
            }
            else
                MonitoringLog(
                    m_MessageList.Message(21000),
                    MonitoringLevel.Warn);
            // A fresh empty array lets callers enumerate the result without a null check.
            return new string[0];
        }
        
        /// <summary>
        /// Clears the recording flag and, like RecordingStart, returns the ids of the agents on the
        /// contact. It returns an empty array when there are none or the contact is unknown. The
        /// recording id and suffix are kept.
        /// </summary>
        protected virtual string[] RecordingStop(RecordingStop info)
        {
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                if (contact != null)
                {
                    contact.IsRecording = false;
                    if (contact.CurrentAgentList.Values.Count > 0) 
                        return contact.CurrentAgentList.Values.Select(agt => agt.AgentId).ToArray();
                }
            }
            else
                MonitoringLog(
                    m_MessageList.Message(21000),
                    MonitoringLevel.Warn);
            return new string[0];
        }

        /// <summary>
        /// Same pattern as the other setters: a null or empty customer id is ignored, and a missing
        /// contact only logs a warning.
        /// </summary>
        protected virtual void SetCustomerId(SetCustomerId info)
        {
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                if (!String.IsNullOrEmpty(info.CustomerId))
                    contact.Parameters.CustomerId = info.CustomerId;
            }
            else
                MonitoringLog(
                    m_MessageList.Message(21000),
                    MonitoringLevel.Warn);
        }

        /// <summary>
        /// Stores the contact list id only when it is non-empty.
        /// </summary>
        protected virtual void SetContactListId(SetContactListId info)
        {
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                if (!String.IsNullOrEmpty(info.ContactListId))
                    contact.Parameters.ContactListId = info.ContactListId;
            }
            else
                MonitoringLog(
                    m_MessageList.Message(21000),
                    MonitoringLevel.Warn);
        }

        /// <summary>
        /// Stores the user-to-user information only when it is non-empty, so an event without UUI
        /// does not erase an earlier value.
        /// </summary>
        protected virtual void SetUui(SetUui info)
        {
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                if (!String.IsNullOrEmpty(info.UUI))
                    contact.Parameters.UUI = info.UUI;
            }
            else
                MonitoringLog(
                    m_MessageList.Message(21000),
                    MonitoringLevel.Warn);
        }

        /// <summary>
        /// Creates the tracking entry for a new incoming chat. A duplicate offer for a known id
        /// logs a warning and changes nothing, so the first offer's data wins.
        /// </summary>
        protected virtual void ChatContactOffered(ChatContactOffered info)
        {
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                MonitoringLog(
                    m_MessageList.Message(21001),
                    MonitoringLevel.Warn);
            }
            else
            {
                // The entry is inserted first and then filled through the indexer. All the copied
                // parameters must be set before the state checks below read them.
                m_ContactList.Add(info.ContactId, new ContactDescription());
                m_ContactList[info.ContactId].CurrentEventId = info.EventId;
                m_ContactList[info.ContactId].Parameters.ContactId = info.ContactId;
                m_ContactList[info.ContactId].Parameters.ContactType = MediaType.eChat;
                m_ContactList[info.ContactId].Parameters.ActivityId = info.ActivityId;
                m_ContactList[info.ContactId].Parameters.CampaignId = info.CampaignId;
                m_ContactList[info.ContactId].Parameters.Originator = info.Originator;
                m_ContactList[info.ContactId].Parameters.Destination = info.Destination;
                m_ContactList[info.ContactId].Parameters.ServerId = info.ServerId;
                m_ContactList[info.ContactId].Parameters.SiteId = info.SiteId;
                m_ContactList[info.ContactId].Parameters.ContactDirection = ContactDirection.Incoming;

                // The contact is forced into Offered first, so that state is always recorded with
                // the event time. The second call then moves it on to whatever CheckContactState
                // derives; each actual change raises its own ContactStateChanged.
                if(m_ContactList[info.ContactId].SetContactState(
                    ContactState.Offered,
                    info.UTCDateTime,
                    info.TimezoneOffset))
                    ContactStateChanged(
                        m_ContactList[info.ContactId]);

                if (m_ContactList[info.ContactId].SetContactState(
                    CheckContactState(
                    m_ContactList[info.ContactId]),
                    info.UTCDateTime,
                    info.TimezoneOffset))
                    ContactStateChanged(
                        m_ContactList[info.ContactId]);
            }
        }

        /// <summary>
        /// Closes a contact on the disconnect event. It stops the running duration, then ends the
        /// participation of every agent still attached by feeding each a synthetic
        /// VoiceDisconnected event. The contact is finished here only when no agent was still
        /// working at the time of the disconnect.
        /// </summary>
        protected virtual void ContactDisconnected(ContactDisconnected info)
        {
            ContactDescription contact;

            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                contact.CurrentEventId = info.EventId;
                contact.IsDisconnected = true;
                contact.DialingState = ContactInternalDialingState.NoDial;
                contact.Parameters.DisconnectReasons = info.EndReason;
                // A notset party keeps any disconnect party recorded earlier; the reasons and the
                // mapped reason are always overwritten.
                if (info.DisconnectParty != DisconnectParty.notset)
                    contact.Parameters.DisconnectParty = info.DisconnectParty;
                contact.Parameters.MappedReason = info.MappedReason;
                // The duration being closed depends on the phase: communication time once dialling
                // has finished, otherwise setup time.
                if (contact.IsDialingFinished)
                {
                    ComDurationStop(
                        info.UTCDateTime,
                        contact);
                }
                else
                {
                    SetupDurationStop(
                        info.UTCDateTime,
                        contact);
                }

                MonitoringLog(
                    String.Format(
                    global::A.CO.A(8008),
                    contact.CurrentAgentList.Count.ToString(),
                    info.ContactId),
                    MonitoringLevel.Dump1);
                // waiting becomes true when, at the moment of the disconnect, at least one agent
                // is held, active, consulting or alerting. It is evaluated before the synthetic
                // agent disconnects below, so those disconnects do not change the decision to skip
                // ContactFinished.
                bool waiting = false;
                if (ContactWorkingAgentCount(contact) > 0)
                {
                    foreach (ContactAgentActionList agts in contact.CurrentAgentList.Values)
                    {
                        MonitoringLog(
                            String.Format(
                            global::A.CO.A(8123),
                            agts.AgentId,
                            agts.ScriptPopup.ToString(),
                            info.ContactId,
                            agts.Current.Value.ToString()),
                            MonitoringLevel.Dump1);
                        if (
                            agts.Current.Value == AgentContactAction.Held ||
                            agts.Current.Value == AgentContactAction.Active ||
                            agts.Current.Value == AgentContactAction.Consulting ||
                            agts.Current.Value == AgentContactAction.Alerting)
                        {
                            waiting = true;
                            break;
                        }
                    }
                    try
                    {
                        // Every agent on the contact, in any state, gets a VoiceDisconnected
                        // carrying the contact's server, site and time data. Any exception from
                        // this loop is discarded, and the remaining agents of the loop are
                        // skipped.
                        foreach (ContactAgentActionList agts in contact.CurrentAgentList.Values)
                        {
                            VoiceDisconnected info2 = new ZalriRex.Data.VoiceDisconnected();
                            info2.AgentId = agts.AgentId;
                            info2.ContactId = info.ContactId;
                            info2.ServerId = info.ServerId;
                            info2.SiteId = info.SiteId;
                            info2.TimezoneOffset = info.TimezoneOffset;
                            info2.UTCDateTime = info.UTCDateTime;
                            VoiceDisconnected(info2);
                        }
                    }
                    catch
                    { 
                    }
                    // Runs after the agent disconnects, so the contact's own disconnect handling
                    // and the state recheck below see the agents' updated actions.
                    ContactIsDiconnected(
                        contact,
                        info.UTCDateTime,
                        info.TimezoneOffset);
                    if (contact.SetContactState(CheckContactState(contact),
                        info.UTCDateTime,
                        info.TimezoneOffset))
                        ContactStateChanged(
                            contact);
                }
                else
                {
                    // Without working agents nothing holds the contact open, so it is finished
                    // right away.
                    waiting = false;
                }
                MonitoringLog(
                    global::A.CO.A(8331) +
                    waiting.ToString(),
                    MonitoringLevel.Dump1);
                // When agents were still working, ContactFinished is not called here and the
                // contact stays in m_ContactList.
                if (!waiting)
                {
                    MonitoringLog(
                        String.Format(
                        global::A.CO.A(8402),
                        info.ContactId),
                        MonitoringLevel.Dump1);
                    ContactFinished(
                        contact,
                        info.UTCDateTime,
                        info.TimezoneOffset);
                }
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warn);
            }
        }

        /// <summary>
        /// Puts every connected, active agent on hold and sets IsOnHold when at least one such
        /// agent exists. Events for a contact that is already disconnected only update the event
        /// id.
        /// </summary>
        protected virtual void ContactHeld(ContactHeld info)
        {
            ContactDescription contact;

            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                contact.CurrentEventId = info.EventId;
                if (!contact.IsDisconnected)
                {
                    foreach (ContactAgentActionList act in contact.CurrentAgentList.Values)
                    {
                        // Agents in any other action, or not connected, keep their action. Each
                        // agent whose action really changes raises AgentContactActionChanged
                        // separately.
                        if (act.Connected &&
                            act.Current.Value == AgentContactAction.Active)
                        {
                            if (contact.SetAgentContactAction(act.AgentId,
                                    AgentContactAction.Held,
                                    info.UTCDateTime,
                                    info.TimezoneOffset))
                                AgentContactActionChanged(
                                    contact, act.AgentId);
                            contact.IsOnHold = true;
                        }
                    }
                    // The contact state is recomputed even when no agent changed, so a hold event
                    // with no active agent still triggers the check.
                    if(m_ContactList[info.ContactId].SetContactState(
                        CheckContactState(m_ContactList[info.ContactId]),
                        info.UTCDateTime,
                        info.TimezoneOffset))
                        ContactStateChanged(
                            m_ContactList[info.ContactId]);
                }
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warn);
            }
        }

        /// <summary>
        /// Records a topic for the contact, keyed by TopicId, as a db_Topic that also carries the
        /// originator type as an int and the originator id. The contact state is not recomputed.
        /// </summary>
        protected virtual void ContactTopic(ContactTopic info)
        {
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                contact.CurrentEventId = info.EventId;

                TopicDataType topicx = new TopicDataType();
                topicx.Argued = info.Argued;
                topicx.Comment = info.Comment;
                topicx.IsContactQualification = info.IsContactQualification;
                topicx.LanguageId = info.LanguageId;
                topicx.Logic = info.Logic;
                topicx.MoneySymbol = info.MoneySymbol;
                topicx.MoneyValue = info.MoneyValue;
                topicx.Positive = info.Positive;
                topicx.Quantity = info.Quantity;
                topicx.Topic = info.Topic;
                topicx.TopicId = info.TopicId;

                contact.TopicList.Add(
                    info.TopicId,
                    new db_Topic(
                        info.ContactId,
                        topicx,
                        (int)info.OriginatorType,
                        info.OriginatorId));
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warn);
            }
        }

        /// <summary>
        /// Marks the contact as related and overwrites any earlier relationship data, so only the
        /// most recent relationship is kept.
        /// </summary>
        protected virtual void ContactRelationship(ContactRelationship info)
        {
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                contact.CurrentEventId = info.EventId;

                contact.IsRelatedTo.IsRelated = true;
                contact.IsRelatedTo.OriginatorId = info.OriginatorId;
                contact.IsRelatedTo.OriginatorType = info.OriginatorType;
                contact.IsRelatedTo.RelationshipId = info.RelationshipId;
                contact.IsRelatedTo.RelationshipType = info.RelationshipType;
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warn);
            }
        }

        /// <summary>
        /// Attaches a previewing agent to the contact with the Handle role and the
        /// RequestedToParticipate action. An agent already on the contact is only logged and keeps
        /// its current action.
        /// </summary>
        protected virtual void ContactPreview(ContactPreview info)
        {
            ContactDescription contact;

            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                contact.CurrentEventId = info.EventId;

                // When AutoLoginAgent is enabled, an unknown agent is logged in for voice first,
                // so the agent lookup below can find it.
                if (!m_AgentList.ContainsKey(info.AgentId) && m_Config.AutoLoginAgent)
                {
                    AutoLoginAgent(info.AgentId, 
                        info.ServerId, 
                        info.SiteId, 
                        info.TimezoneOffset, 
                        info.UTCDateTime,
                        MediaType.eVoice);
                }

                ContactAgentActionList agt;
                if (contact.CurrentAgentList.TryGetValue(info.AgentId, out agt))
                {
                    MonitoringLog(
                        String.Format(
                        global::A.CO.A(8487),
                        info.ContactId,
                        info.AgentId,
                        agt.Current.Value.ToString()),
                        MonitoringLevel.Dump1);
                }
                else
                {
                    // The agent entry is added to the contact before the agent lookup. If that
                    // lookup then fails, the entry stays on the contact while the agent list gains
                    // no link back.
                    contact.CurrentAgentList.Add(info.AgentId, new ContactAgentActionList());
                    contact.CurrentAgentList[info.AgentId].AgentId = info.AgentId;
                    contact.CurrentAgentList[info.AgentId].Role = AgentContactRole.Handle;

                    if (contact.SetAgentContactAction(
                        info.AgentId,
                        AgentContactAction.RequestedToParticipate,
                        info.UTCDateTime,
                        info.TimezoneOffset))
                        AgentContactActionChanged(contact, info.AgentId);
                
                    AgentDescription agtD;
                    if (m_AgentList.TryGetValue(info.AgentId, out agtD))
                    {
                        agtD.CurrentEventId = info.EventId;
                        // The contact is linked to the agent at most once, and the agent's state
                        // is then recomputed with its current pause and waiting ids.
                        if(!agtD.CurrentContacts.ContainsKey(info.ContactId))
                            agtD.CurrentContacts.Add(info.ContactId, contact);
                        if (agtD.AgentStateChange(CheckAgentState(agtD), info.UTCDateTime, info.TimezoneOffset, agtD.Parameters.CurrentPauseId, agtD.CurrentWaitingId))
                        {
                            bool result = AgentStateChanged(
                                m_AgentList[info.AgentId]);
                        }
                        MonitoringLog(
                            String.Format(
                            global::A.CO.A(8659),
                            info.ContactId,
                            info.AgentId,
                            agtD.AgentStateList.Current.Value.ToString()),
                            MonitoringLevel.Dump1);
                    }
                    else
                    {
                        // The agent is still unknown here, either because auto-login is off or
                        // because it did not register the agent, so the closing log is skipped.
                        MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Warn);
                        return;
                    }
                    MonitoringLog(
                        String.Format(
                        global::A.CO.A(8813),
                        info.ContactId,
                        info.AgentId,
                        contact.CurrentAgentList[info.AgentId].Current.Value.ToString()),
                        MonitoringLevel.Dump1);
                }
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warn);
            }
        }

        /// <summary>
        /// Stores the qualification on the contact, marks it qualified, and applies the memo and,
        /// optionally, a qualification topic according to configuration.
        /// </summary>
        protected virtual void ContactQualification(ContactQualification info)
        {
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                contact.CurrentEventId = info.EventId;

                contact.ContactQualification = info;
                contact.IsQualified = true;
                // With OverwriteMemoWhenEmpty a null or empty memo also replaces the stored one.
                // Otherwise only a non-empty memo does.
                if (m_Config.OverwriteMemoWhenEmpty)
                {
                    contact.Parameters.Memo = info.Memo;
                }
                else
                {
                    if (!String.IsNullOrEmpty(info.Memo))
                        contact.Parameters.Memo = info.Memo;
                }

                if (m_Config.SaveQualificationInTopic)
                {
                    // The qualification topic is keyed by the qualification id, so repeated
                    // qualifications with the same id update one entry instead of adding another.
                    if (!contact.TopicList.ContainsKey(info.ContactQualificationId))
                    {
                        TopicDataType topicd = new TopicDataType();
                        topicd.Argued = info.Argued;
                        topicd.IsContactQualification = true;
                        topicd.Positive = info.Positive;
                        topicd.Comment = info.ContactQualificationId;
                        
                        // Topic text comes from the memo when UseMemoAsTopic is set and the memo
                        // is not empty. Otherwise it is the admin-configured qualification
                        // description, and it stays unset when no such qualification exists.
                        if (m_Config.UseMemoAsTopic && !String.IsNullOrEmpty(info.Memo))
                        {
                            topicd.Topic = info.Memo;
                        }
                        else
                        {
                            Qualification q = m_config_Admin.GetQualification(info.ContactQualificationId);
                            if (q != null)
                                topicd.Topic = q.Description;
                        }

                        db_Topic topic = new db_Topic(
                              contact.Parameters.ContactId,
                              topicd,
                              (int)info.OriginatorType,
                              info.OriginatorId);

                        contact.TopicList.Add(
                            info.ContactQualificationId,
                            topic);
                    }
                    else
                    {
                        // For an existing entry only the topic text and the Positive flag are
                        // refreshed. Argued and Comment keep their first values.
                        db_Topic topic;
                        if (contact.TopicList.TryGetValue(info.ContactQualificationId, out topic))
                        {
                            if (m_Config.UseMemoAsTopic && !String.IsNullOrEmpty(info.Memo))
                            {
                                topic.Topic = info.Memo;
                            }
                            else
                            {
                                Qualification q = m_config_Admin.GetQualification(info.ContactQualificationId);
                                if (q != null)
                                    topic.Topic = q.Description;
                            }

                            topic.Positive = info.Positive;
                        }
                    }
                }

                MonitoringLog(
                    String.Format(
                    global::A.CO.A(8969),
                    info.ContactId,
                    info.OriginatorType.ToString(),
                    info.OriginatorId,
                    info.Positive.ToString(),
                    info.Argued.ToString()),
                    MonitoringLevel.Dump1);
            }
            else
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warn);
        }

        /// <summary>
        /// Marks that a script was started for an agent on the contact. A new agent entry gets the
        /// InitiatedToParticipate action but no role, unlike ContactPreview.
        /// </summary>
        protected virtual void ContactInitiated(ContactInitiated info)
        {
            MonitoringLog(String.Format(global::A.CO.A(9159), info.AgentId, info.ContactId, info.ScriptId), MonitoringLevel.Dump1);
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                contact.CurrentEventId = info.EventId;

                // Auto-login mirrors ContactPreview, but the contact entry below is created
                // whether or not the agent is known.
                if (!m_AgentList.ContainsKey(info.AgentId) && m_Config.AutoLoginAgent)
                {
                    AutoLoginAgent(
                        info.AgentId,
                        info.ServerId,
                        info.SiteId,
                        info.TimezoneOffset,
                        info.UTCDateTime,
                        MediaType.eVoice);
                }

                ContactAgentActionList agt;
                // For an agent already on the contact only the script fields change, and its
                // action keeps its current value.
                if (contact.CurrentAgentList.TryGetValue(info.AgentId, out agt))
                {
                    agt.ScriptPopup = true;
                    agt.ScriptId = info.ScriptId;
                    
                }
                else
                {
                    contact.CurrentAgentList.Add(info.AgentId, new ContactAgentActionList());
                    contact.CurrentAgentList[info.AgentId].AgentId = info.AgentId;
                    contact.CurrentAgentList[info.AgentId].ScriptPopup = true;
                    contact.CurrentAgentList[info.AgentId].ScriptId = info.ScriptId;
                    
                    if (contact.SetAgentContactAction(
                        info.AgentId,
                        AgentContactAction.InitiatedToParticipate,
                        info.UTCDateTime,
                        info.TimezoneOffset))
                        AgentContactActionChanged(contact, info.AgentId);
                }
            }
            else
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warn);
        }

        /// <summary>
        /// Tracks the start and end of a conference on the head consult. A start measures the
        /// consult time and stamps ConferenceStart; an end adds the conference time, stores the
        /// transfer flag and archives the consult.
        /// </summary>
        protected virtual void VoiceConference(VoiceConference info)
        {
            MonitoringLog(String.Format(global::A.CO.A(9325), info.AgentId, info.ContactId, info.ConferenceStarted), MonitoringLevel.Dump1);
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                contact.CurrentEventId = info.EventId;

                // A conference event without a pending consult has nothing to attach to and is
                // only logged.
                if (contact.CurrentConsultList.Count < 1)
                {
                    MonitoringLog(
                        String.Format(
                        global::A.CO.A(9430),
                        contact.Parameters.ContactId),
                        MonitoringLevel.Warn);
                }
                else
                {
                    if (info.ConferenceStarted)
                    {
                        // Example: connected at 10:00:00 and conference at 10:02:30 gives
                        // ConsultDuration 150. A consult whose connect time is still
                        // DateTime.MaxValue keeps its duration and only logs a warning.
                        if (contact.CurrentConsultList[0].ConnectDateTimeValue != DateTime.MaxValue)
                        {
                            contact.CurrentConsultList[0].ConsultDuration =
                                Convert.ToInt32(
                                info.UTCDateTime.Subtract(
                                contact.CurrentConsultList[0].ConnectDateTimeValue).
                                TotalSeconds);
                        }
                        else
                            MonitoringLog(
                                String.Format(
                                global::A.CO.A(9562),
                                contact.Parameters.ContactId),
                                MonitoringLevel.Warn); 

                        contact.CurrentConsultList[0].ConferenceStart = info.UTCDateTime;
                    }
                    else
                    {
                        // DateTime.MaxValue means no conference start was recorded, and the
                        // duration is left unchanged. Otherwise the seconds are added to any
                        // earlier value, e.g. 20 plus a 90-second phase gives 110.
                        if (contact.CurrentConsultList[0].ConferenceStart != DateTime.MaxValue)
                        {
                            contact.CurrentConsultList[0].ConferenceDuration += 
                                Convert.ToInt32(
                                info.UTCDateTime.Subtract(
                                contact.CurrentConsultList[0].ConferenceStart).
                                TotalSeconds);
                        }
                        else
                            MonitoringLog(
                                String.Format(
                                global::A.CO.A(9728),
                                contact.Parameters.ContactId),
                                MonitoringLevel.Warn);

                        // After this point the next queued consult becomes the head, so later
                        // consult events apply to it.
                        contact.CurrentConsultList[0].Transfered = info.Transferred;
                        contact.HistoryConsultList.Add(contact.CurrentConsultList[0]);
                        contact.CurrentConsultList.RemoveAt(0);
                    }
                }
            }
            else
                MonitoringLog(
                    String.Format(
                    global::A.CO.A(9902),
                    info.ContactId),
                    MonitoringLevel.Warn);
        }
        #endregion
    }
    //--------------------------------------------------------------
    #endregion // class StateMachine
    //--------------------------------------------------------------
}
