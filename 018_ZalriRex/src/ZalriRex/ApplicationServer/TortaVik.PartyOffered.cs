/*
 * Handles a call offered to this controller: it decides whether the call may proceed and where it
 * goes, and stamps the conversation with properties and user data for the IVR, queue and
 * statistics code further on. The caller must come with a location and from either a registered
 * phone or a gateway. The call is then checked against numbering rules and a blacklist. Calls that
 * resolve to an inbound activity go through line limits, planning, rejection, an IVR preprocessor
 * or a queue. Calls with no activity become direct calls to a registered device or agent account,
 * phone commands, or are rejected. SendCustomInfo is a separate callback that pushes custom info
 * to a party passed as an object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Mail;
using System.Timers;
using System.Text.RegularExpressions;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using Belnolia.Applications;
using ZalriRex.Tools.Collections;
using ZalriRex.Dispatcher;
using System.Xml.XPath;
using ZalriRex.Admin;
using ZalriRex.Interaction;

namespace ZalriRex.ApplicationServer
{
    public partial class TortaVik : ICtiController
    {
        /// <summary>
        /// Call is made to destination. Add extra conversation properties in order to pass more details to the IVR application
        /// </summary>
        public void EvtPartyOffered(ICtiConversation conversation, ICtiParty party)
        {
            // Logged before any checks, so every offer appears in monitoring, including those
            // rejected below.
            Monitoring.Log(String.Format("Party {0}({2}) in conversation {1} is offered on controller {3} (ANI:{4}, DNIS:{5})", party.DeviceDescription, conversation.Id, party.Role, m_Settings.ServerId, party.ANI, party.DNIS), "TortaVik");

            string key = null;
            string userData = null;
            // Values left on the conversation by earlier handling take priority over the
            // x-cr-con-* properties read below.
            string lastActivityId = conversation.GetUserData(ConversationExtraData.Stat_Activity_Guid) as string;
            string contactGuid = conversation.GetUserData(ConversationExtraData.CALLBACK_LastContactGuid) as string;
            // Stays CallbackRequest unless the contact id comes only from the x-cr-con-con
            // property, which marks a scheduled callback.
            RelationTypes relationType = RelationTypes.CallbackRequest;
            if (lastActivityId == null)
            {
                lastActivityId = conversation.Properties["x-cr-con-act"];

            }
            if (contactGuid == null)
            {
                // For a scheduled callback, the conversation whose x-cr-con property equals this
                // contact id gets this conversation's id stored under X__cr_con_callback, which
                // links the two calls.
                contactGuid = conversation.Properties["x-cr-con-con"];
                if (contactGuid != null)
                {
                    relationType = RelationTypes.CallbackRequestSchedule;
                    ConversationProperties cd = new ConversationProperties();
                    cd.Add("x-cr-con", contactGuid);
                    m_Core.GetConversation(cd).SetUserData(ConversationExtraData.X__cr_con_callback, conversation.Id);
                }
            }
            // These properties travel with the conversation to the IVR application: the HTTP root,
            // a recording id and the recording mode as an integer.
            if (!string.IsNullOrEmpty(m_Settings.HttpServerRoot)) conversation.Properties.Add("x-cr-hsr", m_Settings.HttpServerRoot);
            // A recording id that is already present is kept. Otherwise a new GUID in "N" format
            // (32 hex digits, no dashes) is added.
            if (string.IsNullOrEmpty(conversation.Properties["x-cr-rec"])) conversation.Properties.Add("x-cr-rec", Guid.NewGuid().ToString("N"));
            conversation.Properties.Add("x-cr-rcm", ((int)m_Admin.RecordingSettings.Mode).ToString());
            
            // x-cr-cid defaults to the party's ID only when no earlier step set it.
            if (string.IsNullOrEmpty(conversation.Properties["x-cr-cid"])) conversation.Properties.Add("x-cr-cid", party.ID);

            string shortANI = party.ShortANI;
            string shortDNIS = party.ShortDNIS;
            bool agentOriginated = false;
            string numberingRuleANI = party.ANI;
            NumberingRule matchingNumberingRule = null;
            Agent agent = null;
            // A call with no location is refused with 486 before any rule is looked up.
            if (!string.IsNullOrEmpty(party.Location))
            {
                // An ANI that resolves to a registered device URI means the call comes from a
                // phone. The rule is looked up first by the agent's account, if one is found for
                // party.Address, and then by the short ANI.
                if (!string.IsNullOrEmpty(m_Core.UriByRegistrationId(numberingRuleANI)))
                {
                    agent = m_Admin.GetAgent(party.Address);
                    if (agent != null)
                        matchingNumberingRule = m_Admin.GetMatchingNumberingRule(party.Location, agent.Account, party.ShortDNIS, NumberingCallType.InFromPhone);
                    if (matchingNumberingRule == null)
                        matchingNumberingRule = m_Admin.GetMatchingNumberingRule(party.Location, party.ShortANI, party.ShortDNIS, NumberingCallType.InFromPhone);
                }
                else if (m_Core.IsGatewayRelated(numberingRuleANI) || !string.IsNullOrEmpty(party.ResourceId))
                {
                    agentOriginated = true;
                    matchingNumberingRule = m_Admin.GetMatchingNumberingRule(party.Location, party.ShortANI, party.ShortDNIS, NumberingCallType.InFromGateway);
                }
                else
                {
                    // Neither a registered phone nor a gateway: the call is refused with 486.
                    Monitoring.Log(String.Format("Rejecting call (ANI:{0}, DNIS:{1}) because it is not coming from a gateway and not from a registered phone", party.ANI, party.DNIS), "TortaVik");
                    conversation.Clear((int)ResultCode.I__486__Busy_Here);
                    return;
                }
            }
            else
            {
                Monitoring.Log(string.Format("Rejecting call (ANI:{0}, DNIS:{1}) because it is not linked to a location", party.ANI, party.DNIS), "TortaVik");
                conversation.Clear((int)ResultCode.I__486__Busy_Here);
                return;
            }

            // With no matching rule, the call goes on with the raw short ANI and DNIS.
            if (matchingNumberingRule != null)
            {
                // A rule that forbids the call clears it with 486. An identified agent is also
                // warned that the destination is not allowed.
                if (!matchingNumberingRule.Allowed)
                {
                    conversation.Clear((int)ResultCode.I__486__Busy_Here);
                    if (agent != null)
                        WarningDestinationNotAllowed(agent.Id);
                    return;
                }

                if (!string.IsNullOrEmpty(matchingNumberingRule.DestinationReplace))
                {
                    // Only the local shortDNIS and shortANI are rewritten. The party's own
                    // ShortDNIS and ShortANI keep their original values.
                    shortDNIS = matchingNumberingRule.ApplyDestinationReplacement(shortDNIS);
                }
                if (!string.IsNullOrEmpty(matchingNumberingRule.SourceReplace))
                {
                    shortANI = matchingNumberingRule.ApplySourceReplacement(shortANI);
                }
            }

            // The blacklist is checked against the party's original short DNIS, not the rewritten
            // one. Any positive result refuses the call.
            if (CheckBlackList(null, null, party.ShortDNIS, -1) > 0)
            {
                conversation.Clear((int)ResultCode.I__486__Busy_Here);
                if (agent != null)
                    WarningDestinationNotAllowed(agent.Id);
                return;
            }

            // A new contact id is created for statistics. Every later Stat* call and the ACD
            // enqueue refer to the contact by this id.
            userData = StatPhoneGetContactId();
            conversation.SetUserData(ConversationExtraData.Stat_Contact_Guid, userData);

            InboundActivity inboundActivity = null;
            // A callback's known activity id is loaded directly, and the result is null if it is
            // not an InboundActivity. Otherwise the activity is found from the rewritten DNIS, the
            // phone media type and the x-cr-prov property.
            if (!string.IsNullOrEmpty(lastActivityId))
                inboundActivity = m_Admin.GetActivity(lastActivityId) as InboundActivity;
            else
                inboundActivity = m_Admin.GetInboundActivity(shortDNIS, ZalriRex.MediaType.Phone, conversation.Properties["x-cr-prov"]);

            Monitoring.Log(string.Format("Party offered with short dnis {0}", party.ShortDNIS), "TortaVik");
            // Without an inbound activity, control goes to the direct-call and phone-command
            // handling in the else branch.
            if (inboundActivity != null)
            {
                Monitoring.Log(String.Format("Activity is {0}", inboundActivity.Id), "TortaVik");

                // The setting decides whether statistics record the rewritten short DNIS or the
                // raw party DNIS as the destination.
                if (m_Settings.NumberingRulesReplaceStatDestination)
                    StatPhoneContactOffered(userData, contactGuid, relationType, shortDNIS, shortANI, conversation.Properties["x-cr-uui"], inboundActivity.Id, inboundActivity.CampaignId, conversation.Id, party.Location, conversation.Properties["x-cr-rec"], party.RestrictedShortANI, party.ResourceId, inboundActivity.PluginId);
                else
                    StatPhoneContactOffered(userData, contactGuid, relationType, party.DNIS, shortANI, conversation.Properties["x-cr-uui"], inboundActivity.Id, inboundActivity.CampaignId, conversation.Id, party.Location, conversation.Properties["x-cr-rec"], party.RestrictedShortANI, party.ResourceId, inboundActivity.PluginId);

                // Recording starts at offer time only when the mode has neither the OnDemand nor
                // the Agent flag and the activity needs recording. For example, a mode that
                // includes Agent leaves recording to later steps.
                if (((m_Admin.RecordingSettings.Mode & RecordingMode.OnDemand) == 0) && ((m_Admin.RecordingSettings.Mode & RecordingMode.Agent) == 0) && m_Admin.RecordingNeeded(inboundActivity.Id))
                {
                    StatPhoneContactRecordingStart(userData, conversation.Properties["x-cr-rec"], string.Empty);
                }
                // If inbound calls are not allowed for this party, the offer is still counted and
                // the dynamic parameters are published, and then the call is refused with 486.
                if (!m_Core.IsInboundAllowed(party))
                {
                    EvaluateAndPublishDynamicParameters(userData, party.Location, null, inboundActivity.Id);
                    conversation.Clear((int)ResultCode.I__486__Busy_Here);
                }else
                {
                    // These user data entries let later handlers, and the line count below, find
                    // the activity this conversation belongs to.
                    conversation.SetUserData(ConversationExtraData.Db_Activity, inboundActivity);
                    conversation.SetUserData(ConversationExtraData.Stat_Activity_Guid, inboundActivity.Id);
                    conversation.SetUserData(ConversationExtraData.Listen_Enable, inboundActivity.ListenAllowed);
                    if (inboundActivity.Lines >= 0)
                    {
                        var convs = m_Core.GetConversations(ConversationExtraData.Stat_Activity_Guid, inboundActivity.Id);
                        int calls = 0;
                        for (int n = 0; n < convs.Length; n++)
                        {
                            if (convs[n].ActiveParties > 0)
                                calls++;
                        }
                        if (calls > inboundActivity.Lines)
                        {
                            EvaluateAndPublishDynamicParameters(userData, party.Location, null, inboundActivity.Id);
                            conversation.Clear((int)ResultCode.I__486__Busy_Here);
                            return;
                        }
                    }

                    // Planning is checked for the current local time. A non-null result means the
                    // activity is closed now.
                    ClosedAction closedAction = m_Admin.CheckPlanning(inboundActivity.Id, DateTime.Now);
                    // Rejecting activities never record an accepted contact.
                    if (!inboundActivity.Reject)
                    {
                        StatPhoneContactAccepted(userData);
                    }

                    if (closedAction != null)
                    {
                        // The closure is always recorded. Only a non-zero action type diverts the
                        // call; with type 0 it continues to normal routing below.
                        StatActivityClosed(userData, closedAction.ActionTypeValue, closedAction.Param);    //Closed activity
                        if (closedAction.ActionTypeValue != 0)
                        {
                            // The overflow action sees the same identifying properties as normal
                            // routing, but only default languages and skills.
                            conversation.Properties.Add("x-cr-act", inboundActivity.Id);
                            conversation.Properties.Add("x-cr-con", userData);
                            string n = shortANI;
                            if (n.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) n = n.Substring(4);
                            int p = n.IndexOf("@");
                            if (p >= 0) n = n.Substring(0, p);
                            conversation.Properties.Add("x-cr-ani", party.RestrictedShortANI);
                            conversation.Properties.Add("x-cr-dnis", party.ShortDNIS);
                            // Here default skills and languages are use. No Overflow/Profitability from IVR for closedaction
                            AddDefaultLanguages(inboundActivity, conversation);
                            AddDefaultSkills(inboundActivity, conversation);
                            ExecuteOverflowAction(userData, closedAction, conversation, inboundActivity);
                            EvaluateAndPublishDynamicParameters(userData, party.Location, null, inboundActivity.Id);
                            // After the overflow action, the call gets no further routing here.
                            return;
                        }
                    }

                    if (inboundActivity.Reject)
                    {
                        EvaluateAndPublishDynamicParameters(userData, party.Location, null, inboundActivity.Id);
                        // Only this party is cleared, with 404, unlike the whole-conversation 486
                        // used elsewhere.
                        conversation.Clear(party, (int)ResultCode.I__404__Not_Found);
                    }
                    else
                    {
                        if (inboundActivity.Ring)
                        {
                            // Ringing is sent to the caller only when the activity asks for it.
                            party.Ring();
                        }

                        // x-cr-act and x-cr-con let the IVR or queue tie the call back to its
                        // activity and statistics contact. x-cr-ani and x-cr-dnis carry the
                        // party's restricted ANI and original short DNIS.
                        conversation.Properties.Add("x-cr-act", inboundActivity.Id);
                        conversation.Properties.Add("x-cr-con", userData);
                        string n = shortANI;
                        if (n.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) n = n.Substring(4);
                        int p = n.IndexOf("@");
                        if (p >= 0) n = n.Substring(0, p);
                        conversation.Properties.Add("x-cr-ani", party.RestrictedShortANI);
                        conversation.Properties.Add("x-cr-dnis", party.ShortDNIS);

                        // The alternate initial profit applies when the regex matches anywhere in
                        // the rewritten short ANI. For example, a rule "^33" with ANI "33123"
                        // gives one match, so AlternateInitialProfit goes into CRIVRprof.
                        if (!string.IsNullOrEmpty(inboundActivity.AlternateInitialProfitRule) && Regex.Matches(shortANI, inboundActivity.AlternateInitialProfitRule).Count > 0)
                        {
                            conversation.Properties.Add("CRIVRprof", inboundActivity.AlternateInitialProfit.ToString());
                            Monitoring.Log(String.Format("Initial profit is set to {0}", inboundActivity.AlternateInitialProfit), "TortaVik");
                        }
                        else
                        {
                            conversation.Properties.Add("CRIVRprof", inboundActivity.InitialProfit.ToString());
                            Monitoring.Log(String.Format("Initial profit is set to {0}", inboundActivity.InitialProfit), "TortaVik");
                        }

                        // An IVR preprocessor takes precedence over a queue. The call goes to the
                        // IVR first, with the headers it needs to load its configuration.
                        if (inboundActivity.Preprocessor != null)
                        {
                            //Proposed queue may force cti server to used defined languages an skills
                            AddDefaultLanguagesProposal(inboundActivity, conversation);
                            conversation.Properties.Add("x-cr-ivr", inboundActivity.PreprocessorId);
                            {
                                try
                                {
                                    // Any exception here, such as when the as-cast yields null, is
                                    // swallowed and x-cr-upp is simply not added.
                                    conversation.Properties.Add("x-cr-upp", (m_Settings.Domain["AdminServer"] as CrAdminHttpApplication).UploadPublicPath);
                                }
                                catch
                                {
                                    //kill exception, can't do anyything
                                }
                            }
                            // The IVR configuration name is the activity id plus ".cfg", and
                            // x-cr-acc names this server.
                            conversation.Properties.Add("x-cr-ivrcfg", inboundActivity.Id + ".cfg");
                            conversation.Properties.Add("x-cr-acc", m_Settings.ServerId);
                            conversation.SetUserData(ConversationExtraData.Db_IVR, inboundActivity.Preprocessor);
                            // Parameters are published with the preprocessor id here, while the
                            // queue path and the rejection paths pass null.
                            EvaluateAndPublishDynamicParameters(userData, party.Location, inboundActivity.Preprocessor.Id, inboundActivity.Id);
                            // The call is placed from the offered party to the preprocessor's
                            // resource, in the IVR role, after VerifyDestination.
                            conversation.MakeCall(party, VerifyDestination(conversation, new Destination(inboundActivity.Preprocessor.Resource, PartyRole.Ivr, inboundActivity.Preprocessor.Resource)));
                        }
                        else if (inboundActivity.Queue != null)
                        {
                            // On the queue path there is no IVR, so default skills, languages and
                            // the queue id are set directly as properties.
                            AddDefaultSkills(inboundActivity, conversation);
                            AddDefaultLanguages(inboundActivity, conversation);
                            conversation.Properties.Add("CRIVRqueue", inboundActivity.QueueId);

                            Monitoring.Log(string.Format("Enqueue {0} for overflow checking", userData), "TortaVik", MonitoringLevel.Debug);
                            // Overflow state is reset before the timer is added, so VerifyOverflow
                            // starts from clean conditions for this queue.
                            ResetOverflowConditions(conversation, inboundActivity.QueueId);
                            // The timer key "Ovf" plus the contact id is unique per contact. It
                            // runs VerifyOverflow on this conversation with an interval of 10000.
                            AsyncExecutionTimer.Global.Add("Ovf" + userData, conversation, 10000, VerifyOverflow);
                            EvaluateAndPublishDynamicParameters(userData, party.Location, null, inboundActivity.Id);
                            // The contact id is read back from user data, and the current
                            // properties are sent as a name-value collection.
                            DispatchACDContactEnqueue(conversation.GetUserData(ConversationExtraData.Stat_Contact_Guid) as string, conversation.Id, conversation.Properties.ToNameValueCollection(), true);
                        }
                    }
                }
            }
            else
            {
                // Calls without an activity are still stamped with this server's id.
                conversation.Properties.Add("x-cr-acc", m_Settings.ServerId);
                if (!m_Core.IsInboundAllowed(party))
                {
                    // Statistics get empty activity, campaign and plugin fields because no
                    // activity applies.
                    StatPhoneContactOffered(userData, contactGuid, relationType, party.DNIS, shortANI, conversation.Properties["x-cr-uui"], string.Empty, string.Empty, conversation.Id, party.Location, conversation.Properties["x-cr-rec"], party.RestrictedShortANI, party.ResourceId, string.Empty);
                    EvaluateAndPublishDynamicParameters(userData, party.Location, null, null);
                    conversation.Clear((int)ResultCode.I__486__Busy_Here);
                }
                else
                {
                    // A dialed number that maps to a registered device is a direct call to that
                    // device.
                    string newDestination = m_Core.UriByRegistrationId(party.DNIS);
                    if (!string.IsNullOrEmpty(newDestination))
                    {
                        party.Ring();
                        // A caller id key, if one is found for the ANI and its association id,
                        // takes priority over the configured caller-identification formats.
                        key = GetCallerIdentification(party.ANI, m_Core.GetAssociationId(party.ANI), false);
                        if (!string.IsNullOrEmpty(key))
                        {
                            newDestination = IncludeHeaders(newDestination, string.Format(m_Settings.OutboundOriginatorPattern, key));
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(m_Settings.SipCallerIdentificationFormat))
                            {
                                // Only the short ANI fills {0}. The literal "{1}" and "{2}" keep
                                // those placeholders in the header. Example: format
                                // "from={0};x={1}" with ANI "1234" gives "from=1234;x={1}".
                                newDestination = IncludeHeaders(newDestination, string.Format(m_Settings.SipCallerIdentificationFormat, shortANI, "{1}", "{2}"));
                            }
                            else if (m_Settings.SipCallerIdentification)
                            {
                                newDestination = IncludeHeaders(newDestination, "from=" + shortANI);
                            }
                            else
                            {
                                newDestination = IncludeHeaders(newDestination, "from=Direct call");
                            }
                        }
                        StatPhoneContactOffered(userData, contactGuid, relationType, party.DNIS, shortANI, conversation.Properties["x-cr-uui"], string.Empty, string.Empty, conversation.Id, party.Location, conversation.Properties["x-cr-rec"], party.RestrictedShortANI, party.ResourceId, string.Empty);
                        StatPhoneContactAccepted(userData);
                        // An association id for the dialed number marks the callee as an agent. It
                        // decides the force pause and the Agent or Customer role below.
                        String assocOut = m_Core.GetAssociationId(party.DNIS);

                        // When configured, the called agent is paused through the dispatcher
                        // before the direct call is placed.
                        if (m_Settings.DirectCallsForcePause && !string.IsNullOrEmpty(assocOut))
                            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Staff, assocOut, "@@ForcePause", new object[] { String.Format("Forced to pause because handling a direct call!"), -22 });

                        PartyResult partyResult = conversation.MakeCall(party, new Destination(newDestination, !string.IsNullOrEmpty(assocOut) ? PartyRole.Agent : PartyRole.Customer, assocOut));
                        // A failed call attempt clears the whole conversation with 486.
                        if (!partyResult.IsSuccess)
                        {
                            conversation.Clear((int)ResultCode.I__486__Busy_Here);
                        }
                    }
                    else
                    {

                        // A DNIS that starts with the phone-commands prefix is treated as a
                        // command, not a destination. The dialed string is kept as the
                        // CommandResponse user data.
                        if (!string.IsNullOrEmpty(m_Settings.PhoneCommandsPrefix) && party.ShortDNIS.StartsWith(m_Settings.PhoneCommandsPrefix))
                        {
                            conversation.SetUserData(ConversationExtraData.CommandResponse, party.ShortDNIS);
                            if (!string.IsNullOrEmpty(party.ShortDNIS))
                            {

                                // A command is handled only when the conversation has a customer
                                // party. The party's address is replaced with the user associated
                                // with the customer's ANI when that differs.
                                ICtiParty customer = conversation.Customer;
                                if (customer != null)
                                {
                                    String userName = m_Core.GetAssociationId(customer.ANI);
                                    if (!string.IsNullOrEmpty(userName) && !userName.Equals(party.Address)) party.Address = userName;
                                    // The party is first connected to an IVR_Client resource, and
                                    // then HandlePhoneCommand runs with the dialed string, the
                                    // customer ANI and the resolved user.
                                    conversation.MakeCall(party, VerifyDestination(conversation, GetResource(conversation, PartyRole.IVR_Client)));

                                    //try to execute command
                                    HandlePhoneCommand(party.ShortDNIS, customer.ANI, userName);
                                }
                            }
                        }
                        else if (m_Settings.AllowDirectCalls || m_Settings.AllowInboundToAgentAccount)
                        {
                            string userData1 = string.Empty;
                            bool newContact = false;

                            // The rewritten DNIS is tried as an agent account. If one is found,
                            // its registered URI becomes the target, and an agent with no
                            // registration refuses the call with 486.
                            Agent agentWhoReceived = m_Admin.GetAgentByAccount(shortDNIS);
                            if (agentWhoReceived != null)
                            {
                                userData1 = m_Core.UriByAssociationId(agentWhoReceived.Id);
                                newContact = false;
                                if (string.IsNullOrEmpty(userData1))
                                {
                                    conversation.Clear((int)ResultCode.I__486__Busy_Here);
                                    return;
                                }
                                // This allows inbound calls to agent account
                                if (m_Settings.AllowInboundToAgentAccount)
                                {
                                    newDestination = userData1;
                                    party.Ring();
                                    key = GetCallerIdentification(party.ANI, m_Core.GetAssociationId(party.ANI), false);
                                    if (!string.IsNullOrEmpty(key))
                                    {
                                        newDestination = IncludeHeaders(newDestination, string.Format(m_Settings.OutboundOriginatorPattern, key));
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrEmpty(m_Settings.SipCallerIdentificationFormat))
                                        {
                                            newDestination = IncludeHeaders(newDestination, string.Format(m_Settings.SipCallerIdentificationFormat, shortANI, "{1}", "{2}"));
                                        }
                                        else if (m_Settings.SipCallerIdentification)
                                        {
                                            newDestination = IncludeHeaders(newDestination, "from=" + shortANI);
                                        }
                                        else
                                        {
                                            newDestination = IncludeHeaders(newDestination, "from=Direct call");
                                        }
                                    }
                                    StatPhoneContactOffered(userData, contactGuid, relationType, party.DNIS, shortANI, conversation.Properties["x-cr-uui"], string.Empty, string.Empty, conversation.Id, party.Location, conversation.Properties["x-cr-rec"], party.RestrictedShortANI, party.ResourceId, string.Empty);
                                    EvaluateAndPublishDynamicParameters(userData, party.Location, null, null);
                                    StatPhoneContactAccepted(userData);
                                    String assocOut = agentWhoReceived.Id;

                                    if (m_Settings.DirectCallsForcePause && !string.IsNullOrEmpty(assocOut))
                                        m_DispatcherClient.TriggerItem(DispatcherItemTypes.Staff, assocOut, "@@ForcePause", new object[] { String.Format("Forced to pause because handling a direct call!"), -23 });

                                    PartyResult directCallResult = conversation.MakeCall(party, new Destination(newDestination, !string.IsNullOrEmpty(assocOut) ? PartyRole.Agent : PartyRole.Customer, assocOut));
                                    if (!directCallResult.IsSuccess)
                                    {
                                        conversation.Clear((int)ResultCode.I__486__Busy_Here);
                                    }
                                    return;
                                }
                            }
                            else
                            {
                                // A DNIS that is not an agent account is dialed as an external
                                // number, and newContact marks it as an external line.
                                userData1 = shortDNIS;
                                newContact = true;
                                if (string.IsNullOrEmpty(conversation.Properties["x-cr-rec"])) conversation.Properties.Add("x-cr-rec", Guid.NewGuid().ToString("N"));
                            
                            }

                            // Reached when only inbound-to-agent-account is enabled but no call
                            // was placed through it. The party is cleared with 404.
                            if (!m_Settings.AllowDirectCalls)
                            {
                                StatPhoneContactOffered(userData, contactGuid, relationType, party.DNIS, shortANI, conversation.Properties["x-cr-uui"], string.Empty, string.Empty, conversation.Id, party.Location, conversation.Properties["x-cr-rec"], party.RestrictedShortANI, party.ResourceId, string.Empty);
                                EvaluateAndPublishDynamicParameters(userData, party.Location, null, null);
                                conversation.Clear(party, (int)ResultCode.I__404__Not_Found);
                                return;
                            }

                            party.Ring();

                            //Clinddestination analyse
                            key = GetCallerIdentification(party.ANI, m_Core.GetAssociationId(party.ANI), false);

                            // The number is resolved in the context of the party's location. A
                            // null result refuses the call with 486.
                            Destination dest = InterpretDestination(userData1, party.Location, null);
                            if (dest == null)
                            {
                                conversation.Clear(party, (int)ResultCode.I__486__Busy_Here);
                                return;
                            }
                            // Destinations that use a carrier get an x-cr-prov header with the
                            // code of the carrier fetched by a fixed key.
                            if (dest.UseCarrier)
                                dest.RawValue = IncludeHeaders(dest.RawValue, "x-cr-prov=" + m_Admin.GetCarrier("defaultcarrier++++++++++++++++++").Code);
                            // The caller-id header is chosen in the same order as above: caller
                            // key, then the format setting, then the ANI, then "Direct call".
                            if (!string.IsNullOrEmpty(key))
                            {
                                dest.RawValue = IncludeHeaders(dest.RawValue, string.Format(m_Settings.OutboundOriginatorPattern, key));
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(m_Settings.SipCallerIdentificationFormat))
                                {
                                    dest.RawValue = IncludeHeaders(dest.RawValue, string.Format(m_Settings.SipCallerIdentificationFormat, shortANI, "{1}", "{2}"));
                                }
                                else if (m_Settings.SipCallerIdentification)
                                {
                                    dest.RawValue = IncludeHeaders(dest.RawValue, "from=" + shortANI);
                                }
                                else
                                {
                                    dest.RawValue = IncludeHeaders(dest.RawValue, "from=Direct call");
                                }
                            }

                            StatPhoneContactOffered(userData, contactGuid, relationType, party.DNIS, shortANI, conversation.Properties["x-cr-uui"], string.Empty, string.Empty, conversation.Id, party.Location, conversation.Properties["x-cr-rec"], party.RestrictedShortANI, party.ResourceId, string.Empty);
                            StatPhoneContactAccepted(userData);
                            EvaluateAndPublishDynamicParameters(userData, party.Location, null, null);
                            // Local_Phone_Number is set to the string "true" before dialing.
                            conversation.SetUserData(ConversationExtraData.Local_Phone_Number, "true");
                            PartyResult partyResult = null;
                            // Gateway- or resource-originated calls place no call, so partyResult
                            // stays null and the check below clears the conversation with 486.
                            if (!agentOriginated)
                            {
                                // The destination uses the Agent role with "customer" as its
                                // association. ExternalLine is true only when the DNIS was not an
                                // agent account.
                                Destination dest1 = new Destination(dest.RawValue, PartyRole.Agent, "customer");
                                dest1.ExternalLine = newContact;
                                partyResult = conversation.MakeCall(party, dest1);
                            }
                            if (partyResult == null || !partyResult.IsSuccess)
                            {
                                conversation.Clear((int)ResultCode.I__486__Busy_Here);
                            }
                        }
                        else
                        {
                            // Direct calls are disabled and no other route applies, so the offer
                            // is counted and the party is cleared with 404.
                            StatPhoneContactOffered(userData, contactGuid, relationType, party.DNIS, shortANI, conversation.Properties["x-cr-uui"], string.Empty, string.Empty, conversation.Id, party.Location, conversation.Properties["x-cr-rec"], party.RestrictedShortANI, party.ResourceId, string.Empty);
                            EvaluateAndPublishDynamicParameters(userData, party.Location, null, null);
                            conversation.Clear(party, (int)ResultCode.I__404__Not_Found);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Callback that takes its party as an untyped state object. A null or non-party state is
        /// only logged, and any exception from logging or from SendCustomInfo is discarded.
        /// </summary>
        private void SendCustomInfo(object state)
        {
            try
            {
                ICtiParty party = null;
                party = state as ICtiParty;

                Monitoring.Log(String.Format("SendCustomInfo (x-cr-mongroup purpose) on {0}", party == null ? "null" : party.DeviceDescription), "TortaVik", MonitoringLevel.Debug);
                if (party != null) party.SendCustomInfo();
            }
            catch
            {
            }

        }
    }
}
