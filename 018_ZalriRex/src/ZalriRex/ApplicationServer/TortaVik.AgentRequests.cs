/*
 * Handles agent and supervisor requests and queue changes inside the partial TortaVik controller.
 * Login, monitoring login and logout keep the agent's dispatcher item in step. They write its
 * extension, account, auto-ready flag and this server instance as session manager, and clear them
 * on logout only when this instance still owns the session. Listen, pause and ready requests pick
 * a conversation or change availability, and queue position changes become statistics and
 * conversation properties. After a recorded conversation, a formatted command runs over SSH
 * through one cached SSHElement per settings string built by PrepareSSHSettings.
 */
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Admin;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.Model;
using ZalriRex.Telephony.Sip;
using ZalriRex.Tools.Security;
using ZalriRex.Tools.Threading;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Text;
using ZalriRex.Tools.Providers;
using NCS.Interactions.Core;

namespace ZalriRex.ApplicationServer
{
	/// <summary> Summary description for TortaVik. </summary>
	public partial class TortaVik : ICtiController
	{
		private class TimeoutHelper
		{
			public string m_Key;
			public DateTime m_Date;
			public object m_Obj;

			public TimeoutHelper(string key, DateTime date, object obj)
			{
				m_Key = key;
				m_Date = date;
				m_Obj = obj;
			}
		}

		private class AgentMonitoringHelper
		{
			/// <summary>
			/// The constructor replaces this empty list with the caller's list, so the helper holds
			/// the caller's instance, not a copy.
			/// </summary>
			public SortedList<ConversationExtraData, object> UserData = new SortedList<ConversationExtraData, object>();

			public AgentMonitoringHelper(SortedList<ConversationExtraData, object> userData)
			{
				UserData = userData;
			}
		}

		private class DialRequestData
		{
			public string DialId;
			public string CustomerId;
			public string ContactListId;
			public string ActivityId;
			public string Destination;
			public MediaType Media;
			public string TargetQueueId;
			public string TargetWorkerId;
			public string Description;
			public bool LockedDialing;
			public bool Manual;
			public bool Preview;
			public bool BlacklistVerified;
			public string Originator;
			public string CarrierId;
			public string LocationId;
			public string ResourceId;

			public DialRequestData(string dialId, string customerId, string contactListId, string activityId, string destination, MediaType media, string targetQueueId, string targetWorkerId, string description,
				bool lockedDialing, bool manual, bool preview, bool blacklistVerified, string originator, string carrierId, string locationId, string resourceId)
			{
				CustomerId = customerId;
				ContactListId = contactListId;
				DialId = dialId;
				ActivityId = activityId;
				Destination = destination;
				Media = media;
				TargetQueueId = targetQueueId;
				TargetWorkerId = targetWorkerId;
				Description = description;
				LockedDialing = lockedDialing;
				Manual = manual;
				Preview = preview;
				BlacklistVerified = blacklistVerified;
				Originator = originator;
				CarrierId = carrierId;
				LocationId = locationId;
				ResourceId = resourceId;
			}
		}

		private class EnqueuedInfo
		{
			public string ContactId;
			public string ConversationId;
			public string QueueId;
			public int Position;
			public int EWT;

			public EnqueuedInfo(string contactId, string conversationId, string queueId, int position, int ewt)
			{
				ContactId = contactId;
				ConversationId = conversationId;
				QueueId = queueId;
				Position = position;
				EWT = ewt;
			}
		}

		/// <summary>
		/// Contact statistics receive the raw position and EWT along with the secure values, while
		/// conversation properties receive only the secure values. For queue-v2 activities the
		/// frequency settings choose which properties are added, and SendCustomInfo is called only
		/// when one was. For other wait resources both properties are added, but SendCustomInfo is
		/// not called. Exceptions are logged, not rethrown.
		/// </summary>
		private void InternalQueuePositionChanged(string contactId, string conversationId, string queueId, int position, int EWT, int securePosition, int secureEWT)
		{
			try
			{
				if (!String.IsNullOrEmpty(conversationId))
				{
					ICtiConversation conversation = m_Core.GetConversation(conversationId);
					if (conversation != null)
					{
						// Statistics are updated only when a contact id is given; the bool passed
						// is whether the queue id also resolves to an agent.
						if (contactId != null)
						{
							// Only handle position changed for contacts
							StatPhoneContactQueuePositionChanged(contactId, queueId, m_Admin.GetAgent(queueId) != null, position, EWT, securePosition, secureEWT);
						}
						ICtiParty queueServer = conversation.QueueServer;
						if (queueServer != null)
						{
							InboundActivity iActivity = conversation.GetUserData(ConversationExtraData.ActivityData) as InboundActivity;
							bool addnCustomInfo = false;
							if (iActivity != null)
							{
								if (iActivity.WaitResource == "queue-v2")
								{
									if (iActivity.EWTTransmitFrequency == Frequency.EveryPosition ||
										iActivity.EWTTransmitFrequency == Frequency.OnceEveryPosition)
									{
										conversation.Properties.Add("x-cr-ewt", secureEWT.ToString());
										if (iActivity.EWTTransmitFrequency == Frequency.OnceEveryPosition)
											conversation.Properties.Add("x-cr-rew", "1");
										addnCustomInfo = true;
									}

									if (iActivity.PositionTransmitFrequency == Frequency.EveryPosition ||
										iActivity.PositionTransmitFrequency == Frequency.OnceEveryPosition)
									{
										conversation.Properties.Add("x-cr-pos", securePosition.ToString());
										if (iActivity.PositionTransmitFrequency == Frequency.OnceEveryPosition)
											conversation.Properties.Add("x-cr-rpo", "1");
										addnCustomInfo = true;
									}
								}
								else
								{
									conversation.Properties.Add("x-cr-ewt", secureEWT.ToString());
									conversation.Properties.Add("x-cr-pos", securePosition.ToString());
								}
							}
							if (addnCustomInfo)
								queueServer.SendCustomInfo();
						}
					}
				}
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "TortaVik");
			}
		}

		/// <summary>
		/// Returns null for an unknown account, else the agent id. The Disconnected trigger fires
		/// before the item is re-added, and Connected fires only after extension, session manager,
		/// account and auto-ready are written, so the session is reset and then reported with
		/// complete data.
		/// </summary>
		private string LoginRequested(string user, string password, string station)
		{
			Agent agent = m_Admin.GetAgentByAccount(user);
			if (agent == null)
				return null;
			m_DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, agent.Id, "@@SessionState", "Disconnected");
			IDispatcherData[] agentData = m_DispatcherClient.ListItemData(DispatcherItemTypes.Agent, agent.Id); //Check for existing item
			m_DispatcherClient.AddItem(DispatcherItemTypes.Agent, agent.Id);
			m_DispatcherClient.SetItemData(DispatcherItemTypes.Agent, agent.Id, "@@Extension", station);
			// The session manager is this server instance's id from AppDomain data;
			// LogoutRequested compares against it before tearing the session down.
			m_DispatcherClient.SetItemData(DispatcherItemTypes.Agent, agent.Id, "@@SessionManager", AppDomain.CurrentDomain.GetData("ApplicationServerInstanceId") as string); // session manager
			Monitoring.Log(string.Format("Session manager is specified for {0} while requesting login", agent.Id), "TortaVik");
			// AutoReady is stored as text: a delay of 0 or more gives "True", a negative delay
			// gives "False".
			m_DispatcherClient.SetItemData(DispatcherItemTypes.Agent, agent.Id, new string[] { "@@Account", "@@AutoReady" }, new object[] { agent.Account, m_Settings.AutoReadyDelay >= 0 ? true.ToString() : false.ToString() });
			m_DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, agent.Id, "@@SessionState", "Connected");
			return agent.Id;
		}

		/// <summary>
		/// Unlike LoginRequested, this looks the agent up by id and returns false for unknown
		/// agents and non-supervisors. It sends no Disconnected trigger first, and it also stores
		/// the monitoring id and the Listen role as an int.
		/// </summary>
		private bool MonitoringLoginRequested(string agentid, string station, string monitoringUniqueId)
		{
			Monitoring.Log(string.Format("Monitoring login requested ({0} on {1})", agentid, station), "TortaVik");
			Agent agent = m_Admin.GetAgent(agentid);
			if (agent == null || !m_Admin.IsSupervisor(agentid))
				return false;
			IDispatcherData[] agentData = m_DispatcherClient.ListItemData(DispatcherItemTypes.Agent, agent.Id); //Check for existing item
			Monitoring.Log(string.Format("Adding agent {0} to dispatcher due to monitoring login", agentid), "TortaVik");
			m_DispatcherClient.AddItem(DispatcherItemTypes.Agent, agent.Id);
			m_DispatcherClient.SetItemData(DispatcherItemTypes.Agent, agent.Id, "@@Extension", station);
			m_DispatcherClient.SetItemData(DispatcherItemTypes.Agent, agent.Id, "@@SessionManager", AppDomain.CurrentDomain.GetData("ApplicationServerInstanceId") as string); // session manager
			Monitoring.Log(string.Format("Session manager is specified for {0} while requesting monitoring login", agent.Id), "TortaVik");
			m_DispatcherClient.SetItemData(DispatcherItemTypes.Agent, agent.Id, new string[] { "@@Account", "@@AutoReady", "@@MonitoringUniqueId", "@@ClientRoles" },
				new object[] { agent.Account, m_Settings.AutoReadyDelay >= 0 ? true.ToString() : false.ToString(), monitoringUniqueId, (int)Belnolia.Client.ClientRoles.Listen });
			m_DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, agent.Id, "@@SessionState", "Connected");
			return true;
		}

		/// <summary>
		/// The agent is dropped from m_AgentsWaitingForNext first. The two cleanup steps below
		/// swallow their errors, so the dispatcher session reset that follows still runs.
		/// </summary>
		private void LogoutRequested(string agentId)
		{
			Monitoring.Log(string.Format("Logout requested ({0})", agentId), "TortaVik");
			m_AgentsWaitingForNext.Remove(agentId);
			if (m_AgentsConversationCleanup.ContainsKey(agentId))
			{
				try
				{
					// Reports the agent's pending contact as disconnected by the system because
					// the agent is offline, then drops the entry; if either call throws, the entry
					// stays.
					StatPhoneContactDisconnected(m_AgentsConversationCleanup[agentId],
						agentId, DisconnectParty.System, 0, MappedReason.AssociatedAgentIsOffline);
					DispatchAgentVoiceDisconnected(agentId, m_AgentsConversationCleanup[agentId]);
					m_AgentsConversationCleanup.Remove(agentId);
				}
				catch { }
			}
			try
			{
				ICtiConversation conv = m_Core.GetConversationByAssociationId(agentId);
				if (conv != null)
				{
					Monitoring.Log(string.Format("Conversation found associated to {0} while logout requested", agentId), "TortaVik");
					conv.RemoveUserData(ConversationExtraData.AgentPollingProperties);
				}
			}
			catch { }

			object sessionManager = m_DispatcherClient.GetItemData(DispatcherItemTypes.Agent, agentId, "@@SessionManager");
			if (sessionManager != null)
			{
				// Only the instance recorded as session manager clears voice, email and fax
				// availability, resets the session data and removes the item. When another
				// instance id is recorded, the item is left as it is and only a log line is
				// written.
				if ((string)sessionManager == (string)AppDomain.CurrentDomain.GetData("ApplicationServerInstanceId"))
				{
					m_DispatcherClient.SetItemData(DispatcherItemTypes.Agent, agentId, "@@SessionManager", string.Empty);
					Monitoring.Log(string.Format("Resetting session manager for {0}", agentId), "TortaVik");
					m_DispatcherClient.SetAgentAvailable(agentId, new AgentMediaAvailability[] { new AgentMediaAvailability(MediaType.Voice, false, false, 0),
						new AgentMediaAvailability(MediaType.Email, false, false, 0), new AgentMediaAvailability(MediaType.Fax, false, false, 0) }
						);
					m_DispatcherClient.SetItemData(DispatcherItemTypes.Agent, agentId, "@@Available", string.Empty);
					m_DispatcherClient.SetItemData(DispatcherItemTypes.Agent, agentId, "@@AutoReady", false.ToString());
					m_DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, agentId, "@@SessionState", "Disconnected");
					Monitoring.Log(string.Format("Removing {0} from dispatcher", agentId), "TortaVik");
					m_DispatcherClient.RemoveItem(DispatcherItemTypes.Agent, agentId);
				}
				else
				{
					Monitoring.Log(string.Format("Session manager for {0} is unusable", agentId), "TortaVik");
				}
			}
			else
			{
				Monitoring.Log(string.Format("Cannot find a session manager for {0}", agentId), "TortaVik");
			}
		}

		/// <summary>
		/// Collects the conversations this supervisor may listen to, then steps through them by
		/// creation time from lastListenTime and wraps around. Example with creation times 1, 2 and
		/// 3: going forward from 2 picks 3, and from 3 nothing is later, so it wraps to 1. Going
		/// backward from 2 picks 1, and from 1 it wraps to 3. Returns false when none are
		/// permitted.
		/// </summary>
		private bool ListenRequested(string agentId, DateTime lastListenTime, SortedList<ConversationExtraData, object> userDataToAdd, bool goForward)
		{
			ICtiConversation[] listenable = m_Core.GetPotentialConversationsToListen();
			List<ICtiConversation> possibles = new List<ICtiConversation>();
			for (int i = 0; i < listenable.Length; ++i)
			{
				if (m_Admin.SupervisorCanListen(agentId, listenable[i].GetUserData(ConversationExtraData.AssociationId) as string, listenable[i].GetUserData(ConversationExtraData.QueueId) as string,
						listenable[i].GetUserData(ConversationExtraData.AgentGroupList) as string, listenable[i].GetUserData(ConversationExtraData.AgentDivisionList) as string))
				{
					possibles.Add(listenable[i]);
				}
			}
			ICtiConversation target = null;
			if (goForward)
			{
				possibles.Sort((a, b) => a.CreationTime.CompareTo(b.CreationTime));

				foreach (ICtiConversation i in possibles)
				{
					if (i.CreationTime > lastListenTime)
					{
						target = i;
						break;
					}
				}
				if (target == null && possibles.Count > 0)
					target = possibles[0];
			}
			else
			{
				possibles.Sort((a, b) => -a.CreationTime.CompareTo(b.CreationTime));

				foreach (ICtiConversation i in possibles)
				{
					if (i.CreationTime < lastListenTime)
					{
						target = i;
						break;
					}
				}
				if (target == null && possibles.Count > 0)
					target = possibles[0];
			}
			Monitoring.Log(string.Format("Listen next conversation requested ({0}) returned {1}", agentId, target == null ? "Null" : target.Id), "TortaVik");
			if (target != null)
			{
				// SortedList.Add throws if the caller's list already holds a creation time entry.
				userDataToAdd.Add(ConversationExtraData.ConversationCreationTime, target.CreationTime);
				Listen(target, agentId, userDataToAdd);
				return true;
			}
			else
            {
				return false;
            }
		}

		/// <summary>
		/// Clears voice availability only; other media keep their state.
		/// </summary>
		private void PauseRequested(string agentId)
		{
			try
			{
				m_DispatcherClient.SetAgentAvailable(agentId, new AgentMediaAvailability(MediaType.Voice, false, false, 0));
			}
			finally
			{
			}
		}

		/// <summary>
		/// Takes the agent id as an object state. An empty or Disconnected session state ends the
		/// call without change, so a ready request that arrives after logout does not make the
		/// agent available again.
		/// </summary>
		private void ReadyRequested(object state)
		{
			string agentId = state as string;
			string sessionState = m_DispatcherClient.GetItemData(DispatcherItemTypes.Agent, agentId, "@@SessionState") as string;
			if (string.IsNullOrEmpty(sessionState) || sessionState.Equals("Disconnected"))
			{
				Monitoring.Log(string.Format("Ignoring ready request for agent {0} because the session is not connected anymore ({1})",
					agentId, sessionState), "TortaVik");
				return;
			}
			try
			{
				m_DispatcherClient.SetAgentAvailable(agentId, new AgentMediaAvailability(MediaType.Voice, true, false, 0));
			}
			finally
			{
			}
		}

		private int CheckBlackList(string contactId, OutboundActivity oactivity, string destination, int category)
		{
			bool searchOrPreview = false;
			object[] res = null;
			try
			{
				res = m_DispatcherClient.GetItemData(DispatcherItemTypes.Contact, contactId, new string[] { "@@WasSearchOrPreview" });
				if (res[0] != null)
					searchOrPreview = (bool)res[0];
			}
			catch { }

			if (!searchOrPreview)
			{//The only case this validation Should be staisfied is a contact was dialed from a Client. -- Not verifyed in dialing mode, the contact is locked because is searched or preview true
				return -1;
			}
			int blackListStatus = -1;
			if (oactivity != null)
			{
				if (oactivity.BlackListProvider != null)
				{
					IBlackListFactory factory = m_Settings.Domain["BlackListProcessor"] as IBlackListFactory;
					if (factory != null)
					{
						IBlackListProvider provider = factory.GetBlackListProvider(oactivity.BlackListProvider);
						List<Tuple<FieldMeanings, object>> blmd = null;
						// Without a contact id, an empty meaningful-field list is passed to the
						// provider.
						if (contactId != null)
						{
							blmd = m_DispatcherClient.GetItemData(DispatcherItemTypes.Contact, contactId, "@@MeaningFulFields") as List<Tuple<FieldMeanings, object>>;
						}
						else
						{
							blmd = new List<Tuple<FieldMeanings, object>>();
						}
						blackListStatus = provider.CheckNumber(destination, FieldMeanings.TelephoneNumber, category, DialingMode.ManualDial, blmd);
						Monitoring.Log(string.Format("Blacklist {2} check returned {0} for destination {1}", blackListStatus, destination, oactivity.BlackListIdentifier), "TortaVik");
					}
				}
			}
			return blackListStatus;
		}

		private void WarningDestinationNotAllowed(string agentId)
		{
			m_DispatcherClient.SetAgentWarning(agentId, "The destination is not allowed.");
		}

		/// <summary>
		/// Reads the contact's current dynamic parameters, has m_Admin evaluate them for the
		/// location, preprocessor and activity, and writes the result back under the same key. A
		/// missing or non-NameValueCollection value is passed on as null.
		/// </summary>
		private void EvaluateAndPublishDynamicParameters(string contactId, string locationId, string preprocessorId, string activityId)
		{
			NameValueCollection processorParameters = m_DispatcherClient.GetItemData(DispatcherItemTypes.Contact, contactId, "@@DynamicParameters") as NameValueCollection;
			m_DispatcherClient.SetItemData(DispatcherItemTypes.Contact, contactId, "@@DynamicParameters",
				m_Admin.EvaluateDynamicParameters(locationId, preprocessorId, activityId, processorParameters)
				);
		}

		/// <summary>
		/// Does nothing unless a command template is configured, and runs it only when the
		/// conversation's resource is found, using that resource's SSH settings. The template slots
		/// are {0} recording file, {1} log entry id, {2} association id, {3} server id and {4}
		/// monitor id; all but the server id go through SanitizeCommandArgument.
		/// </summary>
		private void PostRecordedConversationCheck(ICtiConversation conversation)
		{
			if (!string.IsNullOrEmpty(m_Settings.PostRecordedConversationCommand))
			{
				string ani = conversation.GetUserData(ConversationExtraData.AssociationId) as string;
				string logEntryId = conversation.GetUserData(ConversationExtraData.ConversationLogEntryId) as string;
				string recordingFile = conversation.GetUserData(ConversationExtraData.RecordingSynchronizationFile) as string;
				string resourceId = conversation.GetUserData(ConversationExtraData.AssociatedResourceId) as string;
				string monitorId = null;
				ICtiParty monitor = conversation.MonitorId;
				// A failing MonitorId read leaves monitorId null instead of stopping the command.
				try
				{
					if (monitor != null)
						monitorId = monitor.MonitorId;
				}
				catch { }
				Monitoring.Log(string.Format("PostRecordedConversationCheck {0} {1} {2} {3} {4}", ani, logEntryId, recordingFile, resourceId, monitorId), "PRCC");
				Resource res = m_Admin.GetResource(resourceId);
				if (res != null)
					PostConversationSSH(res.SSHSettings, string.Format(m_Settings.PostRecordedConversationCommand, SanitizeCommandArgument(recordingFile), SanitizeCommandArgument(logEntryId),
						SanitizeCommandArgument(ani), m_Settings.ServerId, SanitizeCommandArgument(monitorId)));
			}
		}

		/// <summary>
		/// Removes, rather than escapes, quotes, backticks, dollar signs, semicolons, ampersands,
		/// pipes, angle brackets, parentheses, backslashes, CR and LF; for example, a;b|c becomes
		/// abc. Null and empty input come back unchanged.
		/// </summary>
		private static string SanitizeCommandArgument(string value)
		{
			if (string.IsNullOrEmpty(value))
				return value;
			StringBuilder sb = new StringBuilder(value.Length);
			foreach (char ch in value)
			{
				if ("\"'`$;&|<>()\\\r\n".IndexOf(ch) < 0)
					sb.Append(ch);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Caches one SSHElement per prepared settings string under a lock on the dictionary, so
		/// each distinct user, password and host shares one connection and queue; Execute is called
		/// outside the lock.
		/// </summary>
		private void PostConversationSSH(string baseSSHSettings, string command)
		{
			Monitoring.Log(string.Format("Executing command {0}", command), "PRCC");
			SSHElement client = null;
			string sshSettings = PrepareSSHSettings(baseSSHSettings);
			lock (m_PostConversationSShClients)
			{
				if (!m_PostConversationSShClients.TryGetValue(sshSettings, out client))
				{
					client = new SSHElement(Monitoring, sshSettings);
					m_PostConversationSShClients.Add(sshSettings, client);
				}
			}
			client.Execute(command);
		}

		/// <summary>
		/// Builds user:password@hostAndPort. PostConversationCommandCredentials, formatted with the
		/// server id as {0}, override any credentials in baseSettings. Otherwise the baseSettings
		/// credentials are used, and SyncCredentials fills in when the user part is empty or, for a
		/// matching user, when the password is missing. A missing part ends up empty in the result,
		/// since null concatenates as empty.
		/// </summary>
		private string PrepareSSHSettings(string baseSettings)
		{
			string username = null;
			string password = null;
			string hostAndPort;
			if (!string.IsNullOrEmpty(m_Admin.PostConversationCommandCredentials)) {
				string[] final = string.Format(m_Admin.PostConversationCommandCredentials, m_Settings.ServerId).Split(new char[] { ':' }, 2);
				if (final.Length == 2) {
					username = final[0];
					password = final[1];
				} else {
					username = final[0];
				}
				// Only the host part of baseSettings is kept here; any user in it is ignored.
				string[] parts = baseSettings.Split(new string[] { "@" }, 2, StringSplitOptions.None);
				if (parts.Length == 2) {
					hostAndPort = parts[1];
				} else {
					hostAndPort = parts[0];
				}
			} else {
				string[] parts = baseSettings.Split(new string[] { "@" }, 2, StringSplitOptions.None);
				if (parts.Length == 2) {
					if (string.IsNullOrEmpty(parts[0])) {
						// An empty user part, as in "@host", takes both user and password from
						// SyncCredentials.
						string[] final = string.Format(m_Admin.SyncCredentials, m_Settings.ServerId).Split(new char[] { ':' }, 2);
						if (final.Length == 2) {
							username = final[0];
							password = final[1];
						} else {
							username = final[0];
						}
					} else {
						string[] final = parts[0].Split(new char[] { ':' }, 2);
						if (final.Length == 2) {
							username = final[0];
							password = final[1];
						} else {
							username = final[0];
							if (!string.IsNullOrEmpty(m_Admin.SyncCredentials)) {
								string[] alt = string.Format(m_Admin.SyncCredentials, m_Settings.ServerId).Split(new char[] { ':' }, 2);
								if (alt.Length == 2) {
									// Example: base "bob@host" with SyncCredentials "bob:pw" or
									// ":pw" gives "bob:pw@host"; with "ann:pw" the password stays
									// null, giving "bob:@host".
									if (string.IsNullOrEmpty(alt[0]) || alt[0].Equals(username)) {
										password = alt[1];
									}
								}
							}
						}
					}
					hostAndPort = parts[1];
				} else {
					hostAndPort = parts[0];
					// With no '@', credentials come only from a SyncCredentials value containing
					// ':'; otherwise the result is ":@host".
					if (!string.IsNullOrEmpty(m_Admin.SyncCredentials)) {
						string[] final = string.Format(m_Admin.SyncCredentials, m_Settings.ServerId).Split(new char[] { ':' }, 2);
						if (final.Length == 2) {
							username = final[0];
							password = final[1];
						}
					}
				}
			}
			// A bracketed password names a key file, so SyncKeyPath is put inside the brackets;
			// for example, "/keys/{0}/" with server id s1 turns "[id_rsa]" into
			// "[/keys/s1/id_rsa]".
			if (password != null && password.StartsWith("[") && password.EndsWith("]")) {
				password = "[" + string.Format(m_Admin.SyncKeyPath, m_Settings.ServerId) + password.Substring(1);
			}
			return username + ":" + password + "@" + hostAndPort;
		}

		private delegate void MakeCallDoneDelegate(ConversationResult res);
	}
}
