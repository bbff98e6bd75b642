/*
 * Decides and carries out what happens to a call when a queue or activity overflow is detected.
 * VerifyOverflow is the entry point, reached directly or through OnDistributionInfoChanged when a
 * pending timer entry is pulled early. It reads the contact's distribution counters from the
 * dispatcher client and checks the activity's no-agent action first, then the queue's overflow
 * condition. It hands any matching action to ExecuteOverflowAction, which rings, plays a prompt,
 * routes to a preprocessor IVR or transfers outside, mostly by writing conversation properties
 * before MakeCall or Reconnect. The language helpers fill the conversation properties that those
 * prompt paths read, and the caller-identification overloads resolve an originating number through
 * a fallback chain.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.Stat;
using ZalriRex.Tools.Collections;
using ZalriRex.Tools.Dispatching;
using System.Linq;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Implementation of ICtiController, providing default implementation for Call Routing application.
    /// </summary>
    public partial class TortaVik : ICtiController
    {
        /// <summary>
        /// Adds the Default languages.
        /// </summary>
        /// <param name="activity">The Activity.</param>
        /// <param name="conversation">The ICtiConversation.</param>
        private void AddDefaultLanguages(ZalriRex.Admin.InboundActivity activity, ICtiConversation conversation)
        {
            if (activity.ActivityLanguages != null)
            {
                // Each language with a positive Level or MinLevel becomes one space-separated
                // entry. For example, LanguageId "fr" with Level 3, MinLevel 1 and
                // DecreaseDuration 30 gives "fr 3 1(30)", and "fr 3 1" when DecreaseDuration is 0.
                List<string> languages = new List<string>();
                string mainLanguage = null;
                float bestLevel = 0;
                foreach (ActivityLanguage alang in activity.ActivityLanguages)
                {
                    // Languages with both Level and MinLevel at zero are skipped entirely, so they
                    // neither appear in the list nor compete for main language.
                    if (alang.Level > 0 || alang.MinLevel > 0)
                    {
                        if (alang.DecreaseDuration > 0)
                            languages.Add(alang.LanguageId + " " + alang.Level + " " + alang.MinLevel + "(" + alang.DecreaseDuration + ")");
                        else
                            languages.Add(alang.LanguageId + " " + alang.Level + " " + alang.MinLevel);

                        // The comparison is strict and bestLevel starts at 0, so on a tie the
                        // first language listed wins. A language that qualifies only through
                        // MinLevel, with Level 0, can be listed but never becomes the main
                        // language.
                        if (alang.Level > bestLevel)
                        {
                            bestLevel = alang.Level;
                            mainLanguage = alang.LanguageId;
                        }
                    }
                }

                if (languages.Count > 0)
                {
                    // New entries are appended after whatever CRIVRlan already holds, so repeated
                    // calls accumulate languages. The overflow actions below pass this value to
                    // m_Admin.CheckPath when resolving prompt paths.
                    string currentLan = conversation.Properties["CRIVRlan"];
                    if (currentLan == null)
                        conversation.Properties.Add("CRIVRlan", string.Join(" ", languages.ToArray()));
                    else
                        conversation.Properties.Add("CRIVRlan", currentLan + " " + string.Join(" ", languages.ToArray()));
                }

                // x-cr-lan is written only when no earlier step has set it, so an existing main
                // language is never overwritten here.
                if (mainLanguage != null && conversation.Properties["x-cr-lan"] == null)
                {
                    conversation.Properties.Add("x-cr-lan", mainLanguage);
                }
            }
        }

        /// <summary>
        /// Adds the main language of the activity as proposal.
        /// </summary>
        /// <param name="activity">The Activity.</param>
        /// <param name="conversation">The ICtiConversation.</param>
        private void AddDefaultLanguagesProposal(ZalriRex.Admin.InboundActivity activity, ICtiConversation conversation)
        {
            // Uses the same main-language selection as AddDefaultLanguages but writes only
            // x-cr-actlan. Any exception is swallowed, so a failure here leaves the conversation
            // unchanged and does not stop the caller.
            try
            {
                if (activity.ActivityLanguages != null)
                {
                    string mainLanguage = null;
                    float bestLevel = 0;
                    foreach (ActivityLanguage alang in activity.ActivityLanguages)
                    {
                        if (alang.Level > 0 || alang.MinLevel > 0)
                        {
                            if (alang.Level > bestLevel)
                            {
                                bestLevel = alang.Level;
                                mainLanguage = alang.LanguageId;
                            }
                        }
                    }


                    // As with x-cr-lan, an already present x-cr-actlan is kept.
                    if (mainLanguage != null && conversation.Properties["x-cr-actlan"] == null)
                    {
                        conversation.Properties.Add("x-cr-actlan", mainLanguage);
                    }
                }
            }
            catch { }

        }

        /// <summary>
        /// Evaluate and execute the appropriate Action when an Overflow has been detected.
        /// This procedure should be generic for Inbound and Outbound
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="ca"></param>
        /// <param name="conversation"></param>
        /// <param name="act"></param>
        private void ExecuteOverflowAction(string contactId, ClosedAction ca, ICtiConversation conversation, IActivity act)
        {
            // These locals are filled only by the preprocessor branches. pp stays null when the
            // configured preprocessor id is not found, and in that case no IVR call is placed.
            string lastDialed = null;
            Preprocessor pp = null;
            string ippName = null;

            // With no activity the action is ignored; only inbound and outbound activities are
            // handled, and any other IActivity falls through without effect.
            if (act == null) return;

            // INBOUND ACTIVITIES
            #region INBOUND ACTIVITIES
            if (act is InboundActivity)
            {
                InboundActivity trueACT = act as InboundActivity;
                if (trueACT == null) return;

                //DISCONNECT
                if (ca.ActionTypeValue == OverflowAction.OvfDisconnect)
                {
                    // Hangs up the customer leg with the configured overflow disconnect code.
                    conversation.Clear(conversation.Customer, m_Settings.OverflowDisconnectCode);
                }
                //RING OFF
                else if (ca.ActionTypeValue == OverflowAction.OvfRing)
                {
                    // The customer is rung only while it is the sole party and the activity asks
                    // for ringing.
                    if (conversation.Parties.Length <= 1 && trueACT.Ring)
                        conversation.Customer.Ring();

                    // Clears any preprocessor recorded earlier, because this path plays a plain
                    // prompt rather than a preprocessor.
                    conversation.SetUserData(ConversationExtraData.Preprocessor, null);

                    // The prompt path is resolved against the language list in CRIVRlan. x-cr-acc
                    // carries this server's id to the IVR.
                    conversation.Properties.Add("x-cr-prompt", m_Admin.CheckPath(ca.Param, conversation.Properties["CRIVRlan"]));
                    conversation.Properties.Add("x-cr-acc", m_Settings.ServerId);
                    string ivrCallingAddress = conversation.GetResourceUri(ResourceRole.IVR);
                    PartyResult pr = null;
                    ICtiParty fp = conversation.QueueServer;
                    // Polls the queue server party up to 10 times at 50 ms, so it waits at most
                    // about 500 ms for it to reach Talking. After that it continues anyway. A null
                    // queue server skips the wait.
                    int waits = 0;
                    while (fp != null && fp.State != PartyState.Talking && waits < 10)
                    {
                        Thread.Sleep(50);
                        waits++;
                    }
                    // With one party or fewer, a new call to the IVR is placed for the customer.
                    // Otherwise the existing connection is reconnected to the IVR. Both
                    // destinations pass through VerifyDestination.
                    if (conversation.Parties.Length <= 1)
                        pr = conversation.MakeCall(conversation.Customer, VerifyDestination(conversation, new Destination(ivrCallingAddress, PartyRole.IVR, ivrCallingAddress)));
                    else
                        pr = conversation.Reconnect(conversation.Customer, VerifyDestination(conversation, new Destination(ivrCallingAddress, PartyRole.IVR, ivrCallingAddress)));

                    // The IVR party is stored as the queue party reference only when the call
                    // succeeded and returned a party.
                    if (pr != null && pr.IsSuccess && pr.Party!=null)
                    {
                        conversation.SetUserData(ConversationExtraData.QueuePartyReference, pr.Party);
                    }
                }
                //PREPROCESSOR
                else if (ca.ActionTypeValue == OverflowAction.OvfParam)
                {
                    // An unknown preprocessor id leaves pp null. The activity properties below are
                    // still written, but no IVR call follows.
                    Preprocessor pp2 = m_Admin.GetPreprocessor(ca.Param);
                    if (pp2 != null)
                    {
                        pp = pp2;
                        // Sets the config file name the preprocessor receives. With act.Id "A7",
                        // reason "ovfprompt" gives "oA7.cfg" and "ovfqueue" gives the previous
                        // queue id plus ".cfg", such as "Q1.cfg" when VerifyOverflow stored "Q1".
                        // Any other reason "X" gives "A7X.cfg". With no reason, the name is
                        // "cA7.cfg" when a planning id exists and "nA7.cfg" otherwise.
                        if (!string.IsNullOrEmpty(ca.ClosedReasonId))
                        {
                            if (ca.ClosedReasonId.Equals("ovfprompt")) ippName = "o" + act.Id + ".cfg";
                            else if (ca.ClosedReasonId.Equals("ovfqueue")) ippName = (conversation.GetUserData(ConversationExtraData.OvfPreviousQueueId) as string) + ".cfg";
                            else ippName = act.Id + ca.ClosedReasonId + ".cfg";
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(ca.PlanningId)) ippName = "c" + act.Id + ".cfg";
                            else ippName = "n" + act.Id + ".cfg";
                        }
                    }

                    // Same ring rule as the ring-off branch: ring only when the customer is alone
                    // and the activity enables ringing.
                    if (conversation.Parties.Length <= 1 && trueACT.Ring)
                        conversation.Customer.Ring();

                    conversation.Properties.Add("x-cr-act", trueACT.Id);
                    conversation.Properties.Add("x-cr-con", contactId);
                    lastDialed = conversation.Customer.ANI;
                    if (lastDialed.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
                        lastDialed = lastDialed.Substring(4);

                    int index = lastDialed.IndexOf("@");
                    if (index>=0)
                        lastDialed = lastDialed.Substring(0, index);
                
                    // The caller's restricted short ANI and short DNIS are exposed to the IVR,
                    // together with the activity's initial profit as CRIVRprof.
                    conversation.Properties.Add("x-cr-ani", conversation.Customer.RestrictedShortANI);
                    conversation.Properties.Add("x-cr-dnis", conversation.Customer.ShortDNIS);
                    conversation.Properties.Add("CRIVRprof", trueACT.InitialProfit.ToString());
                    // The preprocessor is recorded on the conversation before the call. The same
                    // queue-server wait of up to about 500 ms then precedes the IVR call to
                    // pp.Resource.
                    if (pp != null)
                    {
                        conversation.Properties.Add("x-cr-ivr", pp.Id);
                        conversation.Properties.Add("x-cr-ivrcfg", ippName);
                        conversation.Properties.Add("x-cr-acc", m_Settings.ServerId);
                        conversation.SetUserData(ConversationExtraData.Preprocessor, pp);
                        ICtiParty fp = conversation.QueueServer;
                        int waits = 0;
                        while (fp != null && fp.State != PartyState.Talking && waits < 10)
                        {
                            Thread.Sleep(50);
                            waits++;
                        }
                        if (conversation.Parties.Length <= 1)
                            conversation.MakeCall(conversation.Customer, VerifyDestination(conversation, new Destination(pp.Resource, PartyRole.IVR,pp.Resource)));
                        else
                            conversation.Reconnect(conversation.Customer, VerifyDestination(conversation, new Destination(pp.Resource, PartyRole.IVR, pp.Resource)));
                    }
                }
                //TRANSFER
                else if (ca.ActionTypeValue == OverflowAction.OvfTransfer)
                {
                    // This branch also checks that Customer is not null before ringing.
                    if (conversation.Parties.Length <= 1 && trueACT.Ring && conversation.Customer != null)
                        conversation.Customer.Ring();

                    string trueDialed = ca.Param;

                    // The configured number is interpreted relative to the customer's location.
                    // The result is rebuilt as a non-IVR destination labelled "customer", keeping
                    // only its raw value.
                    Destination dest = InterpretDestination(trueDialed, conversation.Customer.Location, null);
                    dest = new Destination(dest.RawValue, PartyRole.None, "customer");

                    conversation.Properties.Add("x-cr-acc", m_Settings.ServerId);
                    // When the destination needs a carrier, the default carrier's code is
                    // published as x-cr-prov. If that carrier has a prefix, the number is
                    // reinterpreted with the prefix in front, so prefix "0" and "5551234" are
                    // dialled as "05551234".
                    if (dest == null || dest.UseCarrier)
                    {
                        Carrier carrier = m_Admin.GetCarrier("defaultcarrier++++++++++++++++++");
                        if (carrier != null)
                        {
                            conversation.Properties.Add("x-cr-prov", carrier.Code);
                            if (!string.IsNullOrEmpty(carrier.Prefix))
                            {
                                dest = InterpretDestination(carrier.Prefix + trueDialed, conversation.Customer.Location, null);
                                dest = new Destination(dest.RawValue, PartyRole.None, "customer");
                            }
                        }
                    }
                    // Marks the destination as an external line. In this inbound branch that
                    // happens before the reroute choice, so the flag is also set on a destination
                    // that is stored for later.
                    dest.ExternalLine = true;
                    ICtiParty fp = conversation.QueueServer;
                    int waits = 0;
                    while (fp != null && fp.State != PartyState.Talking && waits < 10)
                    {
                        Thread.Sleep(50);
                        waits++;
                    }

                    // Before leaving, the dispatcher contact item is flagged with a recording
                    // suspension under @@RecordingForbidden.
                    m_DispatcherClient.SetItemData(DispatcherItemTypes.Contact, conversation.GetUserData(ConversationExtraData.ContactId) as string, "@@RecordingForbidden", RecordingAuthorizationMode.Suspension);

                    // With a reroute message configured, the customer first goes to the IVR to
                    // hear the prompt. The real transfer target is stored as
                    // AlternativeDestination for a later step, rather than being dialled now.
                    if (!string.IsNullOrEmpty(ca.RerouteParam))
                    {
                        conversation.Properties.Add("x-cr-acc", m_Settings.ServerId);
                        conversation.Properties.Add("x-cr-prompt", m_Admin.CheckPath(ca.RerouteParam, conversation.Properties["CRIVRlan"]));
                        // A fresh GUID query string makes each reroute IVR address distinct.
                        string ivrCallingAddress = conversation.GetResourceUri(ResourceRole.IVR)+"?"+Guid.NewGuid().ToString();
                        conversation.SetUserData(ConversationExtraData.AlternativeDestination, dest);
                        if (conversation.Parties.Length <= 1)
                        {
                            conversation.MakeCall(conversation.Customer, new Destination(ivrCallingAddress, PartyRole.IVR, "reroutemessage"));
                        }
                        else
                        {
                            conversation.Reconnect(conversation.Customer, new Destination(ivrCallingAddress, PartyRole.IVR, "reroutemessage"));
                        }
                    }
                    else
                    {
                        // Without a reroute message, the customer is connected straight to the
                        // external destination, either by a new call or by reconnecting an
                        // existing leg.
                        if (conversation.Parties.Length <= 1)
                            conversation.MakeCall(conversation.Customer, dest);
                        else
                            conversation.Reconnect(conversation.Customer, dest);
                    }
                    // Recording of the conversation is also suspended when the settings ask for it
                    // on external transfers.
                    if (m_Settings.StopRecordingOnExternalTransfer)
                    {
                        conversation.StopRecording(RecordingAuthorizationMode.Suspension);
                    }
                
                }
            }
            #endregion
            #region OUTBOUND ACTIVITIES
            // OUTBOUND ACTIVITIES
            else if (act is OutboundActivity)
            {
                OutboundActivity trueACT = act as OutboundActivity;
                if (trueACT == null) return;

                //DISCONNECT
                if (ca.ActionTypeValue == OverflowAction.OvfDisconnect)
                {
                    // KillOverflow is marked before clearing the customer leg, which the inbound
                    // disconnect branch does not do.
                    conversation.SetUserData(ConversationExtraData.KillOverflow, true);
                    conversation.Clear(conversation.Customer, m_Settings.OverflowDisconnectCode);
                }
                //RING OFF
                else if (ca.ActionTypeValue == OverflowAction.OvfRing)
                {
                    // Same as the inbound ring-off, but the customer is never rung and there is no
                    // wait on the queue server before the IVR call.
                    conversation.SetUserData(ConversationExtraData.Preprocessor, null);
                    conversation.Properties.Add("x-cr-acc", m_Settings.ServerId);
                    conversation.Properties.Add("x-cr-prompt", m_Admin.CheckPath(ca.Param, conversation.Properties["CRIVRlan"]));
                    string ivrCallingAddress = conversation.GetResourceUri(ResourceRole.IVR);

                    PartyResult pr = null;
                    if (conversation.Parties.Length <= 1)
                        pr = conversation.MakeCall(conversation.Customer, VerifyDestination(conversation, new Destination(ivrCallingAddress, PartyRole.IVR, ivrCallingAddress)));
                    else
                        pr = conversation.Reconnect(conversation.Customer, VerifyDestination(conversation, new Destination(ivrCallingAddress, PartyRole.IVR, ivrCallingAddress)));

                    if (pr != null && pr.IsSuccess && pr.Party!=null)
                    {
                        conversation.SetUserData(ConversationExtraData.QueuePartyReference, pr.Party);
                    }
                }
                //PREPROCESSOR
                else if (ca.ActionTypeValue == OverflowAction.OvfParam)
                {
                    // Same config-file naming as the inbound branch. Differences: no ringing, no
                    // queue-server wait, and CRIVRprof is always "0" instead of the activity's
                    // initial profit.
                    Preprocessor pp2 = m_Admin.GetPreprocessor(ca.Param);
                    if (pp2 != null)
                    {
                        pp = pp2;
                        if (!string.IsNullOrEmpty(ca.ClosedReasonId))
                        {
                            if (ca.ClosedReasonId.Equals("ovfprompt")) ippName = "o" + act.Id + ".cfg";
                            else if (ca.ClosedReasonId.Equals("ovfqueue")) ippName = (conversation.GetUserData(ConversationExtraData.OvfPreviousQueueId) as string) + ".cfg";
                            else ippName = act.Id + ca.ClosedReasonId + ".cfg";
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(ca.PlanningId)) ippName = "c" + act.Id + ".cfg";
                            else ippName = "n" + act.Id + ".cfg";
                        }
                    }

                    conversation.Properties.Add("x-cr-act", trueACT.Id);
                    conversation.Properties.Add("x-cr-con", contactId);
                    lastDialed = conversation.Customer.ANI;
                    if (lastDialed.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
                        lastDialed = lastDialed.Substring(4);

                    int index = lastDialed.IndexOf("@");
                    if (index >= 0)
                        lastDialed = lastDialed.Substring(0, index);

                    conversation.Properties.Add("x-cr-ani", conversation.Customer.RestrictedShortANI);
                    conversation.Properties.Add("x-cr-dnis", conversation.Customer.ShortDNIS);
                    conversation.Properties.Add("CRIVRprof", "0");
                    if (pp != null)
                    {
                        conversation.Properties.Add("x-cr-ivr", pp.Id);
                        conversation.Properties.Add("x-cr-ivrcfg", ippName);
                        conversation.Properties.Add("x-cr-acc", m_Settings.ServerId);
                        conversation.SetUserData(ConversationExtraData.Preprocessor, pp);
                        if (conversation.Parties.Length <= 1)
                            conversation.MakeCall(conversation.Customer, VerifyDestination(conversation, new Destination(pp.Resource, PartyRole.IVR, pp.Resource)));
                        else
                            conversation.Reconnect(conversation.Customer, VerifyDestination(conversation, new Destination(pp.Resource, PartyRole.IVR, pp.Resource)));
                    }
                }
                //TRANSFER
                else if (ca.ActionTypeValue == OverflowAction.OvfTransfer)
                {
                    // Outbound transfer looks up the default carrier only to publish its code; no
                    // carrier prefix is applied to the number.
                    string trueDialed = ca.Param;

                    Destination dest = InterpretDestination(trueDialed, conversation.Customer.Location, null);
                    dest = new Destination(dest.RawValue, PartyRole.None, "customer");

                    conversation.Properties.Add("x-cr-acc", m_Settings.ServerId);
                    if (dest == null || dest.UseCarrier)
                    {
                        Carrier carrier = m_Admin.GetCarrier("defaultcarrier++++++++++++++++++");
                        if (carrier != null)
                            conversation.Properties.Add("x-cr-prov", carrier.Code);
                    }

                    m_DispatcherClient.SetItemData(DispatcherItemTypes.Contact, conversation.GetUserData(ConversationExtraData.ContactId) as string, "@@RecordingForbidden", RecordingAuthorizationMode.Suspension);

                    // Same reroute handling as inbound, but the IVR address has no GUID suffix and
                    // the stored destination is not marked as an external line.
                    if (!string.IsNullOrEmpty(ca.RerouteParam))
                    {
                        conversation.Properties.Add("x-cr-acc", m_Settings.ServerId);
                        conversation.Properties.Add("x-cr-prompt", m_Admin.CheckPath(ca.RerouteParam, conversation.Properties["CRIVRlan"]));
                        string ivrCallingAddress = conversation.GetResourceUri(ResourceRole.IVR);
                        conversation.SetUserData(ConversationExtraData.AlternativeDestination, dest);
                        if (conversation.Parties.Length <= 1)
                            conversation.MakeCall(conversation.Customer, new Destination(ivrCallingAddress, PartyRole.IVR, "reroutemessage"));
                        else
                            conversation.Reconnect(conversation.Customer, new Destination(ivrCallingAddress, PartyRole.IVR, "reroutemessage"));
                    }
                    else
                    {
                        // ExternalLine is set only when dialling the destination directly.
                        dest.ExternalLine = true;
                        if (conversation.Parties.Length <= 1)
                            conversation.MakeCall(conversation.Customer, dest);
                        else
                            conversation.Reconnect(conversation.Customer, dest);
                    }
                    if (m_Settings.StopRecordingOnExternalTransfer)
                    {
                        conversation.StopRecording(RecordingAuthorizationMode.Suspension);
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// If something change at agent, queue or server level
        /// </summary>
        /// <param name="item"></param>
        /// <param name="itemId"></param>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        private void OnDistributionInfoChanged(
         DispatcherItemTypes item, string itemId, string propertyName, object value)
        {
            // Removes the pending overflow entry keyed "Ovf" plus the item id from the global
            // async timer. If one was waiting, its object is handed to VerifyOverflow at once. If
            // nothing was pending, the change is ignored.
            object o = AsyncExecutionTimer.Global.Remove(String.Format("Ovf{0}", itemId));
            if (o != null)
                VerifyOverflow(o);
        }

        /// <summary>
        /// Verifies if the calls are stabilized
        /// </summary>
        /// <param name="conversation"></param>
        /// <returns></returns>
        private bool WaitStabilized(ICtiConversation conversation)
        {
            // Returns true only when every party is Talking or Holding; a conversation with no
            // parties counts as stable.
            foreach (ICtiParty cp in conversation.Parties)
            {
                if (cp.State != PartyState.Talking &&
                    cp.State != PartyState.Holding)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Verifies if the overflow condition is met and if so, proceeds the overflow.
        /// </summary>
        /// <param name="conversationObject"></param>
        private void VerifyOverflow(object conversationObject)
        {
            // Objects that are not conversations, and conversations without a contact id, are
            // ignored.
            ICtiConversation conversation = conversationObject as ICtiConversation;
            if (conversation != null)
            {
                string contactId = conversation.GetUserData(ConversationExtraData.ContactId) as string;

                if (!string.IsNullOrEmpty(contactId))
                {
                    // When the IVR was reached through an overflow, the flag is reset first, so
                    // the stabilization wait runs once per such transition.
                    if (conversation.GetUserData(ConversationExtraData.IVRFromOvf) != null &&
                               (bool)conversation.GetUserData(ConversationExtraData.IVRFromOvf) == true)
                    {
                        conversation.SetUserData(ConversationExtraData.IVRFromOvf, false);
                        // Polls WaitStabilized up to 100 times at 50 ms, about 5 seconds at most.
                        // It then proceeds whether or not the parties settled.
                        for (int i = 0; i < 100 ; i++)
                        {
                        if (!WaitStabilized(conversation))
                        {
                            Monitoring.Log("Waiting stabilization", "TortaVik");
                            Thread.Sleep(50);
                        }
                        else
                            break;
                        }
                    
                    }

                    Monitoring.Log("Verifying overflow started", "TortaVik");

                    // The columns come back in request order: 0 is distribution info, 1 is
                    // activity id, 2 is queue id.
                    object[] columns = m_DispatcherClient.GetItemData(DispatcherItemTypes.Contact, contactId, "@@DistributionInfo", "@@ActivityId","@@Queue");

                    string distrInfo = columns[0] as string;

                    string[] statInfo = null;
                    if (!string.IsNullOrEmpty(distrInfo))
                    {
                        //format availableCount,waitingCount,staffingCount
                        Monitoring.Log(String.Format("Verifying overflow conditions {0}", distrInfo), "TortaVik");
                        // Distribution info is "available,waiting,staffing". For example, "0,3,5"
                        // gives 0 available agents, 3 waiting and 5 staffed.
                        statInfo = distrInfo.Split(',');
                    }
                    else
                    {
                        statInfo = new string[0];
                    }
                    // Each counter stays -1 when its field is missing or not an integer, because
                    // the parse exceptions are swallowed. An empty distribution info therefore
                    // leaves all three at -1.
                    int waiting = -1;
                    int awailable = -1;
                    int staffing = -1;
                    string queueId = columns[2] as string ;
                    string activityId = columns[1] as string;

                    try
                    {
                        awailable = int.Parse(statInfo[0]);
                    }
                    catch { }
                    try
                    {
                        waiting = int.Parse(statInfo[1]);
                    }
                    catch { }
                    try
                    {
                        staffing = int.Parse(statInfo[2]);
                    }
                    catch { }

                    // The activity's no-agent action takes precedence: with exactly 0 available
                    // agents and an action other than None, it is logged and executed, and the
                    // queue condition is never looked at.
                    if (awailable == 0 && activityId != null)
                    {
                        ClosedAction ca= null;
                        ca = m_Admin.GetNoAgentAction(activityId);
                        if (ca != null)
                        {
                            if (ca.ActionTypeValue != OverflowAction.None)
                            {
                                StatPhoneContactOverflow(contactId, OriginatorType.System, activityId, OverflowCondition.NoAgentAvailable, String.Empty, String.Empty, ca.ActionTypeValue, ca.Param);
                                ExecuteOverflowAction(contactId, ca, conversation, m_Admin.GetActivity(activityId));
                                return;
                            }
                        }
                    }

                    if (queueId != null && activityId != null)
                    {
                        ZalriRex.Admin.Queue q = m_Admin.GetQueue(queueId);
                        if (q != null)
                        {
                            bool overflowMet = false;
                            // Decides from the queue's configured condition whether to overflow
                            // now.
                            switch (q.OverflowConditionValue)
                            {
                                // A condition of None overflows immediately.
                                case OverflowCondition.None:
                                    overflowMet = true;
                                    break;
                                case OverflowCondition.WaittingCount:
                                    // A missing waiting count (-1) never exceeds a non-negative
                                    // threshold.
                                    overflowMet = waiting > q.OverflowConditionParam;
                                    break;
                                case OverflowCondition.NoAgentAvailable:
                                    overflowMet = awailable == 0;
                                    break;
                                case OverflowCondition.Never:
                                    overflowMet = false;
                                    break;

                                case OverflowCondition.Realtime:
                                    if (awailable == 0)
                                    {
                                        overflowMet = true;
                                    }
                                    else
                                    {
                                       
                                            // Ratio of waiting calls to available agents. For 6
                                            // waiting and 2 available, 3.0 > 2.5 triggers
                                            // overflow. Zero available agents always triggers it.
                                            overflowMet = (float)waiting / (float)awailable > q.OverflowConditionParam;
                                        
                                    }
                                    break;
                                // Wait-time conditions are not met here; ResetOverflowConditions
                                // instead publishes their thresholds as conversation properties.
                                case OverflowCondition.WorkWaitTime:
                                case OverflowCondition.EstimateWaitTime:
                                    break;
                                // Triggers when staffing falls below the threshold. A missing
                                // staffing value of -1 is below any non-negative threshold.
                                case OverflowCondition.EstimateTakeover:
                                    if (staffing < q.OverflowConditionParam)
                                        overflowMet = true;
                                    break;
                            }
                            //is the overflow met?
                            if (overflowMet)
                            {
                                // Builds an action from the queue's overflow settings. The reason
                                // id "ovfqueue" makes a preprocessor action use the config file
                                // named after the queue.
                                ClosedAction ca = new ClosedAction();

                                // Must be set before ExecuteOverflowAction, which reads
                                // OvfPreviousQueueId to build the "ovfqueue" config name.
                                conversation.SetUserData(ConversationExtraData.OvfPreviousQueueId, queueId);

                                ca.ClosedReasonId = "ovfqueue";
                                ca.ActionType = q.OverflowActionType;
                                ca.Param = q.OverflowParam;
                                ca.RerouteParam = q.OverflowRerouteParam;
                                if (ca.ActionTypeValue != OverflowAction.None)
                                {
                                    // When configured, the overflow stat is wrapped in a
                                    // zero-length queue start and end, so the contact still
                                    // appears as having passed through the queue.
                                    if (m_Settings.QueueStatsOnImmediateOverflow)
                                    {
                                        StatPhoneContactQueueStarted(contactId, q.Id, false, 0, -1);
                                        StatPhoneContactOverflow(contactId, OriginatorType.DistributingPool, q.Id, q.OverflowConditionValue, q.OverflowConditionParam.ToString(), String.Empty, q.OverflowActionTypeValue, q.OverflowParam);
                                        StatPhoneContactQueueEnded(contactId, q.Id, false, 0, -1, 0, -1);
                                    }
                                    else
                                    {
                                        StatPhoneContactOverflow(contactId, OriginatorType.DistributingPool, q.Id, q.OverflowConditionValue, q.OverflowConditionParam.ToString(), String.Empty, q.OverflowActionTypeValue, q.OverflowParam);
                                    }
                                    ExecuteOverflowAction(contactId, ca, conversation, m_Admin.GetActivity(activityId));
                                    return;
                                }
                            }
                        }
                    }

                    //keep previous queue and reset the overflow monitoring.
                    conversation.SetUserData(ConversationExtraData.PreviousQueueId, queueId);
                    // Reached when no overflow was executed: the queue is remembered as the
                    // previous one, its wait thresholds are refreshed, and the contact is enqueued
                    // again through DispatchACDContactEnqueue.
                    ResetOverflowConditions(conversation,queueId);
                    DispatchACDContactEnqueue( conversation.GetUserData(ConversationExtraData.ContactId) as string , conversation.Id, conversation.Properties.ToNameValueCollection());
                }
            }
        }

        /// <summary>
        /// Publishes the queue's wait-time thresholds as conversation properties. A threshold is
        /// written only when the queue uses that condition with a non-negative parameter and has an
        /// overflow action.
        /// </summary>
        private void ResetOverflowConditions(ICtiConversation conversation, string queueId)
        {
            ZalriRex.Admin.Queue q = m_Admin.GetQueue(queueId);
            // The parameter is cast to int before being stored as text.
            if (q != null && q.OverflowConditionValue == OverflowCondition.WorkWaitTime && q.OverflowConditionParam>=0 && q.OverflowActionTypeValue!=OverflowAction.None)
            {
                conversation.Properties.Add("@@MaxWaitOverflow", ((int)q.OverflowConditionParam).ToString());
            }
            else if (conversation.Properties.Contains("@@MaxWaitOverflow"))
            {
                // A value left by an earlier queue is blanked rather than kept, and the property
                // is touched only if it already exists.
                conversation.Properties.Add("@@MaxWaitOverflow", string.Empty);
            }
            // Same rule for the estimated-wait-time threshold under @@MaxEWTOverflow.
            if (q != null && q.OverflowConditionValue == OverflowCondition.EstimateWaitTime  && q.OverflowConditionParam >= 0 && q.OverflowActionTypeValue!=OverflowAction.None)
            {
                conversation.Properties.Add("@@MaxEWTOverflow", ((int)q.OverflowConditionParam).ToString());
            }
            else if (conversation.Properties.Contains("@@MaxEWTOverflow"))
            {
                conversation.Properties.Add("@@MaxEWTOverflow", string.Empty);
            }
        }

        /// <summary>
        /// Resolution order: a non-empty forced id wins. Next comes an outbound activity's
        /// Originator, keeping only the text before the first ";", so "+331234;x" gives "+331234".
        /// Otherwise the agent, phone and carrier chain of the other overload is used.
        /// </summary>
        private string GetCallerIdentification(string phoneAddress, string associationId, bool fallbackOnDefaultCarrier, IActivity activity, string forcedCallerId)
        {
            if (!string.IsNullOrEmpty(forcedCallerId))
                return forcedCallerId;
            else
            {
                OutboundActivity outAct = activity as OutboundActivity;
                if (outAct != null && !string.IsNullOrEmpty(outAct.Originator))
                    return outAct.Originator.Split(new string[] { ";" }, StringSplitOptions.None)[0];
                else
                    return GetCallerIdentification(phoneAddress, associationId, fallbackOnDefaultCarrier);
            }
        }

        private string GetCallerIdentification(string phoneAddress, string associationId, bool fallbackOnDefaultCarrier)
        {
            Agent agent = null;
            Phone phone = null;

            // An agent's own caller identification is tried first when an association id is given.
            if (!string.IsNullOrEmpty(associationId))
            {
                agent = m_Admin.GetAgent(associationId);
                if (agent != null && !string.IsNullOrEmpty(agent.CallerIdentification))
                    return agent.CallerIdentification;
            }
       
            //No ANI found for the Agent so trying it at the phone level.
            if (!string.IsNullOrEmpty(phoneAddress))
            {
                // The phone is looked up by the address as given. On a miss, the address is
                // converted through RegistrationIdByUri and looked up once more.
                phone = m_Admin.GetPhoneByAddress(phoneAddress);
                if (phone!=null)
                {
                    if (!string.IsNullOrEmpty(phone.CallerIdentification))
                        return phone.CallerIdentification;
                }
                //In case the original address is a Uri and not a phone id.
                phoneAddress = m_Core.RegistrationIdByUri(phoneAddress);
                if (!string.IsNullOrEmpty(phoneAddress))
                {
                    phone = m_Admin.GetPhoneByAddress(phoneAddress);
                    if (phone != null)
                    {
                        if (!string.IsNullOrEmpty(phone.CallerIdentification))
                            return phone.CallerIdentification;
                    }
                }
            }
            // At the end of the chain, fallback gives the default carrier's originator, or an
            // empty string if there is none. Without fallback the result is null, so callers can
            // tell "nothing found" apart from "carrier had no originator".
            if (fallbackOnDefaultCarrier)
            {
                Carrier carrier = m_Admin.GetCarrier("defaultcarrier++++++++++++++++++");
                if (carrier != null && !string.IsNullOrEmpty(carrier.DefaultOriginator))
                    return carrier.DefaultOriginator;
                else
                    return string.Empty;
            }
            else
                return null;
        }
    }
}
