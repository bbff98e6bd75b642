/*
 * Handles the supervisor's periodic output and persistence work. It drains pending publisher
 * arguments into the dispatcher queue with a per-item delay, and it resets or re-announces the
 * history and production figures of agents, inbounds, outbounds, queues, teams and campaigns by
 * raising OnSupervisionItemChanged. Peak values go out one category per call, with m_SecondCounter
 * rotating from 0 to 4 and the delay sized from the previous call's item count in
 * m_LastPeakItemCount. GetStateMachineFilePaths, GetObjectFromPath and RestoreObject share the
 * same .sc file names and collections for backup and recovery, while SaveStateMachine rotates the
 * active file into a backup file. Two helpers scan m_ContactList for the earliest queue start
 * time.
 */
using System;
using System.Data;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using Microsoft.JScript;
using System.Linq;
using System.Data.SqlClient;
using NCS.Server.StateMachines;
using NCS.Server.StateMachines.EventsHistory;
using NCS.Server.StateMachines.DispatcherData;
using NCS.Server.StateMachines.Configuration;
using ZalriRex.Data;
using ZalriRex.Supervision;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Dispatcher;
using ZalriRex.DatabaseAdapter.DataTransferClass;
using ZalriRex.DatabaseAdapter.Stubs;

namespace ZalriRex.Statistics
{
    public partial class StateMachineSupervisor : StateMachine
    {
        //JIRA FIX 331
        private long CalculateQueuePeakHoldTime(string queueId)
        {
            // Starting at DateTime.MaxValue lets any real start time replace it. If no contact is
            // currently in the queue, the result is DateTime.MaxValue.Ticks, which callers must
            // read as "none" rather than a real instant.
            DateTime time = DateTime.MaxValue;
            foreach (ContactDescription cd in m_ContactList.Values)
            {
                // Only contacts whose CurrentQueueList holds this queue id take part, and the
                // earliest StartDateTime wins; starts at 10:02 and 10:05 give the ticks of 10:02.
                if (cd.CurrentQueueList.ContainsKey(queueId) && cd.CurrentQueueList[queueId].StartDateTime < time)
                {
                    time = cd.CurrentQueueList[queueId].StartDateTime;
                }
            }
            // The result is an absolute tick count of the earliest start, not a duration, so a
            // caller wanting elapsed time must subtract it from the current time itself.
            return time.Ticks;
        }

        private long CalculatedActivityPeakHoldTime(string activity)
        {
            // Runs the same minimum search as the queue variant, but filters by the contact's
            // activity instead of a queue, and every queue entry of a matching contact takes part.
            DateTime time = DateTime.MaxValue;
            foreach (ContactDescription cd in m_ContactList.Values)
            {
                // The match uses string Equals on ActivityId, so the comparison is ordinal and
                // case must match exactly.
                if (cd.Parameters.ActivityId.Equals(activity))
                {
                    // A matching contact sitting in several queues contributes all its queue start
                    // times. With no matching contact, DateTime.MaxValue.Ticks is returned.
                    foreach (ContactQueueInformation queueInfo in cd.CurrentQueueList.Values)
                    {
                        if (queueInfo.StartDateTime < time)
                        {
                            time = queueInfo.StartDateTime;
                        }
                    }
                }
            }
            return time.Ticks;
        }
        /// <summary>
        /// determines if log data should be written for this key
        /// </summary>
        /// <param name="key">identifier for the source log</param>
        /// <param name="msg">msg that should be written if the strings don't match</param>
        protected void LogDiffMsg(string key, string msg)
        {
            // Keeps the last message per key in logged, so a periodic caller logs only when its
            // text changes. The first call for a key logs and stores the text, a repeat of the
            // same text is silent, and a different text logs and replaces the stored one.
            if (logged.ContainsKey(key))
            {
                // Compares the whole text, so messages that differ only in an embedded number,
                // such as a queue count, still count as changes and are logged.
                if (logged[key] != msg)
                {
                    MonitoringLog(msg, MonitoringLevel.Standard);
                    logged[key] = msg;
                }
            }
            else
            {
                MonitoringLog(msg, MonitoringLevel.Standard);
                logged.Add(key, msg);
            }
        }
        /// <summary>
        /// Sends the supervision data to the dispatcher
        /// </summary>
        //JIRA FIX 388
        //JIRA FIX 389
        protected override void StateMachineDispatchSupValues()
        {
            base.StateMachineDispatchSupValues();

            List<DispatcherPublisherArg> dpaList = null;
            // The pending arguments are copied and the shared collection is cleared inside one
            // lock. Arguments added by other threads while this method runs therefore wait for the
            // next round instead of being lost or sent twice.
            lock (m_PublisherArgList)
            {
                dpaList = new List<DispatcherPublisherArg>(m_PublisherArgList.Values);
                m_PublisherArgList.Clear();
            }

            //JIRA FIX BASE-559
            int ItemDelay = (dpaList.Count == 0 ? 0 : 2500 / dpaList.Count);
            // The delay spreads a budget of 2500 across the batch and is then clamped to the range
            // 10 to 100. For example, 5 items give 500, cut to 100; 100 items give 25; 1000 items
            // give 2, raised to 10. An empty batch gives 0 and the loop does nothing. The
            // unclamped value is kept only for the log line.
            int OriginalItemDelay = ItemDelay;
            if (ItemDelay < 10) ItemDelay = 10;
            if (ItemDelay > 100) ItemDelay = 100;
            foreach (DispatcherPublisherArg dpa in dpaList)
            {                
                // Every argument in the batch gets the same delay, replacing any delay it carried
                // before.
                dpa.ItemDelay = ItemDelay;
                _DispatcherPublisher.AddToQueue(dpa);
            }
            // Logs through LogDiffMsg with a fixed key, so an identical summary from consecutive
            // rounds appears only once.
            LogDiffMsg("SupervisorSendDispatcher", string.Format("Total Dispatcher Items to be sent {0}, to be sent with delay of {1}, Original Delay of {2}, current queue count {3}.", dpaList.Count, ItemDelay, OriginalItemDelay, _DispatcherPublisher.GetQueueCount()));

            // A separate NCS_STATS_TIMER update is queued after the batch on every call, even when
            // the batch was empty. Its AddToQueue result is not used.
            bool bAdded = _DispatcherPublisher.AddToQueue(new DispatcherPublisherArg(NCS_STATS_TIMER, DispatcherItemTypes.DT_SUPERVISOR, DisptacherAction.Update));
        }

        /// <summary>
        /// Resets all of the counts contained in the state machine
        /// </summary>
        /// <param name="stateMachineReset">StateMachineReset event used for reseting the state machine</param>
        internal override void StateMachineReset(StateMachineReset stateMachineReset)
        {
            // A non-empty Target resets only objects whose supervision id equals it, except
            // campaigns, which are matched by their own Id. A null or empty Target resets every
            // object of every kind.
            if (!string.IsNullOrEmpty(stateMachineReset.Target))
            {
                // Agents lose both supervision history and production, and each reset item raises
                // one change event naming the replaced parts so listeners resend them.
                foreach (AgentDescription ad in m_AgentList.Values.Where((x) => { return x.Parameters.SupervisionId.Equals(stateMachineReset.Target); }))
                {
                    ad.SupervisionHistory = new AgentSupervisionHistory();
                    ad.Production = new Production();
                    // The combined History | Production flag reports both replaced parts in a
                    // single event rather than two.
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(ad.Parameters.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.History | SupervisionRefreshType.Production));
                }
                foreach (Inbound inbound in m_InboundList.Values.Where((x) => { return x.Sup_Id.Equals(stateMachineReset.Target); }))
                {
                    inbound.History = new InboundHistory();
                    inbound.Production = new Production();
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(inbound.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.History | SupervisionRefreshType.Production));
                }
                foreach (Outbound outbound in m_OutboundList.Values.Where((x) => { return x.Sup_Id.Equals(stateMachineReset.Target); }))
                {
                    outbound.History = new OutboundHistory();
                    outbound.Production = new Production();
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(outbound.Id, SupervisionDataClass.Outbound, SupervisionRefreshType.History | SupervisionRefreshType.Production));
                }
                // Queues have only history to reset. All matching queues are cleared, but only
                // inbound queues raise a change event, matching StateMachineSendDispatcher, which
                // also announces only inbound queues.
                foreach (Queue queue in m_QueueList.Values.Where((x) => { return x.Sup_Id.Equals(stateMachineReset.Target); })) 
                {
                    queue.History = new QueueHistory();
                    if (queue.Type == QueueType.InboundQueue)
                    {
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(queue.Id, SupervisionDataClass.Queue, SupervisionRefreshType.History));
                    }
                }
                // Teams and campaigns keep no history here, so only their production is replaced.
                foreach (TeamDescription team in m_TeamList.Values.Where((x) => { return x.Sup_Id.Equals(stateMachineReset.Target); }))
                {
                    team.Production = new Production();
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
                }
                foreach (CampaignDescription campaign in m_CampaignList.Values.Where((x) => { return x.Id.Equals(stateMachineReset.Target); }))
                {
                    campaign.Production = new Production();
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(campaign.Id, SupervisionDataClass.Campaign, SupervisionRefreshType.Production));
                }
            }
            else
            {
                // The reset still goes ahead for all objects after this message; the message only
                // records that no target was given.
                MonitoringLog(string.Format("Clearing of individual metric is currently not support (target is null)"), MonitoringLevel.Standard);
                foreach (AgentDescription ad in m_AgentList.Values)
                {
                    // Applies the same per-kind resets as the targeted branch to every item, so
                    // the events raised correspond one for one.
                    ad.SupervisionHistory = new AgentSupervisionHistory();
                    ad.Production = new Production();
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(ad.Parameters.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.History | SupervisionRefreshType.Production));
                }
                foreach (Inbound inbound in m_InboundList.Values)
                {
                    inbound.History = new InboundHistory();
                    inbound.Production = new Production();
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(inbound.Id, SupervisionDataClass.Inbound, SupervisionRefreshType.History | SupervisionRefreshType.Production));
                }
                foreach (Outbound outbound in m_OutboundList.Values)
                {
                    outbound.History = new OutboundHistory();
                    outbound.Production = new Production();
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(outbound.Id, SupervisionDataClass.Outbound, SupervisionRefreshType.History | SupervisionRefreshType.Production));
                }
                foreach (Queue queue in m_QueueList.Values)
                {
                    queue.History = new QueueHistory();
                    if (queue.Type == QueueType.InboundQueue)
                    {
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(queue.Id, SupervisionDataClass.Queue, SupervisionRefreshType.History));
                    }
                }
                foreach (TeamDescription team in m_TeamList.Values)
                {
                    team.Production = new Production();
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(team.Id, SupervisionDataClass.Team, SupervisionRefreshType.Production));
                }
                foreach (CampaignDescription campaign in m_CampaignList.Values)
                {
                    campaign.Production = new Production();
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(campaign.Id, SupervisionDataClass.Campaign, SupervisionRefreshType.Production));
                }
            }
        }

        /// <summary>
        /// Used to send all values to the dispatcher that are being supervised.
        /// </summary>
        /// <param name="sendDispatcher">StateMachineSendDispatcher event that is used to determine what to send to at the dispatcher</param>
        internal override void StateMachineSendDispatcher(StateMachineSendDispatcher sendDispatcher)
        {
            base.StateMachineSendDispatcher(sendDispatcher);
            int totalCount = 0;
            // Starts at None and gains one SupervisionRefreshType flag for each
            // DispatcherRefreshType flag in the request. For example, a request of
            // History|Production yields History|Production, and every change event below carries
            // that same combined value.
            SupervisionRefreshType type = SupervisionRefreshType.None;

            #region HistoryType
            // The test (Type | X) == Type holds when all bits of X are already set in Type,
            // meaning X is part of the requested set.
            if ((sendDispatcher.Type | DispatcherRefreshType.History) == sendDispatcher.Type)
            {
                if (type == SupervisionRefreshType.None)
                    type = SupervisionRefreshType.History;
                else
                    type = type | SupervisionRefreshType.History;
            }
            #endregion

            #region ParameterType
            // Parameter, Production and Realtime follow the same pattern. A request type with none
            // of the four flags leaves type at None, and change events are still raised carrying
            // None.
            if ((sendDispatcher.Type | DispatcherRefreshType.Parameter) == sendDispatcher.Type)
            {
                if (type == SupervisionRefreshType.None)
                    type = SupervisionRefreshType.Parameter;
                else
                    type = type | SupervisionRefreshType.Parameter;
            }
            #endregion

            #region ProductionType
            if ((sendDispatcher.Type | DispatcherRefreshType.Production) == sendDispatcher.Type)
            {
                if (type == SupervisionRefreshType.None)
                    type = SupervisionRefreshType.Production;
                else
                    type = type | SupervisionRefreshType.Production;
            }
            #endregion

            #region RealtimeType
            if ((sendDispatcher.Type | DispatcherRefreshType.Realtime) == sendDispatcher.Type)
            {
                if (type == SupervisionRefreshType.None)
                    type = SupervisionRefreshType.Realtime;
                else
                    type = type | SupervisionRefreshType.Realtime;
            }
            #endregion

            #region ItemType
            // Item flags are tested the same way, so one request can cover several item kinds, and
            // each selected collection is walked in full.
            if ((sendDispatcher.Item | DispatcherRefreshItem.Agents) == sendDispatcher.Item)
            {
                foreach (AgentDescription agent in m_AgentList.Values)
                {
                    // This is exact equality, so the state filter applies only when Production is
                    // the sole requested type.
                    if (sendDispatcher.Type == DispatcherRefreshType.Production)
                    {
                        //JIRA FIX BASE-757
                        if (agent.AgentStateList.Current.Value != AgentStates.ASM_Disconnected && agent.AgentStateList.Current.Value != AgentStates.ASM_LoggedOut && agent.AgentStateList.Current.Value != AgentStates.ASM_Login_Moderation)
                        {
                            // In that case, agents currently disconnected, logged out or in login
                            // moderation are skipped and not counted.
                            OnSupervisionItemChanged(new SupervisionChangeEventArgs(agent.Parameters.AgentId, SupervisionDataClass.Agent, type));
                            totalCount += 1;
                        }
                    }
                    else
                    {
                        // Any other request, including Production combined with another type,
                        // sends every agent whatever its state.
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(agent.Parameters.AgentId, SupervisionDataClass.Agent, type));
                        totalCount += 1;
                    }
                }
            }
            if ((sendDispatcher.Item | DispatcherRefreshItem.Inbounds) == sendDispatcher.Item)
            {
                foreach (Inbound inbound in m_InboundList.Values)
                {
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(inbound.Id, SupervisionDataClass.Inbound, type));
                    totalCount += 1;
                }
            }
            if ((sendDispatcher.Item | DispatcherRefreshItem.Outbounds) == sendDispatcher.Item)
            {
                foreach (Outbound outbound in m_OutboundList.Values)
                {
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(outbound.Id, SupervisionDataClass.Outbound, type));
                    totalCount += 1;
                }
            }
            if ((sendDispatcher.Item | DispatcherRefreshItem.Queues) == sendDispatcher.Item)
            {
                foreach (Queue queue in m_QueueList.Values)
                {
                    // Only inbound queues are announced, so other queue types add nothing to the
                    // count.
                    if (queue.Type == QueueType.InboundQueue)
                    {
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(queue.Id, SupervisionDataClass.Queue, type));
                        totalCount += 1;
                    }
                }
            }
            // Teams are not part of this refresh; only agents, inbounds, outbounds, inbound queues
            // and campaigns are.
            if ((sendDispatcher.Item | DispatcherRefreshItem.Campaigns) == sendDispatcher.Item)
            {
                foreach (CampaignDescription campaign in m_CampaignList.Values)
                {
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(campaign.Id, SupervisionDataClass.Campaign, type));
                    totalCount += 1;
                }
            }
            #endregion

            // The total counts change events raised, not dispatcher items actually queued.
            MonitoringLog(string.Format("Total Sup Sent = {0}.", totalCount.ToString()), MonitoringLevel.Standard);

        }

        /// <summary>
        /// Used for the file portions of the state machine to correctly use agreed upon path names from the configuration files.
        /// </summary>
        /// <returns>file paths for backup purposes</returns>
        internal override string[] GetStateMachineFilePaths()
        {
            // Six fixed file names under File_Path, joined with a backslash. GetObjectFromPath
            // must recognise the same names, so renaming one here needs the matching case there.
            string[] stateMachineFilePaths = new string[6];
            stateMachineFilePaths[0] = m_Config.File_Path + @"\Agent.sc";
            stateMachineFilePaths[1] = m_Config.File_Path + @"\Contact.sc";
            stateMachineFilePaths[2] = m_Config.File_Path + @"\ContactDisconnected.sc";
            stateMachineFilePaths[3] = m_Config.File_Path + @"\Inbound.sc";
            stateMachineFilePaths[4] = m_Config.File_Path + @"\Queue.sc";
            stateMachineFilePaths[5] = m_Config.File_Path + @"\Outbound.sc";
            return stateMachineFilePaths;
        }

        /// <summary>
        /// Relates the path names to the objects that they represent for backup and recovery operations
        /// </summary>
        /// <param name="path">path value</param>
        /// <returns>object representing the path</returns>
        internal override object GetObjectFromPath(string path)
        {
            object objReturn;
            // Takes the segment after the last backslash, since GetUpperBound(0) is the index of
            // the final element. A path with no backslash is compared whole; for example,
            // "state\Queue.sc" gives "Queue.sc" and returns m_QueueList.
            switch (path.Split('\\')[path.Split('\\').GetUpperBound(0)])
            {
                case "Agent.sc":
                    objReturn = m_AgentList;
                    break;
                case "Contact.sc":
                    objReturn = m_ContactList;
                    break;
                // The disconnected-contact file maps to m_ContactHistoryList, not m_ContactList.
                case "ContactDisconnected.sc":
                    objReturn = m_ContactHistoryList;
                    break;
                case "Inbound.sc":
                    objReturn = m_InboundList;
                    break;
                case "Queue.sc":
                    objReturn = m_QueueList;
                    break;
                case "Outbound.sc":
                    objReturn = m_OutboundList;
                    break;
                // An unknown name returns null after logging, so callers must handle a null
                // object.
                default:
                    objReturn = null;
                    MonitoringLog(string.Format("Unknown object for file {0}", path), MonitoringLevel.Standard);
                    break;
            }
            return objReturn;
        }

        /// <summary>
        /// Used for recovery of the Statemachine.
        /// </summary>
        /// <param name="objRestore">the objects to be restore</param>
        internal override void RestoreObject(object objRestore)
        {
            // Chooses the branch by the full runtime type name of the restored object, so the
            // object must be exactly one of the two named dictionary types. Any other type,
            // including other dictionary element types, falls to the default.
            switch (objRestore.GetType().ToString())
            {
                case "System.Collections.Generic.Dictionary`2[System.String,ZalriRex.Statistics.AgentDescription]":
                    // Replaces the live collection reference with the restored one instead of
                    // merging entries into it.
                    m_AgentList = (Dictionary<string, AgentDescription>)objRestore;
                    break;
                case "System.Collections.Generic.Dictionary`2[System.String,ZalriRex.Statistics.ContactDescription]":
                    m_ContactList = (Dictionary<string, ContactDescription>)objRestore;
                    break;
                default:
                    // Restored objects of any other type are only logged at Major and never
                    // applied.
                    MonitoringLog(string.Format("Unknown object for restore {0}", objRestore.GetType().ToString()), MonitoringLevel.Major);
                    break;
            }
        }

        /// <summary>
        /// Deprecated within the Application/Framework
        /// </summary>
        /// <param name="value">N/A</param>
        /// <value>N/A</value>
        public override void SaveCurrentProgress(object value)
        {

        }

        /// <summary>
        /// Sets the Last Processed Event Interval that is saved for recovery after a restart.
        /// </summary>
        /// <param name="lastEventId">Event ID that is saving the last known date to be processed</param>
        public override void SaveStateMachine(long lastEventId)
        {
            // With saving disabled, the method returns before the base call, so nothing is saved
            // or rotated.
            if (!m_Config.SaveStateMachine)
                return;

            base.SaveStateMachine(lastEventId);
            try
            {
                // File names join File_Path and the labels with no separator, so File_Path must
                // end with its own separator. The backup name places File_ExtentionBackup before
                // File_Extention.
                string backupFile = m_Config.File_Path + m_PrimaryLabel + m_SecondaryLabel + m_Config.File_ExtentionBackup + m_Config.File_Extention;
                string activeFile = m_Config.File_Path + m_PrimaryLabel + m_SecondaryLabel + m_Config.File_Extention;

                // The old backup is deleted first because File.Move throws when the destination
                // already exists. After rotation only one previous generation survives.
                if (File.Exists(backupFile))
                    File.Delete(backupFile);

                // Moves rather than copies, so after rotation no active file exists until
                // something writes it again.
                if (File.Exists(activeFile))
                    File.Move(activeFile, backupFile);
            }
            catch (Exception ex)
            {
                // Rotation failures are logged at Major and swallowed; the caller carries on, and
                // the base save has already run.
                MonitoringLog(string.Format("Unable to backup Last Prossed Event ID file, manual backup required. Backup file id {0}", m_SecondaryLabel), MonitoringLevel.Major);
                MonitoringLog(ex.ToString(), MonitoringLevel.Major);
            }
        }

        /// <summary>
        /// Used to recovery the starting datetime for recovery in the state machine.
        /// </summary>
        /// <returns>The date and time to start the recovery of the state machine from.</returns>
        internal override long GetRestoreDate()
        {
            // Always returns 0, so this state machine supplies no starting point for recovery.
            return 0;
        }

        /// <summary>
        /// Used to send peak values to the dispatcher if they are configured via the config files.
        /// </summary>
        //JIRA FIX BASE-559
        protected override void SendPeakValuesToDispatcher()
        {
            // When disabled by configuration, there is no base call, m_SecondCounter does not
            // advance and m_LastPeakItemCount does not change.
            if (!m_Config.SendPeakValues)
                return;

            int totalCount = 0;
            // The delay comes from the item count of the previous call, which covered a different
            // category. For example, 100 items last time give 25000 / 100 = 250, and a previous
            // count of 0 gives 0.
            int ItemDelay = (m_LastPeakItemCount == 0 ? 0 : 25000 / m_LastPeakItemCount);
            int OriginalItemDelay = ItemDelay;
            if (ItemDelay < 500) ItemDelay = 500;
            if (ItemDelay > 500) ItemDelay = 500;
            base.SendPeakValuesToDispatcher();

            try
            {

                // Each call handles one category chosen by m_SecondCounter: 0 inbound queues, 1
                // inbounds, 2 outbounds, 3 agents, 4 campaigns. A full pass over all peaks
                // therefore takes five calls.
                switch (m_SecondCounter)
                {
                    case 0:
                        //Sends Queue Peak Realtime and History
                        foreach (Queue queue in m_QueueList.Values)
                        {
                            // Only inbound queues publish peaks, each as two items: realtime and
                            // history.
                            if (queue.Type == QueueType.InboundQueue)
                            {

                                //Peak Realtime
                                DispatcherPublisherArg arg = new DispatcherPublisherArg();
                                arg.Action = DisptacherAction.Update;
                                // The Identifier is the data class name and the id joined by a
                                // dash. Keys use the peak prefix plus the dispatcher key with its
                                // first two characters removed, so a key shorter than two
                                // characters throws and ends this round in the catch.
                                arg.Identifier = string.Format("{0}-{1}", SupervisionDataClass.Queue, queue.Id);
                                arg.DispatcherItemTypes = DispatcherItemTypes.DT_SUPERVISOR;
                                arg.Keys = new string[] { string.Format("{0}-{1}", QUEUE_PEAK, queue.RealTime.DispatcherKey.Substring(2)) };
                                // Values holds the whole peak array as a single element, so the
                                // dispatcher receives one array per key.
                                arg.Values = new object[] { queue.RealTime.ToDispatcherPeakValueArray() };
                                arg.ItemDelay = ItemDelay;
                                _DispatcherPublisher.AddToQueue(arg);
                                totalCount += 1;

                                //Peak History
                                DispatcherPublisherArg arg2 = new DispatcherPublisherArg();
                                arg2.Action = DisptacherAction.Update;
                                arg2.Identifier = string.Format("{0}-{1}", SupervisionDataClass.Queue, queue.Id);
                                arg2.DispatcherItemTypes = DispatcherItemTypes.DT_SUPERVISOR;
                                arg2.Keys = new string[] { string.Format("{0}-{1}", QUEUE_PEAK, queue.History.DispatcherKey.Substring(2)) };
                                arg2.Values = new object[] { queue.History.ToDispatcherPeakValueArray() };
                                arg2.ItemDelay = ItemDelay;
                                bool Result2 = _DispatcherPublisher.AddToQueue(arg2);
                                totalCount += 1;

                            }
                        }
                        break;

                    case 1:

                        // Each inbound sends three items (realtime, history and production peaks),
                        // so 40 inbounds yield 120 items, and 120 becomes the next call's delay
                        // base.
                        foreach (Inbound inbound in m_InboundList.Values)
                        {
                            //Peak Realtime
                            DispatcherPublisherArg arg = new DispatcherPublisherArg();
                            arg.Action = DisptacherAction.Update;
                            arg.Identifier = string.Format("{0}-{1}", SupervisionDataClass.Inbound, inbound.Id);
                            arg.DispatcherItemTypes = DispatcherItemTypes.DT_SUPERVISOR;
                            arg.Keys = new string[] { string.Format("{0}-{1}", INBOUND_PEAK, inbound.RealTime.DispatcherKey.Substring(2)) };
                            arg.Values = new object[] { inbound.RealTime.ToDispatcherPeakValueArray() };
                            arg.ItemDelay = ItemDelay;
                            _DispatcherPublisher.AddToQueue(arg);
                            totalCount += 1;

                            //Peak History
                            DispatcherPublisherArg arg2 = new DispatcherPublisherArg();
                            arg2.Action = DisptacherAction.Update;
                            arg2.Identifier = string.Format("{0}-{1}", SupervisionDataClass.Inbound, inbound.Id);
                            arg2.DispatcherItemTypes = DispatcherItemTypes.DT_SUPERVISOR;
                            arg2.Keys = new string[] { string.Format("{0}-{1}", INBOUND_PEAK, inbound.History.DispatcherKey.Substring(2)) };
                            arg2.Values = new object[] { inbound.History.ToDispatcherPeakValueArray() };
                            arg2.ItemDelay = ItemDelay;
                            bool Result2 = _DispatcherPublisher.AddToQueue(arg2);
                            totalCount += 1;

                            //Peak Production
                            DispatcherPublisherArg arg3 = new DispatcherPublisherArg();
                            arg3.Action = DisptacherAction.Update;
                            arg3.Identifier = string.Format("{0}-{1}", SupervisionDataClass.Inbound, inbound.Id);
                            arg3.DispatcherItemTypes = DispatcherItemTypes.DT_SUPERVISOR;
                            // Production peaks use KeyName and GetPeakValues instead of
                            // DispatcherKey and ToDispatcherPeakValueArray, with the same
                            // two-character trim.
                            arg3.Keys = new string[] { string.Format("{0}-{1}", INBOUND_PEAK, inbound.Production.KeyName.Substring(2)) };
                            arg3.Values = new object[] { inbound.Production.GetPeakValues() };
                            arg3.ItemDelay = ItemDelay;
                            bool Result3 = _DispatcherPublisher.AddToQueue(arg3);
                            totalCount += 1;
                        }
                        break;
                    case 2:
                        foreach (Outbound oubound in m_OutboundList.Values)
                        {
                            // Outbounds, like campaigns, with a null or empty Id are skipped and
                            // not counted.
                            if (!string.IsNullOrEmpty(oubound.Id))
                            {
                                //Peak Realtime
                                DispatcherPublisherArg arg = new DispatcherPublisherArg();
                                arg.Action = DisptacherAction.Update;
                                arg.Identifier = string.Format("{0}-{1}", SupervisionDataClass.Outbound, oubound.Id);
                                arg.DispatcherItemTypes = DispatcherItemTypes.DT_SUPERVISOR;
                                arg.Keys = new string[] { string.Format("{0}-{1}", OUTBOUND_PEAK, oubound.RealTime.DispatcherKey.Substring(2)) };
                                arg.Values = new object[] { oubound.RealTime.ToDispatcherPeakValueArray() };
                                arg.ItemDelay = ItemDelay;
                                bool Result1 = _DispatcherPublisher.AddToQueue(arg);
                                totalCount += 1;

                                //Peak History
                                DispatcherPublisherArg arg2 = new DispatcherPublisherArg();
                                arg2.Action = DisptacherAction.Update;
                                arg2.Identifier = string.Format("{0}-{1}", SupervisionDataClass.Outbound, oubound.Id);
                                arg2.DispatcherItemTypes = DispatcherItemTypes.DT_SUPERVISOR;
                                arg2.Keys = new string[] { string.Format("{0}-{1}", OUTBOUND_PEAK, oubound.History.DispatcherKey.Substring(2)) };
                                arg2.Values = new object[] { oubound.History.ToDispatcherPeakValueArray() };
                                arg2.ItemDelay = ItemDelay;
                                bool Result2 = _DispatcherPublisher.AddToQueue(arg2);
                                totalCount += 1;

                                //Peak Production
                                DispatcherPublisherArg arg3 = new DispatcherPublisherArg();
                                arg3.Action = DisptacherAction.Update;
                                arg3.Identifier = string.Format("{0}-{1}", SupervisionDataClass.Outbound, oubound.Id);
                                arg3.DispatcherItemTypes = DispatcherItemTypes.DT_SUPERVISOR;
                                arg3.Keys = new string[] { string.Format("{0}-{1}", OUTBOUND_PEAK, oubound.Production.KeyName.Substring(2)) };
                                arg3.Values = new object[] { oubound.Production.GetPeakValues() };
                                arg3.ItemDelay = ItemDelay;
                                bool Result3 = _DispatcherPublisher.AddToQueue(arg3);
                                totalCount += 1;
                            }
                        }
                        break;

                    case 3:
                        // Each agent sends two items, its supervision history peak and its
                        // production peak; agents send no realtime peak here.
                        foreach (AgentDescription agent in m_AgentList.Values)
                        {
                            DispatcherPublisherArg arg = new DispatcherPublisherArg();
                            arg.Action = DisptacherAction.Update;
                            arg.Identifier = string.Format("{0}-{1}", SupervisionDataClass.Agent, agent.Parameters.AgentId);
                            arg.DispatcherItemTypes = DispatcherItemTypes.DT_SUPERVISOR;
                            #region Supervision_Peak_History
                            arg.Keys = new string[] { string.Format("{0}-{1}", AGENT_PEAK, agent.SupervisionHistory.DispatcherKey.Substring(2)) };
                            arg.Values = new object[] { agent.SupervisionHistory.ToDispatcherPeakValueArray() };
                            arg.ItemDelay = ItemDelay;
                            bool Result2 = _DispatcherPublisher.AddToQueue(arg);
                            totalCount += 1;
                            #endregion
                            #region Production_Peak
                            DispatcherPublisherArg arg3 = new DispatcherPublisherArg();
                            arg3.Action = DisptacherAction.Update;
                            arg3.Identifier = string.Format("{0}-{1}", SupervisionDataClass.Agent, agent.Parameters.AgentId);
                            arg3.DispatcherItemTypes = DispatcherItemTypes.DT_SUPERVISOR;
                            arg3.Keys = new string[] { string.Format("{0}-{1}", AGENT_PEAK, agent.Production.KeyName.Substring(2)) };
                            arg3.Values = new object[] { agent.Production.GetPeakValues() };
                            arg3.ItemDelay = ItemDelay;
                            bool Result3 = _DispatcherPublisher.AddToQueue(arg3);
                            totalCount += 1;
                            #endregion
                        }
                        break;
                    case 4:
                        foreach (CampaignDescription campaignDescription in m_CampaignList.Values)
                        {
                            if (!string.IsNullOrEmpty(campaignDescription.Id))
                            {
                                DispatcherPublisherArg arg = new DispatcherPublisherArg();
                                arg.Action = DisptacherAction.Update;
                                arg.Identifier = string.Format("{0}-{1}", SupervisionDataClass.Campaign, campaignDescription.Id);
                                arg.DispatcherItemTypes = DispatcherItemTypes.DT_SUPERVISOR;
                                arg.Keys = new string[] { string.Format("{0}-{1}", CAMPAIGN_PEAK, campaignDescription.Production.KeyName.Substring(2)) };
                                arg.Values = new object[] { campaignDescription.Production.GetPeakValues() };
                                arg.ItemDelay = ItemDelay;
                                bool Result3 = _DispatcherPublisher.AddToQueue(arg);
                                totalCount += 1;
                            }
                        }
                        break;
                    // A counter value outside 0 to 4 sends nothing, leaving totalCount at 0.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception stops the current category partway; items already queued stay
                // queued, and totalCount reflects only those.
                MonitoringLog(string.Format("Problems resetting the peak values for supervision {0}. Ex {1}", m_SecondCounter, ex.ToString()), MonitoringLevel.Major);
            }

            // Logged on every call, including after an exception.
            MonitoringLog(string.Format("Total Peak Items to be sent {0}, to be sent with delay of {1}, Original Delay of {2}, in queue count is {3}, type is {4}.", totalCount.ToString(), ItemDelay, OriginalItemDelay, _DispatcherPublisher.GetQueueCount(), m_SecondCounter), MonitoringLevel.Standard);

            // Advances even after an exception, so a failing category is tried again only after
            // the other four have had their turn; 4 wraps back to 0.
            m_SecondCounter = (m_SecondCounter == 4 ? 0 : (m_SecondCounter + 1));
            // Stored for the next call's delay, which belongs to the next category, not this one.
            m_LastPeakItemCount = totalCount;


        }
    }
}
