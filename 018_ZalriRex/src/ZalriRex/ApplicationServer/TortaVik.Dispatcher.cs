/*
 * Connects the telephony core (m_Core) with the dispatcher client (m_DispatcherClient) in both
 * directions. The Dispatch* methods turn call and agent events into dispatcher item data writes
 * and named "@@" triggers on Resource (agent) or Interaction (contact) items, and most of them log
 * each command with Monitoring.Log. The On* handlers react to dispatcher triggers such as session
 * state, login, logout, hangup, pause, wrapup, recording authorization and availability. They
 * update the core's agent-to-station associations, clear or kill conversations, or place
 * pre-connection calls. Two collections are shared: m_LocationAgentLookup holds the trunk found
 * for each agent when its session connects, and the pre-connection calls read it later;
 * m_Subscriptions holds presence subscriptions that availability changes switch between "open" and
 * "close".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriRex.Dispatcher;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Collections;
using ZalriRex.Tools.Threading;
using ZalriRex.Tools.Collections;
using System.Diagnostics.CodeAnalysis;
using ZalriRex.Data;
using System.Collections.Concurrent;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.ApplicationServer
{
    public partial class TortaVik : ICtiController // this class is the hub of CRU applications, connecting phone with Dispatcher.
    {
        #region functions	
        #region Statistics

        void StatTempConsultEnd(ZalriRex.Data.tempConsultEnd obj)
        {
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Interaction, obj.ContactId, "@@StatEvent", obj);
        }
        void StatTempForwardStart(ZalriRex.Data.tempForwardRequest obj)
        {
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Interaction, obj.ContactId, "@@StatEvent", obj);
        }
        void StatTempForwardResult(ZalriRex.Data.tempForwardResult obj)
        {
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Interaction, obj.ContactId, "@@StatEvent", obj);
        }
        #endregion

        #region Dispatcher event handling

        /// <summary>
        /// Only agent (Resource) removals are handled; dropping the core association keeps the
        /// station from staying bound to an agent the dispatcher no longer knows.
        /// </summary>
        private void OnItemRemoved(DispatcherItemTypes sourceItem, string sourceId)
        {
            if (sourceItem == DispatcherItemTypes.Resource)
            {
                Monitoring.Log(string.Format("Agent removed {0}", sourceId), "DispatcherEvt");
                m_Core.RemoveAssociationId(sourceId);
            }
        }

        #endregion

        #region Dispatcher requests
        private void DispatchAgentReserved(string agentId)
        {
            m_DispatcherClient.SetItemData(DispatcherItemTypes.Resource, agentId, "@@Available", "");
            Monitoring.Log(string.Format("AvailableOutVoice {0} {1}", agentId, "false"), "DispatcherCmd");
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Resource, agentId, "@@AvailableOutVoice", false.ToString());
            Monitoring.Log(string.Format("ReservedVoice {0} {1}", agentId, "false"), "DispatcherCmd");
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Resource, agentId, "@@ReservedVoice", new object[] { false, false, 0x3 });
        }

        private void DispatchAgentNotReady(string agentId)
        {
            m_DispatcherClient.SetItemData(DispatcherItemTypes.Resource, agentId, "@@Available", "");
            Monitoring.Log(string.Format("AvailableOutVoice {0} {1}", agentId, "false"), "DispatcherCmd");
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Resource, agentId, "@@AvailableOutVoice", false.ToString());
            Monitoring.Log(string.Format("AvailableVoice {0} {1}", agentId, "false"), "DispatcherCmd");
            m_DispatcherClient.SetAgentAvailable(agentId, new AgentMediaAvailability(MediaType.Voice, false, true, 1));
        }

        private void DispatchAgentVoiceConnected(string agentId, string contactId, int seqNum)
        {
            Monitoring.Log(string.Format("VoiceConnected {0} {1} {2}", seqNum, agentId, contactId), "DispatcherCmd");
            m_DispatcherClient.SetItemData(DispatcherItemTypes.Interaction, contactId, "@@Preview", false);
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Resource, agentId, "@@VoiceConnected", new string[] { contactId, seqNum.ToString() });
        }
        /// <summary>
        /// The payload is an object array, so start reaches the dispatcher as a bool and not as
        /// text.
        /// </summary>
        private void DispatchAgentListeningRecording(string agentId, string contactId, string recordingId, bool start)
        {
            Monitoring.Log(string.Format("ListeningRecording {0} {1} {2} {3}", agentId, contactId, recordingId, start), "DispatcherCmd");
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Resource, agentId, "@@ListeningRecording", new object[] { contactId, recordingId, start });
        }
        private void DispatchAgentVoiceDisconnected(string agentId, string contactId)
        {
            // No trigger is sent without a contact id, so an agent-only disconnect produces
            // neither a log entry nor a dispatcher event.
            if (String.IsNullOrEmpty(contactId))
                return;

            Monitoring.Log(string.Format("VoiceDisconnected {0} {1}", agentId, contactId), "DispatcherCmd");
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Resource, agentId, "@@VoiceDisconnected", contactId);
        }
        /// <summary>
        /// The three DispatchFuture* methods only write a log line under the "RFFU" category and
        /// send nothing to the dispatcher. Negative party ids and the literal agent id "customer"
        /// are filtered out before logging.
        /// </summary>
        private void DispatchFutureAgentVoiceConnected(string agentId, string contactId, int partyId)
        {
            if (partyId < 0)
                return;

            if (agentId == "customer")
                return;

            Monitoring.Log(string.Format("VoiceConnected {0} {1} {2}", agentId, contactId, partyId), "RFFU");
        }
        private void DispatchFutureAgentVoiceDisconnected(string agentId, string contactId, int partyId)
        {
            if (partyId < 0)
                return;

            if (agentId == "customer")
                return;

            Monitoring.Log(string.Format("VoiceDisconnected {0} {1} {2}", agentId, contactId, partyId), "RFFU");
        }
        private void DispatchFutureAgentVoiceHeld(string agentId, string contactId, int partyId)
        {
            if (partyId < 0)
                return;

            if (agentId == "customer")
                return;

            Monitoring.Log(string.Format("VoiceHeld {0} {1} {2}", agentId, contactId, partyId), "RFFU");
        }

        /// <summary>
        /// The failure report is delayed. AsyncExecutionTimer.Global gets a job keyed by contactId
        /// followed by agentId (for example "c1" and "a7" give "c1a7"), with state { contactId,
        /// agentId, reason } and 500 as its timeout argument; InternalDispatchDistributionFailed
        /// runs when it fires. Any exception while scheduling is swallowed, so a failed Add goes
        /// unreported.
        /// </summary>
        private void DispatchDistributionFailed(string agentId, string contactId, int reason)
        {
            Monitoring.Log(string.Format("AgentDistributionFailed {0} {1}", agentId, contactId), "DispatcherCmd");
            try
            {
                AsyncExecutionTimer.Global.Add(string.Format("{0}{1}", contactId, agentId), new object[] { contactId, agentId, reason }, 500, new AsyncExecutionTimeoutDelegate(InternalDispatchDistributionFailed));
            }
            catch { }
        }

        /// <summary>
        /// Timeout callback whose state must be an ICtiConversation; any other state does nothing.
        /// It acts only while the conversation's AMD party exists and is Connected. A NoDecision
        /// AMD statistic is recorded when a contact id is stored on the conversation, and then the
        /// AMD party is cleared with code 419. All exceptions are swallowed.
        /// </summary>
        void AmdTooLong(object state)
        {
            try
            {
                ICtiConversation conv = state as ICtiConversation;
                if (null != conv)
                {
                    ICtiParty amdpty = conv.AmdServer;
                    if ((null != amdpty) && (amdpty.State == PartyState.Connected))
                    {
                        Monitoring.Log(string.Format("Forcing AMD clearing on conversation {0} because AMD analysis is too long!", conv.Id), "TortaVik");
                        string contactId = conv.GetUserData(ConversationExtraData.CrEngineContactId) as string;
                        string customerId = conv.GetUserData(ConversationExtraData.CustomerId) as string;
                        if (!string.IsNullOrEmpty(contactId))
                            StatPhoneContactAmdResult(contactId, customerId, AmdResult.NoDecision, "Analysis stopped: AMD too slow.");
                        conv.Clear(amdpty, 419);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Receives the { contactId, agentId, reason } array built by DispatchDistributionFailed.
        /// With no contact id, the trigger goes to the agent's Resource item with { contactId,
        /// reason }. Otherwise it goes to the contact's Interaction item with { agentId, reason },
        /// so the payload always names the item it was not sent to.
        /// </summary>
        private void InternalDispatchDistributionFailed(object state)
        {
            object[] detail = state as object[];
            if (detail[0] == null || string.IsNullOrEmpty(detail[0] as string))
                m_DispatcherClient.TriggerItem(DispatcherItemTypes.Resource, detail[1] as string, "@@DistributionFailed", new object[] { detail[0] as string, (int)detail[2] });
            else
                m_DispatcherClient.TriggerItem(DispatcherItemTypes.Interaction, detail[0] as string, "@@DistributionFailed", new object[] { detail[1] as string, (int)detail[2] });
        }

        /// <summary>
        /// Alerting, Announcing and ConsultedAlerting each log and then trigger the matching agent
        /// event, with the contact id as a plain string payload.
        /// </summary>
        private void DispatchAgentAlerting(string agentId, string contactId)
        {
            Monitoring.Log(string.Format("Alerting {0} {1}", agentId, contactId), "DispatcherCmd");
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Resource, agentId, "@@Alerting", contactId);
        }

        private void DispatchAgentAnnouncing(string agentId, string contactId)
        {
            Monitoring.Log(string.Format("Announcing {0} {1}", agentId, contactId), "DispatcherCmd");
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Resource, agentId, "@@Announcing", contactId);
        }

        private void DispatchConsultedAgentAlerting(string agentId, string contactId)
        {
            Monitoring.Log(string.Format("Consulted alerting {0} {1}", agentId, contactId), "DispatcherCmd");
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Resource, agentId, "@@ConsultedAlerting", contactId);
        }

        private void DispatchConsultedAgentVoiceConnected(string agentId, string contactId, int seqNum)
        {
            Monitoring.Log(string.Format("Consulted VoiceConnected {0} {1} {2}", seqNum, agentId, contactId), "DispatcherCmd");
            if (m_Settings.ConsultedAgentBecomesNotReady)
                DispatchAgentNotReady(agentId);
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Resource, agentId, "@@ConsultedVoiceConnected", new string[] { contactId, seqNum.ToString() });
        }

        /// <summary>
        /// Payload format matches the connected event: { contactId, seqNum as text }.
        /// </summary>
        private void DispatchConsultedAgentVoiceDisconnected(string agentId, string contactId, int seqNum)
        {
            Monitoring.Log(string.Format("Consulted VoiceDiscconnected {0} {1} {2}", seqNum, agentId, contactId), "DispatcherCmd");
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Resource, agentId, "@@ConsultedVoiceDisconnected", new string[] { contactId, seqNum.ToString() });
        }
        private void DispatchContactVoiceAllowedActions(string contactId, VoiceAllowedActions allowedActions)
        {
            // A missing contact id skips the update, because there is no interaction item to
            // attach it to.
            if (String.IsNullOrEmpty(contactId))
                return;

            // The flags value is sent as its integer in decimal text; a combined value of 5 is
            // sent as "5".
            string actionValue = ((int)allowedActions).ToString();

            Monitoring.Log(string.Format("VoiceAllowedActions {0} {1}", contactId, actionValue), "DispatcherCmd");
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Interaction, contactId, "@@VoiceAllowedActions", actionValue);
        }

        private void DispatchContactDialing(string contactId, bool isMontoring, string destination, string originator, string UUI, string activityId, string lowerLevelInfo)
        {
            // Both arrays are paired by index, so keys and values must stay in the same order and
            // have the same length (seven each). Direction is "M" for a monitoring call and "O"
            // otherwise; the inbound path writes "I".
            m_DispatcherClient.SetItemData(DispatcherItemTypes.Interaction, contactId,
                new string[] { "@@Destination", "@@Originator", "@@UUI", "@@ActivityId", 
                    "@@LowerLevelInfo", "@@Direction", "@@Media" },
                new object[] { destination, originator, UUI, activityId, lowerLevelInfo, isMontoring ? "M" : "O", MediaType.Voice });
            Monitoring.Log(string.Format("Contact outbound {0} created {1} {2} {3} ({4})", contactId, destination, originator, activityId, lowerLevelInfo), "DispatcherCmd");
        }

        private void DispatchContactConnected(string contactId)
        {
        }

        /// <summary>
        /// Creates the interaction item for an incoming call. When a related contact is given, its
        /// data is first copied onto the new item, except for the keys in tocancel. The new call's
        /// own fields are written after that copy and replace any copied value with the same key.
        /// The time spent adding and copying is reported by StopMeasure under "5 AddItem".
        /// </summary>
        private void DispatchContactOffered(string contactId, string relatedContactId, string destination, string originator, string UUI, string activityId, string lowerLevelInfo, string location, string restrictedOriginator, string pluginId)
        {
            Stopwatch swatch;
            StartMeasure(out swatch);
            m_DispatcherClient.AddItem(DispatcherItemTypes.Interaction, contactId);
            if (relatedContactId != null)
            {
                // Nothing is copied when the related item has no data, or when ListItemData
                // returns null.
                IDispatcherData[] data = m_DispatcherClient.ListItemData(DispatcherItemTypes.Interaction, relatedContactId);
                if (data != null && data.Length > 0)
                {
                    List<string> keys = new List<string>();
                    List<object> values = new List<object>();
                    // Activity, recording state and preprocessor are not inherited from the
                    // related contact; every other key is copied.
                    string[] tocancel = new string[] { "@@ActivityId", "@@IsRecording", "@@LastRecordingFile", "@@PreprocessorId", "@@RecordingSequence" };
                    foreach (IDispatcherData d in data)
                    {
                        if (!tocancel.Contains(d.Key))
                        {
                            keys.Add(d.Key);
                            values.Add(d.Value);
                        }
                        // UUI is inherited from the related contact only when the caller passed
                        // null; an empty string passed by the caller is kept.
                        if (UUI == null && d.Key == "@@UUI")
                            UUI = d.Value as string;
                    }
                    m_DispatcherClient.SetItemData(DispatcherItemTypes.Interaction, contactId, keys.ToArray(), values.ToArray());
                }
            }
            StopMeasure("5 AddItem", swatch);
            // Written last, so these eleven values take precedence over copied data.
            // "@@AgentConnectionTimeout" is taken from the current settings at offer time.
            m_DispatcherClient.SetItemData(DispatcherItemTypes.Interaction, contactId,
                new string[] { "@@Destination", "@@Originator", "@@UUI", "@@ActivityId", 
                    "@@LowerLevelInfo", "@@Direction", "@@Location", "@@Media", 
                    "@@RestrictedOriginator", "@@PluginId", "@@AgentConnectionTimeout" },
                new object[] { destination, originator, UUI, activityId, lowerLevelInfo, "I", location, MediaType.Voice, 
                    restrictedOriginator, pluginId, m_Settings.AgentConnectionTimeout });
            Monitoring.Log(string.Format("Contact inbound {0} created {1} {2} {3} ({4}) {5}", contactId, destination, originator, activityId, lowerLevelInfo, location), "DispatcherCmd");
        }

        private void DispatchContactAccepted(string contactId)
        {
        }

        private void DispatchContactRinging(string contactId)
        {
        }

        /// <summary>
        /// The reconnect event carries the device description and the party role together in one
        /// object array on the contact item.
        /// </summary>
        private void DispatchVoiceReconnect(string contactId, string deviceDescription, PartyRole role)
        {
            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Interaction, contactId, "@@VoiceReconnect", new object[] { deviceDescription, role });
        }

        private void DispatchContactPreprocessing(string contactId, string preprocessorId)
        {
            // Uses the array overload with a single key, storing the preprocessor id as a string.
            m_DispatcherClient.SetItemData(DispatcherItemTypes.Interaction, contactId, new string[] { "@@PreprocessorId" }, new string[] { preprocessorId });
        }

        private void DispatchContactHeld(string contactId)
        {
        }

        /// <summary>
        /// Does not remove the interaction item itself. The contact id goes into the
        /// m_ContactTerminator queue, and an exception from Enqueue is logged under "DispatcherCmd"
        /// instead of being thrown.
        /// </summary>
        private void DispatchContactDisconnected(string contactId)
        {
            if (String.IsNullOrEmpty(contactId))
            {
                return;
            }

            try
            {
                Monitoring.Log(string.Format("Dispatching contact {0} disconnected", contactId), "TortaVik");
                m_ContactTerminator.Enqueue(contactId);
            }
            catch (Exception e)
            {
                Monitoring.Log("While processing DispatchContactDisconnected: " + e.ToString(), "DispatcherCmd");
            }
        }

        private void DispatchContactProperty(string contactId, string propertyName, string propertyValue)
        {
            // Property names starting with "@@" are stored on the interaction under that same
            // name. "@@CustomerId" also updates statistics through StatSetCustomerId. "CRIVRmenu"
            // is renamed to "@@IvrMenu", and any other name is ignored.
            if (propertyName.StartsWith("@@"))
            {
                Monitoring.Log(string.Format("SetProperty {0} {1} {2}", contactId, propertyName, propertyValue), "DispatcherCmd");
                m_DispatcherClient.SetItemData(DispatcherItemTypes.Interaction, contactId, propertyName, propertyValue);

                if (propertyName.Equals("@@CustomerId"))
                    StatSetCustomerId(contactId, propertyValue);
            }
            else if (propertyName.Equals("CRIVRmenu"))
            {
                m_DispatcherClient.SetItemData(DispatcherItemTypes.Interaction, contactId, "@@IvrMenu", propertyValue);
            }
        }

        /// <summary>
        /// Takes the contact id as a timer or queue state object and removes its interaction item.
        /// Exceptions are logged instead of thrown, so the caller is not interrupted.
        /// </summary>
        private void ProcessContactRemoval(object state)
        {
            try
            {
                string contactId = state as string;
                m_DispatcherClient.RemoveItem(DispatcherItemTypes.Interaction, contactId);
                Monitoring.Log(string.Format("Contact {0} removed", contactId), "DispatcherCmd");
            }
            catch (Exception e)
            {
                Monitoring.Log("While processing ProcessContactRemoval: " + e.ToString(), "DispatcherCmd");
            }
        }

        /// <summary>
        /// Handles agent session state, which arrives as a string parameter. "Connected" rebinds
        /// the agent to its station, records the trunk, and may place a pre-connection call.
        /// "Disconnected" clears the agent's conversation and drops the binding. Any other value is
        /// only logged.
        /// </summary>
        private void OnSessionState(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Resource)
            {
                string state = parameters as string;
                Monitoring.Log(string.Format("OnSessionState {0} {1}", itemId, state), "DispatcherEvt");
                if (state != null)
                {
                    if (state.Equals("Connected"))
                    {
                        string altPhone = m_DispatcherClient.GetItemData(DispatcherItemTypes.Resource, itemId, "@@MonitoringUniqueId") as string;
                        string dnPhone = m_DispatcherClient.GetItemData(DispatcherItemTypes.Resource, itemId, "@@Extension") as string;
                        int roles = 0;
                        try
                        {
                            // The stored value is cast straight to int; if it is missing or of
                            // another type the cast throws, the exception is swallowed, and roles
                            // stays 0 (it is used only for logging).
                            roles = (int)m_DispatcherClient.GetItemData(DispatcherItemTypes.Resource, itemId, "@@ClientRoles");
                        }
                        catch { }
                        Monitoring.Log(string.Format("Station is {0} for agent {1} ({2})", dnPhone, itemId, roles), "DispatcherEvt");
                        // Any earlier binding is removed before the new one is set, so a reconnect
                        // does not leave a stale station association.
                        m_Core.RemoveAssociationId(itemId);

                        if (!string.IsNullOrEmpty(dnPhone))
                        {
                            bool success;
                            string trunk = null;
                            // With a monitoring id, the association key is "#" + altPhone +
                            // dnPhone (altPhone "M1" and extension "2001" give "#M12001"), and the
                            // last argument is true. The monitoring id is then cleared on the
                            // agent item, so the next connect binds the plain extension.
                            if (altPhone != null)
                            {
                                trunk = m_Core.SetAssociationId("#" + altPhone + dnPhone, itemId, out success, true);
                                m_DispatcherClient.SetItemData(DispatcherItemTypes.Resource, itemId, "@@MonitoringUniqueId", null);
                            }
                            else
                                trunk = m_Core.SetAssociationId(dnPhone, itemId, out success, false);

                            // SetAssociationId returns a trunk. When one is found, it is announced
                            // to the agent with "@@LocationDiscovered" and remembered in
                            // m_LocationAgentLookup, replacing any earlier entry. The
                            // pre-connection paths later read it as trunkStid.
                            if (!string.IsNullOrEmpty(trunk))
                            {
                                m_DispatcherClient.TriggerItem(DispatcherItemTypes.Resource, itemId, "@@LocationDiscovered", trunk);
                                lock (m_LocationAgentLookup)
                                {
                                    if (m_LocationAgentLookup.ContainsKey(itemId))
                                    { m_LocationAgentLookup[itemId] = trunk; }
                                    else
                                    { m_LocationAgentLookup.Add(itemId, trunk); }
                                }
                            }
                            // A failed binding warns the agent, except when the phone is known and
                            // flagged as an integrated softphone.
                            if (!success)
                            {
                                ZalriRex.Admin.Phone ph = m_Admin.GetPhoneByCode(dnPhone);
                                if (null == ph || !ph.IntegratedSoftphone)
                                    m_DispatcherClient.SetAgentWarning(itemId, string.Format("The selected station is unavailable."));
                            }
                            else // pre-connection mechanism
                            {
                                // Pre-connection runs only when the binding succeeded, the phone
                                // has KeepConnected set, and InitialConnector is configured;
                                // otherwise no call is placed.
                                try
                                {
                                    ZalriRex.Admin.Phone ph = m_Admin.GetPhoneByCode(dnPhone);
                                    string uri = null;
                                    uri = m_Settings.InitialConnector;
                                    if (null != ph && ph.KeepConnected && !string.IsNullOrEmpty(uri))
                                    {
                                        string tempOriginator = m_Core.UriByAssociationId(itemId);
                                        if (string.IsNullOrEmpty(tempOriginator))
                                        {
                                            // Without a URI for the agent in the core,
                                            // pre-connection is abandoned silently.
                                            return;
                                        }
                                        string trunkStid = null;
                                        m_LocationAgentLookup.TryGetValue(itemId, out trunkStid);
                                        // The agent URI is read against the stored trunk,
                                        // AgentSpecialHeader is appended, and a carrier header is
                                        // added when the destination reports UseCarrier.
                                        Destination dd = InterpretDestination(tempOriginator, trunkStid, null);
                                        tempOriginator = IncludeHeaders(dd.RawValue, m_Settings.AgentSpecialHeader);
                                        if (null == dd || dd.UseCarrier)
                                            tempOriginator = IncludeHeaders(tempOriginator, "x-cr-prov=" + m_Admin.GetCarrier("defaultcarrier++++++++++++++++++").Code);

                                        // The device URI for the trunk is required. When the core
                                        // has none, no call is made.
                                        string dev = m_Core.GetResourceUri(ResourceRole.Device, trunkStid);
                                        if (string.IsNullOrEmpty(dev))
                                        {
                                            return;
                                        }

                                        SortedList<ConversationExtraData, object> extra = new SortedList<ConversationExtraData, object>();
                                        // The device URI is used as a format string, and
                                        // string.Format puts the configured connector uri in its
                                        // {0} slot. The result overrides the call's destination.
                                        extra[ConversationExtraData.DestinationToOverride] = string.Format(dev, uri);
                                        extra[ConversationExtraData.UseCarrier] = true;

                                        // The agent is the originator of this call, with role
                                        // ConsultedAgent and its agent id.
                                        Destination originatorDestination = new Destination(tempOriginator, PartyRole.ConsultedAgent, itemId, false);

                                        NameValueCollection callHeaders = new NameValueCollection();
                                        // The "x-cr-hsr" header is added only when HttpServerRoot
                                        // is configured.
                                        if (!string.IsNullOrEmpty(m_Settings.HttpServerRoot))
                                            callHeaders.Add("x-cr-hsr", m_Settings.HttpServerRoot);

                                        // The MakeCall result is not checked here, and any
                                        // exception from the pre-connection steps is swallowed.
                                        m_Core.MakeCall(originatorDestination, this, callHeaders, extra);
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    else if (state.Equals("Disconnected"))
                    {
                        try
                        {
                            // The agent's conversation is cleared unless IsPreconnColling user
                            // data is set on it. The association is removed afterwards in every
                            // case, even if the lookup or Clear throws.
                            ICtiConversation conv = m_Core.GetConversationByAssociationId(itemId);
                            if (conv != null && conv.GetUserData(ConversationExtraData.IsPreconnColling) == null)
                                conv.Clear();
                        }
                        catch
                        {
                        }
                        m_Core.RemoveAssociationId(itemId);
                    }
                }
            }
        }

        private void OnRecordingForbidden(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            try
            {
                if (item == DispatcherItemTypes.Interaction)
                {
                    RecordingAuthorizationMode mode = RecordingAuthorizationMode.Authorized;
                    if (parameters != null)
                    {
                        if (parameters is RecordingAuthorizationMode)
                        {
                            mode = (RecordingAuthorizationMode)parameters;
                        }
                        else if (parameters is int)
                        {
                            mode = (RecordingAuthorizationMode)(int)parameters;
                        }
                        else if (parameters is string)
                        {
                            mode = (RecordingAuthorizationMode)Enum.Parse(typeof(RecordingAuthorizationMode), (string)parameters);
                        }
                    }
                    if (mode != RecordingAuthorizationMode.Authorized)
                    {
                        m_DispatcherClient.TriggerItem(item, itemId, "@@DoStopRecording", itemId);
                    }
                }
            }
            catch (Exception x)
            {
                Monitoring.Log(x.ToString(), "TortaVik");
            }
        }

        /// <summary>
        /// Reacts only to agents going into pause, with the parameter as a boolean string such as
        /// "True". When PreConnection is configured, a conversation bound to the agent that has no
        /// parties is killed. A parameter that is not a string, or not parsable, throws inside
        /// bool.Parse and is logged.
        /// </summary>
        private void OnPauseChanged(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            try
            {
                if (item == DispatcherItemTypes.Resource && parameters != null && bool.Parse(parameters as string))
                {
                    if (!string.IsNullOrEmpty(m_Settings.PreConnection))
                    {
                        ICtiConversation conv = m_Core.GetConversationByAssociationId(itemId);
                        if (conv != null && conv.Parties.Length == 0)
                        {
                            conv.Kill(); // kill pre-connected conversation
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Monitoring.Log(x.ToString(), "TortaVik");
            }
        }

        /// <summary>
        /// Mirrors voice availability into presence subscriptions. For each voice entry, the first
        /// subscription for this agent whose state differs from the target ("open" when available,
        /// "close" otherwise) is switched and remembered, and the loop stops there, so at most one
        /// subscription changes per entry. Entries for other media are ignored.
        /// </summary>
        private void OnAgentAvailable(string agentId, IEnumerable<AgentMediaAvailability> availabilities)
        {
            // look for active subscriptions
            foreach (var avail in availabilities)
            {
                if (avail.MediaType == MediaType.Voice)
                {
                    ICtiSubscription record = null;
                    if (avail.Available)
                    {
                        lock (m_Subscriptions)
                        {
                            foreach (ICtiSubscription s in m_Subscriptions.Values)
                            {
                                if (s.EventPackageHandler is ICtiPresenceSubscription)
                                {
                                    ICtiPresenceSubscription ps = s.EventPackageHandler as ICtiPresenceSubscription;
                                    if (ps.AgentId.Equals(agentId) && !ps.State.Equals("open"))
                                    {
                                        ps.State = "open";
                                        record = s;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        lock (m_Subscriptions)
                        {
                            foreach (ICtiSubscription s in m_Subscriptions.Values)
                            {
                                if (s.EventPackageHandler is ICtiPresenceSubscription)
                                {
                                    ICtiPresenceSubscription ps = s.EventPackageHandler as ICtiPresenceSubscription;
                                    if (ps.AgentId.Equals(agentId) && !ps.State.Equals("close"))
                                    {
                                        ps.State = "close";
                                        record = s;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // Notify is called after the lock is released, and its exceptions are
                    // swallowed so the remaining availability entries are still processed.
                    try
                    {
                        if (null != record)
                            record.Notify();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Intercepts availability reports. Without a voice entry, the report goes straight to
        /// SetAgentAvailable. With one, a known phone for the agent's extension and PreConnection
        /// set, a pre-connection call is placed instead of reporting availability directly. If that
        /// call fails, the agent is forced into pause; an early return or a swallowed exception
        /// reports nothing.
        /// </summary>
        private void OnIndirectAgentAvailable(string agentId, IEnumerable<AgentMediaAvailability> availabilities)
        {
            AgentMediaAvailability volt = availabilities.FirstOrDefault(a => a.MediaType == MediaType.Voice);
            if (volt != null)
            {
                try
                {
                    string altPhone = m_DispatcherClient.GetItemData(DispatcherItemTypes.Resource, agentId, "@@Extension") as string;
                    ZalriRex.Admin.Phone ph = m_Admin.GetPhoneByCode(altPhone);
                    string uri = null;
                    uri = m_Settings.PreConnection;
                    if (null != ph && !string.IsNullOrEmpty(uri))
                    {
                        string tempOriginator = m_Core.UriByAssociationId(agentId);
                        if (string.IsNullOrEmpty(tempOriginator))
                        {
                            return;
                        }
                        string trunkStid = null;
                        m_LocationAgentLookup.TryGetValue(agentId, out trunkStid);
                        Destination dd = InterpretDestination(tempOriginator, trunkStid, null);
                        // Unlike the session-state path, a null interpreted destination falls back
                        // to the original agent URI before the special header is appended.
                        tempOriginator = IncludeHeaders(null != dd ? dd.RawValue : tempOriginator, m_Settings.AgentSpecialHeader);
                        if (null == dd || dd.UseCarrier)
                            tempOriginator = IncludeHeaders(tempOriginator, "x-cr-prov=" + m_Admin.GetCarrier("defaultcarrier++++++++++++++++++").Code);

                        string dev = m_Core.GetResourceUri(ResourceRole.Device, trunkStid);
                        if (string.IsNullOrEmpty(dev))
                        {
                            return;
                        }

                        SortedList<ConversationExtraData, object> extra = new SortedList<ConversationExtraData, object>();
                        extra[ConversationExtraData.DestinationToOverride] = string.Format(dev, uri);
                        extra[ConversationExtraData.UseCarrier] = true;
                        // The original availabilities travel with the call in its extra data, so
                        // they are still present after the report is taken over by the call.
                        extra[ConversationExtraData.ApplicationAvailabilities] = availabilities;

                        Destination originatorDestination = new Destination(tempOriginator, PartyRole.ConsultedAgent, agentId, false);

                        NameValueCollection callHeaders = new NameValueCollection();
                        if (!string.IsNullOrEmpty(m_Settings.HttpServerRoot))
                            callHeaders.Add("x-cr-hsr", m_Settings.HttpServerRoot);

                        ConversationResult result = m_Core.MakeCall(originatorDestination, this, callHeaders, extra);
                        if (!result.IsSuccess)
                        {
                            // The force-pause payload holds a message and the value -23, both
                            // passed on unchanged.
                            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Resource, agentId, "@@ForcePause", new object[]{string.Format("Forced to pause because you did not pickup!"), -23});
                        }
                    }
                    else
                        m_DispatcherClient.SetAgentAvailable(agentId, availabilities);
                }
                catch
                { }
            }
            else
                m_DispatcherClient.SetAgentAvailable(agentId, availabilities);
        }

        /// <summary>
        /// Same cleanup as OnPauseChanged, but the parameter is cast straight to bool. A non-bool
        /// parameter throws, and the exception is logged.
        /// </summary>
        private void OnAgentWrapupStateChanged(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            try
            {
                if (item == DispatcherItemTypes.Resource && (bool)parameters)
                {
                    if (!string.IsNullOrEmpty(m_Settings.PreConnection))
                    {
                        ICtiConversation conv = m_Core.GetConversationByAssociationId(itemId);
                        if (conv != null && conv.Parties.Length == 0)
                        {
                            conv.Kill(); // kill pre-connected conversation
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Monitoring.Log(x.ToString(), "TortaVik");
            }
        }

        /// <summary>
        /// The parameter string is the station address bound to the agent. The last argument is
        /// false, and the success flag and returned trunk are not used; nothing is triggered back
        /// to the dispatcher.
        /// </summary>
        private void OnDoLogin(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Resource)
            {
                string arguments = parameters as string;
                Monitoring.Log(string.Format("OnDoLogin {0} {1}", itemId, arguments), "DispatcherEvt");
                bool success;
                m_Core.SetAssociationId(arguments, itemId, out success, false);
            }
        }

        /// <summary>
        /// Logout only drops the core association; dispatcher data for the agent is left unchanged.
        /// </summary>
        private void OnDoLogout(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Resource)
            {
                Monitoring.Log(string.Format("OnDoLogout {0}", itemId), "DispatcherEvt");
                m_Core.RemoveAssociationId(itemId);
            }
        }

        private void OnDoHangup(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (item == DispatcherItemTypes.Resource)
            {
                string contactId = (string)parameters;
                Monitoring.Log(string.Format("OnDoHangup {0} {1}", itemId, contactId), "DispatcherEvt");
                object[] items = m_DispatcherClient.GetItemData(DispatcherItemTypes.Interaction, contactId, new string[] { "@@LowerLevelInfo", "@@Preview" });
                string conversationId = items[0] as string;
                if (!string.IsNullOrEmpty(conversationId))
                {
                    ICtiConversation conv = m_Core.GetConversation(conversationId);
                    if (conv != null)
                    {
                        ICtiParty pt = conv.GetPartyByAddress(itemId);
                        if (pt != null)
                        {
                            // A party still Connecting or OnHold is cleared alone with code 480,
                            // before any role-based handling.
                            if (pt.State == PartyState.Connecting || pt.State == PartyState.OnHold)
                                conv.Clear(pt, 480);
                            else
                            {
                                // With the full consultation model, a consulted agent hanging up
                                // removes only itself (code 409), and the rest of the conversation
                                // keeps going.
                                if (m_Settings.ConsultationModelIsFull && pt.IsRoleConsultedAgent)
                                {
                                    conv.Clear(pt, 409);
                                }
                                else
                                {
                                    // When the hanging-up party has the customer role, the whole
                                    // conversation is cleared. If it also has the agent role, its
                                    // address is saved first as InitialAddress.
                                    if (pt.IsRoleCustomer)
                                    {
                                        if (pt.IsRoleAgent)
                                            conv.SetUserData(ConversationExtraData.InitialAddress, pt.Address);
                                        conv.Clear();
                                    }
                                    else
                                    {
                                        // For an agent party, when the conversation's activity has
                                        // a postprocessor and a customer exists, the customer is
                                        // cleared instead of the agent, as the existing comment
                                        // describes.
                                        ZalriRex.Admin.IActivity act = conv.GetUserData(ConversationExtraData.Activity) as ZalriRex.Admin.IActivity;
                                        if (null != act && null != act.Postprocessor && null != conv.Customer)
                                            conv.Clear(conv.Customer); // this will (and WANTS) to force the disconnection of agent and customer,
                                                                        //which triggers a postprocessing function in a newly created openvoice!!
                                        else
                                        {
                                            // Without a postprocessor, any announcer is cleared
                                            // before the agent, both with code 409. With no
                                            // announcer, only the agent's party is cleared,
                                            // without a code.
                                            ICtiParty ann = conv.Announcer;
                                            if (null != ann)
                                            {
                                                conv.Clear(ann, 409);
                                                conv.Clear(pt, 409);
                                            }
                                            else
                                                conv.Clear(pt);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion
        #endregion
    }
}
