/*
 * Keeps the supervisor's dispatcher feed and live counters in step with supervision and contact
 * events. Adding or removing an item builds a DispatcherPublisherArg and passes it to
 * AddToDispatcherList. That method sends adds and removes straight to the publisher queue, and
 * merges updates into pending entries kept in m_PublisherArgList. The overridden state-machine
 * hooks adjust real-time and history counters on queues, inbound and outbound activities, teams
 * and agents. Each adjustment raises OnSupervisionItemChanged so listeners refresh the affected
 * item. ProcessEvent also saves the state machine after every thousand processed events.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using ZalriRex.Data;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Admin;

using ZalriRex.Supervision;

using ZalriRex.Dispatcher;
using Common.Tools;

namespace ZalriRex.Statistics
{
    public partial class StateMachineSupervisor : StateMachine
    {
        /// <summary>
        /// Builds one Add message for a newly supervised item. It packs the item's data into
        /// parallel Keys and Values arrays: the key at index i describes the value at index i. The
        /// item is looked up again by e.Identifier in the list that matches its data class. If the
        /// identifier is missing from that list, the lookup throws and the catch below logs the
        /// failure, so nothing is published.
        /// </summary>
        public void OnSupervisionItemAdded(SupervisionEventArgs e)
        {
            try
            {                
                DispatcherPublisherArg dispatcherObj = new DispatcherPublisherArg();
            
                dispatcherObj.Action = DisptacherAction.Add;                
                // The identifier combines the data class name with the item identifier.
                // OnSupervisionItemRemoved builds it the same way, so a later Remove or pending
                // Update targets the same entry.
                dispatcherObj.Identifier = string.Format(global::A.CO.A(18374), e.DataClass.ToString(), e.Identifier);
            
                // Each branch appends sections in a fixed order, for example parameters, then the
                // item itself, then history, then production. Keys and Values are always extended
                // together so their indexes stay aligned.
                switch(e.DataClass)
                {                    
                    case SupervisionDataClass.Agent:                                        
                        
                        // An agent is published as four sections: its parameters, the agent
                        // record, its supervision history, and its production values (keyed by
                        // Production.KeyName).
                        dispatcherObj.Keys = new string[] { m_AgentList[e.Identifier].Parameters.DispatcherKey };
                        dispatcherObj.Values = new object[] { m_AgentList[e.Identifier].Parameters.ToDispatcherValueArray() };

                        dispatcherObj.Keys = ArrayTools.AddArrayToArray(dispatcherObj.Keys, new string[] { m_AgentList[e.Identifier].DispatcherKey });
                        dispatcherObj.Values = ArrayTools.AddArrayToArray(dispatcherObj.Values, new object[] { m_AgentList[e.Identifier].ToDispatcherValueArray() });

                        dispatcherObj.Keys = ArrayTools.AddArrayToArray(dispatcherObj.Keys, new string[] { m_AgentList[e.Identifier].SupervisionHistory.DispatcherKey });
                        dispatcherObj.Values = ArrayTools.AddArrayToArray(dispatcherObj.Values, new object[] { m_AgentList[e.Identifier].SupervisionHistory.ToDispatcherValueArray() });
                        
                        dispatcherObj.Keys = ArrayTools.AddArrayToArray(dispatcherObj.Keys, new string[] { m_AgentList[e.Identifier].Production.KeyName });
                        dispatcherObj.Values = ArrayTools.AddArrayToArray(dispatcherObj.Values, new object[] { m_AgentList[e.Identifier].Production.GetDispatcherValues() });

                        dispatcherObj.DispatcherItemTypes = DispatcherItemTypes.Supervision;

                        AddToDispatcherList(dispatcherObj);

                        break;

                    // A queue is published as its own record followed by its real-time and history
                    // sections. There is no production section.
                    case SupervisionDataClass.Queue:

                        dispatcherObj.Keys = new string[] { Queue[e.Identifier].DispatcherKey };
                        dispatcherObj.Values = new object[] { Queue[e.Identifier].ToDispatcherValueArray() };

                        dispatcherObj.Keys = ArrayTools.AddArrayToArray(dispatcherObj.Keys, new string[] { Queue[e.Identifier].RealTime.DispatcherKey });
                        dispatcherObj.Values = ArrayTools.AddArrayToArray(dispatcherObj.Values, new object[] { Queue[e.Identifier].RealTime.ToDispatcherValueArray() });

                        dispatcherObj.Keys = ArrayTools.AddArrayToArray(dispatcherObj.Keys, new string[] { Queue[e.Identifier].History.DispatcherKey });
                        dispatcherObj.Values = ArrayTools.AddArrayToArray(dispatcherObj.Values, new object[] { Queue[e.Identifier].History.ToDispatcherValueArray() });

                        dispatcherObj.DispatcherItemTypes = DispatcherItemTypes.Supervision;

                        AddToDispatcherList(dispatcherObj);

                        break;

                    // Contacts and contact history are never published when added.
                    // OnSupervisionItemRemoved skips the same two classes.
                    case SupervisionDataClass.Contact:

                        break;

                    case SupervisionDataClass.ContactHistory:

                        break;

                    // An inbound activity is published as record, real-time, history and
                    // production sections.
                    case SupervisionDataClass.Inbound:

                        dispatcherObj.Keys = new string[] { Inbound[e.Identifier].DispatcherKey };
                        dispatcherObj.Values = new object[] { Inbound[e.Identifier].ToDispatcherValueArray() };

                        dispatcherObj.Keys = ArrayTools.AddArrayToArray(dispatcherObj.Keys, new string[] { Inbound[e.Identifier].RealTime.DispatcherKey });
                        dispatcherObj.Values = ArrayTools.AddArrayToArray(dispatcherObj.Values, new object[] { Inbound[e.Identifier].RealTime.ToDispatcherValueArray() });

                        dispatcherObj.Keys = ArrayTools.AddArrayToArray(dispatcherObj.Keys, new string[] { Inbound[e.Identifier].History.DispatcherKey });
                        dispatcherObj.Values = ArrayTools.AddArrayToArray(dispatcherObj.Values, new object[] { Inbound[e.Identifier].History.ToDispatcherValueArray() });

                        dispatcherObj.Keys = ArrayTools.AddArrayToArray(dispatcherObj.Keys, new string[] { Inbound[e.Identifier].Production.KeyName });
                        dispatcherObj.Values = ArrayTools.AddArrayToArray(dispatcherObj.Values, new object[] { Inbound[e.Identifier].Production.GetDispatcherValues() });

                        dispatcherObj.Keys = ArrayTools.AddArrayToArray(dispatcherObj.Keys, new string[] { Inbound[e.Identifier].Production.KeyName });
                        dispatcherObj.Values = ArrayTools.AddArrayToArray(dispatcherObj.Values, new object[] { Inbound[e.Identifier].Production.GetDispatcherValues() });

                        dispatcherObj.DispatcherItemTypes = DispatcherItemTypes.Supervision;

                        AddToDispatcherList(dispatcherObj);

                        break;

                    case SupervisionDataClass.Outbound:

                        // An outbound item with a null or empty identifier is silently skipped, so
                        // no lookup is attempted and nothing is queued.
                        if (!String.IsNullOrEmpty(e.Identifier))
                        {

                            dispatcherObj.Keys = new string[] { Outbound[e.Identifier].DispatcherKey };
                            dispatcherObj.Values = new object[] { Outbound[e.Identifier].ToDispatcherValueArray() };

                            dispatcherObj.Keys = ArrayTools.AddArrayToArray(dispatcherObj.Keys, new string[] { Outbound[e.Identifier].RealTime.DispatcherKey });
                            dispatcherObj.Values = ArrayTools.AddArrayToArray(dispatcherObj.Values, new object[] { Outbound[e.Identifier].RealTime.ToDispatcherValueArray() });

                            dispatcherObj.Keys = ArrayTools.AddArrayToArray(dispatcherObj.Keys, new string[] { Outbound[e.Identifier].History.DispatcherKey });
                            dispatcherObj.Values = ArrayTools.AddArrayToArray(dispatcherObj.Values, new object[] { Outbound[e.Identifier].History.ToDispatcherValueArray() });

                            dispatcherObj.Keys = ArrayTools.AddArrayToArray(dispatcherObj.Keys, new string[] { Outbound[e.Identifier].Production.KeyName });
                            dispatcherObj.Values = ArrayTools.AddArrayToArray(dispatcherObj.Values, new object[] { Outbound[e.Identifier].Production.GetDispatcherValues() });

                            dispatcherObj.DispatcherItemTypes = DispatcherItemTypes.Supervision;

                            AddToDispatcherList(dispatcherObj);
                        }

                        break;

                    // A team is published as record, real-time and production sections, with no
                    // history section.
                    case SupervisionDataClass.Team:

                        dispatcherObj.Keys = new string[] { Teams[e.Identifier].DispatcherKey };
                        dispatcherObj.Values = new object[] { Teams[e.Identifier].ToDispatcherValueArray() };

                        dispatcherObj.Keys = ArrayTools.AddArrayToArray(dispatcherObj.Keys, new string[] { Teams[e.Identifier].RealTime.DispatcherKey });
                        dispatcherObj.Values = ArrayTools.AddArrayToArray(dispatcherObj.Values, new object[] { Teams[e.Identifier].RealTime.ToDispatcherValueArray() });

                        dispatcherObj.Keys = ArrayTools.AddArrayToArray(dispatcherObj.Keys, new string[] { Teams[e.Identifier].Production.KeyName });
                        dispatcherObj.Values = ArrayTools.AddArrayToArray(dispatcherObj.Values, new object[] { Teams[e.Identifier].Production.GetDispatcherValues() });

                        dispatcherObj.DispatcherItemTypes = DispatcherItemTypes.Supervision;

                        AddToDispatcherList(dispatcherObj);

                        break;

                    case SupervisionDataClass.Campaign:

                        // As with outbound, a campaign with an empty identifier produces no
                        // message. Otherwise its record and production sections are sent.
                        if (!String.IsNullOrEmpty(e.Identifier))
                        {
                            dispatcherObj.Keys = new string[] { m_CampaignList[e.Identifier].DispatcherKey };
                            dispatcherObj.Values = new object[] { m_CampaignList[e.Identifier].ToDispatcherValueArray() };

                            dispatcherObj.Keys = ArrayTools.AddArrayToArray(dispatcherObj.Keys, new string[] { m_CampaignList[e.Identifier].Production.KeyName });
                            dispatcherObj.Values = ArrayTools.AddArrayToArray(dispatcherObj.Values, new object[] { m_CampaignList[e.Identifier].Production.GetDispatcherValues() });

                            dispatcherObj.DispatcherItemTypes = DispatcherItemTypes.Supervision;

                            AddToDispatcherList(dispatcherObj);
                        }

                        break;
                }
                
            }
            catch(Exception ex)
            {
                // Two entries are logged: one naming the identifier that failed, then the full
                // exception text.
                MonitoringLog(string.Format(global::A.CO.A(18521), e.Identifier), MonitoringLevel.Error);
                MonitoringLog(ex.ToString(), MonitoringLevel.Error);
            }                                              
        }

        /// <summary>
        /// Publishes a Remove for every data class except Contact and ContactHistory, which are
        /// never published by OnSupervisionItemAdded either. The message carries no keys or values,
        /// only the action and the composite identifier.
        /// </summary>
        public void OnSupervisionItemRemoved(SupervisionEventArgs e)
        {
            try
            {
                if ((e.DataClass != SupervisionDataClass.Contact) &&
                    (e.DataClass != SupervisionDataClass.ContactHistory))
                {
                    DispatcherPublisherArg dispatcherObj = new DispatcherPublisherArg();

                    dispatcherObj.Action = DisptacherAction.Remove;
                    dispatcherObj.Identifier = string.Format(global::A.CO.A(18374), e.DataClass.ToString(), e.Identifier);

                    dispatcherObj.DispatcherItemTypes = DispatcherItemTypes.Supervision;
                    
                    AddToDispatcherList(dispatcherObj);                
                }           
            }
            catch (Exception ex)
            {
                MonitoringLog(string.Format(global::A.CO.A(18644), e.Identifier), MonitoringLevel.Error);
                MonitoringLog(ex.ToString(), MonitoringLevel.Error);
            }
        }

        /// <summary>
        /// Routes a dispatcher message by its action. Add and Remove are queued on
        /// _DispatcherPublisher at once, and any pending update stored under the same identifier is
        /// then dropped. Update messages are not queued here at all; they are accumulated in
        /// m_PublisherArgList. Every branch catches and logs its own exceptions, so callers never
        /// see a failure. An action outside the three cases does nothing.
        /// </summary>
        public void AddToDispatcherList(DispatcherPublisherArg item)
        {
            string itemIdentifier = item.Identifier;

            switch (item.Action)
            {
                case DisptacherAction.Remove:

                    try
                    {
                        bool addResult = _DispatcherPublisher.AddToQueue(item);

                        // The pending entry is discarded because the message just queued
                        // supersedes it. The lock guards m_PublisherArgList, which the Update
                        // branch also changes.
                        lock (m_PublisherArgList)
                            if (m_PublisherArgList.ContainsKey(itemIdentifier))
                                m_PublisherArgList.Remove(itemIdentifier);

                    }
                    catch (Exception ex)
                    {
                        MonitoringLog(string.Format(global::A.CO.A(18776), ex.ToString()), MonitoringLevel.Error);
                    }

                    break;

                case DisptacherAction.Add:
                                        
                    try
                    {
                        _DispatcherPublisher.AddToQueue(item);

                        // Same cleanup as the Remove branch: after a full Add is queued, an older
                        // pending partial update for that identifier no longer applies.
                        lock (m_PublisherArgList)
                            if (m_PublisherArgList.ContainsKey(itemIdentifier))
                                m_PublisherArgList.Remove(itemIdentifier);
                    }
                    catch (Exception ex)
                    {
                        MonitoringLog(string.Format(global::A.CO.A(18863), ex.ToString()), MonitoringLevel.Error);
                    }

                    break;

                // Merges an update into the pending entry for its identifier under the same lock.
                // For example, if the pending entry holds keys {A, B} and the update brings {B,
                // C}, B's value is replaced and C is appended, giving {A, B, C}. Keys are matched
                // by string equality.
                case DisptacherAction.Update:

                    try
                    {
                        lock (m_PublisherArgList)
                        {
                            if (m_PublisherArgList.ContainsKey(itemIdentifier))
                            {
                                for (int i = 0; i < item.Keys.Length; i++)
                                {
                                    bool isNewKey = true;

                                    // Only the first matching key is replaced; the inner break
                                    // stops the search there.
                                    for (int j = 0; j < m_PublisherArgList[itemIdentifier].Keys.Length; j++)
                                        if (m_PublisherArgList[itemIdentifier].Keys[j] == item.Keys[i])
                                        {
                                            m_PublisherArgList[itemIdentifier].Keys[j] = item.Keys[i];
                                            m_PublisherArgList[itemIdentifier].Values[j] = item.Values[i];

                                            isNewKey = false;

                                            break;
                                        }

                                    // A key not already present is appended to both arrays
                                    // together, which keeps Keys and Values the same length.
                                    if (isNewKey)
                                    {
                                        m_PublisherArgList[itemIdentifier].Keys = ArrayTools.AddArrayToArray(m_PublisherArgList[itemIdentifier].Keys, new string[] { item.Keys[i] });
                                        m_PublisherArgList[itemIdentifier].Values = ArrayTools.AddArrayToArray(m_PublisherArgList[itemIdentifier].Values, new object[] { item.Values[i] });
                                    }                                                
                                }
                            }
                            else
                            {               
                                // With no pending entry, the incoming object itself is stored.
                                // Later updates then change this same instance in place.
                                m_PublisherArgList.Add(itemIdentifier, item);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MonitoringLog(string.Format(global::A.CO.A(18944), ex.ToString()), MonitoringLevel.Error);
                    }

                    break;    
            }  
        }

        #region Dispatcher Received
        /// <summary>
        /// Only writes a debug log entry; none of the parameters are used.
        /// </summary>
        internal void DispatcherObjectCallback(DispatcherItemTypes itemType, string DispatcherKey, string settingKey, object settingValue)
        {
            MonitoringLog(global::A.CO.A(19003), MonitoringLevel.Debug);
        }

        /// <summary>
        /// Applies a reported count of active targeted callbacks. itemType is a flag set, so if
        /// both the Supervision and Agent flags are set, both branches run. settingValue must be a
        /// boxed int, or the cast throws InvalidCastException, which this method does not catch.
        /// </summary>
        internal void ProcessTargetedCallbackReportChange(DispatcherItemTypes itemType, string DispatcherKey, string settingKey, object settingValue)
        {
            if ((itemType & DispatcherItemTypes.Supervision) == DispatcherItemTypes.Supervision)
            {
                int activeTargetedCallbacks = (int)settingValue;
                // For the supervision case, the outbound identifier is the second part of
                // DispatcherKey after splitting on the separator. A key without that separator
                // leaves only one part, and indexing [1] throws IndexOutOfRangeException.
                string id = DispatcherKey.Split(new string[] { global::A.CO.A(19008) }, StringSplitOptions.None)[1];

                Outbound[id].RealTime.ActiveTargetedCallbacks = activeTargetedCallbacks;

                OnSupervisionItemChanged(new SupervisionChangeEventArgs(id, SupervisionDataClass.Outbound,
                    SupervisionRefreshType.Realtime));
            }
            // For the agent case, DispatcherKey is used as the agent identifier directly, with no
            // split.
            if ((itemType & DispatcherItemTypes.Agent) == DispatcherItemTypes.Agent)
            {
                int activeTargetedCallbacks = (int)settingValue;

                m_AgentList[DispatcherKey].ActiveTargetedCallbacks = activeTargetedCallbacks;

                OnSupervisionItemChanged(new SupervisionChangeEventArgs(DispatcherKey, SupervisionDataClass.Agent,
                    SupervisionRefreshType.Realtime));
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Each of these properties returns the backing list itself, not a copy. Callers that add
        /// or remove entries change the supervisor's own state. OnSupervisionItemAdded and the
        /// counter methods below read the lists through these properties.
        /// </summary>
        public SortedList<string, ContactDescription> ContactHistoryList
        {
            get
            {
                return m_ContactHistoryList;
            }
        }

        public SortedList<string, Inbound> Inbound
        {
            get
            {
                return m_InboundList;
            }
        }

        public SortedList<string, Queue> Queue
        {
            get
            {
                return m_QueueList;
            }
        }

        public SortedList<string, Outbound> Outbound
        {
            get
            {
                return m_OutboundList;
            }
        }

        public SortedList<string, TeamDescription> Teams
        {
            get
            {
                return m_TeamList;
            }
        }

        /// <summary>
        /// Plain read/write access to the m_StartUp flag. Nothing in this file reads it.
        /// </summary>
        public bool StartUp
        {
            get
            {
                return m_StartUp;
            }
            set
            {
                m_StartUp = value;
            }
        }
        #endregion

        #region protected methods

        /// <summary>
        /// Runs after a contact leaves a queue, either abandoned or handed on. It adjusts the
        /// queue's waiting count, oldest-enqueue time and history totals, then recomputes the SLA
        /// ratios. It signals changes for the affected queue or agent, for any team that contains
        /// the queue, and for the related inbound activity. If the queue id is unknown, it only
        /// logs message 21600.
        /// </summary>
        protected override void UpdateQueueHistory(ContactQueueInformation queue, DateTime date, TimeSpan timeZone, bool abandoned,
                                                  bool isToOverflow,
                                                  InboundActivity inact)
        {
            // The base update runs first, so the state it changes is current before
            // CalcOldestQueued and the other calculations below run.
            base.UpdateQueueHistory(queue, date, timeZone, abandoned, isToOverflow, inact);

            if (Queue.TryGetValue(queue.Id, out Queue q))
            {
                // An abandoned contact always lowers Waiting by one. Otherwise Waiting changes by
                // Adjustment minus one. For example, Adjustment 1 leaves it unchanged and
                // Adjustment 0 lowers it by one.
                if (abandoned)
                    q.RealTime.Waiting--;
                else
                    q.RealTime.Waiting += queue.Adjustment - 1;

                // Every team that lists this queue has its WaitingInQueue lowered by one, whatever
                // branch was taken above.
                RemoveRealTimeTeamQueueInfo(q);

                // OldestEnqueue is stored in seconds, so it is multiplied by TicksPerSecond to
                // build a DateTime. MaxWaitingTime is checked twice: once against the oldest entry
                // before recalculation, and once against the recalculated one.
                if (date.Subtract(new DateTime(q.RealTime.OldestEnqueue*TimeSpan.TicksPerSecond)) > q.History.MaxWaitingTime)
                    q.History.MaxWaitingTime = date.Subtract(new DateTime(q.RealTime.OldestEnqueue*TimeSpan.TicksPerSecond));
                // The value from CalcOldestQueued is divided by TicksPerSecond so OldestEnqueue
                // stays in whole seconds, matching the multiplication used above.
                q.RealTime.OldestEnqueue = CalcOldestQueued(queue.Id)/TimeSpan.TicksPerSecond;
                if (date.Subtract(new DateTime(q.RealTime.OldestEnqueue * TimeSpan.TicksPerSecond)) > q.History.MaxWaitingTime)
                    q.History.MaxWaitingTime = date.Subtract(new DateTime(q.RealTime.OldestEnqueue*TimeSpan.TicksPerSecond));

                // The inbound activity's oldest-enqueue time is refreshed only when an activity is
                // given and it exists in the inbound list.
                if (inact != null && Inbound.TryGetValue(inact.Id, out var ib))
                {
                    ib.RealTime.OldestEnqueue = CalcOldestQueuedForActivity(inact.Id)/TimeSpan.TicksPerSecond;
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(ib.Id, SupervisionDataClass.Inbound,
                        SupervisionRefreshType.Realtime));
                }
                

                // Every call counts as one received contact. It is then split into abandoned or
                // processed, and processed is further split into overflow, direct (zero duration)
                // and waiting. The overflow branch takes precedence: an overflowed contact with
                // zero duration counts as overflow, not direct.
                q.History.Received++;
                q.History.ReceivedTime += queue.Duration;
                if (abandoned) 
                {
                    q.History.Abandoned++; 
                    q.History.AbandonedTime += queue.Duration; 
                }
                else
                {
                    q.History.Processed++;
                    q.History.ProcessedTime += queue.Duration;
                    if (isToOverflow)
                    {
                        q.History.ProcessedOverflow++;
                        q.History.ProcessedOverflowTime += queue.Duration;
                    }
                    else if (queue.Duration == new TimeSpan(0, 0, 0))
                    {
                        q.History.ProcessedDirect++;
                        q.History.ProcessedDirectTime += queue.Duration;
                    }
                    else
                    {
                        q.History.ProcessedWaiting++;
                        q.History.ProcessedWaitingTime += queue.Duration;
                    }
                }
                // Handled means processed without overflow. For example, 10 processed with 2
                // overflowed gives nHandled = 8.
                int nHandled = q.History.Processed - q.History.ProcessedOverflow;
                int nProcessed = 0;
                if (inact != null)
                {
                    // With a positive SlaMode, a contact counts as handled in time only if its
                    // duration is at most SlaTime seconds. For example, with SlaTime 20, a contact
                    // at exactly 20 seconds still counts. With SlaMode zero or below, every
                    // non-abandoned, non-overflow contact counts.
                    if (inact.SlaMode > 0)
                    {
                        if (!abandoned && !isToOverflow)
                        {
                            q.History.Sla_HandledInTime += queue.Duration > TimeSpan.FromSeconds(inact.SlaTime) ? 0 : 1;
                        }
                    }
                    else
                    {
                        if (!abandoned && !isToOverflow) q.History.Sla_HandledInTime++;
                    }
                    // The SLA denominator is all received contacts. Overflowed ones are subtracted
                    // unless the activity sets SlaIncludeOverflow. Without an activity, all
                    // received contacts are used.
                    nProcessed = q.History.Received - (inact.SlaIncludeOverflow ? 0 : q.History.ProcessedOverflow);
                }
                else
                {
                    if (!abandoned && !isToOverflow) q.History.Sla_HandledInTime++;
                    nProcessed = q.History.Received;
                }

                // The ratios are fixed-point, with 10,000,000 standing for a ratio of 1. With
                // nothing processed yet, both ratios are set to that full value.
                if (nProcessed == 0)
                {
                    q.History.Sla_RatioToHandle = 10000000;
                    q.History.Sla_RatioHandledInTime = 10000000;
                }
                else
                {
                    // Example: nHandled 8 of nProcessed 10 gives 8,000,000. If 6 of those 8 were
                    // handled in time, Sla_RatioHandledInTime becomes 7,500,000. If nHandled is
                    // zero, the in-time ratio is 0.
                    q.History.Sla_RatioToHandle = (int) (nHandled*10000000.0/nProcessed);
                    if (nHandled > 0)
                        q.History.Sla_RatioHandledInTime = (int) (q.History.Sla_HandledInTime*10000000.0/nHandled);
                    else
                        q.History.Sla_RatioHandledInTime = 0;
                }

                // A personal queue shares its id with an agent, so the agent is signalled instead,
                // and only if that agent exists. Any other queue is signalled with both the
                // Realtime and History refresh flags.
                if (q.Type == QueueType.Personal)
                {
                    if (m_AgentList.ContainsKey(queue.Id))
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(queue.Id, SupervisionDataClass.Agent,
                                                                                SupervisionRefreshType.Realtime));
                }
                else
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(queue.Id, SupervisionDataClass.Queue,
                                                                            SupervisionRefreshType.Realtime | SupervisionRefreshType.History));
            }
            else
                MonitoringLog(m_MessageList.Message(21600), MonitoringLevel.Emphasized);
        }

        /// <summary>
        /// Walks every team's queue list. Each time the queue's id appears, that team's
        /// WaitingInQueue is lowered by one and a real-time change is raised for the team. A team
        /// that lists the same queue twice is therefore lowered twice.
        /// </summary>
        protected void RemoveRealTimeTeamQueueInfo(Queue queue)
        {
            foreach (var t in Teams.Values)
            {
                for (var j = 0; j < t.Queues.Count; j++)
                {
                    if (queue.Id == t.Queues[j])
                    {
                        t.RealTime.WaitingInQueue--;
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(t.Id, SupervisionDataClass.Team,
                            SupervisionRefreshType.Realtime));
                    }
                }
            }
        }

        /// <summary>
        /// Runs base processing first, then counts events and saves the state machine on every
        /// thousandth one. For example, the save fires when m_FirstCounter reaches 1000 or 2000.
        /// </summary>
        public override void ProcessEvent(object obj)
        {
            base.ProcessEvent(obj);
            try
            {
                m_FirstCounter++;
                if (m_FirstCounter % 1000 == 0)
                {
                    SaveStateMachine(0);
                }
            }
            catch {
                // If the save or the count throws, the counter restarts at 1, so the next save
                // comes after 999 more events.
                m_FirstCounter = 1;
            }
        }

        /// <summary>
        /// Moves one contact between per-state counters on its inbound or outbound activity. The
        /// counter for the current state is raised and the counter for the previous state is
        /// lowered, so totals shift from one bucket to another. The activity is then signalled for
        /// a real-time refresh. Contacts without a direction, or whose activity is unknown, are
        /// only logged.
        /// </summary>
        protected override void ContactStateChanged(ContactDescription contact)
        {
            base.ContactStateChanged(contact);
            MonitoringLog(string.Format(global::A.CO.A(19027), contact.ContactStateList.Current.Value.ToString(), contact.ContactStateList.Previous.Value.ToString(), contact.Parameters.ContactId), MonitoringLevel.Debug);            
            
            switch (contact.Parameters.ContactDirection)
            {
                case ZalriRex.Data.ContactDirection.None:
                    MonitoringLog(m_MessageList.Message(21003), MonitoringLevel.Emphasized);
                    break;
                case ZalriRex.Data.ContactDirection.Inbound:
                    if (m_InboundList.TryGetValue(contact.Parameters.ActivityId, out var ib))
                    {
                        // Raises the counter for the state the contact has entered.
                        switch (contact.ContactStateList.Current.Value)
                        {
                            case ContactState.Unknown:
                                MonitoringLog(string.Format(global::A.CO.A(19221), contact.Parameters.ContactId), MonitoringLevel.Emphasized);
                                break;
                            case ContactState.SystemPreProcessing:
                                ib.RealTime.SystemPreprocessing++;
                                break;
                            case ContactState.IVR:
                                ib.RealTime.Ivr++;
                                break;
                            case ContactState.WaitingForAgent:
                                ib.RealTime.Waiting++;
                                break;
                            case ContactState.Connected:
                                ib.RealTime.Online++;
                                break;
                            case ContactState.WrapUp:
                                ib.RealTime.WrapUp++;
                                break;
                            case ContactState.Transferring:
                                ib.RealTime.Transfer++;
                                break;
                            // On inbound, RequestedInformation is counted in the Transfer bucket,
                            // both here and in the decrement below.
                            case ContactState.RequestedInformation:
                                ib.RealTime.Transfer++;
                                break;
                            case ContactState.Closing:
                                ib.RealTime.Closing++;
                                break;
                            // On inbound, ActiveContacts rises when a contact leaves Dispatched
                            // (see the previous-state switch) and falls when it enters Ended.
                            // Entering Dispatched and leaving Ended change nothing.
                            case ContactState.Dispatched:
                                break;
                            case ContactState.Ended:
                                ib.RealTime.ActiveContacts--;
                                break;
                            case ContactState.Overflowing:
                                ib.RealTime.Overflowing++;
                                break;
                            default:
                                MonitoringLog(string.Format(global::A.CO.A(19353), contact.Parameters.ContactId), MonitoringLevel.Emphasized);
                                break;
                        }                        
                        // Lowers the counter for the state the contact has left. Each case mirrors
                        // the increment above, so a transition such as IVR to WaitingForAgent
                        // moves exactly one contact from Ivr to Waiting.
                        switch (contact.ContactStateList.Previous.Value)
                        {
                            case ContactState.Unknown:
                                MonitoringLog(string.Format(global::A.CO.A(19495), contact.Parameters.ContactId), MonitoringLevel.Emphasized);
                                break;
                            case ContactState.SystemPreProcessing:
                                ib.RealTime.SystemPreprocessing--;
                                break;
                            case ContactState.IVR:
                                ib.RealTime.Ivr--;
                                break;
                            case ContactState.WaitingForAgent:
                                ib.RealTime.Waiting--;
                                break;
                            case ContactState.Connected:
                                ib.RealTime.Online--;
                                break;
                            case ContactState.WrapUp:
                                ib.RealTime.WrapUp--;
                                break;
                            case ContactState.Transferring:
                                ib.RealTime.Transfer--;
                                break;
                            case ContactState.RequestedInformation:
                                ib.RealTime.Transfer--;
                                break;
                            case ContactState.Closing:
                                ib.RealTime.Closing--;
                                break;
                            case ContactState.Dispatched:
                                ib.RealTime.ActiveContacts++;
                                break;
                            case ContactState.Ended:
                                break;
                            case ContactState.Overflowing:
                                ib.RealTime.Overflowing--;
                                break;
                            default:
                                MonitoringLog(string.Format(global::A.CO.A(19629), contact.Parameters.ContactId), MonitoringLevel.Emphasized);
                                break;
                        }
                        // The change is raised whenever the inbound activity was found, even when
                        // neither switch changed a counter.
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(contact.Parameters.ActivityId, SupervisionDataClass.Inbound,
                                                                                SupervisionRefreshType.Realtime));
                    }
                    else
                        MonitoringLog(m_MessageList.Message(21400), MonitoringLevel.Emphasized);
                    break;
                case ZalriRex.Data.ContactDirection.Outbound:
                    // Outbound follows the same current-raise, previous-lower scheme as inbound.
                    // Unlike inbound, it also tracks Previewing. Dispatched and Ended change
                    // nothing here, and RequestedInformation falls to the default case and is
                    // logged.
                    if (m_OutboundList.TryGetValue(contact.Parameters.ActivityId, out var ob))
                    {
                        switch (contact.ContactStateList.Current.Value)
                        {
                            case ContactState.Unknown:
                                MonitoringLog(string.Format(global::A.CO.A(19221), contact.Parameters.ContactId), MonitoringLevel.Emphasized);
                                break;
                            case ContactState.SystemPreProcessing:
                                ob.RealTime.SystemPreprocessing++;
                                break;
                            case ContactState.IVR:
                                ob.RealTime.Ivr++;
                                break;
                            case ContactState.WaitingForAgent:
                                ob.RealTime.Waiting++;
                                break;
                            case ContactState.Connected:
                                ob.RealTime.Online++;
                                break;
                            case ContactState.WrapUp:
                                ob.RealTime.WrapUp++;
                                break;
                            case ContactState.Transferring:
                                ob.RealTime.Transfer++;
                                break;
                            case ContactState.Closing:
                                ob.RealTime.Closing++;
                                break;
                            case ContactState.Dispatched:
                                break;
                            case ContactState.Ended:
                                break;
                            // Previewing exists only on the outbound side. An inbound contact in
                            // that state hits the default case and is logged.
                            case ContactState.Previewing:
                                ob.RealTime.Preview++;
                                break;
                            case ContactState.Overflowing:
                                ob.RealTime.Overflowing++;
                                break;
                            default:
                                MonitoringLog(string.Format(global::A.CO.A(19353), contact.Parameters.ContactId), MonitoringLevel.Emphasized);
                                break;
                        }                        
                        // Mirror of the increments above: the state being left gives back its
                        // count.
                        switch (contact.ContactStateList.Previous.Value)
                        {
                            case ContactState.Unknown:
                                MonitoringLog(string.Format(global::A.CO.A(19495), contact.Parameters.ContactId), MonitoringLevel.Emphasized);
                                break;
                            case ContactState.SystemPreProcessing:
                                ob.RealTime.SystemPreprocessing--;
                                break;
                            case ContactState.IVR:
                                ob.RealTime.Ivr--;
                                break;
                            case ContactState.WaitingForAgent:
                                ob.RealTime.Waiting--;
                                break;
                            case ContactState.Connected:
                                ob.RealTime.Online--;
                                break;
                            case ContactState.WrapUp:
                                ob.RealTime.WrapUp--;
                                break;
                            case ContactState.Transferring:
                                ob.RealTime.Transfer--;
                                break;
                            case ContactState.Closing:
                                ob.RealTime.Closing--;
                                break;
                            case ContactState.Dispatched:
                                break;
                            case ContactState.Ended:
                                break;
                            case ContactState.Previewing:
                                ob.RealTime.Preview--;
                                break;
                            case ContactState.Overflowing:
                                ob.RealTime.Overflowing--;
                                break;
                            default:
                                MonitoringLog(string.Format(global::A.CO.A(19629), contact.Parameters.ContactId), MonitoringLevel.Emphasized);
                                break;
                        }
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(contact.Parameters.ActivityId, SupervisionDataClass.Outbound,
                                                                                SupervisionRefreshType.Realtime));
                    }
                    else
                        MonitoringLog(m_MessageList.Message(21400), MonitoringLevel.Emphasized);
                    break;
                default:
                    MonitoringLog(m_MessageList.Message(21004), MonitoringLevel.Emphasized);
                    break;
            }
        }

        /// <summary>
        /// Runs when an agent logs out, and depends on configuration. With OnLogOutDeleteAgent, the
        /// agent is removed from m_AgentList entirely. Otherwise, if OnLogOutDeleteAgentHistory is
        /// set, the agent is kept but its state and waiting lists are replaced with empty ones.
        /// With neither setting, nothing changes.
        /// </summary>
        protected override void DeleteAgent(string agentId)
        {
            if (m_Config.OnLogOutDeleteAgent)
            {
                m_AgentList.Remove(agentId);
            }
            else
            {
                if (m_Config.OnLogOutDeleteAgentHistory)
                {
                    m_AgentList[agentId].AgentStateList = new ListAgentState();
                    m_AgentList[agentId].AgentWaitingList = new ListAgentWaiting();
                }
            }
        }

        #endregion
    }
}
