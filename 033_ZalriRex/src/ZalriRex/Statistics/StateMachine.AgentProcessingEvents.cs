/*
 * Handles agent, supervisor and consult events for the state machine. Most handlers find the
 * contact in m_ContactList or the agent in m_AgentList. They then update the contact's per-agent
 * action lists, the agent's state and contact links, and raise a change callback only when the
 * matching setter returns true. Agent events move an agent on a contact through Alerting
 * (AgentDialing), Active (AgentProcessing) and Unreachable or OutboundAgentUnresponsive
 * (AgentUnreachable), and AgentProcessing usually ends by recomputing the contact state.
 * Supervisor handlers add or remove a supervisor id on an agent and return that agent's id, or
 * null. Consult and forward handlers queue ContactConsultItem entries on CurrentConsultList, where
 * only index 0 is updated and finished items move to HistoryConsultList.
 */
using System.Collections.Generic;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Dispatcher.StateManager;
using ZalriRex.Statistics.Gateway;
using System.Collections.Concurrent;
using System;
using ZalriRex.Statistics.Dispatcher;
using System.Linq;
using CRDispatcher.SMCommonLibrary.ConfigurationManager;
using ZalriRex.ApplicationServer.Diagnostics.Events;
using ZalriRex.Dispatcher.StateManager.Expiration;

namespace ZalriRex.Statistics
{
    public abstract partial class StateMachine
    {
        #region AgentEvents

        /// <summary>
        /// This method is called when an agent is processing a contact.
        /// </summary>
        /// <param name="info">Contains the contactId and the agentId</param>
        protected virtual void AgentProcessing(AgentProcessing info)
        {
            // Nothing in this handler runs unless the contact is known; an unknown contact only
            // logs message 21000 at critical level, and the final contact state recalculation is
            // skipped too.
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                // The event id is stamped on the contact before any branching, so the early
                // returns below still leave it pointing at this event.
                contact.CurrentEventId = info.EventId;
                // Processing by an agent clears the transfer flag that tempConsultEnd may have
                // set.
                contact.IsTransferd = false;
                ContactAgentActionList agentDescription;
                // Branches on whether this agent already has an action list on the contact; the
                // else branch creates one for an agent not seen on this contact before.
                if (contact.CurrentAgentList.TryGetValue(info.AgentId, out agentDescription))
                {
                    MonitoringLog(string.Format(global::A.CO.A(6070), info.AgentId, info.ContactId, agentDescription.Current.Value.ToString()
                        , agentDescription.Role), MonitoringLevel.Informational);
                    // While on hold, any role goes back to Active, but only a supervisor clears
                    // IsOnHold, so a non-supervisor resuming leaves the contact flagged on hold;
                    // the agent's state is not moved to Talking in either case.
                    if (contact.IsOnHold)
                    {
                        if (agentDescription.Role == AgentContactRole.Supervisor)
                        {
                            contact.IsOnHold = false;
                            // AgentContactActionChanged is raised only when SetAgentContactAction
                            // returns true, a pattern used by every action change in this file.
                            if (contact.SetAgentContactAction(info.AgentId, AgentContactAction.Active, info.UTCDateTime, info.TimezoneOffset))
                                AgentContactActionChanged(contact, info.AgentId);
                            AgentDescription agent;
                            if (m_AgentList.TryGetValue(info.AgentId, out agent))
                                agent.CurrentEventId = info.EventId;
                            else
                                MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Critical);
                        }
                        else
                        {
                            if (contact.SetAgentContactAction(info.AgentId, AgentContactAction.Active, info.UTCDateTime, info.TimezoneOffset))
                                AgentContactActionChanged(contact, info.AgentId);
                            AgentDescription agent;
                            if (m_AgentList.TryGetValue(info.AgentId, out agent))
                                agent.CurrentEventId = info.EventId;
                            else
                                MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Critical);
                        }
                    }
                    else if (agentDescription.Current.Value== AgentContactAction.Alerting || agentDescription.Current.Value == AgentContactAction.UnreachableRetryWanted || agentDescription.Current.Value == AgentContactAction.OutboundAgentUnresponsive)
                    {
                        // This branch covers an agent that was being alerted, waiting for a retry,
                        // or marked OutboundAgentUnresponsive by AgentUnreachable in
                        // ManualClosingOnly mode: the agent goes to Talking and its contact action
                        // to Active.
                        AgentDescription agent;
                        if (m_AgentList.TryGetValue(info.AgentId, out agent))
                        {
                            agent.CurrentEventId = info.EventId;
                            // The agent's current pause and waiting ids are passed unchanged into
                            // the Talking transition, and AgentStateChanged fires only when
                            // AgentStateChange returns true.
                            if (agent.AgentStateChange(AgentStates.Talking, info.UTCDateTime, info.TimezoneOffset, agent.Parameters.CurrentPauseId, agent.CurrentWaitingId))
                            {
                                AgentStateChanged(agent);
                            }
                            // The contact is linked to the agent only if not already present, so a
                            // repeated event does not add it twice.
                            if (!agent.CurrentContacts.ContainsKey(info.ContactId))
                                agent.CurrentContacts.Add(info.ContactId, m_ContactList[info.ContactId]);
                            CheckAgentMediaStates(agent);
                        }
                        else
                        {
                            // An unknown agent logs 21200 and returns, skipping the role,
                            // Connected and Active updates and the final contact state
                            // recalculation.
                            MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Critical);
                            return;
                        }
                        contact.CurrentEventId = info.EventId;
                        // The role is recomputed through CheckAgentRole and Connected set before
                        // the Active transition is applied.
                        contact.CurrentAgentList[info.AgentId].Role = CheckAgentRole(contact, info.AgentId);
                        contact.CurrentAgentList[info.AgentId].Connected = true;
                        if (contact.SetAgentContactAction(info.AgentId, AgentContactAction.Active, info.UTCDateTime, info.TimezoneOffset))
                            AgentContactActionChanged(contact, info.AgentId);
                        CheckAgentMediaStates(agent);
                    }
                    else if (agentDescription.Current.Value == AgentContactAction.NoResponse)
                    {
                        MonitoringLog(string.Format(global::A.CO.A(6246), info.AgentId, info.ContactId), MonitoringLevel.Informational);
                        // When the contact is still connected and dialing has finished, AgentReady
                        // and ContactTerminated events are built from this event's fields and run
                        // through this class's own handlers, in that order.
                        if (!contact.IsDisconnected && contact.IsDialingFinished)
                        {
                            MonitoringLog(string.Format(global::A.CO.A(6398), info.AgentId, info.ContactId), MonitoringLevel.Informational);
                            AgentReady _AgentReady = new AgentReady();
                            _AgentReady.AgentId = info.AgentId;
                            _AgentReady.EventId = info.EventId;
                            _AgentReady.Media = contact.Parameters.ContactType;
                            _AgentReady.ServerId = info.ServerId;
                            _AgentReady.SiteId = info.SiteId;
                            _AgentReady.TeamId = info.TeamId;
                            _AgentReady.TimezoneOffset = info.TimezoneOffset;
                            _AgentReady.UTCDateTime = info.UTCDateTime;
                            AgentReady(_AgentReady);

                            ContactTerminated _ContactTerminated = new ContactTerminated();
                            _ContactTerminated.AgentId = info.AgentId;
                            _ContactTerminated.ContactId = info.ContactId;
                            _ContactTerminated.EventId = info.EventId;
                            _ContactTerminated.ServerId = info.ServerId;
                            _ContactTerminated.SiteId = info.SiteId;
                            _ContactTerminated.TimezoneOffset = info.TimezoneOffset;
                            _ContactTerminated.UTCDateTime = info.UTCDateTime;
                            ContactTerminated(_ContactTerminated);
                        }

                        // A contact that is still connected, still dialing, or in
                        // ManualClosingOnly mode reactivates the agent; a connected contact also
                        // passes the test above, so it goes through both blocks, after the
                        // synthesized events.
                        if (!contact.IsDisconnected
                            || !contact.IsDialingFinished
                            || contact.Parameters.DialingMode==OutboundMode.ManualClosingOnly)
                        {
                            MonitoringLog(string.Format(global::A.CO.A(6542), info.AgentId, info.ContactId), MonitoringLevel.Informational);
                            // The agent's entry is recreated, with team, role and Connected set,
                            // only if it is no longer in CurrentAgentList at this point.
                            if (!contact.CurrentAgentList.ContainsKey(info.AgentId))
                            {
                                contact.CurrentAgentList.Add(info.AgentId, new ContactAgentActionList());
                                contact.CurrentAgentList[info.AgentId].AgentId = info.AgentId;
                                contact.CurrentAgentList[info.AgentId].TeamId = info.TeamId;
                                contact.CurrentAgentList[info.AgentId].Role = CheckAgentRole(contact, info.AgentId);
                                contact.CurrentAgentList[info.AgentId].Connected = true;
                                agentDescription = contact.CurrentAgentList[info.AgentId];
                            }

                            if (contact.SetAgentContactAction(info.AgentId, AgentContactAction.Active, info.UTCDateTime, info.TimezoneOffset))
                                AgentContactActionChanged(contact, info.AgentId);

                            // Same Talking transition and contact link as the alerting branch; an
                            // unknown agent returns before the contact state recalculation.
                            AgentDescription agent;
                            if (m_AgentList.TryGetValue(info.AgentId, out agent))
                            {
                                agent.CurrentEventId = info.EventId;
                                if (agent.AgentStateChange(AgentStates.Talking, info.UTCDateTime, info.TimezoneOffset, agent.Parameters.CurrentPauseId, agent.CurrentWaitingId))
                                {
                                    AgentStateChanged(agent);
                                }
                                if (!agent.CurrentContacts.ContainsKey(info.ContactId))
                                    agent.CurrentContacts.Add(info.ContactId, m_ContactList[info.ContactId]);
                                CheckAgentMediaStates(agent);
                            }
                            else
                            {
                                MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Critical);
                                return;
                            }
                        }
                    }
                    else if (agentDescription.Current.Value == AgentContactAction.AgentNotFound)
                    {
                        // AgentNotFound only logs informationally; nothing changes, but the
                        // contact state is still recalculated below.
                        MonitoringLog(string.Format(global::A.CO.A(6684), info.ContactId, info.AgentId), MonitoringLevel.Informational);
                    }
                    else
                    {
                        // Any other current action, such as Active or Unreachable, is logged as
                        // critical and left unchanged.
                        MonitoringLog(string.Format(global::A.CO.A(6795), info.ContactId, info.AgentId), MonitoringLevel.Critical);
                    }
                }
                else
                {
                    // An agent unknown to m_AgentList is auto-logged in on voice media when the
                    // configuration allows; otherwise the lookup below logs 21200 and returns.
                    if (m_Config.AutoLoginAgent && !m_AgentList.ContainsKey(info.AgentId))
                    {
                        AutoLoginAgent(info.AgentId, info.ServerId, info.SiteId
                            , info.TimezoneOffset, info.UTCDateTime, MediaType.Voice);
                    }

                    AgentDescription agent;
                    if (m_AgentList.TryGetValue(info.AgentId, out agent))
                    {
                        agent.CurrentEventId = info.EventId;
                        if (agent.AgentStateChange(AgentStates.Talking, info.UTCDateTime, info.TimezoneOffset, agent.Parameters.CurrentPauseId, agent.CurrentWaitingId))
                        {
                            AgentStateChanged(agent);
                        }
                        if (!agent.CurrentContacts.ContainsKey(info.ContactId))
                            agent.CurrentContacts.Add(info.ContactId, m_ContactList[info.ContactId]);
                        CheckAgentMediaStates(agent);
                    }
                    else
                    {
                        MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Critical);
                        return;
                    }

                    contact.CurrentEventId = info.EventId;

                    // RecordingMarker is not overwritten once nonzero; it is the milliseconds from
                    // the start of the newest ContactStateList.History entry to this event, e.g. a
                    // state started at 10:00:00.000 and processing at 10:00:12.500 give 12500.
                    // History must hold at least one entry here.
                    if (contact.RecordingMarker == 0)
                    {
                        contact.RecordingMarker = Convert.ToInt64(info.UTCDateTime.Subtract(
                            contact.ContactStateList.History[contact.ContactStateList.History.Count - 1].StartTime).TotalMilliseconds);
                    }
                    // TryGetValue on CurrentAgentList failed to reach this branch, so Add does not
                    // meet an existing key for this agent.
                    contact.CurrentAgentList.Add(info.AgentId, new ContactAgentActionList());
                    contact.CurrentAgentList[info.AgentId].AgentId = info.AgentId;
                    contact.CurrentAgentList[info.AgentId].TeamId = info.TeamId;
                    contact.CurrentAgentList[info.AgentId].Role = CheckAgentRole(contact, info.AgentId);
                    contact.CurrentAgentList[info.AgentId].Connected = true;

                    // With AutoStopQueueIvrAfterAgentProcessing, ContactIsDiconnected is called
                    // after the agent entry exists but before the agent is set Active.
                    if (m_Config.AutoStopQueueIvrAfterAgentProcessing)
                    {
                        ContactIsDiconnected(contact, info.UTCDateTime, info.TimezoneOffset);
                    }

                    if (contact.SetAgentContactAction(info.AgentId, AgentContactAction.Active, info.UTCDateTime, info.TimezoneOffset))
                        AgentContactActionChanged(contact, info.AgentId);
                }

                // Recomputes the contact state from CheckContactState and raises
                // ContactStateChanged only when SetContactState returns true; the early returns
                // for unknown agents skip this.
                if (m_ContactList[info.ContactId].SetContactState(CheckContactState(m_ContactList[info.ContactId]), info.UTCDateTime, info.TimezoneOffset))
                    ContactStateChanged(m_ContactList[info.ContactId]);
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Critical);
            }
        }

        /// <summary>
        /// This method is called when the dispatcher is calling an agent.
        /// </summary>
        /// <param name="info">Contains the contactId and the agentId</param>
        protected virtual void AgentDialing(AgentDialing info)
        {
            // An unknown contact logs 21000 and nothing else, so auto-login below happens only for
            // a known contact.
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                contact.CurrentEventId = info.EventId;

                // Auto-login runs before the agent lookups, so a newly logged-in agent is found in
                // m_AgentList below.
                if (m_Config.AutoLoginAgent && !m_AgentList.ContainsKey(info.AgentId))
                {
                    AutoLoginAgent(info.AgentId, info.ServerId, info.SiteId
                        , info.TimezoneOffset, info.UTCDateTime, MediaType.Voice);
                }

                ContactAgentActionList agentDescription;
                // An agent already on the contact is re-alerted only from
                // OutboundAgentUnresponsive, the action AgentUnreachable sets in ManualClosingOnly
                // mode; in any other action the event only updates the event id.
                if (contact.CurrentAgentList.TryGetValue(info.AgentId, out agentDescription))
                {
                    if (agentDescription.Current.Value == AgentContactAction.OutboundAgentUnresponsive)
                    {
                        // The team is refreshed from this event before going back to Alerting,
                        // which AgentProcessing later turns into Active.
                        agentDescription.TeamId = info.TeamId;
                        if (contact.SetAgentContactAction(info.AgentId, AgentContactAction.Alerting, info.UTCDateTime, info.TimezoneOffset))
                            AgentContactActionChanged(contact, info.AgentId);
                        AgentDescription agent;
                        if (m_AgentList.TryGetValue(info.AgentId, out agent))
                        {
                            agent.CurrentEventId = info.EventId;
                            if (!agent.CurrentContacts.ContainsKey(info.ContactId))
                                agent.CurrentContacts.Add(info.ContactId, m_ContactList[info.ContactId]);
                            CheckAgentMediaStates(agent);
                        }
                        else
                        {
                            // Unlike AgentProcessing, an unknown agent here is logged without
                            // returning, and the contact's Alerting action stays in place.
                            MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Critical);
                        }
                    }
                }
                else
                {
                    // A new agent entry gets its id and team and starts at Alerting; Role and
                    // Connected are left for AgentProcessing to set.
                    contact.CurrentAgentList.Add(info.AgentId, new ContactAgentActionList());
                    contact.CurrentAgentList[info.AgentId].AgentId = info.AgentId;
                    contact.CurrentAgentList[info.AgentId].TeamId = info.TeamId;
                    if (contact.SetAgentContactAction(info.AgentId, AgentContactAction.Alerting, info.UTCDateTime, info.TimezoneOffset))
                        AgentContactActionChanged(contact, info.AgentId);
                    AgentDescription agent;
                    if (m_AgentList.TryGetValue(info.AgentId, out agent))
                    {
                        agent.CurrentEventId = info.EventId;
                        if (!agent.CurrentContacts.ContainsKey(info.ContactId))
                            agent.CurrentContacts.Add(info.ContactId, m_ContactList[info.ContactId]);
                        CheckAgentMediaStates(agent);
                    }
                    else
                    {
                        MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Critical);
                    }
                }
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Critical);
            }
        }

        /// <summary>
        /// This method is called when an agent is unreachable during the fetch phase.
        /// </summary>
        /// <param name="info">Contains the contactId and the agentId</param>
        protected virtual void AgentUnreachable(AgentUnreachable info)
        {
            ContactDescription contact;
            if (m_ContactList.TryGetValue(info.ContactId, out contact))
            {
                contact.CurrentEventId = info.EventId;
                ContactAgentActionList agentDescription;
                if (contact.CurrentAgentList.TryGetValue(info.AgentId, out agentDescription))
                {
                    // In ManualClosingOnly mode the agent stays on the contact, whatever its
                    // current action, and is marked OutboundAgentUnresponsive, so AgentDialing can
                    // re-alert it and AgentProcessing can still take it to Active.
                    if (contact.Parameters.DialingMode == OutboundMode.ManualClosingOnly)
                    {
                        if (contact.SetAgentContactAction(info.AgentId, AgentContactAction.OutboundAgentUnresponsive, info.UTCDateTime, info.TimezoneOffset))
                            AgentContactActionChanged(contact, info.AgentId);
                    }
                    else if (agentDescription.Current.Value == AgentContactAction.Alerting || agentDescription.Current.Value== AgentContactAction.UnreachableRetryWanted)
                    {
                        // From Alerting or UnreachableRetryWanted the agent becomes Unreachable
                        // and is then detached from both the agent and the contact.
                        if (contact.SetAgentContactAction(info.AgentId, AgentContactAction.Unreachable, info.UTCDateTime, info.TimezoneOffset))
                            AgentContactActionChanged(contact, info.AgentId);

                        // Remove contact from agent's current contactlist
                        // thus the connected media count is correct.
                        if (AgentList.ContainsKey(info.AgentId) && AgentList[info.AgentId].CurrentContacts.ContainsKey(info.ContactId))
                        {
                            // ContactRemovedFromAgent runs only when the contact stored on the
                            // agent reports that agent as active; the link is removed either way.
                            ContactDescription _Contact = AgentList[info.AgentId].CurrentContacts[info.ContactId];

                            if (_Contact.GetActive(info.AgentId))
                            {
                                ContactRemovedFromAgent(AgentList[info.AgentId],
                                    _Contact, info.TimezoneOffset, info.UTCDateTime);

                            }
                            AgentList[info.AgentId].CurrentContacts.Remove(info.ContactId);
                        }

                        // The action list is archived in HistoryAgentList before removal, so a
                        // later AgentDialing for the same agent creates a fresh entry.
                        contact.HistoryAgentList.Add(agentDescription);
                        contact.CurrentAgentList.Remove(info.AgentId);
                    }
                    else
                    {
                        // Any other current action is logged as critical and the agent is left on
                        // the contact.
                        MonitoringLog(string.Format(global::A.CO.A(6925), info.ContactId, info.AgentId), MonitoringLevel.Critical);
                    }
                }
                else
                    MonitoringLog(string.Format(global::A.CO.A(7209), info.ContactId, info.AgentId), MonitoringLevel.Critical);
            }
            else
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Critical);
        }

        /// <summary>
        /// This method is called when teams of an agent change
        /// </summary>
        /// <param name="info">
        /// TeamId : contains string of teamId separated by ';' or empty string
        /// Application : equals to Dispatcher if the team change come from the SVI and UC otherwise (control center or admin) 
        /// </param>
        protected virtual void AgentTeamChange(AgentTeamChange info)
        {
            AgentDescription agent;
            if (AgentList.TryGetValue(info.AgentId, out agent))
            {
                // The previous team ids are copied before the list is replaced, so
                // UpdateTeam_AgentInfo receives the old membership alongside the new one.
                string[] oldTeamListId = agent.Parameters.Teams.ToArray();
                // A null, empty or whitespace-only TeamId clears the teams; otherwise it is split
                // on ';' without trimming, so "A;B" gives ["A","B"], "A; B" gives ["A"," B"], and
                // a trailing ';' adds an empty entry.
                if (info.TeamId == null || info.TeamId.Trim() == "")
                {
                    agent.Parameters.Teams = new List<string>();
                }
                else
                {
                    agent.Parameters.Teams = new List<string>(info.TeamId.Split(';'));
                }
                bool recalculate = false;
                // Team info is updated and real-time team figures recalculated only while the
                // agent is Available or Ready; in other states only the team list changes.
                if (m_AgentList[info.AgentId].AgentStateList.Current.Value == AgentStates.Available
                    || m_AgentList[info.AgentId].AgentStateList.Current.Value == AgentStates.Ready)
                {
                    UpdateTeam_AgentInfo(m_AgentList[info.AgentId], oldTeamListId);
                    recalculate = true;
                }
                if (recalculate)
                    CalculateRealTimeTeamAgentInfo(m_AgentList[info.AgentId]);

                MonitoringLog(string.Format(global::A.CO.A(7365), info.AgentId, m_AgentList[info.AgentId].AgentStateList.Current.Value.ToString()), MonitoringLevel.Informational);
            }
            else
                MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Critical);
        }
        #endregion

        #region Supervisor events

        /// <summary>
        /// This method is called when a monitor actions stop
        /// </summary>
        /// <param name="info"></param>
        /// <returns>Agent Id of the agent who is monitored</returns>
        protected virtual string MonitorEnd(MonitorEnd info)
        {
            // Removes the supervisor from the first agent whose RemoveMonitoringSup returns true
            // and returns that agent's key; the search stops there, and null means no agent
            // reported a removal.
            foreach (var agent in m_AgentList)
            {
                if (agent.Value.RemoveMonitoringSup(info.AgentId))
                    return agent.Key;
            }
            return null;
        }

        /// <summary>
        /// Call when an agent start to be monitored
        /// </summary>
        /// <param name="info"></param>
        /// <returns>Agent id who spied</returns>
        protected virtual string MonitorStart(MonitorStart info)
        {
            // An unknown spied agent leaves agentDesc null, so nothing changes and null is
            // returned.
            AgentDescription agentDesc;
            m_AgentList.TryGetValue(info.SpiedAgentId, out agentDesc);
            
            // Edited: to take care of possible Null
            if (agentDesc != null)
            {
                // Returns the spied agent's id from the event once the supervisor has been added.
                agentDesc.AddMonitoringSup(info.AgentId);
                return info.SpiedAgentId;
            }
            return null;
        }

        /// <summary>
        /// This method is called when a spy action of an agent stop
        /// </summary>
        /// <param name="info"></param>
        /// <returns>Spied agent Id. Null if Id not found </returns>
        protected virtual string VoiceListeningStop(VoiceListeningStop info)
        {
            // Same first-match search as MonitorEnd, over listening supervisors.
            foreach (var agent in m_AgentList)
            {
                if (agent.Value.RemoveListeningSup(info.AgentId))
                    return agent.Key;
            }
            return null;
        }

        /// <summary>
        /// This method is called when a supervisor start to spy
        /// </summary>
        /// <param name="info"></param>
        /// <returns>Agent Id spied by the supervisor</returns>
        protected virtual string VoiceListeningStart(VoiceListeningStart info)
        {
            // Same lookup-and-add as MonitorStart, for listening supervisors.
            AgentDescription agentDesc;
            m_AgentList.TryGetValue(info.SpiedAgentId, out agentDesc);

            // Edited: to take care of possible null
            if (agentDesc != null)
            {
                agentDesc.AddListeningSup(info.AgentId);
                return info.SpiedAgentId;
            }
            return null;
        }

        /// <summary>
        /// This method is called when a remote connection stop
        /// </summary>
        /// <param name="info"></param>
        /// <returns>Agent Id of the agent spied</returns>
        protected virtual string ViewScreenStop(ViewScreenStop info)
        {
            // Same first-match search as MonitorEnd, over screen-viewing supervisors.
            foreach (var agent in m_AgentList)
            {
                if (agent.Value.RemoveViewingSup(info.AgentId))
                    return agent.Key;
            }
            return null;
        }

        /// <summary>
        /// This method is called when a supervisor start remote connection
        /// </summary>
        /// <param name="info"></param>
        /// <returns>Agent Id of the agent spied</returns>
        protected virtual string ViewScreenStart(ViewScreenStart info)
        {
            // Same lookup-and-add as MonitorStart, for screen-viewing supervisors.
            AgentDescription agentDesc;
            m_AgentList.TryGetValue(info.SpiedAgentId, out agentDesc);

            // Edited: to take care of possible null
            if (agentDesc != null)
            {
                agentDesc.AddViewingSup(info.AgentId);
                return info.SpiedAgentId;
            }
            return null;
        }

        /// <summary>
        /// Does nothing here; being virtual, a subclass can supply handling.
        /// </summary>
        protected virtual void MonitorWarning(MonitorWarning info)
        {
        }
        #endregion

        /// <summary>
        /// Adds the requesting supervisor to the agent's recording supervisors and returns the
        /// agent id; an unknown agent yields null and no change.
        /// </summary>
        protected virtual string AddRecordingRequest(AddRecordingRequest info)
        {
            AgentDescription agent;

            m_AgentList.TryGetValue(info.AgentId, out agent);

            if (agent != null)
            {
                agent.AddRecordingSup(info.RequestorSup);
                return info.AgentId;
            }

            return null;
        }

        /// <summary>
        /// Removes the requesting supervisor from the agent's recording supervisors and returns the
        /// agent id whenever the agent exists, or null when it is unknown.
        /// </summary>
        protected virtual string RemoveRecordingRequest(RemoveRecordingRequest info)
        {
            AgentDescription agent;

            m_AgentList.TryGetValue(info.AgentId, out agent);

            if (agent != null)
            {
                agent.RemoveRecordingSup(info.RequestorSup);
                return info.AgentId;
            }

            return null;
        }

        /// <summary>
        /// Closes the consult at the head of CurrentConsultList: records whether it ended in a
        /// transfer, computes its consult and conference durations in seconds and moves it to
        /// HistoryConsultList.
        /// </summary>
        protected virtual void tempConsultEnd(tempConsultEnd info)
        {
            ContactDescription contactDesc;
            if (m_ContactList.TryGetValue(info.ContactId, out contactDesc))
            {
                contactDesc.CurrentEventId = info.EventId;

                // A forward at the head is not closed here, and the contact's transfer flag is
                // left unchanged.
                if (contactDesc.CurrentConsultList.Count > 0 && contactDesc.CurrentConsultList[0].IsForward)
                    return;

                // IsTransferd is set before the empty-list check, so a transfer result is recorded
                // and the contact state recalculated even when no consult is pending.
                contactDesc.IsTransferd = info.Transfer;
                if (contactDesc.IsTransferd)
                {
                    if (m_ContactList[info.ContactId].SetContactState(CheckContactState(m_ContactList[info.ContactId])
                       , info.UTCDateTime, info.TimezoneOffset))
                        ContactStateChanged(m_ContactList[info.ContactId]);
                }
                if (contactDesc.CurrentConsultList.Count < 1)
                    return;

                contactDesc.CurrentConsultList[0].Transfered = info.Transfer;
                try
                {

                    // DateTime.MaxValue marks a time that was never set; e.g. connected at
                    // 10:00:05 and ended at 10:01:35 gives ConsultDuration 90, with
                    // Convert.ToInt32 rounding fractional seconds.
                    if (contactDesc.CurrentConsultList[0].ConnectDateTimeValue != DateTime.MaxValue)
                        contactDesc.CurrentConsultList[0].ConsultDuration = Convert.ToInt32(info.UTCDateTime.Subtract(contactDesc.CurrentConsultList[0].ConnectDateTimeValue).TotalSeconds);

                    // ConferenceDuration likewise runs from ConferenceStart to this event, when a
                    // conference start was recorded.
                    if (contactDesc.CurrentConsultList[0].ConferenceStart != DateTime.MaxValue)
                        contactDesc.CurrentConsultList[0].ConferenceDuration = Convert.ToInt32(info.UTCDateTime.Subtract(contactDesc.CurrentConsultList[0].ConferenceStart).TotalSeconds);
                }
                catch (Exception s)
                {
                    // If a conversion throws, for example when the span exceeds the Int32 range of
                    // seconds, only ConsultDuration is reset to 0 and the item is still archived.
                    MonitoringLog("FATAL VERIFY System.DateTime.MaxValue", MonitoringLevel.Critical);
                    contactDesc.CurrentConsultList[0].ConsultDuration = 0;
                }
                // Archiving and removing the head makes the next queued consult index 0.
                contactDesc.HistoryConsultList.Add(contactDesc.CurrentConsultList[0]);
                contactDesc.CurrentConsultList.RemoveAt(0);
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Critical);
            }
        }

        /// <summary>
        /// Starts tracking a consult: StopCurrentTransfer is called first, then a new
        /// ContactConsultItem stamped with this event's time and timezone is appended to
        /// CurrentConsultList.
        /// </summary>
        protected virtual void tempConsultNew(tempConsultNew info)
        {
            ContactDescription contactDesc;
            if (m_ContactList.TryGetValue(info.ContactId, out contactDesc))
            {
                contactDesc.CurrentEventId = info.EventId;

                StopCurrentTransfer(contactDesc, info.UTCDateTime, info.TimezoneOffset);

                ContactConsultItem consultItem = new ContactConsultItem();
                consultItem.Destination = info.Destination;
                consultItem.DateTimeValue = info.UTCDateTime;
                consultItem.TimeZone = info.TimezoneOffset;
                consultItem.Originator = info.Originator;
                consultItem.RecordingId = info.RecordingId;
                consultItem.DestinationIsInternal = info.DestinationIsInternal;

                // Appended at the end; progress and end events act only on index 0, so a consult
                // added while another is pending waits until the earlier one is archived.
                contactDesc.CurrentConsultList.Add(consultItem);
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Critical);
            }
        }

        /// <summary>
        /// Records the dialing outcome of the consult at the head of the contact's
        /// CurrentConsultList.
        /// </summary>
        protected virtual void tempConsultProgress(tempConsultProgress info)
        {
            ContactDescription contactDesc;
            if (m_ContactList.TryGetValue(info.ContactId, out contactDesc))
            {
                contactDesc.CurrentEventId = info.EventId;

                // With no pending consult there is nothing to update, and the event is logged as
                // critical.
                if (contactDesc.CurrentConsultList.Count < 1)
                {
                    MonitoringLog(string.Format(global::A.CO.A(7633), info.ContactId), MonitoringLevel.Critical);
                }
                else
                {
                    contactDesc.CurrentConsultList[0].Connected = info.Connected;
                    // ConnectDateTimeValue is set even when the consult did not connect;
                    // tempConsultEnd measures ConsultDuration from it.
                    contactDesc.CurrentConsultList[0].ConnectDateTimeValue = info.UTCDateTime;
                    // For an internal destination, the contact's last agent dialing action id is
                    // kept as the first consulted agent action.
                    if (contactDesc.CurrentConsultList[0].DestinationIsInternal == true)
                        contactDesc.CurrentConsultList[0].FirstConsultedAgentAction = contactDesc.Parameters.LastAgentDialingActionId;

                    // DiallingDuration is the seconds from the consult's creation to this event,
                    // e.g. created at 10:00:00 and progress at 10:00:07 gives 7.
                    if (contactDesc.CurrentConsultList[0].DateTimeValue != DateTime.MaxValue)
                        contactDesc.CurrentConsultList[0].DiallingDuration =
                            Convert.ToInt32(info.UTCDateTime.Subtract(contactDesc.CurrentConsultList[0].DateTimeValue).TotalSeconds);
                    else
                        MonitoringLog(string.Format(global::A.CO.A(7775), contactDesc.Parameters.ContactId), MonitoringLevel.Critical);

                    // A consult that did not connect is archived at once, so a later end event
                    // does not find it at the head.
                    if (!info.Connected)
                    {
                        contactDesc.HistoryConsultList.Add(contactDesc.CurrentConsultList[0]);
                        contactDesc.CurrentConsultList.RemoveAt(0);
                    }
                }
            }
            else
            {
                MonitoringLog(string.Format(global::A.CO.A(7896), info.ContactId), MonitoringLevel.Critical);
            }
        }

        /// <summary>
        /// Queues a forward like tempConsultNew, with the requesting agent as originator and no
        /// recording id or internal-destination flag set.
        /// </summary>
        protected virtual void tempForwardRequest(tempForwardRequest info)
        {
            ContactDescription contactDesc;
            if (m_ContactList.TryGetValue(info.ContactId, out contactDesc))
            {
                contactDesc.CurrentEventId = info.EventId;

                StopCurrentTransfer(contactDesc, info.UTCDateTime, info.TimezoneOffset);

                ContactConsultItem consultItem = new ContactConsultItem();
                consultItem.Destination = info.Destination;
                consultItem.Originator = info.AgentId;
                consultItem.DateTimeValue = info.UTCDateTime;
                consultItem.TimeZone = info.TimezoneOffset;

                // IsForward makes tempConsultEnd return early while this item is at the head.
                consultItem.IsForward = true;

                contactDesc.CurrentConsultList.Add(consultItem);
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21000), MonitoringLevel.Critical);
            }
        }

    }
}
