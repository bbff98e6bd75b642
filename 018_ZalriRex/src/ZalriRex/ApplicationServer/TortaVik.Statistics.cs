/*
 * Turns contact and agent lifecycle notifications into statistics events and pushes them through
 * the dispatcher client. Each public or private wrapper returns quietly when its contact id is
 * null or empty, except StatAgentDialing and the conversation overload of
 * StatPhoneContactDisconnected, which has its own check. A wrapper typically calls the matching
 * Dispatch method, logs under the "Stats" category, builds a Data event, and stamps it with the
 * site, server and contact (or agent) id through PrepareContactEvent or PrepareAgentEvent. It then
 * hands the event to a one-line overload that triggers "@@StatEvent" on the contact or agent
 * dispatcher item. Some wrappers also set dispatcher item data such as "@@ResourceId" or the
 * recording flags, which later calls read back. Shared state is m_Settings for ids, m_Admin for
 * recording rules, m_DispatcherClient for all output, and per-conversation user data for the
 * disconnect flag.
 */
using System;
using System.Linq;

namespace ZalriRex.ApplicationServer
{
    public partial class TortaVik : ICtiController
    {
        private string GetResourceUri(ICtiConversation conversation, string destination, PartyRole role)
        {
            if(destination == null)
                destination = string.Empty;
            // A destination that is already a full SIP URI (it starts with "sip:" and contains
            // "@") is returned unchanged, with no format lookup and whatever the role.
            if (destination.StartsWith("sip:") && destination.Contains("@"))
                return destination;
            // Role is a flag set, and the checks run in the order Caller, Called, Ringing,
            // Forward, Bridged, OnHold. The first flag that is present decides the format, so a
            // role of Caller|Called uses the calling format only.
            if ((role & PartyRole.Caller) == PartyRole.Caller)
            {
                var format = conversation.GetResourceUri(ResourceRole.Calling);
                // When the conversation has no format for the role, the result is an empty string,
                // not the raw destination.
                if(string.IsNullOrEmpty(format))
                    return string.Empty;

                return string.Format(format, destination);
            }
            if ((role & PartyRole.Called) == PartyRole.Called)
            {
                var format = conversation.GetResourceUri(ResourceRole.Called);
                if (string.IsNullOrEmpty(format))
                    return string.Empty;

                return string.Format(format, destination);
            }
            if ((role & PartyRole.Ringing) == PartyRole.Ringing)
            {
                var format = conversation.GetResourceUri(ResourceRole.Ringing);
                if (string.IsNullOrEmpty(format))
                    return string.Empty;
                return string.Format(format, destination);
            }
            if ((role & PartyRole.Forward) == PartyRole.Forward)
            {
                var format = conversation.GetResourceUri(ResourceRole.Forward);
                if (string.IsNullOrEmpty(format))
                    return string.Empty;
                return string.Format(format, destination);
            }
            if ((role & PartyRole.Bridged) == PartyRole.Bridged)
            {
                var format = conversation.GetResourceUri(ResourceRole.Bridged);
                if (string.IsNullOrEmpty(format))
                    return string.Empty;
                return string.Format(format, destination);
            }
            if ((role & PartyRole.OnHold) == PartyRole.OnHold)
            {
                var format = conversation.GetResourceUri(ResourceRole.Held);
                if (string.IsNullOrEmpty(format))
                    return string.Empty;
                return string.Format(format, destination);
            }
            // None of the six role flags is set, so the destination comes back unformatted, or as
            // an empty string if it was null.
            return destination;
        }

        /// <summary>
        /// Stamps the fields that every contact event carries. Each contact-scoped event below
        /// passes through here before it is sent, because the send overloads use ContactId as the
        /// dispatcher item key. This method does not touch the event-specific fields, so those can
        /// be set before or after this call.
        /// </summary>
        private void PrepareContactEvent(ZalriRex.Data.ContactEvents obj, string contactId)
        {
            obj.SiteId = m_Settings.SiteId;
            obj.ServerId = m_Settings.ServerId;
            obj.ContactId = contactId;
        }

        /// <summary>
        /// Agent-event counterpart of PrepareContactEvent. It stamps AgentId instead of ContactId,
        /// so the callers set ContactId afterwards themselves.
        /// </summary>
        private void PrepareAgentEvent(ZalriRex.Data.AgentEvents obj, string agentId)
        {
            obj.SiteId = m_Settings.SiteId;
            obj.ServerId = m_Settings.ServerId;
            obj.AgentId = agentId;
        }

        /// <summary>
        /// Reports that an activity was closed with a given reaction. The parameter is copied into
        /// ReactionValue without checks. Unlike most wrappers, it does not call a Dispatch method
        /// first.
        /// </summary>
        private void StatActivityClosed(string contactId, Data.Reaction action, string overflowActionParam)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Monitoring.Log(string.Format("ActivityIsClosed {0}", contactId), "Stats");
            Data.ActivityIsClosed obj = new Data.ActivityIsClosed();
            PrepareContactEvent(obj, contactId);
            obj.Reaction = action;
            obj.ReactionValue = overflowActionParam;
            StatActivityClosed(obj);
        }

        /// <summary>
        /// Records an overflow on a contact: who originated it, which condition fired with what
        /// value, and which reaction followed. The overflow is logged with the condition,
        /// originator and action, then sent as a single Overflow event.
        /// </summary>
        private void StatPhoneContactOverflow(string contactId, Data.OriginatorType originatorType, string originatorId, Data.OverflowCondition condition, string conditionParameter, string conditionValue, Data.Reaction action, string actionParam)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Monitoring.Log(string.Format("Overflowing {0} due to {1} triggered by {2} -> {3}", contactId, condition, originatorId, action), "Stats");
            Data.Overflow obj = new Data.Overflow();
            PrepareContactEvent(obj, contactId);
            obj.OriginatorId = originatorId;
            obj.OriginatorType = originatorType;
            obj.Condition = condition;
            obj.ConditionValue = conditionValue;
            obj.Reaction = action;
            obj.ReactionValue = actionParam;
            StatPhoneContactOverflow(obj);
        }

        /// <summary>
        /// Handles a newly offered contact in four ordered steps. The dispatcher is notified with
        /// raw values, then the Offered stat event is sent, then an optional relationship event,
        /// and finally the resource id is stored on the contact item.
        /// </summary>
        private void StatPhoneContactOffered(string contactId, string relatedContactId, Data.RelationTypes relationType, string destination, string originator, string UUI, string activityId, string campaignId, string lowerLevelInfo, string location, string recordingId, string restrictedOriginator, string resourceId, string pluginId)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            DispatchContactOffered(contactId, relatedContactId, destination, originator, UUI, activityId, lowerLevelInfo, location, restrictedOriginator, pluginId);
            Monitoring.Log(string.Format("Offered {0} {1} {2} {3}", contactId, destination, originator, resourceId), "Stats");
            Data.PhoneContactOffered obj = new Data.PhoneContactOffered();
            PrepareContactEvent(obj, contactId);
            // Stats receive CleanVoiceDestination output for the destination and originator, while
            // DispatchContactOffered above received the uncleaned strings.
            obj.Destination = CleanVoiceDestination(destination);
            obj.Originator = CleanVoiceDestination(originator);
            obj.UUI = UUI;
            obj.ActivityId = activityId;
            obj.LowLevelInfo = lowerLevelInfo;
            obj.CampaignId = campaignId;
            // The recording id is attached only when the recording mode has neither the OnDemand
            // nor the Agent flag and the admin says this activity needs recording. For example, a
            // mode containing Agent leaves RecordingId at its default even if RecordingNeeded is
            // true.
            if (((m_Admin.RecordingSettings.Mode & Admin.RecordingMode.OnDemand) == 0) && ((m_Admin.RecordingSettings.Mode & Admin.RecordingMode.Agent) == 0) && m_Admin.RecordingNeeded(activityId))
                obj.RecordingId = recordingId;
            StatPhoneContactOffered(obj);
            // The relationship is sent as a second "@@StatEvent" on the new contact's item. It
            // names the related contact in RelationshipId, and it is sent only when a related id
            // was given.
            if (!string.IsNullOrEmpty(relatedContactId))
            {
                Data.ContactRelationship Relation = new ZalriRex.Data.ContactRelationship();
                PrepareContactEvent(Relation, contactId);
                Relation.RelationshipId = relatedContactId;
                Relation.RelationshipType = relationType;
                
                m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", Relation);
            }
            // The resource id is stored on every offered contact, including one with a null
            // resourceId. This happens after the stat events, whether or not a relationship was
            // sent.
            m_DispatcherClient.SetItemData(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@ResourceId", resourceId);
        }

        /// <summary>
        /// Marks the contact as accepted in the dispatcher, then sends an Accepted event that
        /// carries only the common stamped fields.
        /// </summary>
        private void StatPhoneContactAccepted(string contactId)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            DispatchContactAccepted(contactId);
            Monitoring.Log(string.Format("Accepted {0}", contactId), "Stats");
            Data.PhoneContactAccepted obj = new Data.PhoneContactAccepted();
            PrepareContactEvent(obj, contactId);
            StatPhoneContactAccepted(obj);
        }

        /// <summary>
        /// Same shape as Accepted: a dispatcher notification followed by a bare Ringing event.
        /// </summary>
        private void StatPhoneContactRinging(string contactId)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            DispatchContactRinging(contactId);
            Monitoring.Log(string.Format("Ringing {0}", contactId), "Stats");
            Data.PhoneContactRinging obj = new Data.PhoneContactRinging();
            PrepareContactEvent(obj, contactId);
            StatPhoneContactRinging(obj);
        }

        /// <summary>
        /// Needs both ids to be non-empty, so an empty customer id sends nothing. Unlike the
        /// neighbouring wrappers, it writes no log line.
        /// </summary>
        private void StatSetCustomerId(string contactId, string customerId)
        {
            if (string.IsNullOrEmpty(contactId) || string.IsNullOrEmpty(customerId))
                return;
            Data.SetCustomerId obj = new ZalriRex.Data.SetCustomerId();
            PrepareContactEvent(obj, contactId);
            obj.CustomerId = customerId;
			StatSetCustomerId(obj);
        }

        /// <summary>
        /// Both ids must be non-empty. The contact list id is logged and then sent as a
        /// SetContactListId event.
        /// </summary>
        private void StatSetContactListId(string contactId, string contactListId)
        {
            if (string.IsNullOrEmpty(contactId) || string.IsNullOrEmpty(contactListId) )
                return;
            Monitoring.Log(string.Format("Set contact list id {0} -> {1}", contactId, contactListId), "Stats");
            Data.SetContactListId obj = new ZalriRex.Data.SetContactListId();
            PrepareContactEvent(obj, contactId);
            obj.ContactListId = contactListId;
            StatSetContactListId(obj);
        }

        private void StatPhoneContactDialing(string contactId, bool isMonitoringConversation, string destination, string originator, string UUI, string activityId, Admin.DialingMode outmode, string campaignId, string lowerLevelInfo, string recordingId, bool lockedDialing, int callback, bool generateStatEvent, string resourceId, string pluginId)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            DispatchContactDialing( contactId,  isMonitoringConversation,  destination,  originator,  UUI,  activityId, lowerLevelInfo);
            Monitoring.Log(string.Format("Dialing {0}, {1}, {2}, {3} ", contactId, destination, originator,resourceId), "Stats");
            if (generateStatEvent)
            {
                Data.PhoneContactDialing obj = new Data.PhoneContactDialing();
                PrepareContactEvent(obj, contactId);
                obj.ActivityId = activityId;
                obj.Destination = CleanVoiceDestination(destination);
                obj.Originator = CleanVoiceDestination(originator);
                obj.UUI = UUI;
                obj.LowLevelInfo = lowerLevelInfo;
                obj.CampaignId = campaignId;
                obj.PluginId = pluginId;
                // The recording id rule is the same as for offered contacts: no OnDemand flag, no
                // Agent flag, and the activity must need recording.
                if (((m_Admin.RecordingSettings.Mode & Admin.RecordingMode.OnDemand) == 0) && ((m_Admin.RecordingSettings.Mode & Admin.RecordingMode.Agent) == 0) && m_Admin.RecordingNeeded(activityId))
                    obj.RecordingId = recordingId;
                // The admin dialing mode is converted to the stats outbound mode by its enum name
                // string, so the conversion depends on the Admin.DialingMode member names.
                obj.DialingMode = Data.ConvertList.DialingModeToOutboundMode(outmode.ToString());
                obj.LockedDialing = lockedDialing;
                // Dialing events are always flagged as not being enqueued callbacks. The callback
                // integer is stored as the dial reason instead.
                obj.EnqueuedCallback = false;
                obj.DialReason = callback;
                StatPhoneContactDialing(obj);
                m_DispatcherClient.SetItemData(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@ResourceId", resourceId);
            }
        }

        /// <summary>
        /// Notifies the dispatcher that the call is connected, then sends a bare Connected event.
        /// </summary>
        private void StatPhoneContactConnected(string contactId)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            DispatchContactConnected(contactId);
            Monitoring.Log(string.Format("Phone contact connected {0}", contactId), "Stats");
            Data.PhoneContactConnected obj = new Data.PhoneContactConnected();
            PrepareContactEvent(obj, contactId);
            StatPhoneContactConnected(obj);
        }

        /// <summary>
        /// Sends a ContactDisconnected event for a known contact id. This overload neither reads
        /// nor sets the conversation's "already sent" flag, so repeated calls send repeated events.
        /// </summary>
        private void StatPhoneContactDisconnected(string contactId, string originator, Data.DisconnectParty party, int endReason, Data.MappedReason mappedReason)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Monitoring.Log(string.Format("Disconnected {0}", contactId), "Stats");
            Data.ContactDisconnected obj = new Data.ContactDisconnected();
            PrepareContactEvent(obj, contactId);
            obj.Originator = originator;
            obj.EndReason = endReason;
            obj.DisconnectParty = party;
            obj.MappedReason = mappedReason;
            StatPhoneContactDisconnected(obj);
        }

        /// <summary>
        /// Handles the disconnect of a conversation. It first releases any ACD agent recorded on
        /// it, even when the conversation has no contact id. It then sends at most one
        /// ContactDisconnected event per conversation, guarded by a flag kept in the conversation's
        /// user data.
        /// </summary>
        private void StatPhoneContactDisconnected(ICtiConversation conversation, string originator, Data.DisconnectParty party, int endReason, Data.MappedReason mappedReason)
        {
            var agentId = conversation.GetUserData(ConversationExtraData.CtchAgentId) as string;
            if (agentId != null)
            {
                DispatchACDContactDequeue(agentId);
                // Clearing the stored agent id makes a later call skip the dequeue, so
                // DispatchACDContactDequeue runs once per stored agent.
                conversation.SetUserData(ConversationExtraData.CtchAgentId, null);
            }

            var contactId = conversation.GetUserData(ConversationExtraData.ContactId) as string;
            if (string.IsNullOrEmpty(contactId))
                return;

            // A missing flag, or a value that is not a bool, counts as not yet sent. The flag is
            // set before the event is built, so a second call returns here. For example, two
            // disconnect notifications for one conversation produce one event.
            if ((conversation.GetUserData(ConversationExtraData.StatPhoneContactDisconnectedSent) as bool? ?? false))
                return;

            conversation.SetUserData(ConversationExtraData.StatPhoneContactDisconnectedSent, true);
            Monitoring.Log(string.Format("Disconnected {0}", contactId), "Stats");
            var obj = new ZalriRex.Data.ContactDisconnected();
            PrepareContactEvent(obj, contactId);
            obj.Originator = originator;
            obj.EndReason = endReason;
            obj.DisconnectParty = party;
            obj.MappedReason = mappedReason;
            StatPhoneContactDisconnected(obj);
        }

        /// <summary>
        /// Dispatches the hold, then sends a ContactHeld event whose reason is always OnHold.
        /// </summary>
        private void StatPhoneContactHeld(string contactId)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            DispatchContactHeld(contactId);
            Monitoring.Log(string.Format("Held {0}", contactId), "Stats");
            Data.ContactHeld obj = new Data.ContactHeld();
            PrepareContactEvent(obj, contactId);
            obj.ContactHeldReason = Data.ContactHeldReason.OnHold;
            StatPhoneContactHeld(obj);
        }

        /// <summary>
        /// The start of an IVR or post-processor is reported to the dispatcher as contact
        /// preprocessing. The stat event records which IVR ran and whether it is a post-processor.
        /// </summary>
        private void StatPhoneContactIVRStarted(string contactId, string IVRId, bool isPostProcessor)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            DispatchContactPreprocessing(contactId, IVRId);
            Monitoring.Log(string.Format("StartIvr {0}", contactId), "Stats");
            Data.StartIVR obj = new Data.StartIVR();
            PrepareContactEvent(obj, contactId);
            obj.IvrId = IVRId;
            obj.IsPostProcessor = isPostProcessor;
            StatPhoneContactIVRStarted(obj);
        }

        private void StatPhoneContactIVRInfo(string contactId, string IvrId, string propertyName, string propertyValue)
        {
            // Only properties whose name starts with "CRIVR" become IVRInfo events. Any other
            // property, or a missing contact id or name, is dropped without logging.
            if (!string.IsNullOrEmpty(contactId) && !string.IsNullOrEmpty(propertyName) && propertyName.StartsWith("CRIVR"))
            {
                Monitoring.Log(string.Format("IvrInfo {0}", contactId), "Stats");
                Data.IVRInfo obj = new Data.IVRInfo();
                PrepareContactEvent(obj, contactId);
                obj.Property = propertyName;
                obj.Value = propertyValue;
                obj.IvrId = IvrId;
                StatPhoneContactIVRInfo(obj);
            }
        }

        /// <summary>
        /// Reports the end of IVR processing for the given IVR id.
        /// </summary>
        private void StatPhoneContactIVREnded(string contactId, string IvrId)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Monitoring.Log(string.Format("EndIvr {0}", contactId), "Stats");
            Data.EndIVR obj = new Data.EndIVR();
            obj.IvrId = IvrId;
            PrepareContactEvent(obj, contactId);
            StatPhoneContactIVREnded(obj);
        }

        /// <summary>
        /// Reports that answer machine detection started, tagged with its AMD id.
        /// </summary>
        private void StatPhoneContactAmdAnalysisStarted(string contactId, string amdId)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Monitoring.Log(string.Format("AmdStarted {0}", contactId), "Stats");
            Data.AnswerMachineDetectionStart obj = new Data.AnswerMachineDetectionStart();
            obj.AmdId = amdId;
            PrepareContactEvent(obj, contactId);
            StatPhoneContactAmdAnalysisStarted(obj);
        }

        /// <summary>
        /// Reports the AMD outcome together with its free-text description and AMD id.
        /// </summary>
        private void StatPhoneContactAmdResult(string contactId, string amdId, Data.AmdResult result, string description)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Monitoring.Log(string.Format("AmdResult {0}", contactId), "Stats");
            Data.AnswerMachineInfo obj = new Data.AnswerMachineInfo();
            PrepareContactEvent(obj, contactId);
            obj.Description = description;
            obj.AmdResult = result;
            obj.AmdId = amdId;
            StatPhoneContactAmdResult(obj);
        }

        private void StatPhoneContactSetLanguage(string contactId, string rawLanguage)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Monitoring.Log(string.Format("SetLanguage {0}", contactId), "Stats");
            Data.SetLanguage obj = new Data.SetLanguage();
            PrepareContactEvent(obj, contactId);
            // Only the first space-separated token becomes LangCode. For example, "en-US English"
            // gives "en-US", and a value without spaces is kept whole.
            obj.LangCode = rawLanguage.Split(' ')[0];
            StatPhoneContactSetLanguage(obj);
        }

        /// <summary>
        /// Reports entry into a queue with the position and estimated wait time at that moment.
        /// </summary>
        private void StatPhoneContactQueueStarted(string contactId, string queueId, bool privateQueue, int position, int EWT)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Monitoring.Log(string.Format("QueueStarted {0}", contactId), "Stats");
            Data.Enqueue obj = new Data.Enqueue();
            PrepareContactEvent(obj, contactId);
            obj.EstimatedWaiting = EWT;
            obj.QueueId = queueId;
            obj.QueuePosition = position;
            // QueueType is set only for private queues. For other queues it keeps whatever default
            // the Data.Enqueue type gives it.
            if (privateQueue)
                obj.QueueType = ZalriRex.Data.QueueType.Private;
            StatPhoneContactQueueStarted(obj);
        }

        /// <summary>
        /// Reports leaving a queue. The event carries the real position and wait time alongside the
        /// broadcast (secure) values that were shown to the caller.
        /// </summary>
        private void StatPhoneContactQueueEnded(string contactId, string queueId, bool privateQueue, int position, int EWT, int securePosition, int secureEWT)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Monitoring.Log(string.Format("QueueEnded {0}", contactId), "Stats");
            Data.Dequeue obj = new Data.Dequeue();
            PrepareContactEvent(obj, contactId);
            obj.QueueId = queueId;
            obj.BroadcastedQueuePosition = securePosition;
            obj.EstimatedWaiting = EWT;
            obj.QueuePosition = position;
            if (privateQueue)
                obj.QueueType = ZalriRex.Data.QueueType.Private;
            obj.BroadcastedEstimatedWaiting = secureEWT;
            StatPhoneContactQueueEnded(obj);
        }

        private void StatPhoneContactQueuePositionChanged(string contactId, string queueId, bool privateQueue, int position, int EWT, int securePosition, int secureEWT)
        {
        }

        private void StatPhoneContactTransferring(string contactId, string agentId, bool disconnectNeeded)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Monitoring.Log(string.Format("Transferring {0}", contactId), "Stats");
            if (disconnectNeeded)
            {
                StatTempConsultEnd(contactId, agentId, true);
            }
		}

        /// <summary>
        /// Only writes a log line; nothing is sent to the dispatcher.
        /// </summary>
        private void StatPhoneContactActivityTransferRequested(string contactId, string activityId)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Monitoring.Log(string.Format("ActivityTransferRequested {0} {1}", contactId, activityId), "Stats");
        }

        /// <summary>
        /// Only writes a log line; nothing is sent to the dispatcher.
        /// </summary>
        private void StatPhoneContactTransferRequested(string contactId, string destination)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Monitoring.Log(string.Format("TransferRequested {0} {1}", contactId, destination), "Stats");
        }

        private void StatAgentProcessing(string contactId, string agentId, int seqNum, string teamId)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            // A null agent id or the literal agent id "customer" produces no AgentProcessing
            // event.
            if (agentId == null || agentId.Equals("customer"))
                return;
            Monitoring.Log(string.Format("AgentProcessing {0}", contactId), "Stats");
            Data.AgentProcessing obj = new Data.AgentProcessing();
            PrepareContactEvent(obj, contactId);
            obj.AgentId = agentId;
            obj.TeamId = teamId;
            // Although the event names an agent and a team, it is triggered on the contact's
            // dispatcher item (see the overload at 576).
            StatAgentProcessing(obj);
        }

        /// <summary>
        /// Sends a VoiceDisconnected event for the agent on the contact's item, without writing a
        /// log line.
        /// </summary>
        private void StatAgentVoiceDisconnected(string contactId, string agentId)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Data.VoiceDisconnected obj = new Data.VoiceDisconnected();
            PrepareContactEvent(obj, contactId);
            obj.AgentId = agentId;
            StatAgentVoiceDisconnected(obj);
        }

        /// <summary>
        /// This wrapper has no contact id guard. The event is stamped with the agent id and
        /// triggered on the agent's dispatcher item, with the contact and team as data.
        /// </summary>
        private void StatAgentDialing(string contactId, string agentId, string teamId)
        {
            Monitoring.Log(string.Format("AgentDialing {0}", contactId), "Stats");
            ZalriRex.Data.AgentDialing obj = new Data.AgentDialing();
            PrepareAgentEvent(obj, agentId);
            obj.ContactId = contactId;
            obj.TeamId = teamId;
            StatAgentDialing(obj);
        }

        /// <summary>
        /// The contact id must be non-empty even though the event is routed by agent id, on the
        /// agent item.
        /// </summary>
        private void StatAgentUnreachable(string contactId, string agentId)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Monitoring.Log(string.Format("AgentUnreachable {0}", contactId), "Stats");
            ZalriRex.Data.AgentUnreachable obj = new Data.AgentUnreachable();
            PrepareAgentEvent(obj, agentId);
            obj.ContactId = contactId;
            StatAgentUnreachable(obj);
        }

        /// <summary>
        /// Creates a new contact id as a GUID in "N" format: 32 hex digits without hyphens or
        /// braces.
        /// </summary>
        private string StatPhoneGetContactId()
        {
            return Guid.NewGuid().ToString("N");
        }

		public void StatPhoneContactRecordingStart(string contactId, string fileName, string counter)
		{
            if (string.IsNullOrEmpty(contactId))
                return;
            // This is captured before the counter is derived, and it is true only for an exact
            // empty string, not for null. It decides whether the recording is flagged as
            // auto-recorded below.
            bool empty = (counter == string.Empty);
		    // When no counter is given, it is taken from the file name's second dot-separated
		    // part. For example, "rec.2.wav" splits into "rec", "2" and "wav", giving "2".
		    if (string.IsNullOrEmpty(counter) && fileName != null && fileName.Contains("."))
		    {
		        var parts = fileName.Split('.');
                if (parts.Length > 1)
                    counter = parts[1];
		    }

		    // A counter of "0", whether passed in or derived, is sent as an empty string.
		    if (counter == "0")
		    {
		        counter = string.Empty;
		    }   
            
                // An originally empty counter also sets "@@AutoRecordedMode0". That flag makes
                // StatPhoneContactRecordingStop ignore stop requests for this contact.
                if (empty)
                    m_DispatcherClient.SetItemData(Dispatcher.DispatcherItemTypes.Contact, contactId, new string[] { "@@LastRecordingFile", "@@IsRecording", "@@AutoRecordedMode0" }, new object[] { fileName, true, true });
                else
                    m_DispatcherClient.SetItemData(Dispatcher.DispatcherItemTypes.Contact, contactId, new string[] { "@@LastRecordingFile", "@@IsRecording" }, new object[] { fileName, true });

                m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, contactId, "@@RecordingStart", new[] { fileName, counter });
                Monitoring.Log(string.Format("Recording start {0} {1} {2}", contactId, fileName, counter), "Stats");

		}
		public void StatPhoneContactRecordingStop(string contactId)
		{
            if (string.IsNullOrEmpty(contactId))
                return;
            if (m_DispatcherClient.GetItemData(Dispatcher.DispatcherItemTypes.Contact, contactId, "@@AutoRecordedMode0") == null)
            {
                m_DispatcherClient.SetItemData(Dispatcher.DispatcherItemTypes.Contact, contactId, "@@IsRecording", false);
                m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, contactId, "@@RecordingStop", null);
                Monitoring.Log(string.Format("Recording stop {0}", contactId), "Stats");
            }
		}


        /// <summary>
        /// Announces a consultation to the agent's dispatcher item with the raw destination, then
        /// sends a stat event with a simplified destination.
        /// </summary>
        private void StatTempConsultStarted(string contactId, string destination, string agentId, string recId, bool destinationIsInternal)
        {
            if (string.IsNullOrEmpty(contactId))
                return;

            m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Agent, agentId, "@@ConsultationStart", new object[] {contactId, destination});

            // Splitting on ':' and '@' pulls the user part out of a URI. For example, "sip:1234@x"
            // gives "sip", "1234" and "x", so the destination becomes "1234". Inputs with fewer
            // than three parts, such as "1234", are kept as they are.
            string[] tmp = destination.Split(':', '@');
            if (tmp.Length >= 3) { destination = tmp[1]; }
            
            Data.tempConsultNew obj = new Data.tempConsultNew();
            PrepareContactEvent(obj, contactId);
            obj.Destination = destination;
            obj.DestinationIsInternal = destinationIsInternal;

            // The consulting agent is recorded as the originator of the consultation.
            obj.Originator = agentId;
            obj.RecordingId = recId;
            StatTempConsultStarted(obj);
        }

        /// <summary>
        /// Reports whether the consultation leg connected and which agent was consulted.
        /// </summary>
        private void StatTempConsultProgress(string contactId, bool connected, string consultedAgent)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Data.tempConsultProgress obj = new Data.tempConsultProgress();
            PrepareContactEvent(obj, contactId);
            obj.Connected = connected;
            obj.ConsultedAgent = consultedAgent;
            StatTempConsultProgress(obj);
        }

        /// <summary>
        /// Tells the agent's item that the consultation stopped, then sends the end event. The
        /// transfered flag distinguishes a completed transfer from a plain hang-up of the
        /// consultation.
        /// </summary>
        private void StatTempConsultEnd(string contactId, string agentId, bool transfered)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Agent, agentId, "@@ConsultationStop", new object[] { contactId });
            Data.tempConsultEnd obj = new Data.tempConsultEnd();
            PrepareContactEvent(obj, contactId);
            obj.Transfer = transfered;
            StatTempConsultEnd(obj);
        }

        /// <summary>
        /// Records a forward request. The requestor id is stored in the event's AgentId field.
        /// </summary>
        private void StatTempForwardStart(string contactId, string destination, string requestorId)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Data.tempForwardRequest obj = new Data.tempForwardRequest();
            PrepareContactEvent(obj, contactId);
            obj.AgentId = requestorId;
            obj.Destination = destination;
            StatTempForwardStart(obj);
        }

        /// <summary>
        /// Records the outcome of a forward: whether it transferred, and whether the target was
        /// external.
        /// </summary>
        private void StatTempForwardResult(string contactId, bool success, bool external)
        {
            if (string.IsNullOrEmpty(contactId))
                return;
            Data.tempForwardResult obj = new Data.tempForwardResult();
            PrepareContactEvent(obj, contactId);
            obj.Transfered = success;
            obj.External = external;
            StatTempForwardResult(obj);
        }
        #region STAT EVENTS
        private void StatPhoneContactOverflow(Data.Overflow obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatActivityClosed(Data.ActivityIsClosed obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactOffered(Data.PhoneContactOffered obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactAccepted(Data.PhoneContactAccepted obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactRinging(Data.PhoneContactRinging obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatSetCustomerId(Data.SetCustomerId obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatSetContactListId(Data.SetContactListId obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactDialing(Data.PhoneContactDialing obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactConnected(Data.PhoneContactConnected obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactDisconnected(Data.ContactDisconnected obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactHeld(Data.ContactHeld obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactIVRStarted(Data.StartIVR obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactIVRInfo(Data.IVRInfo obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactIVREnded(Data.EndIVR obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactAmdResult(Data.AnswerMachineInfo obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactAmdAnalysisStarted(Data.AnswerMachineDetectionStart obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactSetLanguage(Data.SetLanguage obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactQueueStarted(Data.Enqueue obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactQueueEnded(Data.Dequeue obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatPhoneContactQueuePositionChanged(Data.QueuePositionChanged obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }

        /// <summary>
        /// These two carry agent data but are still routed to the contact's item by ContactId.
        /// </summary>
        private void StatAgentProcessing(Data.AgentProcessing obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatAgentVoiceDisconnected(Data.VoiceDisconnected obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }

        /// <summary>
        /// Agent events are keyed by AgentId on Agent items, filled in by PrepareAgentEvent.
        /// </summary>
        private void StatAgentDialing(Data.AgentDialing obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Agent, obj.AgentId, "@@StatEvent", obj); }
        private void StatAgentUnreachable(Data.AgentUnreachable obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Agent, obj.AgentId, "@@StatEvent", obj); }

        /// <summary>
        /// The consultation start and progress events go to the contact's item like the other
        /// contact events.
        /// </summary>
        private void StatTempConsultStarted(Data.tempConsultNew obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        private void StatTempConsultProgress(Data.tempConsultProgress obj) { m_DispatcherClient.TriggerItem(Dispatcher.DispatcherItemTypes.Contact, obj.ContactId, "@@StatEvent", obj); }
        #endregion
    }
}
