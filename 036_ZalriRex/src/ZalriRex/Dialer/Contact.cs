/*
 * Represents one contact being dialed for an activity engine. The Destination getter hands out the
 * cheapest untried destination whose media matches the engine, and records each pick in
 * iterationsTried. EnqueueDial and Dial choose a destination, run the blacklist check, record dial
 * data with the engine, and pass the request to the assigned DialerClient; failures are logged and
 * reported to the caller as null. Dialing times, dialed destinations and end reasons build up on
 * the instance as attempts go on. CompareTo orders contacts by dialing state and dialing start
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalriRex;

namespace ZalriRex.Dialer
{
	/// <summary>
	/// Most members dereference ci, so a contact built with a null ContactInformation can only use
	/// members that do not touch it. DialerClient must be assigned before Cancel, EnqueueDial or
	/// Dial, since each calls it directly.
	/// </summary>
	public class Contact : IComparable<Contact>
	{
		private string dialId;
		private string dialGroup;
		/// <summary>
		/// Only stored and exposed through Qualification; nothing in this class reads it.
		/// </summary>
		private string qualification = null;
		/// <summary>
		/// Copied from ci in the constructor when ci is not null; otherwise it stays null until
		/// someone sets it.
		/// </summary>
		public string Originator = null;
		private string contactListId;
		/// <summary>
		/// Set to Dialing in the constructor through the field, so that first value does not start
		/// progressStart.
		/// </summary>
		private DialingState state;
		private ContactInformation ci;
		private DialerEngine.DialerClient contactDialer;
		private MediaType media;
		/// <summary>
		/// role and type hold the Role and Type of the last destination picked by the Destination
		/// getter. They keep their previous values when a call finds nothing.
		/// </summary>
		private ContactDestinationRole role;
		private ContactDestinationType type;
		private bool cancelled = false;
		private string queueId;
		private ActivityEngine engine;
		/// <summary>
		/// Indices of destinations already handed out by the Destination getter. A -1 is added when
		/// a call finds no eligible destination, and that entry also counts toward HasDestination.
		/// </summary>
		private List<int> iterationsTried = new List<int>();
		/// <summary>
		/// Stored and exposed only; no logic in this class changes it.
		/// </summary>
		private int congestionCount = 0;
		private bool searchMode = false;
		private List<string> destinationsDialed = new List<string>();
		private string id;
		private List<DialDisconnectionReason> destinationEndReasons = new List<DialDisconnectionReason>();
		/// <summary>
		/// Stays MaxValue until EnqueueDial or Dial stamps the current time at the start of an
		/// attempt.
		/// </summary>
		internal DateTime dialingStart = DateTime.MaxValue;
		/// <summary>
		/// Stays MaxValue until the State setter runs for the first time, and is never moved after
		/// that.
		/// </summary>
		private DateTime progressStart = DateTime.MaxValue;
		private string lockId;
		/// <summary>
		/// Passed unchanged to DialerClient.Dial on every Dial path.
		/// </summary>
		private float abandonProximity = 0;

		public float AbandonProximity { get { return abandonProximity; } set { abandonProximity = value; } }

		public bool SearchMode
		{
			get { return searchMode; }
			set { searchMode = value; }
		}
		public string DialId 
		{
			get { return dialId; }
			set { dialId = value; }
		}
		public string DialGroup
		{
			get { return dialGroup; }
			set { dialGroup = value; }
		}

		/// <summary>
		/// Holds whatever lockId the last Dial call received, even if that call then failed.
		/// EnqueueDial never changes it.
		/// </summary>
		public string LockId
		{
			get { return lockId; }
		}

		public string ContactListId
		{
			get { return contactListId; }
			set { contactListId = value; }
		}

		public string ActivityId
		{
			get { return id; }
		}

		public bool ContactReasonIsCallback
		{
			get { return ci.IsCallback; }
		}

		public Contact(ActivityEngine engine, ContactInformation ci, string contactListId)
		{
			this.engine = engine;
			this.contactListId = contactListId;
			this.ci = ci;
			state = DialingState.Dialing;
			media = engine.Media;
			queueId = engine.QueueId;
			id = engine.Id;
			if (ci != null)
				Originator = ci.Originator;
		}

		public DialingState State
		{
			get { return state; }
			// Any assignment, even to the same state, starts progressStart if it has not been set
			// yet. Later assignments leave it alone.
			set { state = value; if (progressStart == DateTime.MaxValue) { progressStart = DateTime.Now; } }
		}

		public string Destination
		{
			// Reading this property consumes a destination, so every read moves the contact on to
			// another attempt. A destination qualifies if its index is untried, its media equals
			// the engine's media and its text is not empty. Among those, the lowest Cost wins, and
			// the strict comparison keeps the earliest index on a tie. Example: voice media with
			// index 0 cost 5, index 1 cost 3 and index 2 cost 1 by email. The first read returns
			// index 1, the second returns index 0, and the third adds -1 and returns null.
			get
			{
				ContactDestination currentDestination;
				ContactDestination targetDestination = null;
				int targetCost = int.MaxValue;
				string targetDestination2 = null;
				int num2 = -1;
				for (int num = 0; num < ci.DestinationsCount; num++)
				{
					if (!iterationsTried.Contains(num))
					{
						currentDestination = ci.GetDestination(num);
						if (targetCost > currentDestination.Cost && currentDestination.Media == media && !string.IsNullOrEmpty(currentDestination.Destination))
						{
							targetCost = currentDestination.Cost;
							targetDestination2 = currentDestination.Destination;
							targetDestination = currentDestination;
							num2 = num;
						}
					}
				}
				// Runs even when nothing matched, so num2 may be -1 here.
				iterationsTried.Add(num2);
				if (targetDestination != null)
				{
					role = targetDestination.Role;
					type = targetDestination.Type;
				}
				return targetDestination2;
			}
		}

		public ContactDestinationRole Role { get { return role; } }
		public ContactDestinationType Type { get { return type; } }

		public Admin.FieldMeanings DestinationMeaning 
		{
			// Maps the role and type of the last picked destination to a field meaning for
			// blacklist checks. Remote numbers map to DestinationNumber, email maps to the email
			// fields, and every other combination falls back to DestinationOutboundNumber.
			get
			{
				switch (role)
				{
					case ContactDestinationRole.RemoteParty:
						switch (type)
						{
							case ContactDestinationType.Number:
								return Admin.FieldMeanings.DestinationNumber;
							case ContactDestinationType.Email:
								return Admin.FieldMeanings.DestinationEmailAddress;
							case ContactDestinationType.Unknown:
								return Admin.FieldMeanings.DestinationNumber;
						}
						break;
					case ContactDestinationRole.LocalParty:
						switch (type)
						{
							case ContactDestinationType.Number:
								return Admin.FieldMeanings.DestinationOutboundNumber;
							case ContactDestinationType.Email:
								return Admin.FieldMeanings.DestinationEmailSource;
							case ContactDestinationType.Unknown:
								return Admin.FieldMeanings.DestinationOutboundNumber;
						}
						break;
					case ContactDestinationRole.Unknown:
						switch (type)
						{
							case ContactDestinationType.Number:
								return Admin.FieldMeanings.DestinationOutboundNumber;
							case ContactDestinationType.Email:
								return Admin.FieldMeanings.DestinationEmailSource;
							case ContactDestinationType.Unknown:
								return Admin.FieldMeanings.DestinationOutboundNumber;
						}
						break;
				}
				return Admin.FieldMeanings.DestinationOutboundNumber;
			}
		}

		public bool HasDestination
		{
			// Compares how many picks were recorded, including -1 misses, against the count of
			// valid destinations for this media. The result is true while the two counts differ.
			// Example: with 2 valid destinations, it turns false after two picks.
			get { return iterationsTried.Count != ci.ValidDestinationsCount(media); }
		}

		public string NoDestinationReason
		{
			// Text for log messages when no destination is available, built from the same two
			// counts that HasDestination compares.
			get { return $"EnqueueContact() Count: {iterationsTried.Count} Destinations: {ci.ValidDestinationsCount(media)} Media: {media}"; }
		}

		public int CongestionCount
		{
			get
			{
				return congestionCount;
			}
			set
			{
				congestionCount = value;
			}
		}

		public void AddDialedDestination(string str)
		{
			destinationsDialed.Add(str);
		}

		public string Description
		{
			get { return ci.Description; }
		}

		public DialerEngine.DialerClient DialerClient
		{
			get { return contactDialer; }
			set { contactDialer = value; }
		}

		public string[] DestinationsDialed
		{
			// Both arrays are copies, so callers cannot change the recorded lists through them.
			get { return destinationsDialed.ToArray(); }
		}

		public DialDisconnectionReason[] DestinationEndReasons
		{
			get { return destinationEndReasons.ToArray(); }
		}

		public string ContactId
		{
			get { return ci.ContactId; }
		}

		public int ExpectedProfit
		{
			get { return ci.ExpectedProfit; }
		}

		public ContactInformation ContactInformation
		{
			get { return ci; }
		}

		public MediaType Media { get { return media; } }

		public DateTime DialingStart { get { return dialingStart; } }
		public DateTime ProgressStart { get { return progressStart; } }
		public int DialingDuration
		{
			get
			{
				// Whole seconds since the current attempt started. This is meaningful only after
				// EnqueueDial or Dial has set dialingStart.
				return (int)DateTime.Now.Subtract(dialingStart).TotalSeconds;
			}
		}

		public bool Cancelled { get { return cancelled; } }

		public string Qualification
		{
			get { return qualification; }
			set { qualification = value; }
		}

		public void ResetDestinations() // will cause things to restart
		{
			// Clearing the list makes every destination eligible again for the Destination getter
			// and resets the HasDestination count.
			iterationsTried.Clear();
		}
		public void ResetLastDestination() // will cause things to go back to last try
		{
			// Removes the most recent pick, which may be a -1 miss, so that index can be handed
			// out again. An empty list is left as it is.
			if (iterationsTried.Count > 0)
				iterationsTried.RemoveAt(iterationsTried.Count - 1);
		}

		public void Cancel()
		{
			// Only the first call notifies the dialer, using the current dialId. Later calls do
			// nothing.
			if (!cancelled)
			{
				cancelled = true;
				contactDialer.CancelDialing(dialId);
			}
		}

		public string Dial (bool ghost)
		{
			// Dials with no lock and a freshly generated dial id.
			return Dial(ghost, null, null);
		}

		internal string ConvertToForIndexing (string number)
		{
			return ConvertToForIndexing(number, true);
		}

		internal string ConvertToForIndexing(string number, bool campaignToLocation)
		{
			// Conversion is tried only when the admin is V2. Any failure while looking up the
			// activity, campaign, location or number formats is swallowed, and the number is
			// returned unchanged.
			if (Admin.AdminAccess.IsV2)
			{
				try
				{
					var dd = engine.m_engine.Admin.GetActivity(id);
					var c = engine.m_engine.Admin.GetCampaign(dd.CampaignId);
					var ad = engine.m_engine.Admin.GetNumberFormat(c.NumberFormat);
					var l = engine.m_engine.Admin.GetLocation(engine.LocationId);
					var ld = engine.m_engine.Admin.GetNumberFormat(l.NumberFormat);

					// When campaignToLocation is true, converts from the campaign's number format to the
					// location's format; otherwise the direction is reversed. If conversion is not
					// possible in that direction, the input is returned as is.
					if (campaignToLocation)
					{
						if (ad.Engine.CanConvertTo(ld.Engine))
							return ad.Engine.ConvertTo(number, ld.Engine);
					}
					else
					{
						if (ld.Engine.CanConvertTo(ad.Engine))
							return ld.Engine.ConvertTo(number, ad.Engine);
					}
				}
				catch
				{

				}
			}
			return number;
		}

		public string EnqueueDial()
		{
			// Queues a dial with the dialer instead of dialing at once. The blacklist check uses
			// OutboundPredictive mode. The method returns the new dialId on success, or null when
			// the destination is blacklisted, when no destination is left, or when an exception
			// occurs.
			try
			{
				dialingStart = DateTime.Now; 
				// A new id is made on every call; the "N" format gives 32 hex digits with no
				// hyphens.
				dialId = Guid.NewGuid().ToString("N");
				string destination = null;
				bool safe = false;

				// Without a fixed TargetDestination, the next destination comes from the
				// Destination getter, which also sets Role and Type for AddDialData and
				// DestinationMeaning.
				if (ci.TargetDestination == null)
				{
					// The short-circuit means Destination is read, and an index consumed, only
					// while HasDestination is true.
					if (HasDestination && !string.IsNullOrEmpty(destination = Destination))
					{
						// safe is true when the contact provider already verifies the blacklist or
						// when the check passed here. It stays false when the engine cannot check
						// at all.
						if (engine.ContactProviderVerifiesBlackList)
						{
							safe = true;
						}
						else
						{
							if (engine.IsAbleToCheckBlackList)
							{
								if (engine.CheckBlackList(destination, DestinationMeaning, Admin.DialingMode.OutboundPredictive, ci.MeaningfulFields) > 0)
								{
									engine.Monitoring.Log(string.Format("Skipping ContactId: {0} LockId: {1} BlackListed Destination: {2}", ci.ContactId, lockId, destination), "Contact");
									// A blacklisted destination ends this attempt, and the engine
									// is told not to retry this contact as Unable_To_Dial.
									engine.SuggestDoNotRetry(ci.ContactListId, ci.ContactId, null, ContactState.Unable_To_Dial, null, false);
									return null;
								}
								safe = true;
							}
						}

						engine.Monitoring.Log(string.Format("---- Contact EnqueueDial Destination: {0} DialId: {1} ContactId: {2} Media: {3} QueueId: {4} TargetHandler: {5} Reason: {6} LockId: [{7}]",
							destination, dialId, ci.ContactId, media, queueId, ci.TargetHandler, ci.Description, lockId), "Contact", ApplicationServer.Diagnostics.MonitoringLevel.Debug);
						engine.AddDialData(this.dialId, ci.ContactId, contactListId, Role, Type);
						destinationsDialed.Add(destination);                        
						// The int argument is 1 without a TargetHandler and 2 with one.
						contactDialer.EnqueueDial(dialId, ci.CustomerId, ci.ContactId, id, destination, media, queueId, ci.TargetHandler, ci.Description,
						  string.IsNullOrEmpty(ci.TargetHandler) ? 1 : 2, 
						  ci.ImportTag, ci.ImportSequence, ci.UUI, ci.Originator, ci.CarrierId, ci.LocationId,  safe, dialGroup);
					}
					else
					{
						engine.Monitoring.Log(string.Format("==== Contact EnqueueDial Destination: {0} DialId: {1} ContactId: {2} Media: {3} QueueId: {4} TargetHandler: {5} Reason: {6} Lock: {7}",
												 destination, dialId, ci.ContactId, media, queueId, ci.TargetHandler, ci.Description, lockId), "Contact", ApplicationServer.Diagnostics.MonitoringLevel.Debug);
						// Even with no destination left, dial data is recorded and the request is
						// still passed on with the null or empty destination. The caller receives
						// null in this case.
						engine.AddDialData(this.dialId, ci.ContactId, contactListId, Role, Type);

						contactDialer.EnqueueDial(this.dialId, ci.CustomerId, ci.ContactId, id, destination, media, queueId, ci.TargetHandler, ci.Description,
							string.IsNullOrEmpty(ci.TargetHandler) ? 1 : 2, 
							ci.ImportTag, ci.ImportSequence, ci.UUI, ci.Originator, ci.CarrierId, ci.LocationId, safe, dialGroup);

						return null;
					}
				}
				else
				{
					
					// A fixed TargetDestination is used directly without touching iterationsTried.
					// DestinationMeaning then reflects whatever role and type were last picked,
					// and dial data is recorded with Unknown role and type.
					if (engine.ContactProviderVerifiesBlackList)
					{
						safe = true;
					}
					else
					{
						if (engine.IsAbleToCheckBlackList)
						{
							if (engine.CheckBlackList(ci.TargetDestination.Destination, DestinationMeaning, Admin.DialingMode.OutboundPredictive, ci.MeaningfulFields) > 0)
							{
								engine.Monitoring.Log(string.Format("Skipping ContactId: {0} LockId: {1} BlackListed Destination: {2}", ci.ContactId, lockId, ci.TargetDestination.Destination), "Contact");
								engine.SuggestDoNotRetry(ci.ContactListId, ci.ContactId, null, ContactState.Unable_To_Dial, null, false);
								return null;
							}
							safe = true;
						}
					}

					engine.Monitoring.Log(string.Format("==== Contact EnqueueDial Destination (safe): {0} DialId: {1} ContactId: {2} Media: {3} QueueId: {4} TargetHandler: {5} Reason: {6} Lock: {7}",
												 ci.TargetDestination.Destination, dialId, ci.ContactId, media, queueId, ci.TargetHandler, ci.Description, lockId), "Contact", ApplicationServer.Diagnostics.MonitoringLevel.Debug);
					engine.AddDialData(this.dialId, ci.ContactId, contactListId, ContactDestinationRole.Unknown, ContactDestinationType.Unknown);

					destinationsDialed.Add(ci.TargetDestination.Destination);
					contactDialer.EnqueueDial(this.dialId, ci.CustomerId, ci.ContactId, id, ci.TargetDestination.Destination, media, queueId, ci.TargetHandler, ci.Description,
						string.IsNullOrEmpty(ci.TargetHandler) ? 1 : 2,
						ci.ImportTag, ci.ImportSequence, ci.UUI, ci.Originator, ci.CarrierId, ci.LocationId, safe, dialGroup);
				}
				return dialId;
			}
			catch (Exception x)
			{
				// Any exception from the engine or dialer is logged and turned into a null result.
				engine.Monitoring.Log(x, "Contact");
				return null;
			}
		}

		/* this is for *BACK* compatibility: given we might want to dial a client! */
		public string Dial(bool ghost, string lockId, string dialId)
		{

			try
			{
				// Stamps the attempt start, then reuses the caller's dialId or makes a new one.
				// lockId is stored before any check, so it is kept even when this attempt fails.
				dialingStart = DateTime.Now;
				this.dialId = dialId ?? Guid.NewGuid().ToString("N");// with possibly more guarantees... for now this is ok.
				this.lockId = lockId;
				string destination = null;
				bool safe = false;
				// Callbacks may use a fixed TargetDestination and route agent info to the
				// TargetHandler. Other contacts always pick through Destination and dial with a
				// null handler and 0.
				if (ci.IsCallback) // only one destination -- custom contact supercedes if so
				{
					if (ci.TargetDestination == null)// note: from here on variable destination is kept up-to-date with regard to tried destinations
					{
						// Because && binds tighter than ||, a ghost dial goes ahead even when no
						// destination is left. In that case destination stays null and is still
						// passed to the blacklist check and the dialer.
						if ((HasDestination && !string.IsNullOrEmpty(destination = Destination) || ghost)) 
						{
							if (engine.ContactProviderVerifiesBlackList)
							{
								safe = true;
							}
							else
							{
								if (engine.IsAbleToCheckBlackList)
								{
									// Mode for the blacklist check: ghost uses
									// BehindSafeOutboundProgressive, no lockId uses
									// OutboundProgressive, and a lockId uses Preview.
									if (engine.CheckBlackList(destination, DestinationMeaning, ghost ? Admin.DialingMode.BehindSafeOutboundProgressive : string.IsNullOrEmpty(lockId) ? Admin.DialingMode.OutboundProgressive : Admin.DialingMode.Preview, ci.MeaningfulFields) > 0)
									{
										engine.Monitoring.Log(string.Format("Skipping ContactId: {0} LockId: {1} BlackListed Destination: {2}", ci.ContactId, lockId, destination), "Contact");
										engine.SuggestDoNotRetry(ci.ContactListId, ci.ContactId, null, ContactState.Unable_To_Dial, null, false);										
										return null;
									}
									safe = true;
								}
							}
							

							try
							{
								// Without a TargetHandler, agent info goes to every agent in the
								// dialing group with the flag false. With a TargetHandler, it goes
								// only to that handler with the flag true.
								if (string.IsNullOrEmpty(ci.TargetHandler))
								{
									contactDialer.DispatchAgentInfo(dialingStart, destination, ci.CustomerId, ci.Description, id, engine.m_engine.GetAgentsInDialingGroup(dialGroup), false);
								}
								else
								{
									contactDialer.DispatchAgentInfo(dialingStart, destination, ci.CustomerId, ci.Description, id, new[] {  ci.TargetHandler }, true);
								}
							}
							catch (Exception x)
							{
								engine.Monitoring.Log(x, "Contact");
							}

							engine.Monitoring.Log(string.Format("---- Contact Dial Destination: {0} DialId: {1} ContactId: {2} Media: {3} QueueId: {4} TargetHandler: {5} Reason: {6} LockId: [{7}]",
													 destination, this.dialId, ci.ContactId, media, queueId, ci.TargetHandler, ci.Description, lockId), "Contact", ApplicationServer.Diagnostics.MonitoringLevel.Debug);
							engine.AddDialData(this.dialId, ci.ContactId, contactListId, Role, Type);
							destinationsDialed.Add(destination);
							contactDialer.Dial(this.dialId, ci.CustomerId, ci.ContactId, lockId, id, destination, media, queueId, ci.TargetHandler, ci.Description, ghost, 
								string.IsNullOrEmpty(ci.TargetHandler) ? 1 : 2, 
								ci.ImportTag, ci.ImportSequence, ci.UUI, ci.Originator, ci.CarrierId, ci.LocationId, safe, dialGroup, ci.Voicemail, ci.VoicemailResource, AbandonProximity);
						}
						else
						{
							engine.Monitoring.Log(string.Format("ContactId: {0} Lockid: {1} {2}", ci.ContactId, lockId, NoDestinationReason), "Contact");
							return null;
						}
					}
					else
					{
						// The fixed TargetDestination is checked and dialed as given, and dial
						// data uses Unknown role and type.
						if (engine.ContactProviderVerifiesBlackList)
						{
							safe = true;
						}
						else
						{
							if (engine.IsAbleToCheckBlackList)
							{
								if (engine.CheckBlackList(ci.TargetDestination.Destination, DestinationMeaning, ghost ? Admin.DialingMode.BehindSafeOutboundProgressive : string.IsNullOrEmpty(lockId) ? Admin.DialingMode.OutboundProgressive : Admin.DialingMode.Preview, ci.MeaningfulFields) > 0)
								{
									engine.Monitoring.Log(string.Format("Skipping ContactId: {0} LockId: {1} BlackListed Destination: {2}", ci.ContactId, lockId, ci.TargetDestination.Destination), "Contact");
									engine.SuggestDoNotRetry(ci.ContactListId, ci.ContactId, null, ContactState.Unable_To_Dial, null, false);
									return null;
								}
								safe = true;
							}
						}

						try
						{
							if (string.IsNullOrEmpty(ci.TargetHandler))
							{
								contactDialer.DispatchAgentInfo(dialingStart, ci.TargetDestination.Destination, ci.CustomerId, ci.Description, id, engine.m_engine.GetAgentsInDialingGroup(dialGroup), false);
							}
							else
							{
								contactDialer.DispatchAgentInfo(dialingStart, ci.TargetDestination.Destination, ci.CustomerId, ci.Description, id, new[] { ci.TargetHandler }, true);
							}
						}
						catch (Exception x)
						{
							engine.Monitoring.Log(x, "Contact");
						}

						engine.Monitoring.Log(string.Format("==== Contact Dial Destination (safe): {0} DialId: {1} ContactId: {2} Media: {3} QueueId: {4} TargetHandler: {5} Reason: {6} Lock: {7}",
												 ci.TargetDestination.Destination, this.dialId, ci.ContactId, media, queueId, ci.TargetHandler, ci.Description, lockId), "Contact", ApplicationServer.Diagnostics.MonitoringLevel.Debug);
						engine.AddDialData(this.dialId, ci.ContactId, contactListId, ContactDestinationRole.Unknown, ContactDestinationType.Unknown);
						destinationsDialed.Add(ci.TargetDestination.Destination);
						contactDialer.Dial(this.dialId, ci.CustomerId, ci.ContactId, lockId, id, ci.TargetDestination.Destination, media, queueId, ci.TargetHandler, ci.Description, ghost, 
							string.IsNullOrEmpty(ci.TargetHandler) ? 1 : 2, 
							ci.ImportTag, ci.ImportSequence, ci.UUI, ci.Originator, ci.CarrierId, ci.LocationId, safe, dialGroup, ci.Voicemail, ci.VoicemailResource, AbandonProximity);
					}
				}
				else
				{					
					// The same ghost rule applies here. When no destination was found, the
					// blacklist check is skipped and safe stays false.
					if ((HasDestination && !string.IsNullOrEmpty(destination = Destination) || ghost))
					{
						if (!string.IsNullOrEmpty(destination))
						{
							if (engine.ContactProviderVerifiesBlackList)
							{
								safe = true;
							}
							else
							{
								if (engine.IsAbleToCheckBlackList)
								{
									if (engine.CheckBlackList(destination, DestinationMeaning, ghost ? Admin.DialingMode.BehindSafeOutboundProgressive : string.IsNullOrEmpty(lockId) ? Admin.DialingMode.OutboundProgressive : Admin.DialingMode.Preview, ci.MeaningfulFields) > 0)
									{
										engine.Monitoring.Log(string.Format("Skipping ContactId: {0} DialId: {1} BlackListed Destination: {2}", ci.ContactId, this.dialId, destination), "Contact");
										engine.SuggestDoNotRetry(ci.ContactListId, ci.ContactId, null, ContactState.Unable_To_Dial, null, false);
										return null;
									}
									safe = true;
								}
							}
						}

						try
						{
							// Agent info always goes to the whole dialing group here, since these
							// contacts carry no target handler.
							contactDialer.DispatchAgentInfo(dialingStart, destination, ci.CustomerId, ci.Description, id, engine.m_engine.GetAgentsInDialingGroup(dialGroup), false);
						}
						catch (Exception x)
						{
							engine.Monitoring.Log(x, "Contact");
						}

						engine.Monitoring.Log(string.Format("---- Contact Dial Destination: {0} DialId: {1} ContactId: {2} Media: {3} QueueId: {4} Reason: {5} Lock: {6}", 
															  destination, this.dialId, ci.ContactId, media, queueId, ci.Description, lockId), "Contact", ApplicationServer.Diagnostics.MonitoringLevel.Debug);
						engine.AddDialData(this.dialId, ci.ContactId, contactListId, Role, Type);
						destinationsDialed.Add(destination);
						// Non-callback dials pass a null handler and 0 where the callback paths
						// pass 1 or 2.
						contactDialer.Dial(this.dialId, ci.CustomerId, ci.ContactId, lockId, id, destination, media, queueId, null, ci.Description, ghost, 0, ci.ImportTag, ci.ImportSequence, ci.UUI, ci.Originator,
							ci.CarrierId, ci.LocationId, safe, dialGroup, ci.Voicemail, ci.VoicemailResource, AbandonProximity);
					}
					else
					{
						// Logs the counts from NoDestinationReason and returns null without
						// contacting the dialer.
						engine.Monitoring.Log(string.Format("ContactId: {0} Lockid: {1} {2}", ci.ContactId, lockId, NoDestinationReason), "Contact");
						return null;
					}
				}
				return this.dialId;
			}
			catch (Exception x)
			{
				engine.Monitoring.Log(x, "Contact");
				return null;
			}

			
		}

		public void DialResult(DialDisconnectionReason endReason)
		{
			// Appended in call order, and exposed as a copy through DestinationEndReasons.
			destinationEndReasons.Add(endReason);
		}

		/// <summary>
		/// A contact counts as active when its state is Dialing or Progress. A null other sorts
		/// first, and the same instance compares equal.
		/// </summary>
		public int CompareTo(Contact other)
		{

			if (other == null)
			{
				return 1;
			}

			if (other == this)
			{
				return 0;
			}

			if (other.State == DialingState.Dialing || other.State == DialingState.Progress) // we're kinda dialing/dialed as it is
			{
				if (State == DialingState.Dialing || State == DialingState.Progress)// everybody in the same boat
				{
					// When both are active, the result is other's start minus this start in
					// milliseconds, clamped to the int range. Example: if this started 250 ms
					// before other, the result is 250. If this was never dialed, its MaxValue
					// start gives a large negative difference that clamps to int.MinValue.
					double ms = (other.DialingStart - DialingStart).TotalMilliseconds;
					int result = (int) Math.Max(int.MinValue, Math.Min(int.MaxValue, ms));
					return result;
				}else
				{
					// This contact is not active but other is, so -1 places this one earlier in an
					// ascending sort.
					return -1; // make retry behind dialed
				}
			}
			else
			{
				if (State == DialingState.Dialing || State == DialingState.Progress) // retry
				{
					// This contact is active but other is not, so 1 places this one later.
					return 1;
				}
				else
				{
					// Two inactive contacts compare equal no matter when they started.
					return 0;
				}
			}
		}

	}
}
