/*
 * Runs delayed agent actions on a timer and builds the contact-offer and contact-withdrawn
 * notifications sent to an agent's HTTP session. The auto-dial and post-wrapup-close flows each
 * pair a scheduling method, a cancel method and a timer handler. Each pair shares a flag on the
 * AgentStateMachine stored under session["agent"], plus a timer key made of the agent ID and a
 * suffix. The scheduler sets the flag and adds the entry, the cancel method clears the flag and
 * removes the entry, and the handler acts only if the flag is still set, clearing it first.
 * SendContactOffered reads positional contact data from the dispatcher, resolves script, context
 * and queue from admin data, copies changed values into the ContactInfo and sends only those
 * values in a query-string-style event.
 */
#region using directive
#region using directive
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Xml;
using System.Runtime.InteropServices;
using System.ComponentModel;

using ZalriRex;
using ZalriRex.Admin;
using ZalriRex.Admin.SearchCriterias;
using ZalriRex.ApplicationServer;
using ZalriRex.Dispatcher;
using ZalriRex.Server;
using ZalriRex.Tools.Collections;
using ZalriRex.ApplicationServer.API;
using ZalriRex.ApplicationServer.Diagnostics;

using Belnolia.Client;
using Belnolia.Client.Admin;
using Belnolia.Client.Media;

using Belnolia.Applications.AgentExtensions;

#endregion
#endregion

namespace Belnolia.Applications
{
    /// <summary>
    /// Client application object
    /// </summary>
    public partial class ClientApp : ClientBaseApplication, IAgentExtensionRegistrar
    {
        #region Delayed ready

        /// <summary>
        /// Timer callback for a forced auto-ready. The state must be an object[] holding session,
        /// login, logoff and workgroup in that order, or the casts below throw. It acts only if the
        /// agent's DelayedAutoReady flag is still set, so clearing that flag before the timer fires
        /// turns this call into a no-op.
        /// </summary>
        private void HandleForcedDelayedReady(object state)
        {
            object[] a = state as object[];

            var session = (IHttpSession)a[0];
            bool login = (bool)a[1];
            bool logoff = (bool)a[2];
            bool workgroup = (bool)a[3];

            // The session may outlive the agent's login, so both the null check and Valid are
            // needed before the machine is touched.
            var state2 = session["agent"] as AgentStateMachine;

            if (state2 != null && state2.Valid)
                if (state2.DelayedAutoReady)
                {
                    // The flag is cleared before SetReady so that a repeated firing for the same
                    // request does nothing.
                    state2.DelayedAutoReady = false;

                    // Only the well-known auto-ready-delay pause code is removed; any other pause
                    // code the agent carries is left as it is.
                    if (state2.PauseCodeId == ZalriRex.WellknownPauseIds.AutoReadyDelay)
                        state2.PauseCodeId = null;

                    // The three flags from the scheduled array are passed through unchanged.
                    SetReady(session, state2, login, logoff, workgroup);
                }
        }
        #endregion

        #region Delayed post-wrapup close

        /// <summary>
        /// Schedules HandleWrapupClose after the given delay under the key AgentID + "_WTC", so
        /// each agent has at most one pending wrapup close. While one is pending,
        /// DelayedWrapupClose is true and further calls are ignored, keeping the first call's
        /// contact, delay and options.
        /// </summary>
        private void WrapupClose(IHttpSession session, ContactInfo cInfo, bool forceTerminate, bool forceReady, int delay, PostWrapupOption options)
        {
            var state = session["agent"] as AgentStateMachine;

            if (state != null && state.Valid && !state.DelayedWrapupClose)
            {
                state.DelayedWrapupClose = true;
                // The order in this array (session, cInfo, forceTerminate, forceReady, options)
                // must match the indices read in HandleWrapupClose.
                AsyncExecutionTimer.Global.Add(state.AgentID + "_WTC", new object[] { session, cInfo, forceTerminate, forceReady, options }, delay, HandleWrapupClose);
            }
        }

        /// <summary>
        /// Cancels a pending wrapup close. Clearing the flag matters even if Remove finds nothing,
        /// because HandleWrapupClose checks the flag and returns without acting when it is false.
        /// </summary>
        private void WrapupCloseCancel(IHttpSession session)
        {
            var state = session["agent"] as AgentStateMachine;

            if (state != null && state.Valid && state.DelayedWrapupClose)
            {
                state.DelayedWrapupClose = false;
                AsyncExecutionTimer.Global.Remove(state.AgentID + "_WTC");
            }
        }

        /// <summary>
        /// Runs when the wrapup delay expires. If the contact is in wrapup extension, it is only
        /// marked handled. Otherwise it optionally terminates the contact, raises agent and
        /// supervisor alerts only if the contact still exists, and optionally forces the agent
        /// ready for voice. Each of these stages has its own try block, so a failure while alerting
        /// does not stop the forced ready.
        /// </summary>
        private void HandleWrapupClose(object state)
        {
            var session = (IHttpSession)(state as object[])[0];

            var cInfo = (ContactInfo)(state as object[])[1];
            bool forceTerminate = (bool)(state as object[])[2];
            bool forceReady = (bool)(state as object[])[3];
            PostWrapupOption options = (PostWrapupOption)(state as object[])[4];

            var state2 = session["agent"] as AgentStateMachine;

            // A cancel between scheduling and firing clears the flag, so the expired timer then
            // has no effect.
            if (state2 != null && state2.Valid && state2.DelayedWrapupClose)
            {
                state2.DelayedWrapupClose = false;

                // Common prefix for every monitoring entry of this expiry, naming the agent and
                // contact.
                string monLogProlog = "WrapupTimeExpired A:" + state2.AgentID + " C:" + cInfo.Id;

                // If the contact was already closed and removed from the agent, nothing is done.
                if (state2.Contacts.Contains(cInfo))
                {
                    // A contact in extension mode is left open; it is only flagged as handled, and
                    // no termination, alert or forced ready happens.
                    if (cInfo.WrapupExtension)
                    {
                        BaseApplication.Monitoring.Log("Contact is in extension mode", monLogProlog, MonitoringLevel.Informational);
                        cInfo.WrapupHandled = true;
                    }
                    else
                    {
                        if (forceTerminate)
                        {
                            BaseApplication.Monitoring.Log("Requesting contact termination", monLogProlog, MonitoringLevel.Informational);
                            // Termination is requested synchronously through the normal terminate
                            // action path, with the contact ID as the only argument. The
                            // membership check after it only logs whether removal took effect.
                            ProcessActionTerminateContact(null, session, state2, null, new string[] { cInfo.Id });

                            if (state2.Contacts.Contains(cInfo))
                            {
                                BaseApplication.Monitoring.Log("Contact could not be terminated", monLogProlog, MonitoringLevel.Informational);
                            }
                        }

                        try
                        {
                            // Alerts are raised only while the contact still belongs to the agent,
                            // so a successful forced termination suppresses both alerts.
                            if (state2.Contacts.Contains(cInfo))
                            {
                                // Options is a flag set. AlertAgent and AlertSupervisor can both
                                // be set and are checked independently.
                                if ((options & PostWrapupOption.AlertAgent) != 0)
                                {
                                    session.AddEvent(new AgentWarningEvent(WarningCodes.WrapupElapsed, new string[] { "Wrapup duration elapsed" }));
                                }
                                if ((options & PostWrapupOption.AlertSupervisor) != 0)
                                {
                                    // Send warning to all supervisors of the team
                                    lock (m_SupEventsList)
                                    {
                                        // The item's SourceId combines the Supervisors destination
                                        // name with the agent ID; the data array carries the agent
                                        // account and the message text.
                                        m_SupEventsList.Add(new SupervisionLoopItem
                                        {
                                            SourceId = MessageDestinations.Supervisors.ToString() + "_" + state2.AgentID,
                                            DataKey = "@@Message",
                                            Data = new string[]
                                        {
                                            "3",
                                            "0",
                                            state2.Account,
                                            "Wrapup duration elapsed"
                                        }
                                        });
                                    }
                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            BaseApplication.Monitoring.Log(exp);
                        }

                        try
                        {
                            // The forced ready runs even when the contact was terminated above.
                            // Only voice contacts (Media 'V') are handled, and every other media
                            // falls through the switch without action.
                            if (forceReady)
                            {
                                switch (cInfo.Media)
                                {
                                    case 'V':
                                        // Only the boolean result decides whether the agent can be
                                        // set ready; when it is false, the agent's state is left
                                        // unchanged and only a log entry is written.
                                        var can = CanGetMoreVoice(state2, out bool mustSingle, true);
                                        if (can)
                                        {
                                            BaseApplication.Monitoring.Log("Setting agent ready for voice", monLogProlog, MonitoringLevel.Informational);
                                            SetReady(session, state2, false);
                                            // WrapupHandled is set only when ready was actually
                                            // applied.
                                            cInfo.WrapupHandled = true;
                                        }
                                        else
                                        {
                                            BaseApplication.Monitoring.Log("Cannot force agent ready", monLogProlog, MonitoringLevel.Informational);
                                        }
                                        break;
                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            BaseApplication.Monitoring.Log(exp);
                        }

                    }
                }
            }
        }
        #endregion

        #region Delayed auto-dial

        /// <summary>
        /// Schedules HandleDelayedDial under the key AgentID + "_ADV". The DelayedAutoDial flag
        /// allows only one pending auto-dial per agent, so a second call while one is pending is
        /// ignored.
        /// </summary>
        private void DelayedAutoDial(IHttpSession session, ContactInfo cInfo, string autoDialDestination, int delay)
        {
            var state = session["agent"] as AgentStateMachine;

            if (state != null && state.Valid && !state.DelayedAutoDial)
            {
                state.DelayedAutoDial = true;

                // Array order (session, cInfo, destination) must match the indices read in
                // HandleDelayedDial; cInfo may be null.
                AsyncExecutionTimer.Global.Add(state.AgentID + "_ADV", new object[] { session, cInfo, autoDialDestination }, delay, HandleDelayedDial);
            }
        }

        /// <summary>
        /// Cancels a pending auto-dial. The flag is cleared first, so a handler that has not yet
        /// reached its flag check returns without dialling.
        /// </summary>
        private void DelayedAutoDialCancel(IHttpSession session)
        {
            var state = session["agent"] as AgentStateMachine;

            if (state != null && state.Valid && state.DelayedAutoDial)
            {
                state.DelayedAutoDial = false;

                //Try do avoid timer not stopped (because we are currently in the DoNewCall execution) !
                var cb = AsyncExecutionTimer.Global.Remove(state.AgentID + "_ADV");

                // A null result means the entry was not found, for example while the callback is
                // running. The method waits 50 ms and tries the removal once more; it does nothing
                // further if that also returns null.
                if (cb == null)
                {
                    Thread.Sleep(50);
                    cb = AsyncExecutionTimer.Global.Remove(state.AgentID + "_ADV");
                }


            }
        }

        private void HandleDelayedDial(object state)
        {
            var session = (IHttpSession)(state as object[])[0];

            var cInfo = (ContactInfo)(state as object[])[1];
            string autoDialDestination = (string)(state as object[])[2];

            var state2 = session["agent"] as AgentStateMachine;

            // As with the other handlers, a cleared flag means the dial was cancelled and nothing
            // happens.
            if (state2 != null && state2.Valid && state2.DelayedAutoDial)
            {
                state2.DelayedAutoDial = false;

                // Extend is disabled before the call is placed, so the agent can no longer extend
                // once dialling starts.
                EnableActionIfChanged(session, CommandCodes.Extend, false, false);
                session.AddEvent(new AgentProgressEvent(CommandCodes.Extend.ToString(), string.Empty, -1, -1, "sec"));

                // cInfo may be null. The trigger below then passes a null contact id.
                if (cInfo != null)
                    cInfo.ResetProgressStart();

                // The five-element argument array is contact ID, destination and three nulls.
                m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, state2.AgentID, "@@DoNewCall", new string[] { cInfo != null ? cInfo.Id : null, autoDialDestination, null, null, null });
            }
        }
        #endregion
        #region Contact (re)offer

        /// <summary>
        /// Sends a ContactWithdrawnEvent carrying "Id=&lt;offered contact id&gt;" to the session,
        /// if one is given, then always clears OfferedContact. Any exception while building or
        /// sending is swallowed, so a null OfferedContact just means no event is sent while the
        /// reset still happens.
        /// </summary>
        private void SendContactWithdrawn(AgentStateMachine state, IHttpSession sessionToNotify)
        {
            StringBuilder sb = null;

            if (sessionToNotify != null)
            {
                try
                {
                    sb = new StringBuilder();
                    sb.Append("Id=").Append(state.OfferedContact.Id);

                    sessionToNotify.AddEvent(new ContactWithdrawnEvent(sb.ToString()));
                }
                catch
                {
                    /* ignored */
                }
            }

            state.OfferedContact = null;
        }
        /// <summary>
        /// Build object to retrieve simplified informations about a contact
        /// </summary>
        /// <remarks>
        /// Object containing : origin, destination, customer, direction, context, script, contentlink, queue.
        /// </remarks>
        /// <param name="state"></param>
        /// <param name="contactInfo"></param>
        /// <param name="sessionToNotify"></param>
        private void SendContactOffered(AgentStateMachine state, ContactInfo contactInfo, IHttpSession sessionToNotify)
        {
            // The returned array is positional: indices 0 to 17 must follow the order of
            // ContactDataKeys. When the dispatcher returns null, the method does nothing at all,
            // OfferedContact included.
            object[] v = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, contactInfo.Id, ContactDataKeys);

            if (v != null)
            {
                string origin = v[0] as string;
                string destination = v[1] as string;
                string uui = v[2] as string;
                string activityId = v[3] as string;
                string queueId = v[4] as string;
                string direction = v[5] as string;
                string customer = v[6] as string;
                string contentLink = v[7] as string;
                string contactListId = v[8] as string;
                int contentType = 0;

                // If element 9 is missing, is not a string or is not numeric, contentType stays 0,
                // because TryParse writes 0 on failure.
                if (v[9] != null)
                    int.TryParse(v[9] as string, out contentType);

                string customerDesc = v[10] as string;
                string contactType = v[11] as string;
                string preproDestination = v[12] as string;
                string contactLang = v[13] as string;

                string ContentHandler = v[14] as string;
                string ScriptParams = v[15] as string;
                int AgentConnectionTimeout = 0;

                try
                {
                    // Any failure of this cast, such as a null or non-int value, leaves the
                    // timeout at 0.
                    AgentConnectionTimeout = (int)v[16];
                }
                catch
                { }

                string contactScript = v[17] as string;

                string context = null;

                string campaignId = string.Empty;

                // A non-empty preprocessed destination replaces the raw destination for everything
                // below.
                if (!string.IsNullOrEmpty(preproDestination))
                    destination = preproDestination;

                StringBuilder sb = null;

                // SIP URIs are reduced to their user part. For example, "sip:1234@host;tag=x"
                // becomes "1234@host;tag=x" after the prefix is removed, '@' is found at index 4,
                // and the result is "1234". A null origin becomes empty.
                if (origin != null)
                {
                    if (origin.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
                    {
                        origin = origin.Substring(4);

                        int p = origin.IndexOfAny(new char[] { ';', '@' });

                        if (p >= 0)
                            origin = origin.Substring(0, p);
                    }
                }
                else
                {
                    origin = string.Empty;
                }

                // Destination gets the same SIP reduction and the same null-to-empty rule as
                // origin.
                if (destination != null)
                {
                    if (destination.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
                    {
                        destination = destination.Substring(4);

                        int p = destination.IndexOfAny(new char[] { ';', '@' });

                        if (p >= 0)
                            destination = destination.Substring(0, p);
                    }
                }
                else
                {
                    destination = string.Empty;
                }

                IActivity activity = null;

                // A null activity ID becomes empty, so a contact without an activity later gets an
                // empty ActivityId rather than keeping an older one.
                if (activityId != null)
                {
                    activity = m_AdminAccess.GetActivity(activityId);
                }
                else
                {
                    activityId = string.Empty;
                }

                if (activity != null)
                {
                    // A script supplied with the contact takes priority; the activity's script is
                    // used only when the contact has none.
                    if (string.IsNullOrEmpty(contactScript))
                    {
                        contactScript = activity.Script;
                    }

                    // Script parameters are derived only if the contact did not supply its own.
                    if (string.IsNullOrEmpty(ScriptParams))
                    {                    
                        // With this editor setting, parameters are expanded into the script's
                        // "{13}" slot rather than sent separately, so ScriptParams ends up null.
                        if (activity.PredefinedScript != null && activity.PredefinedScript.EditorParams == "ScriptParamsEvalRequired")
                        {
                            List<string> li = new List<string>();

                            if (activity.ScriptParams != null)
                            {
                                // Entries are separated by '|'. An entry of exactly two ';' parts
                                // names a preprocessor and a URL-escaped value. The value replaces
                                // "{13}" in the preprocessor's Resource, or "|{13}" is removed
                                // when the value is empty. Other non-empty entries are unescaped
                                // and kept as they are, and an unknown preprocessor drops its
                                // entry. For example, "P1;a%20b|x" with Resource "r|{13}" yields
                                // "r|a b" and "x".
                                string[] scss = activity.ScriptParams.Split(new char[] { '|' });

                                foreach (string sc in scss)
                                {
                                    string[] sscs = sc.Split(new char[] { ';' });

                                    if (sscs.Length == 2)
                                    {
                                        Preprocessor pre = m_AdminAccess.GetPreprocessor(sscs[0]);

                                        if (pre != null)
                                        {
                                            if (!string.IsNullOrEmpty(sscs[1]))
                                                li.Add(pre.Resource.Replace("{13}", Uri.UnescapeDataString(sscs[1])));
                                            else
                                                li.Add(pre.Resource.Replace("|{13}", string.Empty));
                                        }
                                    }
                                    else if (!string.IsNullOrEmpty(sc))
                                        li.Add(Uri.UnescapeDataString(sc));
                                }
                            }

                            ScriptParams = null;

                            // The collected pieces are joined with '|' into the script's "{13}".
                            // With none, "|{13}" is removed from the script.
                            if (li.Count > 0)
                                contactScript = contactScript.Replace("{13}", string.Join("|", li));
                            else
                                contactScript = contactScript.Replace("|{13}", string.Empty);
                        }
                        else
                        {
                            // Without evaluation, the activity's raw parameter string is sent as
                            // ScriptParams.
                            ScriptParams = activity.ScriptParams;
                        }
                    }
                }
                else
                {
                    // With no activity, the manual-calls script always replaces any script carried
                    // by the contact. Its parameters follow the same expansion rules as above, and
                    // errors are written to the trace instead of propagating.
                    contactScript = m_AdminAccess.ManualCallsScript;

                    try
                    {
                        if (string.IsNullOrEmpty(ScriptParams))
                        {
                            var prs = m_AdminAccess.ManualCallsPredefindedScript;
                            if (prs != null && prs.EditorParams == "ScriptParamsEvalRequired")
                            {
                                List<string> li = new List<string>();

                                if (m_AdminAccess.ManualCallsScriptParams != null)
                                {
                                    string[] scss = m_AdminAccess.ManualCallsScriptParams.Split(new char[] { '|' });

                                    foreach (string sc in scss)
                                    {
                                        string[] sscs = sc.Split(new char[] { ';' });

                                        if (sscs.Length == 2)
                                        {
                                            Preprocessor pre = m_AdminAccess.GetPreprocessor(sscs[0]);

                                            if (pre != null)
                                            {
                                                if (!string.IsNullOrEmpty(sscs[1]))
                                                    li.Add(pre.Resource.Replace("{13}", Uri.UnescapeDataString(sscs[1])));
                                                else
                                                    li.Add(pre.Resource.Replace("|{13}", string.Empty));
                                            }
                                        }
                                        else if (!string.IsNullOrEmpty(sc))
                                            li.Add(Uri.UnescapeDataString(sc));
                                    }
                                }

                                ScriptParams = null;

                                if (li.Count > 0)
                                    contactScript = contactScript.Replace("{13}", string.Join("|", li));
                                else
                                    contactScript = contactScript.Replace("|{13}", string.Empty);
                            }
                            else
                            {
                                ScriptParams = m_AdminAccess.ManualCallsScriptParams;
                            }
                        }
                    }
                    catch(Exception e)
                    { System.Diagnostics.Trace.WriteLine(e.ToString()); }
                }
                // When the script holds "{{" markers, {{host}}, {{authority}}, {{path}} and
                // {{scheme}} are filled from the agent's initial URI; without an initial URI they
                // stay as written.
                if (contactScript != null)
			    {
                   if(state.InitialUri != null && contactScript.IndexOf("{{")>=0 )
                       contactScript = contactScript.Replace("{{host}}", state.InitialUri.DnsSafeHost).Replace("{{authority}}", state.InitialUri.Authority).Replace("{{path}}", state.InitialUri.AbsolutePath).Replace("{{scheme}}", state.InitialUri.Scheme);
                 }

                if (activity != null)
                {
                    // Context is the activity description, or the campaign description when a
                    // "contextIsCampaign" setting is present at all, whatever its value.
                    context = (base.Settings["contextIsCampaign"] == null) ? activity.Description : m_AdminAccess.GetCampaign(activity.CampaignId).Description;
                    campaignId = activity.CampaignId;
                    // For V2 agents, history playback is allowed when the activity's playback
                    // level is above zero. Manual qualification is disabled when the activity asks
                    // for it or has no qualification. Errors here are ignored.
                    if (state.IsV2) {
                        try {
                            contactInfo.AllowShowHistory = activity.RecordingPlaybackLevel > 0;
                            contactInfo.DisableManualQualification = activity.DisableManualQualification > 0 || activity.Qualification == null;
                        } catch {}
                    }

                    if (contactScript != null) {
                        // "{#name}" placeholders are filled from the context data XML of the
                        // activity's campaign. The lookup uses the contact list ID when one was
                        // provided; otherwise it uses the customer ID under the "_" + Customer
                        // field name. Without a usable ID, a warning is logged and the script is
                        // left unchanged.
                        if (contactScript.IndexOf("{#") >= 0) {
                            try {
                                XmlDocument xmlContent = null;
                                if (ContextData != null) {
                                    if (contactListId == null) {
                                        if (!string.IsNullOrEmpty(customer))
                                            xmlContent = ContextData.GetContextData(m_AdminAccess.GetCampaign(activity.CampaignId), "_" + FieldMeanings.Customer.ToString(), customer, 0);
                                        else
                                            BaseApplication.Monitoring.Log("ContextData accessor cannot resolve script URL without any ID", MonitoringLevel.Warning);
                                    } else {
                                        if (!string.IsNullOrEmpty(contactListId))
                                            xmlContent = ContextData.GetContextData(m_AdminAccess.GetCampaign(activity.CampaignId), null, contactListId, 0);
                                        else
                                            BaseApplication.Monitoring.Log("ContextData accessor cannot resolve script URL without a valid ID", MonitoringLevel.Warning);
                                    }
                                    if (xmlContent != null) {
                                        if (xmlContent.SelectSingleNode("contextdata/campaigndata") != null) {
                                            StringBuilder sb2 = new StringBuilder(250);
                                            int hack = 0;
                                            int idx1;
                                            // The script is copied piece by piece, and each
                                            // "{#name}" is replaced by the URL-escaped text of
                                            // contextdata/campaigndata/name. For example, "a{#x}b"
                                            // with x = "1 2" becomes "a1%202b". A missing element
                                            // throws inside the inner try, so its placeholder is
                                            // dropped with nothing in its place.
                                            while ((idx1 = contactScript.IndexOf("{#", hack)) >= 0) {
                                                sb2.Append(contactScript.Substring(hack, idx1 - hack));
                                                hack = contactScript.IndexOf('}', idx1);
                                                if (hack < 0) {
                                                    // syntax error !
                                                    break;
                                                }
                                                string elementName = contactScript.Substring(idx1 + 2, hack - (idx1 + 2)).Trim();
                                                try {
                                                    sb2.Append(Uri.EscapeDataString(xmlContent.SelectSingleNode("contextdata/campaigndata/" + elementName).InnerText));
                                                } catch {
                                                }
                                                hack++;
                                            }
                                            sb2.Append(contactScript.Substring(hack));
                                            contactScript = sb2.ToString();
                                        } else {
                                            BaseApplication.Monitoring.Log("ContextData accessor got invalid data result", MonitoringLevel.Warning);
                                        }
                                    }
                                } else {
                                    BaseApplication.Monitoring.Log("No ContextData accessor available to resolve script URL", MonitoringLevel.MajorWarning);
                                }
                            } catch (Exception e) {
                                BaseApplication.Monitoring.Log(e);
                            }
                        }
                    }
                } else {
                    // Without an activity, the context is the origin for outbound ("O") contacts
                    // and the destination otherwise, and manual qualification is always disabled.
                    context = direction.Equals("O", StringComparison.OrdinalIgnoreCase) ? origin : destination;
                    contactInfo.DisableManualQualification = true;
                }

                Queue queue = null;

                if (queueId != null) {
                    queue = m_AdminAccess.GetQueue(queueId);
                } else {
                    queueId = string.Empty;
                }

                // The queue's description replaces its ID in what is stored and sent; an unknown
                // queue ID is kept as it is.
                if (queue != null) {
                    queueId = queue.Description;
                }
                // The event text is built only when a session is to be notified, but the
                // ContactInfo fields below are updated either way.
                if (sessionToNotify != null)
                {
                    sb = new StringBuilder();
                    // Id and Media are always sent. Every later field is appended only when it
                    // differs from the stored value and the new value is non-null, so a re-offer
                    // carries just the changes. Values are encoded with the JScript escape
                    // function.
                    sb.Append("Id=").Append(contactInfo.Id).Append("&Media=").Append(contactInfo.Media);
                }

                if (contactInfo.CustomerId != customer && customer != null)
                {
                    contactInfo.CustomerId = customer;
                    if (sb != null)
                    {
                        sb.Append("&Customer=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.CustomerId));
                    }
                }

                if (contactInfo.CustomerDescription != customerDesc && customerDesc != null)
                {
                    contactInfo.CustomerDescription = customerDesc;
                    if (sb != null)
                    {
                        sb.Append("&CustomerDescription=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.CustomerDescription));
                    }
                }
                if (contactInfo.ContactType != contactType && contactType != null)
                {
                    contactInfo.ContactType = contactType;
                    if (sb != null)
                    {
                        sb.Append("&ContactType=").Append(contactInfo.ContactType);
                    }
                }
                if (contactInfo.Origin != origin && origin != null)
                {
                    contactInfo.Origin = origin;
                    if (sb != null)
                    {
                        sb.Append("&From=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.Origin));
                    }
                }
                if (contactInfo.Destination != destination && destination != null)
                {
                    contactInfo.Destination = destination;
                    if (sb != null)
                    {
                        sb.Append("&To=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.Destination));
                    }
                }
                if (contactInfo.UUI != uui && uui != null)
                {
                    contactInfo.UUI = uui;
                    if (sb != null)
                    {
                        sb.Append("&UUI=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.UUI));
                    }
                }
                if (contactInfo.Language != contactLang && contactLang != null)
                {
                    contactInfo.Language = contactLang;
                    if (sb != null)
                    {
                        sb.Append("&Language=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.Language));
                    }
                }
                if (contactInfo.Queue != queueId && queueId != null)
                {
                    contactInfo.Queue = queueId;
                    if (sb != null)
                    {
                        sb.Append("&Queue=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.Queue));
                    }
                }
                if (contactInfo.Direction != direction && direction != null)
                {
                    contactInfo.Direction = direction;
                    if (sb != null)
                    {
                        sb.Append("&Direction=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.Direction));
                    }
                }
                if (contactInfo.Context != context && context != null)
                {
                    contactInfo.Context = context;
                    if (sb != null)
                    {
                        sb.Append("&Context=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.Context));
                    }
                }
                if (contactInfo.CampaignId != campaignId && campaignId != null)
                {
                    contactInfo.CampaignId = campaignId;
                    if (sb != null)
                    {
                        // Campaign and activity IDs are sent with a ".1" suffix added; the stored
                        // IDs have no suffix.
                        sb.Append("&Campaign=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.CampaignId + "." + "1"));
                    }
                }
                if (contactInfo.ActivityId != activityId && activityId != null)
                {
                    contactInfo.ActivityId = activityId;
                    if (sb != null)
                    {
                        sb.Append("&Activity=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.ActivityId + "." + "1"));
                    }
                }
                if (contactInfo.Script != contactScript && contactScript != null)
                {
                    contactInfo.Script = contactScript;
                    if (sb != null)
                    {
                        sb.Append("&Script=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.Script));
                    }
                }
                if (contactInfo.ContentLink != contentLink && contentLink != null)
                {
                    contactInfo.ContentLink = contentLink;

                    if (sb != null)
                    {
                        sb.Append("&ContentLink=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.ContentLink));
                    }
                }
                if (contactInfo.ContentHandler != ContentHandler && ContentHandler != null)
                {
                    contactInfo.ContentHandler = ContentHandler;
                    if (sb != null)
                    {
                        sb.Append("&ContentHandler=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.ContentHandler));
                    }
                }

                // ShowAlertingDialog and a non-negative AutoAnswerDelay are sent on every offer,
                // without comparison against earlier values.
                if (contactInfo.ShowAlertingDialog != null) {
                    if (sb != null) {
                        sb.Append("&ShowAlertingDialog=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.ShowAlertingDialog.Value.ToString()));
                    }
                }
                if (contactInfo.AutoAnswerDelay >= 0) {
                    if (sb != null) {
                        sb.Append("&AutoAnswerDelay=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.AutoAnswerDelay.ToString()));
                    }
                }
                // This comparison has no null guard, so a change back to 0, for example when
                // element 16 was missing, is also stored and sent.
                if (contactInfo.AgentConnectionTimeout != AgentConnectionTimeout) {
                    contactInfo.AgentConnectionTimeout = AgentConnectionTimeout;
                    if (sb != null) {
                        sb.Append("&AgentConnectionTimeout=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.AgentConnectionTimeout.ToString()));
                    }
                }

                var isCallbackNumberReadOnly = false;
                // The activity is looked up again by the ActivityId just assigned; without an
                // activity, the callback number is treated as editable.
                var activityJust = m_AdminAccess.GetActivity(contactInfo.ActivityId);
                if (activityJust != null)
                    isCallbackNumberReadOnly = activityJust.IsCallbackNumberReadOnly;

                if (contactInfo.IsCallbackNumberReadOnly != isCallbackNumberReadOnly)
                {
                    contactInfo.IsCallbackNumberReadOnly = isCallbackNumberReadOnly;
                    if (sb != null)
                    {
                        sb.Append("&IsCallbackNumberReadOnly=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.IsCallbackNumberReadOnly.ToString()));
                    }
                }


                if (contactInfo.ContactListId != contactListId && contactListId != null)
                {
                    contactInfo.ContactListId = contactListId;
                    if (sb != null)
                    {
                        sb.Append("&ContactListId=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.ContactListId));
                    }
                }
                // A content type of 0 never overwrites a stored value, so an unparsable element 9
                // keeps the previous type.
                if (contactInfo.ContentType != contentType && contentType != 0)
                {
                    contactInfo.ContentType = contentType;
                    if (sb != null)
                    {
                        sb.Append("&ContentType=").Append(contactInfo.ContentType);
                    }
                }

                if (contactInfo.ScriptParams != ScriptParams && ScriptParams != null)
                {
                    contactInfo.ScriptParams = ScriptParams;
                    if (sb != null)
                    {
                        sb.Append("&ScriptParams=").Append(Microsoft.JScript.GlobalObject.escape(contactInfo.ScriptParams));
                    }
                }
                // Whenever sb exists it already holds Id and Media, so the event is sent exactly
                // when a session was given.
                if (sb != null && sb.Length > 0)
                {
                    sessionToNotify.AddEvent(new ContactOfferedEvent(sb.ToString()));
                }


                // The contact becomes the agent's offered contact even when no session was
                // notified; SendContactWithdrawn later reads its ID from here.
                state.OfferedContact = contactInfo;
            }
        }


        #endregion
    }
}
