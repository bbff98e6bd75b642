using System;
using System.Collections.Specialized;
using System.Collections.Generic;

using ZalriRex.Data;
using ZalriRex.Dispatcher;

namespace ZalriRex.ApplicationServer
{
	#region Argument Classes

	/// <summary>
	/// <see cref="ACD.Enqueued"/> event delegate
	/// </summary> <remarks>
	/// Set <see cref="ContactArgs.Cancel">Cancel</see> to true to disable the
	/// zalrirex controller enqueueing code for this contact
	/// </remarks>
	public class ContactArgs
	{
		/// <summary>
		/// Queued ContactId
		/// </summary>
		public string ContactId
		{
			get;
			set;
		}

		/// <summary>
		/// Flag indicating if the event should not be processed
		/// </summary>
		public bool Cancel
		{
			get;
			set;
		}
	}

	/// <summary>
	/// <see cref="ACD.DistributionFound"/> event delegate
	/// </summary> <remarks>
	/// Set <see cref="ContactArgs.Cancel">Cancel</see> to true to
	/// disable the route controller distribution code for this contact and agent
	/// </remarks>
	public class DistributionFoundArgs : ContactAgentArgs
	{
		/// <summary>
		/// TeamId associated with the contact
		/// </summary>
		public string TeamId
		{
			get;
			set;
		}

		/// <summary>
		/// Enqueued connection info
		/// </summary>
		public string Info
		{
			get;
			set;
		}
	}

	/// <summary>
	/// <see cref="ACD.Enqueued"/> event delegate
	/// </summary> <remarks>
	/// Set <see cref="ContactArgs.Cancel">Cancel</see> to true to disable the
	/// zalrirex controller enqueueing code for this contact
	/// </remarks>
	public class QueueArgs : ContactArgs
	{
		/// <summary>
		/// QueueId associated with the Enqueued event
		/// </summary>
		public string QueueId
		{
			get;
			set;
		}

		/// <summary>
		/// Position in queue
		/// </summary>
		public int Position
		{
			get;
			set;
		}

		/// <summary>
		/// Estimated wait time in seconds
		/// </summary>
		public int EWT
		{
			get;
			set;
		}

		/// <summary>
		/// Amount of representatives in the contact
		/// </summary>
		public int RepresentativeCount
		{
			get;
			set;
		}

		/// <summary>
		/// Time the contact was inserted into queue
		/// </summary>
		public DateTime QueueInsertTime
		{
			get;
			set;
		}
	}

	/// <summary>
	/// <see cref="ACD.QueuePositionChanged"/> event delegate
	/// </summary> <remarks>
	/// Set <see cref="ContactArgs.Cancel">Cancel</see> to true to disable the
	/// zalrirex controller QueuePositionChanged code for this contact and queue
	/// </remarks>
	public class QueueDetailArgs : QueueArgs
	{
		/// <summary>
		/// Secure position in queue
		/// </summary>
		public int SecurePosition
		{
			get;
			set;
		}

		/// <summary>
		/// Secure estimated wait time in seconds
		/// </summary>
		public int SecureEWT
		{
			get;
			set;
		}
	}

	/// <summary>
	/// <see cref="ACD.Dequeued"/> event delegate
	/// </summary> <remarks>
	/// Set <see cref="ContactArgs.Cancel">Cancel</see> to true to disable the
	/// zalrirex controller dequeueing code for this contact
	/// </remarks>
	public class DequeueArgs : QueueDetailArgs
	{
		/// <summary>
		/// Flag if the contact Dequeued event was the result of an overflow request
		/// </summary>
		public bool Overflowed
		{
			get;
			set;
		}

		/// <summary>
		/// Amount of representatives in the contact
		/// </summary>
		public int RepresentativeCount
		{
			get;
			set;
		}
	}

	#endregion

	/// <summary>
	/// ACD events and methods
	/// </summary>
	public class ACD
	{
		private ControllerMessages m_ControllerMessages;

		internal ACD(ControllerMessages owner)
		{
			m_ControllerMessages = owner;

			// Register the internal triggers used to route the Preprocess messages
			m_ControllerMessages.DispatcherClient.RegisterTriggerTarget("@@Enqueued", new DispatcherTriggerDelegate(OnPreprocessACDEnqueued));
			m_ControllerMessages.DispatcherClient.RegisterTriggerTarget("@@Dequeued", new DispatcherTriggerDelegate(OnPreprocessACDDequeued));
			m_ControllerMessages.DispatcherClient.RegisterTriggerTarget("@@DistributionFound", new DispatcherTriggerDelegate(OnPreprocessACDDistributionFound));
			m_ControllerMessages.DispatcherClient.RegisterTriggerTarget("@@QueuePositionChanged", new DispatcherTriggerDelegate(OnPreprocessACDQueuePositionChanged));
		}

		/// <summary>
		/// Verifies that a contact is still in the matchmaking queue
		/// </summary>
		/// <param name="contactId">The contactId</param>
		/// <param name="queueId">The comma separated string of queues the contact is assigned in priority order</param>
		/// <param name="representativeCount">the representative count</param>
		/// <remarks>there is no guarantee regarding the resulting queuePosition and EstimatedWait events.
		/// If the contact is still in the queue, but no longer in the part of the queue that broadcasts
		/// events, we will not broadcast that your contact is still in queue.
		/// We do not recommend relying upon this method to determine how many people are in a queue, but
		/// you can use this method to determine if a contact needs to be deleted from an application server
		/// due to a system crash.
		///
		/// This method has no side effects for locked contacts.
		///
		/// This method will reenqueue contacts that are in neither a locked state nor a queued state</remarks>
		public void Update(string contactId, string queueId, int representativeCount)
		{
			// The representative count is written before @@Update is triggered, so the update
			// processing can read the new value.
			m_ControllerMessages.Monitoring.Log(string.Format("Update {0}", contactId), m_ControllerMessages.ControllerName);

			// Set representative count
			m_ControllerMessages.DispatcherClient.SetItemData(DispatcherItemTypes.Contact, contactId, "@@RepresentativeCount", representativeCount);

			// Trigger update
			m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, contactId, "@@Update", null);

			// Clone and trigger a quasi-queue position changed event
			QueuePositionChanged q = new QueuePositionChanged();
			// Only ContactId, QueueId and RepresentativeCount are filled in. Position and
			// estimated wait keep their defaults and are broadcast as 0.
			q.ContactId = contactId;
			q.QueueId = queueId;
			q.RepresentativeCount = representativeCount;
			m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, contactId, "@@StatEvent", q); // broadcast
		}

		/// <summary>
		/// Attempts to enqueue a contact into a queue
		/// </summary>
		/// <param name="contactId">ContactId</param>
		/// <param name="queue">Queue to enqueue contact into</param>
		/// <param name="initialWait">The number of seconds for the contact's initial wait time</param>
		/// <param name="initialProfit">Profit value associated with this contacts initial profit</param>
		/// <param name="skills">comma separated string of skills</param>
		/// <param name="languages">comma separated string of languages</param>
		public void Enqueue(string contactId, string queue, int initialWait, int initialProfit, string skills, string languages)
		{
			// Default representative count and replaced contact id
			Enqueue(contactId, queue, initialWait, initialProfit, skills, languages, 0, null);
		}


		/// <summary>
		/// Attempts to enqueue a contact into a queue
		/// </summary>
		/// <param name="contactId">ContactId</param>
		/// <param name="queue">Queue to enqueue contact into</param>
		/// <param name="initialWait">The number of seconds for the contact's initial wait time</param>
		/// <param name="initialProfit">Profit value associated with this contacts initial profit</param>
		/// <param name="skills">comma separated string of skills</param>
		/// <param name="languages">comma separated string of languages</param>
		/// <param name="representativeCount">The amount of representatives in the contact</param>
		/// <param name="replacedContactId">Replaced contact id that was used to copy cdr, screenpop, etc for failover contacts</param>
		public void Enqueue(string contactId, string queue, int initialWait, int initialProfit, string skills, string languages,
			int representativeCount, string replacedContactId)
		{
			// k and v are parallel lists: the key at index i names the value at index i. Always
			// add to both together, or SetItemData pairs the wrong key with the wrong value.
			NameValueCollection keys = new NameValueCollection();
			List<string> k = new List<string>();
			List<object> v = new List<object>();

			// Initial wait and profit are stored as text, not as boxed ints.
			k.Add("@@InitialWait");
			v.Add(initialWait.ToString());

			k.Add("@@InitialProfit");
			v.Add(initialProfit.ToString());

			// When skills is null or empty, no @@Skills key is written, so any value already
			// stored for the contact stays as it was.
			if (!String.IsNullOrEmpty(skills) )
			{
				k.Add("@@Skills");
				v.Add(skills);
			}

			if (!String.IsNullOrEmpty(languages))
			{
				k.Add("@@Language");
				v.Add(languages);
			}

			k.Add("@@Queue");
			v.Add(queue);

			// @@DistributionOptions is written as null on every enqueue.
			k.Add("@@DistributionOptions");
			v.Add(null);

			// Written as a boxed int. The preprocess handlers cast @@RepresentativeCount straight
			// to int, so it must stay an int or null.
			k.Add("@@RepresentativeCount");
			v.Add(representativeCount);

			// The short overload passes null here and 0 for the representative count.
			k.Add("@@ReplacedContactId");
			v.Add(replacedContactId);

			m_ControllerMessages.Monitoring.Log(string.Format("Enqueue {0}", contactId), m_ControllerMessages.ControllerName); 
			// All data is written before @@Enqueue is triggered, so the enqueue processing reads
			// the new queue, skills and languages.
			m_ControllerMessages.DispatcherClient.SetItemData(DispatcherItemTypes.Contact, contactId, k.ToArray(), v.ToArray());
			m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, contactId, "@@Enqueue", null);
		}

		/// <summary>
		/// Dequeues a contact from the matchmaking queue
		/// </summary>
		/// <param name="contactId">The contactId</param>
		public void Dequeue(string contactId)
		{
			// A representative count of 0 is stored for the contact.
			Dequeue(contactId, 0);
		}

		/// <summary>
		/// Dequeues a contact from the matchmaking queue
		/// </summary>
		/// <param name="contactId">The contactId</param>
		/// <param name="representativeCount">The representative count of the dequeued contact</param>
		public void Dequeue(string contactId, int representativeCount)
		{
			// As in Update, the count is set first so the @@Dequeue processing sees it.
			m_ControllerMessages.Monitoring.Log(string.Format("Dequeue {0}", contactId), m_ControllerMessages.ControllerName); 

			// This allows us to dequeue work.
			m_ControllerMessages.DispatcherClient.SetItemData(DispatcherItemTypes.Contact, contactId, "@@RepresentativeCount", representativeCount);

			// Trigger the dequeue
			m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, contactId, "@@Dequeue", null);
		}

		#region Events

		/// <summary>
		/// Raised when a distribution is found
		/// </summary>
		/// <returns>If <see cref="ContactArgs.Cancel">Cancel</see> is true for the duration of the delegate
		/// processing, the zalrirex controller distribution is disabled</returns>
		public event DistributionFoundDelegate DistributionFound;

		/// <summary>
		/// Contact <see cref="ZalriRex.Data.StatEvents.Dequeue">Dequeued</see>
		/// </summary> <returns>
		/// If <see cref="ContactArgs.Cancel">Cancel</see> is true for the duration of the delegate
		/// processing, the zalrirex controller dequeue code is disabled for the contact
		/// </returns>
		public event DequeuedDelegate Dequeued;

		/// <summary>
		/// Contact <see cref="ZalriRex.Data.StatEvents.Enqueue">Enqueued</see>
		/// </summary> <returns>
		/// If <see cref="ContactArgs.Cancel">Cancel</see> is true for the duration of the delegate
		/// processing, the zalrirex controller enqueue code is disabled for the contact
		/// </returns>
		public event EnqueuedDelegate Enqueued;

		/// <summary>
		/// Contact <see cref="ZalriRex.Data.StatEvents.QueuePositionChanged">QueuePositionChanged</see>
		/// </summary> <returns>
		/// If <see cref="ContactArgs.Cancel">Cancel</see> is true for the duration of the delegate
		/// processing, the zalrirex controller QueuePositionChanged code is disabled for the contact
		/// </returns>
		public event QueuePositionChangedDelegate QueuePositionChanged;

		private void OnPreprocessACDDistributionFound(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
		{
			if (item == DispatcherItemTypes.Contact)
			{
				// Each index of p follows the order of the key array: p[0] is @@ControllerId, p[5]
				// is @@Direction. Reordering the keys means reindexing every p[] below.
				object[] p = m_ControllerMessages.DispatcherClient.GetItemData(item, itemId, new string [] {
					"@@ControllerId", "@@Agent", "@@Team", "@@Originator", "@@Destination", "@@Direction" });

				// Check that the contact is meant for this controller
				if ( m_ControllerMessages.ControllerId.Equals(p[0]) )
				{
					string agentId = p[1] as string;
					// Without an assigned agent no DistributionFound event is raised.
					if (agentId != null)
					{
						string team = p[2] as string;
						string origin = p[3] as string;
						string destination = p[4] as string;
						string direction = p[5] as string;

						// If this is an inbound contact, then show the originator to the agent.
						// For all other cases display the destination.
						string enqueueInfo = ("I".Equals(p[5])) ? origin : destination;

						DistributionFoundArgs args = new DistributionFoundArgs();
						args.AgentId = agentId;
						args.ContactId = itemId;
						args.Info = enqueueInfo;
						args.TeamId = team;
						OnDistributionFound(args);
					}
				}
			}
		}

		private void OnPreprocessACDDequeued(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
		{
			if (item == DispatcherItemTypes.Contact)
			{
				// Indexes of p follow this key order: p[6] is @@Overflowed and p[7] is
				// @@RepresentativeCount.
				object[] p = m_ControllerMessages.DispatcherClient.GetItemData(item, itemId, new string [] {
					"@@ControllerId", "@@Queue", "@@Position", "@@EstimatedWait", "@@SecurePosition", "@@SecureEstimatedWait", "@@Overflowed", "@@RepresentativeCount" });

				// Check that the contact is meant for this controller
				if ( m_ControllerMessages.ControllerId.Equals(p[0]) )
				{
					string queueId = p[1] as string;

					// Position and wait values are expected as text. A non-string value becomes
					// null through "as", then parses to 0.
					string qpos = p[2] as string;
					string ewt = p[3] as string;
					string secure_qpos = p[4] as string;
					string secure_ewt = p[5] as string;

					int pos, sec, secure_pos, secure_sec;
					pos = sec = secure_pos = secure_sec = 0;

					// TryParse leaves 0 when the text is null, empty, non-numeric or outside the
					// int range, so each field falls back to 0 on its own.
					int.TryParse(qpos, out pos);
					int.TryParse(ewt, out sec);
					int.TryParse(secure_qpos, out secure_pos);
					int.TryParse(secure_ewt, out secure_sec);

					bool overflow = false;
					// A non-null value that is not a boxed bool throws on the cast. The exception
					// is swallowed and overflow stays false.
					if (p[6] != null)
					{
						try { overflow = (bool) p[6]; }
						catch {}
					}

					DequeueArgs args = new DequeueArgs();
					args.ContactId = itemId;
					args.QueueId = queueId;
					args.Position = pos;
					args.EWT = sec;
					args.SecurePosition = secure_pos;
					args.SecureEWT = secure_sec;
					args.Overflowed = overflow;
					// Must be a boxed int or null. Null gives 0.
					args.RepresentativeCount = (p[7] == null) ? 0 : (int) p[7];

					// Cleanup
					m_ControllerMessages.DispatcherClient.SetItemData(item, itemId, "@@Overflowed", false);

					OnDequeued(args);
				}
			}
		}

		private void OnPreprocessACDEnqueued(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
		{
			if (item == DispatcherItemTypes.Contact)
			{
				object[] p = m_ControllerMessages.DispatcherClient.GetItemData(item, itemId, new string [] {
					"@@ControllerId", "@@Queue", "@@Position", "@@EstimatedWait", "@@RepresentativeCount", "@@QueueInsertTime"});

				// Check that the contact is meant for this controller
				if ( m_ControllerMessages.ControllerId.Equals(p[0]) )
				{
					string queueId = p[1] as string;

					string qpos = p[2] as string;
					string ewt = p[3] as string;

					int pos, sec;
					pos = sec = 0;

					int.TryParse(qpos, out pos);
					int.TryParse(ewt, out sec);

					// If @@QueueInsertTime is missing or not a DateTime, the local time at event
					// processing is used instead. OnEnqueued converts it to UTC.
					DateTime queueTime = DateTime.Now;
					if (p[5] != null) {
						try { queueTime = (DateTime) p[5]; }
						catch { }
					}

					QueueArgs args = new QueueArgs ();
					args.ContactId = itemId;
					args.QueueId = queueId;
					args.Position = pos;
					args.EWT = sec;
					// Same rule as for dequeue: a boxed int or null, with null giving 0.
					args.RepresentativeCount = (p[4] == null) ? 0 : (int) p[4];
					args.QueueInsertTime = queueTime;

					OnEnqueued(args);
				}
			}
		}

		private void OnPreprocessACDQueuePositionChanged(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
		{
			if (item == DispatcherItemTypes.Contact)
			{
				// p[4] and p[5] are the secure position and wait, and p[6] is the representative
				// count.
				object[] p = m_ControllerMessages.DispatcherClient.GetItemData(item, itemId, new string [] {
					"@@ControllerId", "@@Queue", "@@Position", "@@EstimatedWait", "@@SecurePosition", "@@SecureEstimatedWait", "@@RepresentativeCount"});

				// Check that the contact is meant for this controller
				if ( m_ControllerMessages.ControllerId.Equals(p[0]) )
				{
					string queueId = p[1] as string;

					string qpos = p[2] as string;
					string ewt = p[3] as string;

					string secure_qpos = p[4] as string;
					string secure_ewt = p[5] as string;

					int pos, sec, secure_pos, secure_sec;
					pos = sec = secure_pos = secure_sec = 0;

					int.TryParse(qpos, out pos);
					int.TryParse(ewt, out sec);
					int.TryParse(secure_qpos, out secure_pos);
					int.TryParse(secure_ewt, out secure_sec);

					QueueDetailArgs args = new QueueDetailArgs();
					args.ContactId = itemId;
					args.QueueId = queueId;
					args.Position = pos;
					args.EWT = sec;
					args.SecurePosition = secure_pos;
					args.SecureEWT = secure_sec;
					args.RepresentativeCount = (p[6] == null) ? 0 : (int) p[6];

					OnQueuePositionChanged(args);
				}
			}
		}

		/// <summary>
		/// Handlers run synchronously before the default handling. Cancel is read only after every
		/// subscriber has returned, so the last value written wins.
		/// </summary>
		protected virtual void OnDistributionFound(DistributionFoundArgs args)
		{
			m_ControllerMessages.Monitoring.Log(string.Format("DistributionFound {0} {1} {2} {3}", args.ContactId, args.AgentId, args.TeamId, args.Info), m_ControllerMessages.ControllerName); 

			if (DistributionFound != null)
			{
				DistributionFound (this, args);
			}

			if (!args.Cancel)
			{
				// Only mail and chat contacts get the default agent connection. Every other media
				// type is logged and nothing more.
				switch ( m_ControllerMessages.Contacts.GetMediaType(args.ContactId) ) {
					case ZalriRex.MediaType.Mail:
						// Availability is updated before the connect call for the same agent.
						m_ControllerMessages.Agents.AvailableMail(args.AgentId, false, true, 1);
						m_ControllerMessages.Agents.MailConnected(args.AgentId, args.ContactId);
						break;

					case ZalriRex.MediaType.Chat:
						m_ControllerMessages.Agents.AvailableChat(args.AgentId, false, true, 1);
						m_ControllerMessages.Agents.ChatConnected(args.AgentId, args.ContactId);
						break;
				}
			}
		}

		protected virtual void OnDequeued(DequeueArgs args)
		{
			if (Dequeued != null)
			{
				Dequeued (this, args);
			}

			if (!args.Cancel)
			{
				Dequeue dq = new Dequeue();
				dq.ContactId = args.ContactId;
				dq.QueueId = args.QueueId;
				dq.QueuePosition = args.Position;
				dq.EstimatedWaiting = args.EWT;
				// The secure position and wait are carried as the broadcasted values in the
				// Dequeue stat event.
				dq.BroadcastedQueuePosition = args.SecurePosition;
				dq.BroadcastedEstimatedWaiting = args.SecureEWT;
				dq.RepresentativeCount = args.RepresentativeCount;

				m_ControllerMessages.Monitoring.Log(string.Format("Dequeued {0} {1}", args.ContactId, args.QueueId), m_ControllerMessages.ControllerName); 

				// This broadcast happens only when no handler set Cancel. A cancelled dequeue
				// sends no stat event.
				m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, args.ContactId, "@@StatEvent", dq); // broadcast
			}
		}

		protected virtual void OnEnqueued(QueueArgs args)
		{
			m_ControllerMessages.Monitoring.Log(string.Format("Enqueued {0} {1}", args.ContactId, args.QueueId), m_ControllerMessages.ControllerName); 

			if (Enqueued != null)
			{
				Enqueued (this, args);
			}

			if (!args.Cancel)
			{
				Enqueue enq = new Enqueue();
				enq.ContactId = args.ContactId;
				enq.QueueId = args.QueueId;
				enq.QueuePosition = args.Position;
				enq.EstimatedWaiting = args.EWT;
				enq.RepresentativeCount = args.RepresentativeCount;
				// ToUniversalTime treats a DateTime of Local or Unspecified kind as local time. A
				// Utc value is left unchanged.
				enq.UTCDateTimeOverride = args.QueueInsertTime.ToUniversalTime();

				m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, args.ContactId, "@@StatEvent", enq); // broadcast
			}
		}

		protected virtual void OnQueuePositionChanged(QueueDetailArgs args)
		{
			m_ControllerMessages.Monitoring.Log(string.Format("QueuePositionChanged {0} {1} {2}", args.ContactId, args.QueueId, args.Position), m_ControllerMessages.ControllerName); 

			if (QueuePositionChanged != null)
			{
				QueuePositionChanged (this, args);
			}

			if (!args.Cancel)
			{
				// Secure position and wait are not copied into this stat event. They reach
				// handlers through args only.
				QueuePositionChanged qpc = new QueuePositionChanged();
				qpc.ContactId = args.ContactId;
				qpc.QueueId = args.QueueId;
				qpc.QueuePosition = args.Position;
				qpc.EstimatedWaiting = args.EWT;
				qpc.RepresentativeCount = args.RepresentativeCount;

				m_ControllerMessages.DispatcherClient.TriggerItem(DispatcherItemTypes.Contact, args.ContactId, "@@StatEvent", qpc); // broadcast
			}
		}

		#endregion

	}

}
