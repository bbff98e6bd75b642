/*
 * Carries out dispatcher commands for agents and query items: it starts outbound and consultation
 * calls, sends DTMF, starts and stops recordings, plays back recordings and voicemail, and reports
 * dialer progress back to the dispatcher. OnDoNewCall reads @@LowerLevelInfo and @@Preview from
 * the query item. From them it decides between a fresh manual dial and a consultation from an
 * existing conversation, where the destination may be an activity, a queue, an agent or an
 * external number. Numbering rules from m_Admin and the blacklist can block a dial before it is
 * dispatched. The recording handlers read and write the query item's @@RecordingSequence and
 * @@RecordingForbidden through m_DispatcherClient and act on conversations obtained from m_Core.
 */
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.TracingTools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriRex.ApplicationServer
{
    public partial class TortaVik : ICtiController
    {
        /// <summary>
        /// Handles a new-call command, acting only for Agent items. parameters must be a string
        /// array: [0] query item id, [1] dialed number, [2] activity id, [3] customer id, [4]
        /// contact list id, and optionally [5], which is passed on to GetCallerIdentification. The
        /// method returns nothing; each outcome is a dispatched dial, a raised make-call request, a
        /// queued consultation, a playback, or a not-allowed warning to the agent.
        /// </summary>
        private void OnDoNewCall(
                ZalriRex.Dispatcher.DispatcherItemTypes item,
                string itemId,
                string triggerId,
                object parameters)
        {
            // Commands for any other item type fall through and do nothing.
            if (item == ZalriRex.Dispatcher.DispatcherItemTypes.Agent)
            {
                // Fixed carrier id used as the fallback source of the default originator, the
                // prefix and the provider code when no rule or activity supplies them.
                const string defaultCarrierId = "defaultcarrier++++++++++++++++++";

                // Looked up once at the start; its DefaultOriginator becomes the starting source
                // address in the manual-dial paths.
                var defaultCarrier = m_Admin.GetCarrier(defaultCarrierId);
                var commandParams = parameters as string[];
                string lowerLevelInfo = null;
                bool sendOutShortCall = false;

                // Both keys are read in one call, and the result array follows the key order: [0]
                // is the conversation id (@@LowerLevelInfo) and [1] is the preview flag.
                var iQParameters = m_DispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Query, commandParams[0], "@@LowerLevelInfo", "@@Preview");

                string number = commandParams[1];

                // All spaces are removed so that " 030 1234 " becomes "0301234" before the
                // special-number checks, rule matching and blacklist lookup.
                if (number != null)
                    number = number.Trim().Replace(" ", String.Empty);

                // Starts empty and is filled along the way with the caller identity used for rule
                // matching and for the outbound originator header.
                string sourceAddress = string.Empty;

                // An empty conversation id means there is no existing call to consult from, so the
                // request is handled as a fresh dial.
                if (iQParameters != null)
                    lowerLevelInfo = iQParameters[0] as string;

                // A missing key or a value that is not a Boolean makes the cast fail; the empty
                // catch then leaves sendOutShortCall false.
                try
                {
                    if (iQParameters != null && iQParameters[1] != null)
                        sendOutShortCall = (Boolean)iQParameters[1];
                }
                catch { }

                try
                {
                    // Logging is wrapped so that a failure while formatting or writing the log
                    // line does not stop the command.
                    Monitoring.Log(String.Format("OnDoNewCall {0} {1} {2}: {3}", itemId, lowerLevelInfo, sendOutShortCall, String.Join(", ", commandParams)), "DispatcherEvt");
                }
                catch
                { }

                // "$" is reserved for a high-priority pickup and is handled before any rule or
                // blacklist check.
                if (number.Equals("$"))
                {
                    // high priority pickup
                    this.DispatchHighPriorityPickup(itemId);
                    return;
                }

                ZalriRex.Admin.NumberingRule match = null;

                // Fresh-dial branch: taken when there is no conversation id, or when the preview
                // flag is set even though a conversation id exists. For example, a conversation id
                // "abc" with Preview true still dials from here.
                if (String.IsNullOrEmpty(lowerLevelInfo) || sendOutShortCall)
                {
                    string relatedLocationId = null;
                    // Leaves relatedLocationId null when the agent has no known location.
                    this.m_LocationAgentLookup.TryGetValue(itemId, out relatedLocationId);

                    string fromUri = m_Core.UriByAssociationId(itemId);

                    Monitoring.Log(String.Format("Location:{0} From:{1}", relatedLocationId, fromUri), "TortaVik");

                    // Numbering rules and the blacklist are checked only when both the location
                    // and the agent URI are known; otherwise the code goes straight to dispatching
                    // the dial.
                    if (!String.IsNullOrEmpty(relatedLocationId) && !String.IsNullOrEmpty(fromUri))
                    {
                        ZalriRex.Admin.Agent agent = m_Admin.GetAgent(itemId);
                        ZalriRex.Admin.OutboundActivity relatedActivity = null;

                        // The preview short-call path matches rules of type ShortCallOut, using
                        // the activity's location and caller identity instead of the agent's.
                        if (sendOutShortCall)
                        {
                            /////////////////////////////////////////////
                            // short call number rule match (destination) handling
                            // tasks: determine the location going to use location of the activity
                            //        find numbering rule on activity location, activity caller identification

                            try
                            {
                                // When no activity id came with the command, activity, customer
                                // and contact list are read from the query item. Customer and
                                // contact list overwrite their slots only when non-null, and any
                                // failure is swallowed so the dial still proceeds.
                                if (String.IsNullOrEmpty(commandParams[2]))
                                {
                                    iQParameters = m_DispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Query, commandParams[0], "@@ActivityId", "@@CustomerId", "@@ContactListId");
                                    commandParams[2] = iQParameters[0] as string;
                                    if (iQParameters[1] != null)
                                        commandParams[3] = iQParameters[1] as string;

                                    if (iQParameters[2] != null)
                                        commandParams[4] = iQParameters[2] as string;
                                }
                            }
                            catch
                            { }

                            if (!String.IsNullOrEmpty(commandParams[2]))
                            {
                                // The "as" cast yields null for activities that are not outbound,
                                // so such an activity changes neither the location nor the source
                                // address.
                                relatedActivity = m_Admin.GetActivity(commandParams[2]) as ZalriRex.Admin.OutboundActivity;
                            }

                            var shortCallNumber = number;
                            if (relatedActivity != null)
                            {
                                // The activity's location, when set, replaces the agent's location
                                // for rule matching and for the later dial.
                                if (relatedActivity.LocationId != null)
                                    relatedLocationId = relatedActivity.LocationId;

                                // Source address priority: first the part of the activity
                                // originator before the first ';' (so "0301234;tag" gives
                                // "0301234"), then the agent's caller identification, then the
                                // default originator of the activity's carrier; if none applies it
                                // stays empty.
                                if (!String.IsNullOrEmpty(relatedActivity.Originator))
                                    sourceAddress = relatedActivity.Originator.Split(new string[] { ";" }, StringSplitOptions.None)[0];
                                else if (!String.IsNullOrEmpty(agent.CallerIdentification))
                                    sourceAddress = agent.CallerIdentification;
                                else
                                {
                                    var carrier = m_Admin.GetCarrier(relatedActivity.CarrierId);
                                    if (carrier != null && !String.IsNullOrEmpty(carrier.DefaultOriginator))
                                        sourceAddress = carrier.DefaultOriginator;
                                }

                                // The formatted number is used only for rule matching; the number
                                // that is later dialed and blacklist-checked stays unformatted.
                                shortCallNumber = HandleNumberFormat(number, relatedActivity.CampaignId, relatedLocationId);
                            }

                            match = m_Admin.GetMatchingNumberingRule(relatedLocationId, sourceAddress, shortCallNumber, ZalriRex.Admin.NumberingCallType.ShortCallOut);
                        }
                        else
                        {
                            if (agent != null)
                            {
                                // Manual dial starts from the default carrier's originator and
                                // switches to the agent's own caller identification when one is
                                // set.
                                sourceAddress = defaultCarrier.DefaultOriginator;

                                if (!String.IsNullOrEmpty(agent.CallerIdentification))
                                    sourceAddress = agent.CallerIdentification;

                                match = m_Admin.GetMatchingNumberingRule(relatedLocationId, sourceAddress, number, ZalriRex.Admin.NumberingCallType.ManualDial);
                            }

                            // Second attempt: when no rule matched on the caller id, the user part
                            // of the agent's URI is tried as the source address.
                            if (match == null)
                            {
                                fromUri = ExtractUserFromUriString(fromUri);
                                if (!String.IsNullOrEmpty(fromUri))
                                {
                                    match = m_Admin.GetMatchingNumberingRule(relatedLocationId, fromUri, number, ZalriRex.Admin.NumberingCallType.ManualDial);
                                }
                            }
                        }

                        // A missing match does not block the dial; only a matching rule with
                        // Allowed false stops it, after warning the agent.
                        if (match != null)
                        {
                            if (!match.Allowed)
                            {
                                if (agent != null)
                                    this.WarningDestinationNotAllowed(agent.Id);

                                return;
                            }
                        }

                        // The raw number is checked against the blacklist together with the
                        // related activity; any positive result blocks the dial.
                        var blackCheck = this.CheckBlackList(commandParams[0], relatedActivity, number, -1);

                        if (blackCheck > 0)
                        {
                            if (agent != null)
                                this.WarningDestinationNotAllowed(agent.Id);

                            // number is not allowed
                            return;
                        }
                    }

                    // Reached whether or not the rule and blacklist block ran; any exception while
                    // dispatching is logged and not rethrown.
                    try
                    {
                        if (sendOutShortCall)
                        {
                            // Runs again for the case where the rule block was skipped; unlike the
                            // earlier fill-in, it overwrites all three slots even with null
                            // values.
                            if (String.IsNullOrEmpty(commandParams[2]))
                            {
                                iQParameters = m_DispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Query, commandParams[0], "@@ActivityId", "@@CustomerId", "@@ContactListId");
                                commandParams[2] = iQParameters[0] as string;
                                commandParams[3] = iQParameters[1] as string;
                                commandParams[4] = iQParameters[2] as string;
                            }

                            string pluginId = null;

                            if (!String.IsNullOrEmpty(commandParams[2]))
                            {
                                try
                                {
                                    // A failed lookup, for example an unknown activity id, leaves
                                    // the plugin id null.
                                    pluginId = m_Admin.GetActivity(commandParams[2]).PluginId;
                                }
                                catch { }
                            }
                            // Preview dials pass the query item id, false as the tenth argument,
                            // and the activity's plugin id.
                            DispatchDialerManualDial(commandParams[0], number, ZalriRex.MediaType.Voice, null, itemId, null, commandParams[2], commandParams[3], commandParams[4], false, relatedLocationId, false, pluginId);
                        }
                        else
                        {
                            // Without an activity id the dial is sent with null instead of the
                            // query item id; with one, the query item id is passed. Both variants
                            // pass true as the tenth argument and an empty plugin id.
                            if (String.IsNullOrEmpty(commandParams[2]))
                                DispatchDialerManualDial(null, number, ZalriRex.MediaType.Voice, null, itemId, null, commandParams[2], commandParams[3], commandParams[4], true, relatedLocationId, false, String.Empty);
                            else
                                DispatchDialerManualDial(commandParams[0], number, ZalriRex.MediaType.Voice, null, itemId, null, commandParams[2], commandParams[3], commandParams[4], true, relatedLocationId, false, String.Empty);
                        }
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Log(ex);
                    }

                    // do not handle further
                }
                else
                {
                    // Consultation branch: the conversation id names a call that may already exist
                    // in m_Core.
                    var conversation = m_Core.GetConversation(lowerLevelInfo);

                    if (conversation != null)
                    {
                        // Looks for the agent among the parties of the existing conversation.
                        var relatedParty = conversation.GetPartyByAddress(itemId);

                        // If the agent is not yet a party, the whole command (item, id, trigger
                        // and parameters) is stored on the conversation under CallDispatcherLoad,
                        // a retrieve is requested for the query item, and nothing else happens
                        // here.
                        if (relatedParty == null)
                        {
                            conversation.SetUserData(ConversationExtraData.CallDispatcherLoad, new object[] { item, itemId, triggerId, parameters });

                            this.OnDoRetrieve(item, itemId, string.Empty, commandParams[0]);

                            return;
                        }

                        if (relatedParty != null)
                        {
                            // When an activity id came with the command, a consultation call is
                            // not started from this branch and the method returns silently.
                            if (!String.IsNullOrEmpty(commandParams[2]))
                                return;

                            //////////////////////////////////////
                            /// consultation call out

                            ZalriRex.Admin.IActivity activity = m_Admin.GetActivity(number);
                            // The number is first tried as an activity id, then as the key of an
                            // inbound voice activity.
                            if (activity == null)
                            {
                                activity = m_Admin.GetInboundActivity(number, ZalriRex.MediaType.Voice);
                            }

                            if (activity != null)
                            {
                                ///////////////////////
                                /// Activity as destination handling

                                Destination destination = InterpretDestination("consult", relatedParty.Location, conversation, (string)null);
                                // The consult destination is built from the party's location and
                                // marked with the contact role.
                                destination.Role = PartyRole.Contact;

                                // Holds the recording id that is sent in the x-cr-rec header and
                                // stored on the conversation.
                                string während;

                                // Only when neither the AlwaysAtBothEnd bit nor the
                                // SynchronizedPausing_Both bit is set does this leg get its own
                                // recording id: a new GUID written as 32 hex digits when the
                                // activity needs recording, otherwise an empty string.
                                if ((m_Admin.RecordingSettings.Mode & Admin.RecordingMode.AlwaysAtBothEnd) == 0 &&
                                    (m_Admin.RecordingSettings.Mode & Admin.RecordingMode.SynchronizedPausing_Both) == 0)
                                {
                                    während = m_Admin.RecordingNeeded(activity.Id) ? Guid.NewGuid().ToString("N") : string.Empty;

                                    // Stored so that later steps can find the recording id under
                                    // "x-cr-rec".
                                    conversation.Properties.Add("x-cr-rec", während);

                                    // Adds the agent header plus the customer's short ANI, the
                                    // recording id, the server id, the activity id and the
                                    // lower-level association to the destination.
                                    destination.RawValue = IncludeHeaders(destination.RawValue, m_Settings.AgentSpecialHeader, ("x-cr-ani=" + conversation.Customer.ShortANI), "x-cr-rec=" + während, "x-cr-acc=" + m_Settings.ServerId, ("x-cr-act=" + activity.Id), ("x-cr-con=" + conversation.GetUserData(ConversationExtraData.CallDispatcherLowerLevelAssociation)));
                                }
                                else
                                {
                                    // Same headers without x-cr-rec; the property is still
                                    // written, empty, so that later reads of "x-cr-rec" find an
                                    // entry.
                                    destination.RawValue = IncludeHeaders(destination.RawValue, m_Settings.AgentSpecialHeader, ("x-cr-ani=" + conversation.Customer.ShortANI), "x-cr-acc=" + m_Settings.ServerId, ("x-cr-act=" + activity.Id), ("x-cr-con=" + conversation.GetUserData(ConversationExtraData.CallDispatcherLowerLevelAssociation)));

                                    conversation.Properties.Add("x-cr-rec", string.Empty);
                                }

                                // The consult target must not be answered automatically.
                                destination.AutoAnswer = false;

                                // Raises the make-call request for the agent's party toward the
                                // activity destination and ends the command.
                                this.EvtMakeCallRequested(conversation, relatedParty, destination);
                                return;
                            }

                            /////////////////////
                            /// queue as direct destination handling

                            ZalriRex.Admin.Queue queue = m_Admin.GetQueueByShortCode(number);
                            // The number is tried first as a queue short code, then as a queue id.
                            if (queue == null)
                                queue = m_Admin.GetQueue(number);

                            if (queue != null)
                            {
                                // The agent's current call is put on hold before the consultation
                                // is queued.
                                this.OnDoHold(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, itemId, null, conversation.GetUserData(ConversationExtraData.CallDispatcherLowerLevelAssociation) as string);

                                // A new contact id becomes a new dispatcher query item; it is
                                // stored as TargetIQ so the conversation can be linked to it.
                                var newId = this.StatPhoneGetContactId();

                                conversation.SetUserData(ConversationExtraData.TargetIQ, newId);

                                // The order matters: the item is added, then its data is set, then
                                // it is triggered with @@Enqueue. @@LowerLevelInfo ties the new
                                // query to the existing conversation, and @@ConsultationRequestor
                                // names the agent who asked.
                                m_DispatcherClient.AddItem(ZalriRex.Dispatcher.DispatcherItemTypes.Query, newId);
                                m_DispatcherClient.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Query, newId, new string[] { "@@Queue", "@@Media", "@@LowerLevelInfo", "@@ConsultationRequestor", "@@AgentConnectionTimeout" }, new object[] { queue.Id, ZalriRex.MediaType.Voice, lowerLevelInfo, itemId, m_Settings.AgentConnectionTimeout });
                                m_DispatcherClient.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Query, newId, "@@Enqueue", null);

                                string recordingId = string.Empty;

                                try
                                {
                                    // A missing "x-cr-rec" entry throws, and the empty catch then
                                    // keeps the empty recording id.
                                    recordingId = conversation.Properties["x-cr-rec"];
                                }
                                catch { }

                                try
                                {
                                    // Statistics failures are ignored so they cannot undo the
                                    // already queued consultation.
                                    this.StatTempConsultStarted(conversation.GetUserData(ConversationExtraData.CallDispatcherLowerLevelAssociation) as string, queue.Id, conversation.Agent.Address, recordingId, true);
                                }
                                catch
                                { }

                                return;
                            }

                            ////////////////////////////////
                            /// agent as direct destination handling

                            ZalriRex.Admin.Agent agent = m_Admin.GetAgentByAccount(number);
                            // The number is tried first as an agent account, then as an agent id.
                            if (agent == null)
                                agent = m_Admin.GetAgent(number);

                            // No agent matched, so the number is treated as external: caller
                            // identification, rule replacements and the blacklist are applied
                            // before the agent lookup is retried.
                            if (agent == null)
                            {
                                ////////////////////////////////////
                                ///// outbound number match for direct agent dialing

                                sourceAddress = this.GetCallerIdentification(m_Core.UriByAssociationId(relatedParty.Address), relatedParty.Address, true, conversation.GetUserData(ConversationExtraData.CallDispatcherRelatedActivity) as ZalriRex.Admin.IActivity, (commandParams.Length > 5 && !String.IsNullOrEmpty(commandParams[5])) ? commandParams[5] : null);

                                // The calling agent is needed only to address a not-allowed
                                // warning.
                                ZalriRex.Admin.Agent callingAgent = m_Admin.GetAgent(itemId);

                                // Rules are matched only when the party has a location; otherwise
                                // match stays null and no replacement is applied.
                                if (!String.IsNullOrEmpty(relatedParty.Location))
                                {
                                    match = m_Admin.GetMatchingNumberingRule(relatedParty.Location, sourceAddress, number, ZalriRex.Admin.NumberingCallType.ManualDial);
                                }

                                if (match != null)
                                {
                                    if (!match.Allowed)
                                    {
                                        if (callingAgent != null)
                                            this.WarningDestinationNotAllowed(callingAgent.Id);

                                        return;
                                    }

                                    // A matching, allowed rule may rewrite the destination and the
                                    // source address before they are used any further.
                                    if (!String.IsNullOrEmpty(match.DestinationReplace))
                                    {
                                        number = match.ApplyDestinationReplacement(number);
                                    }

                                    if (!String.IsNullOrEmpty(match.SourceReplace))
                                    {
                                        sourceAddress = match.ApplySourceReplacement(sourceAddress);
                                    }
                                }

                                // The blacklist sees the number after rule replacement, with no
                                // activity context.
                                var blackCheck = this.CheckBlackList(commandParams[0], null, number, -1);

                                if (blackCheck > 0)
                                {
                                    if (callingAgent != null)
                                        this.WarningDestinationNotAllowed(callingAgent.Id);

                                    // number is not allowed
                                    return;
                                }

                                // Retried with the rewritten number, so a rule that maps an
                                // external number onto an agent account routes the call to that
                                // agent.
                                agent = m_Admin.GetAgentByAccount(number);
                                if (agent == null)
                                    agent = m_Admin.GetAgent(number);
                            }

                            string finalnumber = string.Empty;

                            if (agent != null)
                            {
                                // Same sequence as the queue case, except that @@Queue carries the
                                // agent id.
                                this.OnDoHold(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, itemId, null, conversation.GetUserData(ConversationExtraData.CallDispatcherLowerLevelAssociation) as string);

                                var newId = this.StatPhoneGetContactId();

                                conversation.SetUserData(ConversationExtraData.TargetIQ, newId);

                                m_DispatcherClient.AddItem(ZalriRex.Dispatcher.DispatcherItemTypes.Query, newId);
                                m_DispatcherClient.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Query, newId, new string[] { "@@Queue", "@@Media", "@@LowerLevelInfo", "@@ConsultationRequestor", "@@AgentConnectionTimeout" }, new object[] { agent.Id, ZalriRex.MediaType.Voice, lowerLevelInfo, itemId, m_Settings.AgentConnectionTimeout });
                                m_DispatcherClient.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Query, newId, "@@Enqueue", null);

                                string recordingId = string.Empty;

                                try
                                {
                                    recordingId = conversation.Properties["x-cr-rec"];
                                }
                                catch { }

                                try
                                {
                                    this.StatTempConsultStarted(conversation.GetUserData(ConversationExtraData.CallDispatcherLowerLevelAssociation) as string, agent.Id, conversation.Agent.Address, recordingId, true);
                                }
                                catch
                                { }

                                return;
                            }

                            /// external number routing

                            bool carrierSet = false;
                            // Keeps the number before any carrier prefix, so the fallback below
                            // can apply the default carrier's prefix instead.
                            string numberWithoutCarrier = number;

                            if (match != null)
                            {
                                // CarrierSelection may be a carrier id or a plain provider code.
                                // When a carrier with that id exists, its prefix is prepended and
                                // its Code becomes the provider; otherwise the selection text
                                // itself is the provider. For example, number "123" with carrier
                                // prefix "0" becomes "0123".
                                if (!String.IsNullOrEmpty(match.CarrierSelection))
                                {
                                    Destination dest = null;
                                    string removeAddr = null;
                                    string provider = match.CarrierSelection;
                                    var carrier = m_Admin.GetCarrier(match.CarrierSelection);
                                    // is it a carrier id?
                                    if (carrier != null)
                                    {
                                        // yes
                                        if (!string.IsNullOrEmpty(carrier.Prefix))
                                            number = carrier.Prefix + number;

                                        provider = carrier.Code;
                                    }
                                    // The destination is interpreted with the rule's carrier
                                    // selection, and its raw value is the base for the provider
                                    // header.
                                    dest = InterpretDestination(number, relatedParty.Location, match.CarrierSelection);
                                    removeAddr = dest.RawValue;

                                    // Only destinations that use a carrier get the x-cr-prov
                                    // header and count as having a carrier set.
                                    if (!string.IsNullOrEmpty(provider) && (dest == null || dest.UseCarrier))
                                    {
                                        number = IncludeHeaders(removeAddr, "x-cr-prov=" + provider);
                                        carrierSet = true;
                                    }
                                }
                            }

                            // Fallback to the default carrier when the rule named none or its
                            // destination did not use a carrier. The default carrier's prefix is
                            // applied to the number without the rule carrier's prefix.
                            if (!carrierSet)
                            {
                                number = numberWithoutCarrier;
                                var carrier = m_Admin.GetCarrier(defaultCarrierId);
                                if (carrier != null)
                                {
                                    if (!string.IsNullOrEmpty(carrier.Prefix))
                                        number = carrier.Prefix + number;
                                }
                                Destination dest = InterpretDestination(number, relatedParty.Location, defaultCarrierId);
                                string removeAddr = dest.RawValue;
                                // When the default destination does not use a carrier, number
                                // keeps the default prefix but carries no provider header.
                                if (dest == null || dest.UseCarrier)
                                {
                                    number = IncludeHeaders(removeAddr, "x-cr-prov=" + m_Admin.GetCarrier(defaultCarrierId).Code);
                                    carrierSet = true;
                                }
                            }

                            // Holds either a plain prefixed number or a raw destination string
                            // that already carries the provider header.
                            finalnumber = number;

                            // Every external consultation gets a new 32-hex-digit recording id,
                            // whatever the recording settings are.
                            conversation.Properties.Add("x-cr-rec", Guid.NewGuid().ToString("N"));
                            // The final number is interpreted again, this time in the context of
                            // the conversation, to build the actual target.
                            Destination realTarget = InterpretDestination(finalnumber, relatedParty.Location, conversation, (string)null);
                            realTarget.Role = PartyRole.Contact;
                            realTarget.RawValue = IncludeHeaders(realTarget.RawValue, m_Settings.AgentSpecialHeader);
                            realTarget.AutoAnswer = false;

                            if (agent != null && m_Settings.ConsultationModelIsFull)
                                realTarget.Address = agent.Id;

                            // The pattern is a format string whose {0} receives the source
                            // address; for example, "x-src={0}" with "0301234" adds the header
                            // "x-src=0301234".
                            if (!string.IsNullOrEmpty(m_Settings.OutboundOriginatorPattern))
                                realTarget.RawValue = IncludeHeaders(
                                    realTarget.RawValue,
                                    string.Format(m_Settings.OutboundOriginatorPattern, sourceAddress));


                            // Raises the make-call request from the agent's party to the external
                            // target.
                            this.EvtMakeCallRequested(conversation, relatedParty, realTarget);
                        }
                    }
                    else
                    {
                        ///////////////////////
                        /// route point special handling
                        /// 

                        if (number.StartsWith("*"))
                        {
                            ///////////////////////
                            /// route point special handling
                            /// playback the specified recording
                            /// 
                            /// playback last if we only have the wildcard
                            /// 

                            if (number.Equals("*"))
                            {
                                // A bare "*" plays the last recorded conversation of the query
                                // item.
                                this.ListenLastConversationRecording(itemId, commandParams[0]);
                            }
                            else
                            {
                                ///////////////////////
                                /// route point special handling
                                /// playback the specified recording and resource
                                string contactRecDetails = number.Substring(1);
                                // "*rec7;resA" plays recording "rec7" with "resA" as the third
                                // argument, and "*rec7" passes null instead. More than one ';'
                                // matches neither case and nothing is played.
                                var tmp = contactRecDetails.Split(new char[] { ';' });
                                if (tmp.Length == 2)
                                {
                                    ListenRecording(itemId, tmp[0], tmp[1]);
                                }
                                else if (tmp.Length == 1)
                                {
                                    ListenRecording(itemId, tmp[0], null);
                                }
                            }
                        }
                        else
                        {
                            // Manual dial for a conversation id that m_Core does not know. The
                            // source address comes from the activity's carrier or the default
                            // carrier, and the whole path is wrapped so that errors are logged and
                            // not rethrown.
                            try
                            {
                                string relatedLocationId = null;
                                this.m_LocationAgentLookup.TryGetValue(itemId, out relatedLocationId);

                                string fromUri = m_Core.UriByAssociationId(itemId);

                                Monitoring.Log(String.Format("Location:{0} From:{1}", relatedLocationId, fromUri), "TortaVik");

                                ZalriRex.Admin.Agent callingAgent = null;
                                ZalriRex.Admin.OutboundActivity relatedActivity = null;
                                if (!String.IsNullOrEmpty(relatedLocationId) && !String.IsNullOrEmpty(fromUri))
                                {
                                    callingAgent = m_Admin.GetAgent(itemId);

                                    if (!String.IsNullOrEmpty(commandParams[2]))
                                    {
                                        relatedActivity = m_Admin.GetActivity(commandParams[2]) as ZalriRex.Admin.OutboundActivity;
                                    }

                                    string numberForActNumberRule = number;

                                    if (relatedActivity != null)
                                    {
                                        // As in the fresh-dial branch, the formatted number serves
                                        // only for rule matching.
                                        numberForActNumberRule = HandleNumberFormat(number, relatedActivity.CampaignId, relatedLocationId);
                                    }

                                    if (callingAgent != null)
                                    {
                                        if (relatedActivity != null)
                                        {
                                            var relatedCarrier = m_Admin.GetCarrier(relatedActivity.CarrierId);

                                            if (relatedCarrier != null)
                                                sourceAddress = relatedCarrier.DefaultOriginator;
                                        }

                                        // Falls back to the default carrier's originator when the
                                        // activity has no carrier or the carrier has no default
                                        // originator.
                                        if (String.IsNullOrEmpty(sourceAddress))
                                            sourceAddress = defaultCarrier.DefaultOriginator;

                                        match = m_Admin.GetMatchingNumberingRule(relatedLocationId, sourceAddress, numberForActNumberRule, ZalriRex.Admin.NumberingCallType.ManualDial);
                                    }

                                    if (match == null)
                                    {
                                        fromUri = ExtractUserFromUriString(fromUri);
                                        if (!String.IsNullOrEmpty(fromUri))
                                        {
                                            match = m_Admin.GetMatchingNumberingRule(relatedLocationId, fromUri, numberForActNumberRule, ZalriRex.Admin.NumberingCallType.ManualDial);
                                        }
                                    }

                                    if (match != null)
                                    {
                                        if (!match.Allowed)
                                        {
                                            if (callingAgent != null)
                                                this.WarningDestinationNotAllowed(callingAgent.Id);

                                            return;
                                        }
                                    }
                                }

                                // Unlike the fresh-dial branch, the blacklist is checked here even
                                // when the location or the URI is unknown.
                                var blackCheck = this.CheckBlackList(commandParams[0], relatedActivity, number, -1);

                                if (blackCheck > 0)
                                {
                                    if (callingAgent != null)
                                        this.WarningDestinationNotAllowed(callingAgent.Id);

                                    return;
                                }

                                // Both variants pass true as the tenth argument and as the twelfth
                                // argument, and null as the plugin id; the query item id is passed
                                // only when an activity id is present.
                                if (String.IsNullOrEmpty(commandParams[2]))
                                    DispatchDialerManualDial(null, number, ZalriRex.MediaType.Voice, null, itemId, null, commandParams[2], commandParams[3], commandParams[4], true, relatedLocationId, true, null);
                                else
                                    DispatchDialerManualDial(commandParams[0], number, ZalriRex.MediaType.Voice, null, itemId, null, commandParams[2], commandParams[3], commandParams[4], true, relatedLocationId, true, null);
                            }
                            catch (Exception ex)
                            {
                                Monitoring.Log(ex);
                            }
                        }
                    }
                }
            }
        }

        private void OnDoSendDtmf(
                ZalriRex.Dispatcher.DispatcherItemTypes item,
                string itemId,
                string triggerId,
                object parameters)
        {
            try
            {
                if (item == ZalriRex.Dispatcher.DispatcherItemTypes.Query)
                {
                    // With a single key, the result is used directly as the conversation id rather
                    // than as an array.
                    string lowerLevelInfo = m_DispatcherClient.GetItemData(item, itemId, "@@LowerLevelInfo") as string;

                    Monitoring.Log(String.Format("OnDoSendDtmf {0} {1}", itemId, parameters), "DispatcherEvt");

                    var conversation = m_Core.GetConversation(lowerLevelInfo);

                    if (conversation != null)
                    {
                        var agent = conversation.Agent;

                        ICtiParty relatedParty = null;

                        if (agent != null)
                        {
                            // When the agent has no related party, no digits are sent.
                            relatedParty = conversation.GetRelatedParty(agent);

                            if (relatedParty != null)
                            {
                                relatedParty.SendDtmf(parameters as string);
                            }
                        }
                        else
                        {
                            if (conversation.Customer != null)
                            {
                                conversation.Customer.SendDtmf(parameters as string);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), "TortaVik", MonitoringLevel.Flaw);
            }
        }

        /// <summary>
        /// Property-change handler: only when DropConnectionOnPause is enabled and the item is an
        /// agent is the agent's conversation killed, and only if it has no parties left.
        /// </summary>
        private void OnVoiceConnectionNotNeeded(
                ZalriRex.Dispatcher.DispatcherItemTypes item,
                string itemId,
                string propertyName,
                object value)
        {
            if (m_Settings.DropConnectionOnPause &&
                item == ZalriRex.Dispatcher.DispatcherItemTypes.Agent)
            {
                var conversation = m_Core.GetConversationByAssociationId(itemId);

                if (conversation != null && conversation.Parties.Length == 0)
                    conversation.Kill();
            }
        }

        /// <summary>
        /// Starts recording for the query item named in parameters, acting only for Agent items.
        /// The recording mode comes from the stored sequence or from whether recording is needed,
        /// and the resulting sequence is written back so that the next start reuses it.
        /// </summary>
        private void OnDoStartRecording(
                ZalriRex.Dispatcher.DispatcherItemTypes item,
                string itemId,
                string triggerId,
                object parameters)
        {
            if (item == ZalriRex.Dispatcher.DispatcherItemTypes.Agent)
            {
                string queryAssoc = (string)parameters;
                // -1 means no recording has yet been started for this query.
                int sequence = -1;
                var value = RecordingAuthorizationMode.None;

                Monitoring.Log(
                            String.Format("OnDoStartRecording {0} {1}", itemId, queryAssoc),
                            "DispatcherEvt");

                object[] queryProperties = m_DispatcherClient.GetItemData(
                                                                    ZalriRex.Dispatcher.DispatcherItemTypes.Query,
                                                                    queryAssoc,
                                                                    "@@LowerLevelInfo",
                                                                    "@@RecordingSequence",
                                                                    "@@RecordingForbidden");

                string lowerLevelInfo = queryProperties[0] as string;

                // The stored value must be a boxed int for this cast to succeed.
                if (queryProperties[1] != null)
                    sequence = (int)queryProperties[1];

                // The authorization mode is accepted as the enum itself, as an int or as an enum
                // name; any other type leaves None. Enum.Parse throws on a name that is not
                // defined.
                if (queryProperties[2] != null)
                {
                    if (queryProperties[2] is RecordingAuthorizationMode)
                    {
                        value = (RecordingAuthorizationMode)queryProperties[2];
                    }
                    else if (queryProperties[2] is Int32)
                    {
                        value = (RecordingAuthorizationMode)(Int32)queryProperties[2];
                    }
                    else if (queryProperties[2] is String)
                    {
                        value = (RecordingAuthorizationMode)Enum.Parse(typeof(RecordingAuthorizationMode), (string)queryProperties[2]);
                    }
                }

                var conversation = m_Core.GetConversation(lowerLevelInfo);

                ZalriRex.Admin.IActivity relatedActivity = null;
                try
                {
                    // Any exception here, including from a missing conversation, leaves
                    // relatedActivity null.
                    relatedActivity = conversation.GetUserData(ConversationExtraData.CallDispatcherRelatedActivity) as ZalriRex.Admin.IActivity;
                }
                catch { }

                // A stored sequence wins as the mode; for example, 3 gives mode 3. Otherwise the
                // mode is 1 when recording is needed for the related activity, or globally when
                // there is none, and 0 when it is not.
                int mode = 1;

                if (sequence > -1)
                    mode = sequence;
                else if (relatedActivity != null)
                {
                    if (m_Admin.RecordingNeeded(relatedActivity.Id))
                        mode = 1;
                    else
                        mode = 0;
                }
                else
                {
                    if (m_Admin.RecordingNeeded(null))
                        mode = 1;
                    else
                        mode = 0;
                }

                int newSeq;

                // In PausingRecording mode a one-shot flag on the query item can be passed to
                // StartRecording; a missing or unreadable flag counts as false.
                if ((m_Admin.RecordingSettings.Mode & Admin.RecordingMode.PausingRecording) != 0)
                {
                    bool ignore = false;

                    try
                    {
                        object ign = m_DispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Query, queryAssoc, "@@IgnoreNextRecordingSingleFileMode");

                        if (ign != null)
                            ignore = (bool)ign;
                    }
                    catch { }

                    newSeq = conversation.StartRecording(mode, value, m_Admin.RecordingSettings, ignore);

                    // The flag is reset after use, so it affects only one start.
                    if (ignore)
                        m_DispatcherClient.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Query, queryAssoc, "@@IgnoreNextRecordingSingleFileMode", false);
                }
                else
                {
                    newSeq = conversation.StartRecording(mode, value, m_Admin.RecordingSettings, false);
                }

                // A negative result is not stored. For example, the first start with sequence -1
                // and recording needed uses mode 1; if it returns 4, the next start uses mode 4.
                if (newSeq >= 0)
                    m_DispatcherClient.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Query, queryAssoc, "@@RecordingSequence", newSeq);
            }
        }

        /// <summary>
        /// Stops recording on the conversation of a query item. For Agent items the query id is
        /// taken from parameters, for Query items it is the item id itself, and any other item type
        /// does nothing.
        /// </summary>
        private void OnDoStopRecording(
                ZalriRex.Dispatcher.DispatcherItemTypes item,
                string itemId,
                string triggerId,
                object parameters)
        {
            string queryAssoc = null;
            if (item == ZalriRex.Dispatcher.DispatcherItemTypes.Agent)
            {
                queryAssoc = (string)parameters;
            }
            else if (item == ZalriRex.Dispatcher.DispatcherItemTypes.Query)
            {
                queryAssoc = itemId;
            }

            if (queryAssoc != null)
            {
                Monitoring.Log(
                            String.Format("OnDoStopRecording {0} {1}", itemId, queryAssoc),
                            "DispatcherEvt");

                object[] queryProperties = m_DispatcherClient.GetItemData(
                                                                    ZalriRex.Dispatcher.DispatcherItemTypes.Query,
                                                                    queryAssoc,
                                                                    "@@LowerLevelInfo",
                                                                    "@@RecordingSequence",
                                                                    "@@RecordingForbidden");

                var conversation = m_Core.GetConversation(queryProperties[0] as string);

                var value = RecordingAuthorizationMode.None;

                // The authorization mode is decoded the same way as in OnDoStartRecording and
                // defaults to None.
                if (queryProperties[2] != null)
                {
                    if (queryProperties[2] is RecordingAuthorizationMode)
                    {
                        value = (RecordingAuthorizationMode)queryProperties[2];
                    }
                    else if (queryProperties[2] is Int32)
                    {
                        value = (RecordingAuthorizationMode)(Int32)queryProperties[2];
                    }
                    else if (queryProperties[2] is String)
                    {
                        value = (RecordingAuthorizationMode)Enum.Parse(typeof(RecordingAuthorizationMode), (string)queryProperties[2]);
                    }
                }

                // The conversation is looked up from @@LowerLevelInfo and must exist for this call
                // to succeed.
                conversation.StopRecording(value);
            }
        }

        /// <summary>
        /// parameters must be an object array: [0] query item id, [1] a Boolean that chooses play
        /// or stop, and [2] a recording reference of the form "resourceId/recordingId". Only Agent
        /// items are handled.
        /// </summary>
        private void OnDoRecordingListen(
                ZalriRex.Dispatcher.DispatcherItemTypes item,
                string itemId,
                string triggerId,
                object parameters)
        {
            if (item == ZalriRex.Dispatcher.DispatcherItemTypes.Agent)
            {
                object[] paramsArray = parameters as object[];

                var queryItem = paramsArray[0] as string;
                var playBack = (Boolean)paramsArray[1];
                var recording = paramsArray[2] as string;

                Monitoring.Log(
                            String.Format("OnDoRecordingListen {0} {1} {2}", itemId, queryItem, playBack),
                            "DispatcherEvt");

                if (recording != null)
                {
                    if (playBack)
                    {
                        try
                        {
                            // "res1/rec9" yields resource "res1" and recording "rec9"; without a
                            // '/' the access to temp[1] throws, and the catch below logs it.
                            var temp = recording.Split(new char[] { '/' });
                            if (!string.IsNullOrEmpty(temp[0]))
                            {
                                var resource = m_Admin.GetResource(temp[0]);
                                if (resource != null)
                                {
                                    // The resource's RecordingPlayer is passed to ListenRecording
                                    // together with the recording id.
                                    var player = resource.RecordingPlayer;

                                    ListenRecording(itemId, temp[1], player);
                                }
                                else
                                    Monitoring.Log($"Could not retrive resource with id {temp[0]}", "TortaVik");
                            }
                            else
                                Monitoring.Log($"No resource id found in {recording}", "TortaVik");
                        }
                        catch (Exception ex)
                        {
                            Monitoring.Log(ex, "TortaVik");
                        }
                    }
                    else
                    {
                        // Stopping clears the agent's active listen conversation, but only when it
                        // has no customer, so a call with a customer is left alone.
                        var conversation = m_DispatcherClient.GetItemData(item, itemId, "@@ActiveRecordingListenConversation") as string;

                        if (!string.IsNullOrEmpty(conversation))
                        {
                            var conv = m_Core.GetConversation(conversation);
                            if (conv != null && conv.Customer == null)
                                conv.Clear();
                        }
                    }
                }
                else
                {
                    Monitoring.Log(String.Format("No recording is specified while  requesting recording listen", new object[] { }), "TortaVik");
                }
            }
        }

        /// <summary>
        /// Same layout of parameters as OnDoRecordingListen. When no recording reference is given,
        /// the voicemail and its resource are read from the query item in [0] instead.
        /// </summary>
        private void OnDoVoicemailListen(
                ZalriRex.Dispatcher.DispatcherItemTypes item,
                string itemId,
                string triggerId,
                object parameters)
        {
            if (item == ZalriRex.Dispatcher.DispatcherItemTypes.Agent)
            {
                object[] paramsArray = parameters as object[];

                var queryItem = paramsArray[0] as string;
                var playBack = (Boolean)paramsArray[1];
                var recording = paramsArray[2] as string;

                Monitoring.Log(
                            String.Format("OnDoVoicemailListen {0} {1} {2}", itemId, queryItem, playBack),
                            "DispatcherEvt");

                if (recording != null)
                {
                    if (playBack)
                    {
                        try
                        {
                            var temp = recording.Split(new char[] { '/' });
                            if (!string.IsNullOrEmpty(temp[0]))
                            {
                                var resource = m_Admin.GetResource(temp[0]);
                                if (resource != null)
                                {
                                    var player = resource.RecordingPlayer;

                                    ListenRecording(itemId, temp[1], player);
                                }
                                else
                                    Monitoring.Log($"Could not retrive resource with id {temp[0]}", "TortaVik");
                            }
                            else
                                Monitoring.Log($"No resource id found in {recording}", "TortaVik");
                        }
                        catch (Exception ex)
                        {
                            Monitoring.Log(ex, "TortaVik");
                        }
                    }
                    else
                    {
                        var conversation = m_DispatcherClient.GetItemData(item, itemId, "@@ActiveRecordingListenConversation") as string;

                        if (!string.IsNullOrEmpty(conversation))
                        {
                            var conv = m_Core.GetConversation(conversation);
                            if (conv != null && conv.Customer == null)
                                conv.Clear();
                        }
                    }
                }
                else
                {
                    // Without a recording reference, the query item id is required to find the
                    // voicemail.
                    if (string.IsNullOrEmpty(queryItem))
                    {
                        Monitoring.Log("ContactId not specified while handling OnDoVoicemailListen!", "TortaVik");
                        return;
                    }

                    if (playBack)
                    {
                        try
                        {
                            // [0] is the voicemail recording id and [1] is the id of the resource
                            // that holds it.
                            object[] resources = m_DispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Query, queryItem, "@@Voicemail", "@@VoicemailResource");

                            string recordingId = resources[1] as string;

                            if (!string.IsNullOrEmpty(recordingId))
                            {
                                var resource = m_Admin.GetResource(recordingId);
                                if (resource != null)
                                {
                                    var player = resource.RecordingPlayer;

                                    ListenRecording(itemId, resources[0] as string, player);
                                }
                                else
                                    Monitoring.Log($"Could not retrive resource with id {recordingId}", "TortaVik");
                            }
                            else
                                Monitoring.Log($"@@VoicemailResource is not  available on the dispatcher for contact {queryItem}", "TortaVik");
                        }
                        catch (Exception ex)
                        {
                            Monitoring.Log(ex, "TortaVik");
                        }
                    }
                    else
                    {
                        // Stopping works the same way whether or not a recording reference was
                        // given.
                        var conversation = m_DispatcherClient.GetItemData(item, itemId, "@@ActiveRecordingListenConversation") as string;

                        if (!string.IsNullOrEmpty(conversation))
                        {
                            var conv = m_Core.GetConversation(conversation);
                            if (conv != null && conv.Customer == null)
                                conv.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// parameters holds [0] the query item id and [1] a Boolean that chooses play or stop.
        /// Playing starts the last conversation recording of that query item; stopping clears the
        /// listen conversation when it has no customer.
        /// </summary>
        private void OnDoLastConversationListen(
                ZalriRex.Dispatcher.DispatcherItemTypes item,
                string itemId,
                string triggerId,
                object parameters)
        {
            if (item == ZalriRex.Dispatcher.DispatcherItemTypes.Agent)
            {
                object[] paramsArray = parameters as object[];

                var queryItem = paramsArray[0] as string;
                var playBack = (Boolean)paramsArray[1];

                Monitoring.Log(
                            String.Format("OnDoLastConversationListen {0} {1} {2}", itemId, queryItem, playBack),
                            "DispatcherEvt");

                if (playBack)
                {
                    try
                    {
                        this.ListenLastConversationRecording(itemId, queryItem);
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Log(ex, "TortaVik");
                    }
                }
                else
                {
                    var conversation = m_DispatcherClient.GetItemData(item, itemId, "@@ActiveRecordingListenConversation") as string;

                    if (!string.IsNullOrEmpty(conversation))
                    {
                        var conv = m_Core.GetConversation(conversation);
                        if (conv != null && conv.Customer == null)
                            conv.Clear();
                    }
                }
            }
        }

        private void DispatchDialerSetCallProgress(
                                            string dialId,
                                            ZalriRex.DialingState state,
                                            ZalriRex.DialDisconnectionReason reason,
                                            string relatedAgent)
        {
            if (String.IsNullOrEmpty(dialId))
                return;

            try
            {
                m_DispatcherClient.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Query, dialId, "@@DialState", state.ToString());

                if (state == DialingState.Idle)
                    m_DispatcherClient.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Query, dialId, "@@DisconnectReason", reason.ToString());

                Monitoring.Log(String.Format("DialingProgress {0} {1} {2}", dialId, state.ToString(), reason.ToString()), "DispatcherCmd");

                this.m_DispatcherClient.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Query, dialId, "@@DialingProgress", new string[] { state.ToString(), reason.ToString(), relatedAgent });
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "TortaVik");
            }
        }

        /// <summary>
        /// Tells the dispatcher that the agent is online for the dialer, passing the activity id or
        /// an empty string when there is no activity.
        /// </summary>
        private void DispatchDialerSetAgentOnline(
                                            string agentId,
                                            ZalriRex.Admin.IActivity act)
        {
            try
            {
                Monitoring.Log(String.Format("DialerAgentOnline {0} {1}", agentId, (act == null ? String.Empty : act.Id)), "DispatcherCmd");

                this.m_DispatcherClient.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, agentId, "@@DialerAgentOnline", (act == null ? String.Empty : act.Id));
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "TortaVik");
            }
        }

        /// <summary>
        /// Tells the dispatcher that the agent is in wrap-up for the dialer; the trigger carries no
        /// data, and errors are only logged.
        /// </summary>
        private void DispatchDialerSetAgentWrapup(
                                            string agentId)
        {
            try
            {
                Monitoring.Log(String.Format("DialerAgentWrapup {0}", agentId), "DispatcherCmd");

                this.m_DispatcherClient.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Agent, agentId, "@@DialerAgentWrapup", null);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex, "TortaVik");
            }
        }
    }
}
