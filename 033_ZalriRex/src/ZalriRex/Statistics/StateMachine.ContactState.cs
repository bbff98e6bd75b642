/*
 * Tracks the life of a contact for the statistics state machine. It works out a contact's current
 * state from its queues, IVRs, agents and flags. When queue, IVR, agent and consultation entries
 * end, it moves them into history lists, and when a contact finishes it picks the state to report.
 * CleanAgentContacts closes a stopping agent's contacts by building MonitorEnd,
 * ContactDisconnected, VoiceDisconnected and ContactTerminated events and passing them to the
 * class's own handlers. EndQueueContact and ContactFinished call SetContactState, and when it
 * returns true they call ContactStateChanged, which maintains m_ContactsInSystemProcessing. Setup
 * and communication durations add up over start/stop pairs, with DateTime.MinValue meaning no
 * period is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriRex.Data;
using ZalriRex.Admin;
using Diagnostics = ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Statistics
{
    public abstract partial class StateMachine
    {
        /// <summary>
        /// When we clean all the agents contacts because the agent stopped, we'll cleanup all his open contacts.
        /// This method contains the processing done for each contact presents on the agent.
        /// </summary>
        protected virtual void CleanAgentContacts(AgentDescription agent, string serverId, string siteId, TimeSpan timeZone, DateTime utcDateTime)
        {
            var currentAgent = agent;

            string agentId = agent.Parameters.AgentId;

            DetailLog(string.Format("CleanAgentContacts: {0} - {1}", agentId, currentAgent.CurrentContacts.Count), Diagnostics.MonitoringLevel.Component);

            // With no open contacts, only a log line is written in the else branch and no events
            // are raised.
            if (currentAgent.CurrentContacts.Count > 0)
            {
                // Any exception stops the whole loop, so contacts after the failing one stay on
                // the agent; the catch below only logs.
                try
                {
                    MonitoringLog(string.Format("CleanAgent: Cleaning up the agent {0} with {1} contact open", agentId, currentAgent.CurrentContacts.Count), Diagnostics.MonitoringLevel.Component);

                    // Keys are read by position and re-read on each pass because entries are
                    // removed from CurrentContacts during the loop. After a non-monitor contact is
                    // handled, index is decremented so the next key, which has shifted into the
                    // same position, is read next. A monitored contact is not removed in this
                    // method, so the loop steps past it.
                    for (int index = 0; index < currentAgent.CurrentContacts.Keys.Count; index++)
                    {
                        var key = currentAgent.CurrentContacts.Keys[index];

                        ContactDescription contact = currentAgent.CurrentContacts[key];

                        var contactId = contact.Parameters.ContactId;

                        // When the agent has no entry in the contact's agent list, role keeps the
                        // enum's zero value and the contact goes down the non-monitor path unless
                        // that value is Monitor.
                        AgentContactRole role = 0;

                        ContactAgentActionList al;

                        if (contact.CurrentAgentList.TryGetValue(currentAgent.Parameters.AgentId, out al))
                        {
                            role = al.Role;
                        }
                        
                        DetailLog(string.Format("CleanAgentContacts: {0} - {1} - {2}", contactId, agentId, role), Diagnostics.MonitoringLevel.Component);

                        // A monitoring agent only ends its monitoring. The contact is not
                        // disconnected or terminated, and the non-monitor removal step below does
                        // not run for it.
                        if (role == AgentContactRole.Monitor)
                        {
                            DetailLog(String.Format("CleanAgentContacts: Stop monitor contact {0}", contactId), Diagnostics.MonitoringLevel.Component);

                            // MonitorEnd is built with the agent id but no contact id.
                            MonitorEnd(new MonitorEnd { AgentId = agentId, EventId = 0,  ServerId = serverId, SiteId = siteId, TimezoneOffset = timeZone, UTCDateTime = utcDateTime });
                        }
                        else
                        {
                            // ContactWorkingAgentCount picks the path. With 1, this agent is the
                            // only one working the contact, so the contact itself is closed. With
                            // more than 1, only this agent's voice leg is closed and the contact
                            // is terminated for it. Any other count, such as 0, is logged as an
                            // error, and the contact is still removed from the agent below.
                            if (ContactWorkingAgentCount(contact) == 1)
                            {
                                // A contact on transfer hold is terminated directly, with no
                                // ContactDisconnected or VoiceDisconnected event.
                                if (contact.ContactStateList.Current.Value == ContactState.OnTransferHold)
                                {
                                    DetailLog(string.Format("CleanAgentContacts: Closed Contact {0}", contactId), Diagnostics.MonitoringLevel.Component);

                                    ContactTerminated(new ContactTerminated { AgentId = agentId, ContactId = contact.Parameters.ContactId, EventId = 0, ServerId = serverId, SiteId = siteId, TimezoneOffset = timeZone, UTCDateTime = utcDateTime });
                                }
                                else
                                {

                                    // The disconnect is raised only once: it is skipped if the
                                    // contact is already marked disconnected. The event blames the
                                    // system through its DisconnectParty, MappedReason and
                                    // Originator fields, and the fixed EndReason value is passed
                                    // as it stands.
                                    if (!contact.IsDisconnected && contact.Parameters.ContactType != MediaType.Outbound) // If outbound, we do not have to disconnect
                                    {
                                        DetailLog(string.Format("CleanAgentContacts: Disconnected Contact {0}", contactId), Diagnostics.MonitoringLevel.Component);
                                        
                                        ContactDisconnected(
                                            new ContactDisconnected
                                            {
                                                ContactId = contact.Parameters.ContactId,
                                                EventId = 0,
                                                ServerId = serverId,
                                                SiteId = siteId,
                                                TimezoneOffset = timeZone,
                                                UTCDateTime = utcDateTime,
                                                DisconnectParty = DisconnectParty.System,
                                                EndReason = 9999,
                                                MappedReason = MappedReason.System,
                                                Originator = "SYSTEM"
                                            });
                                    }

                                    // Events go in the order disconnect, voice end, terminate,
                                    // because each handler acts on the contact as the earlier ones
                                    // left it.
                                    DetailLog(string.Format("CleanAgentContacts: Stopped voice on Contact {0}", contactId), Diagnostics.MonitoringLevel.Component);

                                    VoiceDisconnected(new VoiceDisconnected { AgentId = agentId, ContactId = contact.Parameters.ContactId, EventId = 0, ServerId = serverId, SiteId = siteId, TimezoneOffset = timeZone, UTCDateTime = utcDateTime });

                                    DetailLog(string.Format("CleanAgentContacts: Closed Contact {0}", contactId), Diagnostics.MonitoringLevel.Component);

                                    ContactTerminated(new ContactTerminated { AgentId = agentId, ContactId = contact.Parameters.ContactId, EventId = 0, ServerId = serverId, SiteId = siteId, TimezoneOffset = timeZone, UTCDateTime = utcDateTime });
                                }
                            }
                            else if (ContactWorkingAgentCount(contact) > 1)
                            {
                                DetailLog(string.Format("CleanAgentContacts: Stopped voice on Contact {0}", contactId), Diagnostics.MonitoringLevel.Component);

                                VoiceDisconnected(new VoiceDisconnected { AgentId = agentId, ContactId = contact.Parameters.ContactId, EventId = 0, ServerId = serverId, SiteId = siteId, TimezoneOffset = timeZone, UTCDateTime = utcDateTime });

                                DetailLog(string.Format("CleanAgentContacts: Closed Contact {0}", contactId), Diagnostics.MonitoringLevel.Component);

                                ContactTerminated(new ContactTerminated { AgentId = agentId, ContactId = contact.Parameters.ContactId, EventId = 0, ServerId = serverId, SiteId = siteId, TimezoneOffset = timeZone, UTCDateTime = utcDateTime });
                            }
                            else
                            {
                                MonitoringLog(string.Format("CleanAgentContacts: Couldn't find any agents working on contact {0}", contactId), Diagnostics.MonitoringLevel.Error);
                            }

                            // Removing agent on the contact
                            if (currentAgent.CurrentContacts.ContainsKey(key))
                            {
                                MonitoringLog(string.Format("CleanAgentContacts: Removing the contact {0}", contactId), Diagnostics.MonitoringLevel.Error);

                                // ContactRemovedFromAgent is called only when the contact still
                                // reports this agent as active. The entry is removed either way.
                                if (currentAgent.CurrentContacts[key].GetActive(agent.Parameters.AgentId))
                                {
                                    ContactRemovedFromAgent(currentAgent, currentAgent.CurrentContacts[key], timeZone, utcDateTime);
                                }

                                currentAgent.CurrentContacts.Remove(key);
                            }

                            // Paired with the positional loop above: the removal just made shifted
                            // the following keys down by one.
                            index--;
                        }

                    }

                }
                catch (Exception ex)
                {
                    // Only the fact of failure and the exception text are logged; the agent keeps
                    // whatever contacts were not yet processed.
                    MonitoringLog(string.Format("Couldn't cleanup the agent"), Diagnostics.MonitoringLevel.Error);

                    MonitoringLog(ex.ToString(), Diagnostics.MonitoringLevel.Error);
                }

            }

            else
            {
                MonitoringLog(string.Format("No contacts to clean  for the agent {0}", agent.Parameters.AgentId), Diagnostics.MonitoringLevel.Empty);
            }

        }

        /// <summary>
        /// Does nothing here; being virtual, a derived state machine can override it.
        /// </summary>
        protected virtual void CreateAgentPersonnelQueue(string agentId)
        {
        }

        /// <summary>
        /// Does nothing here; being virtual, a derived state machine can override it.
        /// </summary>
        protected virtual void DeleteAgentPersonnelQueue(string agentId)
        {
        }

        /// <summary>
        /// Take the contact in parameter and returns the next state it should be in. (this should be called before adding a new entry in the state history for instance)
        /// </summary>
        /// <param name="contact"></param>
        /// <returns></returns>
        protected virtual ContactState CheckContactState(ContactDescription contact)
        {
            // Completed is terminal. Once a contact is completed, no flags are checked and it
            // stays completed.
            if (contact.ContactStateList.Current.Value == ContactState.Completed) return ContactState.Completed;

            // A flag is seeded for every ContactState value, so any state read from the priority
            // list below finds a key in stateList.
            SortedList<ContactState, bool> stateList = new SortedList<ContactState, bool>();

            Array values = Enum.GetValues(typeof(ContactState));

            for (int i = 0; i < values.Length; i++)
            {
                stateList[(ContactState)values.GetValue(i)] = false;
            }

            // In dialing
            stateList[ContactState.InDialing] = true;

            // In queue
            if (contact.CurrentQueueList.Count > 0) stateList[ContactState.InQueue] = true;

            // In IVR
            if (contact.CurrentIvrList.Count > 0) stateList[ContactState.InIvr] = true;

            // Disconnected
            if (contact.IsDisconnected) stateList[ContactState.Completed] = true;

            // Closed
            if (contact.IsClosed) stateList[ContactState.Closed] = true;

            // Transfered
            if (contact.IsTransferd && contact.Parameters.ContactType != MediaType.Outbound)stateList[ContactState.Transfered] = true;

            // Transfered Outbound
            if (contact.IsTransferd && contact.Parameters.ContactType == MediaType.Outbound) stateList[ContactState.InCampaignTransfer] = true;

            // Preview dialing, not yet disconnected
            if (contact.Parameters.DialingMode == OutboundMode.Preview && !contact.IsDisconnected) stateList[ContactState.OnTransferHold] = true;

            // Overflow to contact list
            if (contact.OverflowList.Count > 0) stateList[ContactState.Overflown] = true;

            // Agent states
            foreach (var agentActionList in contact.CurrentAgentList.Values)
            {
                if (agentActionList.Current.Value == AgentContactAction.Offered || agentActionList.Current.Value == AgentContactAction.Retrieved) stateList[ContactState.Offered] = true;

                else if (agentActionList.Current.Value == AgentContactAction.Connected) stateList[ContactState.OnVoice] = true;
            }


            // The first flagged state in m_Config.PriorityContactStateList wins. For example, a
            // contact that is queued and also offered to an agent has both InQueue and Offered
            // set, and the result is whichever of the two the configuration lists first.
            for (int i = 0; i < m_Config.PriorityContactStateList.Count; i++)
            {
                if (stateList[m_Config.PriorityContactStateList[i]])
                {
                    return m_Config.PriorityContactStateList[i];
                }
            }

            // Reached only when no entry of the priority list is flagged, which implies the list
            // does not contain InDialing.
            return ContactState.InDialing;
        }

        /// <summary>
        /// Keeps m_ContactsInSystemProcessing holding the ids of contacts whose current state is
        /// InDialing. The Contains checks keep an id from being added twice or removed when absent.
        /// </summary>
        protected virtual void ContactStateChanged(ContactDescription contact)
        {
            if (contact.ContactStateList.Current.Value == ContactState.InDialing)
            {
                if (!m_ContactsInSystemProcessing.Contains(contact.Parameters.ContactId)) m_ContactsInSystemProcessing.Add(contact.Parameters.ContactId);
            }
            else
            {
                if (m_ContactsInSystemProcessing.Contains(contact.Parameters.ContactId)) m_ContactsInSystemProcessing.Remove(contact.Parameters.ContactId);
            }
        }

        /// <summary>
        /// Closes every open part of a finished contact: agents, IVRs, queues and consultations
        /// move to their history lists, and the contact is then set to Completed.
        /// </summary>
        protected virtual void ContactFinished(ContactDescription contact, DateTime date, TimeSpan timeZone)
        {
            // Remove all agents
            for (int i = 0; i < contact.CurrentAgentList.Count; i++)
            {
                string agentId = contact.CurrentAgentList.ElementAt(i).Value.AgentId;

                bool removed = contact.RemoveAgent(agentId, AgentContactAction.Disconnected, date, timeZone);

                // The code looks up the action list in CurrentAgentList after RemoveAgent, so it
                // must still be there. It is copied into history before it is removed from the
                // current list.
                contact.HistoryAgentList.Add(contact.CurrentAgentList[agentId]);

                bool agentRemoved = contact.CurrentAgentList.Remove(agentId);

                i--;
            }

            // Remove all IVR's

            for (int i = 0; i < contact.CurrentIvrList.Count; i++)
            {
                string Id = contact.CurrentIvrList.ElementAt(i).Value.Id;

                // The IVR gets the end property and its duration is measured from StartDateTime to
                // the finish date, for example 09:00:00 to 09:01:30 giving 90 seconds, before it
                // moves to history.
                contact.CurrentIvrList[Id].AddProperty(Config.IvrInfoEnd, "true", date, timeZone);
                contact.CurrentIvrList[Id].Duration = date.Subtract(contact.CurrentIvrList[Id].StartDateTime);

                contact.HistoryIvrList.Add(contact.CurrentIvrList[Id]);

                bool ivrRemoved = contact.CurrentIvrList.Remove(Id);

                i--;
            }

            // Remove queues
            for (int i = 0; i < contact.CurrentQueueList.Count; i++)
            {
                string Id = contact.CurrentQueueList.ElementAt(i).Value.Id;

                // EndQueueContact removes the queue from CurrentQueueList, which is what ends this
                // loop. It also recomputes the contact state each time, before the final Completed
                // below.
                EndQueueContact(contact, Id, date, timeZone, true); // abandoned = true as we did a disconnected

                i--;
            }

            // The first consultation is always read and removed, so i-- keeps the loop going until
            // CurrentConsultList is empty.
            for (int i = 0; i < contact.CurrentConsultList.Count; i++)
            {
                ContactConsultItem consult = contact.CurrentConsultList[0];

                // A connected consultation gets ConsultDuration from its connect time. Otherwise
                // DiallingDuration is taken from its start time. DateTime.MaxValue marks a missing
                // time, and in that case only a log line is written.
                if (consult.Connected)
                {
                    // Elapsed seconds are rounded to a whole number by Convert.ToInt32, so 12.6
                    // seconds is stored as 13.
                    if (consult.ConnectDateTimeValue != DateTime.MaxValue) consult.ConsultDuration = Convert.ToInt32(date.Subtract(consult.ConnectDateTimeValue).TotalSeconds);
                    else MonitoringLog(string.Format("ContactFinished: Couldn't compute ConsultDuration for contact {0}, ConnectDateTime=MaxValue", contact.Parameters.ContactId), Diagnostics.MonitoringLevel.Component);
                }
                else
                {
                    if (consult.DateTimeValue != DateTime.MaxValue) consult.DiallingDuration = Convert.ToInt32(date.Subtract(consult.DateTimeValue).TotalSeconds);
                    else MonitoringLog(string.Format("ContactFinished: Couldn't compute ConsultDuration for contact {0}, DateTime=MaxValue", contact.Parameters.ContactId), Diagnostics.MonitoringLevel.Component);
                }
                // Move to history
                contact.HistoryConsultList.Add(contact.CurrentConsultList[0]);

                contact.CurrentConsultList.RemoveAt(0);

                i--;
            }

            // Update the overall contact state
            if (contact.SetContactState(ContactState.Completed, date, timeZone)) ContactStateChanged(contact);
        }

        /// <summary>
        /// Ends each open IVR and queue of a disconnected contact by passing EndIVR and Dequeue
        /// events to their handlers, with empty server and site ids.
        /// </summary>
        protected virtual void ContactIsDiconnected(ContactDescription contact, DateTime date, TimeSpan timeZone)
        {
            try
            {

                MonitoringLog(string.Format("ContactIsDisconnected : {0} - CurrentIvrList : {1} CurrentQueueList : {2} ", contact.Parameters.ContactId, contact.CurrentIvrList.Count, contact.CurrentQueueList.Count), Diagnostics.MonitoringLevel.Detail);

                // i-- makes each pass read element 0 again. The loop moves on only if EndIVR takes
                // the IVR out of CurrentIvrList.
                for (int i = 0; i < contact.CurrentIvrList.Count; i++)
                {
                    EndIVR(new EndIVR { ContactId = contact.Parameters.ContactId, EventId = 0, IvrId = contact.CurrentIvrList.ElementAt(i).Value.Id, ServerId = "", SiteId = "", TimezoneOffset = timeZone, UTCDateTime = date });

                    i--;
                }

                // The same pattern applies: each pass dequeues the first remaining queue, with
                // every position and waiting estimate set to zero.
                for (int i = 0; i < contact.CurrentQueueList.Count; i++)
                {
                    Dequeue(new Dequeue { BroadcastedEstimatedWaiting = 0, BroadcastedQueuePosition = 0, ContactId = contact.Parameters.ContactId, EstimatedWaiting = 0, EventId = 0, QueueId = contact.CurrentQueueList.ElementAt(i).Value.Id, QueuePosition = 0, QueueType = QueueType.None, ServerId = "", SiteId = "", TimezoneOffset = timeZone, UTCDateTime = date });

                    i--;
                }

            }
            catch (Exception ex)
            {
                // An exception stops both loops, and any IVR or queue not yet ended stays current.
                MonitoringLog(string.Format("Error on ContactIsDisconnected for {0} : {1}", contact.Parameters.ContactId, ex.ToString()), Diagnostics.MonitoringLevel.Error);
            }
        }

        /// <summary>
        /// Chooses the state a finished or current contact is reported under. Transient states such
        /// as InDialing, a post-processing IVR or an OnVoice with no connected agent are replaced
        /// by an earlier state from the contact's history.
        /// </summary>
        protected virtual ContactState ContactEndState(ContactDescription contact)
        {
            ContactState state = ContactState.Unknown;

            // For a completed contact the starting candidate is the Previous state. Otherwise it
            // is the Current state.
            if (contact.ContactStateList.Current.Value == ContactState.Completed)
            {

                // If the contact is in the dialer, he should be treated as a new calls
                state = contact.ContactStateList.Previous.Value;

                if (state == ContactState.InIvr)
                {
                    // If the last IVR in history was a post-processor, the IVR state came from
                    // post-processing, so the entry two places from the end of the state history
                    // is used instead.
                    if (contact.HistoryIvrList.Count() > 0 && contact.HistoryIvrList[contact.HistoryIvrList.Count() - 1].IsPostProcessor)
                    {
                        state = contact.ContactStateList.History[contact.ContactStateList.History.Count - 2].Value;
                    }
                }
            }
            else
            {
                state = contact.ContactStateList.Current.Value;

                if (state == ContactState.InIvr)
                {
                    if (contact.HistoryIvrList.Count() > 0 && contact.HistoryIvrList[contact.HistoryIvrList.Count() - 1].IsPostProcessor)
                    {
                        state = contact.ContactStateList.Previous.Value;
                    }
                }
            }

            // InDialing is replaced by an earlier state only if that state is not InDialing,
            // Unknown or Abandoned. Otherwise it stays InDialing.
            if (state == ContactState.InDialing)
            {

                if (contact.ContactStateList.Current.Value == ContactState.Completed)
                {
                    // The contact was disconnected right after the dialing ...
                    if (contact.ContactStateList.History.Count > 1)
                    {
                        if ((contact.ContactStateList.History[contact.ContactStateList.History.Count - 2].Value != ContactState.InDialing
                            && contact.ContactStateList.History[contact.ContactStateList.History.Count - 2].Value != ContactState.Unknown
                            && contact.ContactStateList.History[contact.ContactStateList.History.Count - 2].Value != ContactState.Abandoned))
                        {
                            state = contact.ContactStateList.History[contact.ContactStateList.History.Count - 2].Value;
                        }
                    }
                }
                else
                {
                    if ((contact.ContactStateList.Previous.Value != ContactState.InDialing
                       && contact.ContactStateList.Previous.Value != ContactState.Unknown
                       && contact.ContactStateList.Previous.Value != ContactState.Abandoned))
                    {
                        state = contact.ContactStateList.Previous.Value;
                    }
                }
            }

            // OnVoice is kept only if some agent in HistoryAgentList actually connected. Otherwise
            // the same earlier-state rule as for InDialing is applied, and when that rule finds
            // nothing it only logs.
            if (state == ContactState.OnVoice)
            {
                bool isConnected = false;

                foreach (ContactAgentActionList action in contact.HistoryAgentList)
                {
                    if (action.Connected)
                    {
                        isConnected = true;

                        break;
                    }
                }

                if (!isConnected)
                {
                    if (contact.ContactStateList.Current.Value == ContactState.Completed)
                    {
                        // The contact was disconnected right after the dialing ...
                        if (contact.ContactStateList.History.Count > 1)
                        {
                            if ((contact.ContactStateList.History[contact.ContactStateList.History.Count - 2].Value != ContactState.InDialing
                                && contact.ContactStateList.History[contact.ContactStateList.History.Count - 2].Value != ContactState.Unknown
                                && contact.ContactStateList.History[contact.ContactStateList.History.Count - 2].Value != ContactState.Abandoned))
                            {
                                state = contact.ContactStateList.History[contact.ContactStateList.History.Count - 2].Value;
                            }
                            else
                            {
                                MonitoringLog(string.Format("ContactEndState: 'state' is {0} but 'isConnected' is {1}. So 'state' has been set to 'contact.ContactStateList.History[contact.ContactStateList.History.Count - 2].Value' which is {2}. Status keeps to 'Completed' as the previous state has been forced to 'InDialing'. CurrentState is {3}.", state.ToString(), isConnected.ToString(), contact.ContactStateList.History[contact.ContactStateList.History.Count - 2].Value.ToString(), contact.ContactStateList.Current.Value.ToString()),Diagnostics.MonitoringLevel.Component);
                            }
                        }
                    }
                    else
                    {
                        if ((contact.ContactStateList.Previous.Value != ContactState.InDialing
                           && contact.ContactStateList.Previous.Value != ContactState.Unknown
                           && contact.ContactStateList.Previous.Value != ContactState.Abandoned))
                        {
                            state = contact.ContactStateList.Previous.Value;
                        }
                        else
                        {
                            MonitoringLog(string.Format("ContactEndState: 'state' is {0} but 'isConnected' is {1}. So 'state' has been set to 'contact.ContactStateList.History[contact.ContactStateList.History.Count - 2].Value' which is {2}. Status keeps to 'Completed' as the previous state has been forced to 'InDialing'. CurrentState is {3}.", state.ToString(), isConnected.ToString(), contact.ContactStateList.History[contact.ContactStateList.History.Count - 2].Value.ToString(), contact.ContactStateList.Current.Value.ToString()), Diagnostics.MonitoringLevel.Component);
                        }
                    }
                }
            }

            // This runs after the replacements above, so a state that became InIvr through them is
            // also promoted to InIvrPositive when IsIvrPositive is set.
            if (state == ContactState.InIvr)
            {
                if (contact.IsIvrPositive) state = ContactState.InIvrPositive;
            }

            // If this is an outbound campaign with automatic dialing and a connected agent
            bool IsOutboundAutoCampaign = false;

            // The campaign check needs a non-empty activity id and an activity found by
            // m_config_Admin with StatsOptions containing "DialerAuto". A missing id, activity or
            // options leaves the flag false.
            if (!String.IsNullOrEmpty(contact.Parameters.ActivityId))
            {
                IActivity activity = m_config_Admin.GetActivity(contact.Parameters.ActivityId);

                if (activity != null)
                {
                    if (activity.StatsOptions != null)
                    {
                        IsOutboundAutoCampaign = activity.StatsOptions.Contains("DialerAuto");
                    }
                }
            }

            if (IsOutboundAutoCampaign)     // If this is an outbound campaign with automatic dialing  => Offered         
            {
                // For such campaigns, a contact reported as InQueue is turned into Offered once
                // any agent in its history connected. The first connected agent found returns at
                // once.
                if (state == ContactState.InQueue)
                {
                    foreach (ContactAgentActionList action in contact.HistoryAgentList)
                    {
                        if (action.Connected)
                        {
                            return ContactState.Offered;
                        }
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// The result depends on the other agents' current actions. With agents A connected and B
        /// offered, asking for A gives Master because B is offered, and asking for B gives Handler
        /// because A is connected. A contact with one agent or none always gives Handler.
        /// </summary>
        protected virtual AgentContactRole CheckAgentRole(ContactDescription contact, string agentId)
        {
            if (contact.CurrentAgentList.Count <= 1) return AgentContactRole.Handler;

            // Check for master / supervisor
            foreach (ContactAgentActionList action in contact.CurrentAgentList.Values)
            {
                if (action.AgentId != agentId)
                {
                    if (action.Current.Value == AgentContactAction.Offered) return AgentContactRole.Master;
                    if (action.Current.Value == AgentContactAction.Retrieved) return AgentContactRole.Master;
                }
            }

            return AgentContactRole.Handler;
        }

        /// <summary>
        /// Does nothing here; being virtual, a derived state machine can override it.
        /// </summary>
        protected virtual void CreateContact(DateTime dte, TimeSpan timezone, string contactId)
        {
        }

        /// <summary>
        /// DateTime.MinValue in SetupStart means no setup period is open. Starting again while a
        /// period is open first adds its elapsed time, so a start at 10:00:00 followed by another
        /// at 10:00:05 adds 5 seconds and restarts the period.
        /// </summary>
        protected virtual void SetupDurationStart(DateTime dateTime, ContactDescription contact)
        {
            if (contact.SetupStart != DateTime.MinValue)
            {
                contact.SetupDuration += dateTime.Subtract(contact.SetupStart);
            }

            contact.SetupStart = dateTime;
        }

        /// <summary>
        /// Stopping adds the open period to SetupDuration and closes it. A stop with no open period
        /// does nothing.
        /// </summary>
        protected virtual void SetupDurationStop(DateTime dateTime, ContactDescription contact)
        {
            if (contact.SetupStart == DateTime.MinValue)
            {
            }
            else
            {
                contact.SetupDuration += dateTime.Subtract(contact.SetupStart);

                contact.SetupStart = DateTime.MinValue;
            }
        }

        /// <summary>
        /// This follows the SetupDurationStart pattern for ComDuration and ComStartTime: an open
        /// period is added before it restarts.
        /// </summary>
        protected virtual void ComDurationStart(DateTime dateTime, ContactDescription contact)
        {
            if (contact.ComStartTime != DateTime.MinValue)
            {
                contact.ComDuration += dateTime.Subtract(contact.ComStartTime);
            }

            contact.ComStartTime = dateTime;
        }

        /// <summary>
        /// Adds and closes the open communication period. A stop with no open period does nothing.
        /// </summary>
        protected virtual void ComDurationStop(DateTime dateTime, ContactDescription contact)
        {
            if (contact.ComStartTime == DateTime.MinValue)
            {
            }
            else
            {
                contact.ComDuration += dateTime.Subtract(contact.ComStartTime);

                contact.ComStartTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Force-ends the first current consultation by calling the matching handler with a result
        /// that marks it as not transferred. A null contact or one with no consultation returns
        /// without doing anything.
        /// </summary>
        protected virtual void StopCurrentTransfer(ContactDescription contact, DateTime date, TimeSpan timeZone)
        {
            if (contact == null) { return; }

            if (contact.CurrentConsultList.Count > 0)
            {
                ContactConsultItem consult = contact.CurrentConsultList[0];

                if (consult.IsForward)
                {
                    MonitoringLog(String.Format("StopCurrentTransfer: Forcing close of current forward to {0} for contact {1}", consult.Destination, contact.Parameters.ContactId), Diagnostics.MonitoringLevel.Component);

                    // External is true only when the destination is longer than 5 characters, so
                    // "12345" counts as internal and "0123456789" as external.
                    tempForwardResult(new ZalriRex.Data.tempForwardResult { ContactId = contact.Parameters.ContactId, ServerId = contact.Parameters.ServerId, SiteId = contact.Parameters.SiteId, TimezoneOffset = timeZone, External = (consult.Destination.Length > 5 ? true : false), Transfered = false, UTCDateTime = date });
                }
                else
                {
                    // This is a staff consultation, we must force it to finish
                    MonitoringLog(String.Format("StopCurrentTransfer: Forcing close of current consultation with : {0} for contact {1}", consult.Destination, contact.Parameters.ContactId), Diagnostics.MonitoringLevel.Component);

                    // A connected staff consultation is ended. One still dialing is reported as a
                    // progress event with Connected false.
                    if (consult.Connected)
                    {
                        tempConsultEnd(new ZalriRex.Data.tempConsultEnd { Transfer = false, ContactId = contact.Parameters.ContactId, ServerId = contact.Parameters.ServerId, SiteId = contact.Parameters.SiteId, TimezoneOffset = timeZone, UTCDateTime = date });
                    }
                    else
                    {
                        tempConsultProgress(new ZalriRex.Data.tempConsultProgress { Connected = false, ContactId = contact.Parameters.ContactId, ServerId = contact.Parameters.ServerId, SiteId = contact.Parameters.SiteId, TimezoneOffset = timeZone, UTCDateTime = date });
                    }
                }
            }
        }

        /// <summary>
        /// Closes one queue stay of a contact. It measures the duration, marks abandonment and SLA,
        /// moves the entry to HistoryQueueList, calls UpdateQueueHistory, and recomputes the
        /// contact state. An unknown queue id is only logged.
        /// </summary>
        protected virtual void EndQueueContact(ContactDescription contact, string queueId, DateTime date, TimeSpan timeZone, bool abandoned)
        {
            ContactQueueInformation queue;

            if (contact.CurrentQueueList.TryGetValue(queueId, out queue))
            {
                queue.Duration = date.Subtract(queue.StartDateTime);

                // Durations are clamped before the SLA check, so a clamped stay always counts as
                // within SLA when SLA is enforced.
                if (queue.Duration <= m_Config.MinQueueDuration) queue.Duration = new TimeSpan(0, 0, 0); // We have to force to 0 seconds if the duration is not above the minimum queue duration else it'll be picked up by the contact routers as a contact

                // Compare the queue duration with the activity Sla and set the flag "RespectingSLATime"

                InboundActivity inActivity = null;

                // Only an InboundActivity supplies SLA settings. Other activity types, or a
                // missing activity, leave inActivity null.
                if (!String.IsNullOrEmpty(contact.Parameters.ActivityId))
                {
                    IActivity activity = m_config_Admin.GetActivity(contact.Parameters.ActivityId);

                    if (activity != null)
                    {
                        if (activity is InboundActivity)
                        {
                            inActivity = (InboundActivity)activity;
                        }
                    }
                }

                queue.Abandoned = abandoned;

                if (inActivity != null)
                {
                    // SLA is checked only when SlaMode is positive. With SlaTime 20, a 15 second
                    // stay respects SLA and a 25 second stay does not. In all other cases
                    // RespectingSLATime is true.
                    if (inActivity.SlaMode > 0)
                    {
                        queue.RespectingSLATime = queue.Duration <= TimeSpan.FromSeconds(inActivity.SlaTime);
                    }
                    else
                    {
                        queue.RespectingSLATime = true;
                    }
                }
                else
                {
                    queue.RespectingSLATime = true;
                }

                // The queue is removed from CurrentQueueList before CheckContactState runs, so the
                // InQueue flag reflects only the queues still open.
                contact.HistoryQueueList.Add(queue);

                bool removed = contact.CurrentQueueList.Remove(queue.Id);

                // The hook receives the finished queue with its final duration, abandonment and
                // SLA flag, plus the inbound activity or null.
                UpdateQueueHistory(queue, date, timeZone, abandoned, queue.IsToOverflow, inActivity);

                // ContactStateChanged runs only when SetContactState returns true.
                if (contact.SetContactState(CheckContactState(contact), date, timeZone)) ContactStateChanged(contact);
            }
            else
            {
                MonitoringLog(string.Format("EndQueueContact: Could not find Queue {0} for contact {1}. ", queueId, contact.Parameters.ContactId), Diagnostics.MonitoringLevel.Component);
            }
        }

        /// <summary>
        /// Does nothing here; being virtual, a derived state machine can override it to record
        /// finished queue stays.
        /// </summary>
        protected virtual void UpdateQueueHistory(ContactQueueInformation queue, DateTime date, TimeSpan timeZone, bool abandoned, bool isToOverflow, InboundActivity inact)
        {
        }

    }
}
