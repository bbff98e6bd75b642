using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Dispatcher;

namespace ZalriRex.ApplicationServer
{
	public partial class TortaVik : ICtiController
	{
		/// <summary>
		/// HTML for the SIP server's diagnostic page: the timing measures kept per name (at most
		/// maxMeasures each), the subscriptions and the supervisors waiting for a next call.
		/// </summary>
		public string TraceInfo
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("<H2>Controller</H2><TABLE><TR><TH>Measure</TH><TH>Count</TH><TH>Average (ms)</TH></TR>");
				lock (measures)
				{
					foreach (var measure in measures)
					{
						Stopwatch[] watches = measure.Value.ToArray();
						sb.AppendFormat("<TR><TD>{0}</TD><TD>{1}</TD><TD>{2:0.0}</TD></TR>", HttpUtility.HtmlEncode(measure.Key), watches.Length,
							watches.Length == 0 ? 0 : watches.Average(w => w.Elapsed.TotalMilliseconds));
					}
				}
				sb.Append("</TABLE><TABLE><TR><TH>Subscription</TH></TR>");
				lock (m_Subscriptions)
				{
					foreach (string key in m_Subscriptions.Keys)
						sb.AppendFormat("<TR><TD>{0}</TD></TR>", HttpUtility.HtmlEncode(key));
				}
				sb.Append("</TABLE><TABLE><TR><TH>Waiting for next</TH></TR>");
				lock (m_AgentsWaitingForNext)
				{
					foreach (string agent in m_AgentsWaitingForNext.Keys)
						sb.AppendFormat("<TR><TD>{0}</TD></TR>", HttpUtility.HtmlEncode(agent));
				}
				sb.Append("</TABLE>");
				return sb.ToString();
			}
		}
	
		private void StartMeasure(out Stopwatch swatch)
		{
			swatch = Stopwatch.StartNew();
		}

		/// <summary>
		/// Keeps the last maxMeasures timings of each name for TraceInfo.
		/// </summary>
		private void StopMeasure(string name, Stopwatch swatch)
		{
			swatch.Stop();
			lock (measures)
			{
				ConcurrentStack<Stopwatch> stack;
				if (!measures.TryGetValue(name, out stack))
				{
					stack = new ConcurrentStack<Stopwatch>();
					measures.Add(name, stack);
				}
				stack.Push(swatch);
				if (stack.Count > maxMeasures)
				{
					// Only the newest maxMeasures timings are kept.
					Stopwatch[] kept = new Stopwatch[maxMeasures];
					int count = stack.TryPopRange(kept);
					stack.Clear();
					Array.Reverse(kept, 0, count);
					stack.PushRange(kept, 0, count);
				}
			}
		}

		/// <summary>
		/// Turns a dialed value into a destination. A SIP URI is kept as it is and a registered
		/// station is reached directly, both without a carrier; any other value is a number dialed
		/// through the outbound gateway chosen for the location and carrier. The gateway URI
		/// either holds a {0} placeholder for the number or gets the number as its user part.
		/// </summary>
		private Destination InterpretDestination(string destination, string location, string carrier)
		{
			Destination result = InterpretDirectDestination(destination);
			if (result != null)
				return result;
			string resourceId;
			return GatewayDestination(destination, m_Core.GetOutboundGateway(location, carrier, out resourceId), resourceId);
		}

		/// <summary>
		/// As above, the gateway being chosen for the conversation (its location and resources).
		/// </summary>
		private Destination InterpretDestination(string destination, string location, ICtiConversation conversation, string carrier)
		{
			Destination result = InterpretDirectDestination(destination);
			if (result != null)
				return result;
			string resourceId;
			return GatewayDestination(destination, conversation.GetOutboundGateway(carrier, out resourceId), resourceId);
		}

		private Destination InterpretDirectDestination(string destination)
		{
			if (string.IsNullOrEmpty(destination))
				return null;
			if (destination.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) || destination.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
				return new Destination(destination, PartyRole.Customer, destination) { UseCarrier = false };
			string registered = m_Core.UriByRegistrationId(destination);
			if (!string.IsNullOrEmpty(registered))
				return new Destination(registered, PartyRole.Customer, destination) { UseCarrier = false };
			return null;
		}

		private Destination GatewayDestination(string number, string gateway, string resourceId)
		{
			string uri = number;
			if (!string.IsNullOrEmpty(gateway))
			{
				if (gateway.Contains("{0}"))
					uri = string.Format(gateway, number);
				else
				{
					SipURI gatewayUri = new SipURI(gateway);
					gatewayUri.User = number;
					uri = gatewayUri.ToString();
				}
			}
			return new Destination(uri, PartyRole.Customer, number) { ResourceId = resourceId };
		}

		/// <summary>
		/// Hands a contact to the dispatcher's queues: the queue, skills, languages, profit and
		/// initial wait the IVR left in the conversation properties, the conversation as its lower
		/// level information, and the properties named "@@..." (overflow limits) as they are.
		/// </summary>
		private void DispatchACDContactEnqueue(string contactId, string conversationId, NameValueCollection properties, bool overflowVerified = false)
		{
			if (string.IsNullOrEmpty(contactId))
				return;
			List<string> keys = new List<string> { "@@Queue", "@@Skills", "@@Language", "@@InitialProfit", "@@InitialWait", "@@LowerLevelInfo" };
			List<object> values = new List<object> { properties["CRIVRqueue"], properties["CRIVRskills"], properties["CRIVRlan"], properties["CRIVRprof"], properties["CRIVRwait"], conversationId };
			foreach (string key in properties.AllKeys)
			{
				if (key != null && key.StartsWith("@@") && !keys.Contains(key))
				{
					keys.Add(key);
					values.Add(properties[key]);
				}
			}
			Monitoring.Log(string.Format("Enqueue {0} {1} {2}{3}", contactId, conversationId, properties["CRIVRqueue"], overflowVerified ? " (overflow verified by the controller)" : string.Empty), "DispatcherCmd");
			m_DispatcherClient.SetItemData(DispatcherItemTypes.Contact, contactId, keys.ToArray(), values.ToArray());
			m_DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, contactId, "@@Enqueue", null);
		}

		private void DispatchACDContactDequeue(string contactId)
		{
			if (string.IsNullOrEmpty(contactId))
				return;
			Monitoring.Log(string.Format("Dequeue {0}", contactId), "DispatcherCmd");
			m_DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, contactId, "@@Dequeue", null);
		}

		/// <summary>
		/// The agent asks for the waiting contact of highest priority among its queues.
		/// </summary>
		private void DispatchHighPriorityPickup(string agentId)
		{
			Monitoring.Log(string.Format("HighPriorityPickup {0}", agentId), "DispatcherCmd");
			m_DispatcherClient.TriggerItem(DispatcherItemTypes.Agent, agentId, "@@HighPriorityPickup", null);
		}

		/// <summary>
		/// A dial request of the dialer. When requests are spread by carrier, one dialing through
		/// a carrier goes to the carriers' pool, so a carrier held back by its minimum delay does
		/// not hold the others.
		/// </summary>
		private void ProcessDialerRequest(object state)
		{
			DialRequestData request = state as DialRequestData;
			if (request == null)
				return;
			if (m_Settings.DialRequestEnqueuedByCarriers && !string.IsNullOrEmpty(request.CarrierId))
				m_DelayHelper.Enqueue(request);
			else
				ProcessDelayedDialerRequest(request);
		}

		/// <summary>
		/// Waits until the carrier's minimum delay since its previous request has passed (with a
		/// warning at most once a minute), then places the call of the request.
		/// </summary>
		private void ProcessDelayedDialerRequest(object state)
		{
			DialRequestData request = state as DialRequestData;
			if (request == null)
				return;
			string carrier = request.CarrierId ?? string.Empty;
			TimeSpan wait = TimeSpan.Zero;
			lock (m_LastDialRequestProcessed)
			{
				DateTime last;
				if (m_LastDialRequestProcessed.TryGetValue(carrier, out last))
					wait = last.AddMilliseconds(m_Settings.CarrierOverloadMinimumDelay) - DateTime.Now;
				if (wait < TimeSpan.Zero)
					wait = TimeSpan.Zero;
				m_LastDialRequestProcessed[carrier] = DateTime.Now + wait;
			}
			if (wait > TimeSpan.Zero)
			{
				if (DateTime.Now - m_LastCarrierOverloadWarning > TimeSpan.FromMinutes(1))
				{
					m_LastCarrierOverloadWarning = DateTime.Now;
					Monitoring.Log(string.Format("Carrier {0} overloaded: dial request {1} delayed by {2} ms", carrier, request.DialId, (int)wait.TotalMilliseconds), "TortaVik", MonitoringLevel.Warning);
				}
				Thread.Sleep(wait);
			}

			Destination destination = InterpretDestination(request.Destination, request.LocationId, request.CarrierId);
			destination.DialerRequest = true;
			destination.ExternalLine = true;
			destination.AutoAnswer = false;
			if (!string.IsNullOrEmpty(request.ResourceId))
				destination.ResourceId = request.ResourceId;
			if (!string.IsNullOrEmpty(request.Originator))
				destination.RawValue = IncludeHeaders(destination.RawValue, string.Format(m_Settings.OutboundOriginatorPattern, request.Originator));

			NameValueCollection properties = new NameValueCollection();
			properties.Add("x-cr-con", request.DialId);
			properties.Add("x-cr-act", request.ActivityId);
			SortedList<ConversationExtraData, object> userData = new SortedList<ConversationExtraData, object>();
			userData.Add(ConversationExtraData.ContactId, request.DialId);
			userData.Add(ConversationExtraData.CustomerId, request.CustomerId);
			userData.Add(ConversationExtraData.ContactListId, request.ContactListId);
			userData.Add(ConversationExtraData.CRActivityId, request.ActivityId);
			userData.Add(ConversationExtraData.TargetQueueId, request.TargetQueueId);
			ConversationResult result = m_Core.MakeCall(destination, this, properties, userData);
			if (!result.IsSuccess)
				Monitoring.Log(string.Format("Dial request {0} to {1} failed: {2}", request.DialId, request.Destination, result.Description), "TortaVik", MonitoringLevel.Warning);
		}
	
		/// <summary>
		/// Reads the queue data the dispatcher keeps on a contact, in the order of the keys, and
		/// the conversation named by its lower level information.
		/// </summary>
		private object[] GetQueueData(string contactId, out ICtiConversation conversation, params string[] keys)
		{
			object[] data = m_DispatcherClient.GetItemData(DispatcherItemTypes.Contact, contactId, keys);
			string conversationId = data == null ? null : data[data.Length - 1] as string;
			conversation = string.IsNullOrEmpty(conversationId) ? null : m_Core.GetConversation(conversationId);
			return data;
		}

		private static int ToInt(object value)
		{
			int result = 0;
			if (value is int)
				return (int)value;
			if (value != null)
				int.TryParse(value.ToString(), out result);
			return result;
		}

		/// <summary>
		/// The contact entered a queue: stats, and the queue music after the configured delay.
		/// </summary>
		private void OnACDEnqueued(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
		{
			if (item != DispatcherItemTypes.Contact)
				return;
			ICtiConversation conversation;
			object[] p = GetQueueData(itemId, out conversation, "@@Queue", "@@Position", "@@EstimatedWait", "@@Direction", "@@LowerLevelInfo");
			if (p == null)
				return;
			string queueId = p[0] as string;
			StatPhoneContactQueueStarted(itemId, queueId, m_Admin.GetAgent(queueId) != null, ToInt(p[1]), ToInt(p[2]));
			if (conversation != null)
			{
				conversation.SetUserData(ConversationExtraData.CREnqueued, queueId);
				int delay = "O".Equals(p[3]) ? m_Settings.OutboundQueueMusicDelay : m_Settings.InboundQueueMusicDelay;
				m_Delayer.Add(null, new EnqueuedInfo(itemId, conversation.Id, queueId, ToInt(p[1]), ToInt(p[2])), delay, QueueMusicNeeded);
			}
		}

		private void OnACDDequeued(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
		{
			if (item != DispatcherItemTypes.Contact)
				return;
			ICtiConversation conversation;
			object[] p = GetQueueData(itemId, out conversation, "@@Queue", "@@Position", "@@EstimatedWait", "@@SecurePosition", "@@SecureEstimatedWait", "@@LowerLevelInfo");
			if (p == null)
				return;
			string queueId = p[0] as string;
			if (conversation != null)
				conversation.RemoveUserData(ConversationExtraData.CREnqueued);
			StatPhoneContactQueueEnded(itemId, queueId, m_Admin.GetAgent(queueId) != null, ToInt(p[1]), ToInt(p[2]), ToInt(p[3]), ToInt(p[4]));
		}

		private void OnACDQueuePositionChanged(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
		{
			if (item != DispatcherItemTypes.Contact)
				return;
			object[] p = m_DispatcherClient.GetItemData(item, itemId, new string[] { "@@Queue", "@@Position", "@@EstimatedWait", "@@SecurePosition", "@@SecureEstimatedWait", "@@LowerLevelInfo" });
			if (p == null)
				return;
			InternalQueuePositionChanged(itemId, p[5] as string, p[0] as string, ToInt(p[1]), ToInt(p[2]), ToInt(p[3]), ToInt(p[4]));
		}

		/// <summary>
		/// The dispatcher found an agent for a queued contact: its overflow checks stop and the
		/// customer is connected to the agent's station. A station that cannot be reached fails
		/// the distribution.
		/// </summary>
		private void OnACDDistributionFound(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
		{
			if (item != DispatcherItemTypes.Contact)
				return;
			ICtiConversation conversation;
			object[] p = GetQueueData(itemId, out conversation, "@@Agent", "@@Team", "@@LowerLevelInfo");
			string agentId = p == null ? null : p[0] as string;
			if (conversation == null || string.IsNullOrEmpty(agentId) || conversation.Customer == null)
				return;
			ZalriRex.Tools.Collections.AsyncExecutionTimer.Global.Remove(string.Format("Ovf{0}", itemId));
			conversation.SetUserData(ConversationExtraData.CRTeam, p[1] as string);
			string agentUri = m_Core.UriByAssociationId(agentId);
			if (string.IsNullOrEmpty(agentUri))
			{
				DispatchDistributionFailed(agentId, itemId, (int)ResultCode.I__404__Not_Found);
				return;
			}
			Destination destination = new Destination(IncludeHeaders(agentUri, m_Settings.AgentSpecialHeader, "x-cr-con=" + itemId), PartyRole.Agent, agentId) { UseCarrier = false };
			PartyResult result = conversation.MakeCall(conversation.Customer, destination);
			if (!result.IsSuccess)
				DispatchDistributionFailed(agentId, itemId, (int)result.Code);
		}

		/// <summary>
		/// The dialer asks for a call: the request is read from the dispatcher item and queued for
		/// the dialer processing thread.
		/// </summary>
		private void OnDialerRequestDial(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
		{
			object[] p = m_DispatcherClient.GetItemData(item, itemId, new string[] { "@@Destination", "@@Media", "@@TargetQueue", "@@TargetWorker", "@@CustomerDescription",
				"@@ActivityId", "@@CustomerId", "@@ContactListId", "@@Manual", "@@Preview", "@@Originator", "@@Location", "@@ResourceId" });
			if (p == null || string.IsNullOrEmpty(p[0] as string))
				return;
			MediaType media = MediaType.Voice;
			if (p[1] is MediaType)
				media = (MediaType)p[1];
			Admin.OutboundActivity activity = m_Admin.GetActivity(p[5] as string) as Admin.OutboundActivity;
			DialRequestData request = new DialRequestData(itemId, p[6] as string, p[7] as string, p[5] as string, p[0] as string, media, p[2] as string, p[3] as string, p[4] as string,
				false, true.Equals(p[8]), true.Equals(p[9]), false, p[10] as string, activity == null ? null : activity.CarrierId, (p[11] as string) ?? (activity == null ? null : activity.LocationId), p[12] as string);
			Monitoring.Log(string.Format("RequestDial {0} {1}", itemId, request.Destination), "DispatcherEvt");
			m_DialerProcessingThread.Enqueue(request);
		}

		/// <summary>
		/// The dialer cancels a call: the conversations already placed for it are cleared.
		/// </summary>
		private void OnDialerCancelDial(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
		{
			Monitoring.Log(string.Format("CancelDial {0}", itemId), "DispatcherEvt");
			ICtiConversation[] conversations = m_Core.GetConversations(ConversationExtraData.ContactId, itemId);
			if (conversations != null)
			{
				foreach (ICtiConversation conversation in conversations)
					conversation.Clear();
			}
		}
	}
}
