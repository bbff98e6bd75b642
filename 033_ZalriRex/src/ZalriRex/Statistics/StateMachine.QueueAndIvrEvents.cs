/*
 * Tracks contact, agent, queue and IVR activity for a statistics state machine by handling one
 * incoming event per method. Most handlers look up the contact in m_ContactList by ContactId and
 * stamp its CurrentEventId. They then update the contact's current lists for agents, queues and
 * IVR sessions, moving finished entries into the matching history lists. Next they recompute the
 * state with CheckContactState or CheckAgentState and the matching setter. ContactStateChanged,
 * AgentStateChanged and AgentContactActionChanged fire only when a setter returns true. An event
 * for an unknown contact is logged as a warning and changes nothing, except in Enqueue and
 * EMailContactOffered, which create the contact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Connector;
using ZalriRex.Data;
using ZalriRex.DataAccess;
using ZalriRex.Dispatcher;
using ZalriRex.ND.Lib.General;
using ZalriRex.ResourceContainer;


namespace ZalriRex.Statistics
{
    public abstract partial class StateMachine
    {
        #region PROTECTED EVENTS

        /// <summary>
        /// Ends one agent's part in a contact. The agent's action is marked Finished, its action
        /// list moves to history, and the contact leaves the agent's CurrentContacts. The agent
        /// state is then recomputed. Last, the contact is finished if nothing still holds it, and
        /// its state is revalidated.
        /// </summary>
        protected virtual void ContactTerminated(Data.ContactTerminated info)
        {
            // 1) Find contact and Kill it
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cntDescription))
            {
                #region CONTACT CHANGES
                // The event id is stamped on the contact before any lookup below, so it is
                // recorded even when the agent parts fail.
                cntDescription.CurrentEventId = info.EventId;
                #region AGENTS
                if (cntDescription.CurrentAgentList.TryGetValue(info.AgentId, out ContactAgentActionList cntActionList))
                {
                    // AgentContactActionChanged fires only when SetAgentContactAction returns
                    // true; the list is archived either way.
                    if (cntDescription.SetAgentContactAction(info.AgentId, AgentContactAction.Finished, info.UTCDateTime, info.TimezoneOffset))
                        AgentContactActionChanged(cntDescription, info.AgentId);
                    // The action list goes into history before it leaves CurrentAgentList, so the
                    // Finished entry set just above is kept with it.
                    cntDescription.HistoryAgentList.Add(cntActionList);
                    cntDescription.CurrentAgentList.Remove(info.AgentId);
                }
                else
                {
                    // An agent the contact does not hold is only logged; the agent, finish and
                    // contact-state steps below still run.
                    MonitoringLog(String.Format(m_MessageList.Message(10003), info.AgentId, info.ContactId));
                }
                #endregion

                #region AGENT
                // On a failed lookup the out variable stays null, and the agent-state block below
                // checks exactly that.
                if (m_AgentList.TryGetValue(info.AgentId, out AgentDescription agentDescription))
                {
                    agentDescription.CurrentEventId = info.EventId;
                    // spezial work ready handling
                    if (agentDescription.CurrentContacts.ContainsKey(info.ContactId)
                        && agentDescription.CurrentContacts[info.ContactId].GetActive(info.AgentId))
                    {
                        // ContactRemovedFromAgent runs only while the contact still sits in the
                        // agent's CurrentContacts and is active for this agent. The entry is
                        // removed on the next line in any case.
                        ContactRemovedFromAgent(agentDescription, agentDescription.CurrentContacts[info.ContactId],
                                                   info.TimezoneOffset, info.UTCDateTime);
                    }
                    agentDescription.CurrentContacts.Remove(info.ContactId);
                }
                else
                {
                    MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Warning);
                }
                #endregion

                #region AGENT STATE CHANGE
                // Runs only when the agent lookup above succeeded, so agentDescription is set here
                // and the pause and waiting ids are only reachable for a known agent.
                if (agentDescription != null)
                {
                    // CheckAgentState runs after the contact left the agent's CurrentContacts, so
                    // the new state reflects the removal. The agent's current pause and waiting
                    // ids are passed through unchanged.
                    if (m_AgentList[info.AgentId].AgentStateChange(CheckAgentState(m_AgentList[info.AgentId]), info.UTCDateTime, info.TimezoneOffset,
                        agentDescription.Parameters.CurrentPauseId,
                        agentDescription.CurrentWaitingId))
                    {
                        bool check = AgentStateChanged(m_AgentList[info.AgentId]);
                    }
                    // Logs the agent's current state after the possible change, whether or not it
                    // changed.
                    MonitoringLog(String.Format(m_MessageList.Message(10201), info.AgentId, m_AgentList[info.AgentId].AgentStateList.Current.Value.ToString()));
                }
                #endregion

                // contact finished
                if ((ContactWorkingAgentCount(cntDescription) == 0) && (cntDescription.CurrentIvrList.Count == 0) && (cntDescription.IsDisconnected || !cntDescription.IsConnected))
                {
                    // A contact finishes only when three things hold: no agent is working it, no
                    // IVR session is current, and it is either flagged disconnected or not
                    // connected. For example, a connected contact that is not yet disconnected and
                    // has no agents stays open.
                    ContactFinished(cntDescription, info.UTCDateTime, info.TimezoneOffset);
                    MonitoringLog(String.Format(m_MessageList.Message(10328), info.ContactId));
                }

                // validate the contact status
                if (cntDescription.Parameters.DialingMode == OutboundMode.Preview)
                {
                    // dont check contact status
                    if (cntDescription.ContactStateList.Current.Value != ContactState.Preview)
                    {
                        // In preview dialing a contact already in the Preview state keeps it. Any
                        // other preview contact has its state recomputed like a non-preview one.
                        if (cntDescription.SetContactState(CheckContactState(cntDescription), info.UTCDateTime, info.TimezoneOffset))
                            ContactStateChanged(cntDescription);
                    }
                }
                else
                {
                    // look up contact state
                    if (cntDescription.SetContactState(CheckContactState(cntDescription), info.UTCDateTime, info.TimezoneOffset))
                        ContactStateChanged(cntDescription);
                }
                MonitoringLog(String.Format(m_MessageList.Message(10455), info.ContactId, cntDescription.ContactStateList.Current.Value.ToString()));
                #endregion
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warning);
            }
            
        }

        /// <summary>
        /// Handles the voice leg of an agent dropping. The contact must be connected and must hold
        /// the agent. With a script popup the agent moves into after-call work and stays on the
        /// contact. Otherwise the agent is finished, archived and detached as in ContactTerminated.
        /// Both paths then recompute the agent and contact states.
        /// </summary>
        protected virtual void VoiceDisconnected(Data.VoiceDisconnected info)
        {
            // A disconnect reported for the agent id held in this resource is only logged and
            // changes no state.
            if (info.AgentId == Res.ND_SIP_MultiServer_Core_VoiceAgentID)
            {
                MonitoringLog(m_MessageList.Message(10604));
            }
            else
            {
                #region CONTACT
                // 1) find existing contact
                if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cntDescription))
                {
                    // Stamped before the IsConnected check, so even an ignored disconnect updates
                    // the contact's event id.
                    cntDescription.CurrentEventId = info.EventId;
                    #region AGENTS

                    if (cntDescription.IsConnected)
                    {
                        if (cntDescription.CurrentAgentList.TryGetValue(info.AgentId, out ContactAgentActionList cntActionList))
                        {
                            MonitoringLog(
                                String.Format(m_MessageList.Message(10697), new object[]
                                                {info.AgentId, cntActionList.ScriptPopup, info.ContactId, cntDescription.IsDisconnected, cntDescription.IsOnHold.ToString()}));
                            // A voice disconnect ends any hold, so IsOnHold is cleared when the
                            // agent's current action is Held.
                            if (cntActionList.Current.Value == AgentContactAction.Held)
                            {
                                cntDescription.IsOnHold = false;
                            }
                            if (cntActionList.ScriptPopup)
                            {
                                MonitoringLog(String.Format(m_MessageList.Message(10967)));
                                // In the popup path the agent stays in CurrentAgentList, so the
                                // contact-finish check in the other branch is not reached here.
                                if (cntDescription.SetAgentContactAction(info.AgentId, AgentContactAction.AfterCallworkStart,
                                    info.UTCDateTime, info.TimezoneOffset))
                                    AgentContactActionChanged(cntDescription, info.AgentId);
                            }
                            else
                            {
                                // Same finish, archive and remove order as in ContactTerminated:
                                // mark Finished, copy to history, then drop from the current list.
                                if (cntDescription.SetAgentContactAction(info.AgentId, AgentContactAction.Finished, info.UTCDateTime, info.TimezoneOffset))
                                    AgentContactActionChanged(cntDescription, info.AgentId);
                                cntDescription.HistoryAgentList.Add(cntActionList);
                                cntDescription.CurrentAgentList.Remove(info.AgentId);

                                #region AGENT
                                if (m_AgentList.TryGetValue(info.AgentId, out AgentDescription agentDescription))
                                {
                                    agentDescription.CurrentEventId = info.EventId;
                                    // As in ContactTerminated, CurrentContacts is checked with
                                    // ContainsKey first, so an agent that does not hold this
                                    // contact is skipped here.
                                    if (agentDescription.CurrentContacts.ContainsKey(info.ContactId)
                                        && agentDescription.CurrentContacts[info.ContactId].GetActive(info.AgentId))
                                    {
                                        ContactRemovedFromAgent(agentDescription, agentDescription.CurrentContacts[info.ContactId],
                                                                   info.TimezoneOffset, info.UTCDateTime);
                                    }
                                    agentDescription.CurrentContacts.Remove(info.ContactId);
                                }
                                else
                                {
                                    MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Warning);
                                }
                                #endregion

                                // check, if job is done (afterworkpopup false)
                                if (ContactWorkingAgentCount(cntDescription) == 0 && cntDescription.IsDisconnected)
                                {
                                    MonitoringLog(String.Format(m_MessageList.Message(11050)));
                                    ContactFinished(cntDescription, info.UTCDateTime, info.TimezoneOffset);
                                }

                            }

                            #region AGENTS STATE CHANGE

                            // Runs for both the popup and non-popup paths. An agent missing from
                            // m_AgentList is skipped here without a warning.
                            if (m_AgentList.ContainsKey(info.AgentId))
                            {
                                if (m_AgentList[info.AgentId].AgentStateChange(CheckAgentState(m_AgentList[info.AgentId]), info.UTCDateTime, info.TimezoneOffset,
                                    m_AgentList[info.AgentId].Parameters.CurrentPauseId,
                                    m_AgentList[info.AgentId].CurrentWaitingId))
                                    AgentStateChanged(m_AgentList[info.AgentId]);

                                MonitoringLog(String.Format(m_MessageList.Message(11171), info.AgentId, m_AgentList[info.AgentId].AgentStateList.Current.Value.ToString()));
                            }
                            #endregion

                            #region CONTACT CONTACT STATE CHANGE

                            // validate contact status
                            if (cntDescription.SetContactState(CheckContactState(cntDescription), info.UTCDateTime, info.TimezoneOffset))
                                ContactStateChanged(cntDescription);
                            // Logs the contact state after revalidation, whether or not it
                            // changed.
                            MonitoringLog(String.Format(m_MessageList.Message(11298), info.ContactId, cntDescription.ContactStateList.Current.Value.ToString()));

                            #endregion
                        }
                        else
                        {
                            // The contact is connected but does not hold this agent. Only the
                            // warning is written, and no state is recomputed.
                            MonitoringLog(String.Format(m_MessageList.Message(11430), info.ContactId, info.AgentId), MonitoringLevel.Warning);
                        }
                    }
                    else
                    {
                        // A contact that is not connected is only logged; no agent or contact
                        // state changes.
                        MonitoringLog(String.Format(m_MessageList.Message(11588), info.ContactId, cntDescription.ContactStateList.Current.Value.ToString(), cntDescription.IsConnected.ToString()));
                    }

                    #endregion
                }
                else
                {
                    MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warning);
                }
                #endregion
            }
        }

        /// <summary>
        /// Closes a contact's stay in one queue. The final wait estimate, position, broadcast
        /// values and adjustment are copied onto the queue entry before EndQueueContact runs. No
        /// CurrentEventId is stamped here.
        /// </summary>
        protected virtual void Dequeue(Data.Dequeue info)
        {
            #region CONTACT CHANGES
            // 1) find existing contact
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cntDescription))
            {
                // update contact
                if (cntDescription.CurrentQueueList.TryGetValue(info.QueueId, out ContactQueueInformation queInfo))
                {
                    queInfo.QueueEstWaiting = info.EstimatedWaiting;
                    queInfo.QueuePostion = info.QueuePosition;
                    queInfo.BroadcastedQueueEstWaiting = info.BroadcastedEstimatedWaiting;
                    queInfo.BroadcastedQueuePosition = info.BroadcastedQueuePosition;
                    queInfo.Adjustment = info.Adjustment;
                    // The last argument is true only when the contact's previous state was
                    // Connected and its current state is Queued. For example, Connected then
                    // Queued gives true, and WaitOffer then Queued gives false.
                    EndQueueContact(cntDescription, info.QueueId, info.UTCDateTime, info.TimezoneOffset,
                                (cntDescription.ContactStateList.Previous.Value == ContactState.Connected
                                && cntDescription.ContactStateList.Current.Value == ContactState.Queued));
                }
                else
                {
                    MonitoringLog(String.Format(m_MessageList.Message(11808), info.ContactId, info.QueueId), MonitoringLevel.Warning);
                }
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warning);
            }
            #endregion
        }

        /// <summary>
        /// Registers a new inbound email contact. An offer for a contact id already in
        /// m_ContactList is logged and ignored, with no fields overwritten.
        /// </summary>
        protected virtual void EMailContactOffered(Data.EMailContactOffered info)
        {

            #region CONTACT CHANGES
            // 1) new contact or update nessesary?
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cntDescription))
            {
                // ignored
                MonitoringLog(m_MessageList.Message(21001), MonitoringLevel.Warning);
                return;
            }
            else
            {
                // new contact
                m_ContactList.Add(info.ContactId, new ContactDescription());
                // Every field is read back through the dictionary indexer after the Add, so all
                // writes go to the instance just stored.
                m_ContactList[info.ContactId].CurrentEventId = info.EventId;
                m_ContactList[info.ContactId].Parameters.ContactId = info.ContactId;
                m_ContactList[info.ContactId].Parameters.ContactType = MediaType.email;
                m_ContactList[info.ContactId].Parameters.ActivityId = info.ActivityId;
                m_ContactList[info.ContactId].Parameters.CampaignId = info.CampaignId;
                m_ContactList[info.ContactId].Parameters.Originator = info.Originator;
                m_ContactList[info.ContactId].Parameters.Destination = info.Destination;
                m_ContactList[info.ContactId].Parameters.Subject = info.Subject;
                m_ContactList[info.ContactId].Parameters.ServerId = info.ServerId;
                m_ContactList[info.ContactId].Parameters.SiteId = info.SiteId;
                m_ContactList[info.ContactId].Parameters.ContactDirection = ContactDirection.Inbound;

                // WaitOffer is set and reported first, then the state is recomputed.
                // ContactStateChanged can therefore fire twice, and WaitOffer is recorded even
                // when it is replaced right away.
                if (m_ContactList[info.ContactId].SetContactState(ContactState.WaitOffer, info.UTCDateTime, info.TimezoneOffset))
                    ContactStateChanged(m_ContactList[info.ContactId]);
                if (m_ContactList[info.ContactId].SetContactState(CheckContactState(m_ContactList[info.ContactId]), info.UTCDateTime, info.TimezoneOffset)==true)
                    ContactStateChanged(m_ContactList[info.ContactId]);
            }
            #endregion
        }

        /// <summary>
        /// Has no body, so consult ends change no statistics here; being virtual, a derived state
        /// machine can override it.
        /// </summary>
        protected virtual void EndConsult(Data.EndConsult info)
        {
        }

        /// <summary>
        /// Closes the contact's IVR session and restarts its queue timing. A contact is expected to
        /// have exactly one current IVR. None gives a warning and no change, while more than one
        /// gives a warning and processing continues. Afterwards every current queue entry is
        /// archived and reopened from the IVR end time.
        /// </summary>
        protected virtual void EndIVR(Data.EndIVR info)
        {
            #region CONTACT CHANGES
            // 1) find existing contact
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cntDescription))
            {
                cntDescription.CurrentEventId = info.EventId;
                if (cntDescription.CurrentIvrList.Count < 1)
                {
                    MonitoringLog(String.Format(m_MessageList.Message(11899), info.ContactId), MonitoringLevel.Warning);
                }
                else
                {
                    if (cntDescription.CurrentIvrList.Count > 1)
                    {
                        MonitoringLog(String.Format(m_MessageList.Message(11968), info.ContactId), MonitoringLevel.Warning);
                    }
                    if (cntDescription.CurrentIvrList.TryGetValue(info.IvrId, out ContactIvrInformation ivr))
                    {
                        // The duration runs from the session's start to this event's UTC time.
                        ivr.Duration = info.UTCDateTime.Subtract(ivr.StartDateTime);
                        ivr.AddProperty(Config.IvrInfoEnd, Res.ND_yes, info.UTCDateTime, info.TimezoneOffset);
                        cntDescription.HistoryIvrList.Add(ivr);
                    }
                    else
                    {
                        MonitoringLog(String.Format(m_MessageList.Message(12039), info.ContactId, info.IvrId), MonitoringLevel.Warning);
                        // When no current IVR has this IvrId, the first entry as enumerated is
                        // closed and archived in its place. It does not get the end property that
                        // a matched session receives.
                        cntDescription.CurrentIvrList.ElementAt(0).Value.Duration = info.UTCDateTime.Subtract(cntDescription.CurrentIvrList.ElementAt(0).Value.StartDateTime);
                        cntDescription.HistoryIvrList.Add(cntDescription.CurrentIvrList.ElementAt(0).Value);
                    }

                    // Clears every current IVR entry, including any beyond the one archived above,
                    // which do not reach HistoryIvrList.
                    cntDescription.CurrentIvrList.Clear();
                    // The state is recomputed after the IVR list is empty, so CheckContactState
                    // sees no current IVR. The queue entries are still present, since they are
                    // re-added under the same ids below.
                    if (m_ContactList[info.ContactId].SetContactState(CheckContactState(m_ContactList[info.ContactId]), info.UTCDateTime, info.TimezoneOffset))
                        ContactStateChanged(m_ContactList[info.ContactId]);

                    // Queue time spent during IVR is split off. For example, a contact queued in
                    // Q1 at 10:00 whose IVR ends at 10:02 gets a Q1 history entry lasting 2
                    // minutes and a fresh Q1 entry starting at 10:02.
                    if (cntDescription.CurrentQueueList.Count > 0)
                    {
                        List<string> keys = new List<string>();
                        SortedList<string, ZalriRex.Data.QueueType> QueueTypelist = new SortedList<string, ZalriRex.Data.QueueType>();
                        // Looping over a ToList snapshot lets entries be removed from
                        // CurrentQueueList inside the loop.
                        foreach (ContactQueueInformation que in cntDescription.CurrentQueueList.Values.ToList())
                        {
                            keys.Add(que.Id);
                            QueueTypelist.Add(que.Id, que.QueueType);
                            que.Duration = info.UTCDateTime.Subtract(que.StartDateTime);
                            cntDescription.HistoryQueueList.Add(que);
                            cntDescription.CurrentQueueList.Remove(que.Id);
                        }
                        foreach (string q in keys)
                        {
                            // QT carries the queue type captured in the first loop, so each
                            // reopened entry keeps its original type.
                            ZalriRex.Data.QueueType QT = QueueType.bestagent;

                            if(QueueTypelist.ContainsKey(q)) QT = QueueTypelist[q];

                            // Reopened entries get QueueReason.General with an empty TimeSpan,
                            // unlike Enqueue, which passes 1 and may choose AfterIvr.
                            cntDescription.CurrentQueueList.Add(q, new ContactQueueInformation(q, info.UTCDateTime, info.TimezoneOffset, new TimeSpan(), 0, QueueReason.General,QT));
                        }
                    }
                }
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warning);
            }
            #endregion
        }

        /// <summary>
        /// Puts a contact into a queue, creating the contact first when its id is unknown. A
        /// disconnected contact is ignored, and so is a queue id the contact is already in.
        /// Otherwise a new queue entry is added and the contact state recomputed.
        /// </summary>
        protected virtual void Enqueue(Data.Enqueue info)
        {
            #region CONTACT
            //1) Update Existing or create new Contact
            if (!m_ContactList.ContainsKey(info.ContactId))
            {
                // The lookup below still checks the id, so the warning branch runs if the contact
                // did not get registered.
                CreateContact(info.UTCDateTime, info.TimezoneOffset, info.ContactId);
            }

            // 1) find existing contact
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cntDescription))
            {
                cntDescription.CurrentEventId = info.EventId;
                #region CHECK STATE
                if (cntDescription.IsDisconnected)
                {
                    // Returns after the event id was stamped, so an ignored enqueue still updates
                    // CurrentEventId.
                    MonitoringLog(String.Format(m_MessageList.Message(12142), info.ContactId));
                    return;
                }
                // IsTransferd is cleared for every enqueue on a connected contact, even one
                // rejected below as a duplicate queue.
                cntDescription.IsTransferd = false;
                #endregion
                #region QUEUE CHANGES
                if (cntDescription.CurrentQueueList.TryGetValue(info.QueueId, out ContactQueueInformation contactQueueInfo))
                {
                    // ignore enqueue message
                    MonitoringLog(String.Format(m_MessageList.Message(12294), info.ContactId, info.QueueId), MonitoringLevel.Warning);
                }
                else
                {
                    // add queue information
                    if (cntDescription.CurrentIvrList.Count > 0)
                        cntDescription.CurrentQueueList.Add(info.QueueId, new ContactQueueInformation(info.QueueId, info.UTCDateTime, info.TimezoneOffset, new TimeSpan(), 1, QueueReason.AfterIvr, info.QueueType));
                    else
                        cntDescription.CurrentQueueList.Add(info.QueueId, new ContactQueueInformation(info.QueueId, info.UTCDateTime, info.TimezoneOffset, new TimeSpan(), 1, QueueReason.General, info.QueueType));

                    // The estimate, adjustment, position and a Sequence of 1 are written after the
                    // Add through the indexer, onto the new entry.
                    cntDescription.CurrentQueueList[info.QueueId].QueueEstWaiting = info.EstimatedWaiting;
                    cntDescription.CurrentQueueList[info.QueueId].Adjustment = info.Adjustment;
                    cntDescription.CurrentQueueList[info.QueueId].QueuePostion = info.QueuePosition;
                    cntDescription.CurrentQueueList[info.QueueId].Sequence = 1;

                    if (m_ContactList[info.ContactId].SetContactState(CheckContactState(m_ContactList[info.ContactId]), info.UTCDateTime, info.TimezoneOffset) == true)
                    {
                        ContactStateChanged(m_ContactList[info.ContactId]);
                    }
                }
                #endregion
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warning);
            }
            #endregion
        }

        /// <summary>
        /// Records a property reported by an IVR session. Every report is logged first, even for
        /// unknown contacts.
        /// </summary>
        protected virtual void IVRInfo(Data.IVRInfo info)
        {
            MonitoringLog(String.Format(m_MessageList.Message(12387), info.ContactId, info.Property, info.Value));
            #region CONTACT CHANGES
            // 1) find existing contact
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cntDescription))
            {
                cntDescription.CurrentEventId = info.EventId;
                if (cntDescription.CurrentIvrList.TryGetValue(info.IvrId, out ContactIvrInformation ivr))
                {
                    // Only the property named by m_Config.IvrInfoPositive drives the positive
                    // flag. For example, the value "2" sets IsIvrPositive to true, while "0" or
                    // "-1" sets it to false. int.Parse throws on a non-integer value, leaving the
                    // handler before AddProperty.
                    if (info.Property == m_Config.IvrInfoPositive)
                    {
                        ivr.EndState = int.Parse(info.Value);
                        if (ivr.EndState > 0) cntDescription.IsIvrPositive = true; else cntDescription.IsIvrPositive = false;
                    }
                    // Every property, including the positive one, is stored on the IVR with its
                    // timestamp.
                    ivr.AddProperty(info.Property, info.Value, info.UTCDateTime, info.TimezoneOffset);
                }
                else
                {
                    // ignore the ivrinfo message
                    if (cntDescription.CurrentIvrList.Count == 0)
                        MonitoringLog(String.Format(m_MessageList.Message(12541), info.ContactId, info.IvrId), MonitoringLevel.Warning);
                    else
                        MonitoringLog(String.Format(m_MessageList.Message(12632), info.ContactId, info.IvrId), MonitoringLevel.Warning);
                }
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warning);
            }
            #endregion
        }

        /// <summary>
        /// Marks the contact closed and stores the closing reaction and its value. It also logs an
        /// overflow record with an email originator, the contact's ActivityId, condition NoMatch
        /// and an empty condition value. The contact state is then recomputed. Unlike Overflow,
        /// this handler does not skip disconnected contacts.
        /// </summary>
        protected virtual void ActivityIsClosed(Data.ActivityIsClosed info)
        {
            #region CONTACT CHANGES
            // 1) find existing contact
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cntDescription))
            {
                cntDescription.CurrentEventId = info.EventId;
                cntDescription.IsClosed = true;
                cntDescription.ClosingReaction = info.Reaction;
                cntDescription.ClosingReactionValue = info.ReactionValue;
                cntDescription.OverflowList.Add(new db_Overflow(info.ContactId, info.UTCDateTime, info.TimezoneOffset, (int)OriginatorType.email, cntDescription.Parameters.ActivityId, (int)OverflowCondition.NoMatch, string.Empty, (int)info.Reaction, info.ReactionValue));
                if (m_ContactList[info.ContactId].SetContactState(CheckContactState(m_ContactList[info.ContactId]), info.UTCDateTime, info.TimezoneOffset))
                    ContactStateChanged(m_ContactList[info.ContactId]);
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warning);
            }
            #endregion
        }

        /// <summary>
        /// Records an overflow decision for the contact and recomputes its state. A disconnected
        /// contact is skipped before its event id is stamped, whereas Enqueue stamps it first.
        /// </summary>
        protected virtual void Overflow(Data.Overflow info)
        {
            #region CONTACT CHANGES
            // 1) find existing contact
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cntDescription))
            {
                if (cntDescription.IsDisconnected)
                {
                    MonitoringLog(String.Format(m_MessageList.Message(12753), info.ContactId));
                    return;
                }
                cntDescription.CurrentEventId = info.EventId;
                cntDescription.OverflowList.Add(new db_Overflow(info.ContactId, info.UTCDateTime, info.TimezoneOffset, (int)info.OriginatorType,info.OriginatorId, (int)info.Condition, info.ConditionValue, (int)info.Reaction, info.ReactionValue));
                // When the overflow came from a queue the contact is currently in, that queue
                // entry is flagged IsToOverflow. A queue id the contact is not in adds only the
                // record.
                if (info.OriginatorType == OriginatorType.queue)
                {
                    if (cntDescription.CurrentQueueList.TryGetValue(info.OriginatorId, out ContactQueueInformation queue))
                    {
                        queue.IsToOverflow=true;
                    }
                }
                if (m_ContactList[info.ContactId].SetContactState(CheckContactState(cntDescription), info.UTCDateTime, info.TimezoneOffset))
                    ContactStateChanged(cntDescription);
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warning);
            }
            #endregion
        }

        /// <summary>
        /// Marks dialing finished. Communication time starts and setup time stops at this event
        /// only when voice reconnect is not configured for setup and the contact is a phone
        /// contact.
        /// </summary>
        protected virtual void PhoneContactAccepted(Data.PhoneContactAccepted info)
        {
            #region CONTACT
            // 1) find existing contact
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cntDescription))
            {
                // com start
                cntDescription.IsDialingFinished = true;
                if (!m_Config.Processing_UseVoiceReconnectForSetup && cntDescription.Parameters.ContactType == MediaType.phone)
                {
                    // Both timers use the same event timestamp, so setup ends exactly where
                    // communication begins.
                    ComDurationStart(info.UTCDateTime, cntDescription);
                    SetupDurationStop(info.UTCDateTime, cntDescription);
                }
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warning);
            }
            #endregion
        }

        /// <summary>
        /// Starts communication timing without any of the conditions checked in
        /// PhoneContactAccepted. It also clears IsDisconnected and sets the dialing state to
        /// Accepted. It does not recompute the contact state.
        /// </summary>
        protected virtual void PhoneContactConnected(Data.PhoneContactConnected info)
        {
            #region CONTACT
            // 1) find existing contact
            if (m_ContactList.TryGetValue(info.ContactId, out ContactDescription cntDescription))
            {
                // com start
                cntDescription.IsDialingFinished = true;
                cntDescription.IsDisconnected = false;
                cntDescription.DialingState = ContactInternalDialingState.Accepted;
                ComDurationStart(info.UTCDateTime, cntDescription);
                SetupDurationStop(info.UTCDateTime, cntDescription);
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warning);
            }
            #endregion
        }

        #endregion

    }
}
