/*
 * Keeps the supervisor's in-memory agent, personal-queue, campaign and team lists in step with
 * administration records, and turns item changes into dispatcher updates. The Add, Update and
 * Delete control methods look up the record's Id in the matching list. They then create, refresh
 * or remove a description there and call the added, changed or removed handler for it. For agents,
 * the personal queue is rebuilt from the names just stored. OnSupervisionItemChanged takes a
 * change event and finds the item in the list for its data class. For each refresh flag set on the
 * event, it queues one dispatcher update carrying that part's key and value array. The lists are
 * shared state of the partial class, so an entry has to be in its list before a change for it can
 * be published.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using ZalriRex.Data;
using ZalriRex.Admin;
using ZalriRex.Configuration;
using ZalriRex.Dispatcher;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Editor.ServerControlLibrary.Supervision;
using ZalriRex.Editor.ServerControlLibrary.Statistics;
using ZalriRex.Supervision;
using ZalriRex.Supervision.Summary;
using ZalriRex.Supervision.Filter;


namespace ZalriRex.Statistics
{
    public partial class StateMachineSupervisor : StateMachine
    {
        //##### DbAgent #####
        //AgentControl 追加
        private void AddAgentControl(ZalriRex.Admin.Agent A)
        {
            // Adds or refreshes the supervisor's entry for one admin agent, keyed by A.Id. A
            // listed agent is overwritten field by field whether or not A is active, so an agent
            // switched off stays in m_AgentList with Parameters.Active false. A new entry is
            // created only for an active agent, so an inactive agent the supervisor does not yet
            // know is ignored.
            MonitoringLog("function (AddAgentControl)  A.Id=" + A.Id, MonitoringLevel.Verbose);
            if (m_AgentList.ContainsKey(A.Id))
            {
                m_AgentList[A.Id].Parameters.AgentAccount = A.Account;
                m_AgentList[A.Id].Parameters.AgentFirstName = A.FirstName;
                m_AgentList[A.Id].Parameters.AgentLastName = A.LastName;
                m_AgentList[A.Id].Parameters.Group = A.GroupKey;
                m_AgentList[A.Id].Parameters.SupGroup = A.SupGroupKey;
                m_AgentList[A.Id].Parameters.Active = A.Active;
                // The personal queue is rebuilt only after the names and account are copied,
                // because its description is read back from Parameters; a rename reaches the queue
                // description in the same call.
                this.CreateAgentPersonnelQueue(A.Id);
                // Only the Parameter flag is passed, so OnSupervisionItemChanged publishes just
                // the agent's Parameters key and values, not its realtime, history or production
                // parts.
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(A.Id, SupervisionDataClass.Agent, SupervisionRefreshType.Parameter));
            }
            else
            {
                if (A.Active)
                {
                    // The entry must be in m_AgentList before CreateAgentPersonnelQueue runs
                    // further down, since that method skips any agent id it cannot find.
                    m_AgentList.Add(A.Id, new AgentDescription(A.Id));
                    // Display options are taken from configuration only when the entry is created;
                    // the refresh branch above leaves them as they were.
                    m_AgentList[A.Id].DisplayPauseState = m_Config.DisplayPauseState;
                    m_AgentList[A.Id].DisplayWaitingState = m_Config.DisplayWaitingState;
                    m_AgentList[A.Id].Parameters.AgentId = A.Id;
                    m_AgentList[A.Id].Parameters.Active = A.Active;
                    m_AgentList[A.Id].Parameters.AgentAccount = A.Account;
                    m_AgentList[A.Id].Parameters.AgentFirstName = A.FirstName;
                    m_AgentList[A.Id].Parameters.AgentLastName = A.LastName;
                    m_AgentList[A.Id].Parameters.Group = A.GroupKey;
                    m_AgentList[A.Id].Parameters.SupGroup = A.SupGroupKey;
                    // Runs after every Parameters field is set, for the same reason as in the
                    // refresh branch: the queue description is built from them.
                    this.CreateAgentPersonnelQueue(A.Id);
                    OnSupervisionItemAdded(new SupervisionEventArgs(A.Id, SupervisionDataClass.Agent));
                }
            }
        }

        // Personal Queue 作成/変更 
        protected override void CreateAgentPersonnelQueue(string agentId)
        {
            // The base class handles the agent first; the code below then builds or refreshes the
            // supervisor's own queue entry for the same id.
            base.CreateAgentPersonnelQueue(agentId);

            // Without an agent entry there are no names to describe the queue, so nothing is
            // created or changed for an unknown agent id.
            if (this.m_AgentList.ContainsKey(agentId))
            {
                MonitoringLog("[CreateAgentPersonnelQueue] agentId=" + agentId, MonitoringLevel.Verbose);
                // The personal queue uses the agent id as its key in m_QueueList, so a queue
                // already stored under that id is reused and rewritten as a personal queue rather
                // than duplicated.
                if (this.m_QueueList.ContainsKey(agentId))
                {
                    // The description has the form Account : FirstName LastName; account acc01,
                    // first name First and last name Last give "acc01 : First Last", and empty
                    // names still leave both separators.
                    this.m_QueueList[agentId].Description = m_AgentList[agentId].Parameters.AgentAccount +
                                                        " : " + m_AgentList[agentId].Parameters.AgentFirstName +
                                                        " " + m_AgentList[agentId].Parameters.AgentLastName;
                    // Both paths set an empty group key and the PersonalQueue type, so a queue
                    // entry that is reused ends up with the same classification as a new one.
                    this.m_QueueList[agentId].GroupKey = "";
                    this.m_QueueList[agentId].Type = ZalriRex.Data.QueueType.PersonalQueue;
                }
                else
                {
                    // A new queue gets the agent id as its own Id, matching the key it is stored
                    // under.
                    m_QueueList.Add(agentId, new Queue());
                    m_QueueList[agentId].Id = agentId;
                    m_QueueList[agentId].Description = m_AgentList[agentId].Parameters.AgentAccount +
                                                   " : " + m_AgentList[agentId].Parameters.AgentFirstName +
                                                   " " + m_AgentList[agentId].Parameters.AgentLastName;
                    m_QueueList[agentId].GroupKey = "";
                    m_QueueList[agentId].Type = ZalriRex.Data.QueueType.PersonalQueue;

                }

                // The agent's PersonnelQueue refers to the same object stored in m_QueueList, so
                // changes made through either reference are seen through the other.
                m_AgentList[agentId].PersonnelQueue = m_QueueList[agentId];
            }
        }
        // Personal Queue 削除
        protected override void DeleteAgentPersonnelQueue(string agentId)
        {
            // The base class deletes first; this override then reports the deletion and detaches
            // the queue from the agent.
            base.DeleteAgentPersonnelQueue(agentId);

            // The Queue passed to OnQueueDeleted carries only the agent id; no other field of it
            // is set.
            ZalriRex.Admin.Queue A = new ZalriRex.Admin.Queue();
            A.Id = agentId;
            OnQueueDeleted(A);
            // The agent may already be gone from m_AgentList, so its queue reference is cleared
            // only while it is still listed.
            if (m_AgentList.ContainsKey(agentId))
            {
                m_AgentList[agentId].PersonnelQueue = null;
            }
        }

        private void UpdateCampaignControl(ZalriRex.Admin.Campaign A, ZalriRex.Admin.Campaign B)
        {
            // Applies a changed campaign using the new record B. A listed campaign is refreshed
            // when B is active and removed when it is not. An unlisted one is added only when B is
            // active, so an inactive unlisted campaign leaves the list unchanged.
            MonitoringLog("function (UpdateCampaignControl) Campaign.B.Id=" + B.Id, MonitoringLevel.Verbose);
            if (m_CampaignList.ContainsKey(B.Id))
            {
                if (B.Active)
                {
                    m_CampaignList[B.Id].Description = B.Description;
                    m_CampaignList[B.Id].Group = B.GroupKey;
                    // Inbound and Outbound are cleared before refilling, so each ends up holding
                    // exactly B's activity ids in B's order; activities [X, Y] replace an old [X,
                    // Z] with [X, Y].
                    m_CampaignList[B.Id].Inbound.Clear();
                    for (int n = 0; n < B.InboundActivities.Count; n++)
                    {
                        m_CampaignList[B.Id].Inbound.Add(B.InboundActivities[n].Id);
                    }

                    m_CampaignList[B.Id].Outbound.Clear();
                    for (int i = 0; i < B.OutboundActivities.Count; i++)
                    {
                        m_CampaignList[B.Id].Outbound.Add(B.OutboundActivities[i].Id);
                    }
                    // The campaign name is updated with the new description only after the list
                    // entry itself has been refreshed.
                    UpdateCampaignName(B.Id, B.Description);
                    OnSupervisionItemChanged(new SupervisionChangeEventArgs(B.Id, SupervisionDataClass.Campaign, SupervisionRefreshType.Parameter));
                }
                else
                {
                    // Removal goes by the position IndexOfKey returns; the ContainsKey check above
                    // makes sure that position exists.
                    m_CampaignList.RemoveAt(m_CampaignList.IndexOfKey(B.Id));
                    OnSupervisionItemRemoved(new SupervisionEventArgs(B.Id, SupervisionDataClass.Campaign));
                }
            }
            else
            {
                if (B.Active)
                {
                    // A new description gets its Id set explicitly to the record's Id so that it
                    // matches its key.
                    m_CampaignList.Add(B.Id, new CampaignDescription());
                    m_CampaignList[B.Id].Id = B.Id;
                    m_CampaignList[B.Id].Description = B.Description;
                    m_CampaignList[B.Id].Group = B.GroupKey;
                    for (int n = 0; n < B.InboundActivities.Count; n++)
                    {
                        m_CampaignList[B.Id].Inbound.Add(B.InboundActivities[n].Id);
                    }

                    for (int i = 0; i < B.OutboundActivities.Count; i++)
                    {
                        m_CampaignList[B.Id].Outbound.Add(B.OutboundActivities[i].Id);
                    }
                    UpdateCampaignName(B.Id, B.Description);
                    OnSupervisionItemAdded(new SupervisionEventArgs(B.Id, SupervisionDataClass.Campaign));
                }
            }
        }
        private void DeleteCampaignControl(ZalriRex.Admin.Campaign A)
        {
            // Removes the campaign and calls the removed handler only when it is listed; deleting
            // an id that is not listed does nothing and raises nothing.
            MonitoringLog("function (DeleteCampaignControl) A.Id=" + A.Id, MonitoringLevel.Verbose);
            if (m_CampaignList.ContainsKey(A.Id))
            {
                m_CampaignList.RemoveAt(m_CampaignList.IndexOfKey(A.Id));
                OnSupervisionItemRemoved(new SupervisionEventArgs(A.Id, SupervisionDataClass.Campaign));
            }

        }

        private void AddCampaignControl(ZalriRex.Admin.Campaign A)
        {
            // Unlike UpdateCampaignControl, a listed campaign is refreshed here whatever A.Active
            // says and is never removed; only creating a new entry requires A to be active.
            MonitoringLog("function (AddCampaignControl) Campaign.A.Id=" + A.Id, MonitoringLevel.Verbose);

            if (m_CampaignList.ContainsKey(A.Id))
            {

                m_CampaignList[A.Id].Description = A.Description;
                m_CampaignList[A.Id].Group = A.GroupKey;
                // Clearing first makes the activity lists a copy of A's current ones instead of a
                // growing union of past and present ids.
                m_CampaignList[A.Id].Inbound.Clear();
                for (int n = 0; n < A.InboundActivities.Count; n++)
                {
                    m_CampaignList[A.Id].Inbound.Add(A.InboundActivities[n].Id);
                }

                m_CampaignList[A.Id].Outbound.Clear();
                for (int i = 0; i < A.OutboundActivities.Count; i++)
                {
                    m_CampaignList[A.Id].Outbound.Add(A.OutboundActivities[i].Id);
                }
                UpdateCampaignName(A.Id, A.Description);
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(A.Id, SupervisionDataClass.Campaign, SupervisionRefreshType.Parameter));
            }
            else
            {
                if (A.Active)
                {
                    m_CampaignList.Add(A.Id, new CampaignDescription());
                    m_CampaignList[A.Id].Id = A.Id;
                    m_CampaignList[A.Id].Description = A.Description;
                    m_CampaignList[A.Id].Group = A.GroupKey;
                    for (int n = 0; n < A.InboundActivities.Count; n++)
                    {
                        m_CampaignList[A.Id].Inbound.Add(A.InboundActivities[n].Id);
                    }

                    for (int i = 0; i < A.OutboundActivities.Count; i++)
                    {
                        m_CampaignList[A.Id].Outbound.Add(A.OutboundActivities[i].Id);
                    }
                    UpdateCampaignName(A.Id, A.Description);
                    OnSupervisionItemAdded(new SupervisionEventArgs(A.Id, SupervisionDataClass.Campaign));
                }

            }
        }

        /// <summary>
        /// Replaces both membership lists of the description B with data for the admin team A; the
        /// caller sets Description and Group separately.
        /// </summary>
        private void UpdateTeamControlQueueAgent(TeamDescription B, ZalriRex.Admin.Team A)
        {
            // Queue
            B.Queues.Clear();
            // Queues are rebuilt from the team's cross points, one queue id per cross point in
            // their order; repeated queue ids are kept as they come.
            for (int n = 0; n < A.CrossPoints.Count; n++)
            {
                B.Queues.Add(A.CrossPoints[n].QueueId);
            }

            // Agent
            B.Agents.Clear();
            // Agents come from the admin configuration by team id rather than from A itself, and
            // because the list was cleared first, an empty result leaves the team with no agents.
            ZalriRex.Admin.Agent[] agents = m_config_Admin.GetAgentsInTeam(A.Id);
            foreach (ZalriRex.Admin.Agent drRec in agents)
            {
                B.Agents.Add(drRec.Id);
            }
        }
        private void UpdateTeamControl(ZalriRex.Admin.Team A, ZalriRex.Admin.Team B)
        {
            // Teams have no active check: a listed team is refreshed and an unlisted one is
            // created, and each path ends with the matching changed or added call.
            MonitoringLog("function (UpdateTeamControl) Team.B.Id=" + B.Id, MonitoringLevel.Verbose);

            if (m_TeamList.ContainsKey(B.Id))
            {

                m_TeamList[B.Id].Description = B.Description;
                m_TeamList[B.Id].Group = B.GroupKey;
                // Membership is refreshed before the changed call, so the published parameter
                // values already include the new queues and agents.
                UpdateTeamControlQueueAgent(m_TeamList[B.Id], B);
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(B.Id, SupervisionDataClass.Team, SupervisionRefreshType.Parameter));
            }
            else
            {
                // A new description is stored before it is filled, because
                // UpdateTeamControlQueueAgent receives it through the list lookup.
                m_TeamList.Add(B.Id, new TeamDescription());
                m_TeamList[B.Id].Id = B.Id;
                m_TeamList[B.Id].Description = B.Description;
                m_TeamList[B.Id].Group = B.GroupKey;
                UpdateTeamControlQueueAgent(m_TeamList[B.Id], B);
                OnSupervisionItemAdded(new SupervisionEventArgs(B.Id, SupervisionDataClass.Team));
            }
        }
        private void DeleteTeamControl(ZalriRex.Admin.Team A)
        {
            // Removes the team and calls the removed handler only when it is listed; an id that is
            // not listed is ignored.
            MonitoringLog("function (DeleteTeamControl) A.Id=" + A.Id, MonitoringLevel.Verbose);
            if (m_TeamList.ContainsKey(A.Id))
            {
                m_TeamList.RemoveAt(m_TeamList.IndexOfKey(A.Id));

                OnSupervisionItemRemoved(new SupervisionEventArgs(A.Id, SupervisionDataClass.Team));
            }
        }
        private void AddTeamControl(ZalriRex.Admin.Team A)
        {
            // Same create-or-refresh logic as UpdateTeamControl, taking every value from the
            // single record A.
            MonitoringLog("function (AddTeamControl) Team.A.Id=" + A.Id, MonitoringLevel.Verbose);
            if (m_TeamList.ContainsKey(A.Id))
            {

                m_TeamList[A.Id].Description = A.Description;
                m_TeamList[A.Id].Group = A.GroupKey;
                UpdateTeamControlQueueAgent(m_TeamList[A.Id], A);
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(A.Id, SupervisionDataClass.Team, SupervisionRefreshType.Parameter));
            }
            else
            {
                m_TeamList.Add(A.Id, new TeamDescription());
                m_TeamList[A.Id].Id = A.Id;
                m_TeamList[A.Id].Description = A.Description;
                m_TeamList[A.Id].Group = A.GroupKey;
                UpdateTeamControlQueueAgent(m_TeamList[A.Id], A);
                OnSupervisionItemAdded(new SupervisionEventArgs(A.Id, SupervisionDataClass.Team));
            }
        }

        private void UpdateQualificationControl(ZalriRex.Admin.Qualification A, ZalriRex.Admin.Qualification B)
        {
        }
        private void DeleteQualificationControl(ZalriRex.Admin.Qualification A)
        {
        }
        private void AddQualificationControl(ZalriRex.Admin.Qualification A)
        {
        }

        /// <summary>
        /// Publishes one changed item to the dispatcher. The entry is looked up by e.Identifier in
        /// the list for e.DataClass and marked through m_FileStore.SetPropertyStateIsCall. Then,
        /// for each refresh flag present in e.RefeshType, one Update item with a single key and a
        /// single value array is added via AddToDispatcherList. Several flags on one event give
        /// several items, queued in the order the checks appear.
        /// </summary>
        public void OnSupervisionItemChanged(SupervisionChangeEventArgs e)
        {
            try
            {
                // For agents, SetPropertyStateIsCall runs on every change before any flag is
                // tested, even when no flag matches and nothing is published.
                if (e.DataClass == SupervisionDataClass.Agent)
                {
                    //通話中Radioボタン初期化 ----------
                    m_FileStore.SetPropertyStateIsCall(m_AgentList[e.Identifier]);


                    // The test (flags | Parameter) == flags holds when every bit of Parameter is
                    // already set in flags; with flags Parameter|Realtime this check and the
                    // Realtime one pass, while History and Production do not.
                    if ((e.RefeshType | SupervisionRefreshType.Parameter) == e.RefeshType)
                    {
                        //Parameter
                        DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                        disptacharPubArg.Action = DisptacherAction.Update;
                        // The identifier is a readable label built from class and id; class Agent
                        // with id A01 gives "変更[Agent.A01]".
                        disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                        disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                        // The parameter update uses the key and values of the agent's Parameters
                        // object, so it stays separate from the realtime data published under the
                        // agent's own key.
                        disptacharPubArg.Keys = new string[] { m_AgentList[e.Identifier].Parameters.DispatcherKey };
                        disptacharPubArg.Values = new object[] { m_AgentList[e.Identifier].Parameters.ToDispatcherValueArray() };

                        //イベント通知

                        AddToDispatcherList(disptacharPubArg);
                    }

                    // Realtime data is published under the agent entry's own DispatcherKey and
                    // value array.
                    if ((e.RefeshType | SupervisionRefreshType.Realtime) == e.RefeshType)
                    {
                        //Realtime
                        DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                        disptacharPubArg.Action = DisptacherAction.Update;
                        disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                        disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                        disptacharPubArg.Keys = new string[] { m_AgentList[e.Identifier].DispatcherKey };
                        disptacharPubArg.Values = new object[] { m_AgentList[e.Identifier].ToDispatcherValueArray() };

                        //イベント通知

                        AddToDispatcherList(disptacharPubArg);
                    }

                    // History goes out under the key of the agent's SupervisionHistory object, so
                    // a history refresh does not resend parameters or realtime values.
                    if ((e.RefeshType | SupervisionRefreshType.History) == e.RefeshType)
                    {
                        //History
                        DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                        disptacharPubArg.Action = DisptacherAction.Update;
                        disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                        disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                        disptacharPubArg.Keys = new string[] { m_AgentList[e.Identifier].SupervisionHistory.DispatcherKey };
                        disptacharPubArg.Values = new object[] { m_AgentList[e.Identifier].SupervisionHistory.ToDispatcherValueArray() };
                        AddToDispatcherList(disptacharPubArg);
                    }

                    // Production data uses KeyName and GetDispatcherValues instead of the
                    // DispatcherKey and ToDispatcherValueArray pair used by the other parts.
                    if ((e.RefeshType | SupervisionRefreshType.Production) == e.RefeshType)
                    {
                        DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                        disptacharPubArg.Action = DisptacherAction.Update;
                        disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                        disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                        disptacharPubArg.Keys = new string[] { m_AgentList[e.Identifier].Production.KeyName };
                        disptacharPubArg.Values = new object[] { m_AgentList[e.Identifier].Production.GetDispatcherValues() };
                        AddToDispatcherList(disptacharPubArg);
                    }
                }

                else if (e.DataClass == SupervisionDataClass.Queue)
                {
                    //通話中Radioボタン初期化 ----------
                    m_FileStore.SetPropertyStateIsCall(m_QueueList[e.Identifier]);

                    // Queues handle Parameter, Realtime and History only; a Production-only change
                    // for a queue still calls SetPropertyStateIsCall but queues no dispatcher
                    // item.
                    if ((e.RefeshType | SupervisionRefreshType.Parameter) == e.RefeshType)
                    {
                        //Parameter 
                        DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                        disptacharPubArg.Action = DisptacherAction.Update;
                        disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                        disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                        // Queue parameters are published under the queue entry's own key, while
                        // realtime and history below use the keys of its RealTime and History
                        // parts.
                        disptacharPubArg.Keys = new string[] { m_QueueList[e.Identifier].DispatcherKey };
                        disptacharPubArg.Values = new object[] { m_QueueList[e.Identifier].ToDispatcherValueArray() };

                        //イベント通知

                        AddToDispatcherList(disptacharPubArg);
                    }

                    if ((e.RefeshType | SupervisionRefreshType.Realtime) == e.RefeshType)
                    {
                        //Realtime 
                        DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                        disptacharPubArg.Action = DisptacherAction.Update;
                        disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                        disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                        disptacharPubArg.Keys = new string[] { m_QueueList[e.Identifier].RealTime.DispatcherKey };
                        disptacharPubArg.Values = new object[] { m_QueueList[e.Identifier].RealTime.ToDispatcherValueArray() };

                        //イベント通知

                        AddToDispatcherList(disptacharPubArg);
                    }

                    if ((e.RefeshType | SupervisionRefreshType.History) == e.RefeshType)
                    {
                        //History
                        DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                        disptacharPubArg.Action = DisptacherAction.Update;
                        disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                        disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                        disptacharPubArg.Keys = new string[] { m_QueueList[e.Identifier].History.DispatcherKey };
                        disptacharPubArg.Values = new object[] { m_QueueList[e.Identifier].History.ToDispatcherValueArray() };
                        AddToDispatcherList(disptacharPubArg);
                    }
                }

                else if (e.DataClass == SupervisionDataClass.Contact)
                {
                }
                else if (e.DataClass == SupervisionDataClass.ContactHistory)
                {
                }

                else if (e.DataClass == SupervisionDataClass.Inbound)
                {
                    //通話中Radioボタン初期化 ----------
                    m_FileStore.SetPropertyStateIsCall(m_InboundList[e.Identifier]);

                    // Inbound items handle all four flags, each with the key of a different part:
                    // the entry itself, RealTime, History and Production.
                    if ((e.RefeshType | SupervisionRefreshType.Parameter) == e.RefeshType)
                    {
                        //Parameter 
                        DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                        disptacharPubArg.Action = DisptacherAction.Update;
                        disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                        disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                        disptacharPubArg.Keys = new string[] { m_InboundList[e.Identifier].DispatcherKey };
                        disptacharPubArg.Values = new object[] { m_InboundList[e.Identifier].ToDispatcherValueArray() };

                        //イベント通知

                        AddToDispatcherList(disptacharPubArg);
                    }

                    if ((e.RefeshType | SupervisionRefreshType.Realtime) == e.RefeshType)
                    {
                        //Realtime 
                        DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                        disptacharPubArg.Action = DisptacherAction.Update;
                        disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                        disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                        disptacharPubArg.Keys = new string[] { m_InboundList[e.Identifier].RealTime.DispatcherKey };
                        disptacharPubArg.Values = new object[] { m_InboundList[e.Identifier].RealTime.ToDispatcherValueArray() };

                        //イベント通知

                        AddToDispatcherList(disptacharPubArg);

                    }

                    if ((e.RefeshType | SupervisionRefreshType.History) == e.RefeshType)
                    {
                        //History
                        DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                        disptacharPubArg.Action = DisptacherAction.Update;
                        disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                        disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                        disptacharPubArg.Keys = new string[] { m_InboundList[e.Identifier].History.DispatcherKey };
                        disptacharPubArg.Values = new object[] { m_InboundList[e.Identifier].History.ToDispatcherValueArray() };

                        //イベント通知

                        AddToDispatcherList(disptacharPubArg);
                    }


                    if ((e.RefeshType | SupervisionRefreshType.Production) == e.RefeshType)
                    {
                        //Production
                        DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                        disptacharPubArg.Action = DisptacherAction.Update;
                        disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                        disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                        disptacharPubArg.Keys = new string[] { m_InboundList[e.Identifier].Production.KeyName };
                        disptacharPubArg.Values = new object[] { m_InboundList[e.Identifier].Production.GetDispatcherValues() };

                        //イベント通知

                        AddToDispatcherList(disptacharPubArg);
                    }
                }

                else if (e.DataClass == SupervisionDataClass.Outbound)
                {
                    // Outbound and Campaign changes with a null or empty identifier are skipped
                    // entirely, including the SetPropertyStateIsCall step, so such an event is not
                    // looked up in the list.
                    if (!string.IsNullOrEmpty(e.Identifier))
                    {
                        //通話中Radioボタン初期化 ----------
                        m_FileStore.SetPropertyStateIsCall(m_OutboundList[e.Identifier]);

                        // With a valid identifier, outbound items publish the same four parts as
                        // inbound items, each under its own key.
                        if ((e.RefeshType | SupervisionRefreshType.Parameter) == e.RefeshType)
                        {
                            //Parameter 
                            DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                            disptacharPubArg.Action = DisptacherAction.Update;
                            disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                            disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                            disptacharPubArg.Keys = new string[] { m_OutboundList[e.Identifier].DispatcherKey };
                            disptacharPubArg.Values = new object[] { m_OutboundList[e.Identifier].ToDispatcherValueArray() };

                            //イベント通知

                            AddToDispatcherList(disptacharPubArg);
                        }

                        if ((e.RefeshType | SupervisionRefreshType.Realtime) == e.RefeshType)
                        {
                            //Realtime 
                            DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                            disptacharPubArg.Action = DisptacherAction.Update;
                            disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                            disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                            disptacharPubArg.Keys = new string[] { m_OutboundList[e.Identifier].RealTime.DispatcherKey };
                            disptacharPubArg.Values = new object[] { m_OutboundList[e.Identifier].RealTime.ToDispatcherValueArray() };

                            //イベント通知

                            AddToDispatcherList(disptacharPubArg);

                        }

                        if ((e.RefeshType | SupervisionRefreshType.History) == e.RefeshType)
                        {
                            //History
                            DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                            disptacharPubArg.Action = DisptacherAction.Update;
                            disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                            disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                            disptacharPubArg.Keys = new string[] { m_OutboundList[e.Identifier].History.DispatcherKey };
                            disptacharPubArg.Values = new object[] { m_OutboundList[e.Identifier].History.ToDispatcherValueArray() };

                            //イベント通知

                            AddToDispatcherList(disptacharPubArg);
                        }


                        if ((e.RefeshType | SupervisionRefreshType.Production) == e.RefeshType)
                        {
                            //Production
                            DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                            disptacharPubArg.Action = DisptacherAction.Update;
                            disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                            disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                            disptacharPubArg.Keys = new string[] { m_OutboundList[e.Identifier].Production.KeyName };
                            disptacharPubArg.Values = new object[] { m_OutboundList[e.Identifier].Production.GetDispatcherValues() };

                            //イベント通知

                            AddToDispatcherList(disptacharPubArg);
                        }
                    }
                }

                else if (e.DataClass == SupervisionDataClass.Team)
                {
                    //通話中Radioボタン初期化 ----------
                    m_FileStore.SetPropertyStateIsCall(m_TeamList[e.Identifier]);

                    // Teams publish only their parameter part; Realtime, History or Production
                    // flags on a team change leave nothing queued beyond the
                    // SetPropertyStateIsCall step.
                    if ((e.RefeshType | SupervisionRefreshType.Parameter) == e.RefeshType)
                    {
                        //Parameter 
                        DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                        disptacharPubArg.Action = DisptacherAction.Update;
                        disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                        disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                        disptacharPubArg.Keys = new string[] { m_TeamList[e.Identifier].DispatcherKey };
                        disptacharPubArg.Values = new object[] { m_TeamList[e.Identifier].ToDispatcherValueArray() };

                        //イベント通知

                        AddToDispatcherList(disptacharPubArg);
                    }
                }

                else if (e.DataClass == SupervisionDataClass.Campaign)
                {
                    if (!string.IsNullOrEmpty(e.Identifier))
                    {
                        //通話中Radioボタン初期化 ----------
                        m_FileStore.SetPropertyStateIsCall(m_CampaignList[e.Identifier]);

                        // The campaign's own values are published for Parameter and also for
                        // Production, so a Production-only change queues two items: the campaign
                        // values first, then the production values from the check below.
                        if ((e.RefeshType | SupervisionRefreshType.Parameter) == e.RefeshType
                        || (e.RefeshType | SupervisionRefreshType.Production) == e.RefeshType)
                        {
                            //Parameter | 操作状態 ← Production
                            DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                            disptacharPubArg.Action = DisptacherAction.Update;
                            disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                            disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                            // The campaign entry's key and value array are used here, separate
                            // from the Production key used in the next check.
                            disptacharPubArg.Keys = new string[] { m_CampaignList[e.Identifier].DispatcherKey };
                            disptacharPubArg.Values = new object[] { m_CampaignList[e.Identifier].ToDispatcherValueArray() };

                            //イベント通知

                            AddToDispatcherList(disptacharPubArg);
                        }
                        // This check is independent of the one above, so a change carrying both
                        // Parameter and Production also yields two items, not three.
                        if ((e.RefeshType | SupervisionRefreshType.Production) == e.RefeshType)
                        {
                            //Production
                            DispatcherPublisherArg disptacharPubArg = new DispatcherPublisherArg();
                            disptacharPubArg.Action = DisptacherAction.Update;
                            disptacharPubArg.Identifier = $"変更[{e.DataClass.ToString()}.{e.Identifier}]";
                            disptacharPubArg.DispatcherItemTypes = DispatcherItemTypes.NormalString;
                            disptacharPubArg.Keys = new string[] { m_CampaignList[e.Identifier].Production.KeyName };
                            disptacharPubArg.Values = new object[] { m_CampaignList[e.Identifier].Production.GetDispatcherValues() };

                            //イベント通知

                            AddToDispatcherList(disptacharPubArg);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception raised inside the branches is logged here with the identifier and
                // then the full exception, and is not rethrown. Callers such as AddAgentControl
                // therefore carry on, and items queued before the failure stay queued.
                MonitoringLog($"@Identifier:{e.Identifier}", MonitoringLevel.Error);
                MonitoringLog(ex.ToString(), MonitoringLevel.Error);
            }
        }
    }
}
