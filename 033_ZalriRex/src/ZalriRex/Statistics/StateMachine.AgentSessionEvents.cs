/*
 * Handles agent session events (login, ready, not ready, role changes, active contact, pause and
 * waiting codes, softphone metrics and logout) by updating the AgentDescription kept for each
 * agent id in m_AgentList. Most handlers look the agent up, log a warning if it is unknown, and
 * ignore the event if the agent is logged out. Otherwise they copy the event, site and server ids
 * and adjust availability, codes or contacts. They then recompute the state through
 * CheckAgentState and AgentStateChange, and raise AgentStateChanged only when the state really
 * changes. Login creates missing entries and drops repeated login events inside
 * Global_LoginEventDelay, while logout saves waiting records and deletes the agent.
 */
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using Microsoft.JScript;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;

namespace ZalriRex.Statistics
{
    public abstract partial class StateMachine
    {
        #region Virtual event methods
        /// <summary>
        /// Adds the time between the agent's active start on this contact and eventTime to the
        /// contact's TimeActive; for example, a start of 10:00:00 and an eventTime of 10:02:30 add
        /// 2 minutes 30 seconds. AgentActiveContact calls this for every current contact before
        /// calling ClearActive on them.
        /// </summary>
        protected virtual void ContactRemovedFromAgent(AgentDescription agentDescription, ContactDescription contactDescription, TimeSpan timeZoneOffset, DateTime eventTime)
        {
            contactDescription.TimeActive += eventTime - contactDescription.GetActiveStartTime(agentDescription.Parameters.AgentId);
        }

        /// <summary>
        /// Ensures the agent has an entry and refreshes its parameters, then decides whether this
        /// event is a real login or a repeat of a recent one.
        /// </summary>
        protected virtual void AgentLogin(AgentLogin info)
        {
            MonitoringLog(string.Format("{0} : AgentLogin", info.AgentId), MonitoringLevel.Information);

            AgentDescription ad;
            // An unknown agent gets a new entry whose first name is its id and whose last name is
            // empty, plus its own personnel queue.
            if (!m_AgentList.TryGetValue(info.AgentId, out ad))
            {
                m_AgentList.Add(info.AgentId, new AgentDescription(info.AgentId));
                m_AgentList[info.AgentId].Parameters.AgentId = info.AgentId;
                m_AgentList[info.AgentId].Parameters.AgentAccount = "12345";
                m_AgentList[info.AgentId].Parameters.AgentFirstName = info.AgentId;
                m_AgentList[info.AgentId].Parameters.AgentLastName = string.Empty;
                CreateAgentPersonnelQueue(info.AgentId);
                MonitoringLog(string.Format("{0} : AgentLogin - New agent added", info.AgentId), MonitoringLevel.Information);
            }
            // These fields are refreshed on every login event, including ones the branch below
            // ignores as duplicates.
            m_AgentList[info.AgentId].DisplayPauseState = m_Config.DisplayPauseState;
            m_AgentList[info.AgentId].DisplayWaitingState = m_Config.DisplayWaitingState;
            m_AgentList[info.AgentId].CurrentEventId = info.EventId;
            m_AgentList[info.AgentId].Parameters.UserRoles = info.UserRoles;
            m_AgentList[info.AgentId].Parameters.SiteId = info.SiteId;
            m_AgentList[info.AgentId].Parameters.ServerId = info.ServerId;
            m_AgentList[info.AgentId].Parameters.Extenstion = info.Extension;
            m_AgentList[info.AgentId].Parameters.IpAddress = info.IpAddress;
            m_AgentList[info.AgentId].Parameters.CurrentPauseId = "";
            m_AgentList[info.AgentId].Parameters.CurrentPauseDescription = "";

            // In case of failover, CTIServer will send a login event (from login history DB) during the 14 secs period before actual Login.
            // First one vs last one.....
            if ((info.UTCDateTime - m_AgentList[info.AgentId].Parameters.LastLoginTimeUtc) > m_Config.Global_LoginEventDelay)
            {
                // Login runs only when strictly more than the delay has passed since the last
                // login; with a 14 s delay, a last login at 10:00:00 and an event at 10:00:05
                // gives 5 s, so the event lands in the duplicate branch, while an event at
                // 10:00:20 gives 20 s and proceeds. A gap exactly equal to the delay counts as a
                // duplicate.
                AgentLogin_Login(info);
            }
            else
            {
                MonitoringLog(string.Format("{0} : AgentLogin - ignored because duplicate message : state={1} lastLogin={2} delay={3}", info.AgentId, m_AgentList[info.AgentId].AgentStateList.Current.Value.ToString(), m_AgentList[info.AgentId].Parameters.LastLoginTimeUtc.ToString(), m_Config.Global_LoginEventDelay.ToString()), MonitoringLevel.Information);

                // Even inside the delay window, a login is still processed when the agent is
                // logged out, logged out by failover or disconnected, so a genuine re-login soon
                // after a logout is not lost.
                if (m_AgentList[info.AgentId].AgentStateList.Current.Value == AgentStates.AgentLoggedOut || m_AgentList[info.AgentId].AgentStateList.Current.Value == AgentStates.AgentLoggedOutFailOver || m_AgentList[info.AgentId].AgentStateList.Current.Value == AgentStates.AgentDisconnected)
                {
                    MonitoringLog(string.Format("{0} : AgentLogin - processed because AgentStates.AgentLoggedOutFailOver ", info.AgentId), MonitoringLevel.Warning);
                    AgentLogin_Login(info);
                }
                else
                {
                    MonitoringLog(string.Format("{0} : AgentLogin - ignored because duplicate message : state={1} lastLogin={2}", info.AgentId, m_AgentList[info.AgentId].AgentStateList.Current.Value.ToString(), m_AgentList[info.AgentId].Parameters.LastLoginTimeUtc.ToString()), MonitoringLevel.Information);
                }
            }
        }

        /// <summary>
        /// Performs the login itself. Contacts are cleaned and waiting records saved before the
        /// waiting list is replaced, so the old waiting entries are written out before they are
        /// dropped.
        /// </summary>
        protected virtual void AgentLogin_Login(AgentLogin info)
        {
            CleanAgentContacts(m_AgentList[info.AgentId], info.ServerId, info.SiteId, info.TimezoneOffset, info.UTCDateTime);

            AgentWaitingSaveAll(m_AgentList[info.AgentId], info);

            // Teams are emptied here; AgentReady fills them again from the event's TeamId.
            m_AgentList[info.AgentId].Parameters.Teams.Clear();
            m_AgentList[info.AgentId].AgentWaitingList = new ListAgentWaiting();

            // AgentStateChanged is raised only when the recomputed state differs and the state
            // just left was not AgentLoggedOut.
            if (m_AgentList[info.AgentId].AgentStateChange(CheckAgentState(m_AgentList[info.AgentId]), info.UTCDateTime, info.TimezoneOffset, m_AgentList[info.AgentId].Parameters.CurrentPauseId, m_AgentList[info.AgentId].CurrentWaitingId))
            {
                if (m_AgentList[info.AgentId].AgentStateList.Previous.Value != AgentStates.AgentLoggedOut)
                {
                    if (AgentStateChanged(m_AgentList[info.AgentId])) { }
                }
            }

            // The login event is reported whether or not the state changed.
            AgentEventChanged(m_AgentList[info.AgentId], AgentStates.AgentLoggedIn);

            // The login time is stored after the transition; the next AgentLogin measures its
            // duplicate window from this value.
            m_AgentList[info.AgentId].Parameters.LastLoginTimeUtc = info.UTCDateTime;
            m_AgentList[info.AgentId].Parameters.LastLoginTimeTimeZone = info.TimezoneOffset;

            // Each login opens a waiting period with an unspecified reason.
            if (m_AgentList[info.AgentId].AgentWaitingChange(AgentWaitingAction.StartWaitingNotSpecified, info.UTCDateTime, info.TimezoneOffset))
                AgentWaitingStateChanged(m_AgentList[info.AgentId]);

            MonitoringLog(string.Format("{0} : agent logged in [{1}]",
                info.AgentId,
                m_AgentList[info.AgentId].AgentStateList.Current.Value.ToString()), MonitoringLevel.Information);
        }

        /// <summary>
        /// Copies the latest softphone quality and network figures onto the agent. Unknown agents
        /// are skipped without a warning, unlike the other handlers.
        /// </summary>
        protected virtual void AgentSoftphoneNetworkInfo(AgentSoftphoneNetworkInfo info)
        {
            AgentDescription ad;
            if (m_AgentList.TryGetValue(info.AgentId, out ad))
            {
                ad.SoftphoneQualityLevel = info.SoftphoneQualityLevel;
                ad.SoftphoneAvgInputBitRate = info.SoftphoneAvgInputBitRate;
                ad.SoftphoneAvgOutputBitRate = info.SoftphoneAvgOutputBitRate;
                ad.SoftphoneAvgJitter = info.SoftphoneAvgJitter;
                ad.SoftphoneMaxJitter = info.SoftphoneMaxJitter;
                ad.SoftphoneAvgLoss = info.SoftphoneAvgLoss;
                ad.SoftphoneMaxLoss = info.SoftphoneMaxLoss;
            }
        }
   
        /// <summary>
        /// Marks media types available and recomputes the agent and waiting states.
        /// </summary>
        protected virtual void AgentReady(AgentReady info)
        {
            AgentDescription ad;
            if (m_AgentList.TryGetValue(info.AgentId, out ad))
            {

                if (ad.AgentStateList.Current.Value == AgentStates.AgentLoggedOut || ad.AgentStateList.Current.Value == AgentStates.AgentLoggedOutFailOver)
                {

                    // A ready event for a logged-out agent first runs a login built from this
                    // event. Fields not set here, such as roles, extension and IP address, reach
                    // AgentLogin with whatever a new AgentLogin holds and overwrite the stored
                    // values.
                    var info2 = new AgentLogin();
                    info2.AgentId = info.AgentId;
                    info2.EventId = info.EventId;
                    info2.ServerId = info.ServerId;
                    info2.SiteId = info.SiteId;
                    info2.TimezoneOffset = info.TimezoneOffset;
                    info2.UTCDateTime = info.UTCDateTime;
                    AgentLogin(info2);
                }
                
                ad.CurrentEventId = info.EventId;
                ad.Parameters.SiteId = info.SiteId;
                ad.Parameters.ServerId = info.ServerId;

                try
                {
                    // TeamId is a semicolon-separated list, so "a;b" becomes two teams and a null
                    // or blank value becomes an empty list. Split keeps empty pieces, so "a;"
                    // yields "a" and an empty entry.
                    if (info.TeamId == null || info.TeamId.Trim() == "")
                    {
                        ad.Parameters.Teams = new List<string>();
                    } else
                    {
                        ad.Parameters.Teams = new List<string>(info.TeamId.Split(';'));
                    }
                } catch
                {

                }
                // MediaType None means every media type. Otherwise each non-None flag set in Media
                // is handled, so with two flags set only those two entries change.
                if (info.Media == MediaType.None)
                {
                    foreach (var el in ad.ContactTypeState.Values) { el.Available = true; }
                }
                else
                {
                    foreach (MediaType mediaType in Enum.GetValues(typeof(MediaType)))
                    {
                        if ((info.Media & mediaType) == mediaType && mediaType != MediaType.None)
                        {
                            ad.ContactTypeState[mediaType].Available = true;
                        }
                    }
                }

                // CheckAgentState still sees the old pause id. The pause id and description are
                // cleared only when the state actually changes.
                if (m_AgentList[info.AgentId].AgentStateChange(CheckAgentState(ad), info.UTCDateTime, info.TimezoneOffset, ad.Parameters.CurrentPauseId, ad.CurrentWaitingId))
                {
                    AgentStateChanged(m_AgentList[info.AgentId]);
                    ad.Parameters.CurrentPauseId = "";
                    ad.Parameters.CurrentPauseDescription = "";
                }

                // The waiting state is recomputed independently of the agent state and can change
                // even when the agent state does not.
                if (m_AgentList[info.AgentId].AgentWaitingChange(CheckAgentWaitingState(ad), info.UTCDateTime, (info.TimezoneOffset)))
                    AgentWaitingStateChanged(m_AgentList[info.AgentId]);
            }
            else MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Warning);
        }

        /// <summary>
        /// Mirrors AgentReady but marks media unavailable. A logged-out agent is ignored instead of
        /// being logged in.
        /// </summary>
        protected virtual void AgentNotReady(AgentNotReady info)
        {
            AgentDescription ad;
            if (m_AgentList.TryGetValue(info.AgentId, out ad))
            {
                if(ad.AgentStateList.Current.Value == AgentStates.AgentLoggedOut || ad.AgentStateList.Current.Value == AgentStates.AgentLoggedOutFailOver)
                {
                    return;
                }

                ad.CurrentEventId = info.EventId;
                ad.Parameters.SiteId = info.SiteId;
                ad.Parameters.ServerId = info.ServerId;
               
                if (info.Media == MediaType.None)
                {
                    foreach (var el in ad.ContactTypeState.Values) { el.Available = false; }
                }
                else
                {
                    foreach (MediaType mediaType in Enum.GetValues(typeof(MediaType)))
                    {
                        if ((info.Media & mediaType) == mediaType && mediaType != MediaType.None)
                        {
                            ad.ContactTypeState[mediaType].Available = false;
                        }
                    }
                }

                // Only a real transition raises AgentStateChanged, and the waiting state is
                // checked afterwards on its own.
                if (m_AgentList[info.AgentId].AgentStateChange(CheckAgentState(ad), info.UTCDateTime, info.TimezoneOffset, ad.Parameters.CurrentPauseId, ad.CurrentWaitingId))
                {
                    if (AgentStateChanged(m_AgentList[info.AgentId])) { }
                }

                if (m_AgentList[info.AgentId].AgentWaitingChange(CheckAgentWaitingState(ad), info.UTCDateTime, info.TimezoneOffset))
                    AgentWaitingStateChanged(m_AgentList[info.AgentId]);
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Warning);
            }
        }

        /// <summary>
        /// Returns true only when the roles differ from the stored ones and the recomputed state
        /// changes as a result. Unchanged roles, logged-out agents and unknown agents all return
        /// false.
        /// </summary>
        protected virtual bool AgentClientRoles(AgentClientRoles info)
        {
            AgentDescription ad;
            if (m_AgentList.TryGetValue(info.AgentId, out ad))
            {
                if (ad.AgentStateList.Current.Value == AgentStates.AgentLoggedOut || ad.AgentStateList.Current.Value == AgentStates.AgentLoggedOutFailOver)
                {
                    return false;
                }
                // The stored roles are compared as a long against the numeric ClientRoles value,
                // and the value is cast back to UserRoles when it differs.
                if ((long)ad.Parameters.UserRoles != info.ClientRoles)
                {
                    ad.Parameters.UserRoles = (UserRoles)info.ClientRoles;
                    if (m_AgentList[info.AgentId].AgentStateChange(CheckAgentState(ad), info.UTCDateTime, info.TimezoneOffset, ad.Parameters.CurrentPauseId, ad.CurrentWaitingId))
                    {
                        AgentStateChanged(m_AgentList[info.AgentId]);
                        return true;
                    }
                }
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Warning);
            }
            return false;
        }

        /// <summary>
        /// Switches which contact is active for the agent. Every current contact first has its
        /// active time accumulated and its active mark cleared, then the named contact is set
        /// active from the event time.
        /// </summary>
        protected virtual void AgentActiveContact(AgentActiveContact info)
        {
            AgentDescription ad;
            if (m_AgentList.TryGetValue(info.AgentId, out ad))
            {
                if (ad.AgentStateList.Current.Value == AgentStates.AgentLoggedOut || ad.AgentStateList.Current.Value == AgentStates.AgentLoggedOutFailOver)
                {
                    return;
                }
                // ToList takes a snapshot of the contact values before the callbacks run over
                // them.
                ad.CurrentContacts.Values.ToList().ForEach(contact => ContactRemovedFromAgent(ad, contact, info.TimezoneOffset, info.UTCDateTime));
                ad.CurrentContacts.Values.ToList().ForEach(contact => contact.ClearActive());

                // An empty ContactId leaves the agent with no active contact.
                if (!string.IsNullOrEmpty(info.ContactId))
                {
                    ContactDescription contact = null;
                    if (m_ContactList.TryGetValue(info.ContactId, out contact) && contact != null)
                        contact.SetActive(info.AgentId, info.UTCDateTime);
                    else
                    {
                        MonitoringLog(string.Format("Agent [{0}] tried to set an unknown contact [{1}] as active.", info.ContactId, ad.Parameters.AgentId), MonitoringLevel.Warning);
                    }
                }
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Warning);
            }
        }

        /// <summary>
        /// Stores the pause reason id and derives a description for it, then recomputes the agent
        /// state with the new id.
        /// </summary>
        protected virtual void AgentSetPauseCodeId(AgentSetPauseCodeId info)
        {
            AgentDescription ad;
            if (m_AgentList.TryGetValue(info.AgentId, out ad))
            {
                if (ad.AgentStateList.Current.Value == AgentStates.AgentLoggedOut || ad.AgentStateList.Current.Value == AgentStates.AgentLoggedOutFailOver)
                {
                    return;
                }

                ad.CurrentEventId = info.EventId;
                ad.Parameters.SiteId = info.SiteId;
                ad.Parameters.ServerId = info.ServerId;

                ad.Parameters.CurrentPauseId = info.PauseReasonId;

                if (!string.IsNullOrEmpty(info.PauseReasonId))
                {
                    // Ids with the well-known prefix map to fixed descriptions, and any other
                    // prefixed id gets "Disconnected". Other ids are looked up in the admin
                    // configuration, and "Disconnected" is used when no pause is found there.
                    if (info.PauseReasonId.StartsWith(WellknownPauseIds.Prefix))
                    {
                        if (info.PauseReasonId.Equals(WellknownPauseIds.AutoReadyDelay))
                        {
                            ad.Parameters.CurrentPauseDescription = "Auto Ready Delay";
                        }
                        else if (info.PauseReasonId.Equals(WellknownPauseIds.Initial))
                        {
                            ad.Parameters.CurrentPauseDescription = "Session Started";
                        }
                        else if (info.PauseReasonId.Equals(WellknownPauseIds.Forced))
                        {
                            ad.Parameters.CurrentPauseDescription = "Account Pause";
                        }
                        else if (info.PauseReasonId.Equals(WellknownPauseIds.SystemPage))
                        {
                            ad.Parameters.CurrentPauseDescription = "Place On Hold";
                        }
                        else
                        {
                            ad.Parameters.CurrentPauseDescription = "Disconnected";
                        }
                    }
                    else
                    {
                        Admin.Pause pause = m_config_Admin.GetPause(info.PauseReasonId);
                        if (pause != null)
                            ad.Parameters.CurrentPauseDescription = pause.Description;
                        else
                            ad.Parameters.CurrentPauseDescription = "Disconnected";
                    }
                }
                else
                    ad.Parameters.CurrentPauseDescription = null;

                if (m_AgentList[info.AgentId].AgentStateChange(CheckAgentState(ad), info.UTCDateTime, info.TimezoneOffset, ad.Parameters.CurrentPauseId, ad.CurrentWaitingId))
                {
                    if (AgentStateChanged(m_AgentList[info.AgentId])) { }
                }
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Warning);
            }
        }

        /// <summary>
        /// Stores the waiting reason, using the reason id as both the id and the description. Only
        /// the agent state is recomputed here; the waiting state is not checked.
        /// </summary>
        protected virtual void AgentSetWaitingCodeId(AgentSetWaitingCodeId info)
        {
            AgentDescription ad;
            if (m_AgentList.TryGetValue(info.AgentId, out ad))
            {
                if (ad.AgentStateList.Current.Value == AgentStates.AgentLoggedOut || ad.AgentStateList.Current.Value == AgentStates.AgentLoggedOutFailOver)
                {
                    return;
                }

                ad.CurrentEventId = info.EventId;
                ad.Parameters.SiteId = info.SiteId;
                ad.Parameters.ServerId = info.ServerId;

                ad.CurrentWaitingId = info.ReasonId;
                ad.CurrentWaitingDescription = info.ReasonId;


                if (m_AgentList[info.AgentId].AgentStateChange(CheckAgentState(ad), info.UTCDateTime, info.TimezoneOffset, ad.Parameters.CurrentPauseId, ad.CurrentWaitingId))
                {
                    if (AgentStateChanged(m_AgentList[info.AgentId])) { }
                }
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Warning);
            }
        }

        /// <summary>
        /// Ends the session: cleans contacts, moves the agent to AgentLoggedOut, reports a
        /// disconnect, saves waiting records and deletes the agent.
        /// </summary>
        protected virtual void AgentLogout(AgentLogout info)
        {
            AgentDescription ad;
            if (m_AgentList.TryGetValue(info.AgentId, out ad))
            {
                MonitoringLog(string.Format("{0} : AgentLogout - history count {1}", info.AgentId, ad.AgentStateList.History.Count), MonitoringLevel.Verbose);

                // An agent already in a logged-out state is left untouched, so a repeated logout
                // does nothing.
                if (ad.AgentStateList.Current.Value == AgentStates.AgentLoggedOut || ad.AgentStateList.Current.Value == AgentStates.AgentLoggedOutFailOver)
                {
                    return;
                }

                CleanAgentContacts(ad, info.ServerId, info.SiteId, info.TimezoneOffset, info.UTCDateTime);

                ad.CurrentEventId = info.EventId;
                ad.Parameters.SiteId = info.SiteId;
                ad.Parameters.ServerId = info.ServerId;

                // The state is forced to AgentLoggedOut instead of being derived by
                // CheckAgentState.
                if (m_AgentList[info.AgentId].AgentStateChange(AgentStates.AgentLoggedOut, info.UTCDateTime, info.TimezoneOffset, m_AgentList[info.AgentId].Parameters.CurrentPauseId, m_AgentList[info.AgentId].CurrentWaitingId))
                {
                    if (AgentStateChanged(m_AgentList[info.AgentId])) { }
                }

                // The disconnect event is reported whether or not the state changed.
                AgentEventChanged(m_AgentList[info.AgentId], AgentStates.AgentDisconnected);

                // Real-time team info is removed only when the state before the last recorded
                // change was not a logged-out state.
                if (m_AgentList[info.AgentId].AgentStateList.Previous.Value != AgentStates.AgentLoggedOut &&
                    m_AgentList[info.AgentId].AgentStateList.Previous.Value != AgentStates.AgentLoggedOutFailOver)
                {
                    RemoveRealTimeTeamAgentInfo(m_AgentList[info.AgentId]);
                }

                // Waiting records are saved before DeleteAgent. The final log reads the local ad
                // reference, so it still works after the agent is removed.
                AgentWaitingSaveAll(ad, info);
                DeleteAgent(info.AgentId);

                MonitoringLog(string.Format("{0} : agent logged out now, history count {1}", info.AgentId, ad.AgentStateList.History.Count), MonitoringLevel.Verbose);
            }
            else
            {
                MonitoringLog(m_MessageList.Message(21200), MonitoringLevel.Warning);
            }
        }
        #endregion
    }
}
