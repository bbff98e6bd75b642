/*
 * Handles a party leaving a conversation. It logs the event, removes the party's pending delay
 * entry, and then runs role checks on the departing party (agent, monitoring server, announcer,
 * consulted agent, customer). Depending on the role, it reroutes the customer to another resource,
 * clears the conversation, or publishes dispatcher events and statistics. Local flags set in
 * earlier branches (contactFailed, contactAbandoned, forcedEnd, prefix) steer the later agent,
 * customer and rerouting blocks, so the order of the blocks matters. It then counts non-idle
 * parties; when none remain, it signals the contact end and clears or re-arms the linked listening
 * conversations. A non-empty rerouting route finally strips the user data and most properties and
 * replays the offered and connected handlers for the customer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// Represents the default controller behaviors for the application.
	/// </summary>
	public partial class TortaVik: ICtiController
	{
		/// <summary>
		/// Called when a party left the conversation (leaving empty slot).
		/// </summary>
		/// <param name="conversation">conversation context</param>
		/// <param name="party">party that left</param>
		/// <param name="reason">reason of the party departure</param>
		public void EvtPartyDisconnected(ICtiConversation conversation, ICtiParty party, int reason)
		{
			// The format places the role in slot 3, so it prints right after the device
			// description, although it is the last argument.
			Monitoring.Log(string.Format("Party {0}({3}) disconnected in conversation {1} with reason {2}",party.DeviceDescription,conversation.Id,reason, party.Role),"TortaVik");

			// Remove stream optimization timer
			m_Delayer.Remove(conversation.Id + party.SequenceNumber.ToString());

			// Set only when a connected agent's departure sends a connected customer to the
			// activity postprocessor. Later it suppresses the agent-side disconnect statistic and
			// records an IVR start instead.
			bool forcedEnd = false;

			// Set in the no-customer branch when the conversation was enqueued or distributing. It
			// later selects the transferred-to-another-agent screen reason and the abandon
			// callback path.
			bool contactAbandoned = false;

			// Set when an agent leg drops while still OnGoing or Confirmed. It later gates the
			// distribution-failure dispatch, the agent-disconnect statistics and the automatic
			// ready request.
			bool contactFailed = false;

			// Receives the ReroutingRoute user data when a connected agent hangs up outside a
			// conference with no announcer. A non-empty value runs the rerouting block at the end
			// of the method.
			string prefix = null;

			// Reused as a non-idle party counter in three separate passes, each of which resets it
			// to zero first.
			int sourceId = 0;

			// Holds the customer party read just before the customer/no-customer split.
			ICtiParty pa = null;
			// Holds the agent of each linked listening conversation during the full-abort cleanup.
			ICtiParty pb = null;

			// Keep the active preprocessor if any
			ICtiParty preprocessorParty = conversation.Preprocessor;
			
			// Check if agent disconnects without picking up
			// Only agent actually concerned
			if (party.IsRoleAgent)
			{
				// A non-null CallByPass marker together with a previous state other than Connected
				// means the agent leg ended before it was answered.
				object check = conversation.GetUserData(ConversationExtraData.CallByPass);
				if (check != null && party.PreviousState != PartyState.Connected)
				{
					// The marker is removed before the pause is triggered, so a later agent
					// disconnect in the same conversation finds it null and does not force a
					// second pause.
					conversation.RemoveUserData(ConversationExtraData.CallByPass);
					// Forces the agent into pause with a message and the value -23, then returns
					// at once. None of the later role, customer, statistics or full-abort handling
					// runs for this disconnect.
					m_DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, party.Address, "@@ForcePause", new object[] { string.Format("Forced to pause because you did not pickup!"), -23 });
					return;
				}
			}

			// Fixed a thing that should not have happened
			CheckConferenceState(conversation);

			// Logout
			if (conversation.GetUserData(ConversationExtraData.MonitorRequested) != null && party.IsRoleAgent)
			{
				// Records which id was logged out, so the logout statistic below names the same
				// agent that LogoutRequested received.
				string agentOfLogout = null;
				// With no party address, the id comes from the CRIVRagentid property when present.
				// Otherwise it comes from the MonitorRequested user data itself, read as a string.
				if (string.IsNullOrEmpty(party.Address))
				{
					if (conversation.Properties.Contains("CRIVRagentid"))
					{
						Monitoring.Log(string.Format("No agent id associated to agent party in ending monitoring conversation -> falling back on conversation properties."), "TortaVik");
						agentOfLogout = conversation.Properties["CRIVRagentid"];
						this.LogoutRequested(conversation.Properties["CRIVRagentid"]);
					}
					else
					{
						Monitoring.Log(string.Format("No agent id associated to agent party in ending monitoring conversation -> falling back on conversation user data."), "TortaVik");
						// The as-string cast yields null for a non-string MonitorRequested value,
						// and that null is then passed on to LogoutRequested and to the statistic.
						agentOfLogout = conversation.GetUserData(ConversationExtraData.MonitorRequested) as string;
						this.LogoutRequested(conversation.GetUserData(ConversationExtraData.MonitorRequested) as string);
					}
				}
				else
				{
					Monitoring.Log(string.Format("Logout {0} requested due to party {1} disconnection.", party.Address, party.DeviceDescription),"TortaVik");
					agentOfLogout = party.Address;
					this.LogoutRequested(party.Address);
				}

				// One logout statistic is recorded whichever source supplied the id: disconnect
				// party Agent, reason 0, mapped reason LogoutRequested.
				this.StatPhoneContactDisconnected(conversation, agentOfLogout, DisconnectParty.Agent, 0,MappedReason.LogoutRequested);
			}

			// Trigger monitor end in case recorder is down
			if(party.IsRoleMonitoringServer)
			{
				// Only an already granted monitoring session gets @@MonitorEnd. The agent id is
				// searched in order: current agent party address, MonitoredAgent user data, then
				// MonitorRequested user data.
				if (conversation.GetUserData(ConversationExtraData.MonitorGranted) != null)
				{
					string agentID = null;
					ICtiParty agent = null;

					if ((agent = conversation.Agent) != null)
					{
						agentID = agent.Address;
					}

					if (string.IsNullOrEmpty(agentID))
					{
						agentID = conversation.GetUserData(ConversationExtraData.MonitoredAgent) as string;
					}
					if (string.IsNullOrEmpty(agentID))
					{
						agentID = conversation.GetUserData(ConversationExtraData.MonitorRequested) as string;
					}

					// If all three sources are empty, no trigger is sent and nothing is logged.
					if (!string.IsNullOrEmpty(agentID))
					{
						m_DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, agentID, "@@MonitorEnd", null);
						Monitoring.Log(string.Format("Triggering @@MonitorEnd on {0}", agentID), "TortaVik");
					}
				}
			}

			// When an announcer leaves, the agent leg is restored. A Confirmed consulted agent is
			// called from the agent; otherwise the customer calls the main agent with the
			// FutureAgent role.
			if (party.IsRoleAnnouncer)
			{
				try
				{
					string agentID = null;
					string agentURI = null;
					// A consulted agent in any state other than Confirmed, or none at all, falls
					// to the main-agent path.
					if (conversation.ConsultedAgent != null && conversation.ConsultedAgent.State == PartyState.Confirmed)
					{
						agentID = conversation.ConsultedAgent.Address;
						// The agent address is mapped to a URI for the destination and is also
						// passed as the destination id.
						agentURI = m_Core.UriByAssociationId(agentID);
						// The consult call is made from the agent party, but only when a customer
						// party exists.
						if (conversation.Customer != null)
							conversation.MakeCall(conversation.Agent, new Destination(agentURI, PartyRole.ConsultedAgent, agentID), true, true);
					}
					else
					{
						// If conversation.Agent is null this throws, and the catch below only logs
						// it, so no call is placed.
						agentID = conversation.Agent.Address;
						agentURI = m_Core.UriByAssociationId(agentID);
						if (conversation.Customer != null)
						{
							conversation.MakeCall(conversation.Customer, new Destination(agentURI, PartyRole.FutureAgent, agentID), true, true);
							
						}
						else
							Monitoring.Log(string.Format("Could not reconnect agent {0} after announcer as customer cannot be found!", agentID), "TortaVik");
					}
				}
				catch (System.Exception e)
				{
					// Reconnect failures are only logged; processing continues with the consult
					// checks.
					Monitoring.Log(string.Format("While handling reconnect after announcer: {0}", e), "TortaVik");
				}
			}

			// Consult issue
			if (party.IsRoleConsultedAgent)
			{
				// On pending consult party disconnect destination not available or busy
				if (party.PreviousState == PartyState.OnGoing || party.PreviousState == PartyState.Confirmed)
				{
					// When present, this value is passed below in the positions where other paths
					// pass the call id. Its absence selects the plain consult-failure path.
					string future = conversation.GetUserData(ConversationExtraData.FutureConsultedAgent) as string;
					// Parties with the address "ringing" are cleared first, on both failure paths.
					conversation.ClearByAddress("ringing");

					if (future == null)
					{
						// Without a future consulted agent, the consult progress is recorded as
						// unsuccessful for the call id, and the owning agent is warned. Any
						// warning error, including a null agent, is ignored.
						StatTempConsultProgress(conversation.GetUserData(ConversationExtraData.CallId) as string, false, null);

						// Warn the owning GUI agent
						try { m_DispatcherClient.SetAgentWarning(conversation.Agent.Address, "The consultation failed ({0}).", reason); }
						catch { }
					}
					else
					{
						// Stat
						StatAgentUnreachable(future, party.Address);

						// Dispatch event
						DispatchDistributionFailed(party.Address, future, reason);
						// Removed right after the failure dispatch, so later checks of
						// ReservedDistribution in this method find nothing to fail again.
						conversation.RemoveUserData(ConversationExtraData.ReservedDistribution);

						// Dispatch voice ability
						DispatchContactVoiceAllowedActions(future, VoiceAllowedActions.AcceptDistribution);

						// Dispatch work action to Dialer
						DispatchDialerSetAgentWrapup(party.Address);

						// Dispatch event
						DispatchConsultedAgentVoiceDisconnected(party.Address, conversation.GetUserData(ConversationExtraData.CallId) as string, party.SequenceNumber);

						// Dispatch work state event
						DispatchFutureAgentVoiceDisconnected(party.Address, future, 0);

						// Stat
						StatAgentVoiceDisconnected(future, party.Address);
					}
				}
				// Normal disconnection
				else if (party.PreviousState == PartyState.Connected)
				{
					// A connected consult ends normally. The temporary consult end uses the agent
					// address, or an empty string when no agent remains.
					StatTempConsultEnd(conversation.GetUserData(ConversationExtraData.CallId) as string, (conversation.Agent == null) ? string.Empty : conversation.Agent.Address, false);
					// When an agent remains and the customer is OnHold, the held state is recorded
					// for the call id.
					if (conversation.Agent != null && conversation.Customer != null && conversation.Customer.State == PartyState.OnHold)
						StatPhoneContactHeld(conversation.GetUserData(ConversationExtraData.CallId) as string);

					// This uses PublicSequenceNumber, unlike the delayer key. An error such as a
					// null agent is ignored.
					try { DispatchFutureAgentVoiceDisconnected(conversation.Agent.Address, conversation.GetUserData(ConversationExtraData.CallId) as string, party.PublicSequenceNumber); }
					catch {}

					// Conference returning case
					if (conversation.IsConference)
					{
						// Dispatch event (for full consult impact)
						if (m_Settings.ConsultationModelIsFull)
						{
							// Dispatch voice available event
							DispatchAgentVoiceDisconnected(party.Address, conversation.GetUserData(ConversationExtraData.CallId) as string);
						}

						// Stat
						StatAgentVoiceDisconnected(conversation.GetUserData(ConversationExtraData.CallId) as string, party.Address);
					}
						// Non conference case
					else
					{
						// With the full consultation model outside a conference, agent and
						// customer are joined through SystemBlackHole. The consulted agent's voice
						// disconnect is dispatched only for a real address other than "customer".
						if (m_Settings.ConsultationModelIsFull)
						{
							// Black hole if firewall is not free
							if(conversation.Customer!=null)
								conversation.SystemBlackHole(conversation.Agent, conversation.Customer);

							// Dispatch voice available event (only in case a consultation state indeed takes part)
							if (!string.IsNullOrEmpty(party.Address) && party.Address != "customer")
								DispatchConsultedAgentVoiceDisconnected(party.Address, conversation.GetUserData(ConversationExtraData.CallId) as string, party.PublicSequenceNumber);
						}
					}
				}
			}

			//Get apparently the customer
			pa = conversation.Customer;
			// The customer branch runs only while a customer exists and is not idle; otherwise the
			// else branch handles agent failures, abandons and clearing. Within this branch, only
			// the first matching role/reason pair of the else-if chain runs.
			if (pa != null && pa.State != PartyState.Idle)
			{
				// Customer case

				// Preprocessor issue
				if(party.IsRolePreprocessor && reason == 487)
				{
					// A preprocessor leaving with reason 487 marks the preprocessor resource
					// failed, then calls the customer to the stored preprocessor resource as a
					// Campaign destination, if one is stored.
					conversation.CurrentResourceFailed(ResourceRole.Preprocessor);

					// A missing or differently typed Preprocessor value leaves the customer
					// without a new call here.
					Preprocessor preprocessor = conversation.GetUserData(ConversationExtraData.Preprocessor) as Preprocessor;
					if (preprocessor != null)
					{
						conversation.MakeCall(pa, VerifyDestination(conversation,new Destination(preprocessor.Resource, PartyRole.Campaign, preprocessor.Resource)));
					}
				}

					// Queue server issue
				else if(party.IsRoleQueueServer && reason == 487)
				{
					// A queue server failure with reason 487 is handled only when no agent is
					// connected; with a connected agent, nothing happens in this branch.
					ICtiParty cAgent = conversation.Agent;
					if (cAgent == null || cAgent.State != PartyState.Connected)
					{
						conversation.CurrentResourceFailed(ResourceRole.QueueServer);

						// Wait resource precedence: the CRIVRmusic property, the activity's
						// WaitResource, its queue's WaitResource, and finally the Fallback
						// resource URI. Only the fallback destinations skip VerifyDestination.
						string library = conversation.Properties["CRIVRmusic"];
						if (!string.IsNullOrEmpty(library))
						{
							conversation.SecureReconnect(conversation.Customer,VerifyDestination(conversation, new Destination(library, PartyRole.IVR, library)));
						}
						else
						{
							IActivity activity = null;

							if ((activity = conversation.GetUserData(ConversationExtraData.Activity) as IActivity) != null)
							{
								if (!string.IsNullOrEmpty(activity.WaitResource))
								{
									conversation.SecureReconnect(conversation.Customer, VerifyDestination(conversation, new Destination(activity.WaitResource, PartyRole.IVR, activity.WaitResource)));
								}
								else
								{
									if (activity.Queue != null && !string.IsNullOrEmpty(activity.Queue.WaitResource))
									{
										conversation.SecureReconnect(conversation.Customer, VerifyDestination(conversation, new Destination(activity.Queue.WaitResource, PartyRole.IVR, activity.Queue.WaitResource)));
									}
									else
									{
										string fallback = conversation.GetResourceUri(ResourceRole.Fallback);
										conversation.SecureReconnect(conversation.Customer, new Destination(fallback, PartyRole.IVR, fallback));
									}
								}
							}
							else
							{
								string fallback = conversation.GetResourceUri(ResourceRole.Fallback);
								conversation.SecureReconnect(conversation.Customer, new Destination(fallback, PartyRole.IVR, fallback));
							}
						}
					}
				}
					// AMD server issue
				else if(party.IsRoleAmdServer && reason == 487)
				{
					// An AMD server leaving with 487 marks the resource failed and reconnects the
					// customer to the activity's AMD server URL.
					conversation.CurrentResourceFailed(ResourceRole.AmdServer);

					// Without an outbound activity or a non-empty ServerUrl, the customer is left
					// as is.
					OutboundActivity activity = conversation.GetUserData(ConversationExtraData.Activity) as OutboundActivity;
					
					if (activity != null)
					{
						if (activity.AmdSettings != null && !string.IsNullOrEmpty(activity.AmdSettings.ServerUrl))
						{
							conversation.Reconnect(conversation.Customer, VerifyDestination(conversation,new Destination(activity.AmdSettings.ServerUrl, PartyRole.AmdServer, activity.AmdSettings.ServerUrl)));
						}
					}
				}

					// When preprocessor left
				else if(party.IsRolePreprocessor && reason == 0)
				{
					// The presence of CRIVRletdrop alone clears the conversation with 969,
					// independently of the address check that follows.
					if (conversation.Properties.Contains("CRIVRletdrop"))
					{
						conversation.Clear(969);
					}
					// A preprocessor whose address is "reroutemessage" leaves without clearing.
					// Any other address, including null, clears the conversation with 969.
					if (party.Address == null || !party.Address.Equals("reroutemessage"))
					{
						Monitoring.Log(string.Format("Preprocessor byed the conversation! ({0})", conversation.Id), "TortaVik");
						conversation.Clear(969);
					}
				}
					// When queueserver left
				else if (party.IsRoleQueueServer && reason == 0)
				{
					Monitoring.Log(string.Format("Queueserver byed the conversation! ({0})", conversation.Id), "TortaVik");
					conversation.Clear(969);
				}
					// When amd left
				else if(party.IsRoleAmdServer && reason != 409)
				{
					OutboundActivity activity = null;
					try
					{
						activity = conversation.GetUserData(ConversationExtraData.Activity) as OutboundActivity;
					}
					catch
					{}
					// A failed user data read leaves activity null and takes the drop path.
					if (activity != null)
					{
						// We have a target
						if (activity.Preprocessor != null && !string.IsNullOrEmpty(activity.Preprocessor.Resource))
						{
							conversation.Reconnect(conversation.Customer, VerifyDestination(conversation,new Destination(activity.Preprocessor.Resource, PartyRole.Campaign, activity.Preprocessor.Resource)));
						}
						// If not let's try to enqueue
						else if (!string.IsNullOrEmpty(activity.QueueId))
						{
							// Enqueueing sets CRIVRqueue and resets overflow conditions. It then
							// schedules VerifyOverflow after 10000 on the global timer under "Ovf"
							// plus the call id (call id "A7" gives "OvfA7"), before publishing the
							// enqueue with all properties.
							conversation.Properties.Add("CRIVRqueue", activity.QueueId);
							ResetOverflowConditions(conversation, activity.QueueId);
							ZalriRex.Tools.Collections.AsyncExecutionTimer.Global.Add(string.Format("Ovf{0}", conversation.GetUserData(ConversationExtraData.CallId)), conversation,
							10000, this.VerifyOverflow);
							DispatchACDContactEnqueue(conversation.GetUserData(ConversationExtraData.CallId) as string, conversation.Id, conversation.Properties.ToNameValueCollection(), true);
						}
						// We cannot reroute -> we drop
						else
						{
							conversation.Clear();
							Monitoring.Log(string.Format("AMD is over but no preprocessor or queue defined on the activity! -> drop the conversation"), "TortaVik", MonitoringLevel.Warning);
						}
					}
						// We cannot reroute -> we drop
					else
					{
						conversation.Clear();
						Monitoring.Log(string.Format("AMD is over but no activity is linked with conversation! -> drop the conversation"), "TortaVik", MonitoringLevel.Warning);
					}
				}
					// When hold server left
				else if (party.IsRoleHoldServer && reason == 0)
				{
					Monitoring.Log(string.Format("HoldServer byed the conversation! ({0})", conversation.Id), "TortaVik");
					// A hold server with the address "external" retrieves the agent instead of
					// clearing the conversation with 969.
					if (party.Address == "external")
						conversation.Retrieve(conversation.Agent);
					else
						conversation.Clear(969);
				}

					// Agent disconnected brutally
				else if(party.IsRoleAgent)
				{
					// On pending communication party disconnect agent not available or busy
					if(party.PreviousState == PartyState.OnGoing || party.PreviousState == PartyState.Confirmed)
					{
						// No-answer management
						if (party.PreviousState != PartyState.Confirmed && (m_Settings.NoAnswer!= null && m_Settings.NoAnswer.Match(reason.ToString()).Success
							|| (m_Settings.E1Down!=null && m_Settings.E1Down.Match(reason.ToString()).Success)))
						{
							// The SAT device is marked failed only for a leg still OnGoing, not
							// Confirmed, whose reason text matches the NoAnswer or E1Down pattern.
							// The reason is matched as decimal text, e.g. 480 becomes "480".
							m_Core.CurrentResourceFailed(ResourceRole.SatDevice, party.Location, party.DeviceDescription);
						}

						// Save call id before it gets cleaned up
						string callId = conversation.GetUserData(ConversationExtraData.CallId) as string;

						// Stat
						StatAgentUnreachable(callId, party.Address);

						// Contact failed
						contactFailed = true;

						// Retrieve direct call flag to force a self placement
						string consultdestination = conversation.GetUserData(ConversationExtraData.DirectCall) as string;
						// A non-empty DirectCall value clears the whole conversation with
						// I__486__Busy_Here. Without it, only contactFailed records the failure
						// and the customer stays.
						if (!string.IsNullOrEmpty(consultdestination))
						{
							Monitoring.Log(string.Format("Terminating conversation because it was a direct call and the 'agent' is not reachable..."),"TortaVik", MonitoringLevel.Debug);
							conversation.Clear((int)ResultCode.I__486__Busy_Here);
						}
					}
					else
					{
						// Reached when an agent leaves after being connected. If the activity has
						// a postprocessor and the customer is still connected, the customer is
						// sent to it.
						IActivity activity = conversation.GetUserData(ConversationExtraData.Activity) as IActivity;

						// No customer? then disconnect...
						Preprocessor postprocessor = null;
						if (activity != null && (postprocessor = activity.Postprocessor) != null && conversation.Customer != null && conversation.Customer.State==PartyState.Connected)
						{
							// Set before the reconnect: x-cr-ivr is the postprocessor id, and
							// x-cr-ivrcfg is "p" plus the activity id plus ".cfg" (activity "12"
							// gives "p12.cfg"). x-cr-acc is the server id.
							conversation.Properties.Add("x-cr-ivr", postprocessor.Id);
							conversation.Properties.Add("x-cr-ivrcfg", "p" + activity.Id + ".cfg");
							conversation.Properties.Add("x-cr-acc", m_Settings.ServerId);

							// Create an IVR for the postprocessor considereing also that the post is done ??
							conversation.SetUserData(ConversationExtraData.Preprocessor, postprocessor);
							// forcedEnd later skips the agent-side contact-disconnected statistic
							// and reports an IVR start for this postprocessor. PostProcessPhase
							// marks the conversation's new phase.
							forcedEnd = true;
							conversation.SetUserData(ConversationExtraData.PostProcessPhase, true);
							
							// IAM CHANGING THE HOLDING PARTY TO THE RESSOURCE SERVER FOR SELFSERVICE !!!
							conversation.Reconnect(conversation.Customer, VerifyDestination(conversation,
								new Destination(postprocessor.Resource, PartyRole.Campaign, postprocessor.Resource)));
						}
						else
						{
							// In a conference this branch does nothing further.
							if (!conversation.IsConference)
							{
								//  New case of direct announcer requested by agent...
								if (conversation.Announcer != null)
								{
									// A remaining announcer is cleared with 409. A distribution
									// reserved for this same agent address is reported failed with
									// -4 and released.
									conversation.Clear(conversation.Announcer, 409);

									// The contact should not be dispatched because a consult was requested -> restore a GUI event..
									string fc = conversation.GetUserData(ConversationExtraData.ReservedDistribution) as string;
									if (fc != null && party.Address == fc)
									{
										DispatchDistributionFailed(fc, conversation.GetUserData(ConversationExtraData.CallId) as string, -4);
										conversation.RemoveUserData(ConversationExtraData.ReservedDistribution);
									}
								}
									// This is a hint that the agent is hanging up during parking?
								else
								{
									// A missing or empty ReroutingRoute clears the conversation. A
									// set one stays in prefix and is removed from user data,
									// deferring the work to the rerouting block at the end.
									prefix = conversation.GetUserData(ConversationExtraData.ReroutingRoute) as string;
									if (prefix == null || string.IsNullOrEmpty(prefix))
									{
										Monitoring.Log(string.Format("Requesting conversation clear because agent was connected and he is bying {0}", conversation.Id),"TortaVik");
										conversation.Clear();
									}
									else
									{
										conversation.RemoveUserData(ConversationExtraData.ReroutingRoute);
									}
								}
							}
						}
					}

				}
					// Not covered system disconnection
				else if(party.Role == PartyRole.Customer)
				{
					// If the customer is alone than kill...
					sourceId = 0;
					// Counts every non-idle party. Exactly one means the customer is alone, so the
					// conversation is cleared; zero or several leave it open.
					for(int i=0;i<conversation.Parties.Length;i++)
						if(conversation.Parties[i].State != PartyState.Idle) sourceId++;
											
					if(sourceId == 1)
					{
						Monitoring.Log(string.Format("Requesting conversation clear because the customer remains alone {0}", conversation.Id),"TortaVik");
						conversation.Clear();
					}
				}
						
			}
			// No customer?: say good bye to the agent and conversation
			else
			{
				// Handling agent at the first place
				if(party.IsRoleAgent && (party.PreviousState == PartyState.OnGoing || party.PreviousState == PartyState.Confirmed))
				{
					// No-answer management
					if (party.PreviousState != PartyState.Confirmed && (m_Settings.NoAnswer != null && m_Settings.NoAnswer.Match(reason.ToString()).Success
						|| (m_Settings.E1Down != null && m_Settings.E1Down.Match(reason.ToString()).Success)))
					{
						// The same SAT device rule applies here: only an OnGoing leg whose reason
						// text matches NoAnswer or E1Down.
						m_Core.CurrentResourceFailed(ResourceRole.SatDevice, party.Location, party.DeviceDescription);
					}

					// Save call id before it gets cleaned up
					string callId = conversation.GetUserData(ConversationExtraData.CallId) as string;

					// Stat
					StatAgentUnreachable(callId, party.Address);

					// Restore workstates if any:
					try
					{
						// Voice listen is disabled, with a warning to the agent, only when both
						// VoiceListenRequested and MonitorGranted are set. Dispatcher errors are
						// ignored.
						if (conversation.GetUserData(ConversationExtraData.VoiceListenRequested) != null && conversation.GetUserData(ConversationExtraData.MonitorGranted) != null)
						{
							m_DispatcherClient.SetAgentWarning(party.Address, "Voice listen failed! Please, check your station.");
							m_DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, party.Address, "@@DisableVoiceListen", null);
						}
					}
					catch
					{
					}

					// Contact failed
					contactFailed = true;

					// Retrieve direct call flag to force a self placement
					string consultdestination = conversation.GetUserData(ConversationExtraData.PreconnectedDestination) as string;
					// Both PreconnectedDestination and ClientScreen must be non-empty for the
					// preconnected call state to be undone.
					string consultedScreen = conversation.GetUserData(ConversationExtraData.ClientScreen) as string;

					// Direct call is over -> restore initial screen
					if (!string.IsNullOrEmpty(consultdestination) && !string.IsNullOrEmpty(consultedScreen))
					{
						
						// The destination is removed first. The screen's call progress then
						// returns to call mode choice with a not-valid connection reason.
						conversation.RemoveUserData(ConversationExtraData.PreconnectedDestination);

						DispatchDialerSetCallProgress(consultedScreen, DialingState.CallModeChoice, DialDisconnectionReason.ConnectionReasonNotValid, null);
						try
						{
							// @@RecordingSequence is decremented by one but not below zero: 2
							// becomes 1, and 0 stays 0. A value that is not an int throws on the
							// cast and is ignored.
							object check = m_DispatcherClient.GetItemData(DispatcherItemTypes.ClientScreen, consultedScreen, "@@RecordingSequence");
							if (check != null)
							{
								int sequence = (int)check;
								if (sequence > 0)
								{
									sequence--;
									m_DispatcherClient.SetItemData(DispatcherItemTypes.ClientScreen, consultedScreen, "@@RecordingSequence", sequence);
								}
							}
						}						
						catch
						{
						}
						
					}
				}

				// Contact left while waiting for distribution
				if (conversation.GetUserData(ConversationExtraData.Enqueued) != null || conversation.GetUserData(ConversationExtraData.Distributing) != null)
				{
					// Only a customer departure dequeues the contact and fails any reserved
					// distribution. However, any departure while Enqueued or Distributing sets
					// contactAbandoned.
					if (party.IsRoleCustomer)
					{
						DispatchACDContactDequeue(conversation.GetUserData(ConversationExtraData.CallId) as string);
						string reserved = conversation.GetUserData(ConversationExtraData.ReservedDistribution) as string;
						if (reserved != null)
						{
							DispatchDistributionFailed(reserved, conversation.GetUserData(ConversationExtraData.CallId) as string, reason);
							conversation.RemoveUserData(ConversationExtraData.ReservedDistribution);
						}
					}
					contactAbandoned = true;
				}

				// Count remaining parties, announcers and rerouting preprocessors apart
				sourceId = 0;
				// Counts non-idle parties, excluding announcers and preprocessors whose address is
				// "reroutemessage". For example, a non-idle agent plus an idle customer counts 1,
				// so the conversation is cleared.
				List<ICtiParty> parties = new List<ICtiParty>(conversation.Parties);
				for (int i = 0; i < parties.Count; i++)
				{
					if (parties[i].State != PartyState.Idle && !parties[i].IsRoleAnnouncer)
						if (!(parties[i].IsRolePreprocessor && parties[i].Address != null) || !parties[i].Address.Equals("reroutemessage"))
							sourceId++;
				}

				if (sourceId <= 1)
				{
					Monitoring.Log(string.Format("Requesting conversation clear because there is no customer anymore and no more than 1 party... {0}", conversation.Id), "TortaVik");
					conversation.Clear();
				}
			}

			// Customer leaving
			if (party.IsRoleCustomer)
			{
				// Voicemail left in the preprocessor -> request a callback
				if (conversation.Properties.Contains("CRIVRVoicemail"))
				{
					// A voicemail callback needs the preprocessor captured at method start. It is
					// built once per preprocessor party, because VoicemailHandledBy is compared by
					// reference and set at the end.
					if (preprocessorParty != null)
					{
						if (conversation.GetUserData(ConversationExtraData.VoicemailHandledBy) == null || conversation.GetUserData(ConversationExtraData.VoicemailHandledBy) != (object)preprocessorParty)
						{
							string callbackNumber = string.Empty;
							// The callback window starts five minutes from now with no upper
							// limit, and callbackNumber stays empty.
							DateTime callbackFrom = DateTime.Now.AddMinutes(5d);
							DateTime callbackTo = DateTime.MaxValue;
							string callbackActivityId = null;

							IActivity activity = conversation.GetUserData(ConversationExtraData.Activity) as IActivity;
							if (activity != null && activity is InboundActivity)
							{
								InboundActivity inbound = (InboundActivity)activity;
								// For inbound activities the callback activity is chosen in this
								// order: VoicemailActivityId, then CallbackActivityId, then the
								// first active outbound activity of the campaign. A language match
								// overrides that first-activity choice.
								callbackActivityId = inbound.VoicemailActivityId;
								if (string.IsNullOrEmpty(callbackActivityId))
								{
									callbackActivityId = inbound.CallbackActivityId;
									if (string.IsNullOrEmpty(callbackActivityId))
									{
										// With no active outbound activities, the callback
										// activity id stays null.
										OutboundActivity[] outbounds = m_Admin.GetActiveOutboundActivities(inbound.CampaignId);
										if (outbounds.Length >= 1)
											callbackActivityId = outbounds[0].Id;

										// Evaluating the language
										string language = null;
										string ivrLanguage = conversation.Properties["CRIVRlan"];
										if (!string.IsNullOrEmpty(ivrLanguage))
										{
											try
											{
												// The language is the first space-separated token of
												// CRIVRlan, e.g. "fr extra" gives "fr". x-cr-actlan
												// is used only when CRIVRlan is empty.
												language = ivrLanguage.Split(' ')[0];
											}
											catch
											{
											}
										}
										if (language == null)
										{
											language = conversation.Properties["x-cr-actlan"];
										}
										if (language != null)
										{
											foreach (OutboundActivity outbound in outbounds)
											{
												if (language.Equals(outbound.InformationalLanguage))
												{
													callbackActivityId = outbound.Id;
													break;
												}
											}
										}
									}
								}
							}

							// The voicemail text and preprocessor resource id are written to the
							// original call's screen item; they are written again to the new
							// callback contact below.
							m_DispatcherClient.SetItemData(DispatcherItemTypes.ClientScreen, conversation.GetUserData(ConversationExtraData.CallId) as string,
								new string[] { "@@Voicemail", "@@VoicemailResource" },
								new string[] { conversation.Properties["CRIVRVoicemail"], preprocessorParty.ResourceId });
							Monitoring.Log(string.Format("Setting @@Voicemail property to {0}, @@VoicemailResource property to {1} on {2}", conversation.Properties["CRIVRVoicemail"], preprocessorParty.ResourceId, conversation.GetUserData(ConversationExtraData.CallId) as string), "TortaVik");

							// Create a new contact for the callback
							string[] contactItems = new string[] { "@@ActivityId", "@@Destination", "@@Direction", "@@Queue", "@@Location", "@@Media", "@@Originator", "@@ResourceId", "@@InitialProfit", "@@Skills", "@@Language", "@@UUI", "@@QueueInsertTime", "@@RestrictedOriginator", "@@ContactListId", "@@CallbackType", "@@PluginId" };
							// contactData is read by position in contactItems order: index 1 is
							// @@Destination, 3 @@Queue, 12 @@QueueInsertTime, 14 @@ContactListId,
							// 15 @@CallbackType. Reordering the array shifts every index used
							// below.
							object[] contactData = m_DispatcherClient.GetItemData(DispatcherItemTypes.ClientScreen, conversation.GetUserData(ConversationExtraData.CallId) as string, contactItems);
							// A fresh contact id is obtained, and the new contact is announced as
							// offered using fields copied from the original screen.
							string contactId = StatPhoneGetContactId();
							DispatchContactOffered(contactId, null, contactData[1] as string, contactData[6] as string, contactData[11] as string, contactData[0] as string, null, contactData[4] as string, contactData[13] as string, contactData[14] as string);

							// Queue precedence, with later sources winning: inbound activity
							// queue, then the original screen's @@Queue, then the callback
							// outbound activity's queue.
							string queueId = null;
							if (activity != null && activity is InboundActivity)
							{
								queueId = (activity as InboundActivity).QueueId;
							}
							if (!string.IsNullOrEmpty(contactData[3] as string))
							{
								queueId = contactData[3] as string;
							}

							PhoneContactDialing dialing = new PhoneContactDialing();
							IActivity callbackActivity = null;
							dialing.ActivityId = callbackActivityId;
							OutboundActivity outboundActivity = m_Admin.GetActivity(callbackActivityId) as OutboundActivity;
							bool planningClosed = false;
							if (outboundActivity != null)
							{
								// Only a Suspend closing action at the current time marks planning
								// as closed. When the outbound activity exists, its queue replaces
								// any earlier choice.
								ClosedAction closedAction = m_Admin.CheckPlanning(callbackActivityId, DateTime.Now);
								if (closedAction != null)
								{
									if (closedAction.OutboundClosingActionValue == OutboundClosingAction.Suspend)
									{
										planningClosed = true;
									}
								}
								queueId = outboundActivity.QueueId;
							}

							string campaignId = null;
							string pluginId = null;
							// Campaign and plugin ids come from the callback activity; a missing
							// id or a lookup error leaves them null.
							try
							{
								if (!string.IsNullOrEmpty(dialing.ActivityId))
								{
									callbackActivity = m_Admin.GetActivity(dialing.ActivityId);
									campaignId = callbackActivity.CampaignId;
									pluginId = callbackActivity.PluginId;
								}
							}
							catch
							{
							}
							dialing.CampaignId = campaignId;
							dialing.PluginId = pluginId;
							dialing.ContactId = contactId;
							// The callback is described as a locked preview dialing flagged as an
							// enqueued callback. The dial reason is parsed from @@CallbackType and
							// stays 0 when it is absent or not numeric.
							dialing.DialingMode = OutboundMode.Preview;
							dialing.Destination = contactData[1] as string;
							dialing.LockedDialing = true;
							dialing.EnqueuedCallback = true;

							int dialReason = 0;
							try
							{
								int.TryParse(contactData[15] as string, out dialReason);
							}
							catch
							{
							}
							dialing.DialReason = dialReason;
							m_DispatcherClient.TriggerItem(DispatcherItemTypes.ClientScreen, contactId, "@@StatEvent", dialing);

							// Statistics events go to the new contact in order: dialing, a
							// Callback-type enqueue, then the contact list assignment.
							Enqueue enqueue = new Enqueue();
							enqueue.ContactId = contactId;
							enqueue.QueueId = queueId;
							enqueue.QueueType = QueueType.Callback;
							m_DispatcherClient.TriggerItem(DispatcherItemTypes.ClientScreen, contactId, "@@StatEvent", enqueue);

							m_DispatcherClient.SetItemData(DispatcherItemTypes.ClientScreen, contactId,
								new string[] { "@@Voicemail", "@@VoicemailResource" },
								new string[] { conversation.Properties["CRIVRVoicemail"], preprocessorParty.ResourceId });
							Monitoring.Log(string.Format("Setting @@Voicemail property to {0}, @@VoicemailResource property to {1} on {2}", conversation.Properties["CRIVRVoicemail"], preprocessorParty.ResourceId, contactId), "TortaVik");

							// A new id of 32 hex digits without dashes is used unless the original
							// screen already has a contact list id; only a new id is written back
							// to the original screen.
							string contactListId = Guid.NewGuid().ToString("N");
							if (contactData[14] != null)
								contactListId = contactData[14] as string;
							else
								m_DispatcherClient.SetItemData(DispatcherItemTypes.ClientScreen, conversation.GetUserData(ConversationExtraData.CallId) as string, "@@ContactListId", contactListId);

							Monitoring.Log(string.Format("Triggering @@DialerCallbackRequest on {0} for voicemail {1}", conversation.GetUserData(ConversationExtraData.CallId) as string, conversation.Properties["CRIVRVoicemail"]), "TortaVik");
							// The request sent to the original screen carries x-cr-ivr, the empty
							// number, the five-minute-from-now start, the open end, 2, and the
							// chosen activity id.
							m_DispatcherClient.TriggerItem(DispatcherItemTypes.ClientScreen, conversation.GetUserData(ConversationExtraData.CallId) as string, "@@DialerCallbackRequest",
								new object[] { conversation.Properties["x-cr-ivr"], null, callbackNumber, callbackFrom, callbackTo, 2, callbackActivityId });

							// Initial wait is the seconds elapsed since @@QueueInsertTime when
							// that value is a DateTime, otherwise "0". For example, an insert 90
							// seconds ago gives "90" plus any fraction.
							string initialWait = "0";
							if (contactData[12] is DateTime)
							{
								initialWait = DateTime.Now.Subtract((DateTime)contactData[12]).TotalSeconds.ToString();
							}
							m_DispatcherClient.SetItemData(DispatcherItemTypes.ClientScreen, contactId,
								new string[] { "@@Queue", "@@InitialWait", "@@InitialProfit", "@@Skills", "@@Language", "@@DistributionOptions", "@@ContactListId", "@@CallbackActivityId" },
								new object[] { queueId, initialWait, contactData[8], contactData[9], contactData[10], "DistributionFoundTrigger=@@ActivateDial;DistributionFoundTriggerItem=Contact;ItemVisible=true", contactListId, callbackActivityId });
							Monitoring.Log(string.Format("Enqueue request to callback ({0},{1})", contactId, contactListId), "TortaVik");

							SetContactListId setContactList = new SetContactListId();
							setContactList.ContactListId = contactListId;
							setContactList.ContactId = contactId;
							m_DispatcherClient.TriggerItem(DispatcherItemTypes.ClientScreen, contactId, "@@StatEvent", setContactList);

							// The contact is actually enqueued only for an existing, unpaused
							// outbound activity whose planning is not suspended. Otherwise it is
							// prepared but left unenqueued.
							if (outboundActivity != null && !outboundActivity.Paused && !planningClosed)
								m_DispatcherClient.TriggerItem(DispatcherItemTypes.ClientScreen, contactId, "@@Enqueue", null);

							// Marking this preprocessor party stops a second callback for the same
							// voicemail on a later customer disconnect.
							conversation.SetUserData(ConversationExtraData.VoicemailHandledBy, preprocessorParty);
						}
					}
					else
					{
						Monitoring.Log(string.Format("Ignoring voicemail because there is no active preprocessor in conversation {0}!", conversation.Id), "TortaVik");
					}
				}

				string screen = conversation.GetUserData(ConversationExtraData.ClientScreen) as string;

				// Dial did not succeed
				if (party.PreviousState == PartyState.OnGoing || party.PreviousState == PartyState.Confirmed)
				{
					// For a customer leg that never connected, the screen's recording sequence is
					// decremented (not below zero), and "ringing" parties are cleared.
					if (screen != null)
					{
						try
						{
							object check = m_DispatcherClient.GetItemData(DispatcherItemTypes.ClientScreen, screen, "@@RecordingSequence");
							if (check != null)
							{
								int sequence = (int)check;
								if (sequence > 0)
								{
									sequence--;
									m_DispatcherClient.SetItemData(DispatcherItemTypes.ClientScreen, screen, "@@RecordingSequence", sequence);
								}
							}
						}
						catch
						{
						}
					}
					conversation.ClearByAddress("ringing");
				}

				if (screen != null)
				{
					// Find out why the thing ended
					MappedReason reasonCode = MappedReason.LogoutRequested;
					// Defaults are a normal connection with LogoutRequested. The patterns are
					// tried in order Disturbed, Busy, NoAnswer, AnsweringMachine, E1Down,
					// Congestion, and the first match wins; an abandon or warm transfer call
					// overrides all of them.
					DialDisconnectionReason screenReason = DialDisconnectionReason.ConnectionNormal;

					// This is the easiest way of telling why we did not contact
					if (contactAbandoned || conversation.GetUserData(ConversationExtraData.WarmTransferCall) != null)
					{
						// In this case reasonCode stays LogoutRequested.
						screenReason = DialDisconnectionReason.CustomerTransferedToAnotherAgent;
					}
					else if (m_Settings.Disturbed!=null && m_Settings.Disturbed.Match(reason.ToString()).Success)
					{
						screenReason = DialDisconnectionReason.NumberNotValid;
						reasonCode = MappedReason.BadNumber;
                    }
					else if (m_Settings.Busy!=null && m_Settings.Busy.Match(reason.ToString()).Success)
					{
						screenReason = DialDisconnectionReason.CustomersLineBusy;
						reasonCode = MappedReason.LineBusy;
					}
					else if (m_Settings.NoAnswer!=null && m_Settings.NoAnswer.Match(reason.ToString()).Success)
					{
						// Card management
						if (!(party.PreviousState == PartyState.Confirmed))
						{
							// As in the agent branches, a Confirmed leg does not mark the SAT
							// device failed on no answer.
							m_Core.CurrentResourceFailed(ResourceRole.SatDevice, party.Location, party.DeviceDescription);
						}

						screenReason = DialDisconnectionReason.CustomerNoAnswer;
						reasonCode = MappedReason.RingNoAnswer;
					}
					else if (m_Settings.AnsweringMachine != null && m_Settings.AnsweringMachine.Match(reason.ToString()).Success)
					{
						screenReason = DialDisconnectionReason.AnsweringMachine;
						reasonCode = MappedReason.AnsweringMachine;
					}
					else if (m_Settings.E1Down!=null && m_Settings.E1Down.Match(reason.ToString()).Success)
					{
						// E1Down always marks the SAT device failed here, whatever the previous
						// state, and maps to a bad number.
						m_Core.CurrentResourceFailed(ResourceRole.SatDevice, party.Location, party.DeviceDescription);
						screenReason = DialDisconnectionReason.NumberNotValid;
						reasonCode = MappedReason.BadNumber;
					}
					else if (m_Settings.Congestion!=null && m_Settings.Congestion.Match(reason.ToString()).Success)
					{
						screenReason = DialDisconnectionReason.NoResource;
						reasonCode = MappedReason.Busy;
					}
					else
					{
						Monitoring.Log(string.Format("Does not know how to interpret {0} as dial end reason!", reason), "TortaVik");

						// Unmatched reasons are logged and count as no answer only when
						// UnknownEndResaonIsNoAnswer is set. Otherwise the defaults stay.
						if (m_Settings.UnknownEndResaonIsNoAnswer)
						{
							screenReason = DialDisconnectionReason.CustomerNoAnswer;
							reasonCode = MappedReason.RingNoAnswer;
						}
					}

					// Dispatch call progress
					DispatchDialerSetCallProgress(screen, DialingState.CallModeChoice, screenReason, null);

					// Dispatch client screen information
					OutboundActivity oa = conversation.GetUserData(ConversationExtraData.Activity) as OutboundActivity;
					string cs = conversation.GetUserData(ConversationExtraData.CallId) as string;
					bool searchMode = false;

					if (!string.IsNullOrEmpty(cs))
					{
						// @@SearchMode must be a boxed bool; a missing or different value throws
						// and leaves searchMode false.
						try {searchMode = (bool)m_DispatcherClient.GetItemData(DispatcherItemTypes.ClientScreen, cs, "@@SearchMode");  } 
						catch { }
					}

					// The agent is warned about the failed call only for manual dialing, a missing
					// outbound activity, or search mode, and only when the customer never
					// connected.
					if ((oa == null || oa.Mode == DialingMode.Manual) || searchMode)
					{
						try
						{
							if (party.PreviousState != PartyState.Connected && conversation.Agent != null)
								m_DispatcherClient.SetAgentWarning(conversation.Agent.Address, "The call failed ({0} -> {1},{2}).", party.ShortDNIS, reason, screenReason);
						}
						catch
						{
						}
					}

					// StatCapi phone orientation
					if(reason == 409) StatPhoneContactDisconnected(conversation, string.Empty, DisconnectParty.Agent, 0,reasonCode);
					else if (reason == 987) StatPhoneContactDisconnected(conversation, string.Empty, DisconnectParty.System, reason, reasonCode);
					else StatPhoneContactDisconnected(conversation, string.Empty, DisconnectParty.Customer, reason, reasonCode);
					// The statistic before this line records reason 409 as an Agent disconnect
					// with reason 0, 987 as System, and anything else as Customer. The
					// recorded-conversation check follows.
					PostRecordedConversationCheck(conversation);
				}
				else
				{
					// Avoid hitting the server with zero reason statistics
					if (reason > 0)
					{
						// Without a screen, a positive reason is recorded as Agent (409, reason 0)
						// or System. Zero or negative reasons are recorded as a Customer
						// disconnect.
						if (reason == 409) StatPhoneContactDisconnected(conversation, string.Empty, DisconnectParty.Agent, 0, MappedReason.None);
							// If a conversation is eliminated due to technical reason pupose is system closure
						else StatPhoneContactDisconnected(conversation, string.Empty, DisconnectParty.System, reason, MappedReason.None);
					}
					
					// Otherwise (there is no know id neither prefix => statistics cannot be reconciliated)
					else
					{
						StatPhoneContactDisconnected(conversation, string.Empty, DisconnectParty.Customer, reason, MappedReason.None);
					}

					PostRecordedConversationCheck(conversation);

					// Handle abandon
					if (contactAbandoned)
					{
						// Get activity to see if callbacks are activated on this campaign...
						InboundActivity ia = conversation.GetUserData(ConversationExtraData.Activity) as InboundActivity;
						
						// An abandon callback needs an inbound activity with AbandonsAreCalledBack
						// and a non-empty caller number.
						if (ia != null && ia.AbandonsAreCalledBack && !string.IsNullOrEmpty(party.ShortANI))
						{
							string callbackActivity = null;
							string surfaceNumber = party.ShortANI;
							NumberingRule eligibleRule = null;
							if (!string.IsNullOrEmpty(party.Location))
							{
								// The caller number is first rewritten by the ingress numbering
								// rule for location, caller and called numbers. It is then
								// converted from the location's number format to the campaign's; a
								// conversion error only logs and keeps the rewritten number.
								eligibleRule = m_Admin.GetMatchingNumberingRule(party.Location, party.ShortANI, party.ShortDNIS, NumberingCallType.Ingress);
							}

							if (eligibleRule != null)
							{
								if (!string.IsNullOrEmpty(eligibleRule.SourceReplace))
								{
									surfaceNumber = eligibleRule.ApplySourceReplacement(surfaceNumber);
								}
							}

							try
							{
								surfaceNumber =m_Admin.GetNumberFormat(m_Admin.GetLocation(party.Location).NumberFormat).Engine.ConvertTo(surfaceNumber,
									m_Admin.GetNumberFormat(m_Admin.GetCampaign(ia.CampaignId).NumberFormat).Engine);
							}
							catch
							{
								Monitoring.Log(string.Format("Improper callback phone number format when handling {0}", party.ShortANI), "TortaVik");
							}
							
							// An empty number after conversion stops the callback, leaving only a
							// log entry.
							if (string.IsNullOrEmpty(surfaceNumber))
							{
								Monitoring.Log(string.Format("Callback phone number ({0}) format handling prevents callback storage!", party.ShortANI), "TortaVik");
							}
							else
							{
								DateTime callbackDateTime = DateTime.Now;
								// Callback activity precedence: AbandonsCallbackActivityId, then
								// the active outbound activity matching the conversation language,
								// then BestAbandonsCallbackActivity.
								callbackActivity = ia.AbandonsCallbackActivityId;
								if (string.IsNullOrEmpty(callbackActivity))
								{
									// Evaluating the agent language
									string language = null;
									string iVRlan = conversation.Properties["CRIVRlan"];
									if (!string.IsNullOrEmpty(iVRlan))
									{
										try
										{
											language = iVRlan.Split(' ')[0];
										}
										catch
										{
										}
									}
									if (language == null)
									{
										language = conversation.Properties["x-cr-actlan"];
									}
									if (language != null)
									{
										OutboundActivity[] obActivities = m_Admin.GetActiveOutboundActivities(ia.CampaignId);
										foreach (OutboundActivity oba in obActivities)
										{
											if (language.Equals(oba.InformationalLanguage))
											{
												callbackActivity = oba.Id;
												break;
											}
										}
									}
								}

								if (string.IsNullOrEmpty(callbackActivity))
								{
									callbackActivity = ia.BestAbandonsCallbackActivity;
								}

								// Unlike the voicemail request, this one carries the converted
								// number, starts now, has no end time and passes 0.
								m_DispatcherClient.TriggerItem(DispatcherItemTypes.ClientScreen, conversation.GetUserData(ConversationExtraData.CallId) as string,"@@DialerCallbackRequest",
									new object[] {conversation.Properties["x-cr-ivr"], null, surfaceNumber, callbackDateTime, null, 0, callbackActivity});
							}
						}
					}
				}
				// When HeldByAssociationId is set and no agent party remains, that id receives the
				// agent-side cleanup: distribution failure, wrapup, voice disconnect dispatches
				// and statistics.
				string redirectRail = party.HeldByAssociationId;
				if (!string.IsNullOrEmpty(redirectRail) && conversation.Agent == null)
				{
					string activatedScreen = conversation.GetUserData(ConversationExtraData.CallId) as string;
					if (contactFailed && conversation.GetUserData(ConversationExtraData.ReservedDistribution) != null)
					{
						DispatchDistributionFailed(redirectRail, activatedScreen, reason);
						conversation.RemoveUserData(ConversationExtraData.ReservedDistribution);
					}
					DispatchContactVoiceAllowedActions(activatedScreen, VoiceAllowedActions.AcceptDistribution);
					DispatchDialerSetAgentWrapup(redirectRail);
					// The agent-disconnect statistic is recorded only if a customer party still
					// exists and the contact did not fail.
					if (conversation.Customer != null && !contactFailed)
					{
						StatPhoneContactDisconnected(conversation, string.Empty, DisconnectParty.Agent, 0, MappedReason.None);
						PostRecordedConversationCheck(conversation);
					}
					DispatchAgentVoiceDisconnected(redirectRail, activatedScreen);
					DispatchFutureAgentVoiceDisconnected(redirectRail, activatedScreen, 0);
					StatAgentVoiceDisconnected(activatedScreen, redirectRail);
					if (conversation.GetUserData(ConversationExtraData.ListeningRecording) != null)
					{
						DispatchAgentListeningRecording(redirectRail, activatedScreen, conversation.GetUserData(ConversationExtraData.ListeningRecording) as string, false);
					}
				}
			}
			// Restore outer station...
			if (party.IsRoleAgent)
			{
				// Agent case
				string activatedScreen = conversation.GetUserData(ConversationExtraData.CallId) as string;
				// The distribution failure is dispatched only when no MonitorTarget is set, but
				// the reservation is removed in either case.
				if (contactFailed && conversation.GetUserData(ConversationExtraData.ReservedDistribution) != null)
				{
					if (string.IsNullOrEmpty(conversation.GetUserData(ConversationExtraData.MonitorTarget) as string))
						DispatchDistributionFailed(party.Address,activatedScreen, reason);
					conversation.RemoveUserData(ConversationExtraData.ReservedDistribution);
				}
				DispatchContactVoiceAllowedActions(activatedScreen, VoiceAllowedActions.AcceptDistribution);
				DispatchDialerSetAgentWrapup(party.Address);
				// Skipped when the contact failed or when the customer was sent to the
				// postprocessor.
				if (conversation.Customer != null && !contactFailed && !forcedEnd)
				{
					StatPhoneContactDisconnected(conversation, string.Empty, DisconnectParty.Agent, 0, MappedReason.None);
				}
				DispatchAgentVoiceDisconnected(party.Address, activatedScreen);
				DispatchFutureAgentVoiceDisconnected(party.Address, activatedScreen, 0);
				StatAgentVoiceDisconnected(activatedScreen, party.Address);
				if (conversation.GetUserData(ConversationExtraData.ListeningRecording) != null)
				{
					DispatchAgentListeningRecording(party.Address, activatedScreen, conversation.GetUserData(ConversationExtraData.ListeningRecording) as string, false);
				}

				// In this case the Preprocessor user data holds the postprocessor stored in the
				// forcedEnd branch, so its id is reported as the IVR start.
				if (forcedEnd)
					StatPhoneContactIVRStarted(conversation.GetUserData(ConversationExtraData.CallId) as string,(conversation.GetUserData(ConversationExtraData.Preprocessor) as Preprocessor).Id,true);

				// Automatic ready after a call
				if (!contactFailed)
				{
					try
					{
						// @@AutoReady must be a bool string. When it is "true", ReadyRequested is
						// scheduled through the delayer after AutoReadyDelay, keyed by the agent
						// address. A negative delay disables this, and errors are ignored.
						string autoReady = m_DispatcherClient.GetItemData(DispatcherItemTypes.Agent, party.Address, "@@AutoReady") as string;
						if (!string.IsNullOrEmpty(autoReady) && bool.Parse(autoReady))
						{
							int delay = m_Settings.AutoReadyDelay;
							if (delay >= 0)
							{
								m_Delayer.Add(null, party.Address, delay, this.ReadyRequested);
							}
						}
					}
					catch
					{
					}
				}
			}
			else
			{
				// For non-agent departures, the allowed voice actions are re-evaluated instead.
				CheckAllowedVoiceActions(conversation);
			}

			// Check for full abort
			sourceId = 0;
			// Full-abort count: an exception for one party is ignored, so that party is not
			// counted.
			for (int i = 0; i < conversation.Parties.Length; i++)
			{
				try
				{
					if (conversation.Parties[i].State != PartyState.Idle) sourceId++;
				}
				catch
				{
				}
			}

			// With no non-idle party left, each conversation found for VoiceListenRequested with
			// this id is handled. Plain listeners are cleared; monitoring ones drop the monitoring
			// server with 409, call the agent to the announcer resource, and are recorded as
			// waiting for next.
			if (sourceId <= 0)
			{
				// Signal all parties
				DispatchContactDisconnected(conversation.GetUserData(ConversationExtraData.CallId) as string);

				// Clear who may be active
				ICtiConversation[] conversations = m_Core.GetConversations(ConversationExtraData.VoiceListenRequested,conversation.Id);

				for (int i = 0; i < conversations.Length; i++)
				{
					if (conversations[i].GetUserData(ConversationExtraData.MonitorRequested) == null)
						conversations[i].Clear();
					else
					{
						conversations[i].Clear(conversations[i].MonitoringServer, 409);
						conversations[i].MakeCall(conversations[i].Agent, VerifyDestination(conversations[i], GetResource(conversations[i], PartyRole.Announcer)));
						object monitoringSettings = conversations[i].GetUserData(ConversationExtraData.MonitorRequested);
						// A fresh SortedList carries only the MonitorRequested value into the
						// waiting entry.
						SortedList<ConversationExtraData, object> sl = new SortedList<ConversationExtraData, object>();
						sl.Add(ConversationExtraData.MonitorRequested, monitoringSettings);
						string who = null;
						if ((pb = conversations[i].Agent) != null)
						{
							who = pb.Address;
						}
						if (string.IsNullOrEmpty(who))
						{
							who = conversations[i].GetUserData(ConversationExtraData.MonitoredAgent) as string;
						}
						if (string.IsNullOrEmpty(who))
						{
							who = conversations[i].GetUserData(ConversationExtraData.MonitorRequested) as string;
						}
						// The agent is resolved the same way as for @@MonitorEnd. An existing
						// entry only gets the new user data; otherwise a new helper is added when
						// the id is non-empty.
						if (m_AgentsWaitingForNext.ContainsKey(who))
						{
							m_AgentsWaitingForNext[who].UserData = sl;
						}
						else
						{
							// Logged before the emptiness check, so this entry appears even when
							// nothing is added.
							Monitoring.Log(string.Format("Adding {0} in AgentsWaitingForNext collection due to party disconnection", who), "ListenIVR2");
							if (!string.IsNullOrEmpty(who))
								m_AgentsWaitingForNext.Add(who, new TortaVik.AgentMonitoringHelper(sl));
							else
								Monitoring.Log(string.Format("No effective add done due to empty value!"), "ListenIVR2");
						}
					}
				}
			}

			// Post clear if demanded
			if (prefix != null && !string.IsNullOrEmpty(prefix))
			{
				
				// Rerouting replay: recording stops and every property is dispatched to the
				// contact. The current contact is then closed as a System disconnect with 909, and
				// user data and most properties are wiped before the offer and connect handlers
				// run again.
				conversation.StopRecording();
				for (int i = 0; i < conversation.Properties.Count; i++)
				{
						DispatchContactProperty(conversation.GetUserData(ConversationExtraData.CallId) as string, conversation.Properties.PropertyName(i), conversation.Properties[i]);
				}

				// This is done to compensate some servers fuzzy custom calls 
				try
				{
					StatAgentVoiceDisconnected(conversation.GetUserData(ConversationExtraData.CallId) as string, party.Address);
				}
				catch
				{
				}
			
				StatPhoneContactDisconnected(conversation, "", DisconnectParty.System, 909,MappedReason.LogoutRequested);
				PostRecordedConversationCheck(conversation);

				// The old call id and tracing value are captured before ClearUserData, so they can
				// be written back as x-cr-prevcon and x-cr-prevact.
				string prevCon = conversation.GetUserData(ConversationExtraData.CallId) as string;
				string prevAct = conversation.GetUserData(ConversationExtraData.Tracing) as string;
				conversation.ClearUserData();

				// Only these properties survive. The index steps back after each removal so that
				// the property shifted into the freed slot is not skipped.
				string[] keepProperties = new string[]{"CRIVRpositive","CRIVRqueue", "CRIVRskills", "CRIVRlan","CRIVRprof","CRIVRwait","CRIVRmusic","x-cr-lan"};
				for (int i = 0; i < conversation.Properties.Count; i++)
				{
					if (!keepProperties.Contains(conversation.Properties.PropertyName(i)))
					{
						conversation.Properties.Remove(conversation.Properties.PropertyName(i));
						i--;
					}
				}

				conversation.Properties.Add("x-cr-prevcon",prevCon);
				conversation.Properties.Add("x-cr-prevact", prevAct);
				// Tracing takes the rerouting route and TracingContact the old call id. The
				// offered and connected handlers then run for the customer as for a new call.
				conversation.SetUserData(ConversationExtraData.Tracing, prefix);
				conversation.SetUserData(ConversationExtraData.TracingContact, prevCon);
				EvtPartyOffered(conversation, conversation.Customer);
				EvtPartyConnected(conversation, conversation.Customer);
				
            }
		}
	}
}
