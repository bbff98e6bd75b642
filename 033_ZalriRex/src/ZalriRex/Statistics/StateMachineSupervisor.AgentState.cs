/*
 * Turns contact, agent-action and agent-state events into supervision statistics on a supervision
 * state machine, and raises change or added notifications so viewers refresh the right data. Each
 * state or action change adds to the agent's history counters and times for the state or action
 * just left. Team real-time counters move an agent from the previous state's bucket to the current
 * one. Agent states go to a dispatcher publisher queue, and finished contacts are reported to the
 * dispatcher client. Per-media agent states are derived from the agent's current contacts, then
 * its roles, then its availability. Contacts created without an offer event get one built from
 * dispatcher item data.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Timers;
using Microsoft.JScript;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Supervision;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.Admin;
using ZalriRex.ReportingDB;

namespace ZalriRex.Statistics
{
    public partial class StateMachineSupervisor : StateMachine
    {
        /// <summary>
        /// Runs the base handling first, then updates the activity statistics for the contact's
        /// direction and raises refreshes. Both lookups use the list indexer, so the activity id
        /// must already be registered in the inbound or outbound list. Contacts with an unknown
        /// direction skip the statistics but still reach the dispatcher report at the end.
        /// </summary>
        protected override void ContactFinished(ContactDescription contact, DateTime date, TimeSpan timeZone)
        {
            base.ContactFinished(contact, date, timeZone);

            switch (contact.Parameters.ContactDirection)
            {
                case ContactDirection.Unknown: { break; }

                case ContactDirection.Inbound:
                    {
                        Inbound activity = m_InboundList[contact.Parameters.ActivityId];

                        CalculateInboundStats(activity, contact);

                        // Inbound completions always request a realtime refresh together with
                        // history and production.
                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(contact.Parameters.ActivityId, SupervisionDataClass.Inbound, SupervisionRefreshType.Realtime | SupervisionRefreshType.History | SupervisionRefreshType.Production));

                        break;
                    }
                case ContactDirection.Outbound:
                    {
                        Outbound activity = m_OutboundList[contact.Parameters.ActivityId];

                        CalculateOutboundStats(activity, contact);

                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(contact.Parameters.ActivityId, SupervisionDataClass.Outbound, SupervisionRefreshType.History | SupervisionRefreshType.Production));
                        // Outbound contacts ask for a realtime refresh only when they went through
                        // at least one overflow; otherwise only history and production are
                        // refreshed.
                        if (contact.OverflowList.Count > 0)
                        {
                            OnSupervisionItemChanged(new SupervisionChangeEventArgs(contact.Parameters.ActivityId, SupervisionDataClass.Outbound, SupervisionRefreshType.Realtime));
                        }

                        break;
                    }
            }

            // The report is sent only when the client is the concrete DispatcherClient type,
            // because the extension method needs that type. The durations passed are the contact's
            // wrapup, preview, on-hold, queue and online times, plus its hold time.
            if (_DispatcherClient is DispatcherClient)
            {
                bool value = DispatcherExtensions.SetContactFinished((DispatcherClient)_DispatcherClient, contact.Parameters.ContactId, contact.ComDuration, contact.ContactQualification.ContactQualificationId, contact.EnQueueTime, contact.GetTimeWrapup(false), contact.GetTimePreview(false), contact.GetTimeOnHold(false), contact.GetTimeQueue(false), contact.GetTimeOnline(false), contact.GetTimeHold());
            }
        }

        /// <summary>
        /// Adds the count and duration of the action this agent just left on the contact to the
        /// agent's history. Only Online and Wrapup actions are counted. Voice is split by
        /// direction, while EMail and Chat have one bucket each. Without a previous action there is
        /// nothing to add, so the method returns at once.
        /// </summary>
        protected override void AgentContactActionChanged(ContactDescription contact, string agtId)
        {
            if (contact.CurrentAgentList[agtId].Previous == null) { return; }

            AgentDescription ad;
            // Agents not in m_AgentList are ignored. For a known agent the History refresh is
            // raised even when the action or media type added nothing.
            if (m_AgentList.TryGetValue(agtId, out ad))
            {
                switch (contact.CurrentAgentList[agtId].Previous.Value)
                {
                    case AgentContactAction.Unknown: { break; }
                    case AgentContactAction.Assign: { break; }
                    case AgentContactAction.Online:
                        {
                            switch (contact.Parameters.ContactType)
                            {
                                case MediaType.Unknown: { break; }
                                case MediaType.Voice:
                                    {
                                        switch (contact.Parameters.ContactDirection)
                                        {
                                            // A voice contact with unknown direction adds to no
                                            // counter.
                                            case ContactDirection.Unknown: { break; }
                                            case ContactDirection.Inbound:
                                                {
                                                    ad.SupervisionHistory.OnlineActionInbound += 1;
                                                    ad.SupervisionHistory.OnlineActionInboundTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                                    break;
                                                }
                                            case ContactDirection.Outbound:
                                                {
                                                    ad.SupervisionHistory.OnlineActionOutbound += 1;
                                                    ad.SupervisionHistory.OnlineActionOutboundTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                                    break;
                                                }
                                        }
                                        break;
                                    }
                                case MediaType.EMail:
                                    {
                                        ad.SupervisionHistory.OnlineActionEMail += 1;
                                        ad.SupervisionHistory.OnlineActionEMailTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                        break;
                                    }
                                case MediaType.Chat:
                                    {
                                        ad.SupervisionHistory.OnlineActionChat += 1;
                                        ad.SupervisionHistory.OnlineActionChatTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                        break;
                                    }
                            }
                            break;
                        }
                    case AgentContactAction.Offline: { break; }
                    case AgentContactAction.Wrapup:
                        {
                            switch (contact.Parameters.ContactType)
                            {
                                case MediaType.Unknown: { break; }
                                case MediaType.Voice:
                                    {
                                        switch (contact.Parameters.ContactDirection)
                                        {
                                            case ContactDirection.Unknown: { break; }
                                            case ContactDirection.Inbound:
                                                {
                                                    ad.SupervisionHistory.WrapupActionInbound += 1;
                                                    ad.SupervisionHistory.WrapupActionInboundTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                                    break;
                                                }
                                            case ContactDirection.Outbound:
                                                {
                                                    ad.SupervisionHistory.WrapupActionOutbound += 1;
                                                    ad.SupervisionHistory.WrapupActionOutboundTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                                    break;
                                                }
                                        }
                                        break;
                                    }
                                case MediaType.EMail:
                                    {
                                        ad.SupervisionHistory.WrapupActionEMail += 1;
                                        ad.SupervisionHistory.WrapupActionEMailTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                        break;
                                    }
                                case MediaType.Chat:
                                    {
                                        ad.SupervisionHistory.WrapupActionChat += 1;
                                        ad.SupervisionHistory.WrapupActionChatTime += contact.CurrentAgentList[agtId].Previous.Duration;
                                        break;
                                    }
                            }
                            break;
                        }
                    case AgentContactAction.Waiting:
                        {
                            break;
                        }
                    case AgentContactAction.Preview: { break; }
                    case AgentContactAction.Timeout: { break; }
                }

                OnSupervisionItemChanged(new SupervisionChangeEventArgs(agtId, SupervisionDataClass.Agent, SupervisionRefreshType.History));
            };
        }
        
        /// <summary>
        /// Agent states publish before the history update, so even the first recorded state, which
        /// has no previous entry, reaches the dispatcher.
        /// </summary>
        protected override bool AgentStateChanged(AgentDescription agt)
        {
            bool singleMedia = false;

            // A true result from the base call makes the notification below also request a
            // Parameter refresh.
            if (base.AgentStateChanged(agt)) { singleMedia = true; }

            PublishAgentState(agt);

            // With no previous state, nothing is accumulated, no event is raised and team counters
            // are not touched.
            if (agt.AgentStateList.Previous == null) { return false; }

            // Adds one occurrence and the time spent to the history bucket of the state being
            // left. For example, leaving Pause after 90 seconds raises Pause by 1 and PauseTime by
            // 90 seconds. Waiting and ActionWaiting share one bucket, and states without a case
            // add nothing.
            switch (agt.AgentStateList.Previous.Value)
            {
                case AgentStates.Unknown: { break; }
                case AgentStates.Pause:
                    {
                        agt.SupervisionHistory.Pause += 1;
                        agt.SupervisionHistory.PauseTime += agt.AgentStateList.Previous.Duration;
                        break;
                    }
                case AgentStates.Logout:
                    {
                        agt.SupervisionHistory.Off += 1;
                        agt.SupervisionHistory.OffTime += agt.AgentStateList.Previous.Duration;
                        break;
                    }
                case AgentStates.Waiting: 
                case AgentStates.ActionWaiting: 
                    {
                        agt.SupervisionHistory.Waiting += 1;
                        agt.SupervisionHistory.WaitingTime += agt.AgentStateList.Previous.Duration;
                        break;
                    }
                case AgentStates.Wrapup:
                    {
                        agt.SupervisionHistory.Wrapup += 1;
                        // The Wrapup count goes to Wrapup, and its time goes to WrapupTime.
                        agt.SupervisionHistory.WrapupTime += agt.AgentStateList.Previous.Duration;
                        break;
                    }
                case AgentStates.Online:
                    {
                        agt.SupervisionHistory.Online += 1;
                        agt.SupervisionHistory.OnlineTime += agt.AgentStateList.Previous.Duration;
                        break;
                    }
                case AgentStates.Preview:
                    {
                        agt.SupervisionHistory.Preview += 1;
                        agt.SupervisionHistory.PreviewTime += agt.AgentStateList.Previous.Duration;
                        break;
                    }
                case AgentStates.Alerting:
                    {
                        agt.SupervisionHistory.Alerting += 1;
                        agt.SupervisionHistory.AlertingTime += agt.AgentStateList.Previous.Duration;
                        break;
                    }
            }

            if (singleMedia)
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(agt.Parameters.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Parameter | SupervisionRefreshType.History));
            }
            else
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(agt.Parameters.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.History));
            }

            // Team counters move only after a real transition, meaning one with a previous state.
            CalculateRealTimeTeamAgentInfo(agt);

            // Returns false on every path, whatever the base call returned.
            return false;
        }

        /// <summary>
        /// Event changes only republish the current state and add no history or team counters.
        /// </summary>
        protected override void AgentEventChanged(AgentDescription agt, AgentStates agtState)
        {
            PublishAgentState(agt);
        }
        /// <summary>
        /// Queues a single-value Update for the agent, with one key and the agent's current state
        /// as its value. CheckResult is false. Current must be non-null here, because its Value is
        /// read.
        /// </summary>
        private void PublishAgentState(AgentDescription agent)
        {
            DispatcherPublisherArg publisherArg = new DispatcherPublisherArg();
            publisherArg.Action = DisptacherAction.Update;
            publisherArg.Identifier = agent.Parameters.AgentId;
            publisherArg.DispatcherItemTypes = DispatcherItemTypes.Agent;
            publisherArg.Keys = new string[1] { global::A.CO.A(19773) };
            publisherArg.Values = new object[1] { agent.AgentStateList.Current.Value };
            publisherArg.Type = DispatcherType.SingleValue;
            publisherArg.CheckResult = false;
            _DispatcherPublisher.AddToQueue(publisherArg);
        }

        /// <summary>
        /// Returns every configured team that has at least one cross point on the queue, in
        /// configuration order. The list is empty when none match.
        /// </summary>
        private List<ZalriRex.Admin.Team> GetTeamsByQueue(string queueId)
        {
            List<ZalriRex.Admin.Team> teams = new List<ZalriRex.Admin.Team>();
            foreach (ZalriRex.Admin.Team team in m_config_Admin.Teams)
            {
                foreach (ZalriRex.Admin.TeamCrossPoint crossPoint in team.CrossPoints)
                {
                    if (crossPoint.QueueId == queueId)
                    {
                        teams.Add(team);
                        // Stops at the first matching cross point, so a team with several on the
                        // same queue is listed once.
                        break;
                    }
                }
            }
            return teams;
        }
        /// <summary>
        /// Returns the configured inbound activities that serve the queue, each activity listed at
        /// most once because of the break. The list is empty when none match.
        /// </summary>
        private List<ZalriRex.Admin.InboundActivity> GetInboundActivitiesByQueue(string queueId)
        {
            List<ZalriRex.Admin.InboundActivity> activities = new List<ZalriRex.Admin.InboundActivity>();
            foreach (ZalriRex.Admin.InboundActivity activity in m_config_Admin.InboundActivities)
            {
                foreach (ZalriRex.Admin.ActivityQueue activityQueue in activity.ActivityQueues)
                {
                    if (activityQueue.QueueId == queueId)
                    {
                        activities.Add(activity);
                        break;
                    }
                }
            }
            return activities;
        }

        /// <summary>
        /// For each team of the agent, adds one to the counter of the agent's current state and
        /// takes one from the counter of its previous state. This keeps each team counter equal to
        /// the agents currently in that state. For example, going from Pause to Online gives
        /// AgentsOnline +1 and AgentsInPause -1. Logout, Unknown and other states change no
        /// counter.
        /// </summary>
        protected override void CalculateRealTimeTeamAgentInfo(AgentDescription agent)
        {
            for (int i = 0; i < agent.Parameters.Teams.Count; i++)
            {
                TeamDescription teamDes;

                if (m_TeamList.TryGetValue(agent.Parameters.Teams[i], out teamDes))
                {
                    // A null current state ends the whole method, so any teams after this one are
                    // neither updated nor notified.
                    if (agent.AgentStateList.Current == null) { return; }

                    switch (agent.AgentStateList.Current.Value)
                    {
                        case AgentStates.Unknown: { break; }
                        case AgentStates.Pause:
                            {
                                teamDes.RealTime.AgentsInPause += 1;

                                break;
                            }
                        case AgentStates.Logout: { break; }
                        case AgentStates.Waiting:
                        case AgentStates.ActionWaiting:
                            {
                                teamDes.RealTime.AgentsInWaiting += 1;
                                break;
                            }
                        case AgentStates.Wrapup:
                            {
                                teamDes.RealTime.AgentsInWrapup += 1;
                                break;
                            }
                        case AgentStates.Online:
                            {
                                teamDes.RealTime.AgentsOnline += 1;
                                break;
                            }
                    }

                    // With no previous state only the increment is applied. This suits an agent
                    // entering its first state.
                    if (agent.AgentStateList.Previous == null) { return; }

                    switch (agent.AgentStateList.Previous.Value)
                    {
                        case AgentStates.Unknown: { break; }
                        case AgentStates.Pause:
                            {
                                teamDes.RealTime.AgentsInPause -= 1;
                                break;
                            }
                        case AgentStates.Logout: { break; }
                        case AgentStates.Waiting:
                        case AgentStates.ActionWaiting:
                            {
                                teamDes.RealTime.AgentsInWaiting -= 1;
                                break;
                            }
                        case AgentStates.Wrapup:
                            {
                                teamDes.RealTime.AgentsInWrapup -= 1;
                                break;
                            }
                        case AgentStates.Online:
                            {
                                teamDes.RealTime.AgentsOnline -= 1;
                                break;
                            }
                    }
                }

                // The realtime notification is raised for every team id on the agent, including
                // ids with no entry in m_TeamList.
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(agent.Parameters.Teams[i], SupervisionDataClass.Team, SupervisionRefreshType.Realtime));
            }
        }

        /// <summary>
        /// Adds one waiting contact to every team whose queue list contains the queue id, and
        /// notifies each one. A team that lists the same queue twice is incremented and notified
        /// twice.
        /// </summary>
        protected void AddRealTimeTeamQueueInfo(Queue queue)
        {
            foreach (TeamDescription t in m_TeamList.Values)
            {
                for (int i = 0; i < t.Queues.Count; i++)
                {
                    if (queue.Id == t.Queues[i])
                    {
                        t.RealTime.WaitingInQueue += 1;

                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(t.Id, SupervisionDataClass.Team, SupervisionRefreshType.Realtime));
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure each team in the agent's current team list holds the agent's id. Teams that
        /// already hold it raise no event. Teams that lack it get it added and raise a Parameter
        /// refresh.
        /// </summary>
        protected override void UpdateTeam_AgentInfo(AgentDescription item, string[] oldTeams)
        {
            foreach (string at in item.Parameters.Teams)
            {
                TeamDescription teamDes;
                if (m_TeamList.TryGetValue(at, out teamDes))
                {
                    if (!teamDes.Agents.Contains(item.Parameters.AgentId))
                    {

                        teamDes.Agents.Add(item.Parameters.AgentId);

                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(at, SupervisionDataClass.Team, SupervisionRefreshType.Parameter));
                    }                        
                }
                else
                {
                    // An unknown team id creates a TeamDescription with that id, named from a
                    // prefix plus the id, with the agent as its member, and raises the added event.
                    m_TeamList.Add(at, new TeamDescription());
                    teamDes = m_TeamList[at];
                    teamDes.Id = at;
                    teamDes.Description = global::A.CO.A(19810) + at;
                    teamDes.Agents.Add(item.Parameters.AgentId);

                    OnSupervisionItemAdded(new SupervisionEventArgs(at, SupervisionDataClass.Team));
                }
            }
        }

        /// <summary>
        /// Takes one from AgentsLogon on every known team the agent belongs to and raises a
        /// realtime refresh for each. An id repeated in the agent's team list decrements that team
        /// once per repeat.
        /// </summary>
        protected override void RemoveRealTimeTeamAgentInfo(AgentDescription item)
        {
            foreach (TeamDescription t in m_TeamList.Values)
            {
                for (int i = 0; i < item.Parameters.Teams.Count; i++)
                {
                    if (t.Id == item.Parameters.Teams[i])
                    {
                        t.RealTime.AgentsLogon -= 1;

                        OnSupervisionItemChanged(new SupervisionChangeEventArgs(t.Id, SupervisionDataClass.Team, SupervisionRefreshType.Realtime));
                    }
                }
            }
        }

        /// <summary>
        /// Makes sure the campaign exists and lists the activity among its inbound activities. An
        /// unknown campaign is created with its id as description, an empty group and this activity
        /// as its only inbound entry. A known campaign gets the activity appended unless it is
        /// already present. In both cases the campaign name is refreshed through UpdateCampaignName
        /// only when something changed.
        /// </summary>
        protected void CheckCampaign(string campaignId, string activityId)
        {
            CampaignDescription camp;

            if (!m_CampaignList.TryGetValue(campaignId, out camp))
            {
                MonitoringLog(string.Format(global::A.CO.A(19829), campaignId), MonitoringLevel.HIGH);

                // Any exception while creating or registering the campaign, including from
                // UpdateCampaignName, is logged at CRITICAL level and not rethrown. A failure
                // after the Add can leave the campaign in the list.
                try
                {
                    CampaignDescription campDes = new CampaignDescription();

                    campDes.Description = campaignId;
                    campDes.Group = "";
                    campDes.Id = campaignId;
                    campDes.Inbound.Add(activityId);

                    m_CampaignList.Add(campaignId, campDes);

                    UpdateCampaignName(campaignId, campDes.Description);

                    MonitoringLog(string.Format(global::A.CO.A(19954), campaignId), MonitoringLevel.HIGH);
                }
                catch (Exception error)
                {
                    MonitoringLog(string.Format(global::A.CO.A(20069), campaignId), MonitoringLevel.HIGH);
                    MonitoringLog(error.ToString(), MonitoringLevel.CRITICAL);
                }
            }
            else
            {
                MonitoringLog(string.Format(global::A.CO.A(20176), campaignId, activityId), MonitoringLevel.HIGH);

                bool isActivityRegistered = false;

                // Linear search for duplicates, so an activity id is never stored twice in the
                // campaign's inbound list.
                for (int i = 0; i < camp.Inbound.Count; i++)
                {
                    if (camp.Inbound[i] == activityId)
                    {
                        isActivityRegistered = true;

                        break;
                    }
                }

                if (!isActivityRegistered)
                {
                    camp.Inbound.Add(activityId);

                    UpdateCampaignName(campaignId, camp.Description);
                }
            }
        }

        /// <summary>
        /// Returns the earliest queue start time among contacts of this activity that are in the
        /// Queue state, which is the start of the longest current wait. Overflow queue entries are
        /// ignored. The result is DateTime.MaxValue when no contact qualifies. For example, queued
        /// contacts started at 10:00 and 10:05 give 10:00.
        /// </summary>
        protected DateTime CheckMaxQueueTimeInbound(Inbound activity)
        {
            DateTime maxTime = DateTime.MaxValue;

            foreach (ContactDescription c in m_ContactList.Values)
            {
                if (c.Parameters.ActivityId == activity.Id)
                {
                    if (CheckContactState(c) == ContactState.Queue)
                    {
                        foreach (ContactQueueInformation q in c.CurrentQueueList.Values)
                        {
                            if (q.QueueType != QueueType.Overflow)
                            {
                                if (q.StartDateTime < maxTime) maxTime = q.StartDateTime;
                            }
                        }
                    }
                }
            }

            // The log line shows the found time beside the current UTC time, in the same format.
            this.MonitoringLog(string.Format(global::A.CO.A(20400), activity.Id, maxTime.ToString(global::A.CO.A(20582)), DateTime.Now.ToUniversalTime().ToString(global::A.CO.A(20582))), MonitoringLevel.STANDARD);

            return maxTime;
        }

        /// <summary>
        /// After the base processing, every media entry of the agent gets its state recomputed by
        /// CheckAgentMediaState.
        /// </summary>
        protected override void CheckAgentMediaStates(AgentDescription agent)
        {
            base.CheckAgentMediaStates(agent);

            foreach (AgentStateMediaItem asmi in agent.ContactTypeState.Values)
            {
                asmi.AgentMediaState = CheckAgentMediaState(agent, asmi.ContactType);
            }
        }

        /// <summary>
        /// Derives the agent's state for one media type in three stages: its contacts of that type,
        /// then its roles, then its availability, with Pause as the fallback.
        /// </summary>
        protected virtual AgentStates CheckAgentMediaState(AgentDescription agent, MediaType type)
        {
            bool waiting = false;
            bool reserved = false;
            bool online = false;
            bool preview = false;
            int counter = 0;

            if (agent.CurrentContacts.Count > 0)
            {
                // Only contacts of the requested media type are counted. The agent's current
                // action on each contact sets flags: Wrapup or Timeout set waiting, Assign or
                // Preview set reserved, and Online or Offline set online. A contact in preview
                // dialing mode sets preview whatever the action is.
                foreach (ContactDescription c in agent.CurrentContacts.Values)
                {
                    if (c.Parameters.ContactType == type)
                    {
                        counter++;

                        if (c.Parameters.DialingMode == OutboundMode.Preview) preview = true;

                        ContactAgentActionList aa;
                        // Contacts without an entry for this agent still count, so they can
                        // produce the Online fallback below.
                        if (c.CurrentAgentList.TryGetValue(agent.Parameters.AgentId, out aa))
                        {
                            if (aa.Current.Value == AgentContactAction.Wrapup || aa.Current.Value == AgentContactAction.Timeout)
                            {
                                waiting = true;
                            }
                            else if (aa.Current.Value == AgentContactAction.Assign || aa.Current.Value == AgentContactAction.Preview)
                            {
                                reserved = true;
                            }
                            else if (aa.Current.Value == AgentContactAction.Online || aa.Current.Value == AgentContactAction.Offline)
                            {
                                online = true;
                            }
                        }
                    }
                }

                // The flags are checked in a fixed order: online, then wrapup, then preview, then
                // reserved. For example, one voice contact in Wrapup and another in Assign give
                // Wrapup. Matching contacts that set no flag give Online.
                if (counter > 0)
                {
                    if (online) return AgentStates.Online;
                    if (waiting) return AgentStates.Wrapup;
                    if (preview) return AgentStates.Preview;
                    if (reserved)
                    {
                        // With the split setting on, a reserved voice contact reports
                        // ActionWaiting instead of Waiting.
                        if (this.m_Config.AgentSplitWaitingVoiceState && type == MediaType.Voice) return AgentStates.ActionWaiting;
                        return AgentStates.Waiting;
                    }
                    else return AgentStates.Online;
                }
            }

            // The OR-and-compare test is true only when the flag is already set. So this block
            // runs for agents without the Alerting role. Such agents then take the first role they
            // hold, in this order: Supervisor, Coaching, Monitoring, Interactive.
            if ((agent.Parameters.UserRoles | UserRoles.Alerting) != agent.Parameters.UserRoles)
            {
                if ((agent.Parameters.UserRoles | UserRoles.Supervisor) == agent.Parameters.UserRoles)
                {
                    return AgentStates.Supervision;
                }
                else if ((agent.Parameters.UserRoles | UserRoles.Coaching) == agent.Parameters.UserRoles)
                {
                    return AgentStates.Coaching;
                }
                else if ((agent.Parameters.UserRoles | UserRoles.Monitoring) == agent.Parameters.UserRoles)
                {
                    return AgentStates.Monitoring;
                }
                else if ((agent.Parameters.UserRoles | UserRoles.Interactive) == agent.Parameters.UserRoles)
                {
                    return AgentStates.Interactive;
                }
            }

            bool waitingState = false;
            bool waitingVoiceState = false;

            // Any exception while reading the media entry leaves both flags false, so the result
            // is Pause.
            try
            {
                if (this.m_Config.AgentSplitWaitingVoiceState && type == MediaType.Voice)
                {
                    if (agent.ContactTypeState[type].Available) waitingVoiceState = true;
                }
                else if (agent.ContactTypeState[type].Available) waitingState = true;
            }
            catch { }

            if (waitingVoiceState)
            {
                return AgentStates.ActionWaiting;
            }
            else if (waitingState)
            {
                return AgentStates.Waiting;
            }
            else
            {
                return AgentStates.Pause;
            }
        }

        /// <summary>
        /// After the base creation, reads the contact's media type, direction and activity id from
        /// the dispatcher, each read in its own try so that one failure keeps that value's default.
        /// It then builds the matching offered or dialing event and passes it to its handler. The
        /// other event fields stay empty strings, and EventId stays 0.
        /// </summary>
        protected override void CreateContact(DateTime dte, TimeSpan timezone, string contactId)
        {
            base.CreateContact(dte, timezone, contactId);
            MediaType mediaType = MediaType.Unknown;

            try
            {
                mediaType = (MediaType)_DispatcherClient.GetItemData(DispatcherItemTypes.Contact, contactId, global::A.CO.A(20615));
            }
            catch { }

            // When the media type can't be read or is Unknown, no event is built.
            if (mediaType == MediaType.Unknown) return;

            ContactDirection direction = ContactDirection.Unknown;

            try
            {
                direction = (ContactDirection)_DispatcherClient.GetItemData(DispatcherItemTypes.Contact, contactId, global::A.CO.A(20630));
            }
            catch { }

            // An unreadable activity id stays an empty string and is passed on that way.
            string activityId = "";

            try
            {
                activityId = (string)_DispatcherClient.GetItemData(DispatcherItemTypes.Contact, contactId, global::A.CO.A(20653));
            }
            catch { }

            switch (mediaType)
            {
                case MediaType.Chat:
                    {
                        ChatContactOffered chatOffered = new ChatContactOffered();
                        chatOffered.ActivityId = activityId;
                        chatOffered.CampaignId = "";
                        chatOffered.ContactId = contactId;
                        chatOffered.ContactType = mediaType;
                        chatOffered.Destination = "";
                        chatOffered.EventId = 0;
                        chatOffered.Originator = "";
                        chatOffered.ServerId = "";
                        chatOffered.SiteId = "";
                        chatOffered.TimezoneOffset = timezone;
                        chatOffered.UTCDateTime = dte;

                        ChatContactOffered(chatOffered);

                        break;
                    }
                case MediaType.EMail:
                    {
                        EMailContactOffered eMailOffered = new EMailContactOffered();
                        eMailOffered.ActivityId = activityId;
                        eMailOffered.CampaignId = "";
                        eMailOffered.ContactId = contactId;
                        eMailOffered.ContactType = mediaType;
                        eMailOffered.Destination = "";
                        eMailOffered.EventId = 0;
                        eMailOffered.Originator = "";
                        eMailOffered.ServerId = "";
                        eMailOffered.SiteId = "";
                        eMailOffered.TimezoneOffset = timezone;
                        eMailOffered.UTCDateTime = dte;

                        EMailContactOffered(eMailOffered);

                        break;
                    }
                case MediaType.Voice:
                    {
                        // Voice needs a known direction: inbound becomes an offer, outbound
                        // becomes a dialing event, and an unknown direction produces no event.
                        if (direction == ContactDirection.Inbound)
                        {
                            PhoneContactOffered offered = new PhoneContactOffered();
                            offered.ActivityId = activityId;
                            offered.CampaignId = "";
                            offered.ContactId = contactId;
                            offered.ContactType = mediaType;
                            offered.Destination = "";
                            offered.EventId = 0;
                            offered.Originator = "";
                            offered.ServerId = "";
                            offered.SiteId = "";
                            offered.TimezoneOffset = timezone;
                            offered.UTCDateTime = dte;

                            PhoneContactOffered(offered);
                        }
                        else if (direction == ContactDirection.Outbound)
                        {
                            PhoneContactDialing dialing = new PhoneContactDialing();
                            dialing.ActivityId = activityId;
                            dialing.CampaignId = "";
                            dialing.ContactId = contactId;
                            dialing.ContactType = mediaType;
                            dialing.Destination = "";
                            dialing.EventId = 0;
                            dialing.Originator = "";
                            dialing.ServerId = "";
                            dialing.SiteId = "";
                            dialing.TimezoneOffset = timezone;
                            dialing.UTCDateTime = dte;

                            PhoneContactDialing(dialing);
                        }
                        break;
                    }
            }
        }
        /// <summary>
        /// Known agents get a Parameter and Realtime refresh, while new ones raise an added event.
        /// </summary>
        protected override void AgentLogin(AgentLogin info)
        {
            // Checked before base.AgentLogin runs, so it shows whether the agent was known before
            // this login.
            bool reload = m_AgentList.ContainsKey(info.AgentId);

            base.AgentLogin(info);

            if (reload)
            {
                OnSupervisionItemChanged(new SupervisionChangeEventArgs(info.AgentId, SupervisionDataClass.Agent, SupervisionRefreshType.Parameter | SupervisionRefreshType.Realtime));
            }
            else
            {
                OnSupervisionItemAdded(new SupervisionEventArgs(info.AgentId, SupervisionDataClass.Agent));
            }
        }
    }
}
