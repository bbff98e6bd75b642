/*
 * Turns CTI party events (held, ringing, dialing, and a hidden party connecting or disconnecting)
 * into statistics calls, dispatcher notifications and timers on m_Delayer. The conversation's user
 * data is the shared state between handlers. EvtPartyDialing stores ContactId and AuxCid, and
 * EvtPartyRinging reads AuxCid later to decide on agent alerting. EvtPartyHeld queues
 * FinalizeConsult on the delayer, which places a pending consultation call from the stored
 * ConsultationRequiator and Destination. Per-party timers use the key conversation Id plus party
 * sequence number: dialing registers them with ClearMe, and ringing changes their timeout with
 * Set.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using ZalriRex.Admin;
using ZalriRex.Dispatcher;
using ZalriRex.Tools.Collections;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.ApplicationServer
{
    public partial class TortaVik : ICtiController
    {
        /// <summary>
        /// Unpacks a four-element object array (dispatcher item type, two strings, one object) and
        /// forwards it to OnDoNewCall. It takes a single object argument, like the callbacks passed
        /// to m_Delayer.Add here. Any exception, including a null or too-short array, is swallowed.
        /// </summary>
        private void FinalizeConsult2(object state)
        {
            try
            {
                object[] data = (state as object[]);
                OnDoNewCall((DispatcherItemTypes)data[0], data[1] as string, data[2] as string, data[3]);
            }
            catch
            {
            }
        }


		/// <summary>
		/// Delayer callback queued by EvtPartyHeld. It places the consultation call that was
		/// recorded on the conversation, but only when the requester and destination were both
		/// stored and the requester now holds every other party. An invalid destination or a failed
		/// MakeCall sends a warning to the requester's address instead. Any other exception is
		/// logged.
		/// </summary>
		private void FinalizeConsult(object state)
		{
			try
			{
                ICtiConversation conversation = (state as ICtiConversation);
                Destination destination = (conversation.GetUserData(ConversationExtraData.Destination) as Destination);
                ICtiParty fromParty = (conversation.GetUserData(ConversationExtraData.ConsultationRequiator) as ICtiParty);
                // Reset the userdata
                conversation.SetUserData(ConversationExtraData.ConsultationRequiator, null);
                conversation.SetUserData(ConversationExtraData.Destination, null);

                // The two values were cleared just above, so a later hold event with no new
                // consultation request finds both null and does nothing.
                if ((fromParty != null) && (destination != null))
                {
                        // The requester must hold all other parties before the consultation is
                        // placed; otherwise the request is dropped and only a log line is written.
                        if (conversation.IsHoldingEveryone(fromParty))
                        {
                            // The destination is checked by its raw value. A failure to send the
                            // warning is swallowed, so the method still returns without calling.
                            if (!m_Core.IsDestinationValid(destination.RawValue))
                            {
                                try
                                {
                                    m_DispatcherClient.SetAgentWarning(fromParty.Address,"Consultation failed due to incorrect destination or lack of resource.");
                                }
                                catch
                                {
                                }
                                // invalid consultation!
                                return;
                            }
						    // Tags the conversation with this server's id; when the destination
						    // uses a carrier, the default carrier's code is also added before
						    // dialing.
						    conversation.Properties.Add("x-cr-acc", m_Settings.ServerId);
						    if ((destination == null) || destination.UseCarrier)
							    conversation.Properties.Add("x-cr-prov", m_Admin.GetCarrier("defaultcarrier++++++++++++++++++").Code);

						    // The destination is marked as an external line. The third MakeCall
						    // argument is true only when the destination role is Agent.
						    destination.ExternalLine = true;
						    PartyResult r = conversation.MakeCall(fromParty, destination, (destination.Role == PartyRole.Agent));
						    if (!r.IsSuccess)
						    {
                                try
                                {
							        // TargetDeviceNotFound gets the "not available" text; every
							        // other failure code gets the generic message.
							        if (r.Code == ResultCode.TargetDeviceNotFound)
                                        m_DispatcherClient.SetAgentWarning(fromParty.Address,"The consultation destination is not available.");
                                    else
                                        m_DispatcherClient.SetAgentWarning(fromParty.Address,"Consultation failed due to invalid destination or lack of resource.");
                                }
                                catch
                                {
                                }
                            }
                        }
                        else
                            Monitoring.Log("Rejecting consultation because the requestor is not holding all parties...", "TortaVik");
				}
			}
			catch (Exception x)
			{
				Monitoring.Log(x.ToString(), "TortaVik");
			}
		}

        /// <summary>
		/// Called when a party is connected to the conversation and held
		/// </summary>
		/// <param name="conversation">The target conversation</param>
		/// <param name="party">The party</param>
		public void EvtPartyHeld(ICtiConversation conversation, ICtiParty party)
		{
            // The contact id may be null here; it is passed on to statistics unchanged.
            string cid = (conversation.GetUserData(ConversationExtraData.ContactId) as string);
            
            StatPhoneContactHeld(cid );

            // The held notification goes to the conversation's agent if there is one, otherwise to
            // the party's HeldByAssociationId; with neither, nothing is dispatched.
            ICtiParty agent = conversation.Agent;
			if (agent != null)
            {                
                DispatchFutureAgentVoiceHeld( agent.Address, cid, party.PublicSequenceNumber);
            }
            else if (party.HeldByAssociationId != null)
            {                 
                DispatchFutureAgentVoiceHeld(party.HeldByAssociationId, cid, party.PublicSequenceNumber);
            }

            CheckAllowedVoiceActions(conversation);

			try
			{
				// Zero delay and a null key hand FinalizeConsult to the delayer instead of running
				// it inside this handler. Errors from Add are swallowed.
				m_Delayer.Add(null, conversation, 0, FinalizeConsult);
			}
			catch
            {
            }
		}

        /// <summary>
		/// Called when a party of the conversation is ringing
		/// </summary>
		/// <param name="conversation">The target conversation</param>
		/// <param name="party">The party</param>
		public void EvtPartyRinging(ICtiConversation conversation, ICtiParty party)
		{
            // Only a real state change does the ringing work; a repeated ringing event with the
            // same state just logs the progress state.
            if (party.State != party.PreviousState)
            { 
                Monitoring.Log(String.Format("Party {0}({3}) ringing in conversation {1} (controller {2})", party.DeviceDescription, conversation.Id, m_Settings.ServerId, party.Role), "TortaVik");
                String activityId=null;

                if (party.IsRoleCustomer)
                {
                    // Same key that EvtPartyDialing used to register ClearMe, e.g. conversation
                    // "C12" and sequence 3 give "C123". Set here changes that timer's timeout to
                    // the ring time.
                    string key = conversation.Id + party.SequenceNumber.ToString();
                    OutboundActivity activity = (conversation.GetUserData(ConversationExtraData.OutboundActivity) as OutboundActivity);
                    if (activity == null)
                    {
                        // If the activity was not cached in user data, it is looked up from the
                        // x-cr-act property.
                        activity = (m_Admin.GetActivity((conversation.Properties)["x-cr-act"]) as OutboundActivity);
                    }
                    // RingTime is scaled by 1000 into the settings' units, e.g. RingTime 30 gives
                    // 30000. Unlike the dialing path, no minimum is applied here.
                    int tout = m_Settings.MainConnectionTimeout;
                    if ((activity != null) && (activity.RingTime > 0))
                    {
                        tout = activity.RingTime * 1000;
                    }

                    m_Delayer.Set(key, tout );

                    string cid = (conversation.GetUserData(ConversationExtraData.ContactId) as string);
                    StatPhoneContactRinging(cid);

                    // A dialer key means the call came from the dialer. Its progress is set to
                    // Ringing, and with RingbackResource on, a connected agent is also given a
                    // call to the "ringing" call-progress destination.
                    string dk = conversation.GetUserData(ConversationExtraData.EspDialerKey) as string;
                    if (dk != null)
                    {
                        DispatchDialerSetCallProgress(dk, DialingState.Ringing, DialDisconnectionReason.Normal, null);
                        if(m_Settings.RingbackResource && conversation.Agent != null && conversation.Agent.State==PartyState.Connected)
                        {
                            conversation.MakeCall(conversation.Agent, VerifyDestination(conversation, new Destination(String.Empty, PartyRole.CallProgress, "ringing")));
                        }
                    }
                }
                else if (party.IsRoleAgent)
                {
                    // AuxCid was set in EvtPartyDialing: empty when the contact id was created on
                    // that dial, else the existing id. So alerting happens only for an
                    // already-known contact with a customer present.
                    activityId = (conversation.GetUserData(ConversationExtraData.AuxCid) as string);
                    if (!String.IsNullOrEmpty(activityId) && conversation != null && (conversation.Customer != null))
                    {
                        conversation.SetUserData(ConversationExtraData.ConversationAlreadyChanged, true);
                        // The agent is alerted and limited to Drop only when no consultation has
                        // been flagged as started.
                        if (conversation.GetUserData(ConversationExtraData.ConsultationStarted) == null)
                        {
                            DispatchAgentAlerting(party.Address, activityId);
                            DispatchContactVoiceAllowedActions(activityId, VoiceAllowedActions.Drop);
                        }
                    }

                    // For an agent party addressed "customer", the CommandListenDestination flag
                    // picks the destination: true gives "systemhold", false gives "ringing". When
                    // the flag is absent, no call is made.
                    if (party.Address == "customer")
                    {
                        bool? onsystemhold = null;
                        if (conversation.GetUserData(ConversationExtraData.CommandListenDestination) != null)
                        {
                            onsystemhold = (bool?)conversation.GetUserData(ConversationExtraData.CommandListenDestination);
                            if (onsystemhold.HasValue)
                                if (onsystemhold.Value == true)
                                {
                                    conversation.MakeCall(conversation.Customer, VerifyDestination(conversation, new Destination(String.Empty, PartyRole.SystemHold, "systemhold")));
                                }
                                else
                                {
                                    conversation.MakeCall(conversation.Customer, VerifyDestination(conversation, new Destination(String.Empty, PartyRole.CallProgress, "ringing")));
                                }
                        }

                    }
                }
                else if (party.IsRoleConsultedAgent)
                {
                    // Without a temporary consultation, the consulted agent is alerted with
                    // AuxCid, and only under the full consultation model. With one, the alert uses
                    // ContactId.
                    string tempConsult = (conversation.GetUserData(ConversationExtraData.TempConsultStarted) as string);
                    if (tempConsult == null)
                    {
                        if (m_Settings.ConsultationModelIsFull && !String.IsNullOrEmpty(party.Address) && party.Address != "customer")
                        {
                            activityId = (conversation.GetUserData(ConversationExtraData.AuxCid) as string);
                            if (!String.IsNullOrEmpty(activityId) && conversation != null && (conversation.Customer != null))
                            {
                                conversation.SetUserData(ConversationExtraData.ConversationAlreadyChanged, true);
                                DispatchConsultedAgentAlerting(party.Address, activityId);
                            }
                        }
                    }
                    else
                    {
                        DispatchConsultedAgentAlerting(party.Address, conversation.GetUserData(ConversationExtraData.ContactId) as string);
                    }

                    // As on the customer branch, a connected agent hears ringback while the
                    // consulted agent rings.
                    if (m_Settings.RingbackResource && conversation.Agent != null && conversation.Agent.State==PartyState.Connected)
                    {
                        conversation.MakeCall(conversation.Agent, VerifyDestination(conversation, new Destination(String.Empty, PartyRole.CallProgress, "ringing")));
                    }

                }

            }
            else
                Monitoring.Log(String.Format("Party {0} progressing[{3}] in conversation {1} (controller {2})", party.DeviceDescription, conversation.Id, m_Settings.ServerId, party.ProgressState), "TortaVik");
		}

        /// <summary>
		/// Called when a party of the conversation is dialing
		/// </summary>
		/// <param name="conversation">The target conversation</param>
		/// <param name="party">The party</param>
		public void EvtPartyDialing(ICtiConversation conversation, ICtiParty party)
		{
            // Assigns the contact id when the conversation has none, then branches on role. Agents
            // get a connection timer and agent-dialing statistics. Customers and monitoring
            // servers get ring timers, recording and contact statistics. Consulted agents get
            // consultation statistics.
            Monitoring.Log(String.Format("Party {0}({3}) dialing in conversation {1} (controller {2})", party.DeviceDescription, conversation.Id, m_Settings.ServerId, party.Role), "TortaVik");
            string cid = null;
            string key = conversation.Id + party.SequenceNumber.ToString();
            string curCid;

            // Obtenemos el valor de la variable UserData de contacto para
            // comprobar si ya hemos creado el contacto en estadísticas.
            try
            {
                // A failed read leaves cid null, which is handled the same as "no contact yet".
                cid = conversation.GetUserData(ConversationExtraData.ContactId) as string;
            }
            catch { }
            // Si obtenemos null es que no hemos creado el contacto en estadísticas
            if (cid == null)
            {
                // PreventFurtherHandling is one-shot: it is removed when read. When true, no
                // contact id is assigned, so cid stays null and the statistics block below is
                // skipped.
                bool preventHandling = false;
                try
                {
                    object hnd = conversation.GetUserData(ConversationExtraData.PreventFurtherHandling);
                    if (hnd != null)
                    {
                        conversation.RemoveUserData(ConversationExtraData.PreventFurtherHandling);
                        preventHandling = (bool)hnd;
                    }
                }
                catch
                {
                }
                if (!preventHandling)
                {
                    // Obtenemos de la variable UserData el ContactId que usa el cliente para que sea
                    // el mismo que tenemos en ESP
                    cid = (conversation.GetUserData(ConversationExtraData.EspDialerKey) as string);
                    if (cid == null)
                    {
                        cid = StatPhoneGetContactId();
                    }
                    conversation.SetUserData(ConversationExtraData.ContactId, cid);
                }
                // An empty curCid marks a contact created on this dial, as opposed to one that
                // already existed.
                curCid = String.Empty;
            }
            else
            {
                curCid=cid;
            }
            
            conversation.SetUserData(ConversationExtraData.AuxCid, curCid);

            if (party.IsRoleAgent)
            {
                // Agents get a ClearMe timer with AgentConnectionTimeout.
                // ConversationAlreadyChanged is reset to false until ringing sets it true.
                m_Delayer.Add(key, party, m_Settings.AgentConnectionTimeout, ClearMe);
                string agpln = (conversation.GetUserData(ConversationExtraData.AdditionalAgentToolNotRelatedToCampaign) as string);
                StatAgentDialing(curCid, party.Address, agpln);
                conversation.SetUserData(ConversationExtraData.ConversationAlreadyChanged, false);
            }
            else if (party.IsRoleCustomer || party.IsRoleMonitoringServer)
            {
                // When configured, a dummy ringback is generated for the agent after the given
                // delay.
                if (m_Settings.GenerateDummyRingbackDelay > 0 && conversation.Agent != null)
                    m_Delayer.Add(null, conversation.Agent, m_Settings.GenerateDummyRingbackDelay, GenerateRingback);

                // Con el ActivityId de la variable UserData que cogimos de ESP obtenemos 
                // la actividad.
                OutboundActivity act = (conversation.GetUserData(ConversationExtraData.OutboundActivity) as OutboundActivity);
                if (act == null)
                {
                    // Si no obtenemos la actividad de la variable UserData es que la variable UserData 
                    // se ha borrado en el EvtPartyHeld y por eso tenemos que obtenemos la actividad de la 
                    // FlexChart Activity
                    act = (m_Admin.GetActivity(conversation.Properties["x-cr-act"]) as OutboundActivity);
                    if (act != null)
                    {
                        // Caches the looked-up activity, its id and its ListenAllowed flag so
                        // later events can read them from user data.
                        conversation.SetUserData(ConversationExtraData.ActivityId, act.Id);
                        conversation.SetUserData(ConversationExtraData.OutboundActivity, act);
                        conversation.SetUserData(ConversationExtraData.ListenAllowed, act.ListenAllowed);
                    }
                }
                // Timeout derivation: RingTime 20 gives 20000. If
                // MinimumConnectionTimeoutBeforeRing is 25000, the floor raises it to 25000. With
                // no activity or RingTime 0, MainConnectionTimeout is used.
                int tout = m_Settings.MainConnectionTimeout;
                if ((act != null) && (act.RingTime > 0))
                {
                    tout = act.RingTime * 1000;
                }
                if (tout < m_Settings.MinimumConnectionTimeoutBeforeRing)
                {
                    tout = m_Settings.MinimumConnectionTimeoutBeforeRing;
                }
                // Registers ClearMe under the party key; EvtPartyRinging later resets this timer
                // with the ring time.
                m_Delayer.Add(key, party, tout, ClearMe);

                // DNIS en el party
                string dnis=party.DNIS;
                try
                {
                    // An AdditionalDNIS in user data replaces the party's DNIS for statistics.
                    if(conversation.GetUserData(ConversationExtraData.AdditionalDNIS) != null )
                        dnis=conversation.GetUserData(ConversationExtraData.AdditionalDNIS) as string;
                }
                catch
                {
                }                

                bool cancelRecord = false;

                try
                {
                    // A missing or non-bool CancelRecord leaves recording enabled (false).
                    if (conversation.GetUserData(ConversationExtraData.CancelRecord) != null)
                        cancelRecord = (bool)conversation.GetUserData(ConversationExtraData.CancelRecord);
                }
                catch
                {
                }

                //Grabamos llamada manual.
                if (String.IsNullOrEmpty(conversation.Properties["x-cr-rec"]))
                {
                    // With no recording property, the manual monitor file name is used. Remove
                    // first so an existing empty entry does not block the Add.
                    if (conversation.GetUserData(ConversationExtraData.CommandManualMonitorFileName) != null)
                    {
                        conversation.Properties.Remove("x-cr-rec");
                        conversation.Properties.Add("x-cr-rec", conversation.GetUserData(ConversationExtraData.CommandManualMonitorFileName).ToString());
                    }
                }

                string urlfile = conversation.Properties["x-cr-rec"];

                // The file name is cut at its first dot, e.g. "rec42.wav" gives "rec42" and
                // "a.b.wav" gives "a".
                if (urlfile != null && urlfile.Contains("."))
                    urlfile = urlfile.Substring(0, urlfile.IndexOf("."));

                // El contactId me indica que está el tratamiento lo ha creado el CRDialer
                if (cid != null)
                {
                    // Contact-level callback type and UUI are read together. They default to -1
                    // and empty when the array is missing, short or has null entries.
                    object[] callbackdata = m_DispatcherClient.GetItemData(DispatcherItemTypes.Contact, cid, new string[] { "@@CallbackType", "@@UUI" });
                    int callbacktype = -1;
                    try
                    {
                        if (callbackdata != null && callbackdata.Length == 2 && callbackdata[0] != null)
                            callbacktype = (int)callbackdata[0];
                    }
                    catch { }

                    string udata = String.Empty;
                    try
                    {
                        if (callbackdata != null && callbackdata.Length == 2 && callbackdata[1] != null)
                            udata = callbackdata[1] as string;
                    }
                    catch { }

                    // With an activity, its id, mode, campaign and plugin go to statistics and
                    // CancelRecord is honoured.
                    if (act != null)
                    {
                        StatPhoneContactDialing(cid, party.IsRoleMonitoringServer, dnis, party.ShortANI, udata, act.Id, act.Mode, act.CampaignId, conversation.Id, urlfile, cancelRecord, callbacktype, !party.IsRoleMonitoringServer, party.ResourceId, act.PluginId);
                    }
                    else
                    {
                        // Without an activity, recording is started here if a file name exists and
                        // the contact is not already recording. Dialing stats are then sent in
                        // Preview mode with recording cancellation off.
                        if (!String.IsNullOrEmpty(urlfile) && m_DispatcherClient.GetItemData(DispatcherItemTypes.Contact, cid, "@@IsRecording") == null)
                        {
                            //Arrancamos grabación monitorización (cuando solo se gestiona con un mediaplugin, es decir con el CRDialer
                            //las grabaciones las arranca el mediaplugin en vez de el Default Controller.
                            StatPhoneContactRecordingStart(cid, urlfile, String.Empty);
                        }
                        StatPhoneContactDialing(cid, party.IsRoleMonitoringServer, dnis, party.ShortANI, udata, String.Empty, DialingMode.Preview, String.Empty, conversation.Id, urlfile, false, callbacktype, !party.IsRoleMonitoringServer, party.ResourceId, null);
                    }

                    // An updated customer id and a contact list id from user data are pushed to
                    // statistics only when non-empty.
                    string newProvince = conversation.GetUserData(ConversationExtraData.UpdatedCustomerId) as string;
                    if (!String.IsNullOrEmpty(newProvince))
                    {
                        StatSetCustomerId(cid, newProvince);
                    }

                    string clistid = conversation.GetUserData(ConversationExtraData.ContactListId) as string;
                    if (!String.IsNullOrEmpty(clistid))
                    {
                        StatSetContactListId(cid, clistid);
                    }

                    // Si el party no es el customer y el agente está conectado
                    // tenemos un agent processing
                    if (conversation.Agent != null && conversation.Agent.State == PartyState.Connected)
                    {
                        // The related party's public sequence number; stays 0 if the lookup fails.
                        int agentsn = 0;
                        try
                        {
                            // Cogemos el sn del agente
                            agentsn = conversation.GetRelatedParty(party).PublicSequenceNumber;
                        }
                        catch
                        {
                        }

				        string pln = (conversation.GetUserData(ConversationExtraData.AdditionalAgentToolNotRelatedToCampaign) as string);
                        string campaignid = (conversation.GetUserData(ConversationExtraData.CampaignId) as string);
                        StatAgentProcessing(cid, campaignid, agentsn, pln);
                        try
                        {
                            // The monitoring group is added only once per conversation. Its value
                            // is the activity property, and the customer is sent custom info
                            // either now or after SendMonGroupDelay via SendCustomInfo.
                            if (m_Settings.SendMonGroup)
                            {
                                if (!conversation.Properties.Contains("x-cr-mongroup"))
                                {
                                    // This test needs a customer and an activity; the agent is
                                    // already known to be connected in this branch.
                                    if (conversation.Customer != null && conversation.Properties["x-cr-act"] != null)
                                    {
                                        conversation.Properties.Add("x-cr-mongroup", conversation.Properties["x-cr-act"]);
                                        if (m_Settings.SendMonGroupDelay > 0)
                                            m_Delayer.Add(null, conversation.Customer, m_Settings.SendMonGroupDelay, SendCustomInfo);
                                        else
                                            conversation.Customer.SendCustomInfo();
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                }

                // Reports Dialing to the dialer using the dialer key, which may be null for calls
                // not started by it.
                DispatchDialerSetCallProgress(conversation.GetUserData(ConversationExtraData.EspDialerKey) as string, DialingState.Dialing, DialDisconnectionReason.Normal, null);
            }
            else if (party.IsRoleConsultedAgent)
            {
                string tempConsult = conversation.GetUserData(ConversationExtraData.TempConsultStarted) as string;                
                // Under the full consultation model, dialing a real consulted agent records
                // agent-dialing statistics. The additional agent tool value is passed only for a
                // temporary consultation.
                if (m_Settings.ConsultationModelIsFull && !String.IsNullOrEmpty(party.Address) && party.Address != "customer")
                {
                    string pln=null;

                    if (tempConsult != null)
                    {
                        pln = (conversation.GetUserData(ConversationExtraData.AdditionalAgentToolNotRelatedToCampaign) as string);
                    }
                    StatAgentDialing(curCid, party.Address, pln);
                    conversation.SetUserData(ConversationExtraData.ConversationAlreadyChanged, false);
                }

                // The consulted agent gets a ClearMe timer only when MainConnectionTimeout is
                // positive.
                if (m_Settings.MainConnectionTimeout > 0)
                    m_Delayer.Add(key, party, m_Settings.MainConnectionTimeout, ClearMe);


                // With no temporary consultation flagged, the temp-consult statistic is started. A
                // short DNIS of "consult" uses the x-cr-act property as the target; otherwise the
                // party's DNIS is used. Any failure, such as no agent, is swallowed.
                if (tempConsult == null)
                {
                    string udata = String.Empty;
                    try
                    {
                        udata = conversation.Properties["x-cr-rec"];
                    }
                    catch
                    {
                    }

                    try
                    {
                        if (party.ShortDNIS.Equals("consult") )
                            StatTempConsultStarted(cid, conversation.Properties["x-cr-act"], conversation.Agent.Address, udata, false);
                        else
                            StatTempConsultStarted(cid, party.DNIS, conversation.Agent.Address, udata, false);
                    }
                    catch
                    {
                    }
                }
            }
		}

        private void CheckConferenceState(ICtiConversation conversation)
        {
            try
            {
                string cid=(conversation.GetUserData(ConversationExtraData.ContactId) as string);
                int partiesHeld = 0;
				
                foreach (ICtiParty party in conversation.Parties)
                {
                    if (party.State == PartyState.Connected)
                    {
                        partiesHeld++;
                    }
                }
				
				// Only three parties can generate a conference
                if (conversation.IsConference && partiesHeld >= 3)  // Only if a conference state is reached...
                {
                    if (conversation.GetUserData(ConversationExtraData.ConferenceStateNotified) == null || ((bool)conversation.GetUserData(ConversationExtraData.ConferenceStateNotified)) == false)
                    {
                        conversation.SetUserData(ConversationExtraData.ConferenceStateNotified, true);
                        if (conversation.Agent != null)
                            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, conversation.Agent.Address, "@@VoiceConference", new object[] { cid, true });

                        if (conversation.ConsultedAgent != null && conversation.ConsultedAgent.Address != "customer")
                            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, conversation.ConsultedAgent.Address, "@@VoiceConference", new object[] { cid, true });
                        conversation.SetUserData(ConversationExtraData.IgnoreNextReset, false);
                   }
                }
                else
                {
                    if (conversation.GetUserData(ConversationExtraData.ConferenceStateNotified) != null && ((bool)conversation.GetUserData(ConversationExtraData.ConferenceStateNotified)) == true)
                    {
                        conversation.SetUserData(ConversationExtraData.ConferenceStateNotified, false);
						bool ignoretmp=false;
                        try
                        {
                            if (conversation.GetUserData(ConversationExtraData.IgnoreNextReset) != null)
                                ignoretmp = (bool)conversation.GetUserData(ConversationExtraData.IgnoreNextReset);
                        }
                        catch
                        { }
                        if (conversation.Agent != null)
                            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, conversation.Agent.Address, "@@VoiceConference", new object[] { cid, false, ignoretmp });
                        if (conversation.ConsultedAgent != null && conversation.ConsultedAgent.Address != "customer")
                            m_DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, conversation.ConsultedAgent.Address, "@@VoiceConference", new object[] { cid, false, ignoretmp });                        
                    }
                }

            }
            catch (Exception x)
            {
                Monitoring.Log(x.ToString(), "TortaVik");
            }
        }

 
        /// <summary>
        /// When a hidden agent party connects, a stored RollbackStatus is applied once to restore
        /// the agent's availability, and then removed.
        /// </summary>
        public void EvtHiddenPartyConnected(ICtiConversation conversation, ICtiParty party)
        {
            Monitoring.Log(String.Format("Hidden Party {0}({2}) connected in conversation {1}", party.DeviceDescription, conversation.Id, party.Role), "TortaVik");
            if (party.IsRoleAgent)
            {
                // Si se habia cambiado el estato del agente al entrar a consult, ahora habrá que restaurarlo cuando se disconectado el extraparty.
                object rollback = conversation.GetUserData(ConversationExtraData.RollbackStatus);
                if (rollback != null)
                {
                    conversation.RemoveUserData(ConversationExtraData.RollbackStatus);
                    m_DispatcherClient.SetAgentAvailable(party.Address,rollback as IEnumerable<AgentMediaAvailability>);
                }
            }
        }
 
        public void EvtHiddenPartyDisconnected(ICtiConversation conversation, ICtiParty party, int reason)
        {
            Monitoring.Log(String.Format("Hidden Party {0}({3}) disconnected in conversation {1} with reason {2}", party.DeviceDescription, conversation.Id, reason, party.Role), "TortaVik");

            if (!String.IsNullOrEmpty(m_Settings.PreConnection))
                if (party.IsRoleAgent)
                {
                    if (!String.IsNullOrEmpty(party.Address))
                    {
						// El 499 indica que la desconexión del agente es debida a un bitacora con motivo visible. En este caso, no
					// disparamos el cambio autómatico de estado
					if (reason != 499) // Si es cambio de bitácora no hacemos nada                        
					{
                        try
						{
							string pause = m_DispatcherClient.GetItemData(DispatcherItemTypes.Agent, party.Address, "@@Pause") as string;
							if (!Boolean.Parse(pause))
								m_DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, party.Address, "@@ForcePause", new object[] { String.Format("Forced to pause because you dropped the line!"), -23 });
                            
                        }
                        catch (Exception x)
                        {
                            Monitoring.Log(x.ToString(), "TortaVik");
                        }
                    }
                    }
                }
        }

    }
}
