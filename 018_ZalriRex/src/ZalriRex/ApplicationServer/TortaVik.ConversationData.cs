/*
 * Reacts to property changes on a telephony conversation, choosing one of three paths from marker
 * properties set by an IVR or answering-machine-detection step. When an IVR run ends, the IVR's
 * results decide the next step: re-enter the call as a new inbound call, log an agent in for
 * monitoring, request a callback (optionally queueing a new contact for it), drop the call, or
 * hand the customer to overflow handling or an ACD queue. When detection ends, the status string
 * picks drop, preprocessor reconnect or queueing from the outbound activity's settings. Otherwise
 * each newly posted property is reported to statistics and, where it matches a rule, acted on. All
 * state travels on the conversation's Properties and user data and on dispatcher contact items
 * keyed by the phone contact id.
 */
using System;
using System.Collections;
using System.Timers;
using System.Collections.Generic;
using System.Linq;
using ResultCode = ZalriRex.ApplicationServer.ResultCode;

using ZalriRex.Admin;
using ZalriRex.CommonUtils;
using ZalriRex.CRAdminServer;
using ZalriRex.CREventsLink;
using ZalriRex.CRSipServer;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.Tools.Collections;

namespace ZalriRex.ApplicationServer
{
	public partial class TortaVik : ICtiController
	{
		/// <summary>
		/// Each marker property (CRIVRend, CRIVRAMDend) is removed before its branch runs, so a
		/// later change event on the same conversation does not repeat that end-of-step handling.
		/// </summary>
		public void EvtConversationDataChanged(ICtiConversation conversation, IConversationProperties newProperties)
		{
			// Changes on a conversation whose preprocessor address is "reroutemessage" are ignored
			// entirely.
			if( conversation.Preprocessor != null && conversation.Preprocessor.Address != null && conversation.Preprocessor.Address.Equals("reroutemessage")) return;
			ICtiParty calledParty = null;
			// calledParty is assigned only when CRIVRend is present, because && short-circuits;
			// later comparisons against PreprocessorParty and CalledParty rely on it holding the
			// current preprocessor party.
			if (conversation.Properties.Contains("CRIVRend") && (calledParty = conversation.Preprocessor) != null)
			{
				// Call from IVR
				conversation.Properties.Remove("CRIVRend");
				ZalriRex.Admin.Preprocessor preprocessor = null;
				// A failing or non-matching lookup leaves preprocessor null; every later use
				// checks for null before reading Id or DropAfter.
				try{ preprocessor = conversation.GetUserData(ConversationExtraData.CRPreprocessor) as ZalriRex.Admin.Preprocessor; }
				catch{}
				// The IVR asked for the call to be restarted under another activity: the old
				// contact is closed in statistics and the same conversation is offered again as a
				// fresh call.
				if (conversation.Properties.Contains("CRIVRactivity"))
				{
					// Only the preprocessor leg is cleared here, so the customer stays connected
					// for the re-offer below.
					conversation.Clear(conversation.Preprocessor, 409);
					conversation.StopRecording();
					// Every IVR property is pushed to the old contact before user data and
					// properties are wiped further down.
					for (int i = 0; i < conversation.Properties.Count; i++)
					{
						DispatchContactProperty(conversation.GetUserData(ConversationExtraData.PhoneContactId) as string,conversation.Properties.PropertyName(i),conversation.Properties[i]);
					}

					#region IVR api
					try
					{
						string presId = string.Empty;
						if (preprocessor != null) presId = preprocessor.Id;
						// The IVR-ended statistic is sent only when a preprocessor with a
						// non-empty Id was found; any exception in this block is swallowed.
						if (!string.IsNullOrEmpty(presId)) StatPhoneContactIVREnded(conversation.GetUserData(ConversationExtraData.PhoneContactId) as string,presId);
					}
					catch{}
					#endregion IVR api
					StatPhoneContactDisconnected(conversation,"", Data.DisconnectParty.Preprocessor, 909, Data.MappedReason.NormalCall);
					PostRecordedConversationCheck(conversation);
					// Activity and contact ids are read before ClearUserData, since that call
					// would otherwise lose them.
					string initialActivity = conversation.Properties["CRIVRactivity"];
					string initialContactId = conversation.GetUserData(ConversationExtraData.PhoneContactId) as string;
					string initialActivityId = conversation.GetUserData(ConversationExtraData.ActivityId) as string;
					conversation.ClearUserData();
					// Only these names survive onto the re-offered call; every other property is
					// stripped.
					string[] ReenqueuePropertyNames = new string[] { "CRIVRpositive","CRIVRqueue", "CRIVRskills", "CRIVRlan", "CRIVRprof", "CRIVRwait", "CRIVRmusic", "x-cr-lan" };
					// Removing at index i shifts later items down, so i is stepped back to
					// re-examine the same slot; for example with [CRIVRqueue, foo, CRIVRlan], foo
					// is removed at i=1 and CRIVRlan then moves into slot 1 and is kept.
					for (int i = 0; i < conversation.Properties.Count; i++)
					{
						if (!ReenqueuePropertyNames.Contains(conversation.Properties.PropertyName(i)))
						{
							conversation.Properties.Remove(conversation.Properties.PropertyName(i));
							i--;
						}
					}
					// The old contact and activity ids are carried as properties so the new call
					// can be linked back to them.
					conversation.Properties.Add("x-cr-prevcon",initialContactId);
					conversation.Properties.Add("x-cr-prevact",initialActivityId);
					// The IVR-chosen activity replaces the activity id; EvtPartyOffered then
					// builds the new call from it.
					conversation.SetUserData(ConversationExtraData.ActivityId, initialActivity);
					conversation.SetUserData(ConversationExtraData.PreviousContactId, initialContactId);
					// based on EvtPartyOffered() -> initiate a standard call
					// ready to enqueue
					EvtPartyOffered(conversation, conversation.Customer);
					// Offered then connected mirrors the normal inbound order, so the customer is
					// processed as a newly arrived call.
					EvtPartyConnected(conversation, conversation.Customer);
				}
				else if (conversation.Properties.Contains("CRIVRagentid"))
				{
					// The agent id is kept in user data so it can be copied into the waiting-agent
					// entry further down.
					conversation.SetUserData(ConversationExtraData.OldAgentId, conversation.Properties["CRIVRagentid"]);
					Monitoring.Log(string.Format("Requesting logout {0} before logging in from monitoring ivr", conversation.Properties["CRIVRagentid"]), "TortaVik");
					// Any existing session of this agent is logged out before the monitoring
					// login.
					LogoutRequested(conversation.Properties["CRIVRagentid"]);
					conversation.Clear(conversation.Preprocessor, 409);
					// The preprocessor leg is cleared and the customer is called through to the
					// agent resource chosen by GetResource and VerifyDestination.
					conversation.MakeCall(conversation.Customer,VerifyDestination(conversation,GetResource(conversation,PartyRole.Agent)));
					string monitoringId = System.Guid.NewGuid().ToString();
					// Each attempt gets a new GUID as monitoring id; a false result drops the
					// whole conversation and stops here, before any agent is ensured.
					if (!MonitoringLoginRequested(conversation.Properties["CRIVRagentid"],conversation.Customer.ANI, monitoringId))
					{
                        Monitoring.Log(string.Format("Dropping monitoring request due to incorrect supervision right"), "TortaVik", Diagnostics.MonitoringLevel.Warning);
						conversation.Clear(409);
						return;
					}
					// The same monitoring id passed to MonitoringLoginRequested is used here,
					// tying the agent record to this login.
					m_Core.EnsureAgent(conversation.Customer,conversation.Properties["CRIVRagentid"],monitoringId);
					object oldAgentId = conversation.GetUserData(ConversationExtraData.OldAgentId);
					// The list carries only the old agent id, keyed by
					// ConversationExtraData.OldAgentId.
					SortedList<ConversationExtraData,object> userData = new SortedList<ConversationExtraData, object>();
					userData.Add(ConversationExtraData.OldAgentId,oldAgentId);

					// An existing waiting entry for the agent just has its user data replaced;
					// otherwise a new entry is added, but never under an empty agent id.
					if( m_AgentsWaitingForNext.ContainsKey(conversation.Properties["CRIVRagentid"]))
					{
						m_AgentsWaitingForNext[conversation.Properties["CRIVRagentid"]].UserData = userData;
					}
					else
					{
						Monitoring.Log(string.Format("Adding {0} in AgentsWaitingForNext collection due to login", conversation.Properties["CRIVRagentid"]), "ListenIVR2");
						if( !string.IsNullOrEmpty(conversation.Properties["CRIVRagentid"]) )
							m_AgentsWaitingForNext.Add(conversation.Properties["CRIVRagentid"], new AgentMonitoringHelper(userData));
						else Monitoring.Log("No effective add done due to empty value!", "ListenIVR2");
					}
				}
				else if (conversation.Properties.Contains("CRIVRcallbackNr"))
				{
					// CalledParty is compared by reference and set to calledParty once the
					// callback has been requested, so later change events for the same
					// preprocessor party do not request a second callback.
					if (conversation.GetUserData(ConversationExtraData.CalledParty) == null || conversation.GetUserData(ConversationExtraData.CalledParty) != calledParty)
					{
						string nr = null;
						string date = null;
						string time = null;
						// Default when parsing fails or yields nothing: one hour from now, with no
						// upper bound until a branch below sets one.
						DateTime effDate = DateTime.Now.AddHours(1);
						DateTime MaxDateTime = DateTime.MaxValue;

						nr = conversation.Properties["CRIVRcallbackNr"];
						if (conversation.Properties.Contains("CRIVRcallbackDate"))
						{
							date = conversation.Properties["CRIVRcallbackDate"];
						}
						if (conversation.Properties.Contains("CRIVRcallbackTime"))
						{
							time = conversation.Properties["CRIVRcallbackTime"];
						}
						// Date and time both given; a four-character date is read as day in
						// characters 0-1 and month in 2-3 with the current year, any other length
						// as year in 0-3, month in 4-5 and day in 6-7; time is hour in 0-1 and
						// minute in 2-3.
						if (date != null && time != null)
						{
							// Date and time specified
							try
							{
								if (date.Length == 4)
								{
									effDate = new DateTime(DateTime.Now.Year, int.Parse(date.Substring(2, 2)), int.Parse(date.Substring(0, 2)), int.Parse(time.Substring(0, 2)), int.Parse(time.Substring(2, 2)), 0);
								}
								else
								{
									effDate = new DateTime(int.Parse(date.Substring(0, 4)), int.Parse(date.Substring(4, 2)), int.Parse(date.Substring(6, 2)), int.Parse(time.Substring(0, 2)), int.Parse(time.Substring(2, 2)), 0);
								}
							}
							catch (Exception e)
							{
								// On a parse error or an invalid calendar value the one-hour
								// default stays and the window below is still applied.
								Monitoring.Log(e.ToString(), "TortaVik");
							}
							// The callback must happen within four hours after the requested
							// moment.
							MaxDateTime = effDate.AddHours(4);
						}
						else if (date == null && time != null)
						{
							// Time only: today at that time, then always moved one day forward;
							// e.g. time "0930" gives tomorrow 09:30 with the window ending at
							// 13:30, and a parse failure gives now plus one hour plus one day.
							try
							{
								effDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, int.Parse(time.Substring(0, 2)), int.Parse(time.Substring(2, 2)), 0);
							}
							catch (Exception e)
							{
								Monitoring.Log(e.ToString(), "TortaVik");
							}
							effDate = effDate.AddDays(1);
							MaxDateTime = effDate.AddHours(4);
						}
						else if (date != null && time == null)
						{
							try
							{
								// Date only: the same date layouts as above, combined with the
								// current hour and minute.
								if (date.Length == 4)
								{
									effDate = new DateTime(DateTime.Now.Year, int.Parse(date.Substring(2, 2)), int.Parse(date.Substring(0, 2)), DateTime.Now.Hour, DateTime.Now.Minute, 0);
								}
								else
								{
									effDate = new DateTime(int.Parse(date.Substring(0, 4)), int.Parse(date.Substring(4, 2)), int.Parse(date.Substring(6, 2)), DateTime.Now.Hour, DateTime.Now.Minute, 0);
								}
							}
							catch (Exception e)
							{
								Monitoring.Log(e.ToString(), "TortaVik");
							}
							MaxDateTime = effDate.AddHours(4);
						}
						else if (date == null && time == null)
						{
							// no date and no time specified -> call now !!! pas de drop
							effDate = DateTime.Now;
							// Neither given: five minutes from now with no latest time, so the
							// callback is never dropped for lateness.
							effDate = effDate.AddMinutes(5);
							MaxDateTime = DateTime.MaxValue;
						}
						Monitoring.Log(string.Format("Trigger @@DialerCallbackRequest {0} {1} {2}", nr, effDate, MaxDateTime), "TortaVik");
						string	callbackActivity	= null;
                        string  callbackActivity2 = null;
						// A contact-level @@ForceCallbackActivity overrides every other choice and
						// sets both activity variables.
						string forcedCbActivity = m_DispatcherClient.GetItemData(DispatcherItemTypes.CONTACT,conversation.GetUserData(ConversationExtraData.PhoneContactId) as string, "@@ForceCallbackActivity") as string;
						IActivity currentActivity = conversation.GetUserData(ConversationExtraData.Activity) as IActivity;
						if( !String.IsNullOrEmpty(forcedCbActivity) )
						{
							Monitoring.Log(string.Format("Callback activity forced to {0}({1})", forcedCbActivity,conversation.GetUserData(ConversationExtraData.PhoneContactId) as string), "TortaVik");
							callbackActivity    = forcedCbActivity;
							callbackActivity2 = forcedCbActivity;
						}
						else if (currentActivity != null && currentActivity is InboundActivity)
						{
							// callbackActivity2 is the id used to queue and describe the callback;
							// callbackActivity, passed with the dialer request, is set only by a
							// forced value or a language match, so it stays null when the inbound
							// activity names its own callback activity.
							InboundActivity  inboundActivity = (InboundActivity)currentActivity;
							callbackActivity2 = inboundActivity.CallbackActivityId;
							if (String.IsNullOrEmpty(inboundActivity.CallbackActivityId))
							{
								// Without a configured callback activity, the first active
								// outbound activity of the same campaign is the fallback, if there
								// is one.
								OutboundActivity[] okAct = m_Admin.GetActiveOutboundActivities(inboundActivity.CampaignId);
								if (okAct.Length >= 1) callbackActivity2 = okAct[0].Id;

								string language = null;
								string currentLanguage = conversation.Properties["CRIVRlan"];
								if (!String.IsNullOrEmpty(currentLanguage))
								{
									try
									{
										// The IVR language is the first space-separated token of
										// CRIVRlan, e.g. "A B" gives "A"; when CRIVRlan is empty,
										// x-cr-actlan is used instead.
										language = currentLanguage.Split(' ')[0];
									}
									catch
									{
										//default parce que conversation.PreferedLanguage c'est la langue du client pas la langue de l'IVR
									}
								}
								if (language == null)
								{
									language = conversation.Properties["x-cr-actlan"];
								}
								if (language != null)
								{
									// The first outbound activity whose InformationalLanguage
									// equals that language wins and overrides the campaign
									// fallback.
									foreach (OutboundActivity ok in okAct)
									{
										if (language.Equals(ok.InformationalLanguage))
										{
											callbackActivity    = ok.Id;
											callbackActivity2 = callbackActivity;
											break;
										}
									}
								}
							}

						}

						// Without CRIVRenqueue only the dialer callback request on the current
						// contact is triggered; with it, a new contact is also created and queued
						// for the callback.
						if (!conversation.Properties.Contains("CRIVRenqueue"))
						{
								m_DispatcherClient.TriggerItem(DispatcherItemTypes.CONTACT,
                                       			  conversation.GetUserData(ConversationExtraData.PhoneContactId) as string,
		                                          "@@DialerCallbackRequest",
                                       			  new object [] { conversation.Properties["x-cr-ivr"],
                                                                  null,
                                                                  nr,
                                                                  effDate,
                                                                  MaxDateTime,
                                                                  0, callbackActivity });
						}
						else
						{
							// Indexes into the fetched values follow this array: 0 activity, 1
							// destination, 3 queue, 4 location, 6 originator, 8 initial profit, 9
							// skills, 10 language, 11 UUI, 12 queue insert time, 13 restricted
							// originator, 14 contact list id, 15 the last entry.
							string [] properties = new string [] { "@@ActivityId","@@Destination","@@Direction","@@Queue","@@Location","@@Media","@@Originator","@@ResourceId", "@@InitialProfit", "@@Skills", "@@Language","@@UUI","@@QueueInsertTime","@@RestrictedOriginator", "@@ContactListId", "@@PluginId" };
							object [] properties_values = m_DispatcherClient.GetItemData(DispatcherItemTypes.CONTACT, conversation.GetUserData(ConversationExtraData.PhoneContactId) as string, properties);
							// The new contact gets a fresh id and is announced with the
							// destination, originator, UUI, activity, location, restricted
							// originator and contact list id copied from the current contact.
							string newContactId = StatPhoneGetContactId();
							DispatchContactOffered(newContactId,
								null,//refContact
								properties_values[1] as string,
								properties_values[6] as string,
								properties_values[11] as string,
								properties_values[0] as string,
								null,
								properties_values[4] as string,
								properties_values[13] as string,
                                properties_values[14] as string);
							string queueId = null;
							// Queue precedence, lowest first: the inbound activity's queue, then
							// the contact's non-empty @@Queue, then the callback outbound
							// activity's queue when that activity exists.
							if (currentActivity != null && currentActivity is InboundActivity)
							{
								queueId = ((InboundActivity)currentActivity).QueueId;
							}
							if (!string.IsNullOrEmpty(properties_values[3] as string))
							{
								queueId = properties_values[3] as string;
							}
							OutboundActivity  outboundActivity = m_Admin.GetActivity(callbackActivity2) as OutboundActivity;
							bool				 closing			 = false;
							if (outboundActivity != null)
							{
								// A planning closure whose action is NoDial marks the callback as
								// closing, which later keeps it from being enqueued.
								ClosedAction closedAction = m_Admin.CheckPlanning(callbackActivity2, DateTime.Now);
								if (closedAction != null)
								{
									if (closedAction.OutboundClosingActionValue == OutboundClosingAction.NoDial)
									{
										closing = true;
									}
								}
								queueId = outboundActivity.QueueId;
							}

							ZalriRex.Data.PhoneContactDialing event2 = new ZalriRex.Data.PhoneContactDialing();
							IActivity act = null;
							event2.ActivityId = callbackActivity2;
							string PluginIdForPersistedEvents = null;
							string CampaignIdForPersistedEvents = null;
							// Campaign and plugin ids for the dialing event come from the callback
							// activity; if the lookup fails they stay null.
							try
							{
								if (!string.IsNullOrEmpty(event2.ActivityId))
								{
									act = m_Admin.GetActivity(event2.ActivityId);
									CampaignIdForPersistedEvents = act.CampaignId;
									PluginIdForPersistedEvents = act.PluginId;
								}
							}
							catch
							{
							}
							event2.PluginId = PluginIdForPersistedEvents;
							event2.CampaignId = CampaignIdForPersistedEvents;
							event2.ContactId = newContactId;
							OutboundActivity outboundActivity2 = act as OutboundActivity;
							if (outboundActivity2 != null)
                            {
                                // The dialing mode follows the outbound activity's mode, or
                                // PREVIEW when the activity is missing or not outbound.
                                event2.DialingMode = (Data.OutboundMode)(outboundActivity2.OutboundMode);
                            }
                            else event2.DialingMode = OutboundMode.PREVIEW;
							event2.Destination = properties_values[1] as string;
							event2.LockedDialing = true;
							event2.EnqueuedCallback = true;
							int nbDrop = 0;
							// The value at index 15 becomes the dial reason when it parses as an
							// integer; otherwise it stays 0.
							try {int.TryParse(properties_values[15]as string, out nbDrop);}catch {}
							event2.DialReason = nbDrop;
							// The dialing event is sent before the enqueue event for the new
							// contact, both as @@StatEvent triggers.
							m_DispatcherClient.TriggerItem(DispatcherItemTypes.CONTACT, newContactId, "@@StatEvent", event2);
							Enqueue event3 = new Enqueue();
							event3.ContactId = newContactId;
							event3.QueueId = queueId;
							event3.QueueType = QueueType.OUTBOUND;
							m_DispatcherClient.TriggerItem(DispatcherItemTypes.CONTACT, newContactId, "@@StatEvent", event3);

							// An existing contact list id is reused; otherwise a new GUID without
							// dashes is generated and stored on the current contact so both
							// contacts share it.
							string contactListId = System.Guid.NewGuid().ToString("N");
							if (properties_values[14] != null) contactListId = properties_values[14] as string;
							else m_DispatcherClient.SetItemData(DispatcherItemTypes.CONTACT, conversation.GetUserData(ConversationExtraData.PhoneContactId) as string, "@@ContactListId", contactListId);

							// The dialer callback request on the current contact is still
							// triggered, with the same arguments as the non-enqueue path.
							m_DispatcherClient.TriggerItem(DispatcherItemTypes.CONTACT,
								                                      conversation.GetUserData(ConversationExtraData.PhoneContactId) as string,
								                                      "@@DialerCallbackRequest",
								                                      new object [] { conversation.Properties["x-cr-ivr"],
								                                          null,
								                                          nr,
								                                          effDate,
								                                          MaxDateTime,
								                                          0, callbackActivity });

							effDate = DateTime.MaxValue;
							MaxDateTime = DateTime.MaxValue;

							// Initial wait is the number of seconds since @@QueueInsertTime when
							// that value is a DateTime, e.g. 90.5 seconds gives "90.5"; otherwise
							// "0".
							string inwt = "0";
							if( properties_values[12] is DateTime)
							{
								inwt = DateTime.Now.Subtract((DateTime)(properties_values[12])).TotalSeconds.ToString();
							}
							// The distribution options make finding an agent fire @@ActivateDial
							// on the contact item and keep the item visible.
							m_DispatcherClient.SetItemData(DispatcherItemTypes.CONTACT,newContactId, new string[]{"@@Queue", "@@InitialWait", "@@InitialProfit", "@@Skills", "@@Language", // ou distribution options
                                "@@DistributionOptions","@@ContactListId","@@CallbackActivityId"},
                                                                   new object [] {queueId, inwt, properties_values[8], properties_values[9], properties_values[10],
                                    "DistributionFoundTrigger=@@ActivateDial;DistributionFoundTriggerItem=Contact;ItemVisible=true", contactListId, callbackActivity2 });
							Monitoring.Log(string.Format("Enqueue request to callback ({0},{1})", newContactId, contactListId), "TortaVik");

							SetContactListId contactListId2 = new SetContactListId();
							contactListId2.ContactListId = contactListId;
							contactListId2.ContactId = newContactId;
							m_DispatcherClient.TriggerItem(DispatcherItemTypes.CONTACT, newContactId, "@@StatEvent", contactListId2);
							// @@Enqueue is triggered only when the callback activity exists, is
							// not paused and its planning did not return NoDial; otherwise the
							// contact is stored but not queued.
							if( outboundActivity != null && !outboundActivity.Paused && !closing) m_DispatcherClient.TriggerItem(DispatcherItemTypes.CONTACT, newContactId, "@@Enqueue", null);
						}
						conversation.SetUserData(ConversationExtraData.CalledParty,calledParty);
						// je veux soit déclencher le ccbtrigger soit enqueuer le contact
					}

					// CRIVRletdrop without CRIVRdrop leaves the call connected and ends handling
					// here.
					if (conversation.Properties.Contains("CRIVRletdrop") && !conversation.Properties.Contains("CRIVRdrop"))
					{
						return;
					}
					// The whole conversation is cleared when its recorded preprocessor party is
					// this preprocessor, when the IVR asked for a drop, or when the preprocessor
					// is set to drop after running; otherwise nothing more happens.
					if (conversation.GetUserData(ConversationExtraData.PreprocessorParty) == calledParty)
					{
						conversation.Clear(409);
					}
					else if (conversation.Properties.Contains("CRIVRdrop"))
					{
						conversation.Clear(409);
					}
					else if (preprocessor != null && preprocessor.DropAfter)
					{
						conversation.Clear(409);
					}
				}
				else
				{
					// Call from IVR but ::
					// -> dropped by client or invalid menu leading to drop
					if (conversation.Properties.Contains("CRIVRletdrop") && !conversation.Properties.Contains("CRIVRdrop"))
					{
						return;
					}
					// Same drop rules as the callback branch; only when none applies does the call
					// continue toward overflow or a queue.
					if (conversation.GetUserData(ConversationExtraData.PreprocessorParty) == calledParty)
					{
						conversation.Clear(409);
					}
					else if (conversation.Properties.Contains("CRIVRdrop"))
					{
						conversation.Clear(409);
					}
					else if (preprocessor != null && preprocessor.DropAfter)
					{
						conversation.Clear(409);
					}
					else
					{
						// Only the preprocessor leg is cleared, so the customer can still be
						// routed.
						conversation.Clear(conversation.Preprocessor, 409);

						// Nothing further happens if the customer has already left.
						if (conversation.Customer != null)
						{
							for (int i = 0; i < conversation.Properties.Count; i++)
							{
								DispatchContactProperty(conversation.GetUserData(ConversationExtraData.PhoneContactId) as string,conversation.Properties.PropertyName(i),conversation.Properties[i]);
							}

							#region IVR api
							try
							{
								string presId = string.Empty;
								if (preprocessor != null) presId = preprocessor.Id;
								if (!string.IsNullOrEmpty(presId)) StatPhoneContactIVREnded(conversation.GetUserData(ConversationExtraData.PhoneContactId) as string,presId);
							}
							catch{}
							#endregion IVR api
							// Without an activity on the conversation the customer stays connected
							// with no routing step.
							IActivity currentActivity = conversation.GetUserData(ConversationExtraData.Activity) as IActivity;
							if (currentActivity != null)
							{
								InboundActivity inboundActivity = currentActivity as InboundActivity;
								// A planning id from the IVR is checked against the current time;
								// a closed planning may trigger a closed action before any
								// queueing.
								string planningId = conversation.Properties["CRIVRplanning"];
								if (!String.IsNullOrEmpty(planningId))
								{
									if (m_Admin.IsPlanningClosed(planningId, DateTime.Now))
									{
										ClosedAction closeAction = null;
										string param = conversation.Properties["CRIVRclosedActionType"];
										// With no action type from the IVR, the inbound activity's
										// closed actions are scanned and the last one with a
										// planning id, no reason id and a non-zero action type is
										// kept.
										if (String.IsNullOrEmpty(param))
										{
											if (inboundActivity != null)
											{
												foreach (ClosedAction action in inboundActivity.ClosedActions)
												{
													if (!String.IsNullOrEmpty(action.PlanningId))
													{
														if (String.IsNullOrEmpty(action.ClosedReasonId)
															&& action.ActionTypeValue != 0
															/*Changed for compatibility with old clients*/)
														{
															closeAction = action;
														}
													}
												}
											}
										}
										else
										{
											// A non-numeric action type makes Convert.ToInt32
											// throw, and nothing here catches it; type 0 means no
											// action.
											int actionType = Convert.ToInt32(param);
											if (actionType != 0)
											{
												closeAction = new ClosedAction();
												closeAction.ActionType = actionType;
												closeAction.Param = conversation.Properties["CRIVRclosedActionParam"];
												closeAction.RerouteParam = conversation.Properties["CRIVRclosedActionRerouteParam"];
											}
										}

										if (closeAction != null)
										{
											// The closure is recorded in statistics; with a
											// non-zero action type the overflow action runs and
											// queueing is skipped.
											StatActivityClosed(conversation.GetUserData(ConversationExtraData.PhoneContactId) as string, closeAction.ActionTypeValue, closeAction.Param);
											if (closeAction.ActionTypeValue != 0)
											{
												ExecuteOverflowAction(conversation.GetUserData(ConversationExtraData.PhoneContactId) as string, closeAction, conversation, currentActivity);
												return;
											}
										}
									}
								}

								//description of the action if not enqueued (forced by ovfprompt DTMF, agent forward):
								string ovfprompt = conversation.Properties["CRIVRoverflow"];
								if (!String.IsNullOrEmpty(ovfprompt))
								{
									bool icanovf = false;
									// Only a value parsing as true (case-insensitive "true")
									// triggers the overflow prompt; anything else leaves icanovf
									// false.
									bool.TryParse(ovfprompt, out icanovf);
									if (icanovf)
									{
										ClosedAction closeAction = null;
										// Action parameters from the IVR take priority; without
										// them the inbound activity's overflow settings are used
										// if its type is non-zero.
										string param = conversation.Properties["CRIVRoverflowActionType"];
										if (String.IsNullOrEmpty(param))
										{
											if (inboundActivity != null)
											{
												if (inboundActivity.OverflowActionType != 0)
												{
													closeAction = new ClosedAction();
													closeAction.ClosedReasonId = "ovfprompt";
													closeAction.ActionType = inboundActivity.OverflowActionType;
													closeAction.Param = inboundActivity.OverflowParam;
													closeAction.RerouteParam = inboundActivity.OverflowRerouteParam;
												}
											}
										}
										else
										{
											int actionType = Convert.ToInt32(param);
											if (actionType != 0)
											{
												closeAction = new ClosedAction();
												closeAction.ClosedReasonId = "ovfprompt";
												closeAction.ActionType = actionType;
												closeAction.Param = conversation.Properties["CRIVRoverflowActionParam"];
												closeAction.RerouteParam = conversation.Properties["CRIVRoverflowActionRerouteParam"];
											}
										}

										if (closeAction != null)
										{
											// The contact is dequeued and the overflow recorded
											// before the action runs, and handling stops.
											if (closeAction.ActionTypeValue != 0)
											{
												DispatchACDContactDequeue(conversation.GetUserData(ConversationExtraData.PhoneContactId) as string);
												StatPhoneContactOverflow(conversation.GetUserData(ConversationExtraData.PhoneContactId) as string, OriginatorType.Queue, currentActivity.Id, OverflowCondition.None, string.Empty, string.Empty, closeAction.ActionTypeValue, closeAction.Param);
												ExecuteOverflowAction(conversation.GetUserData(ConversationExtraData.PhoneContactId) as string, closeAction, conversation, currentActivity);
												return;
											}
										}
									}
								}
								// end of section

								string queueId = null;
								// CRIVRqueue from the IVR decides the queue; default skills and
								// languages are added first unless the activity lets the
								// preprocessor replace them.
								string queueIdParam = conversation.Properties["CRIVRqueue"];
								if (inboundActivity != null)
								{
									if (!inboundActivity.PreprocessorReplacesSkills)
									{
										AddDefaultSkills(inboundActivity, conversation);
									}
									if (!inboundActivity.PreprocessorReplacesLanguages)
									{
										AddDefaultLanguages(inboundActivity, conversation);
									}
								}
								
								if (string.IsNullOrEmpty(queueIdParam))
								{
									// Without an IVR queue the activity's queue is used; if that
									// is empty too the conversation is dropped.
									queueId = currentActivity.QueueId;
									if (string.IsNullOrEmpty(queueId))
									{
										Monitoring.Log(string.Format("No queue specified at end of preprocessing and in activity, dropping conversation...", conversation.Id), "TortaVik");
										conversation.Clear();
									}
									else
									{
										// The chosen queue is written to CRIVRqueue so it is part
										// of the properties sent with the enqueue.
										conversation.Properties.Add("CRIVRqueue", queueId);
										ResetOverflowConditions(conversation, queueId);
										// Overflow conditions are reset and a timer keyed "Ovf"
										// plus the contact id is registered to call VerifyOverflow
										// before the enqueue request.
										AsyncExecutionTimer.Global.Add(string.Format("Ovf{0}", conversation.GetUserData(ConversationExtraData.PhoneContactId)), conversation, (int)(10000), VerifyOverflow);
                                        DispatchACDContactEnqueue(conversation.GetUserData(ConversationExtraData.PhoneContactId) as string, conversation.Id, conversation.Properties.ToNameValueCollection(), true);
									}
								}
								else
								{
									// Same reset, timer and enqueue as above, using the
									// IVR-supplied queue.
									ResetOverflowConditions(conversation, queueIdParam);
									AsyncExecutionTimer.Global.Add(string.Format("Ovf{0}", conversation.GetUserData(ConversationExtraData.PhoneContactId)), conversation, (int)(10000), VerifyOverflow);
                                    DispatchACDContactEnqueue(conversation.GetUserData(ConversationExtraData.PhoneContactId) as string, conversation.Id, conversation.Properties.ToNameValueCollection(), true);
								}
							}
						}
					}
				}
			}
			else if (conversation.Properties.Contains("CRIVRAMDend"))
			{
				// Answering-machine detection has ended: the marker is removed and the detection
				// server leg is cleared.
				conversation.Properties.Remove("CRIVRAMDend");
				// attention en cas de conférence type dial comme dans les appels ovfprompt on clear toute la conférence
				if (conversation.AmdServer != null) conversation.Clear(conversation.AmdServer, 409);
				// If the customer has gone, nothing more is done.
				if (conversation.Customer != null)
				{
					// customer still connected
					string cause = string.Empty;
					string amd = string.Empty;
					// The status string decides the outcome: MACHINE, NOTSURE or HUMAN; any other
					// value skips all three and goes straight to routing.
					amd = conversation.Properties["CRIVRAMDstatus"];
					cause = conversation.Properties["CRIVRAMDcause"];
					Monitoring.Log(string.Format("{0} {1}", amd, cause), "TortaVik");
					string cid = conversation.GetUserData(ConversationExtraData.PhoneContactId) as string;
					string mbId = conversation.GetUserData(ConversationExtraData.MemberId) as string;
					OutboundActivity activity = null;
					// The activity must be an OutboundActivity; otherwise it reads as null and the
					// call is dropped below.
					try { activity = conversation.GetUserData(ConversationExtraData.Activity) as OutboundActivity; }
					catch { }
					if (activity != null)
					{
						// activity still linked and existing (no concurrent modification)
						if (amd.Equals("MACHINE"))
						{
							// MACHINE
							if (activity.AmdSettings != null && activity.AmdSettings.DropMachine)
							{
								// the contact has been dropped by the trunk but is in negotiation state on admin
								// must send preprocessing stat ( will generate 2 close preprocessing -> management of second close done by stat processing )
								StatPhoneContactAmdResult(cid, mbId, AmdResult.Amd_machine, cause);
								// When settings say to drop this result, the result is recorded
								// first, then the call is cleared and handling stops; otherwise
								// the result is recorded and routing continues.
								conversation.Clear(987);
								return;
							}
							else
							{
								StatPhoneContactAmdResult(cid, mbId, AmdResult.Amd_machine, cause);
							}
						}
						if (amd.Equals("NOTSURE"))
						{
							// NOTSURE
							if (activity.AmdSettings != null && activity.AmdSettings.DropUnsure)
							{
								// the contact has been dropped by the trunk but is in negotiation state on admin
								// must send preprocessing stat ( will generate 2 close preprocessing -> management of second close done by stat processing )
								StatPhoneContactAmdResult(cid, mbId, AmdResult.Amd_unsure, cause);
								conversation.Clear(987);
								return;
							}
							else
							{
								StatPhoneContactAmdResult(cid, mbId, AmdResult.Amd_unsure, cause);
							}
						}
						if (amd.Equals("HUMAN"))
						{
							// HUMAN
							if (activity.AmdSettings != null && activity.AmdSettings.DropHuman)
							{
								// the contact has been dropped by the trunk but is in negotiation state on admin
								// must send preprocessing stat ( will generate 2 close preprocessing -> management of second close done by stat processing )
								StatPhoneContactAmdResult(cid, mbId, AmdResult.Amd_human, cause);
								conversation.Clear(987);
								return;
							}
							else
							{
								StatPhoneContactAmdResult(cid, mbId, AmdResult.Amd_human, cause);
							}
						}
						// activity situation
						// Retrieve preprocessor
						if (activity.Preprocessor != null && !string.IsNullOrEmpty(activity.Preprocessor.Resource))
						{
							// Routing prefers the activity's preprocessor: IVR, config, server and
							// contact ids are set as properties and the customer is reconnected to
							// the preprocessor resource.
							conversation.Properties.Add("x-cr-ivr", activity.PreprocessorId);
							conversation.Properties.Add("x-cr-ivrcfg", activity.Id + ".cfg");
							conversation.Properties.Add("x-cr-acc", m_Settings.ServerId);
							conversation.SetUserData(ConversationExtraData.CRPreprocessor, activity.Preprocessor);
							conversation.Properties.Add("x-cr-con", conversation.GetUserData(ConversationExtraData.PhoneContactId) as string);
							conversation.Reconnect(conversation.Customer, VerifyDestination(conversation, new Destination(activity.Preprocessor.Resource, PartyRole.Server, activity.Preprocessor.Resource)));
							return;
						}
						else if (!string.IsNullOrEmpty(activity.QueueId))
						{
							// Without a preprocessor, the activity's queue is used with the same
							// reset, timer and enqueue steps as the IVR path.
							conversation.Properties.Add("CRIVRqueue", activity.QueueId);
							ResetOverflowConditions(conversation, activity.QueueId);
							AsyncExecutionTimer.Global.Add(string.Format("Ovf{0}", conversation.GetUserData(ConversationExtraData.PhoneContactId)), conversation, (int)(10000), VerifyOverflow);
							DispatchACDContactEnqueue(conversation.GetUserData(ConversationExtraData.PhoneContactId) as string, conversation.Id, conversation.Properties.ToNameValueCollection(), true);
							return;
						}
						else
						{
							// Neither preprocessor nor queue: the conversation is dropped and an
							// error is logged.
							conversation.Clear();
							Monitoring.Log(string.Format("AMD is over but no preprocessor or queue defined on the activity! -> drop the conversation"), "TortaVik", Diagnostics.MonitoringLevel.Error);
						}
					}
					else
					{
						conversation.Clear();
						Monitoring.Log(string.Format("AMD is over but no activity is linked with conversation! -> drop the conversation"), "TortaVik", Diagnostics.MonitoringLevel.Error);
					}
				}
			}
			else
			{
				// Without an end marker, each newly changed property is handled in order.
				for (int i = 0; i < newProperties.Count; i++)
				{
					// A detection status cancels the timer keyed "Amd" plus the conversation id
					// and returns at once, so properties after it in this batch are not processed.
					if (newProperties.PropertyName(i).Equals("CRIVRAMDstatus"))
					{
						// AMD available
						//cancel the timer
						string cause		 = string.Empty;
						string amd		  = string.Empty;
						amd		  = conversation.Properties["CRIVRAMDstatus"];
						cause     = conversation.Properties["CRIVRAMDcause"];
						string cid		 = conversation.GetUserData(ConversationExtraData.PhoneContactId) as string;
						string mbId		= conversation.GetUserData(ConversationExtraData.MemberId) as string;
						StatPhoneContactIVRInfo(cid, mbId, "CRIVRAmdCause", amd + "-" + cause);
						AsyncExecutionTimer.Global.Remove(string.Format("Amd{0}", conversation.Id));
						return; // not properties of the ivr
					}
					else
					{
						string	     presId = string.Empty;
						// Other properties are reported as IVR information under the preprocessor
						// id, or an empty id if none is set.
						ZalriRex.Admin.Preprocessor preprocessor = conversation.GetUserData(ConversationExtraData.CRPreprocessor) as ZalriRex.Admin.Preprocessor;
						if (preprocessor != null)
						{
							if (preprocessor.Id != null) presId = preprocessor.Id;
						}
						StatPhoneContactIVRInfo(conversation.GetUserData(ConversationExtraData.PhoneContactId) as string,presId,newProperties.PropertyName(i),newProperties[i]);

						// CRIVRlan also updates the contact's language statistic.
						if (newProperties.PropertyName(i).Equals("CRIVRlan")) StatPhoneContactSetLanguage(conversation.GetUserData(ConversationExtraData.PhoneContactId) as string, newProperties[i]);

						// CRIVRlqd holds an IVR key press; if it is one of the inbound activity's
						// overflow keys and the overflow type is non-zero, the contact is
						// dequeued, the overflow recorded and the action run, ending handling.
						if (newProperties.PropertyName(i).Equals("CRIVRlqd"))
						{
							InboundActivity  curActivity = conversation.GetUserData(ConversationExtraData.Activity) as InboundActivity;
							if(curActivity != null)
							{
								if(curActivity.OverflowActiveDTMFs.Contains(newProperties[i]))
								{
									string cid = conversation.GetUserData(ConversationExtraData.PhoneContactId) as string;
									ClosedAction closeAction = new ClosedAction();
									closeAction.ClosedReasonId = "ovfprompt";
									closeAction.ActionType = curActivity.OverflowActionType;
									closeAction.Param = curActivity.OverflowParam;
									closeAction.RerouteParam = curActivity.OverflowRerouteParam;
									if(closeAction.ActionTypeValue != 0)
									{
										DispatchACDContactDequeue(cid);
										StatPhoneContactOverflow(cid, OriginatorType.Queue, curActivity.Id, OverflowCondition.None, String.Empty, string.Empty, curActivity.OverflowActionTypeValue, curActivity.OverflowParam);
										ExecuteOverflowAction(cid, closeAction, conversation, curActivity);
										return;
									}
								}
							}
						}
						
						// Properties whose names start with "@@" are also copied onto the
						// dispatcher contact item.
						if (newProperties.PropertyName(i).StartsWith("@@")) DispatchContactProperty(conversation.GetUserData(ConversationExtraData.PhoneContactId) as string,newProperties.PropertyName(i),newProperties[i]);
					}
				}

			}
		}

		/// <summary>
		/// Appends the inbound activity's skills to CRIVRskills so queueing uses them in addition
		/// to any skills the IVR set.
		/// </summary>
		private void AddDefaultSkills(InboundActivity activity, ICtiConversation conversation)
		{
			if (activity.ActivitySkills != null)
			{
				List<string> skills = new List<string>();
				foreach (ActivitySkill skill in activity.ActivitySkills)
				{
					// Only skills with a positive level or minimum level are kept, each as "id
					// level min" with "(duration)" appended when DecreaseDuration is positive;
					// e.g. S1 with 3, 1 and 30 gives "S1 3 1(30)".
					if (skill.Level > 0 || skill.MinLevel > 0)
                        if (skill.DecreaseDuration > 0) skills.Add(skill.SkillId + " " + skill.Level + " " + skill.MinLevel+"("+skill.DecreaseDuration.ToString()+")");
                        else skills.Add(skill.SkillId + " " + skill.Level + " " + skill.MinLevel);
				}
				// With no qualifying skills the property is left untouched.
				if (skills.Count > 0)
				{
					// Existing skills come first and the activity skills are appended after a
					// space; with no existing value only the activity skills are written.
					string currentSkills = conversation.Properties["CRIVRskills"];
					if (currentSkills == null) conversation.Properties.Add("CRIVRskills", string.Join(" ", skills.ToArray()));
					else conversation.Properties.Add("CRIVRskills", currentSkills + " " + string.Join(" ", skills.ToArray()));
				}
			}
		}
	}
}
