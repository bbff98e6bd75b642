/*
 * Works out which voice actions an agent may use on a call and handles DTMF digits pressed during
 * a conversation. CheckAllowedVoiceActions picks a VoiceAllowedActions mask from the party count
 * and the hold state, then sends it with DispatchContactVoiceAllowedActions. EvtDtmfReceived
 * splits on whether the conversation carries a monitor association id. If it does, configured
 * digit prefixes drive monitoring: listen next or previous, warn, or wait for next, using the
 * m_AgentsWaitingForNext map. If it does not, the digits are passed on to other parties, either
 * broadcast to them or sent to the related party only.
 */
using ZalriRex.ApplicationServer.MediaServer.Lync;
using System;
using System.Collections.Generic;
using ZalriRex.Dispatcher;
using System.Net.Sockets;
using System.Net.Mail;
using System.Collections;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.ExceptionServices;
using System.Xml.Serialization;
using Renci.SshNet;
using ZalriRex.Dispatcher.Messaging;
using System.Security.Cryptography;
using ZalriRex.VBAccess;
using ZalriRex.ApplicationServer.Diagnostics;
using NCS.Server.Scripting;
using ZalriRex.PredictiveDialingService;
using ZalriRex.Dispatcher.Messaging.DEL;
using ZalriRex.Services.CustomerApplication.Transferring;

namespace ZalriRex.ApplicationServer
{
	public partial class TortaVik : ICtiController {
        private void CheckAllowedVoiceActions(ICtiConversation conversation)
        {
            if (conversation != null)
            {
                // Nothing is dispatched unless the conversation has an associated agent id,
                // because that id is the target of the dispatch.
                string assocId = conversation.GetUserData(ConversationExtraData.CR_ASSOCIATED_AGENT_ASSOCID) as string;
                if (string.IsNullOrEmpty(assocId)) return;

                ICtiParty agent = null;
                agent = conversation.Agent;
                // A missing or disconnected agent leaves the previously dispatched actions
                // unchanged.
                if (agent != null && agent.State != PartyState.DISCONNECTED)
                {
                    // With more than two active parties, such as agent, customer and a consulted
                    // party, the mask always includes transfer-consult and disconnect-after-hold.
                    // The last flag is BlindTransfer when the agent holds everyone and
                    // HoldIsAllowed otherwise.
                    if (conversation.ActiveParties > 2)
                    {
                        if (conversation.IsHoldingEveryone(agent))
                        {
                            DispatchContactVoiceAllowedActions(assocId, (VoiceAllowedActions.AcceptorMergeIsAllowed |
                                                                         VoiceAllowedActions.INDONOTHING |
                                                                         VoiceAllowedActions.TransferConsult |
                                                                         VoiceAllowedActions.DisconnectAfterHold |
                                                                         VoiceAllowedActions.BlindTransfer));
                        }
                        else
                        {
                            DispatchContactVoiceAllowedActions(assocId, (VoiceAllowedActions.AcceptorMergeIsAllowed |
                                                                         VoiceAllowedActions.INDONOTHING |
                                                                         VoiceAllowedActions.TransferConsult |
                                                                         VoiceAllowedActions.DisconnectAfterHold |
                                                                         VoiceAllowedActions.HoldIsAllowed));
                        }
                    }
                    else 
                    {
                        // With two parties or fewer, holding everyone allows making a conference;
                        // otherwise hold is allowed. Merge is allowed in all four cases.
                        if (conversation.IsHoldingEveryone(agent))
                        {
                            DispatchContactVoiceAllowedActions(assocId, (VoiceAllowedActions.AcceptorMergeIsAllowed |
                                                                         VoiceAllowedActions.MakeConferenceIsAllowed));
                        }
                        else
                        {
                            DispatchContactVoiceAllowedActions(assocId, (VoiceAllowedActions.AcceptorMergeIsAllowed | 
                                                                         VoiceAllowedActions.HoldIsAllowed));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The conversation is dereferenced at once and party is dereferenced in most branches, so
        /// callers must pass non-null values.
        /// </summary>
        public void EvtDtmfReceived(ICtiConversation conversation, ICtiParty party, string dtmf)
        {
            string assocId = null;
            // A non-null monitor id marks a monitoring conversation. An empty string still enters
            // this branch, so the digits are not forwarded to anyone.
            if ((assocId = conversation.GetUserData(ConversationExtraData.CR_MONITOR_ASSOCID) as string) != null)
            {
                // When the pressing party's address differs from the monitor id, the agent is
                // re-associated with that id before the digits are acted on.
                if (!string.IsNullOrEmpty(assocId) && !assocId.Equals(party.Address))
                {
                    Monitoring.Log(string.Format("Ensuring associationid for agent: party ({0} {1}) -> {2}", party.ANI, party.Address, assocId), "ListenIVR2");
                    m_Core.EnsureAgent(party, assocId, party.MonitorId);
                }
                // The prefixes are tested in order: next or previous, then warn, then wait-next.
                // If two prefixes overlap, the earlier test wins.
                if (dtmf.StartsWith(m_Settings.MonitorNext) ||
                    dtmf.StartsWith(m_Settings.MonitorPrevious))
                {
                    // An explicit next or previous cancels any pending wait-for-next registration
                    // for this agent.
                    if (m_AgentsWaitingForNext.ContainsKey(assocId))
                        m_AgentsWaitingForNext.Remove(assocId);
                    object lt = conversation.GetUserData(ConversationExtraData.CR_MONITOR_LAST_EVENT_TIME);
                    object ud = conversation.GetUserData(ConversationExtraData.CR_MONITOR_ASSOCID);

                    SortedList<ConversationExtraData, object> userData = new SortedList<ConversationExtraData, object>();
                    userData.Add(ConversationExtraData.CR_MONITOR_ASSOCID, ud);

                    // A missing last event time becomes DateTime.MinValue. The final argument is
                    // true for MonitorNext and false for MonitorPrevious. The user data passed on
                    // carries only the monitor id.
                    ListenRequested(assocId, (lt == null ? DateTime.MinValue : (DateTime)lt), userData, dtmf.StartsWith(m_Settings.MonitorNext));
                }
                else if (dtmf.StartsWith(m_Settings.MonitorWarn) && conversation.GetUserData(ConversationExtraData.CR_ASSOCIATED_IVR_ASSOCID) != null)
                {
                    // Warn works only when an IVR conversation is associated and can still be
                    // found. Otherwise the digits are ignored.
                    ICtiConversation destinationConversation = m_Core.GetConversation(conversation.GetUserData(ConversationExtraData.CR_ASSOCIATED_IVR_ASSOCID) as string);
                    if (destinationConversation != null)
                    {
                        // The @@MonitorWarn trigger targets the monitoring agent and takes the IVR
                        // conversation's agent id as its parameter.
                        m_DispatcherClient.TriggerItem(DispatcherItemTypes.AGENT, assocId, "@@MonitorWarn", destinationConversation.GetUserData(ConversationExtraData.CR_ASSOCIATED_AGENT_ASSOCID));
                        Monitoring.Log(string.Format("Triggering @@MonitorWarn on {0} with param {1}", assocId, destinationConversation.GetUserData(ConversationExtraData.CR_ASSOCIATED_AGENT_ASSOCID)), "TortaVik");
                    }
                }
                else if (dtmf.StartsWith(m_Settings.MonitorWaitNext))
                {
                    object ud = conversation.GetUserData(ConversationExtraData.CR_MONITOR_ASSOCID);

                    SortedList<ConversationExtraData, object> userData = new SortedList<ConversationExtraData, object>();
                    userData.Add(ConversationExtraData.CR_MONITOR_ASSOCID, ud);

                    // When the agent is already waiting, only its stored user data is replaced. No
                    // second entry is added, so the key stays unique.
                    if (m_AgentsWaitingForNext.ContainsKey(assocId))
                    {
                        m_AgentsWaitingForNext[assocId].UserData = userData;
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Adding {0} in AgentsWaitingForNext collection due to DTMF 8", assocId), "ListenIVR2");
                        // An empty id is logged and not added.
                        if(!string.IsNullOrEmpty(assocId))
                            m_AgentsWaitingForNext.Add(assocId, new AgentMonitoringHelper(userData));
                        else
                            Monitoring.Log("No effective add done due to empty value!", "ListenIVR2");
                    }
                }
            }
            else
            {
                // BroadcastDTMFs chooses between sending the digits to many parties and sending
                // them to the single related party.
                if (m_Settings.BroadcastDTMFs)
                {
                    // This user data is cast to a conversation. Digits from non-agent parties go
                    // to its preprocessor, and agent digits are dropped.
                    if (conversation.GetUserData(ConversationExtraData.CR_SWITCH_AGENT_ASSOCID) != null)
                    {
                        if (!party.IsRoleAgent)
                        {
                            (conversation.GetUserData(ConversationExtraData.CR_SWITCH_AGENT_ASSOCID) as ICtiConversation)
                                .Preprocessor.SendDtmf(dtmf);
                        }
                    }
                    else
                    {
                        foreach (ICtiParty p in conversation.AllParties)
                        {
                            // Each party except the sender receives the digits, unless it is a
                            // client with a non-null address other than "customer". For example, a
                            // client at "5551" is skipped, a client with a null address gets them,
                            // and an agent gets them.
                            if (p != party && (!(p.Role == PartyRole.CLIENT && p.Address != null) || p.Address == "customer"))
                                p.SendDtmf(dtmf);
                        }
                    }
                }
                else 
                {
                    ICtiParty relatedParty = null;
                    // Without a related party the digits are dropped silently.
                    relatedParty = conversation.GetRelatedParty(party);
                    if (relatedParty != null) {
                        relatedParty.SendDtmf(dtmf);
                    }
                }
            }
        }
    }
}
