/*
 * Handles the call-control callbacks for transfers, subscriptions, destination mapping and phone
 * registration, and places the side calls used for listening, recording and recording playback.
 * Transfer events update statistics and dispatcher items for the contact, then may clear the
 * source conversation. EvtTransferFailed re-enqueues the customer and marks the conversation as an
 * internal transfer, and a later EvtTransferring on that conversation reads the mark. Listen,
 * StartRecording and ListenRecording follow the same pattern: each gets a new contact id,
 * registers it with the dispatcher, fills outbound user data and then calls m_Core.MakeCall.
 * Shared state includes m_Subscriptions (used under a lock), m_AgentsWaitingForNext,
 * m_AgentsConversationCleanup and m_LocationAgentLookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Remoting.Lifetime;
using System.Collections.Specialized;
using System.Collections;
using ZalriRex.Web.Controls;
using ZalriRex.Tools.Threading;
using ZalriRex.ApplicationServer.Shared.Elements;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.DiagnosticServices;
using ZalriRex.CheckService;
using ZalriRex.Admin;
using ICSLogger;
using ZalriRex.Data;
using ZalriRex.CTISettings;
using ZalriRex.MonitorAgent.Events;
using ZalriRex.Dispatcher;

namespace ZalriRex.ApplicationServer
{
    public partial class TortaVik : ICtiController
    {
        #region ICtiController Members

        // Accept conference connection.
        public void EvtConferenceStatusChanged(ICtiConversation conversation, bool created)
        {
        }

        /// <summary>
        /// Works in this order: log the moved parties, record transfer statistics, point the
        /// dispatcher contact at the target conversation, release hold associations on the added
        /// parties, queue future disconnects for the removed parties, and finally clear the source
        /// conversation if it is left nearly empty.
        /// </summary>
        public void EvtTransferring(ICtiConversation from, ICtiParty[] removedParties, ICtiConversation to, ICtiParty[] addedParties)
        {
            //patches an active CDR to include this sudden change in outcome 
            bool supervisoronlyleft = false;
            string[] strRemoved = new string[removedParties.Length];
            // Only exactly one removed party with role None counts. For example, one removed party
            // with role None sets the flag, but two removed parties never do, whatever their
            // roles.
            if (removedParties.Length == 1 && removedParties[0].Role == PartyRole.None)
            {
                supervisoronlyleft = true;
            }

            for (int i = 0; i < strRemoved.Length; i++)
            {
                // Each entry is the device description followed by the role in brackets; for
                // example, description D1 and role Agent give "D1(Agent)".
                strRemoved[i] = string.Format("{0}({1})", removedParties[i].DeviceDescription, removedParties[i].Role);
            }
            string[] strAdded = new string[addedParties.Length];
            for (int i = 0; i < strAdded.Length; i++)
            {
                strAdded[i] = string.Format("{0}({1})", addedParties[i].DeviceDescription, addedParties[i].Role);
            }
            Monitoring.Log(string.Format("Transferring parties from conversation {0} to conversation {1} (removed:{2}, added:{3})", from.Id, to.Id, string.Join(",", strRemoved), string.Join(",", strAdded)), "TortaVik");

            string strInternal = null;
            try
            {
                // If reading the user data throws, strInternal stays null and the transfer is
                // handled as external.
                strInternal = from.GetUserData(ConversationExtraData.CRInternalTransfer) as string;
            }
            catch { }

            // A non-empty value is the redirect destination stored by EvtTransferFailed, so this
            // branch covers a customer re-enqueued after a failed transfer.
            if (!string.IsNullOrEmpty(strInternal))
            {
                StatTempForwardResult(from.GetUserData(ConversationExtraData.ContactId) as string, true, false);// internal transfer is always a success at this point
                Monitoring.Log(string.Format("Transfer is internal {0}", strInternal), "TortaVik");
                // The last argument is false for this internal path and true for the external path
                // below. The agent address is empty when the source has no agent.
                StatPhoneContactTransferring(from.GetUserData(ConversationExtraData.ContactId) as string, from.Agent == null ? string.Empty : from.Agent.Address, false);
            }
            else
            {
                string contactid = from.GetUserData(ConversationExtraData.ContactId) as string;
                StatPhoneContactTransferring(contactid, from.Agent == null ? string.Empty : from.Agent.Address, true);
                if (supervisoronlyleft)
                {
                    // When the only removed party had role None, the contact is also closed in the
                    // statistics as disconnected by SYSTEM, with a zero value and reason NONE.
                    StatPhoneContactDisconnected(contactid, string.Empty, ZalriRex.Data.DisconnectParty.SYSTEM, 0, MappedReason.NONE);
                }
            }

            try
            {
                // Stores the target conversation id under "@@LowerLevelInfo" on the contact's
                // dispatcher item. Any failure is swallowed so that the party cleanup below still
                // runs.
                m_DispatcherClient.SetItemData(DispatcherItemTypes.Contact, from.GetUserData(ConversationExtraData.ContactId) as string, "@@LowerLevelInfo", to.Id);
            }
            catch { }

            for (int i = 0; i < addedParties.Length; i++)
            {
                try
                {
                    // Each added party gets its own try block, so one failure doesn't stop the
                    // remaining parties from being released.
                    addedParties[i].HeldByAssociationId = null;
                }
                catch { }
            }

            for (int i = 0; i < removedParties.Length; i++)
            {
                try
                {
                    // Parties whose public sequence number is 0 are skipped. If from.Agent is
                    // null, the dereference throws and the empty catch moves on to the next party.
                    if (removedParties[i].PublicSequenceNumber != 0) DispatchFutureAgentVoiceDisconnected(from.Agent.Address, from.GetUserData(ConversationExtraData.ContactId) as string, removedParties[i].PublicSequenceNumber);
                }
                catch { }


            }

            // Defaults to true. Only a stored non-null value replaces it, and if the cast fails
            // the exception is swallowed and the value stays true.
            bool bClearAfter = true;
            try
            {
                if (from.GetUserData(ConversationExtraData.CRClearAfter) != null)
                    bClearAfter = (bool)from.GetUserData(ConversationExtraData.CRClearAfter);
            }
            catch { }

            // Runs when at most one party remains in the source conversation and clear-after
            // wasn't turned off. Because & is used, both operands are always evaluated.
            if (from.Parties.Length <= 1 & bClearAfter)
            {
                // Only when exactly one agent was removed is its voice disconnect dispatched
                // directly before the conversation is cleared. Other cases rely on the
                // sequence-number dispatches above.
                if (removedParties.Length == 1)
                {// agent transfer scenario we know where the contact end time actually is
                    if (removedParties[0].IsRoleAgent)
                    {
                        DispatchAgentVoiceDisconnected(removedParties[0].Address, from.GetUserData(ConversationExtraData.ContactId) as string);
                    }
                }
                from.Clear();
            }
        }

        public void EvtTransferSucceeded(ICtiConversation conv)
        {
            //patches an active CDR to include this sudden change in outcome 
            Monitoring.Log(string.Format("Transfer succeeded in conversation {0}", conv.Id), "TortaVik");
            try
            {
                string contactid = conv.GetUserData(ConversationExtraData.ContactId) as string;
                // The trailing true here matches EvtTransferFailed, while the internal-transfer
                // path in EvtTransferring passes false. Exceptions are logged and not rethrown.
                StatTempForwardResult(contactid, true, true);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), "TortaVik");
            }
        }

        // Transfer fail. The original transfer is still active.
        public void EvtTransferFailed(ICtiConversation conversation)
        {
            //patches an active CDR to include this sudden change in outcome 
            Monitoring.Log(string.Format("Transfer failed in conversation {0}", conversation.Id), "TortaVik");
            // Both values must be present and the customer must still be connected (not IDLE) for
            // re-enqueueing. Otherwise only the failed forward result is recorded.
            string redirectdest = conversation.GetUserData(ConversationExtraData.Destination) as string;
            string contact = conversation.GetUserData(ConversationExtraData.ContactId) as string;
            StatTempForwardResult(contact, false, true);
            if (redirectdest != null && contact != null && conversation.Customer != null && conversation.Customer.State != PartyState.IDLE)
            {
                // The destination is written both as the CRIVRqueue property and as CRQueue user
                // data before the enqueue is dispatched, so the dispatched name/value collection
                // already includes it.
                conversation.Properties.Add("CRIVRqueue", redirectdest);
                conversation.SetUserData(ConversationExtraData.CRQueue, redirectdest);
                DispatchACDContactEnqueue(contact, conversation.Id, conversation.Properties.ToNameValueCollection());

                Destination target = VerifyDestination(conversation, new Destination(conversation.GetResourceUri(ResourceRole.Regular), PartyRole.Customer, string.Empty));
                // This mark is what the next EvtTransferring on this conversation checks to treat
                // the transfer as internal.
                conversation.SetUserData(ConversationExtraData.CRInternalTransfer, redirectdest);
                Monitoring.Log(string.Format("Adding InternalTransfer {0}", redirectdest), "TortaVik");

            }
        }
        #endregion

        // We need to specify the resources used for the conversation
        public Destination GetResource(ICtiConversation conversation, PartyRole role)
        {
            // Role is a flag value. The Queue bit is tested first, so a role that also has the
            // Supervisor bit gets the queue resource. Roles with neither bit return null.
            if ((role & PartyRole.Queue) == PartyRole.Queue)
            {
                // Hold music
                string music = null;
                IActivity enqueued = conversation.GetUserData(ConversationExtraData.CRActivity) as IActivity;
                // Music set by the IVR through CRIVRmusic wins. It is resolved through
                // VerifyDestination, whereas the default resource below is returned unresolved.
                music = conversation.Properties["CRIVRmusic"];
                if (!string.IsNullOrEmpty(music))
                {
                    return VerifyDestination(conversation, new Destination(music, role, music));
                }
                else
                {
                    // Otherwise the destination is the default resource..
                    string strResource = conversation.GetResourceUri(ResourceRole.Regular);
                    return new Destination(strResource, role, strResource);
                }
            }
            else if ((role & PartyRole.Supervisor) == PartyRole.Supervisor)
            {
                // Supervisor parties are sent to the conversation's supervisor point resource as
                // is.
                string strResource = conversation.GetResourceUri(ResourceRole.SupervisorPoint);
                return new Destination(strResource, role, strResource);
            }

            return null;
        }

        #region Registrations
        /// <summary>
        /// Registration events are accepted and ignored. Whether a registration is allowed is
        /// decided in OnRegistrationRequest.
        /// </summary>
        public void EvtRegistrationAdded(string registrationId)
        {
        }

        public void EvtRegistrationRemoved(string registrationId)
        {
        }

        public void EvtRegistrationUpdated(string registrationId)
        {
        }

        #endregion

        // Stop the controller. This happens on server shutdown.
        public void Stop()
        {
            // The dialer processing thread is stopped before the contact terminator.
            m_DialerProcessingThread.Stop();
            m_ContactTerminator.Stop();
        }

        #region Subscriptions

        public void EvtSubscriptionInitiated(ICtiSubscription subscription)
        {
            // Message-waiting subscriptions start with no messages waiting. Presence subscriptions
            // log the user in at the given station, and the returned agent id is kept on the
            // subscription for the later notification and termination handlers.
            Monitoring.Log(string.Format("{0} initiated", subscription.Key), "Subscription");
            // The subscriptions map is shared with EvtSubscriptionTerminated, so adds and removes
            // take the same lock.
            lock (m_Subscriptions)
            {
                m_Subscriptions.Add(subscription.Key, subscription);
            }
            if (subscription.EventPackageHandler is ICtiMessageWaitingSubscription)
            {
                var mwi = subscription.EventPackageHandler as ICtiMessageWaitingSubscription;
                mwi.MessagesWaiting = false;
            }
            else if (subscription.EventPackageHandler is ICtiPresenceSubscription)
            {
                var presence = subscription.EventPackageHandler as ICtiPresenceSubscription;
                Monitoring.Log(string.Format("Login {0} on {1}", presence.User, presence.Station), "TortaVik");
                string agentid = LoginRequested(presence.User, string.Empty, presence.Station);
                if (!string.IsNullOrEmpty(agentid))
                {
                    // AgentId is set only when login returned a non-empty id. Otherwise it keeps
                    // its earlier value, which is what later Ready, Pause and Logout calls will
                    // use.
                    presence.AgentId = agentid;
                }
            }
        }

        public void EvtSubscriptionTerminated(ICtiSubscription subscription)
        {
            Monitoring.Log(string.Format("{0} terminated", subscription.Key), "Subscription");
            lock (m_Subscriptions)
            {
                // The entry is removed under the lock before the presence logout, so the
                // subscription is gone from the map even if LogoutRequested fails.
                m_Subscriptions.Remove(subscription.Key);
            }
            if (subscription.EventPackageHandler is ICtiPresenceSubscription)
            {
                var presence = subscription.EventPackageHandler as ICtiPresenceSubscription;
                Monitoring.Log(string.Format("Logout (subscription terminated) {0}", presence.AgentId), "TortaVik");
                LogoutRequested(presence.AgentId);
            }
        }

        public void EvtNotificationReceived(ICtiSubscription subscription)
        {
            // Only presence handlers lead to an action; every other package is just logged.
            Monitoring.Log(string.Format("Notification {0} received: {1}", subscription.Key, subscription.EventPackageHandler.ToString()), "Subscription");
            // We are only interested in presence notifications here:
            if (subscription.EventPackageHandler is ICtiPresenceSubscription)
            {
                var presence = subscription.EventPackageHandler as ICtiPresenceSubscription;
                // The log line says "pause" for any state other than "open", but only the exact
                // state "closed" calls PauseRequested. Any other state changes nothing.
                Monitoring.Log(string.Format("Agent {0} request {1}", presence.AgentId, presence.State.Equals("open") ? "ready" : "pause"), "TortaVik");
                if (presence.State.Equals("open")) ReadyRequested(presence.AgentId);
                else if (presence.State.Equals("closed")) PauseRequested(presence.AgentId);
            }
        }

        #endregion

        #region Destination mapping
        public Destination GetInternalDestinationMapping(ICtiConversation conversation, Destination destination, string internalDestination)
        {
            try
            {
                // Logging failures are ignored; for example, a null destination would throw on
                // RawValue here without stopping the mapping.
                Monitoring.Log(string.Format("GetInternalDestinationMapping {0} ({1})", destination.RawValue, internalDestination), "TortaVik");
            }
            catch { }
            // Looks up a voice inbound activity for the internal destination. If none is found,
            // the call is routed to a registered phone through the private overload.
            InboundActivity activity = m_Admin.GetInboundActivity(internalDestination, MediaType.VOICE, null);
            string strContactId = conversation.GetUserData(ConversationExtraData.ContactId) as string;
            if (activity != null)
            {
                // Activity data is stored on the conversation before the reject check, so a
                // rejected call still carries its activity, id and listen permission.
                conversation.SetUserData(ConversationExtraData.CRActivity, activity);
                conversation.SetUserData(ConversationExtraData.CRActivityId, activity.Id);
                conversation.SetUserData(ConversationExtraData.CRListenAllowed, activity.ListenAllowed);

                // Check if rejected (by time-of-day/day-of-week rule)
                if (activity.Reject)
                    return null;

                // These properties are added only for calls that weren't rejected, and before the
                // IVR/queue choice, so both routes carry them.
                conversation.Properties.Add("x-cr-act", activity.Id);
                conversation.Properties.Add("x-cr-con", strContactId);
                // A preprocessor (IVR) takes priority over a queue. An activity with neither
                // returns null, just as a rejected one does.
                if (activity.Preprocessor != null)
                {
                    conversation.Properties.Add("x-cr-ivr", activity.PreprocessorId);
                    conversation.SetUserData(ConversationExtraData.CRIvr, activity.Preprocessor);
                    return VerifyDestination(conversation, new Destination(activity.Preprocessor.Resource, PartyRole.IVR, activity.Preprocessor.Resource));
                }
                else if (activity.Queue != null)
                {
                    conversation.Properties.Add("CRIVRqueue", activity.QueueId);
                    conversation.SetUserData(ConversationExtraData.CRQueue, activity.QueueId);
                    DispatchACDContactEnqueue(strContactId, conversation.Id, conversation.Properties.ToNameValueCollection());
                    // The empty raw value is replaced by VerifyDestination through GetResourceUri
                    // for the Customer role.
                    return VerifyDestination(conversation, new Destination(string.Empty, PartyRole.Customer, string.Empty));
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return GetInternalDestinationMapping(destination);
            }
        }

        /// <summary>
        /// Maps a registration id to its registered URI. Without an association id, or when the
        /// role has the ConsultedAgent bit, the original role and address are kept. Otherwise the
        /// party becomes an Agent addressed by the association id. Carrier use is switched off in
        /// both cases, and an unknown registration returns null.
        /// </summary>
        private Destination GetInternalDestinationMapping(Destination destination)
        {
            // Called when an ICC INVITE is received to route it to a registered phone
            string strUri = m_Core.UriByRegistrationId(destination.RawValue);
            if (!string.IsNullOrEmpty(strUri))
            {
                string strAssociationId = m_Core.GetAssociationId(destination.RawValue);
                if (string.IsNullOrEmpty(strAssociationId) || (destination.Role & PartyRole.ConsultedAgent) == PartyRole.ConsultedAgent)
                {
                    Monitoring.Log(string.Format("Giving ConsultedAgent mapping to {0}", destination.RawValue), "Mapping");
                    return new Destination(strUri, destination.Role, destination.Address){
                        UseCarrier = false
                    };
                }
                else
                {
                    Monitoring.Log(string.Format("Giving agent mapping to {0}", destination.RawValue), "Mapping");
                    return new Destination(strUri, PartyRole.Agent, strAssociationId){
                        UseCarrier = false
                    };
                }
            }
            else
                return null;
        }
        #endregion

        #region Register handling

        public bool OnRegistrationRequest(string registrationId)
        {
            // A REGISTER is accepted only when the admin data knows a phone with that exact
            // address.
            bool accepted = m_Admin.GetPhoneByAddress(registrationId) != null;
            if (!accepted)
                Monitoring.Log(string.Format("Rejecting REGISTER request on {0}", registrationId), "TortaVik");
            return accepted;
        }
        #endregion
        #region Listen, Whisper and Monitoring
        /// <summary>
        /// Start the listen call for an agent to listen to another agents
        /// call.
        /// </summary>
        /// <param name="conversationToListenTo">conversation to listen to</param>
        /// <param name="strAgtRequestingListen">agent telling server he wants to start listening</param>
        /// <param name="userDataToAdd">additional user data for the listen call</param>
        private void Listen(ICtiConversation conversationToListenTo, string strAgtRequestingListen, SortedList<ConversationExtraData, object> userDataToAdd)
        {
            // Checks happen in this order: requesting agent, current activity, conversation,
            // monitor id, monitor URI, and resolved destination. Each failed check returns after
            // logging, except the destination check, which returns silently.
            if (string.IsNullOrEmpty(strAgtRequestingListen))
            {
                Monitoring.Log("Ignoring listen request as we don't know the requesting agent!", "ListenIVR2");
                return;
            }
            // The agent is taken off the waiting-for-next list before any other check, so this
            // happens even when the listen request is abandoned further down.
            if (m_AgentsWaitingForNext.ContainsKey(strAgtRequestingListen))
                m_AgentsWaitingForNext.Remove(strAgtRequestingListen);

            try
            {
                ICtiConversation consCurrentAgentActivity = m_Core.GetConversationByAssociationId(strAgtRequestingListen);
                if (consCurrentAgentActivity != null)
                {
                    // The stored value is the id of the conversation the agent is already
                    // listening to, set from CRConversationForListen when the listen call is made
                    // below.
                    if (consCurrentAgentActivity.GetUserData(ConversationExtraData.CRConversationForListen) != null && consCurrentAgentActivity.GetUserData(ConversationExtraData.CRConversationForListen).Equals(conversationToListenTo.Id))
                    {
                        Monitoring.Log("Ignoring listen request as it is a request to listen to the current monitored conversation!", "ListenIVR2");
                        return;
                    }

                    // distinguish between phone contact and a listening contact...
                    if (consCurrentAgentActivity.GetUserData(ConversationExtraData.CRListeningContactId) == null)
                    {
                        // A regular phone contact is closed in the statistics with reason
                        // ERROR_CONV, and the agent's voice disconnect is dispatched.
                        StatPhoneContactDisconnected(consCurrentAgentActivity, strAgtRequestingListen, ZalriRex.Data.DisconnectParty.SYSTEM, 0, MappedReason.ERROR_CONV);
                        DispatchAgentVoiceDisconnected(strAgtRequestingListen, consCurrentAgentActivity.GetUserData(ConversationExtraData.ContactId) as string);
                    }
                    else
                    {
                        try
                        {
                            // For an existing listening call, only the first contact id per agent
                            // is recorded for cleanup; later requests leave the entry unchanged.
                            if (!m_AgentsConversationCleanup.ContainsKey(strAgtRequestingListen))
                                m_AgentsConversationCleanup.Add(strAgtRequestingListen, consCurrentAgentActivity.GetUserData(ConversationExtraData.ContactId) as string);    // those agents on which we want to cleanup a conversation
                        }
                        catch { }
                    }
                }
            }
            catch { }

            Monitoring.Log(string.Format("Listen requested {0}", strAgtRequestingListen), "TortaVik");

            if (conversationToListenTo == null)
            {
                Monitoring.Log("Could not start 'listen' because the conversation is null", "TortaVik");
                return;
            }

            string strMonPtid = null;
            string strMonitorUri = null;
            ICtiParty monitorId = conversationToListenTo.MonitorId;
            if (null != monitorId)
            {
                strMonPtid = monitorId.MonitorId;
                strMonitorUri = conversationToListenTo.GetResourceUri(ResourceRole.MonitoringPoint, monitorId);
            }

            // Make a call to the point to start monitoring
            if (string.IsNullOrEmpty(strMonPtid))
            {
                Monitoring.Log("Could not start 'listen' because there is no x-cr-mon property", "TortaVik");
                return;
            }

            if (string.IsNullOrEmpty(strMonitorUri))
            {
                Monitoring.Log("Could not start 'listen' because there is no accessible monitoring resource", "TortaVik");
                return;
            }

            // For example, monitoring URI "sip:mon@h" and monitor id "7" give
            // "sip:mon@h?x-cr-mon=7".
            strMonPtid = string.Format("{0}?x-cr-mon={1}", strMonitorUri, strMonPtid);

            var props = new NameValueCollection();
            var userData = new SortedList<ConversationExtraData, object>();
            // Add ContactId so Dispatcher can capture this data - "@@listening"
            string strListeningContactId = StatPhoneGetContactId();
            // The new contact id identifies the listen call itself, separate from the monitored
            // contact.
            userData[ConversationExtraData.OutboundContactId] = strListeningContactId;

            // Add ContactId now so that EvtTransferring can Add this Listening contact id to contact #2
            m_DispatcherClient.AddItem(DispatcherItemTypes.Contact, strListeningContactId);
            m_DispatcherClient.SetItemData(DispatcherItemTypes.Contact, strListeningContactId, "@@listening", conversationToListenTo.GetUserData(ConversationExtraData.ContactId) as string);

            // The monitoring point becomes the outbound destination, while the call itself is
            // placed to the requesting agent's phone below.
            userData[ConversationExtraData.OutboundDestination] = strMonPtid;
            Monitoring.Log(string.Format("Listen destination set to {0}", strMonPtid), "TortaVik");

            userData[ConversationExtraData.CRConversationForListen] = conversationToListenTo.Id; // Avoid listen twice

            // Original contact id (to be linked in onAgentpaused, since the real monitored agent might not be yet paused)
            userData[ConversationExtraData.SupervisorForContactId] = conversationToListenTo.GetUserData(ConversationExtraData.ContactId);

            // Get the destination by agent location
            string strSrcMonitorUri = m_Core.UriByAssociationId(strAgtRequestingListen);
            // The IP address of the requesting agent is captured at signin time and used here to help select
            // the correct destination (only if the URI has no port)
            string strFromData = null;
            m_LocationAgentLookup.TryGetValue(strAgtRequestingListen, out strFromData);
            // The agent's registered URI and the location captured at sign-in are interpreted into
            // a routable destination.
            Destination destination = InterpretDestination(strSrcMonitorUri, strFromData, null);
            try
            {
                // If the resolved raw value names an admin agent or queue, the listen request
                // stops here without a log entry. Lookup exceptions are ignored and processing
                // continues.
                if (m_Admin.GetAgent(destination.RawValue) != null || m_Admin.GetQueue(destination.RawValue) != null)
                {
                    return;
                }
            }
            catch { }

            // Add more information for inter-cluster calls
            if (destination == null || destination.UseCarrier)
                strSrcMonitorUri = IncludeHeaders(destination != null ? destination.RawValue : strSrcMonitorUri, new string[] {
                    m_Settings.AgentSpecialHeader,
                    "x-cr-acc=" + m_Settings.ServerId,
                    "x-cr-prov=" + m_Admin.GetCarrier("defaultcarrier++++++++++++++++++").Code, // Default ingress carrier
                });
            else
                strSrcMonitorUri = IncludeHeaders(destination.RawValue, new string[] {
                    m_Settings.AgentSpecialHeader,
                    "x-cr-acc=" + m_Settings.ServerId,
                });

            // Caller-supplied data only fills keys not set above. For example, an
            // OutboundDestination passed in userDataToAdd is ignored.
            if (userDataToAdd != null)
                // Add specified user data if the key doesn't already exist
                foreach (var item in userDataToAdd)
                    if (!userData.ContainsKey(item.Key))
                        userData.Add(item.Key, item.Value);

            if (!string.IsNullOrEmpty(m_Settings.HttpServerRoot))
                props.Add("x-cr-hsr", m_Settings.HttpServerRoot);

            // A failed call is only logged. The dispatcher contact added above remains registered.
            ConversationResult ccrMonitor = m_Core.MakeCall(new Destination(strSrcMonitorUri, PartyRole.Agent, strAgtRequestingListen, true), this, props, userData, true);
            if (!ccrMonitor.IsSuccess)
                Monitoring.Log(ccrMonitor.Description, "TortaVik");
        }

        private void StartRecording(ICtiConversation conversation)
        {

            // Recording runs only when controlled recording is enabled in settings.
            if (!m_Settings.ControlledRecording)
                return;

            if (conversation == null)
            {
                Monitoring.Log("Could not start 'recording' because the conversation is null", "TortaVik");
                return;
            }

            // Conversations that are themselves listen or recording calls carry
            // CRConversationForListen and are never recorded.
            if (conversation.GetUserData(ConversationExtraData.CRConversationForListen) != null) // dont monitor the recording if its already a monitor
            {
                Monitoring.Log("Avoid start 'recording' because the conversation is already monitored", "TortaVik");
                return;
            }


            string strMonPtid = null;
            string strMonitorUri = null;
            ICtiParty strMonId = conversation.MonitorId;
            if (strMonId != null)
            {
                strMonPtid = strMonId.MonitorId;
                strMonitorUri = conversation.GetResourceUri(ResourceRole.MonitoringPoint, strMonId);
            }
            // If the x-cr-rec property is missing, the recorder URI below ends with an empty
            // "x-cr-rec=" value, because string.Format writes null as empty.
            string strRecPtid = conversation.Properties["x-cr-rec"];
            string strRecorderUri = conversation.GetResourceUri(ResourceRole.RecordingPoint);

            // Make a call to the point to start monitoring
            if (string.IsNullOrEmpty(strMonPtid))
            {
                Monitoring.Log("Could not start 'recording' because there is no x-cr-mon property", "TortaVik");
                return;
            }
            if (string.IsNullOrEmpty(strMonitorUri))
            {
                Monitoring.Log("Could not start 'recording' because there is no accessible monitoring resource", "TortaVik");
                return;
            }
            if (string.IsNullOrEmpty(strRecorderUri))
            {
                Monitoring.Log("Could not start 'recording' because there is no accessible recording resource", "TortaVik");
                return;
            }
            // A monitoring-point URI, a monitor id and a recorder URI are all required before this
            // point. Both are formatted as resource URI plus query, as in Listen.
            strMonPtid = string.Format("{0}?x-cr-mon={1}", strMonitorUri, strMonPtid);
            strRecPtid = string.Format("{0}?x-cr-rec={1}", strRecorderUri, strRecPtid);

            var props = new NameValueCollection();
            var userData = new SortedList<ConversationExtraData, object>();
            // Add ContactId so Dispatcher can capture this data - "@@listening"
            string strListeningContactId = StatPhoneGetContactId();
            userData[ConversationExtraData.OutboundContactId] = strListeningContactId;

            // Add ContactId now so that EvtTransferring can Add this Listening contact id to contact #2
            m_DispatcherClient.AddItem(DispatcherItemTypes.Contact, strListeningContactId);
            m_DispatcherClient.SetItemData(DispatcherItemTypes.Contact, strListeningContactId, "@@listening", conversation.GetUserData(ConversationExtraData.ContactId) as string);

            userData[ConversationExtraData.OutboundDestination] = strRecPtid;

            userData[ConversationExtraData.CRConversationForListen] = conversation.Id;

            // Unlike Listen, the supervisor contact id here is the new recording contact id rather
            // than the monitored contact's id.
            userData[ConversationExtraData.SupervisorForContactId] = strListeningContactId;


            if (!string.IsNullOrEmpty(m_Settings.HttpServerRoot))
                props.Add("x-cr-hsr", m_Settings.HttpServerRoot);
            // The call goes to the monitoring point with role Tap and the recorder as outbound
            // destination; no agent phone is involved.
            ConversationResult ccrMonitor = m_Core.MakeCall(new Destination(strMonPtid, PartyRole.Tap, strMonPtid), this, props, userData);
            if (!ccrMonitor.IsSuccess)
                Monitoring.Log(ccrMonitor.Description, "TortaVik");
        }

        private void ListenLastConversationRecording(string agentId, string recContactId)
        {
            if (string.IsNullOrEmpty(recContactId))
            {
                Monitoring.Log("Could not start 'play back' because the contactId is null", "TortaVik");
                return;
            }

            // The recording id is read from the contact's dispatcher item. A missing id stops
            // playback before any resource lookup.
            string recId = m_DispatcherClient.GetItemData(DispatcherItemTypes.Contact, recContactId, "@@recordingId") as string;
            if (string.IsNullOrEmpty(recId))
            {
                Monitoring.Log("Could not start 'play back' because the recordingId is null", "TortaVik");
                return;
            }

            if (!string.IsNullOrEmpty(m_Settings.RecordingFolderName))
                recId = string.Format("{0}/{1}", m_Settings.RecordingFolderName, recId);

            // see if we know where the recording is stored
            string recordingLocation = m_DispatcherClient.GetItemData(DispatcherItemTypes.Contact, recContactId, "@@recordingLocation") as string;
            if (string.IsNullOrEmpty(recordingLocation))
            {
                Monitoring.Log("Could not retrieve recording location, will try default...", "TortaVik");
            }
            // The stored location, which may be null, selects the playback resource. The result is
            // passed on and ListenRecording handles an empty one.
            string playbackresource = m_Core.GetResourceUri(ResourceRole.PlaybackPoint, recordingLocation);
            ListenRecording(agentId, recId, playbackresource);

        }

        private void ListenRecording(string agentId, string recId, string playbackresource)
        {
            if (string.IsNullOrEmpty(recId))
            {
                Monitoring.Log("Could not start 'play back' because the recordingId is null", "TortaVik");
                return;
            }

            string strPlayBackUri = null;

            if (string.IsNullOrEmpty(playbackresource))
            {
                // Get playback resource
                strPlayBackUri = m_Core.GetResourceUri(ResourceRole.PlaybackPoint, null); // will grab first playbackresource it finds
            }
            else
            {
                strPlayBackUri = playbackresource;
            }

            if (string.IsNullOrEmpty(strPlayBackUri))
            {
                Monitoring.Log("Could not start 'play back' because there is no accessible play back resource", "TortaVik");
                return;
            }
            // For example, playback URI "sip:pb@h", id "abc" and server "S1" give
            // "sip:pb@h?x-cr-rec=abc&x-cr-acc=S1".
            string strDestNumber = string.Format("{0}?x-cr-rec={1}&x-cr-acc={2}", strPlayBackUri, recId, m_Settings.ServerId);

            var props = new NameValueCollection();
            var userData = new SortedList<ConversationExtraData, object>();

            // Add ContactId so Dispatcher can capture this data - "@@playingBack"
            string strPlayBackContactId = StatPhoneGetContactId();
            userData[ConversationExtraData.OutboundContactId] = strPlayBackContactId;
            m_DispatcherClient.AddItem(DispatcherItemTypes.Contact, strPlayBackContactId);
            // The playback contact is tagged in the dispatcher with the recording id under
            // "@@playingBack".
            m_DispatcherClient.SetItemData(DispatcherItemTypes.Contact, strPlayBackContactId, "@@playingBack", recId);

            userData[ConversationExtraData.OutboundDestination] = strDestNumber;

            // The recording id is stored in both the listen-target and original-contact slots, so
            // this call carries no live conversation id.
            userData[ConversationExtraData.CRConversationForListen] = recId;

            userData[ConversationExtraData.SupervisorForContactId] = strPlayBackContactId;

            userData[ConversationExtraData.CROriginalContactId] = recId;

            // Get the destination by agent location
            string strSrcAgentUri = m_Core.UriByAssociationId(agentId);
            // The IP address of the requesting agent is captured at signin time and used here to help select
            // the correct destination (only if the URI has no port)
            string strFromData = null;
            m_LocationAgentLookup.TryGetValue(agentId, out strFromData);
            Destination destination = InterpretDestination(strSrcAgentUri, strFromData, null);
            // Add more information for inter-cluster calls
            strSrcAgentUri = IncludeHeaders(destination != null ? destination.RawValue : strSrcAgentUri, new string[] {
                m_Settings.AgentSpecialHeader
            });
            if (destination == null || destination.UseCarrier)
                strSrcAgentUri = IncludeHeaders(strSrcAgentUri, new string[] {
                    "x-cr-prov=" + m_Admin.GetCarrier("defaultcarrier++++++++++++++++++").Code,
                });

            if (!string.IsNullOrEmpty(m_Settings.HttpServerRoot))
            {
                props.Add("x-cr-hsr", m_Settings.HttpServerRoot);
            }

            // props starts empty and only x-cr-hsr may have been added, so this always adds the
            // server id.
            if (props["x-cr-acc"] == null)
                props.Add("x-cr-acc", m_Settings.ServerId);
            ConversationResult ccrMonitor = m_Core.MakeCall(new Destination(strSrcAgentUri, PartyRole.Agent, agentId, true), this, props, userData);
            if (!ccrMonitor.IsSuccess)
                Monitoring.Log(ccrMonitor.Description, "TortaVik");
            else
                // store the playback conversation on the agent item in the dispatcher
                m_DispatcherClient.SetItemData(DispatcherItemTypes.Agent, agentId, "@@ActiveRecordingListenConversation", ccrMonitor.Conversation.Id);

        }
        #endregion

        #region Utility
        // Decide what we should do with the phone command
        private bool HandlePhoneCommand(string command, string station, string agentId)
        {
            // Returns false for login and listen commands and true for every other case, including
            // an empty or unknown command.
            Monitoring.Log(string.Format("Processing phone command {0} {1} {2}", command, station, agentId), "TortaVik", MonitoringLevel.DIAGNOSIS);

            if (string.IsNullOrEmpty(command))
                return true;

            string cmd = string.Empty;
            // A command without the configured prefix leaves cmd empty. An empty cmd matches only
            // command settings that are themselves empty, and otherwise falls through to return
            // true.
            if (command.StartsWith(m_Settings.PhoneCommandsPrefix))
                cmd = command.Substring(m_Settings.PhoneCommandsPrefix.Length);
            if (cmd.StartsWith(m_Settings.PhoneCommandLogin))
            {
                // Login is tested first. The text after the login code is the user, so prefix "*",
                // login "1" and command "*1123" log in user "123".
                cmd = cmd.Substring(m_Settings.PhoneCommandLogin.Length);
                LoginRequested(cmd, string.Empty, station);
                return false;
            }
            else if (cmd.StartsWith(m_Settings.PhoneCommandLogout))
            {
                LogoutRequested(agentId);
                return true;
            }
            else if (cmd.StartsWith(m_Settings.PhoneCommandListen))
            {
                return false;
            }
            else if (cmd.StartsWith(m_Settings.PhoneCommandReady))
            {
                ReadyRequested(agentId);
                return true;
            }
            else if (cmd.StartsWith(m_Settings.PhoneCommandPause))
            {
                PauseRequested(agentId);
                return true;
            }
            return true;
        }

        private void ClearMe(object state)
        {
            ICtiParty p = state as ICtiParty;
            // A party still attached to a conversation is cleared from it with code 409. A
            // detached party with a 32-character address only has its conversation looked up and
            // logged.
            if (p != null && p.Conversation != null)
                p.Conversation.Clear(p, 409);
            else if (p != null && !string.IsNullOrEmpty(p.Address) && p.Address.Length == 32)
            {
                ICtiConversation c = m_Core.GetConversationByAssociationId(p.Address);
                if (c != null)
                {
                    Monitoring.Log(string.Format("Would like to clean conversation {0} from associationid {1}", c.Id, p.Address), "TortaVik", MonitoringLevel.DIAGNOSIS);
                }
            }
        }

        // Used to simulate ringback when invites are rejected.
        private void GenerateRingback(object state)
        {
            try
            {
                ICtiParty p = state as ICtiParty;
                // A rejected customer in state DELETED gets a synthetic ringing event. Parties in
                // any other state, and any exceptions, are ignored.
                if (p != null && p.Conversation != null && p.Conversation.Customer != null && p.Conversation.Customer != null && p.Conversation.Customer.State == PartyState.DELETED)
                {
                    Monitoring.Log(string.Format("Generating dummy ringback on {0}", p.Conversation.Id), "TortaVik");
                    EvtPartyRinging(p.Conversation, p.Conversation.Customer);
                }
            }
            catch { }
        }

        private void EnsureQueueSettingsDefined(ICtiConversation conversation, IActivity activity)
        {
            // Check activity settings...

            // Queue wait time...
            if (activity != null)
            {
                // Only inbound activities add the wait music length as x-cr-hmt.
                if (activity is InboundActivity)
                {
                    InboundActivity aia = activity as ZalriRex.Admin.InboundActivity;
                    conversation.Properties.Add("x-cr-hmt", aia.WaitMusicLength.ToString()); // only used for v1 style wait times...
                }
            }

            // The music class set by the IVR takes precedence over the activity's music prompt
            string strMohClass = null;
            strMohClass = conversation.Properties["CRIVRmusic"];
            // Both music-class lookups pass the CRIVRlan language. The activity's music prompt is
            // used only when the IVR set no music class.
            if (!string.IsNullOrEmpty(strMohClass) && !string.IsNullOrEmpty(m_Admin.GetMohClass(strMohClass, conversation.Properties["CRIVRlan"])))
                conversation.Properties.Add("x-cr-moh", m_Admin.GetMohClass(strMohClass, conversation.Properties["CRIVRlan"]));
            if (activity != null)
            {
                if (string.IsNullOrEmpty(strMohClass) && !string.IsNullOrEmpty(m_Admin.GetMohClass(activity.MusicPrompt, conversation.Properties["CRIVRlan"])))
                    conversation.Properties.Add("x-cr-moh", m_Admin.GetMohClass(activity.MusicPrompt, conversation.Properties["CRIVRlan"]));
            }
        }

        // Music for the caller is needed - should we start one
        private void QueueMusicNeeded(object state)
        {
            try
            {
                // The state is the EnqueuedInfo for the contact. Any exception, including one
                // raised from a null state, is caught and logged at the end.
                EnqueuedInfo ei = state as EnqueuedInfo;
                if (ei != null)
                {
                    Monitoring.Log(string.Format("Queue music needed {0} {1}", ei.ContactId, ei.ConversationId), "TortaVik");
                }
                ICtiConversation c = m_Core.GetConversation(ei.ConversationId);
                if (c != null)
                {
                    // A call already held by a queue server, or no longer marked CREnqueued, is
                    // left untouched.
                    if (c.QueueServer != null)
                    {
                        return; // already queued on a queue server, do not add more data to the call
                    }
                    if (c.GetUserData(ConversationExtraData.CREnqueued) == null)
                    {
                        return;
                    }
                    string strContactId = c.GetUserData(ConversationExtraData.ContactId) as string;
                    
                    IActivity activity = null;
                    activity = c.GetUserData(ConversationExtraData.CRActivity) as IActivity;
                    // The server id is added before the wait properties, so every reconnected
                    // queued call carries it.
                    c.Properties.Add("x-cr-acc", m_Settings.ServerId); // added so that we know where to the call is queued as callbacks will not work!

                    if (activity != null)
                    {
                        if (activity is InboundActivity)
                        {
                            InboundActivity aia = activity as ZalriRex.Admin.InboundActivity;
                            c.Properties.Add("x-cr-hmt", aia.WaitMusicLength.ToString()); // only used for v1 style wait times...
                            // For "queue-v2", wait time and position are sent only when their
                            // frequency isn't OFF, and the x-cr-rew/x-cr-rpo flags are "1" only
                            // for IMMEDIATE. For any other wait resource, all four values are
                            // always sent, with the frequencies as their numeric enum values.
                            if (aia.WaitResource == "queue-v2")
                            {
                                if (aia.EWTTransmitFrequency != Frequency.OFF)
                                {
                                    c.Properties.Add("x-cr-ewt", ei.EWT.ToString());
                                    if (aia.EWTTransmitFrequency == Frequency.IMMEDIATE)
                                        c.Properties.Add("x-cr-rew", "1");
                                }
                                if (aia.PositionTransmitFrequency != Frequency.OFF)
                                {
                                    c.Properties.Add("x-cr-pos", ei.Position.ToString());
                                    if (aia.PositionTransmitFrequency == Frequency.IMMEDIATE)
                                        c.Properties.Add("x-cr-rpo", "1");
                                }
                            }
                            else
                            {
                                c.Properties.Add("x-cr-ewt", ei.EWT.ToString());
                                c.Properties.Add("x-cr-rew", ((int)aia.EWTTransmitFrequency).ToString()); // send even when not present just to cover for resource version
                                c.Properties.Add("x-cr-pos", ei.Position.ToString());
                                c.Properties.Add("x-cr-rpo", ((int)aia.PositionTransmitFrequency).ToString()); // send even when not present just to cover for resource version
                            }
                            // The overflow prompt path is resolved for the caller's language and
                            // sent together with the loop number at which it starts.
                            if (aia.PromptForOverflow && !string.IsNullOrEmpty(aia.OverflowPrompt))
                            {
                                c.Properties.Add("x-cr-lqp", m_Admin.CheckPath(aia.OverflowPrompt, c.Properties["CRIVRlan"]));
                                c.Properties.Add("x-cr-lqs", aia.OverflowPromptStartingLoop.ToString());
                            }
                        }
                    }

                    // Music-class selection is the same as in EnsureQueueSettingsDefined: the IVR
                    // class first, then the activity's music prompt.
                    string strMohClass = null;
                    strMohClass = c.Properties["CRIVRmusic"];
                    if (!string.IsNullOrEmpty(strMohClass) && !string.IsNullOrEmpty(m_Admin.GetMohClass(strMohClass, c.Properties["CRIVRlan"])))
                        c.Properties.Add("x-cr-moh", m_Admin.GetMohClass(strMohClass, c.Properties["CRIVRlan"]));
                    if (activity != null)
                    {
                        if (string.IsNullOrEmpty(strMohClass) && !string.IsNullOrEmpty(m_Admin.GetMohClass(activity.MusicPrompt, c.Properties["CRIVRlan"])))
                            c.Properties.Add("x-cr-moh", m_Admin.GetMohClass(activity.MusicPrompt, c.Properties["CRIVRlan"]));
                        // The customer is reconnected to the first available wait resource: the
                        // activity's, then its queue's, then the conversation's default resource.
                        // Only the first two pass through VerifyDestination.
                        if (!string.IsNullOrEmpty(activity.WaitResource))
                        {
                            c.SecureReconnect(c.Customer, VerifyDestination(c, new Destination(activity.WaitResource, PartyRole.Customer, activity.WaitResource)));
                        }
                        else
                        {
                            if (activity.Queue != null && !string.IsNullOrEmpty(activity.Queue.WaitResource))
                            {
                                c.SecureReconnect(c.Customer, VerifyDestination(c, new Destination(activity.Queue.WaitResource, PartyRole.Customer, activity.Queue.WaitResource)));
                            }
                            else
                            {
                                // Otherwise the destination is the default resource..
                                string strResource = c.GetResourceUri(ResourceRole.Regular);
                                c.SecureReconnect(c.Customer, new Destination(strResource, PartyRole.Customer, strResource));
                            }
                        }
                    }
                    else
                    {
                        // Otherwise the destination is the default resource... 
                        string strResource = c.GetResourceUri(ResourceRole.Regular);
                        // Without an activity, the customer always goes to the default regular
                        // resource.
                        c.SecureReconnect(c.Customer, new Destination(strResource, PartyRole.Customer, strResource));
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "TortaVik");
            }
        }

        private Destination VerifyDestination(ICtiConversation conversation, Destination dest)
        {
            // The raw value is replaced by the resource URI resolved for this conversation and
            // role. Role, address and the other fields are kept.
            string uri = GetResourceUri(conversation, dest.RawValue, dest.Role);
            dest.RawValue = uri;
            return dest;
        }
        #endregion
    }
}
