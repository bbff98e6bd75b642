/*
 * Keeps a supervisor's live view of contacts, agents, queues and inbound and outbound activities
 * in step with contact events, by overriding the StateMachine handlers in this partial class. Most
 * handlers record whether the contact was already in m_ContactList, call the base handler, then
 * call OnSupervisionItemAdded, OnSupervisionItemChanged or OnSupervisionItemRemoved for what was
 * touched. The queue and activity handlers also adjust the Waiting, ActiveContacts, MaxQueueSize,
 * OldestEnqueue and MaxWaitingTime counters in m_QueueList, m_InboundList and m_OutboundList. The
 * offer and dialing handlers create a placeholder activity entry when its id is unknown.
 * ContactTerminated can move a finished contact from m_ContactList into m_ContactHistoryList.
 */
#define TRACE

/// CRSTATEMACHINE

/// 3.0.0.143

/// <summary>State Machine Supervisor.</summary>

namespace ZalriRex.Statistics
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    using ZalriRex.ApplicationServer;
    using ZalriRex.ApplicationServer.Diagnostics;
    using ZalriRex.ApplicationServer.Statistics.DRD;
    using ZalriRex.Data;
    using ZalriRex.Stateserver.Requests;
    using ZalriRex.Supervision;

    /// <summary>
    /// State Machine Supervisor class.
    /// </summary>
    public partial class StateMachineSupervisor : StateMachine
    {
        /// <summary>
        /// Contacts the terminated.
        /// </summary>
        /// <param name="info">The info.</param>
        protected override void ContactTerminated(ContactTerminated info)
        {
            // Presence is taken before the base call, so the early returns below depend on whether
            // the contact and agent were known when the event arrived, not afterwards.
            bool contactFound = m_ContactList.ContainsKey(info.ContactId);
            bool agentFound = m_AgentList.ContainsKey(info.AgentId);
            // Stays false when the contact is unknown; it is only set from the contact's
            // CurrentAgentList before base.ContactTerminated runs.
            bool agentOnCall = false;

            MonitoringLog(String.Format("StateMachineSupervisor.ContactTerminated: for agentid={0} contactid={1}", info.AgentId, info.ContactId), MonitoringLevel.Verbose);

            // Check if the agent is still on the call (clean disconnect)
            ContactDescription cd;
            // This check has to come before the base call so that agentOnCall reflects the agent's
            // link to the contact before termination is applied.
            if (m_ContactList.TryGetValue(info.ContactId, out cd))
            {
                ContactAgentActionList cal;
                if (cd.CurrentAgentList.TryGetValue(info.AgentId, out cal))
                {
                    // Reads cal.Current.Value for the log, so an agent entry with no current
                    // action would fail here.
                    MonitoringLog(String.Format("StateMachineSupervisor.ContactTerminated: Agent {0} in current agent is with state {1} for contactid={2}",
                        info.AgentId, cal.Current.Value.ToString(), info.ContactId), MonitoringLevel.Verbose);
                    agentOnCall = true;  
                }
                else
                {
                    MonitoringLog(String.Format("StateMachineSupervisor.ContactTerminated: Agent {0} not in current agent for contactid={1}",
                        info.AgentId, info.ContactId), MonitoringLevel.Warning);
                    agentOnCall = false;
                }
            }

            // The base handler runs between the two lookups of the contact, so the second lookup
            // below sees its effects.
            base.ContactTerminated(info);

            // A contact unknown at entry ends the handler here: no agent notification is sent and
            // no removal is tried.
            if (contactFound)
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            else
                return;

            // Removal also needs the agent to have been known at entry; with contact known but
            // agent unknown only the contact notification goes out.
            if (agentFound)
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
            else
                return;

            // Check if the contact is disconnected while the agent was on it - in which case remove it
            if (m_ContactList.TryGetValue(info.ContactId, out cd))
            {
                // After the base call the contact is looked up again; if it is gone, the else
                // branch at the end logs message 21000 as a warning.
                MonitoringLog(String.Format("StateMachineSupervisor.ContactTerminated: Contact {0} exists with state of {1} and inAgentList={2}",
                    info.ContactId, cd.ContactStateList.Current.Value.ToString(), agentOnCall.ToString()), MonitoringLevel.Verbose);
                // Only a contact that this agent was on before termination is a candidate for
                // removal.
                if (agentOnCall)
                {
                    ContactDescription dCD;
                    // The contact is removed only when its current state is DISCONNECTED; any
                    // other state only logs the CurrentAgentList count.
                    if (cd.ContactStateList.Current.Value == ContactState.DISCONNECTED)
                    {
                        // An id already in m_ContactHistoryList blocks removal entirely, so a
                        // second termination for the same contact logs message 21007 instead of
                        // adding a duplicate key.
                        if (!m_ContactHistoryList.TryGetValue(info.ContactId, out dCD))
                        {
                            MonitoringLog(String.Format("StateMachineSupervisor.ContactTerminated: Processing Removal of Contact {0}", info.ContactId), MonitoringLevel.Verbose);

                            // History is optional: with ContactKeepHistory off, the description is
                            // dropped once it leaves m_ContactList.
                            if (m_Config.ContactKeepHistory)
                                m_ContactHistoryList.Add(info.ContactId, cd);

                            // Removal from the live list is notified first; the ContactHistory
                            // addition follows only when history is kept, matching the insert a
                            // few lines above.
                            bool result = m_ContactList.Remove(info.ContactId);
                            OnSupervisionItemRemoved(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.Contact));
                            if (m_Config.ContactKeepHistory)
                            {
                                OnSupervisionItemAdded(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.ContactHistory));
                            }
                        }
                        else
                            MonitoringLog(String.Format(m_MessageList.Message(21007), info.ContactId), MonitoringLevel.Warning);
                    }
                    else
                    {
                        // Reached when the agent was on the contact but its state is not
                        // DISCONNECTED; the contact stays in m_ContactList.
                        MonitoringLog(String.Format("StateMachineSupervisor.ContactTerminated: Contact {0} with even count of {1}",
                            info.ContactId, cd.CurrentAgentList.Count), MonitoringLevel.Verbose);
                    }
                }
            }
            else
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warning);
        }

        /// <summary>
        /// Dequeues the specified info.
        /// </summary>
        /// <param name="info">The info.</param>
        protected override void Dequeue(Dequeue info)
        {
            // Unlike Enqueue, the direction and activity come from the event itself, not from the
            // stored contact, so this works even if the contact is not in m_ContactList.
            MonitoringLog(String.Format("StateMachineSupervisor.Dequeue: For contact {0} and queue {1}", info.ContactId, info.QueueId), MonitoringLevel.Verbose);
            // The adjustment is added as given, so its sign and size come from the event; for
            // example Adjustment -1 lowers an inbound activity's Waiting and ActiveContacts by 1
            // each.
            switch (info.Direction)
            {
                case ContactDirection.input:
                    // Contacts with direction input touch no counters; only message 21003 is
                    // logged.
                    MonitoringLog(m_MessageList.Message(21003), MonitoringLevel.Warning);
                    break;

                case ContactDirection.inbound:
                    Inbound inbound;
                    // An activity id missing from m_InboundList is skipped with no log and no
                    // entry created.
                    if (m_InboundList.TryGetValue(info.ActivityId, out inbound))
                    {
                        inbound.RealTime.Waiting += info.Adjustment;
                        inbound.RealTime.ActiveContacts += info.Adjustment;
                    }
                    break;
                case ContactDirection.outbound:
                    Outbound outbound;
                    if (m_OutboundList.TryGetValue(info.ActivityId, out outbound))
                    {
                        // Outbound activities track Waiting only; ActiveContacts is not changed
                        // for them.
                        outbound.RealTime.Waiting += info.Adjustment;
                    }
                    break;
            }
            // The base handler runs after the counters are adjusted, and no supervision
            // notification is sent from this override.
            base.Dequeue(info);
        }

        /// <summary>
        /// Ends the IVR.
        /// </summary>
        /// <param name="info">The info.</param>
        protected override void EndIVR(EndIVR info)
        {
            // Captured before the base call so a contact known at entry still gets its change
            // notification whatever the base handler does to the list.
            bool contactFound = m_ContactList.ContainsKey(info.ContactId);
            base.EndIVR(info);
            //update contact list if it was found
            if (contactFound) OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
        }

        /// <summary>
        /// Enqueues the specified info.
        /// </summary>
        /// <param name="info">The info.</param>
        protected override void Enqueue(Enqueue info)
        {
            // Presence before the base call; combined with a second check after it, so a contact
            // that is known either before or after base.Enqueue gets a contact notification.
            bool isQueued = m_ContactList.ContainsKey(info.ContactId);

            ContactDescription cd;
            bool isAlreadyQueued = false;
            // When the contact is unknown nothing here runs and the event goes straight to the
            // base handler.
            if (m_ContactList.TryGetValue(info.ContactId, out cd))
            {
                ContactQueueInformation cqi;
                // A queue already in the contact's CurrentQueueList marks a repeat enqueue, which
                // later skips the queue counters so Waiting is not raised twice for the same
                // queue.
                if (cd.CurrentQueueList.TryGetValue(info.QueueId, out cqi))
                {
                    isAlreadyQueued = true;
                }

                // A disconnected contact ends the handler before the base call, so the base state
                // machine never sees this enqueue.
                if (cd.IsDisconnected)
                {
                    MonitoringLog(String.Format("StateMachineSupervisor.Enqueue : IGNORING ENQUEUE Because contactid={0} has already been disconnected", info.ContactId), MonitoringLevel.Verbose);
                    return;
                }

                // Direction and activity come from the contact's stored parameters here, unlike
                // Dequeue which reads them from the event.
                switch (cd.Parameters.ContactDirection)
                {
                    case ContactDirection.input:
                        MonitoringLog(m_MessageList.Message(21003), MonitoringLevel.Warning);
                        break;

                    case ContactDirection.inbound:
                        Inbound inbound;
                        if (m_InboundList.TryGetValue(cd.Parameters.ActivityId, out inbound))
                        {
                            inbound.RealTime.Waiting += info.Adjustment;
                            inbound.RealTime.ActiveContacts += info.Adjustment;
                        }
                        break;

                    case ContactDirection.outbound:
                        Outbound outbound;
                        if (m_OutboundList.TryGetValue(cd.Parameters.ActivityId, out outbound))
                        {
                            outbound.RealTime.Waiting += info.Adjustment;
                        }
                        break;
                }
            }
            // Runs for both known and unknown contacts, but after the activity counters above have
            // been adjusted.
            base.Enqueue(info);

            // update contact list if contact still exists in it
            if (isQueued || m_ContactList.ContainsKey(info.ContactId))
            {
                // Sent before any queue handling, so a contact notification goes out even when the
                // queue counters are then skipped.
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            }
            else
                return;

            // update queue lists if contact actually queued
            if (m_ContactList.TryGetValue(info.ContactId, out cd))
            {
                // Only a first enqueue to this queue updates queue statistics; a repeat enqueue
                // produces just the contact notification above.
                if (!isAlreadyQueued)
                {
                    Queue queue;
                    if (m_QueueList.TryGetValue(info.QueueId, out queue))
                    {
                        // Enqueue adds one more than the adjustment; for example Adjustment 0
                        // raises Waiting by 1 and Adjustment 2 raises it by 3.
                        queue.RealTime.Waiting += info.Adjustment + 1;
                        AddRealTimeTeamQueueInfo(queue);
                        // MaxQueueSize is a running high-water mark: Waiting 7 against a recorded
                        // maximum of 5 sets it to 7, and it is never lowered here.
                        if (queue.RealTime.Waiting > queue.History.MaxQueueSize) queue.History.MaxQueueSize = queue.RealTime.Waiting;
                        // CalcOldestQueued yields ticks; dividing by TimeSpan.TicksPerSecond
                        // (10,000,000) stores whole seconds, so 25,000,000 ticks become 2 and the
                        // half second is lost.
                        queue.RealTime.OldestEnqueue = CalcOldestQueued(info.QueueId) / TimeSpan.TicksPerSecond;

                        // The seconds are multiplied back into ticks to rebuild a DateTime, and
                        // the wait is the event time minus that moment; a wait of 90 seconds
                        // replaces a recorded maximum of 60.
                        if (info.UTCDateTime.Subtract(new DateTime(queue.RealTime.OldestEnqueue * TimeSpan.TicksPerSecond)) > queue.History.MaxWaitingTime)
                        {
                            queue.History.MaxWaitingTime = info.UTCDateTime.Subtract(new DateTime(queue.RealTime.OldestEnqueue * TimeSpan.TicksPerSecond));
                        }

                        // A personal queue shares its id with an agent, so the change is reported
                        // on that agent, and only if the agent is in m_AgentList; other queues get
                        // a Realtime and History refresh.
                        if (queue.Type == QueueType.personal)
                        {
                            if (m_AgentList.ContainsKey(info.QueueId)) OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.QueueId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
                        }
                        else
                            OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.QueueId, SupervisionDataClass.Queue, SupervisionRefreshType.Realtime | SupervisionRefreshType.History));
                        //when contact is enqueued we must also add this to related inbound object
                        Inbound inbound;
                        // The activity's OldestEnqueue is recomputed across its queued contacts,
                        // again truncated to whole seconds, and the inbound activity is notified;
                        // outbound activities are not updated here.
                        if (m_InboundList.TryGetValue(cd.Parameters.ActivityId, out inbound))
                        {
                            inbound.RealTime.OldestEnqueue = CalcOldestQueuedForActivity(cd.Parameters.ActivityId) / TimeSpan.TicksPerSecond;
                            OnSupervisionItemChanged(new SupervisionChangeEventArgs(inbound.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.Realtime));
                        }
                    }
                    else
                    {
                        // The queue is not yet known, so a placeholder entry is created with
                        // description message 20600 and the type carried by the event.
                        try
                        {
                            m_QueueList.Add(info.QueueId, new Queue());
                            m_QueueList[info.QueueId].Id = info.QueueId;
                            m_QueueList[info.QueueId].Description = m_MessageList.Message(20600);
                            m_QueueList[info.QueueId].Type = info.QueueType;
                            // Starts from a new Queue, so Waiting ends at Adjustment + 1 unless
                            // the constructor sets another start value.
                            m_QueueList[info.QueueId].RealTime.Waiting += info.Adjustment + 1;
                            if (m_QueueList[info.QueueId].RealTime.Waiting > m_QueueList[info.QueueId].History.MaxQueueSize) m_QueueList[info.QueueId].History.MaxQueueSize = m_QueueList[info.QueueId].RealTime.Waiting;
                            m_QueueList[info.QueueId].RealTime.OldestEnqueue = CalcOldestQueued(info.QueueId) / TimeSpan.TicksPerSecond;

                            if (info.UTCDateTime.Subtract(new DateTime(m_QueueList[info.QueueId].RealTime.OldestEnqueue * TimeSpan.TicksPerSecond)) > m_QueueList[info.QueueId].History.MaxWaitingTime)
                            {
                                m_QueueList[info.QueueId].History.MaxWaitingTime = info.UTCDateTime.Subtract(new DateTime(m_QueueList[info.QueueId].RealTime.OldestEnqueue * TimeSpan.TicksPerSecond));
                            }

                            if (m_QueueList[info.QueueId].Type == QueueType.personal)
                            {
                                if (m_AgentList.ContainsKey(info.QueueId))
                                {
                                    // A new personal queue is linked to the agent of the same id
                                    // through PersonnelQueue before that agent is notified.
                                    m_AgentList[info.QueueId].PersonnelQueue = m_QueueList[info.QueueId];
                                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.QueueId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
                                }
                            }
                            else
                                OnSupervisionItemAdded(new SupervisionEventArgs(info.QueueId, SupervisionDataClass.Queue));
                            //when contact is enqueued we must also add this to related inbound object
                            Inbound inbound;
                            if (m_InboundList.TryGetValue(cd.Parameters.ActivityId, out inbound))
                            {
                                inbound.RealTime.OldestEnqueue = CalcOldestQueuedForActivity(cd.Parameters.ActivityId) / TimeSpan.TicksPerSecond;
                                OnSupervisionItemChanged(new SupervisionChangeEventArgs(inbound.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.Realtime));
                            }
                            // Message 21601 is logged as a warning once the placeholder queue and
                            // its notifications are complete.
                            MonitoringLog(m_MessageList.Message(21601), MonitoringLevel.Warning);
                        }
                        catch (System.Exception ex)
                        {
                            // Any exception while building the queue is logged as error 22600 with
                            // the exception text and swallowed, so the handler returns normally.
                            MonitoringLog(m_MessageList.Message(22600), MonitoringLevel.Error);
                            MonitoringLog(ex.ToString(), MonitoringLevel.Error);
                        }
                    }
                }
            }
            else
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warning);
        }

        /// <summary>
        /// Queues the position changed.
        /// </summary>
        /// <param name="info">The info.</param>
        protected override void QueuePositionChanged(QueuePositionChanged info)
        {
            // Same before-and-after presence rule as Enqueue: a contact known either before or
            // after the base call gets a contact notification.
            bool isQueued = m_ContactList.ContainsKey(info.ContactId);

            ContactDescription cd;
            // update lists if activity associated with this contact
            if (m_ContactList.TryGetValue(info.ContactId, out cd))
            {
                // A disconnected contact ends the handler before the base call, so the base state
                // machine never sees this position change.
                if(cd.IsDisconnected)
                {
                    MonitoringLog(String.Format("StateMachineSupervisor.Enqueue : IGNORING ENQUEUE Because contactid={0} has already been disconnected", info.ContactId), MonitoringLevel.Verbose);
                    return;
                }

                switch (cd.Parameters.ContactDirection)
                {
                    case ContactDirection.input:
                        MonitoringLog(m_MessageList.Message(21003), MonitoringLevel.Warning);
                        break;

                    case ContactDirection.inbound:
                        Inbound inbound;
                        if (m_InboundList.TryGetValue(cd.Parameters.ActivityId, out inbound))
                        {
                            // Unlike Enqueue, the inbound counters here change by exactly the
                            // adjustment and the activity is notified straight away.
                            inbound.RealTime.Waiting += info.Adjustment;
                            inbound.RealTime.ActiveContacts += info.Adjustment;
                            OnSupervisionItemChanged(new SupervisionChangeEventArgs(cd.Parameters.ActivityId, SupervisionDataClass.Inbound, SupervisionRefreshType.Realtime));
                        }
                        break;

                    case ContactDirection.outbound:
                        Outbound outbound;
                        if (m_OutboundList.TryGetValue(cd.Parameters.ActivityId, out outbound))
                        {
                            // Outbound activities again change only Waiting, and are notified
                            // here, which Enqueue does not do.
                            outbound.RealTime.Waiting += info.Adjustment;
                            OnSupervisionItemChanged(new SupervisionChangeEventArgs(cd.Parameters.ActivityId, SupervisionDataClass.Outbound, SupervisionRefreshType.Realtime));
                        }
                        break;
                }
            }
                // Called whether or not the contact was found, after the activity counters have
                // been adjusted.
                base.QueuePositionChanged(info);

            // update contacts list if contact is still in it
            if (isQueued || m_ContactList.ContainsKey(info.ContactId))
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            }
            else
                return;

            // update queue lists when queued contact is QueuePositionChanged
            if (m_ContactList.TryGetValue(info.ContactId, out cd))
            {
                Queue queue;
                // An unknown queue is not created here; the queue statistics and the inbound
                // OldestEnqueue are then left unchanged.
                if (m_QueueList.TryGetValue(info.QueueId, out queue))
                {
                    // No extra one is added here, unlike Enqueue; Adjustment 0 leaves Waiting
                    // unchanged and only the derived values below are refreshed.
                    queue.RealTime.Waiting += info.Adjustment;
                    AddRealTimeTeamQueueInfo(queue);
                    if (queue.RealTime.Waiting > queue.History.MaxQueueSize) queue.History.MaxQueueSize = queue.RealTime.Waiting;
                    // Recomputed from CalcOldestQueued and stored in whole seconds, the same way
                    // as in Enqueue, so the wait comparison below uses the same truncated time.
                    queue.RealTime.OldestEnqueue = CalcOldestQueued(info.QueueId) / TimeSpan.TicksPerSecond;

                    if (info.UTCDateTime.Subtract(new DateTime(queue.RealTime.OldestEnqueue * TimeSpan.TicksPerSecond)) > queue.History.MaxWaitingTime)
                    {
                        queue.History.MaxWaitingTime = info.UTCDateTime.Subtract(new DateTime(queue.RealTime.OldestEnqueue * TimeSpan.TicksPerSecond));
                    }
                    // Personal queues are reported on the agent of the same id, if present; other
                    // queues get a Realtime and History refresh.
                    if (queue.Type == QueueType.personal)
                    {
                        if (m_AgentList.ContainsKey(info.QueueId)) OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.QueueId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
                    }
                    else
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.QueueId, SupervisionDataClass.Queue, SupervisionRefreshType.Realtime | SupervisionRefreshType.History));

                    //when contact is enqueued we must also add this to related inbound object
                    Inbound inbound;
                    // The activity's oldest enqueue time is refreshed whenever the queue was
                    // found, even if Waiting did not change.
                    if (m_InboundList.TryGetValue(cd.Parameters.ActivityId, out inbound))
                    {
                        inbound.RealTime.OldestEnqueue = CalcOldestQueuedForActivity(cd.Parameters.ActivityId) / TimeSpan.TicksPerSecond;
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(inbound.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.Realtime));
                    }
                }
            }
            else
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Warning);

        }

        /// <summary>
        /// IVRs the info.
        /// </summary>
        /// <param name="info">The info.</param>
        protected override void IVRInfo(IVRInfo info)
        {
            // Taken before the base call so the notification depends on whether the contact was
            // known when the event arrived.
            bool contactFound = m_ContactList.ContainsKey(info.ContactId);
            base.IVRInfo(info);
            // update lists if activity associated with this contact
            if (contactFound)
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
            }
        }

        /// <summary>
        /// Activities the is closed.
        /// </summary>
        /// <param name="info">The info.</param>
        protected override void ActivityIsClosed(ActivityIsClosed info)
        {
            // Only a contact known before base.ActivityIsClosed runs gets a change notification;
            // no activity entry is notified here.
            bool contactFound = m_ContactList.ContainsKey(info.ContactId);
            base.ActivityIsClosed(info);
            if (contactFound) OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
        }

        /// <summary>
        /// Overflows the specified info.
        /// </summary>
        /// <param name="info">The info.</param>
        protected override void Overflow(Overflow info)
        {
            // Taken before the base call; unknown contacts produce no notification even if the
            // base handler adds them.
            bool contactFound = m_ContactList.ContainsKey(info.ContactId);
            base.Overflow(info);
            // update lists if activity associated with this contact
            if (contactFound) OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
        }

        /// <summary>
        /// Phones the contact dialing.
        /// </summary>
        /// <param name="info">The info.</param>
        protected override void PhoneContactDialing(PhoneContactDialing info)
        {
            // Drives the added notification at the end: a contact unknown at entry is reported as
            // added once the base handler has run.
            bool contactFound = m_ContactList.ContainsKey(info.ContactId);
            Outbound ob;
            // An unknown outbound activity gets a placeholder entry with description message 20400
            // and telephony media, and is announced before the base handler runs.
            if (!m_OutboundList.TryGetValue(info.ActivityId, out ob))
            {
                try
                {
                    m_OutboundList.Add(info.ActivityId, new Outbound());
                    m_OutboundList[info.ActivityId].Id = info.ActivityId;
                    m_OutboundList[info.ActivityId].Description = m_MessageList.Message(20400);
                    m_OutboundList[info.ActivityId].MediaType = MediaType.telephony;
                    // Message 21401 is logged as a warning each time a placeholder activity is
                    // created.
                    MonitoringLog(m_MessageList.Message(21401), MonitoringLevel.Warning);
                    OnSupervisionItemAdded(new SupervisionEventArgs(info.ActivityId, SupervisionDataClass.Outbound));
                }
                catch (System.Exception ex)
                {
                    // A failure while creating the entry is logged and swallowed; CheckCampaign
                    // and the base handler still run.
                    MonitoringLog(m_MessageList.Message(22400), MonitoringLevel.Error);
                    MonitoringLog(ex.ToString(), MonitoringLevel.Warning);
                }
            }
            // Runs whether the activity was found or just created, and before the base handler.
            CheckCampaign(info.CampaignId, info.ActivityId);
            base.PhoneContactDialing(info);
            //update contact list if contact didnt exist before
            if (!contactFound) OnSupervisionItemAdded(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.Contact));
        }

        /// <summary>
        /// Phones the contact offered.
        /// </summary>
        /// <param name="info">The info.</param>
        protected override void PhoneContactOffered(PhoneContactOffered info)
        {
            // A contact unknown at entry is announced as added after the base handler; a known one
            // gets no notification from this override.
            bool contactFound = m_ContactList.ContainsKey(info.ContactId);
            Inbound ib;
            // An unknown inbound activity is created with description message 20400, the event's
            // campaign id, an empty campaign name and telephony media.
            if (!m_InboundList.TryGetValue(info.ActivityId, out ib))
            {
                MonitoringLog(String.Format("StateMachineSupervisor.PhoneContactOffered: Adding Inbound Activityid={0} for ContactId={1}", info.ActivityId, info.ContactId), MonitoringLevel.Verbose);
                try 
                {
                    m_InboundList.Add(info.ActivityId, new Inbound());
                    m_InboundList[info.ActivityId].Id = info.ActivityId;
                    m_InboundList[info.ActivityId].Description = m_MessageList.Message(20400);
                    m_InboundList[info.ActivityId].CampaignId = info.CampaignId;
                    m_InboundList[info.ActivityId].CampaignName = "";
                    m_InboundList[info.ActivityId].MediaType = MediaType.telephony;
                    MonitoringLog(m_MessageList.Message(21401), MonitoringLevel.Warning);
                    OnSupervisionItemAdded(new SupervisionEventArgs(info.ActivityId, SupervisionDataClass.Inbound));
                    MonitoringLog(String.Format("StateMachineSupervisor.PhoneContactOffered: Added Inbound Activityid={0} for ContactId={1}", info.ActivityId, info.ContactId), MonitoringLevel.Verbose);
                }
                catch (System.Exception ex)                 
                {
                    // Creation failures are logged at Verbose level, with the exception text at
                    // Warning; the handler then carries on with CheckCampaign and the base call.
                    MonitoringLog(String.Format("StateMachineSupervisor.PhoneContactOffered: FAILED Adding Inbound with Activityid={0} for ContactId={1}", info.ActivityId, info.ContactId), MonitoringLevel.Verbose);
                    MonitoringLog(ex.ToString(), MonitoringLevel.Warning);
                }
            }
            // Runs even if creating the inbound entry failed just above.
            CheckCampaign(info.CampaignId, info.ActivityId);
            base.PhoneContactOffered(info);
            //update contact list if contact didnt exist before
            if (!contactFound) OnSupervisionItemAdded(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.Contact));
        }

        /// <summary>
        /// Chat Contact Offered.
        /// </summary>
        /// <param name="info">The information.</param>
        protected override void ChatContactOffered(ChatContactOffered info)
        {
            // Same pattern as PhoneContactOffered: the added notification depends on the contact
            // being unknown before the base call.
            bool contactFound = m_ContactList.ContainsKey(info.ContactId);
            // A null ActivityId ends the handler here: no activity entry, no campaign check, no
            // base call and no notification, only an error log.
            if(info.ActivityId == null)
            {
                MonitoringLog(String.Format("StateMachine.ChatContactOffered: Coding Bug Avoided, No Activity in `ChatContactOffered` for Contactid={0}",info.ContactId), MonitoringLevel.Error);
                return;
            }
            
            Inbound ib;
            if (!m_InboundList.TryGetValue(info.ActivityId, out ib))
            {
                MonitoringLog(String.Format("StateMachineSupervisor.ChatContactOffered: Adding Inbound Activityid={0} for ContactId={1}", info.ActivityId, info.ContactId), MonitoringLevel.Verbose);
                try
                {
                    // Built the same way as the telephony offer, including the telephony media
                    // type, the event's campaign id and an empty campaign name.
                    m_InboundList.Add(info.ActivityId, new Inbound());
                    m_InboundList[info.ActivityId].Id = info.ActivityId;
                    m_InboundList[info.ActivityId].Description = m_MessageList.Message(20400);
                    m_InboundList[info.ActivityId].CampaignId = info.CampaignId;
                    m_InboundList[info.ActivityId].CampaignName = "";
                    m_InboundList[info.ActivityId].MediaType = MediaType.telephony;
                    MonitoringLog(m_MessageList.Message(21401), MonitoringLevel.Warning);
                    OnSupervisionItemAdded(new SupervisionEventArgs(info.ActivityId, SupervisionDataClass.Inbound));
                    MonitoringLog(String.Format("StateMachineSupervisor.ChatContactOffered: Added Inbound Activityid={0} for ContactId={1}", info.ActivityId, info.ContactId), MonitoringLevel.Verbose);
                }
                catch (System.Exception ex)
                {
                    // As in the other offer handlers, a failure is logged and swallowed and
                    // processing continues below.
                    MonitoringLog(String.Format("StateMachineSupervisor.ChatContactOffered: FAILED Adding Inbound with Activityid={0} for ContactId={1}", info.ActivityId, info.ContactId), MonitoringLevel.Verbose);
                    MonitoringLog(ex.ToString(), MonitoringLevel.Warning);
                }
            }
            // Runs after any placeholder creation and before the base handler, as in the other
            // offer handlers.
            CheckCampaign(info.CampaignId, info.ActivityId);
            base.ChatContactOffered(info);
            //update contact list if contact didnt exist before
            if (!contactFound) OnSupervisionItemAdded(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.Contact));
        }

        /// <summary>
        /// E mail contact offered.
        /// </summary>
        /// <param name="info">The information.</param>
        protected override void EMailContactOffered(EMailContactOffered info)
        {
            // A contact unknown at entry is announced as added once the base handler has run.
            bool contactFound = m_ContactList.ContainsKey(info.ContactId);
            Inbound ib;
            // An unknown inbound activity is created as in the other offer handlers, but with
            // email media.
            if (!m_InboundList.TryGetValue(info.ActivityId, out ib))
            {
                MonitoringLog(String.Format("StateMachineSupervisor.EMailContactOffered: Adding Inbound Activityid={0} for ContactId={1}", info.ActivityId, info.ContactId), MonitoringLevel.Verbose);
                try
                {
                    m_InboundList.Add(info.ActivityId, new Inbound());
                    m_InboundList[info.ActivityId].Id = info.ActivityId;
                    m_InboundList[info.ActivityId].Description = m_MessageList.Message(20400);
                    m_InboundList[info.ActivityId].CampaignId = info.CampaignId;
                    m_InboundList[info.ActivityId].CampaignName = "";
                    m_InboundList[info.ActivityId].MediaType = MediaType.email;
                    MonitoringLog(m_MessageList.Message(21401), MonitoringLevel.Warning);
                    OnSupervisionItemAdded(new SupervisionEventArgs(info.ActivityId, SupervisionDataClass.Inbound));
                    MonitoringLog(String.Format("StateMachineSupervisor.EMailContactOffered: Added Inbound Activityid={0} for ContactId={1}", info.ActivityId, info.ContactId), MonitoringLevel.Verbose);
                }
                catch (System.Exception ex)
                {
                    // Failure to create the entry is logged at Verbose with the exception at
                    // Warning; CheckCampaign and the base call still follow.
                    MonitoringLog(String.Format("StateMachineSupervisor.EMailContactOffered: FAILED Adding Inbound with Activityid={0} for ContactId={1}", info.ActivityId, info.ContactId), MonitoringLevel.Verbose);
                    MonitoringLog(ex.ToString(), MonitoringLevel.Warning);
                }
            }
            // Runs whether or not the inbound entry exists at this point.
            CheckCampaign(info.CampaignId, info.ActivityId);
            base.EMailContactOffered(info);
            //update contact list if contact didnt exist before
            if (!contactFound) OnSupervisionItemAdded(new SupervisionEventArgs(info.ContactId, SupervisionDataClass.Contact));
        }

        /// <summary>
        /// Starts the IVR.
        /// </summary>
        /// <param name="info">The info.</param>
        protected override void StartIVR(StartIVR info)
        {
            // Taken before the base call; only a contact known at entry gets a change
            // notification.
            bool contactFound = m_ContactList.ContainsKey(info.ContactId);
            base.StartIVR(info);
            //update contact list if it was found
            if (contactFound) OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.ContactId, SupervisionDataClass.Contact, SupervisionRefreshType.Realtime));
        }

        /// <summary>
        /// Eventservers the state change.
        /// </summary>
        /// <param name="info">The info.</param>
        protected override void EventserverStateChange(EventserverStateChange info)
        {
            // Find all the Agents CurrentContacts list and remove all contactid's and activity ids
            base.EventserverStateChange(info);
            // Runs after the base handler, over every agent in m_AgentList, passing the event's
            // server, site, timezone offset and time to CleanAgentContacts.
            foreach(AgentDescription ad in m_AgentList.Values)
            {
                AgentDescription localAgent = ad;

                // Agents with an empty CurrentContacts list are skipped, so CleanAgentContacts
                // only runs for agents still holding contacts.
                if(localAgent.CurrentContacts.Count > 0)
                {
                    CleanAgentContacts(localAgent, info.ServerId, info.SiteId, info.TimezoneOffset, info.UTCDateTime);
                }
            }
        }

        /// <summary>
        /// Agent Soft phone network info received.
        /// </summary>
        /// <param name="info">The information.</param>
        protected override void AgentSoftphoneNetworkInfo(AgentSoftphoneNetworkInfo info)
        {
            // The agent notification is sent after the base call whether or not the agent id is in
            // m_AgentList.
            base.AgentSoftphoneNetworkInfo(info);
            //update agent list
           OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Realtime));
        }
    }
}
