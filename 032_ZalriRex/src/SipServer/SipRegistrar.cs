/*
 * Keeps SIP registrations per address of record, processes REGISTER requests against them and
 * expires stale bindings in the background. ProcessRegistrationRequest clones the stored
 * registration under a short lock and applies the Contact headers to the copy. It then asks the
 * CTI controllers whether the registration is allowed and commits it under a second lock, keeping
 * m_Registrations, the flat sorted m_Bindings list and the GRUU cache in step and raising added,
 * updated or removed events. A static thread started by the static constructor calls
 * VerifyExpiration on the registered instances about once a second.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using ZalriRex.Tools.Threading;
using ZalriRex.ApplicationServer;
using System.Xml.Serialization;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.SipServer
{
	/// <summary>
	/// Enumerating, indexing or counting the registrar works on the stored SipRegistration values
	/// in the key order of the sorted list.
	/// </summary>
	public class SipRegistrar : IRegistrationHandler, IEnumerable
	{
		/// <summary>
		/// Shared by all instances; created and started in the static constructor, it runs Verify.
		/// </summary>
		private static ControlledThread m_VerifierThread;
		/// <summary>
		/// Each constructed registrar adds itself here so the verifier thread can sweep it; access
		/// is guarded by locking the list itself.
		/// </summary>
		private static List<SipRegistrar> m_Registrars;

		/// <summary>
		/// Registrations keyed by the canonical form of the To URI; both the commit step and
		/// VerifyExpiration delete an entry once its binding count drops to zero, and the commit
		/// step stores only registrations that have bindings.
		/// </summary>
		private SortedList<string, SipRegistration> m_Registrations = new SortedList<string, SipRegistration>();
		/// <summary>
		/// Bindings of all registrations of this registrar in one list, resorted with
		/// SipRegistrationBindingComparer after each commit so that VerifyExpiration only has to
		/// inspect its head.
		/// </summary>
		private List<SipRegistrationBinding> m_Bindings = new List<SipRegistrationBinding>();

		private UACore m_Core;

		/// <summary>
		/// GRUU data cached by GruuData.Key, that is the address of record followed directly by the
		/// instance id; written when a 200 response publishes GRUU parameters.
		/// </summary>
		private SortedList<string, GruuData> m_GruusByKeys = new SortedList<string, GruuData>();

		#region GruuData

		/// <summary>
		/// Holds the GRUU state for one address of record and instance: a public GRUU built from
		/// both, and a growing list of temporary GRUUs of which the last is the one published.
		/// </summary>
		public class GruuData : ICloneable
		{
			private string m_Contact;
			private string m_LastCallId;
			private string m_PublicGruu;
			private List<string> m_TempGruu = new List<string>();
			private string m_InstanceId;
			private string m_AddressOfRecord;

			public GruuData(string addressOfRecord, string instanceId, string lastCallId, string contactUri)
			{
				m_AddressOfRecord = addressOfRecord;
				m_InstanceId = instanceId;
				m_LastCallId = lastCallId;
				m_Contact = contactUri;
			}

			public string PublicGruu
			{
				get { return m_PublicGruu; }
			}

			public List<string> TempGruu
			{
				get { return m_TempGruu; }
			}

			public string Contact
			{
				get { return m_Contact; }
			}

			public string LastCallId
			{
				get { return m_LastCallId; }
			}

			public string InstanceId
			{
				get { return m_InstanceId; }
			}

			public string AddressOfRecord
			{
				get { return m_AddressOfRecord; }
			}

			/// <summary>
			/// Plain concatenation with no separator; for example "sip:a@x" and "u1" give
			/// "sip:a@xu1", the same key that GetGruuDataCopy and InvalidateTempGruu build.
			/// </summary>
			public string Key
			{
				get { return m_AddressOfRecord + m_InstanceId; }
			}

			/// <summary>
			/// For example address "sip:a@x" with instance "u1" gives "sip:a@x;gr=u1".
			/// </summary>
			public void GeneratePublicGruu()
			{
				m_PublicGruu = m_AddressOfRecord + ";gr=" + m_InstanceId;
			}

			/// <summary>
			/// Appends 32 hex digits from a new Guid plus a fixed suffix; earlier entries stay in
			/// the list.
			/// </summary>
			public void GenerateTempGruu()
			{
                m_TempGruu.Add(Guid.NewGuid().ToString("N") + "192.168.10.69");
			}

			/// <summary>
			/// The temp list is copied into a new list, so changes made to the clone during request
			/// processing reach the cache only when the clone is stored back.
			/// </summary>
			public object Clone()
			{
				GruuData data = new GruuData(m_AddressOfRecord, m_InstanceId, m_LastCallId, m_Contact);
				data.m_PublicGruu = m_PublicGruu;
				data.m_TempGruu = new List<string>();
				for (int i = 0; i < m_TempGruu.Count; i++)
				{
					data.m_TempGruu.Add(m_TempGruu[i]);
				}

				return data;
			}
		}

		#endregion

		/// <summary>
		/// The static constructor has already created m_Registrars before any instance constructor
		/// runs, so the list exists for this Add.
		/// </summary>
		public SipRegistrar(UACore core)
		{
			m_Core = core;

            UACore.Lock(m_Registrars, "E07B8D7C-558D-418C-9B13-E468633C262B", "ZalriRex.SipServer.SipRegistrar.m_Registrars");
            try
			{
				m_Registrars.Add(this);
			}
			finally
			{
                UACore.Unlock(m_Registrars, "E07B8D7C-558D-418C-9B13-E468633C262B");
            }
        }

		/// <summary>
		/// Runs once for the type, before the first instance is built, so one verifier thread
		/// serves every registrar.
		/// </summary>
		static SipRegistrar()
		{
			m_Registrars = new List<SipRegistrar>();
			m_VerifierThread = new ControlledThread(new ControlledThreadStart(Verify), "Registrar expiration verifier");
			m_VerifierThread.Start();
		}

		/// <summary>
		/// Builds an outgoing REGISTER toward uri: the method parameter defaults to REGISTER, and
		/// the channel comes from GetBestChannel with a flag that is true when the transport is
		/// unset or "udp" in any letter case.
		/// </summary>
		public static SipRequest GetRegistrationRequest(SipURI uri, SipServerSettings serverSettings, UACore core)
		{
			if (string.IsNullOrEmpty(uri.Parameters.Method))
				uri.Parameters.Method = SipRequest.Method.REGISTER.ToString();

            //Dinamically assign originator according IP rotation criteria
            var myRequest = SipRequest.FromUri(uri, serverSettings, core.GetBestChannel(uri, (uri.Parameters.Transport == null || uri.Parameters.Transport.Equals("udp", StringComparison.OrdinalIgnoreCase))), core.DefaultOriginator);

            // From gets the target host and port, To is then built from that same From URI, and
            // the first Contact's host is replaced by FredOutgoingHostName from the server
            // settings.
            myRequest.SipHeaders.From.Uri.Host = uri.Host;
			myRequest.SipHeaders.From.Uri.Port = uri.Port;
			myRequest.SipHeaders.To = new ToHeader(myRequest.SipHeaders.From.Uri);
			myRequest.SipHeaders.Contact[0].Uri.Host = serverSettings.FredOutgoingHostName;
			return myRequest;
		}

		/// <summary>
		/// Body of the verifier thread; it keeps looping while owner.Wait(1000) returns true, so a
		/// sweep happens at most once per second.
		/// </summary>
		private static void Verify(ControlledThread owner)
		{
			while (owner.Wait(1000))
			{
				// An exception in a sweep ends that pass, skipping the remaining registrars until
				// the next tick, and is dropped so the thread keeps running.
				try
				{
                    UACore.Lock(m_Registrars, "96E35C55-AC85-4F84-9117-317145773EF1", "ZalriRex.SipServer.SipRegistrar.m_Registrars");
                    try
					{
						for (int i = 0; i < m_Registrars.Count; i++)
							m_Registrars[i].VerifyExpiration();
					}
					finally
					{
                        UACore.Unlock(m_Registrars, "96E35C55-AC85-4F84-9117-317145773EF1");
                    }

                }
				catch { }

			}
		}

		/// <summary>
		/// Returns 400 for a bad "*" Contact, 423 for a too-short expiration, 403 for a circular
		/// GRUU contact, and 500 for a non-newer Call-ID/CSeq or a refused registration; otherwise
		/// it returns 200 listing the stored bindings with their expirations.
		/// </summary>
		public SipResponse ProcessRegistrationRequest(SipRequest request)
		{
            SortedList<string, GruuData> currentGruuData = new SortedList<string, GruuData>();
            SipResponse response = null;

			// check domain validity
			if (!m_Core.Settings.IsValidDomain(request.RequestLine.URI.Host))
			{
			}

			// get a copy of the registration if it exists
			// so that we can perform the updates and then 
			// lock only the items that are necessary, 
			// and for a short time
			string addressOfRecord = request.SipHeaders.To.Uri.CanonicalForm;
			// Starts as an empty registration so a first REGISTER for this address builds a new
			// one; it is replaced by a clone when one is already stored.
			SipRegistration currentRegistration = new SipRegistration(addressOfRecord);

            // Only the lookup and clone happen under this lock; all Contact processing below works
            // on the private copy.
            UACore.Lock(m_Registrations, "14BDCE65-C027-4E59-B703-431EA19E414F", "ZalriRex.SipServer.SipRegistrar.m_Registrations");
            try
			{
				// we got into lock after another processing thread has already verified, updated, and released the registration
				// so less work to do for us
				if (m_Registrations.ContainsKey(addressOfRecord))
					currentRegistration = m_Registrations[addressOfRecord].Clone() as SipRegistration;
			}
			finally
			{
                UACore.Unlock(m_Registrations, "14BDCE65-C027-4E59-B703-431EA19E414F");
            }

            // A REGISTER without Contact changes no binding; the 200 still lists the stored
            // bindings.
            if ((request.SipHeaders.Contact != null) && (request.SipHeaders.Contact.Count > 0))
			{
				for (int i = 0; i < request.SipHeaders.Contact.Count; i++)
				{
					// A "*" contact asks to drop all bindings. The check below returns 400 when
					// the Expires header is not 0, or when this is the only Contact and it carries
					// a nonzero expires parameter; "Contact: *" with "Expires: 0" passes, while
					// "Expires: 3600" is rejected.
					if (request.SipHeaders.Contact[i].IsStar)
					{
						// report error if star not only and no expires header exists or != 0
						if ((!(string.IsNullOrEmpty(request.SipHeaders.Contact[i].Parameters.Expires) || int.Parse(request.SipHeaders.Contact[i].Parameters.Expires) == 0) &&
								request.SipHeaders.Contact.Count <= 1) || request.SipHeaders.Expires != 0)
						{
							response = new SipResponse(request, new SipResponse.ResponseStatus(400, "Invalid request"));
							return response;
						}

						// remove all bindings with call id different from request (or older sequence - but that is also most probably different)
						for (int j = 0; j < currentRegistration.Bindings.Count; j++)
						{
							// A binding is dropped when it was registered under another Call-ID or
							// with a lower CSeq, and j is decremented so the binding shifted into
							// slot j is not skipped; a binding from the same Call-ID with an equal
							// or higher CSeq means the request is not newer and ends processing
							// with 500.
							if ((currentRegistration.Bindings[j].m_LastCallID != request.SipHeaders.CallID.ToString()) ||
								 (currentRegistration.Bindings[j].m_LastCSeq < request.SipHeaders.CSeq.Sequence))
							{
								// Bindings and StrBindings are parallel lists, so both lose the
								// same index.
								currentRegistration.Bindings.RemoveAt(j);
								currentRegistration.StrBindings.RemoveAt(j);
								j--;
							}
							else
							{
								// invalid registration (all bindings removed, but same cseq - should never happen)
								return new SipResponse(request, new SipResponse.ResponseStatus(500, "Server error"));
							}
						}
					}
				}

				// go through contact list
				for (int i = 0; i < request.SipHeaders.Contact.Count; i++)
				{
					// both for headers and the parametr expires is spec ed to be in secs
					// number of second elapsed since it was put in HTTP date format (not now)
					int expiration = request.SipHeaders.Expires;
					// A negative header value is treated as absent and replaced by
					// DefaultRegistrarExpiration; the per-contact expires parameter below
					// overrides either.
					if (expiration < 0)
					{
						expiration = m_Core.Settings.DefaultRegistrarExpiration;
					}

					string sExpiration = request.SipHeaders.Contact[i].Parameters.Expires;
					if (!string.IsNullOrEmpty(sExpiration))
					{
						try
						{
							// A parameter that does not parse as an integer is ignored and the
							// header or default value is kept.
							expiration = int.Parse(sExpiration);
						}
						catch { }
					}

					// check for too short expiration
					if ((expiration > 0) && (expiration < 3600) && (expiration < m_Core.Settings.MinRegistrarExpiration))
					{
						// Only values from 1 to 3599 seconds are checked against
						// MinRegistrarExpiration; 0 and values of 3600 or more pass this check.
						// The 423 carries Min-Expires so the client can retry with it.
						response = new SipResponse(request, new SipResponse.ResponseStatus(423, "Interval too brief"));
						response.SipHeaders.Others.Add("Min-Expires", m_Core.Settings.MinRegistrarExpiration.ToString());
						return response;
					}

					// check for forcing expiration
					if (m_Core.Settings.ForceRegistrarExpiration > 0 && expiration != 0)
					{
						// A positive ForceRegistrarExpiration replaces any nonzero expiration, so
						// removals with 0 are left as they are.
						if (m_Core.Settings.RegistrarExpirationDeviation > 0)
						{
							Random r = new Random();
							// Random.Next excludes its upper bound. With force 600, deviation 60
							// and minimum 300 the result is 540 to 659; with deviation 400 the
							// lower bound 200 is below the minimum and is raised to 300, giving
							// 300 to 999.
							expiration = r.Next(
													(m_Core.Settings.ForceRegistrarExpiration - m_Core.Settings.RegistrarExpirationDeviation < m_Core.Settings.MinRegistrarExpiration) ? m_Core.Settings.MinRegistrarExpiration : m_Core.Settings.ForceRegistrarExpiration - m_Core.Settings.RegistrarExpirationDeviation,
													 m_Core.Settings.ForceRegistrarExpiration + m_Core.Settings.RegistrarExpirationDeviation
												 );
						}
						else
							expiration = m_Core.Settings.ForceRegistrarExpiration;
					}

					// The GRUU block below runs only for a non-empty instance id and gathers its
					// results in currentGruuData, which reaches the cache only when the 200
					// response is built.
					string instanceId = request.SipHeaders.Contact[i].Parameters.InstanceID;
                    //START SBC NON RFC GRUU
                    instanceId = null; //NON RFC GRUU OFFICIAL. BECAUSE NOT EXISTS GRUU
                                       //END   SBC NON RFC GRUU

                    if (!string.IsNullOrEmpty(instanceId))
					{
						// 403: Registration refused due to circular reference
						if (addressOfRecord.Equals(request.SipHeaders.Contact[i].Uri.CanonicalForm))
						{
							// A Contact equal to the address of record would make the registration
							// point at itself, so it is refused.
							response = new SipResponse(request, new SipResponse.ResponseStatus(403, "Circular reference"));
							return response;
						}

						// get Gruu data from cache
                        GruuData gruuData = GetGruuDataCopy(addressOfRecord, instanceId);

						// check for missing Public Gruu
						if (gruuData == null || gruuData.PublicGruu == null)
						{
							// A fresh entry records this request's Call-ID and Contact, so no temp
							// GRUUs carry over.
							gruuData = new GruuData(addressOfRecord, instanceId, request.SipHeaders.CallID.ToString(), request.SipHeaders.Contact[i].Uri.CanonicalForm);
							gruuData.GeneratePublicGruu();
						}

						// When the cached entry came from a different Call-ID, its temp GRUUs are
						// discarded before a new one is added.
						if (gruuData != null && gruuData.Contact != null)
						{
							//delete temp gruu if registration after sip restart/DB protection
							if (gruuData.LastCallId.Equals(request.SipHeaders.CallID.Value) == false)
							{
								gruuData.TempGruu.Clear();
							}
						}

						// check for missing Temp Gruu
						if (gruuData == null)
						{
							gruuData = new GruuData(addressOfRecord, instanceId, request.SipHeaders.CallID.Value, request.SipHeaders.Contact[i].Uri.CanonicalForm);
							gruuData.GenerateTempGruu();
						}
						else
						{
							// Each contact with an instance id gains one new temp GRUU here; the
							// newest one is what the response publishes.
							gruuData.GenerateTempGruu();
						}

						if (gruuData != null)
						{
                            // Keyed by address of record plus instance id.
                            currentGruuData.Add(gruuData.Key, gruuData);
                        }
					}

					//look for birding in current registration list
					bool found = false;
					for (int j = 0; j < currentRegistration.Bindings.Count; j++)
					{
						// Contacts are matched to existing bindings by URI comparison; only the
						// first match is handled, then the loop breaks.
						if (currentRegistration.Bindings[j].m_Address.CompareTo(request.SipHeaders.Contact[i].Uri) == 0)
						{
							found = true;

							// Same Call-ID/CSeq rule as for "*": for example CSeq 5 on the same
							// Call-ID changes a binding stored with CSeq 4, while CSeq 4 again
							// gives 500.
							if ((currentRegistration.Bindings[j].m_LastCallID != request.SipHeaders.CallID.ToString()) ||
								 (currentRegistration.Bindings[j].m_LastCSeq < request.SipHeaders.CSeq.Sequence))
							{
								// Expiration 0 removes the binding from both parallel lists; any
								// other value refreshes its Call-ID, CSeq and expiration.
								if (expiration == 0)
								{
									// remove
									currentRegistration.Bindings.RemoveAt(j);
									currentRegistration.StrBindings.RemoveAt(j);
								}
								else
								{
									// update
									currentRegistration.Bindings[j].Update(request.SipHeaders.CallID.ToString(), request.SipHeaders.CSeq.Sequence, expiration);
								}
							}
							else
							{
								// invalid registration (all bindings removed, but same cseq - should never happen)
								return new SipResponse(request, new SipResponse.ResponseStatus(500, "Server error"));
							}
							break;
						}
					}

					// add ...
					if (!found && !request.SipHeaders.Contact[i].IsStar)
					{
						// New bindings are appended, so the last entry of Bindings and StrBindings
						// is the most recently added contact, which
						// BindingFromRegisteredDestination and the device lookup use.
						currentRegistration.Bindings.Add(new SipRegistrationBinding(request.SipHeaders.Contact[i].Uri, request.SipHeaders.CallID.ToString(), request.SipHeaders.CSeq.Sequence, expiration, instanceId, currentRegistration));
						currentRegistration.StrBindings.Add(request.SipHeaders.Contact[i].Uri.CanonicalForm);
					}
				}
			}

			// generate 500 Internal Server Error for registration not allowed
			if (!RegistrationAllowed(currentRegistration.AddressOfRecord))
				return new SipResponse(request, new SipResponse.ResponseStatus(500, "Not authorized"));

			// the critical part of the registration processing, we have a copy of the registration
			// that we successfully processed outside this lock
            UACore.Lock(m_Registrations, "A1FA0F9A-D34C-4DB2-893B-3B415A8150CA", "ZalriRex.SipServer.SipRegistrar.m_Registrations");
			// The copy is committed under this lock; the stored registration is replaced whole,
			// not merged.
			try
			{
                // Update the set of current registrations. If we got to update it, it means that we are actually succesfully processing the client request
				if (m_Registrations.ContainsKey(addressOfRecord))
				{
					// remove old bindings from binding list
					for (int i = 0; i < m_Registrations[addressOfRecord].Bindings.Count; i++)
					{
						// The old bindings leave the flat list first and the surviving ones are
						// added back from the copy below, so this address's bindings are not
						// listed twice.
						m_Bindings.Remove(m_Registrations[addressOfRecord].Bindings[i]);
					}

					// An empty copy means the last binding was removed: temp GRUUs of the old
					// bindings are cleared, controllers are told, the entry is deleted and both
					// registration counters go down.
					if (currentRegistration.Bindings.Count == 0)
					{
						// remove temp gruu data for this registration
						for (int i = 0; i < m_Registrations[addressOfRecord].Bindings.Count; i++)
						{
                            InvalidateTempGruu(addressOfRecord, m_Registrations[addressOfRecord].Bindings[i].m_InstanceId);
                        }

						// no more bindings mean no more registration; remove it
						RegistrationRemoved(currentRegistration.AddressOfRecord);
						m_Registrations.Remove(currentRegistration.AddressOfRecord);
						m_Core.ActiveRegistrationCounter.Decrement();
						SipServer.ActiveRegistrationCounter.Decrement();
					}
					else
					{
						// update registration with the current binding list
						m_Registrations[addressOfRecord] = currentRegistration;
						// The User-Agent value, or null without that header, is passed on so the
						// device record can be refreshed.
						IHttpHeader userAgent = request.SipHeaders.Others["user-agent"];
						RegistrationUpdated(currentRegistration.AddressOfRecord, userAgent == null ? null : userAgent.Value);

						// add new bindings to binding list
						for (int i = 0; i < currentRegistration.Bindings.Count; i++)
							m_Bindings.Add(currentRegistration.Bindings[i]);
					}

					// Resorting keeps the head of m_Bindings where VerifyExpiration expects the
					// next binding to check.
					m_Bindings.Sort(new SipRegistrationBindingComparer());

				}
				else if (currentRegistration.Bindings.Count > 0)
				{
                    IHttpHeader userAgent = request.SipHeaders.Others["user-agent"];
					// A new address of record with at least one binding raises the per-core and
					// process-wide counters; a new address with no bindings stores nothing.
					m_Core.ActiveRegistrationCounter.Increment();
					SipServer.ActiveRegistrationCounter.Increment();

					// add new registration
					m_Registrations[addressOfRecord] = currentRegistration;
					RegistrationAdded(currentRegistration.AddressOfRecord);

					// start monitoring event
					string channelKey = null;
					if (request.ClientChannel != null) channelKey = request.ClientChannel.ChannelSettingsKey;

					// The device is looked up by the last binding's contact address, together with
					// the address of record, the User-Agent value and the channel settings key,
					// which stays null without a client channel.
					m_Core.Devices.GetOrCreate(
						currentRegistration.Bindings[currentRegistration.Bindings.Count - 1].m_Address.CanonicalForm,
						currentRegistration.AddressOfRecord, (userAgent == null ? null : userAgent.Value),
						channelKey
					);


					// add new bindings to binding list
					for (int i = 0; i < currentRegistration.Bindings.Count; i++)
						m_Bindings.Add(currentRegistration.Bindings[i]);

					m_Bindings.Sort(new SipRegistrationBindingComparer());
				}

				// prepare response
				response = new SipResponse(request, new SipResponse.ResponseStatus(200, "OK"));
				// Allow-Events is set only when UACore reports supported event packages.
				if (!string.IsNullOrEmpty(UACore.SupportedEventPackages)) response.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;

				// add all bindings in the response
				if (m_Registrations.ContainsKey(addressOfRecord))
				{
					// Lists the stored bindings, so after a full removal the 200 carries no
					// Contact.
					for (int i = 0; i < m_Registrations[addressOfRecord].Bindings.Count; i++)
					{
						ContactHeader c = new ContactHeader(m_Registrations[addressOfRecord].Bindings[i].m_Address);
						// The stored m_Expires is reported, which can differ from the requested
						// value when expiration is forced.
						c.Parameters.Expires = m_Registrations[addressOfRecord].Bindings[i].m_Expires.ToString();

						foreach (GruuData data in currentGruuData.Values)
						{
                            //Publish Gruu for instance Ids
                            if (data.Contact.Equals(c.Uri.CanonicalForm))
                            {
                                c.Parameters.InstanceID = data.InstanceId;
								// For a binding whose contact matches a gathered GRUU entry, the
								// instance id, public GRUU and newest temp GRUU are added, and the
								// entry replaces any cached one with the same key.
								if (data.PublicGruu != null) c.Parameters.PublicGruu = data.PublicGruu;
                                //Publish last temp Gruu availbe
                                if (data.TempGruu.Count > 0) c.Parameters.TempGruu = data.TempGruu[data.TempGruu.Count - 1];
                                if (m_GruusByKeys.ContainsKey(data.Key))
									m_GruusByKeys[data.Key] = data;
								else
									m_GruusByKeys.Add(data.Key, data);
								break;
							}
						}

						response.SipHeaders.Contact.Add(c);
					}
				}

				return response;
			}
			finally
			{
                UACore.Unlock(m_Registrations, "A1FA0F9A-D34C-4DB2-893B-3B415A8150CA");
            }
		}

		/// <summary>
		/// Removes expired bindings from the head of m_Bindings; the loop stops at the first
		/// binding whose m_ExpiresAt is not before now, so it relies on the order set by the
		/// comparer sort.
		/// </summary>
		public void VerifyExpiration()
		{

            UACore.Lock(m_Registrations, "E0D17BC8-E5DA-4535-AB77-383DAF7EFF74", "ZalriRex.SipServer.SipRegistrar.m_Registrations");
            try
			{
				while (m_Bindings.Count > 0 && m_Bindings[0].m_ExpiresAt < DateTime.Now)
				{
					// The index is read before Remove so the matching entry of the parallel
					// StrBindings list goes at the same position.
					int index = m_Bindings[0].m_Registration.Bindings.IndexOf(m_Bindings[0]);
					m_Bindings[0].m_Registration.Bindings.Remove(m_Bindings[0]);
					m_Bindings[0].m_Registration.StrBindings.RemoveAt(index);

					// Losing the last binding removes the whole registration, notifies controllers
					// and decrements both counters, as the commit step does.
					if (m_Bindings[0].m_Registration.Bindings.Count == 0)
					{
						RegistrationRemoved(m_Bindings[0].m_Registration.AddressOfRecord);
						m_Registrations.Remove(m_Bindings[0].m_Registration.AddressOfRecord);
						m_Core.ActiveRegistrationCounter.Decrement();
						SipServer.ActiveRegistrationCounter.Decrement();
					}

					// Removed last so that m_Bindings[0] still refers to this binding in the steps
					// above.
					m_Bindings.RemoveAt(0);
				}
			}
			finally
			{
                UACore.Unlock(m_Registrations, "E0D17BC8-E5DA-4535-AB77-383DAF7EFF74");
            }

        }

		/// <summary>
		/// Looks up the address of record and returns its newest binding string, or null when it is
		/// not registered; only the lookup runs under the lock.
		/// </summary>
		public string BindingFromRegisteredDestination(string destination)
		{
			// take values from sorted list but into lock for limitted ammouont of time
            UACore.Lock(m_Registrations, "14BDCE65-C027-4E59-B703-431EA19E414z", "ZalriRex.SipServer.SipRegistrar.m_Registrations");
            SipRegistration registration;
            try
			{
				m_Registrations.TryGetValue(destination, out registration);
			}
			finally
			{
                UACore.Unlock(m_Registrations, "14BDCE65-C027-4E59-B703-431EA19E414z");
            }

            if (registration == null)
			{
				return null;
			}

			return registration.StrBindings[registration.StrBindings.Count - 1];
		}

        /// <summary>
        /// Linear search over all registrations in key order; returns the first address of record
        /// holding an exact, case-sensitive match, or null.
        /// </summary>
        public string RegisteredDestinationFromBinding(string binding)
        {
            // take values from sorted list but into lock for limitted ammouont of time
            UACore.Lock(m_Registrations, "14BDCE65-C027-4E59-B703-431EA19E414z", "ZalriRex.SipServer.SipRegistrar.m_Registrations");
            try
            {
                SipRegistration registration;
                for (int i = 0; i < m_Registrations.Count; i++)
                {
                    registration = m_Registrations.Values[i];
                    for (int j = 0; j < registration.StrBindings.Count; j++)
                    {
                        if (registration.StrBindings[j].Equals(binding)) return m_Registrations.Keys[i];
                    }

                }
            }
            finally
            {
                UACore.Unlock(m_Registrations, "14BDCE65-C027-4E59-B703-431EA19E414z");
            }
            return null;
        }

        private void RegistrationRemoved(string addressOfRecord)
        {

            foreach (ICtiController ctr in m_Core.Controllers)
                ctr.EvtRegistrationRemoved(addressOfRecord);
        }

		/// <summary>
		/// Refreshes the device from the newest binding before notifying the controllers.
		/// </summary>
		private void RegistrationAdded(string registrationId)
		{
			var calledBinding = BindingFromRegisteredDestination(registrationId);
			m_Core.Devices.UpdateDeviceFromRegistration(registrationId, calledBinding, null);

			foreach (ICtiController ctr in m_Core.Controllers)
				ctr.EvtRegistrationAdded(registrationId);
		}

		/// <summary>
		/// True when any controller accepts; the || stops asking further controllers once one has
		/// accepted, and with no controllers the result is false, which leads to the 500 response.
		/// </summary>
		private bool RegistrationAllowed(string registrationId)
		{
			bool result = false;
			foreach (ICtiController ctr in m_Core.Controllers)
				result = result || ctr.OnRegistrationRequest(registrationId);

			return result;
		}

		private void RegistrationUpdated(string registrationId, string userAgent)
		{

var calledBinding = BindingFromRegisteredDestination(registrationId);
m_Core.Devices.UpdateDeviceFromRegistration(registrationId, calledBinding, userAgent);

			foreach (ICtiController ctr in m_Core.Controllers)
				ctr.EvtRegistrationUpdated(registrationId);
		}

		/// <summary>
		/// Clears the cached temp GRUU list in place, keeping the entry and its public GRUU;
		/// nothing happens when no entry has this key.
		/// </summary>
		private void InvalidateTempGruu(string addressOfRecord, string instanceId)
		{
			// take values from sorted list but into lock for limitted amount of time
			GruuData gruuData = null;

            UACore.Lock(m_GruusByKeys, "59698286-0528-4A33-973E-60EA6ED6579B", "ZalriRex.SipServer.SipRegistrar.m_GruusByKeys");
            try
			{
				//Remove temp Gruu
				m_GruusByKeys.TryGetValue(addressOfRecord + instanceId, out gruuData);
				if (gruuData != null)
				{
					gruuData.TempGruu.Clear();
				}
			}
			finally
			{
                UACore.Unlock(m_GruusByKeys, "59698286-0528-4A33-973E-60EA6ED6579B");
            }



        }

		/// <summary>
		/// Returns a clone, or null when nothing is cached, so callers can change the result
		/// without touching the cache; exceptions in the lookup are swallowed.
		/// </summary>
		private GruuData GetGruuDataCopy(string addressOfRecord, string instanceId)
		{
			// take values from sorted list but into lock for limitted amount of time
			GruuData rc = null;

            UACore.Lock(m_GruusByKeys, "3290F3D7-6EAD-498F-A598-7F428EDD27B0", "ZalriRex.SipServer.SipRegistrar.m_GruusByKeys");
            try
			{
				try
				{
					m_GruusByKeys.TryGetValue(addressOfRecord + instanceId, out rc);
					if (rc != null)
						return rc.Clone() as GruuData;
					else
						return null;
				}
				catch { }
			}
			finally
			{
                UACore.Unlock(m_GruusByKeys, "3290F3D7-6EAD-498F-A598-7F428EDD27B0");
            }

            

			return rc;
		}

		/// <summary>
		/// SortedList.Add throws on an existing key, so this only adds new entries.
		/// </summary>
		private void AddGruuData(string addressOfRecord, string instanceId, GruuData gruuData)
		{
            UACore.Lock(m_GruusByKeys, "B0FEB39B-C71B-44D0-86AD-3BF3D5014D08", "ZalriRex.SipServer.SipRegistrar.m_GruusByKeys");
            try
			{
				m_GruusByKeys.Add(addressOfRecord + instanceId, gruuData);
			}
			finally
			{
                UACore.Unlock(m_GruusByKeys, "B0FEB39B-C71B-44D0-86AD-3BF3D5014D08");
            }
        }

		public IEnumerator GetEnumerator()
		{
			return m_Registrations.Values.GetEnumerator();
		}

		public IRegistration this[int index]
		{
			get { return m_Registrations.Values[index]; }
		}

		/// <summary>
		/// Throws KeyNotFoundException for an unknown address of record.
		/// </summary>
		public IRegistration this[string key]
		{
			get { return m_Registrations[key]; }
		}

		public int Count
		{
			get { return m_Registrations.Count; }
		}

		/// <summary>
		/// Builds an HTML table under the registrations lock: one spanning row per address of
		/// record and one row per binding with its address and expiry time.
		/// </summary>
		public string TraceInfo
		{
			get
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("<TABLE><TR><TH>Address of record</TH><TH>Binding Address</TH><TH>Binding expiration</TH></TR>");

                UACore.Lock(m_Registrations, "60BD647F-B0E5-4F54-BB1F-8C0539BBB1BB", "ZalriRex.SipServer.SipRegistrar.m_Registrations");
                try
				{
					for (int i = 0; i < m_Registrations.Count; i++)
					{
						string addressOfRecord = m_Registrations.Keys[i];
						SipRegistration registration = m_Registrations.Values[i];

						sb.AppendFormat("<TR><TD colspan=3>{0}</TD></TR>", registration.AddressOfRecord);

						foreach (SipRegistrationBinding binding in registration.Bindings)
						{
							sb.AppendFormat("<TR><TD></TD><TD>{0}</TD><TD>{1}</TD></TR>", binding.m_Address, binding.m_ExpiresAt);
						}
					}
				}
				finally
				{
                    UACore.Unlock(m_Registrations, "60BD647F-B0E5-4F54-BB1F-8C0539BBB1BB");
                }

                sb.Append("</TABLE>");

				return sb.ToString();
			}
		}
    }
}
