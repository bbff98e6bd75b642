/*
 * Routes dispatcher notifications to the agent and supervisor HTTP sessions of the client
 * application. Cluster data changes and supervisor-targeted warnings are queued in m_SupEventsList
 * under its lock. SupervisionLoop, run on a controlled thread, drains that queue, keeps the
 * m_SupInfoCache snapshot of supervision data up to date, and fans each item out to the supervisor
 * sessions whose filter allows it. A supervisor is first sent the whole cached state (progress
 * level 1 to 2), then given a one-time check (level 2 to 3), and only then receives broadcast
 * warnings from OnWarning. The other handlers resolve one agent or contact session and push queue
 * counters, dial info, out-of-band text, forced pauses, chat spy messages or search-mode autodial
 * to it.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.AppServerSettings;
using ZalriRex.Tools;
using ZalriRex.Tools.Threading;
using ZalriRex;
using ZalriRex.Database;
using Belnolia.Client;
using System.IO.Compression;
using ZalriRex.ContextData;
using ZalriRex.Dispatcher;

using ZalriRex.Dispatcher.DB;



namespace Belnolia.Applications
{
    public partial class ClientApp : ClientBaseApplication, AgentExtensions.IAgentExtensionRegistrar
    {
        /// <summary>
        /// Loop for handling supervision events. Those events are coming from dispatcher supervision, are processed
        /// and then sent to all the supervisors.
        /// </summary>
        /// <param name="owner"></param>
        private void SupervisionLoop(ControlledThread owner)
        {
            // The loop runs as long as owner.Wait(100) returns true, so each pass is paced by that
            // wait and the thread leaves the loop once the wait reports false.
            while (owner.Wait(100))
            {
                // Any exception escaping a pass is logged at the bottom and the loop goes on with
                // the next pass, so one bad item cannot stop supervision.
                try
                {
                    // first, check if we have event to handle
                    List<SupervisionLoopItem> l_evtList = new List<SupervisionLoopItem>();
                    // The queue is copied and cleared under the same lock the producers use, so
                    // each queued item is handled exactly once and producers are blocked only for
                    // the copy.
                    lock (m_SupEventsList)
                    {
                        l_evtList.AddRange(m_SupEventsList);
                        m_SupEventsList.Clear();
                    }
                    // With nothing queued the pass stops here, so a supervisor waiting at progress
                    // level 1 is only initialised on a pass that also has at least one queued
                    // event.
                    if (l_evtList.Count == 0)
                        continue;

                    // then, get supervisors list to whom the events should be sent
                    List<IHttpSession> l_supList = new List<IHttpSession>();
                    // The identified sessions are copied to an array under lock so the dictionary
                    // is not held while events are built and added below.
                    IHttpSession[] l_IdentifiedSessions;
                    lock (m_IdentifiedSessions)
                    {
                        l_IdentifiedSessions = new IHttpSession[m_IdentifiedSessions.Count];
                        m_IdentifiedSessions.Values.CopyTo(l_IdentifiedSessions, 0);
                    }
                    foreach (var l_session in l_IdentifiedSessions)
                    {
                        // Each session has its own try, so a failing session is logged with the
                        // tag "SL 1" and the remaining sessions are still examined.
                        try
                        {
                            if (l_session != null && l_session.ContainsKey("agent") == true)
                            {
                                AgentStateMachine l_sm = l_session["agent"] as AgentStateMachine;
                                if (l_sm != null && l_sm.Valid == true)
                                {
                                    // Only sessions whose active role has the Supervisor bit set
                                    // become targets; other agents are skipped entirely.
                                    if ((l_sm.ActiveRole & ClientRoles.Supervisor) != ClientRoles.None)
                                    {
                                        // Every session added to l_supList here has LockEvents
                                        // called on it, and the final loop of the pass calls
                                        // ReleaseEvents on the same list, so all events a
                                        // supervisor receives in one pass are added between that
                                        // pair.
                                        l_supList.Add(l_session);
                                        l_session.LockEvents();
                                        {
                                            // Level 1 means the supervisor has not yet been sent
                                            // anything: the plugin list and every allowed entry of
                                            // the cache are replayed to it before the normal
                                            // events of this pass.
                                            if (l_sm.SupInfoProgressLevel == 1)
                                            {
                                                Monitoring.Log("Async supervision initializing sup " + l_sm.Account);

                                                int l_itemCount = 0;
                                                SupervisionInfo[] l_infos = null;
                                                // The cache values are copied under the cache lock
                                                // so the replay below works on a stable snapshot
                                                // while other code may still update the cache.
                                                lock (m_SupInfoCache)
                                                {
                                                    l_infos = new SupervisionInfo[m_SupInfoCache.Values.Count];
                                                    m_SupInfoCache.Values.CopyTo(l_infos, 0);
                                                }

                                                // Each plugin with the SupervisionQueues capability
                                                // is announced as an event whose source id is
                                                // "Plugin_" followed by the plugin id, carrying the
                                                // id, the description and the icon bytes as Base64.
                                                for (int i = 0; i < m_AdminAccess.Plugins.Length; i++)
                                                {
                                                    Plugin l_plugin = m_AdminAccess.Plugins[i];
                                                    if ((l_plugin.Capabilities & PluginCapabilities.SupervisionQueues) != PluginCapabilities.None)
                                                        l_session.AddEvent(new SupervisionEvent(
                                                            "Plugin_" + l_plugin.Id,
                                                            new string[] { l_plugin.Id, l_plugin.Description, Convert.ToBase64String(l_plugin.Icon) }));
                                                }

                                                for (int h = 0; h < l_infos.Length; h++)
                                                {
                                                    var l_sinfo = l_infos[h];
                                                    // Filtering is done twice: first for the whole
                                                    // source id, then for each data key, so a supervisor
                                                    // may see a source but only some of its data.
                                                    if (SupCheckFilter.IsAllowed(m_AdminAccess, l_sm, l_sinfo.Id) == true)
                                                    {
                                                        // Cache ids come from items whose source id has an
                                                        // underscore after at least one character, so this
                                                        // prefix is non-empty; for an id "X_7" it is "X".
                                                        string l_sourceType = l_sinfo.Id.Substring(0, l_sinfo.Id.IndexOf('_'));
                                                        // Parameters are sent only when the cache entry has
                                                        // them; each event sent is counted for the log line
                                                        // below.
                                                        if (l_sinfo.Parameters != null)
                                                        {
                                                            l_session.AddEvent(new SupervisionEvent(l_sinfo.Id, l_sinfo.Parameters));
                                                            l_itemCount++;
                                                        }
                                                        // Data is walked by index through its Keys and
                                                        // Values, sending one event per allowed key with
                                                        // that key's stored value.
                                                        for (int j = 0; j < l_sinfo.Data.Count; j++)
                                                        {
                                                            if (SupCheckFilter.IsAllowed(m_AdminAccess, l_sm, l_sinfo.Id, l_sinfo.Data.Keys[j]) == true)
                                                            {
                                                                l_session.AddEvent(new SupervisionEvent(l_sinfo.Id, l_sinfo.Data.Keys[j], l_sinfo.Data.Values[j]));
                                                                l_itemCount++;
                                                            }
                                                        }
                                                    }
                                                }

                                                // Moving to level 2 makes the next pass run the
                                                // second step instead of replaying the cache again.
                                                l_sm.SupInfoProgressLevel = 2;
                                                Monitoring.Log(string.Format("Async supervision initialized sup {0} with {1} events",
                                                    l_sm.Account ?? "", l_itemCount));
                                            }
                                            else if (l_sm.SupInfoProgressLevel == 2)
                                            {
                                                try
                                                {
                                                    // A value stored on the current AppDomain under a
                                                    // fixed key is read; when present it is treated as a
                                                    // DateTime limit.
                                                    object d = AppDomain.CurrentDomain.GetData("a28fc234-5071-43a0-a99c-e88e2b9f0b40");
                                                    if (d != null)
                                                    {
                                                        DateTime l_d = (DateTime)d;
                                                        // Days of the difference is a whole-day count that
                                                        // truncates, so a limit 9 days and 23 hours away
                                                        // gives 9 and triggers the warning; a limit already
                                                        // passed gives a negative count and also triggers
                                                        // it.
                                                        if (l_d.Subtract(DateTime.Now).Days < 10)
                                                            l_session.AddEvent(new AgentWarningEvent(WarningCodes.RenewLicense,
                                                                new string[] { "Please renew server license before {0}", l_d.ToString() }));
                                                    }
                                                }
                                                catch
                                                {
                                                }

                                                // Level 3 is set whether or not a warning was sent
                                                // or the check failed; OnWarning broadcasts only to
                                                // sessions above level 2, that is, after this step.
                                                l_sm.SupInfoProgressLevel = 3;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Monitoring.Log(e, "SL 1");
                        }
                    }

                    // Logs the number of queued items and supervisor sessions for this pass.
                    Monitoring.Log(string.Format("Async supervision processing {0} events for {1} sup", l_evtList.Count, l_supList.Count));
                    // The flag is true when events times supervisors exceeds 10000; 200 events for
                    // 60 supervisors gives 12000 and sets it, 100 for 100 gives exactly 10000 and
                    // leaves it false.
                    bool l_withParallel = ((l_evtList.Count * l_supList.Count) > 10000);

                    // for each events...
                    for (int ixEvt = 0; ixEvt < l_evtList.Count; ixEvt++)
                    {
                        try
                        {


                            // create the event to send and store SI data
                            SupervisionInfo l_sInfo = null;
                            SupervisionEvent l_evt = null;
                            // The cache is updated and the outgoing event built inside one lock,
                            // so a supervisor initialising on a later pass sees a cache consistent
                            // with what was already sent; an item with neither DataKey nor Data
                            // means the source is gone, so its cache entry is removed and an event
                            // carrying only the source id is sent.
                            lock (m_SupInfoCache)
                            {
                                // remove the event ?
                                if (l_evtList[ixEvt].DataKey == null && l_evtList[ixEvt].Data == null)
                                {
                                    // if sup info found for this item, remove it from the list
                                    m_SupInfoCache.Remove(l_evtList[ixEvt].SourceId);
                                    l_evt = new SupervisionEvent(l_evtList[ixEvt].SourceId);
                                }
                                else
                                {
                                    // first, check if SI data in cache ? create one if not
                                    if (m_SupInfoCache.TryGetValue(l_evtList[ixEvt].SourceId, out l_sInfo) == false)
                                    {
                                        // The first item seen for a source creates its cache
                                        // entry, whatever kind of item it is.
                                        l_sInfo = new SupervisionInfo(l_evtList[ixEvt].SourceId);
                                        m_SupInfoCache.Add(l_evtList[ixEvt].SourceId, l_sInfo);
                                    }

                                    // Store
                                    if (l_sInfo != null)
                                    {
                                        // A null DataKey marks parameters, which replace the
                                        // entry's whole Parameters array.
                                        if (l_evtList[ixEvt].DataKey == null)  // parameters ?
                                        {
                                            l_sInfo.Parameters = l_evtList[ixEvt].Data;
                                        }
                                        else   // data...
                                        {
                                            // @@Message items are not stored in the cache, so they
                                            // reach only the supervisors present in this pass and
                                            // are not replayed when a supervisor initialises
                                            // later.
                                            if (l_evtList[ixEvt].DataKey != "@@Message")
                                            {
                                                // An existing value for the key is removed before
                                                // adding, so the cache keeps only the latest value
                                                // per key.
                                                if (l_sInfo.Data.ContainsKey(l_evtList[ixEvt].DataKey))
                                                    l_sInfo.Data.Remove(l_evtList[ixEvt].DataKey);
                                                l_sInfo.Data.Add(l_evtList[ixEvt].DataKey, l_evtList[ixEvt].Data);
                                            }
                                        }
                                    }

                                    // Create SESS
                                    if (l_evtList[ixEvt].DataKey == null)   // parameters ?
                                    {
                                        // The event is built once here and copied for each
                                        // supervisor below.
                                        l_evt = new SupervisionEvent(l_evtList[ixEvt].SourceId, l_evtList[ixEvt].Data);
                                    }
                                    else  // data
                                    {
                                        l_evt = new SupervisionEvent(l_evtList[ixEvt].SourceId,
                                           l_evtList[ixEvt].DataKey, l_evtList[ixEvt].Data);
                                    }
                                }
                            }

                            // Finally, send to supers
                            foreach (var l_session in l_supList)
                            {
                                // Each supervisor send has its own try so one failing session does
                                // not stop delivery to the others.
                                try
                                {
                                    if (l_session != null && l_session.ContainsKey("agent") == true)
                                    {
                                        int ix = 0;
                                        AgentStateMachine l_sm = l_session["agent"] as AgentStateMachine;
                                        
                                        if (l_sm != null && l_sm.Valid == true)
                                        {
                                            
                                            // Parameter items and removal items both have a null
                                            // DataKey, so they are checked with the source-level
                                            // filter; data items are checked for the source and
                                            // the key.
                                            if (l_evtList[ixEvt].DataKey == null)   // parameters ?
                                            {
                                                if (SupCheckFilter.IsAllowed(m_AdminAccess, l_sm, l_evtList[ixEvt].SourceId) == true)
                                                {
                                                    // Each session receives its own copy made from the
                                                    // event built above, not the shared instance.
                                                    l_session.AddEvent(new SupervisionEvent(l_evt));
                                                    ix++;
                                                }
                                            }
                                            else   // data
                                            {
                                                if (SupCheckFilter.IsAllowed(m_AdminAccess, l_sm, l_evtList[ixEvt].SourceId,
                                                    l_evtList[ixEvt].DataKey) == true)
                                                {
                                                    l_session.AddEvent(new SupervisionEvent(l_evt));
                                                    ix++;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Monitoring.Log(e);
                                }
							}

                            // Special case for @@Production : send also a @@PeriodProduction event
                            if (l_evtList[ixEvt].DataKey != null)
                            {
                                // After a @@Production value has been sent, the cache entry is
                                // read again and StoreProductionData derives a period production
                                // value from it, which is queued as a new @@PeriodProduction item
                                // for this source.
                                if (l_evtList[ixEvt].DataKey.Equals("@@Production", StringComparison.OrdinalIgnoreCase) == true)
                                {
                                    l_sInfo = null;
                                    lock (m_SupInfoCache)
                                    {
                                        m_SupInfoCache.TryGetValue(l_evtList[ixEvt].SourceId, out l_sInfo);
                                    }
                                    if (l_sInfo != null)
                                    {
                                        bool l_dummy = false;
                                        var l_pp = l_sInfo.StoreProductionData(l_evtList[ixEvt].SourceId, l_evtList[ixEvt].Data, out l_dummy);
                                        // The appended item has DataKey "@@PeriodProduction", so
                                        // it does not match the @@Production test again and cannot
                                        // append further items.
                                        l_evtList.Add(new SupervisionLoopItem()
                                        {
                                            SourceId = l_evtList[ixEvt].SourceId,
                                            DataKey = "@@PeriodProduction",
                                            Data = l_pp
                                        });
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Monitoring.Log(e);
                        }
                    }

                    // process the events accumulated
                    foreach (var l_session in l_supList)
                    {
                        try
                        {
                            // A failure to release one session is ignored so the remaining
                            // sessions are still released.
                            l_session.ReleaseEvents();
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception e)
                {
                    Monitoring.Log(e);
                }
            }
        }

        /// <summary>
        /// Dispatches on the kind of dispatcher item: agent data updates that agent's own session,
        /// contact data updates the sessions showing that contact, and cluster data is queued for
        /// SupervisionLoop.
        /// </summary>
        private void OnDispatcherDataChanged(DispatcherItemTypes sourceItem, string sourceId, string dataKey, object dataValue)
        {
            if (sourceItem == DispatcherItemTypes.Agent)
            {
                // get agent HTTP session & state machine, if any
                IHttpSession l_session;
                AgentStateMachine l_sm;
                // IdentifyGenericEvent resolves the agent id to its HTTP session and state
                // machine; a null session means the agent has no session here and the change is
                // dropped.
                IdentifyGenericEvent(sourceId, out l_session, out l_sm);

                if (l_session != null)
                {
                    if (dataKey.Equals("@@AgentQueuesInfo", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        string l_data = dataValue as string;
                        // expect: priorityQNbr + "," + otherQsNbr (+ priorityQId + ":" + nb) + "," + nbCallbackDue 
                        int l_nbPriority = 0;
                        int l_nbOther = 0;
                        int l_specificCallbackDue = 0;
                        int l_totalCallbackDue = 0;
                        // The value is a comma list; for "3,Q1:2,Q2:1,5" the priority count is 3,
                        // entry 1 holds a colon so the other count stays 0, the middle entries add
                        // 2 + 1 = 3 specific callbacks due, and the last entry gives a total of 5.
                        int l_ixComma = l_data.IndexOf(',');
                        if (l_ixComma > 0)
                        {                            
                            string[] l_data2 = l_data.Split(new char[] { ',' });
                            // index 0 : priority Q
                            l_nbPriority = Convert.ToInt32(l_data2[0]);                                
                            // index 1 : priority Q callback due, precise number or total 
                            if ((l_data2.Length > 1) && (l_data2[1].IndexOf(':') < 0))
                            {
                                // For "4,7,2" entry 1 has no colon, so 7 is read as the
                                // other-queues count, no middle entry holds a colon so specific
                                // stays 0, and the total is 2.
                                l_nbOther = Convert.ToInt32(l_data2[1]);
                            }
                            // indexes 1 to N-2 : list of callbacks due, per queue
                            for (int ix = 1; ix < l_data2.Length - 1; ix++)
                            {
                                // Only entries of the form id:count add to the specific total;
                                // entries without a colon are skipped.
                                string[] l_data3 = l_data2[ix].Split(new char[] { ':' });
                                if (l_data3.Length > 1)
                                    l_specificCallbackDue = l_specificCallbackDue + Convert.ToInt32(l_data3[1]);                                    
                            }
                            // last index : total callback due
                            l_totalCallbackDue = Convert.ToInt32(l_data2[l_data2.Length - 1]);
                        }
                        else
                        {
                            // A value with no comma, such as "6", is only the priority count,
                            // leaving both callback counts at 0.
                            l_nbPriority = Convert.ToInt32(l_data);
                            l_specificCallbackDue = 0;
                        }
                        // The client receives priority count, specific callbacks due and total
                        // callbacks due, for example "3,3,5" for the first example above.
                        l_session.AddEvent(new AgentQueueStateEvent(
                            l_nbPriority.ToString() + "," +
                            l_specificCallbackDue.ToString() + "," +
                            l_totalCallbackDue.ToString()
                            ));

                        // Priority pickup is enabled only while at least one priority item waits.
                        EnableAction(l_session, CommandCodes.PriorityPickup, (l_nbPriority > 0));
                        EnableAction(l_session, CommandCodes.ContactPickup, true);  // always returns true because this action is global to all queues (call back or not)
                    }
                    else if (dataKey.Equals("@@AgentDialInfo", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        // The value must be a string array with at least four entries; each one is
                        // escaped with the JScript escape function, which encodes commas, so the
                        // comma-joined payload still splits into four parts on the client.
                        string[] l_data = dataValue as string[];
                        l_session.AddEvent(new AgentDialInfoEvent(
                            Microsoft.JScript.GlobalObject.escape(l_data[0]) + "," +
                            Microsoft.JScript.GlobalObject.escape(l_data[1]) + "," +
                            Microsoft.JScript.GlobalObject.escape(l_data[2]) + "," +
                            Microsoft.JScript.GlobalObject.escape(l_data[3])));
                    }
                    else if (dataKey.Equals("@@AgentConnectionTimeout", StringComparison.OrdinalIgnoreCase) == true)
                    {
                    }
                }
            }
            else if (sourceItem == DispatcherItemTypes.Contact)
            {
                if (dataKey.Equals("@@ContactListId") == true)
                {
                    // GetAssociatedSession returns every session attached to the contact, so each
                    // of them is updated in turn.
                    List<IHttpSession> l_sessions = ContactsList.GetAssociatedSession(sourceId);
                    if (l_sessions != null)   // session will be null if the contact is a sub external media contact no yet connected
                    {
                        foreach (var l_session in l_sessions)
                        {
                            AgentStateMachine l_sm = l_session["agent"] as AgentStateMachine;
                            if (l_sm != null)
                            {
                                ContactInfo l_ci = l_sm.Contacts.Find(sourceId);
                                // Contact data is re-read only when the stored list id differs
                                // from the new value, with a null stored id compared as an empty
                                // string; a non-string value never equals the stored string and so
                                // always triggers the re-read.
                                if ((l_ci != null) && (l_ci.ContactListId ?? string.Empty).Equals(dataValue) == false)
                                {
                                    ReadContactData(l_sm, l_ci, null);
                                    UpdateContactSystemData(l_sm, l_ci);
                                }
                                // Search-mode autodial happens at most once per contact:
                                // SearchModeAutoDialed is set before dialing, so a later
                                // @@ContactListId or @@Destination change for the same contact
                                // does not dial again.
                                if ((l_ci != null) && (l_ci.IsSearchMode == true) && (string.IsNullOrEmpty(l_ci.Destination) == false) && (l_ci.SearchModeAutoDialed == false))
                                {
                                    l_ci.SearchModeAutoDialed = true;
                                    string l_autoDial = null;
                                    int l_autoDialDelay = -1;
                                    bool l_autoDialDelayExtendable = false;
                                    // The delay starts at -1, meaning no timed autodial, and is
                                    // replaced by the outbound activity's setting when the
                                    // activity is found.
                                    OutboundActivity l_act = m_AdminAccess.GetOutboundActivity(l_ci.ActivityId);
                                    if (l_act != null)
                                    {
                                        l_autoDialDelay = l_act.AutoDialDelay;
                                        l_autoDialDelayExtendable = l_act.AutoDialDelayExtendable;
                                    }
                                    // A destination is picked for dialing when the agent has
                                    // preview autodial or the activity has a delay of zero or
                                    // more.
                                    if (l_sm.AutoDialPreview == true || l_autoDialDelay >= 0)
                                        l_autoDial = l_ci.Destination;

                                    // autodial delay mechanism similar to the one in JScript
                                    if (!string.IsNullOrEmpty(l_autoDial) && l_ci != null && l_sm.AutoDialPreview == true)
                                    {
                                        EnableActionIfChanged(l_session, CommandCodes.Extend, false, false);
                                        l_session.AddEvent(new AgentProgressEvent(CommandCodes.Extend.ToString(), string.Empty, -1, -1, "sec"));
                                        l_ci.ResetProgressStart();
                                        m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, l_sm.AgentID, "@@DoNewCall",
                                            new string[] { l_ci.Id, l_autoDial, null, null, null });
                                    }
                                    else if (l_autoDialDelay >= 0 && l_ci != null)
                                    {
                                        EnableActionIfChanged(l_session, CommandCodes.Extend, l_autoDialDelayExtendable);
                                        // The delay is in milliseconds and shown in whole seconds,
                                        // truncated, so 2500 ms displays as a 2 sec countdown
                                        // while DelayedAutoDial still receives the full 2500.
                                        l_session.AddEvent(new AgentProgressEvent(CommandCodes.Extend.ToString(), "Auto dial", 0, (int)(l_autoDialDelay / 1000.0), "sec"));
                                        l_ci.SetProgressStart("Auto dial", (int)(l_autoDialDelay / 1000.0), "sec", l_autoDialDelayExtendable);
                                        DelayedAutoDial(l_session, l_ci, l_autoDial, l_autoDialDelay);
                                    }
                                    else
                                    {
                                        // Without preview autodial or a delay, the Extend action
                                        // is disabled and any running progress display is cleared.
                                        EnableActionIfChanged(l_session, CommandCodes.Extend, false, false);
                                        l_session.AddEvent(new AgentProgressEvent(CommandCodes.Extend.ToString(), string.Empty, -1, -1, "sec"));
                                        l_ci.ResetProgressStart();
                                    } 
                                }
                            }
                        }
                    }
                }
                else if (dataKey.Equals("@@DialGroup") == true)
                {
                }
                else if (dataKey.Equals("@@Destination"))
                {
                    try
                    {
                        List<IHttpSession> l_sessions = ContactsList.GetAssociatedSession(sourceId);
                        if (l_sessions != null)   // session will be null if the contact is a sub external media contact no yet connected
                        {
                            foreach (var l_session in l_sessions)
                            {
                                AgentStateMachine l_sm = l_session["agent"] as AgentStateMachine;
                                if (l_sm != null)
                                {
                                    ContactInfo l_ci = l_sm.Contacts.Find(sourceId);
                                    if (l_ci != null)
                                    {
                                        // The new destination is stored on the contact first, so
                                        // the autodial below dials the value just received.
                                        l_ci.Destination = dataValue as string;
                                        // same autodial conditions as in the script
                                        if (!string.IsNullOrEmpty(l_ci.ContactListId) &&
                                            (!string.IsNullOrEmpty(l_ci.Destination)) &&
                                            (l_ci.IsSearchMode == true) && (l_ci.SearchModeAutoDialed == false))
                                        {
                                            l_ci.SearchModeAutoDialed = true;
                                            string l_autoDial = null;
                                            int l_autoDialDelay = -1;
                                            bool l_autoDialDelayExtendable = false;
                                            OutboundActivity l_act = m_AdminAccess.GetOutboundActivity(l_ci.ActivityId);
                                            if (l_act != null)
                                            {
                                                l_autoDialDelay = l_act.AutoDialDelay;
                                                l_autoDialDelayExtendable = l_act.AutoDialDelayExtendable;
                                            }
                                            if (l_sm.AutoDialPreview == true || l_autoDialDelay >= 0)
                                                l_autoDial = l_ci.Destination;

                                            // autodial delay mechanism similar to the one in JScript
                                            if (!string.IsNullOrEmpty(l_autoDial) && l_ci != null && l_sm.AutoDialPreview == true)
                                            {
                                                EnableActionIfChanged(l_session, CommandCodes.Extend, false, false);
                                                l_session.AddEvent(new AgentProgressEvent(CommandCodes.Extend.ToString(), string.Empty, -1, -1, "sec"));
                                                l_ci.ResetProgressStart();
                                                m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, l_sm.AgentID, "@@DoNewCall",
                                                    new string[] { l_ci.Id, l_autoDial, null, null, null });
                                            }
                                            else if (l_autoDialDelay >= 0 && l_ci != null)
                                            {
                                                EnableActionIfChanged(l_session, CommandCodes.Extend, l_autoDialDelayExtendable);
                                                l_session.AddEvent(new AgentProgressEvent(CommandCodes.Extend.ToString(), "Auto dial", 0, (int)(l_autoDialDelay / 1000.0), "sec"));
                                                l_ci.SetProgressStart("Auto dial", (int)(l_autoDialDelay / 1000.0), "sec", l_autoDialDelayExtendable);
                                                DelayedAutoDial(l_session, l_ci, l_autoDial, l_autoDialDelay);
                                            }
                                            else
                                            {
                                                EnableActionIfChanged(l_session, CommandCodes.Extend, false, false);
                                                l_session.AddEvent(new AgentProgressEvent(CommandCodes.Extend.ToString(), string.Empty, -1, -1, "sec"));
                                                l_ci.ResetProgressStart();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while handling the destination is logged with the full
                        // exception text and not rethrown to the dispatcher.
                        Monitoring.Log(ex.ToString(), "ClientApp");
                    }
                }
            }
            else if (sourceItem == DispatcherItemTypes.Cluster)
            {
                // Only source ids with an underscore after at least one character are queued;
                // "A_1" is queued while "A1" or "_1" are ignored.
                if (sourceId.IndexOf('_') > 0)
                {
                    // Items are added under the lock that SupervisionLoop takes when it swaps the
                    // queue out.
                    lock (m_SupEventsList)
                    {
                        // Active targeted callback counts are deliberately not forwarded to
                        // supervisors.
                        if (dataKey.Equals("@@ActiveTargetedCallbacks", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            // ignore this info
                        }
                        else if (dataKey.Equals("@@Parameters", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            // Parameters are queued with a null DataKey; if the value is not a
                            // string array, Data is null too and the loop reads the item as
                            // removal of the source.
                            m_SupEventsList.Add(new SupervisionLoopItem()
                            {
                                SourceId = sourceId,
                                DataKey = null,
                                Data = dataValue as string[]
                            });
                        }
                        else
                        {
                            // Any other key is queued as a data item; a value that is not a string
                            // array is queued with null Data under that key.
                            m_SupEventsList.Add(new SupervisionLoopItem()
                            {
                                SourceId = sourceId,
                                DataKey = dataKey,
                                Data = dataValue as string[]
                            });
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Picks one of three targets: with no service id the warning goes to the agent's own
        /// session, with a service and an agent it is queued for supervisors, and with a service
        /// but no agent it is broadcast to every fully initialised session.
        /// </summary>
        private void OnWarning(string serviceId, string agentId, string warningMessage, object[] warningParams)
        {
            if (serviceId == null)
            {
                //target agent
                IHttpSession l_session;
                AgentStateMachine l_sm;
                IdentifyGenericEvent(agentId, out l_session, out l_sm);

                if (l_session != null)
                {
                    // The message comes first and each parameter follows as a string, so "M {0}"
                    // with parameter 5 becomes ["M {0}", "5"].
                    l_session.AddEvent(new AgentWarningEvent(WarningCodes.Unknown,
                        warningParams.Select(o => o.ToString()).Prepend(warningMessage).ToArray()));
                }
            }
            else
            {
                if (agentId != null)
                {
                    string l_agentAccount = null;
                    try
                    {
                        // If the agent cannot be looked up, the account stays null and the message
                        // is still queued.
                        l_agentAccount = m_AdminAccess.GetAgent(agentId).Account;
                    }
                    catch
                    {
                    }
                    lock (m_SupEventsList)
                    {
                        // The source id is "Supervisors_" plus the agent id, so it passes the
                        // underscore rule used by the cache; for agent "a7", message "M" and
                        // parameter 1 the data is ["3", "0", account, "M", "1"].
                        m_SupEventsList.Add(new SupervisionLoopItem()
                        {
                            SourceId = MessageDestinations.Supervisors.ToString() + "_" + agentId,
                            DataKey = "@@Message",
                            Data = new string[] { 3.ToString(), 0.ToString(),
                                l_agentAccount, warningMessage }.Concat(
                                warningParams.Select(o => o.ToString())).ToArray()
                        });
                    }
                }
                else
                {
                    // The broadcast holds the session dictionary lock while adding events and
                    // skips sessions below level 3, so supervisors still being initialised do not
                    // receive it.
                    lock (m_IdentifiedSessions)
                    {
                        foreach (var l_session in m_IdentifiedSessions.Values)
                        {
                            if (l_session.ContainsKey("agent") == true
                                && l_session["agent"] is AgentStateMachine
                                && ((AgentStateMachine)l_session["agent"]).SupInfoProgressLevel > 2)
                            {
                                l_session.AddEvent(new AgentWarningEvent(WarningCodes.Unknown,
                                    warningParams.Select(o => o.ToString()).Prepend(warningMessage).ToArray()));
                            }
                        }
                    }
                }
            }
        }

        private void OnOOBInfo(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            // A plain string parameter is wrapped as ["", text], so the text is at index 1 in both
            // accepted forms.
            string[] l_dp = parameters as string[];
            if (l_dp == null && parameters is string)
            {
                l_dp = new string[] { "", (string)parameters };
            }
            if (itemType == DispatcherItemTypes.Agent)   // out-of-band info sent to an agent...
            {
                // Anything that is neither a string nor a string array with at least two entries
                // is ignored.
                if (l_dp != null && l_dp.Length > 1)
                {
                    // get agent HTTP session & state machine, if any
                    IHttpSession l_session;
                    AgentStateMachine l_sm;
                    IdentifyGenericEvent(itemId, out l_session, out l_sm);
                    if (l_session != null)
                    {
                        // Only the entry at index 1 is forwarded to the agent's session.
                        l_session.AddEvent(new AgentOOBInfoEvent(l_dp[1]));
                    }
                }
            }
        }

        private void OnForcePause(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            if (itemType == DispatcherItemTypes.Agent)
            {
                // The parameters must be an object array holding the message string and a boxed
                // int level; other shapes make the casts throw.
                object[] l_parms = (object[])parameters;
                string l_message = (string)l_parms[0];
                int l_level = (int)l_parms[1];

                // get agent HTTP session & state machine, if any
                IHttpSession l_session;
                AgentStateMachine l_sm;
                IdentifyGenericEvent(itemId, out l_session, out l_sm);

                if (l_session != null)
                {
                    // Events added during the pause are grouped between LockEvents and the
                    // ReleaseEvents in the finally block, so the session is released even if a
                    // step throws; the force-pause event itself is added whether or not a state
                    // machine was found.
                    l_session.LockEvents();
                    try
                    {
                        if (l_sm != null)
                        {
                            //L'agent se met en Pause forcée
                            bool l_wasVoice = false;
                            bool l_wasMail = false;
                            bool l_wasChat = false;
                            // Auto-ready is cleared for every medium so the agent does not become
                            // available again by itself except through the delayed auto-ready
                            // below.
                            l_sm.AutoReadyVoice = false;
                            l_sm.AutoReadyMail = false;
                            l_sm.AutoReadyChat = false;

                            List<AgentMediaAvailability> l_medias = new List<AgentMediaAvailability>();
                            // Each medium that was available is switched off and recorded, and the
                            // dispatcher is then told once with the whole list.
                            if (l_sm.AvailableVoice == true)
                            {
                                l_wasVoice = true;
                                l_sm.AvailableVoice = false;
                                l_medias.Add(new AgentMediaAvailability(MediaType.Voice, false, false, 2));
                            }
                            if (l_sm.AvailableChat == true)
                            {
                                l_wasChat = true;
                                l_sm.AvailableChat = false;
                                l_medias.Add(new AgentMediaAvailability(MediaType.Chat, false, false, 2));
                            }
                            if (l_sm.AvailableMail == true)
                            {
                                l_wasMail = true;
                                l_sm.AvailableMail = false;
                                l_medias.Add(new AgentMediaAvailability(MediaType.Email, false, false, 2));
                            }
                            m_Dispatcher.SetAgentAvailable(l_sm.AgentID, l_medias);

                            bool l_maxMediaReached;
                            // CanGetMoreVoice also reports whether the media maximum is reached,
                            // which further restricts the SearchMode action.
                            bool l_availableState = CanGetMoreVoice(l_sm, out l_maxMediaReached);

                            EnableAction(l_session, CommandCodes.WaitForCall, l_availableState, l_sm.AvailableVoice);
                            EnableAction(l_session, CommandCodes.WaitForMail, CanGetMoreMail(l_sm), l_sm.AvailableMail);
                            EnableAction(l_session, CommandCodes.WaitForChat, CanGetMoreChat(l_sm), l_sm.AvailableChat);
                            EnableAction(l_session, CommandCodes.SearchMode, l_availableState && !l_maxMediaReached);

                            // The pause is recorded with the well-known forced pause id only after
                            // the actions are updated, then SetAvailableState pushes the resulting
                            // state.
                            l_sm.Pause = true;
                            l_sm.PauseCodeId = ZalriRex.WellknownPauseIds.Forced;
                            SetAvailableState(l_session, l_sm);

                            // A delay of zero or more schedules auto-ready with the media that
                            // were available before the pause; a negative value leaves the agent
                            // paused.
                            if (l_sm.AutoReadyAfterForcePause >= 0)
                                DelayedAutoReady(l_session, l_sm.AutoReadyAfterForcePause, l_wasVoice, l_wasMail, l_wasChat);
                        }

                        // pass-through to client
                        l_session.AddEvent(new AgentForcePauseEvent(l_message, l_level));
                    }
                    finally
                    {
                        l_session.ReleaseEvents();
                    }
                }
            }
        }



        private void OnChatMessage(DispatcherItemTypes itemType, string itemId, string triggerId, object parameters)
        {
            if (itemType == DispatcherItemTypes.Contact)
            {
                string[] l_parms = parameters as string[];
                // The message needs at least five entries: entries 0 and 3 are parsed as integers,
                // entry 1 is a single member and entry 2 a comma-separated member list.
                if (l_parms != null && l_parms.Length >= 5)
                {
                    List<string> l_members = new List<string>();
                    if (!string.IsNullOrEmpty(l_parms[1]))
                    {
                        l_members.Add(l_parms[1]);
                    }
                    if (!string.IsNullOrEmpty(l_parms[2]))
                    {
                        // Members are gathered from both entries, so "a1" and "a2,a3" give the
                        // list a1, a2, a3.
                        l_members.AddRange(l_parms[2].Split(','));
                    }
                    lock (m_IdentifiedSessions)
                    {
                        foreach (var l_session in m_IdentifiedSessions.Values)
                        {
                            if (l_session.ContainsKey("agent"))
                            {
                                AgentStateMachine l_sm = l_session["agent"] as AgentStateMachine;
                                if (l_sm != null && !string.IsNullOrEmpty(l_sm.ChatSpyAgentId))
                                {
                                    // A session receives the message only when the agent it is
                                    // spying on is one of the members.
                                    if (l_members.Contains(l_sm.ChatSpyAgentId))
                                    {
                                        l_session.AddEvent(new ChatSpyMessageEvent(int.Parse(l_parms[0]), l_parms[1], l_parms[2], int.Parse(l_parms[3]), l_parms[4]));
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sets the active agent of a contact and disables the action "qualification" of the previous agent when a PBX
        /// conference is started by another agent (e.g. in a context of supervised call with conference) and the previous
        /// agent was active in this contact without being a conference member.
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="activeAgent"></param>
        private void SetActiveAgentAndCheckQualifActionState(string contactId, string activeAgent)
        {
            // The previous active agent is read before the new one is written, so it can be
            // compared afterwards.
            string oldAgent = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, contactId, "@@ActiveAgent") as string;
            m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, contactId, "@@ActiveAgent", activeAgent);
            // Nothing else happens when there was no previous agent or it is the same agent.
            if (oldAgent != null && !oldAgent.Equals(activeAgent))
            {
                IHttpSession l_session;
                AgentStateMachine l_sm;
                IdentifyGenericEvent(oldAgent, out l_session, out l_sm);
                if (l_session != null && l_sm != null)
                {
                    ContactInfo l_ci = l_sm.Contacts.Find(contactId);
                    // Qualification is disabled only when the previous agent's active contact is
                    // this one and that agent is not among the conference members.
                    if (l_ci != null && l_sm.ActiveContactId == l_ci.Id && !l_ci.ConferenceMembers.Contains(oldAgent))
                    {
                        EnableAction(l_session, CommandCodes.SetQualification, false);
                    }
                }
            }
        }

    }
}
