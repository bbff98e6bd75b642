/*
 * Groups the SIP call legs that make up one telephony conversation and exposes them to a CTI
 * controller as parties, carrying out hold, retrieve, transfer, conference, clear and recording
 * requests on those legs. The list of legs, m_SipCalls, is guarded by a reader-writer lock taken
 * through UACore helpers, and m_CtiParties maps each leg to the SipParty wrapper that callers see.
 * Leg state changes come in through EvtSipCallStateChanged and go out as controller events through
 * static HandleEvt* methods, which unpack an object array and log any exception the controller
 * throws. Recording shares a static cache of recorder manager objects across all conversations,
 * and the per-conversation recording counters decide when a recorder really starts or stops.
 * Conversation-scoped user data lives in a concurrent dictionary that the recording code also uses
 * to remember which recorder it started.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using System.Collections.Specialized;
using System.Threading;
using System.Linq;
using RecordingSettings = ZalriRex.Admin.RecordingSettings;
using RecorderFileWriteMode = ZalriRex.Admin.RecordingMode;

namespace ZalriRex.SipServer
{
	/// <summary>
	/// Implements ICtiConversation over a changing set of SipCall legs; almost every lookup walks
	/// m_SipCalls under the read lock and maps each leg to its party through the m_CtiParties
	/// indexer.
	/// </summary>
	public class SipConversation : ICtiConversation
	{
		/// <summary>
		/// Orders legs by LastConnected ascending, so after sorting the leg that connected earliest
		/// comes first; Retrieve, GetToBeRetrieved and Transfer rely on this to pick the oldest
		/// held leg.
		/// </summary>
		private class SipCallComparer : IComparer<SipCall>
		{
			public SipCallComparer()
			{
			}

			public int Compare(SipCall x, SipCall y)
			{
				return x.LastConnected.CompareTo(y.LastConnected);
			}
		}

		/// <summary>
		/// Taken from the AppDomain data slot named "Monitoring" in the static constructor; any
		/// exception raised while reading it is swallowed there, so the field is left as it was.
		/// </summary>
		private static IMonitoring Monitoring;
		/// <summary>
		/// Shared by every conversation: the key is the recording URI concatenated with
		/// settings.ToString(), the value is the recorder manager created for it, and every read or
		/// write locks the list object itself.
		/// </summary>
		private static SortedList<string, IApplicationServerCustomObject> m_ManagerRecorders;
		/// <summary>
		/// Guards m_SipCalls; each LockRead/LockWrite call passes a tag string, and the matching
		/// Unlock call in the finally block uses the same tag.
		/// </summary>
		ReaderWriterLock m_SipCallsSyncObject = new ReaderWriterLock();
		DateTime m_CreationTime = DateTime.Now;
		/// <summary>
		/// Set to the current time whenever CheckPublicSequenceNumbers finds exactly one party, and
		/// reset to DateTime.MaxValue otherwise; VerifyMonoParty measures the elapsed time from
		/// this value.
		/// </summary>
		DateTime m_TimeMonoParty = DateTime.MaxValue;
		List<SipCall> m_SipCalls = new List<SipCall>();
		UACore m_Core = null;
		ICtiController m_Controller = null;
		ICtiConversation m_ParentConversation = null;
		/// <summary>
		/// Increases by one for every leg added, through Interlocked.Increment, and the new value
		/// is handed to m_CtiParties.Add along with the leg.
		/// </summary>
		int m_Sequence = 0;
		ConversationProperties m_Properties = new ConversationProperties();
		SipParties m_CtiParties = new SipParties();
		/// <summary>
		/// Set only by Clear(int); once true, AddCall refuses any new leg and logs the refusal
		/// instead.
		/// </summary>
		bool m_Clearing = false;
		/// <summary>
		/// Counts outstanding recording requests: StartRecording increments it for every non-Stop
		/// request, and StopRecording decrements or resets it, so the recorder only stops when the
		/// count reaches zero.
		/// </summary>
		int m_RecordingCount = 0;
		/// <summary>
		/// Sequence used to build distinct recording file names; seeded from the caller's file
		/// counter when still zero and incremented after each effective start.
		/// </summary>
		int m_RecordingSequence = 0;
		/// <summary>
		/// True after a Suspend stop; while set, StartRecording restarts the recorder for any
		/// positive count instead of only for the first request.
		/// </summary>
		bool m_Suspended = false;
		internal ConcurrentDictionary<ConversationExtraData, object> m_UserData;
		private string m_Id;

		/// <summary>
		/// Creates the conversation around its first leg while holding the write lock, so no other
		/// thread sees the list before the leg, the controller and the core registration are in
		/// place.
		/// </summary>
		public SipConversation(SipCall initialSipCall, ICtiController controller)
		{
			// The "N" format gives 32 hexadecimal digits with no hyphens; this id is used in logs,
			// transfer associations and the redirect header.
			m_Id = Guid.NewGuid().ToString("N");
			m_UserData = new ConcurrentDictionary<ConversationExtraData, object>();
			UACore.LockWrite(m_SipCallsSyncObject, "F849D4A8-DE84-462E-ACC1-7E43E1E8849F", "ZalriRex.SipServer.SipConversation.m_SipCalls");
			try
			{
				m_SipCalls.Add(initialSipCall);
				m_Core = initialSipCall.Core;
				// When no controller is supplied, the core chooses one for this conversation; the
				// core is taken from the initial leg, so every conversation is bound to the core
				// of its first call.
				if (controller != null)
					m_Controller = controller;
				else
					m_Controller = m_Core.GetController(this);
				// Registration with the core happens before the party is added, still inside the
				// write lock.
				m_Core.AddConversation(this);
				int seq = Interlocked.Increment(ref m_Sequence);
				// Add reports whether the party set accepted the leg, and only then is the
				// party-added hook called.
				if (m_CtiParties.Add(initialSipCall, seq))
				{
					EvtPartyAdded(m_CtiParties[initialSipCall]);
				}
			}
			finally
			{
				UACore.UnlockWrite(m_SipCallsSyncObject, "F849D4A8-DE84-462E-ACC1-7E43E1E8849F");
			}
		}

		/// <summary>
		/// Initialises the shared recorder cache and fetches the monitoring sink once per
		/// AppDomain, before any instance is created.
		/// </summary>
		static SipConversation()
		{
			m_ManagerRecorders = new SortedList<string, IApplicationServerCustomObject>();
			try
			{
				Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
			}
			catch
			{
			}
		}

		public DateTime CreationTime
		{
			get
			{
				return m_CreationTime;
			}
		}

		public bool Clearing
		{
			get
			{
				return m_Clearing;
			}
		}

		public SipParties SipParties
		{
			get
			{
				return m_CtiParties;
			}
		}

		public string Id
		{
			get
			{
				return m_Id;
			}
		}

		public ICtiConversation ParentConversation
		{
			get
			{
				return m_ParentConversation;
			}
			set
			{
				m_ParentConversation = value;
			}
		}

		/// <summary>
		/// Counts legs that are Talking and are neither a hold server nor a conference bridge; more
		/// than two such legs means a real conference. Example: agent, customer and a third caller
		/// talking through a bridge give 3, so true; if one of them hangs up the count is 2 and the
		/// result is false.
		/// </summary>
		public bool IsRealConference
		{
			get
			{
				int parties = 0;
				UACore.LockRead(m_SipCallsSyncObject, "DAE37EE5-7A4F-4052-B8AA-746B6761D923", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (m_SipCalls[i].State == PartyState.Talking && !(m_SipCalls[i].IsRoleHoldServer || m_SipCalls[i].IsRoleConferenceBridge))
							parties++;
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "DAE37EE5-7A4F-4052-B8AA-746B6761D923");
				}
				return parties > 2;
			}
		}

		public DateTime TimeOneParty
		{
			get
			{
				return m_TimeMonoParty;
			}
		}

		/// <summary>
		/// Merges the incoming values into the conversation properties, then publishes the whole
		/// merged set, not just the change, to the dispatcher whose id is stored under
		/// DISPATCHER_ID; with no such entry the id passed is null.
		/// </summary>
		public void MergeProperties(NameValueCollection properties)
		{
			m_Properties.Merge(properties);
			m_Core.PublishContactPropertiesOnDispatcher((GetUserData(ConversationExtraData.DISPATCHER_ID) as string), m_Properties.ToNameValueCollection());
		}

		public void MergeProperties(ConversationProperties properties)
		{
			m_Properties.Merge(properties);
			m_Core.PublishContactPropertiesOnDispatcher((GetUserData(ConversationExtraData.DISPATCHER_ID) as string), m_Properties.ToNameValueCollection());
		}

		/// <summary>
		/// Matches by the leg's ID string with Equals, returning true on the first leg that
		/// matches.
		/// </summary>
		public bool IsLinkedToCallId(string callId)
		{
			UACore.LockRead(m_SipCallsSyncObject, "6301CD9Z-1FF2-4DDB-A789-F1D760C85ED2", "ZalriRex.SipServer.SipConversation.m_SipCalls");
			try
			{
				for (int i = 0; i < m_SipCalls.Count; i++)
				{
					if (m_SipCalls[i].ID.Equals(callId))
					{
						return true;
					}
				}
			}
			finally
			{
				UACore.UnlockRead(m_SipCallsSyncObject, "6301CD9Z-1FF2-4DDB-A789-F1D760C85ED2");
			}
			return false;
		}
		/// <summary>
		/// Returns the role of the party wrapping the first leg whose ID matches, or Unknown when
		/// no leg matches.
		/// </summary>
		public PartyRole GetRoleByCallId(string callId)
		{
			UACore.LockRead(m_SipCallsSyncObject, "4DC96F70-4A7F-4910-B5D1-D59A8BA5E36B", "ZalriRex.SipServer.SipConversation.m_SipCalls");
			try
			{
				for (int i = 0; i < m_SipCalls.Count; i++)
				{
					if (m_SipCalls[i].ID.Equals(callId))
					{
						return m_CtiParties[m_SipCalls[i]].Role;
					}
				}
			}
			finally
			{
				UACore.UnlockRead(m_SipCallsSyncObject, "4DC96F70-4A7F-4910-B5D1-D59A8BA5E36B");
			}
			return PartyRole.Unknown;
		}

		/// <summary>
		/// Every key of the argument must exist here with an equal value; a missing key or a
		/// different value returns false at once, and an empty argument always matches. Example:
		/// stored {a=1,b=2} matches {a=1} but not {a=2} or {c=1}.
		/// </summary>
		public bool MatchProperties(ConversationProperties properties)
		{
			string v;
			for (int i = 0; i < properties.Count; i++)
			{
				v = m_Properties[properties.Keys[i]];
				// The key is read through Keys[i] and the expected value through the positional
				// indexer properties[i], so both refer to the same entry position.
				if (v == null || !(v.Equals(properties[i])))
				{
					return false;
				}
			}
			return true;
		}

		public void ChangeDevice(SipCall call, Device device)
		{
			m_CtiParties.ChangeDevice(call, device);
		}

		/// <summary>
		/// Renumbers, from zero in the iteration order of m_CtiParties, only parties whose role is
		/// consulted agent, customer or unknown; other roles keep their old number. Example:
		/// customer, agent, consulted agent give customer 0 and consulted agent 1, with the agent
		/// skipped.
		/// </summary>
		private void CheckPublicSequenceNumbers()
		{
			int seqNumber = 0;
			// Keeps the single-party timestamp current: it restarts each time the count is found
			// to be one, and becomes MaxValue as soon as the count is anything else.
			if (m_CtiParties.Count == 1)
				m_TimeMonoParty = DateTime.Now;
			else
				m_TimeMonoParty = DateTime.MaxValue;
			foreach (SipParty party in m_CtiParties)
			{
				if (party.IsRoleConsultedAgent || party.IsRoleCustomer || party.IsRoleUnknown)
				{
					party.PublicSequenceNumber = seqNumber;
					seqNumber++;
				}
			}
		}

		/// <summary>
		/// Add a call into a conversation.
		/// </summary>
		/// <param name="newCall">A sipcall to add.</param>
		public void AddCall(SipCall newCall)
		{
			// The write lock covers the clearing check, the sequence increment, the list insert
			// and the renumbering, so a concurrent Clear(int) cannot slip between them.
			UACore.LockWrite(m_SipCallsSyncObject, "506738B6-892D-45B8-9CB9-AA87534BCEB3", "ZalriRex.SipServer.SipConversation.m_SipCalls");
			try
			{
				if (!m_Clearing)
				{
					int seq = Interlocked.Increment(ref m_Sequence);
					// The leg is put in the list before the party set is told about it, and the
					// renumbering runs even when Add reports false.
					m_SipCalls.Add(newCall);
					if (m_CtiParties.Add(newCall, seq))
					{
						EvtPartyAdded(m_CtiParties[newCall]);
					}
					CheckPublicSequenceNumbers();
				}
				else
				{
					Monitoring.Log(String.Format("Refusing add call due to clearing flag on conversation {0}", m_Id), "SipConversation");
				}
			}
			finally
			{
				UACore.UnlockWrite(m_SipCallsSyncObject, "506738B6-892D-45B8-9CB9-AA87534BCEB3");
			}
		}

		/// <summary>
		/// Remove a call from a conversation.
		/// </summary>
		/// <param name="oldCall">A sipcall to remove.</param>
		public void RemoveCall(SipCall oldCall)
		{
			// The party is looked up before the leg leaves the list, because the removal event
			// needs the party object after m_CtiParties no longer holds it.
			UACore.LockWrite(m_SipCallsSyncObject, "1E50C22E-7FC5-4ADA-945B-A45009A504EE", "ZalriRex.SipServer.SipConversation.m_SipCalls");
			try
			{
				SipParty party = m_CtiParties[oldCall];
				m_SipCalls.Remove(oldCall);
				// A failure while removing the party is logged and not rethrown, so the
				// empty-conversation check and the renumbering below still run.
				try
				{
					if (party != null)
					{
						if (m_CtiParties.Remove(oldCall))
						{
							EvtPartyRemoved(party);
						}
					}
				}
				catch (Exception e)
				{
					Monitoring.Log(e);
				}
				// Once the last leg is gone the core forgets this conversation; the renumbering
				// that follows then sees an empty set and leaves the timestamp at MaxValue.
				if (m_SipCalls.Count == 0)
				{
					m_Core.RemoveConversation(this);
				}
				CheckPublicSequenceNumbers();
			}
			finally
			{
				UACore.UnlockWrite(m_SipCallsSyncObject, "1E50C22E-7FC5-4ADA-945B-A45009A504EE");
			}
		}

		/// <summary>
		/// Indicates the fact that one of the related sipcalls has changed.
		/// </summary>
		/// <param name="call"></param>
		public void PartyChanged(SipCall call)
		{
			Monitoring.Log("Problematic PartyChanged detected");
			UACore.LockWrite(m_SipCallsSyncObject, "744865C9-5C73-4F56-A7A6-AC608E71E6D9", "ZalriRex.SipServer.SipConversation.m_SipCalls");
			try
			{
				for (int i = 0; i < m_SipCalls.Count; i++)
				{
					if (m_SipCalls[i] != call && m_SipCalls[i].State == PartyState.Talking)
					{
						m_SipCalls[i].Change(call.RemoteSdp);
						break;
					}
				}
			}
			finally
			{
				UACore.UnlockWrite(m_SipCallsSyncObject, "744865C9-5C73-4F56-A7A6-AC608E71E6D9");
			}
		}

		/// <summary>
		/// Moves the recording state to the conversation that takes over: count, sequence and
		/// suspended flag are copied, and only this conversation's count is reset, so its sequence
		/// and flag stay as they were.
		/// </summary>
		public void TransferRecordingProperties(SipConversation destination)
		{
			destination.m_RecordingCount = m_RecordingCount;
			destination.m_RecordingSequence = m_RecordingSequence;
			destination.m_Suspended = m_Suspended;
			m_RecordingCount = 0;
		}

		/// <summary>
		/// Returns -1 when recording cannot start or when the mode is Stop, and otherwise the
		/// current recording sequence, whether or not this call actually started the recorder. Only
		/// Auto mode with the first request, or with a suspended recorder, sends StartRecording to
		/// the manager.
		/// </summary>
		public int StartRecording(int fileCounter, RecordingAuthorizationMode recordingAuthorization, RecordingSettings settings, bool ignoreSingleFileMode)
		{
			try
			{
				// The recording id comes from the x-cr-rec property and only its part before the
				// first dot is kept, e.g. "abc.2" becomes "abc"; if the property is missing, Split
				// throws, the empty catch leaves the id null and the check below rejects it.
				string localRecId = Properties["x-cr-rec"];
				try
				{
					string[] spl = localRecId.Split('.');
					localRecId = spl[0];
				}
				catch
				{
				}

				// MonitorId returns a party, preferring the customer; its monitor id, resource id
				// and the device recording URI for that resource are the three values the recorder
				// needs.
				ICtiParty customer = MonitorId;
				string monId = null;
				string uri = null;
				string resourceId = null;

				if (customer != null)
				{
					monId = customer.MonitorId;
					resourceId = MonitorId.ResourceId;
					uri = m_Core.Devices.GetRecordingUri(MonitorId.ResourceId);
				}

				// All three of recording id, monitor id and recording URI must be present;
				// otherwise only a log line is written and -1 is returned.
				if (!String.IsNullOrEmpty(localRecId) && !String.IsNullOrEmpty(monId) && !String.IsNullOrEmpty(uri))
				{
					Monitoring.Log(string.Format("Start recording {0} {1} {2}", localRecId, fileCounter, monId), "SipConversation");
					IApplicationServerCustomObject recorderManager = null;
					// The cache key, the resource id and the recording id are remembered in user
					// data so that StopRecording can find the same recorder manager later.
					SetUserData(ConversationExtraData.RECORDER_MANAGERS_CACHEKEY, uri + settings.ToString());
					if (!string.IsNullOrEmpty(resourceId))
						SetUserData(ConversationExtraData.RECORDER_MANAGER_RESOURCEID, resourceId);
					SetUserData(ConversationExtraData.CURRENT_UNIQUEID, localRecId);

					bool exists = false;
					// The shared cache is locked for the whole lookup-or-create step, so two
					// conversations needing the same key cannot both create a manager for it.
					lock (m_ManagerRecorders)
					{
						if(uri != null)
							exists = m_ManagerRecorders.TryGetValue(uri + settings.ToString(), out recorderManager);
						// A manager is created when the key is absent or when it maps to a null
						// entry; exists tells which of those two cases applies.
						if (recorderManager == null)
						{
							try
							{
								// The URI is split on ';' and its first segment names the type
								// factory, while the domain replaces that segment as the first
								// constructor argument. Example: "F;a;b" gives [Domain, a, b],
								// padded to [Domain, a, b, null, null], then the mode, the start
								// command lines and the stop command lines are appended, 8
								// arguments in all.
								string[] res = uri.Split(';');
								List<object> args = new List<object>(res);
								args.RemoveAt(0);
								args.Insert(0, m_Core.Settings.Domain);

								IApplicationServer appServer = AppDomain.CurrentDomain.GetData("ApplicationServer") as IApplicationServer;
								if (res.Length > 1)
									Monitoring.Log(string.Format("Manager recorder connection settings: {0}", res[1]), "SipConversation");

								while (args.Count < 5)
									args.Add(null);
								args.Add((int)settings.Mode);
								// The Unmixed flag picks the unmixed command pair, and any other
								// mode picks the mixed pair; a configured command is split on
								// carriage returns into lines, and when none is configured
								// built-in templates are used.
								if ((settings.Mode & RecorderFileWriteMode.Unmixed) == RecorderFileWriteMode.Unmixed)
								{
									if (!string.IsNullOrEmpty(settings.RecStartUnmixedCmd))
										args.Add(settings.RecStartUnmixedCmd.Split('\r'));
									else
										args.Add(new string[] { "Action: Monitor", "Channel: {0}", "File: {4}", "Format: {8}" });
									if (!string.IsNullOrEmpty(settings.RecStopUnmixedCmd))
										args.Add(settings.RecStopUnmixedCmd.Split('\r'));
									else
										args.Add(new string[] { "Action: StopMonitor", "Channel: {0}" });
								}
								else
								{
									if (!string.IsNullOrEmpty(settings.RecStartMixedCmd))
										args.Add(settings.RecStartMixedCmd.Split('\r'));
									else
										args.Add(new string[] { "Action: COMMAND", "Command: MixMonitor start {0} {1}{2}" });
									if (!string.IsNullOrEmpty(settings.RecStopMixedCmd))
										args.Add(settings.RecStopMixedCmd.Split('\r'));
									else
										args.Add(new string[] { "Action: COMMAND", "Command: MixMonitor stop {0}" });
								}

								// The factory object is cast with as, so a result of the wrong
								// type leaves recorderManager null; any exception is logged and
								// the null manager then leads to the "Could not retrieve" log.
								recorderManager = appServer.GetTypeFactory(res[0]).CreateInstance(args.ToArray()) as IApplicationServerCustomObject;
								// When the key was present with a null value the entry is
								// overwritten, otherwise it is added.
								if (exists)
									m_ManagerRecorders[uri + settings.ToString()] = recorderManager;
								else
									m_ManagerRecorders.Add(uri + settings.ToString(), recorderManager);
							}
							catch (Exception ex)
							{
								Monitoring.Log(ex.ToString(), "SipConversation");
							}
						}
					}
					if (recorderManager != null)
					{
						Monitoring.Log(string.Format("Manager recorder valid {0} {1}", localRecId, monId), "SipConversation");
						try
						{
							// Stop mode returns -1 here without touching the count or the
							// recorder.
							if (recordingAuthorization == RecordingAuthorizationMode.Stop)
							{
								// stop everything
								return -1;
							}
							else
							{
								// The count rises for every non-Stop request, but only Auto mode
								// can start the recorder. Because && binds tighter than ||, the
								// test means either not suspended and first request, or suspended
								// and count at least one. Example: with no suspension, counts 1
								// then 2 give one start and one increment only.
								int ret = Interlocked.Increment(ref m_RecordingCount);
								if (recordingAuthorization == RecordingAuthorizationMode.Auto)
								{
									if (!m_Suspended && ret == 1 || m_Suspended && ret >= 1)
									{
										string localFilename;
										string priFilename = m_Core.Settings.RecordingFolderName;

										// A zero sequence is seeded with the caller's counter, so
										// numbering continues from it; with a counter of zero the
										// sequence stays zero and the first name carries no
										// suffix.
										if (m_RecordingSequence == 0)
										{
											// palliative
											m_RecordingSequence += fileCounter;
										}

										// Single mixed mode, unless ignored or combined with
										// Unmixed, writes one file named only by the recording id;
										// otherwise a ".N" suffix is added when the sequence is
										// not zero. Example: folder "rec", id "abc", sequence 3
										// gives "rec/abc.3", and the sequence then becomes 4.
										if ((settings.Mode & RecorderFileWriteMode.SingleMixed) == RecorderFileWriteMode.SingleMixed && !ignoreSingleFileMode && ((settings.Mode & RecorderFileWriteMode.Unmixed) != RecorderFileWriteMode.Unmixed))
										{
											if (!String.IsNullOrEmpty(priFilename))
											{
												localFilename = priFilename + "/" + localRecId;
											}
											else
											{
												localFilename = localRecId;
											}
										}
										else
										{
											if (!String.IsNullOrEmpty(priFilename))
											{
												if (m_RecordingSequence == 0)
													localFilename = priFilename + "/" + localRecId;
												else
													localFilename = String.Format("{2}/{0}.{1}", localRecId, m_RecordingSequence, priFilename);
											}
											else
											{
												if (m_RecordingSequence == 0)
													localFilename = localRecId;
												else
													localFilename = String.Format("{0}.{1}", localRecId, m_RecordingSequence);
											}
										}
										// Incremented before use, so every later reference to the
										// sequence just used reads m_RecordingSequence - 1.
										m_RecordingSequence++;

										string filename = localFilename + ".wav";
										Monitoring.Log(string.Format("Manager recorder filename = {0}", filename), "SipConversation");

										// This test omits the Unmixed check of the naming step, so
										// a single mixed mode that is also unmixed names the file
										// with a suffix but reports index "0" to the statistics.
										if ((settings.Mode & RecorderFileWriteMode.SingleMixed) == RecorderFileWriteMode.SingleMixed && !ignoreSingleFileMode)
										{
											Controller.StatPhoneContactRecordingStart(Properties["x-cr-con"], filename, "0");
										}
										else
										{
											Controller.StatPhoneContactRecordingStart(Properties["x-cr-con"], filename, (m_RecordingSequence - 1).ToString());
										}

										// The recorder manager receives seven arguments in a fixed
										// order: monitor id, full file name, unmixed prefix,
										// folder, recording id, sequence number and format.
										recorderManager.Invoke("StartRecording",
											new object[]{
												// monitorid
												monId,
												// fullfilename
												filename,
												// unmixed prefix
												localFilename,
												// path if needed
												priFilename,
												// unique id
												localRecId,
												// seq
												(m_RecordingSequence - 1),
												// format
												"wav"
											});

										// A successful start clears the suspension, so the next
										// request falls back to the first-request-only rule.
										m_Suspended = false;
									}
								}
								return m_RecordingSequence;
							}
						}
						catch (Exception ex)
						{
							Monitoring.Log(ex.ToString(), "SipConversation");
						}
					}
					else
					{
						Monitoring.Log(string.Format("Could not retrieve manager recorder for {0} {1}", localRecId, monId), "SipConversation");
					}
				}
				else
				{
					Monitoring.Log(string.Format("Could not start recording: {0} {1}", string.IsNullOrEmpty(localRecId) ? "RecId is null" : "", string.IsNullOrEmpty(monId) ? "MonId is null" : ""), "SipConversation");
				}
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex.ToString(), "SipConversation");
			}
			// Reached after any logged failure, including an exception thrown while starting the
			// recorder.
			return -1;
		}

		/// <summary>
		/// Uses Auto mode, so the recorder stops only when the last outstanding start request is
		/// released.
		/// </summary>
		public bool StopRecording()
		{
			return StopRecording(RecordingAuthorizationMode.Auto);
			
		}

		/// <summary>
		/// Returns true when the stop request was processed, even if the count did not reach zero
		/// and nothing was sent to the recorder; returns false when ids are missing, when no
		/// manager exists for a non-Stop request, or on an exception.
		/// </summary>
		public bool StopRecording(RecordingAuthorizationMode recordingAuthorization)
		{
			try
			{
				// Unlike StartRecording, the property value is used whole; when the property is
				// absent, the id stored by StartRecording is used instead.
				string localRecId = Properties["x-cr-rec"];
				if(localRecId == null)
				{
					localRecId = GetUserData(ConversationExtraData.CURRENT_UNIQUEID) as string;
				}
				System.Diagnostics.Trace.WriteLine(string.Format("STOPREC {0}", localRecId), "zzzzzzzzzz");
				ICtiParty customer = MonitorId;
				string monId = null;
				if (customer != null)
					monId = customer.MonitorId;
				if (!String.IsNullOrEmpty(localRecId) && !String.IsNullOrEmpty(monId))
				{
					// The manager is found through the cache key saved by StartRecording, not by
					// rebuilding it, so later changes to settings do not matter here.
					string managerkey = GetUserData(ConversationExtraData.RECORDER_MANAGERS_CACHEKEY) as string;
					IApplicationServerCustomObject recorderManager = null;
					bool exists = false;
					if (managerkey != null)
					{
						lock (m_ManagerRecorders)
						{
							exists = m_ManagerRecorders.TryGetValue(managerkey, out recorderManager);
						}
					}
					// A missing manager is an error except in Stop mode, which still reports the
					// stop to the statistics and skips the manager call.
					if (recorderManager == null && recordingAuthorization != RecordingAuthorizationMode.Stop)
					{
						Monitoring.Log("Trying to stop recording on an inexisting recorder manager!", "SipConversation");
						return false;
					}
					else
					{
						try
						{
							int ret = -1;
							// Auto stops the recorder when the decremented count reaches 0; Stop
							// sets the count to 0 and stops only if it was non-zero before;
							// Suspend decrements, marks the recording suspended and always stops.
							// Any other mode leaves ret at -1, so nothing stops. Example: two
							// starts, then Auto, Auto gives counts 1 and 0, stopping on the
							// second.
							switch (recordingAuthorization)
							{
								case RecordingAuthorizationMode.Auto:
									ret = Interlocked.Decrement(ref m_RecordingCount);
									break;
								case RecordingAuthorizationMode.Stop:
									ret = Interlocked.Exchange(ref m_RecordingCount, 0);
									if (ret != 0)
										ret = 0;
									else
										ret = -1;
									break;
								case RecordingAuthorizationMode.Suspend:
									ret = Interlocked.Decrement(ref m_RecordingCount);
									m_Suspended = true;
									// but always manually stop when asked to do so
									ret = 0;
									break;
								default:
									break;
							}

							// Zero means stop now: the statistics stop is reported first, then the
							// manager is asked to stop the monitor id when a manager was found.
							if (ret == 0)
							{
								// Stop recording effectively
								Controller.StatPhoneContactRecordingStop(Properties["x-cr-con"]);

								if (recorderManager != null)
									recorderManager.Invoke("StopRecording", new object[] { monId });
							}
							return true;
						}
						catch (Exception ex)
						{
							Monitoring.Log(ex, "SipConversation");
						}
					}
				}
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "SipConversation");
			}
			return false;
		}

		/// <summary>
		/// Handles a leg state change in three cases: a normal leg dying while a bridge remains
		/// with no more than two talkers undoes the conference, any other death cancels a pending
		/// destination, and a leg reaching Talking completes one. The party wrapper is updated
		/// after that in every case.
		/// </summary>
		internal void EvtSipCallStateChanged(SipCall call)
		{
			bool failedTransferTriggered = false;
			// IsRealConference is read after the leg is already Dead, so the dying leg is no
			// longer counted. Example: three talkers on a bridge, one hangs up, two remain, so the
			// bridge is bypassed.
			if (!(call.IsRoleHoldServer || call.IsRoleConferenceBridge) && call.State == PartyState.Dead && !IsRealConference && IsConference)
			{
				SipCall p1 = null;
				SipCall p2 = null;
				UACore.LockRead(m_SipCallsSyncObject, "53AE79CA-8396-4070-84C1-E742ACB8FAB1", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (m_SipCalls[i].State == PartyState.Talking && !(m_SipCalls[i].IsRoleConferenceBridge || m_SipCalls[i].IsRoleHoldServer))
						{
							if (p1 == null)
							{
								p1 = m_SipCalls[i];
							}
							else
							{
								p2 = m_SipCalls[i];
								break;
							}
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "53AE79CA-8396-4070-84C1-E742ACB8FAB1");
				}
				// The two remaining talkers are joined directly: p2's current connection is
				// cleared first, then p1 connects to it, and the conference-off event is sent even
				// when fewer than two talkers were found.
				if (p1 != null && p2 != null)
				{
					if (p2.ConnectedTo != null)
						p2.ConnectedTo.Clear();
					p1.ConnectTo(p2, true);
				}
				HandleEvtConferenceStatusChanged(new object[] { m_Controller, this, false });
			}
			else if (call.State == PartyState.Dead)
			{
				// A death straight from Dialing or Ringing marks a failed transfer, which is
				// reported only after the party state has been updated at the end.
				if (call.OldState == PartyState.Dialing || call.OldState == PartyState.Ringing)
					failedTransferTriggered = true;
				SipCall p1 = null;
				UACore.LockRead(m_SipCallsSyncObject, "1CF406D5-3F74-4B0B-862C-DDE30409682A", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						// The first leg that lists the dead leg as a potential destination drops
						// it, so it no longer waits for that leg to answer.
						if (m_SipCalls[i].IsMatchingPotentialDestination(call))
						{
							p1 = m_SipCalls[i];
							break;
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "1CF406D5-3F74-4B0B-862C-DDE30409682A");
				}

				if (p1 != null)
					p1.RemovePotentialDestination(call);
			}
			else if (call.State == PartyState.Talking)
			{
				// Answering from Dialing or Ringing counts as a successful transfer, and the leg
				// that was waiting for this one finishes its connection to it.
				if (call.OldState == PartyState.Dialing || call.OldState == PartyState.Ringing)
					m_Core.TransferSucceeded(call);
				SipCall p1 = null;
				UACore.LockRead(m_SipCallsSyncObject, "3E6425C5-B1F9-4232-9699-092DDDA2AE26", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (m_SipCalls[i].IsMatchingPotentialDestination(call))
						{
							p1 = m_SipCalls[i];
							break;
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "3E6425C5-B1F9-4232-9699-092DDDA2AE26");
				}

				if (p1 != null)
					p1.FinishConnectTo(call);
			}
			m_CtiParties.SipCallStateChanged(call);
			if (failedTransferTriggered)
				m_Core.TransferFailed(call);
		}

		public void ProcessDtmf(SipCall call, byte[] dtmf)
		{
			m_CtiParties.ProcessDtmf(call, dtmf);
		}
		/// <summary>
		/// Triggers the ConversationDataChanged if needed.
		/// </summary>
		/// <param name="data">The new conversation data.</param>
		public void TriggerConversationDataChanged(NameValueCollection data)
		{
			ConversationProperties oldProperties = new ConversationProperties();
			oldProperties.Merge(m_Properties);
			m_Properties.Load(data);
			m_Core.PublishContactPropertiesOnDispatcher((GetUserData(ConversationExtraData.DISPATCHER_ID) as string), m_Properties.ToNameValueCollection());
			HandleEvtConversationDataChanged(new object[] { Controller, this, m_Properties.Subtract(oldProperties) });
		}

		# region Internal Events
		/// <summary>
		/// Hidden parties report only Dead and Talking, through the hidden-party events; visible
		/// parties map each state to its own event, and any state not listed is ignored.
		/// </summary>
		public void EvtPartyStateChanged(SipParty party, PartyState oldstate, PartyState newstate, int clearInfo)
		{
			if (party.Hidden)
			{
				if (newstate == PartyState.Dead)
					HandleEvtHiddenPartyDisconnected(new object[] { Controller, this, party, clearInfo });
				else if (newstate == PartyState.Talking)
					HandleEvtHiddenPartyConnected(new object[] { Controller, this, party });
			}
			else
			{
				switch (newstate)
				{
					case PartyState.Dead:
						HandleEvtPartyDisconnected(new object[] { Controller, this, party, clearInfo });
						break;
					case PartyState.Held:
						HandleEvtPartyHeld(new object[] { Controller, this, party });
						break;
					case PartyState.Dialing:
						HandleEvtPartyDialing(new object[] { Controller, this, party });
						break;
					case PartyState.Ringing:
						HandleEvtPartyRinging(new object[] { Controller, this, party });
						break;
					case PartyState.Offered:
						HandleEvtPartyOffered(new object[] { Controller, this, party });
						break;
					case PartyState.Talking:
						HandleEvtPartyConnected(new object[] { Controller, this, party });
						break;
					default:
						break;
				}
			}
		}

		/// <summary>
		/// Decodes the raw DTMF bytes with DtmfRelay and passes its Signal string to the controller
		/// event.
		/// </summary>
		public void EvtDtmfReceived(SipParty party, byte[] dtmf)
		{
			DtmfRelay relay = new DtmfRelay(dtmf);
			HandleEvtDtmfReceived(new object[] { Controller, this, party, relay.Signal });
		}

		/// <summary>
		/// Empty hook; the constructor and AddCall call it only when the party set accepts the new
		/// leg, and RemoveCall calls the removal hook only after a successful removal.
		/// </summary>
		public void EvtPartyAdded(SipParty party)
		{
		}

		public void EvtPartyRemoved(SipParty party)
		{
		}

		#endregion

		/// <summary>
		/// Kills every leg once the conversation has had a single party for longer than
		/// MaxMonoPartyDuration seconds. While the timestamp is MaxValue the difference is negative
		/// and never exceeds the limit. Example: limit 30, one party since 45 seconds ago, so every
		/// leg is killed.
		/// </summary>
		public void VerifyMonoParty()
		{
			DateTime now = DateTime.Now;
			double diff = 0;
			if ((diff = now.Subtract(m_TimeMonoParty).TotalSeconds) > m_Core.Settings.MaxMonoPartyDuration)
			{
				Monitoring.Log(String.Format("Clearing conversation {0} because it contains only one party for at least {1} seconds", m_Id, diff), "SipConversation", MonitoringLevel.UserActivity);
				try
				{
					// Exceptions from Kill are logged rather than rethrown, and the first
					// exception stops the loop, leaving the legs after it untouched.
					UACore.LockWrite(m_SipCallsSyncObject, "73C2EB69-876F-4F64-8D57-AF570FFDEE0D", "ZalriRex.SipServer.SipConversation.m_SipCalls");
					try
					{
						for (int i = 0; i < m_SipCalls.Count; i++)
						{
							m_SipCalls[i].Kill();
						}
					}
					finally
					{
						UACore.UnlockWrite(m_SipCallsSyncObject, "73C2EB69-876F-4F64-8D57-AF570FFDEE0D");
					}
				}
				catch (Exception ex)
				{
					Monitoring.Log(ex);
				}
			}
		}

		private void CheckRoles()
		{
			CheckRoles(null);
		}

		/// <summary>
		/// Promotes the first consulted agent to agent when there is no agent, or when the only
		/// agent is the party to ignore, such as one that just left; otherwise no role changes.
		/// </summary>
		private void CheckRoles(ICtiParty toignore)
		{
			// only if no role has been affected previously
			UACore.LockRead(m_SipCallsSyncObject, "C81BE62E-520F-46E6-A174-2EC3D1708E88", "ZalriRex.SipServer.SipConversation.m_SipCalls");
			try
			{
				if (Agent == null || Agent == toignore)
				{
					// fallback
					foreach (SipParty party in m_CtiParties)
					{
						if (party.IsRoleConsultedAgent)
						{
							party.Role = PartyRole.Agent;
							return;
						}
					}
				}
			}
			finally
			{
				UACore.UnlockRead(m_SipCallsSyncObject, "C81BE62E-520F-46E6-A174-2EC3D1708E88");
			}

		}

		/// <summary>
		/// True when any leg of this conversation reports being held by the given call.
		/// </summary>
		public bool IsCallHolder(SipCall call)
		{
			UACore.LockRead(m_SipCallsSyncObject, "0FD50CCC-2E34-4229-847D-8717D6AA2C85", "ZalriRex.SipServer.SipConversation.m_SipCalls");
			try
			{
				for (int i = 0; i < m_SipCalls.Count; i++)
				{
					if (m_SipCalls[i].IsHeldBy(call))
						return true;
				}
			}
			finally
			{
				UACore.UnlockRead(m_SipCallsSyncObject, "0FD50CCC-2E34-4229-847D-8717D6AA2C85");
			}
			return false;
		}

		/// <summary>
		/// Puts one leg on hold for the requestor and returns its party, or null when there is no
		/// requestor or no suitable leg. When no leg is given, the first other Talking leg
		/// connected to something is chosen, skipping hold and queue servers on either side of the
		/// connection.
		/// </summary>
		internal SipParty Hold(SipCall requestor, SipCall toBeHeld, bool SendOnlyRequestor)
		{
			if (requestor != null)
			{
				if (toBeHeld == null)
				{
					UACore.LockRead(m_SipCallsSyncObject, "F58FD09D-F959-47FC-AB0D-0B30C53F0F25", "ZalriRex.SipServer.SipConversation.m_SipCalls");
					try
					{
						for (int i = 0; i < m_SipCalls.Count; i++)
						{
							if (m_SipCalls[i] == requestor)
								continue;
							if (m_SipCalls[i].State != PartyState.Talking)
								continue;
							if (m_SipCalls[i].ConnectedTo == null)
								continue;
							if (m_SipCalls[i].ConnectedTo.IsRoleHoldServer)
								continue;
							if (m_SipCalls[i].IsRoleHoldServer)
								continue;
							if (m_SipCalls[i].ConnectedTo.IsRoleQueueServer)
								continue;
							if (m_SipCalls[i].IsRoleQueueServer)
								continue;
							toBeHeld = m_SipCalls[i];
							break;
						}
					}
					finally
					{
						UACore.UnlockRead(m_SipCallsSyncObject, "F58FD09D-F959-47FC-AB0D-0B30C53F0F25");
					}
				}
				if (toBeHeld != null)
				{
					// Without a hold-server resource the requestor holds the leg itself; with one,
					// the held party is connected to the hold server and then either the requestor
					// switches to send-only toward it or the leg records the requestor's address
					// as the holder.
					Destination d = Controller.GetResource(this, PartyRole.HoldServer);
					if(d == null)
						requestor.Hold(toBeHeld);
					else
					{
						m_CtiParties[toBeHeld].ConnectTo(d, false, true);
						if(SendOnlyRequestor)
							requestor.SendOnly(toBeHeld);
						else
							toBeHeld.HeldByAssociationId = requestor.Address;
					}
					return m_CtiParties[toBeHeld];
				}
				else
				{
					Monitoring.Log(String.Format("Could not find a valid party to apply hold while processing hold request from party {0} in conversation {1}", requestor.ID, Id), MonitoringLevel.UserActivity);
				}
			}
			return null;
		}

		/// <summary>
		/// Same leg selection as the other Hold overload, but the hold server is the given
		/// destination, wrapped as a hold-server destination marked "external", instead of a
		/// resource from the controller.
		/// </summary>
		internal SipParty Hold(SipCall requestor, SipCall toBeHeld, bool SendOnlyRequestor, string destination)
		{
			if (requestor != null)
			{
				if (toBeHeld == null)
				{
					UACore.LockRead(m_SipCallsSyncObject, "F58FD09D-F959-47FC-AB0D-0B30C53F0F25", "ZalriRex.SipServer.SipConversation.m_SipCalls");
					try
					{
						for (int i = 0; i < m_SipCalls.Count; i++)
						{
							if (m_SipCalls[i] == requestor)
								continue;
							if (m_SipCalls[i].State != PartyState.Talking)
								continue;
							if (m_SipCalls[i].ConnectedTo == null)
								continue;
							if (m_SipCalls[i].ConnectedTo.IsRoleHoldServer)
								continue;
							if (m_SipCalls[i].IsRoleHoldServer)
								continue;
							if (m_SipCalls[i].ConnectedTo.IsRoleQueueServer)
								continue;
							if (m_SipCalls[i].IsRoleQueueServer)
								continue;
							toBeHeld = m_SipCalls[i];
							break;
						}
					}
					finally
					{
						UACore.UnlockRead(m_SipCallsSyncObject, "F58FD09D-F959-47FC-AB0D-0B30C53F0F25");
					}
				}
				if (toBeHeld != null)
				{
					m_CtiParties[toBeHeld].ConnectTo(new Destination(destination, PartyRole.HoldServer, "external", false), false, false);
					if(SendOnlyRequestor)
						requestor.SendOnly(toBeHeld);
					else
						toBeHeld.HeldByAssociationId = requestor.Address;
					return m_CtiParties[toBeHeld];
				}
				else
				{
					Monitoring.Log(String.Format("Could not find a valid party to apply hold while processing hold request from party {0} in conversation {1}", requestor.ID, Id), MonitoringLevel.UserActivity);
				}
			}
			return null;
		}
		/// <summary>
		/// Makes the requestor send-only toward the chosen leg, which is picked with the same
		/// filters as Hold; the result is true even when no leg was found and only a log line was
		/// written.
		/// </summary>
		internal bool SystemBlackHole(SipCall requestor, SipCall toBeHeld)
		{
			if (requestor != null)
			{
				if (toBeHeld == null)
				{
					UACore.LockRead(m_SipCallsSyncObject, "F58FD09D-F959-47FC-AB0D-0B30C53F0F25", "ZalriRex.SipServer.SipConversation.m_SipCalls");
					try
					{
						for (int i = 0; i < m_SipCalls.Count; i++)
						{
							if (m_SipCalls[i] == requestor)
								continue;
							if (m_SipCalls[i].State != PartyState.Talking)
								continue;
							if (m_SipCalls[i].ConnectedTo == null)
								continue;
							if (m_SipCalls[i].ConnectedTo.IsRoleHoldServer)
								continue;
							if (m_SipCalls[i].IsRoleHoldServer)
								continue;
							if (m_SipCalls[i].ConnectedTo.IsRoleQueueServer)
								continue;
							if (m_SipCalls[i].IsRoleQueueServer)
								continue;
							toBeHeld = m_SipCalls[i];
							break;
						}
					}
					finally
					{
						UACore.UnlockRead(m_SipCallsSyncObject, "F58FD09D-F959-47FC-AB0D-0B30C53F0F25");
					}
				}
				if (toBeHeld != null)
				{
					requestor.SendOnly(toBeHeld);
				}
				else
				{
					Monitoring.Log(String.Format("Could not find a valid party to apply system black hole while processing hold request from party {0} in conversation {1}", requestor.ID, Id), MonitoringLevel.UserActivity);
				}
			}
			return true;
		}

		/// <summary>
		/// Reverses the black hole by switching the requestor back to send-receive toward the given
		/// leg; no leg is searched for here, and the result is always true.
		/// </summary>
		internal bool UndoSystemBlackHole(SipCall requestor, SipCall toBeRetrieved)
		{
			if (requestor != null)
			{
				if (toBeRetrieved != null)
				{
					requestor.SendRcv(toBeRetrieved);
				}
				else
				{
					Monitoring.Log(String.Format("Could not find a valid party to apply system black hole while processing hold request from party {0} in conversation {1}", requestor.ID, Id), MonitoringLevel.UserActivity);
				}
			}
			return true;
		}

		/// <summary>
		/// Retrieves a held leg for the requestor and returns its party, or null. Without an
		/// explicit leg, the legs are copied under the read lock and sorted by connect time outside
		/// it; the earliest held leg is chosen, and any later leg that is neither held, the
		/// requestor, nor a hold server aborts the retrieve.
		/// </summary>
		internal SipParty Retrieve(SipCall requestor, SipCall toBeRetrieved)
		{
			if (requestor != null)
			{
				if (toBeRetrieved == null)
				{
					List<SipCall> calls;
					UACore.LockRead(m_SipCallsSyncObject, "E354256C-A331-4595-A905-45C252D32DE2", "ZalriRex.SipServer.SipConversation.m_SipCalls");
					try
					{
						calls = new List<SipCall>(m_SipCalls);
					}
					finally
					{
						UACore.UnlockRead(m_SipCallsSyncObject, "E354256C-A331-4595-A905-45C252D32DE2");
					}
					calls.Sort(new SipCallComparer());

					bool exists = false;
					// Only legs after the first held one in connect order are checked. Example:
					// [requestor talking, customer held, hold server] picks the customer, while
					// [customer held, third party talking] returns null.
					for (int i = 0; i < calls.Count; i++)
					{
						if (exists)
						{
							if (calls[i] != null &&
								m_CtiParties[calls[i]].State != PartyState.Held &&
								calls[i] != requestor &&
								!calls[i].IsRoleHoldServer)
							{
								Monitoring.Log("Trying to retrieve a call while being already connected!", "SipConversation");
								return null;
							}
						}
						else
						{
							if (calls[i] != null && m_CtiParties[calls[i]].State == PartyState.Held)
							{
								exists = true;
								toBeRetrieved = calls[i];
							}
						}
					}
				}
				if (toBeRetrieved != null)
				{
					SipParty toBeRetrievedParty = m_CtiParties[toBeRetrieved];
					// A leg held through a hold server is reconnected: if switching the requestor
					// to send-receive succeeds, the requestor waits for that leg; otherwise the
					// held party connects back to the requestor directly. Other held legs use the
					// requestor's own Retrieve.
					if (toBeRetrievedParty.State == PartyState.Held && (toBeRetrieved.HoldServer != null))
					{
						if (requestor.SendRcv(toBeRetrieved))
						{
							requestor.WaitingConnectTo = toBeRetrieved;
						}
						else
						{
							toBeRetrievedParty.ConnectTo(m_CtiParties[requestor], false);
						}
					}
					else
						requestor.Retrieve(toBeRetrieved);
					return m_CtiParties[toBeRetrieved];
				}
				else
				{
					Monitoring.Log(String.Format("Could not find a valid party to apply retrieve while processing retrieve request from party {0} in conversation {1}", requestor.ID, Id), MonitoringLevel.UserActivity);
				}
			}
			return null;
		}

		/// <summary>
		/// Same selection as the retrieve scan but without excluding any requestor; when no leg is
		/// held, p stays null and that null goes to the indexer.
		/// </summary>
		public ICtiParty GetToBeRetrieved()
		{
			SipCall p = null;
			UACore.LockRead(m_SipCallsSyncObject, "CE8F54B7-03EB-4812-A73D-E03664DBDE88", "ZalriRex.SipServer.SipConversation.m_SipCalls");
			List<SipCall> calls;
			try
			{
				calls = new List<SipCall>(m_SipCalls);
			}
			finally
			{
				UACore.UnlockRead(m_SipCallsSyncObject, "CE8F54B7-03EB-4812-A73D-E03664DBDE88");
			}
			calls.Sort(new SipCallComparer());
			bool exists = false;
			for (int i = 0; i < calls.Count; i++)
			{
				if (exists)
				{
					if (calls[i] != null &&
						m_CtiParties[calls[i]].State != PartyState.Held &&
						!calls[i].IsRoleHoldServer)
					{
						Monitoring.Log("Trying to retrieve a call while being already connected!", "SipConversation");
						return null;
					}
				}
				else
				{
					if (calls[i] != null && m_CtiParties[calls[i]].State == PartyState.Held)
					{
						exists = true;
						p = calls[i];
					}
				}
			}
			return m_CtiParties[p];
		}

		/// <summary>
		/// Scans from the newest leg back to the oldest and returns the first other party that is
		/// Talking, is not a hold server or conference bridge, and whose address is not the
		/// placeholder "ringing".
		/// </summary>
		private SipCall GetRelatedSipCall(ICtiParty requestor)
		{
			if (requestor != null)
			{
				UACore.LockRead(m_SipCallsSyncObject, "BEC3853A-51C3-4C5B-B6F0-D24EB69BE965", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = m_SipCalls.Count - 1; i >= 0; i--)
					{
						ICtiParty party1 = m_CtiParties[m_SipCalls[i]];
						if (party1 != requestor &&
							party1.State == PartyState.Talking &&
							!party1.IsRoleHoldServer &&
							party1.Address != "ringing" &&
							!party1.IsRoleConferenceBridge)
						{
							return m_SipCalls[i];
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "BEC3853A-51C3-4C5B-B6F0-D24EB69BE965");
				}
			}
			return null;
		}

		/// <summary>
		/// Scans oldest first and also accepts Ringing and Dialing parties; unlike the Talking-only
		/// lookup, a conference bridge is not excluded.
		/// </summary>
		private SipCall GetRelatedDialingSipCall(ICtiParty requestor)
		{
			if (requestor != null)
			{

				UACore.LockRead(m_SipCallsSyncObject, "EB7C3873-67FE-4C2C-B841-9A66E762C253", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						ICtiParty party1 = m_CtiParties[m_SipCalls[i]];
						if (party1 != requestor &&
							(party1.State == PartyState.Talking || party1.State == PartyState.Ringing || party1.State == PartyState.Dialing) &&
							!party1.IsRoleHoldServer &&
							party1.Address != "ringing")
						{
							return m_SipCalls[i];
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "EB7C3873-67FE-4C2C-B841-9A66E762C253");
				}
			}
			return null;
		}

		/// <summary>
		/// The first other Talking leg in list order, with no role filter at all.
		/// </summary>
		public SipCall GetRelatedSipCall(SipCall call)
		{
			if (call != null)
			{
				UACore.LockRead(m_SipCallsSyncObject, "97EBA5A7-4AC6-4BFE-BB23-466C5793CE51", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (m_SipCalls[i] != call && m_SipCalls[i].State == PartyState.Talking)
							return m_SipCalls[i];
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "97EBA5A7-4AC6-4BFE-BB23-466C5793CE51");
				}
			}
			return null;
		}

		/// <summary>
		/// The first other party that is Talking or Held and is not a hold server; used when no
		/// Talking counterpart exists, for instance because it is on hold.
		/// </summary>
		private ICtiParty GetUnconstrainedRelatedParty(ICtiParty party)
		{
			if (party != null)
			{
				UACore.LockRead(m_SipCallsSyncObject, "732243C2-B789-47A0-86BE-B579BF153B54", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						ICtiParty party1 = m_CtiParties[m_SipCalls[i]];
						if (party1 != party &&
							(party1.State == PartyState.Talking || party1.State == PartyState.Held) &&
							!party1.IsRoleHoldServer)
						{
							return party1;
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "732243C2-B789-47A0-86BE-B579BF153B54");
				}
			}
			return null;
		}


		/// <summary>
		/// Same filter as GetRelatedDialingSipCall, but it returns the party rather than the leg.
		/// </summary>
		private ICtiParty GetRelatedDialingParty(ICtiParty requestor)
		{
			if (requestor != null)
			{
				UACore.LockRead(m_SipCallsSyncObject, "6CE4D868-AF1C-4F9A-BFE9-D3EB440B46D6", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						ICtiParty party1 = m_CtiParties[m_SipCalls[i]];
						if (party1 != requestor &&
							(party1.State == PartyState.Talking || party1.State == PartyState.Ringing || party1.State == PartyState.Dialing) &&
							!party1.IsRoleHoldServer &&
							party1.Address != "ringing")
						{
							return party1;
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "6CE4D868-AF1C-4F9A-BFE9-D3EB440B46D6");
				}
			}
			return null;
		}

		/// <summary>
		/// Reverse lookup from a party to its leg, comparing party references.
		/// </summary>
		public SipCall GetSipCall(ICtiParty party)
		{
			if (party != null)
			{
				UACore.LockRead(m_SipCallsSyncObject, "5B4BB3D0-AD43-4929-9133-699F476076CC", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						ICtiParty party1 = m_CtiParties[m_SipCalls[i]];
						if (party1 == party)
						{
							return m_SipCalls[i];
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "5B4BB3D0-AD43-4929-9133-699F476076CC");
				}
			}
			return null;
		}

		/// <summary>
		/// Asks the controller, with the requestor's party, whether a popup to the destination is
		/// allowed.
		/// </summary>
		internal bool EvtPopupRequested(SipCall requestor, string destination)
		{
			return Controller.EvtPopupRequested(this, m_CtiParties[requestor], destination);
		}

		internal bool EvtTransferRequested(SipCall requestor, string destination)
		{
			return Controller.EvtTransferRequested(this, m_CtiParties[requestor], destination);
		}

		internal void EvtTransferSucceeded()
		{
			HandleEvtTransferSucceeded(new object[] { Controller, this });
		}

		internal void EvtTransferFailed()
		{
			HandleEvtTransferFailed(new object[] { Controller, this });
		}

		/// <summary>
		/// The number of active parties in this conversation
		/// </summary>
		public int ActiveParties
		{
			get
			{
				ICtiParty[] parties = Parties;
				int result = parties.Length;
				for (int i = 0; i < parties.Length; i++)
				{
					if (parties[i].State == PartyState.Dead ||
						!(parties[i].IsRoleAgent || parties[i].IsRoleConsultedAgent || parties[i].IsRoleCustomer || parties[i].IsRoleUnknown))
						result--;
				}
				return result;
			}
		}

		/// <summary>
		/// They are the not ephemeral parties
		/// </summary>
		public ICtiParty[] Parties
		{
			// Takes no lock here; the party set produces the array itself, leaving out ephemeral
			// parties.
			get
			{
				return m_CtiParties.ToArray(false);
			}
		}

		/// <summary>
		/// Wheter ephemeral or not: they are all the parties
		/// </summary>
		public ICtiParty[] AllParties
		{
			get
			{
				return m_CtiParties.ToArray(true);
			}
		}

		public ICtiParty ConferenceBridge
		{
			get
			{
				UACore.LockRead(m_SipCallsSyncObject, "D9714252-3A99-4160-B70A-60F38E219F3B", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (m_CtiParties[m_SipCalls[i]].IsRoleConferenceBridge)
						{
							return m_CtiParties[m_SipCalls[i]];
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "D9714252-3A99-4160-B70A-60F38E219F3B");
				}
				return null;
			}
		}

		/// <summary>
		/// Picks the agent in priority order: a pure agent that is not held, returned at once; then
		/// a party that is both agent and customer and not held; then a held pure agent; then a
		/// held agent-customer. An exception while reading one leg skips that leg.
		/// </summary>
		public ICtiParty Agent
		{
			get
			{
				ICtiParty result = null;
				ICtiParty result2 = null;
				ICtiParty result3 = null;
				UACore.LockRead(m_SipCallsSyncObject, "46BBDB0C-EEC7-4F5D-A10F-D0F79F3009BF", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						try
						{
							if (m_CtiParties[m_SipCalls[i]].IsRoleAgent)
							{
								if (m_CtiParties[m_SipCalls[i]].IsRoleCustomer)
								{
									if (m_CtiParties[m_SipCalls[i]].State != PartyState.Held)
										result2 = m_CtiParties[m_SipCalls[i]];
									else
										result3 = m_CtiParties[m_SipCalls[i]];
								}
								else
								{
									if (m_CtiParties[m_SipCalls[i]].State != PartyState.Held)
										return m_CtiParties[m_SipCalls[i]];

									result = m_CtiParties[m_SipCalls[i]];
								}
							}
						}
						catch (Exception)
						{
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "46BBDB0C-EEC7-4F5D-A10F-D0F79F3009BF");
				}
				if (result2 != null)
					return result2;
				if (result != null)
					return result;
				return result3;
			}
		}

		/// <summary>
		/// Returns the first consulted agent that is not held; if all are held, the last one seen
		/// in list order.
		/// </summary>
		public ICtiParty ConsultedAgent
		{
			get
			{
				ICtiParty result = null;
				UACore.LockRead(m_SipCallsSyncObject, "19B58B98-BB97-4F92-B58B-84417EA54A59", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (m_CtiParties[m_SipCalls[i]].IsRoleConsultedAgent)
						{
							if (m_CtiParties[m_SipCalls[i]].State != PartyState.Held)
								return m_CtiParties[m_SipCalls[i]];
							result = m_CtiParties[m_SipCalls[i]];
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "19B58B98-BB97-4F92-B58B-84417EA54A59");
				}
				return result;
			}
		}

		public ICtiParty Customer
		{
			get
			{
				UACore.LockRead(m_SipCallsSyncObject, "C2B0ADFB-2DA1-4CAF-82D9-3812EA721379", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (m_CtiParties[m_SipCalls[i]].IsRoleCustomer)
						{
							return m_CtiParties[m_SipCalls[i]];
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "C2B0ADFB-2DA1-4CAF-82D9-3812EA721379");
				}
				return null;
			}
		}

		/// <summary>
		/// A ringer counts as a preprocessor here, and the first match in list order wins.
		/// </summary>
		public ICtiParty Preprocessor
		{
			get
			{
				UACore.LockRead(m_SipCallsSyncObject, "07632090-AC85-489F-B5F0-EC2D0B0A2368", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (m_CtiParties[m_SipCalls[i]].IsRolePreprocessor || m_CtiParties[m_SipCalls[i]].IsRoleRinger)
						{
							return m_CtiParties[m_SipCalls[i]];
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "07632090-AC85-489F-B5F0-EC2D0B0A2368");
				}
				return null;
			}
		}

		public ICtiParty AmdServer
		{
			get
			{
				UACore.LockRead(m_SipCallsSyncObject, "6301CD9D-1FF2-4DDB-A789-F1D760C85ED2", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (m_CtiParties[m_SipCalls[i]].IsRoleAmdServer)
						{
							return m_CtiParties[m_SipCalls[i]];
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "6301CD9D-1FF2-4DDB-A789-F1D760C85ED2");
				}
				return null;
			}
		}

		public ICtiParty QueueServer
		{
			get
			{
				UACore.LockRead(m_SipCallsSyncObject, "0584B6FB-37D9-4030-8D7F-585DD3A95875", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (m_CtiParties[m_SipCalls[i]].IsRoleQueueServer)
						{
							return m_CtiParties[m_SipCalls[i]];
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "0584B6FB-37D9-4030-8D7F-585DD3A95875");
				}
				return null;
			}
		}

		public ICtiParty Announcer
		{
			get
			{
				UACore.LockRead(m_SipCallsSyncObject, "50287B80-BCBF-4867-833D-27C59CE98EC9", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (m_CtiParties[m_SipCalls[i]].IsRoleAnnouncer)
						{
							return m_CtiParties[m_SipCalls[i]];
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "50287B80-BCBF-4867-833D-27C59CE98EC9");
				}
				return null;
			}
		}

		/// <summary>
		/// Returns the party, not the id: the customer when it has a monitor id, otherwise the
		/// first party in list order with a non-empty monitor id, or null.
		/// </summary>
		public ICtiParty MonitorId
		{
			get
			{
				ICtiParty party = this.Customer;
				if (party != null && !String.IsNullOrEmpty(party.MonitorId))
					return party;
				else
				{
					UACore.LockRead(m_SipCallsSyncObject, "C2B0ADFB-2DA1-4CAF-82D9-3812EA72137Z", "ZalriRex.SipServer.SipConversation.m_SipCalls");
					try
					{
						for (int i = 0; i < m_SipCalls.Count; i++)
						{
							party = m_CtiParties[m_SipCalls[i]];
							if (!String.IsNullOrEmpty(party.MonitorId))
							{
								return party;
							}
						}
					}
					finally
					{
						UACore.UnlockRead(m_SipCallsSyncObject, "C2B0ADFB-2DA1-4CAF-82D9-3812EA72137Z");
					}
					return null;
				}
			}
		}

		public ICtiParty MonitoringServer
		{
			get
			{
				UACore.LockRead(m_SipCallsSyncObject, "8B2C22FE-6A01-48A2-B6FD-F2834D9C0CD8", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (m_CtiParties[m_SipCalls[i]].IsRoleMonitoringServer)
						{
							return m_CtiParties[m_SipCalls[i]];
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "8B2C22FE-6A01-48A2-B6FD-F2834D9C0CD8");
				}
				return null;
			}
		}

		/// <summary>
		/// Any leg whose party has the conference bridge role makes this a conference, whatever the
		/// number of talkers; IsRealConference counts the talkers.
		/// </summary>
		public bool IsConference
		{
			get
			{
				UACore.LockRead(m_SipCallsSyncObject, "B9000BB9-4B35-47EC-99C5-B974E61BF81C", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (m_CtiParties[m_SipCalls[i]].IsRoleConferenceBridge)
						{
							return true;
						}
					}
					return false;
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "B9000BB9-4B35-47EC-99C5-B974E61BF81C");
				}
			}
		}

		/// <summary>
		/// True when a non-empty monitor link id is stored in user data.
		/// </summary>
		public bool IsMonitoringConversation
		{
			get
			{
				string monitor = GetUserData(ConversationExtraData.MONITOR_LINKID) as string;
				if (!string.IsNullOrEmpty(monitor))
					return true;
				return false;
			}
		}

		/// <summary>
		/// Returns the first leg whose party address equals the argument exactly, skipping parties
		/// that are null or have no address.
		/// </summary>
		public SipCall GetSipCallByAddress(string address)
		{
			UACore.LockRead(m_SipCallsSyncObject, "5787E3A8-A655-4296-A3F9-BC26BFAB0BEE", "ZalriRex.SipServer.SipConversation.m_SipCalls");
			try
			{
				for (int i = 0; i < m_SipCalls.Count; i++)
				{
					ICtiParty party = m_CtiParties[m_SipCalls[i]];
					if (party != null && party.Address != null && party.Address.Equals(address))
						return m_SipCalls[i];
				}
			}
			finally
			{
				UACore.UnlockRead(m_SipCallsSyncObject, "5787E3A8-A655-4296-A3F9-BC26BFAB0BEE");
			}
			return null;
		}

		public ICtiParty GetPartyByAddress(string address)
		{
			UACore.LockRead(m_SipCallsSyncObject, "2572A7B4-48DD-4D61-9E74-9CCF86FEEC13", "ZalriRex.SipServer.SipConversation.m_SipCalls");
			try
			{
				for (int i = 0; i < m_SipCalls.Count; i++)
				{
					ICtiParty party = m_CtiParties[m_SipCalls[i]];
					if (party.Address != null && party.Address.Equals(address))
						return party;
				}
			}
			finally
			{
				UACore.UnlockRead(m_SipCallsSyncObject, "2572A7B4-48DD-4D61-9E74-9CCF86FEEC13");
			}
			return null;
		}

		/// <summary>
		/// The first other Talking party that is not a hold server; unlike GetRelatedSipCall, a
		/// conference bridge or a "ringing" placeholder can be returned.
		/// </summary>
		public ICtiParty GetRelatedParty(ICtiParty party)
		{
			if (party != null)
			{
				UACore.LockRead(m_SipCallsSyncObject, "DF6A37AD-F057-4E5B-8828-7AF7C1FC1150", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						ICtiParty party1 = m_CtiParties[m_SipCalls[i]];
						if (party1 != party &&
							party1.State == PartyState.Talking &&
							!party1.IsRoleHoldServer)
						{
							return party1;
						}
					}
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "DF6A37AD-F057-4E5B-8828-7AF7C1FC1150");
				}
			}
			return null;
		}

		public IConversationProperties Properties
		{
			get
			{
				return m_Properties;
			}
		}

		/// <summary>
		/// Inserts or overwrites, so the last value stored for a key always wins.
		/// </summary>
		public void SetUserData(ConversationExtraData extraData, object value)
		{
			m_UserData.AddOrUpdate(extraData, value, (k, v) => value);
		}

		/// <summary>
		/// Returns null when the key has never been set or was removed.
		/// </summary>
		public object GetUserData(ConversationExtraData extraData)
		{
			object value;
			m_UserData.TryGetValue(extraData, out value);
			return value;
		}

		public void ClearUserData()
		{
			m_UserData.Clear();
		}

		/// <summary>
		/// The keys are read from the dictionary's snapshot of its keys, so removing entries while
		/// looping is allowed; each key is checked against the exclusion list with a linear
		/// Contains.
		/// </summary>
		public void ClearUserData(IEnumerable<ConversationExtraData> exclusions)
		{
			var toremove = m_UserData.Keys.Where((k) => !exclusions.Contains(k));
			object p;
			foreach (var k in toremove)
			{
				m_UserData.TryRemove(k, out p);
			}
		}

		public object RemoveUserData(ConversationExtraData extraData)
		{
			object value;
			m_UserData.TryRemove(extraData, out value);
			return value;
		}

		/// <summary>
		/// Hands out the live dictionary itself, so changes made by the caller are seen by this
		/// conversation.
		/// </summary>
		public ConcurrentDictionary<ConversationExtraData, object> GetUserDataCollection()
		{
			return m_UserData;
		}

		/// <summary>
		/// Holds through the requestor's last active leg and switches the requestor to send-only. A
		/// requestor that is not a SipParty throws at the cast result, and the exception comes back
		/// inside the PartyResult.
		/// </summary>
		public PartyResult Hold(ICtiParty requestor)
		{
			try
			{
				return new PartyResult(Hold((requestor as SipParty).LastActive, null, true));
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex);
				return new PartyResult(ex);
			}
		}

		public PartyResult Hold(ICtiParty requestor, string destination)
		{
			try
			{
				return new PartyResult(Hold((requestor as SipParty).LastActive, null, true, destination));
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex);
				return new PartyResult(ex);
			}
		}

		public bool SystemBlackHole(ICtiParty requestor, ICtiParty inRelation)
		{
			try
			{
				return SystemBlackHole((requestor as SipParty).LastActive, (inRelation as SipParty).LastActive);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex);
				return false;
			}
		}

		public bool UndoSystemBlackHole(ICtiParty requestor, ICtiParty inRelation)
		{
			try
			{
				return UndoSystemBlackHole((requestor as SipParty).LastActive, (inRelation as SipParty).LastActive);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex);
				return false;
			}
		}

		/// <summary>
		/// Same as Hold except that the held leg records the requestor's address instead of the
		/// requestor going send-only.
		/// </summary>
		public PartyResult SystemHold(ICtiParty requestor)
		{
			try
			{
				return new PartyResult(Hold((requestor as SipParty).LastActive, null, false));
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex);
				return new PartyResult(ex);
			}
		}

		public PartyResult Retrieve(ICtiParty requestor)
		{
			try
			{
				return new PartyResult(Retrieve((requestor as SipParty).LastActive, null));
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex);
				return new PartyResult(ex);
			}
		}

		public PartyResult Retrieve(ICtiParty requestor, ICtiParty toRetrieve)
		{
			try
			{
				return new PartyResult(Retrieve((requestor as SipParty).LastActive, (toRetrieve as SipParty).LastActive));
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex);
				return new PartyResult(ex);
			}
		}

		/// <summary>
		/// True when every leg other than the requestor's last active one is held, a hold server or
		/// an announcer; a conversation with no other legs counts as holding everyone.
		/// </summary>
		public bool IsHoldingEveryone(ICtiParty requestor)
		{
			UACore.LockRead(m_SipCallsSyncObject, "849E54E7-98C1-42DC-A3B0-D3A234D05382", "ZalriRex.SipServer.SipConversation.m_SipCalls");
			try
			{
				SipCall exclude = (requestor as SipParty).LastActive;
				for (int i = 0; i < m_SipCalls.Count; i++)
				{
					if (m_SipCalls[i] != exclude &&
						m_CtiParties[m_SipCalls[i]].State != PartyState.Held &&
						!m_CtiParties[m_SipCalls[i]].IsRoleHoldServer &&
						!m_CtiParties[m_SipCalls[i]].IsRoleAnnouncer)
					{
						return false;
					}
				}
			}
			finally
			{
				UACore.UnlockRead(m_SipCallsSyncObject, "849E54E7-98C1-42DC-A3B0-D3A234D05382");
			}
			return true;
		}

		/// <summary>
		/// Holds and then retrieves for the same requestor; if the hold fails its result is
		/// returned and no retrieve is tried.
		/// </summary>
		public PartyResult Alternate(ICtiParty requestor)
		{
			PartyResult result = Hold(requestor);
			if (result.IsSuccess)
				return Retrieve(requestor);
			return result;
		}

		public PartyResult MakeCall(ICtiParty requestor, Destination destination)
		{
			return MakeCall(requestor, destination, false);
		}

		public PartyResult MakeCall(ICtiParty requestor, Destination destination, bool allowAgentConversationReuse)
		{
			return MakeCall(requestor, destination, allowAgentConversationReuse, false);
		}

		/// <summary>
		/// Agent destinations, other than the special address "customer", may reuse an agent leg
		/// the core already knows by device address, if that leg is not dying or its device keeps
		/// the connection open. Otherwise the destination is resolved through internal mappings and
		/// the requestor dials it.
		/// </summary>
		public PartyResult MakeCall(ICtiParty requestor, Destination destination, bool allowAgentConversationReuse, bool ensureNoAnnoucer)
		{
			try
			{
				try
				{
					// check internal routes
					if (((destination.Role & PartyRole.Agent) == PartyRole.Agent || (destination.Role & PartyRole.ConsultedAgent) == PartyRole.ConsultedAgent) &&
						(destination.Address == null || destination.Address != "customer"))
					{
						// We assume parties are agents
						SipCall reusable = m_Core.GetSipCallByDeviceAddress(destination.Address);
						if (reusable != null && (!reusable.Dying || reusable.Device != null && reusable.Device.KeepConnectionOpened))
						{
							SipConversation other = reusable.Conversation;
							bool empty = false;
							if (other != null)
							{
								if (other.Parties.Length == 0)
								{
									// Everything is clear
									empty = true;
								}
							}

							// DisableAgentConversationReuse: 2 refuses when the other conversation
							// still has parties; 1 refuses unless the caller allows reuse; 0 or
							// less reuses. Example: setting 1, reuse not allowed, busy
							// conversation gives "There is already an agent connection".
							if (!empty && (m_Core.Settings.DisableAgentConversationReuse == 2 || m_Core.Settings.DisableAgentConversationReuse == 1 && !allowAgentConversationReuse))
							{
								return new PartyResult(ResultCode.None, "There is already an agent connection");
							}
							else if (empty || (allowAgentConversationReuse || m_Core.Settings.DisableAgentConversationReuse <= 0))
							{
								// When reuse is permitted by the flag or the setting, a
								// consulted-agent destination is rejected; with setting 2 and an
								// empty conversation it goes on to reuse.
								if ((allowAgentConversationReuse || m_Core.Settings.DisableAgentConversationReuse <= 0) && (destination.Role & PartyRole.ConsultedAgent) == PartyRole.ConsultedAgent)
								{
									return new PartyResult(ResultCode.ParameterError, "The consultation destination is not available");
								}
								reusable.Hidden = false;
								reusable.Dying = false;
								SipConversation other2 = reusable.Conversation;
								SipParty otherSipParty = other2.m_CtiParties[reusable];
								Monitoring.Log(String.Format("Found reusable agent call with address {0} and state {1} ({2}, {3})", destination.Address, reusable.State, other2.Parties.Length, other2.ActiveParties), "SipConversation");

								// Only a Talking or Held agent leg can be moved; any other state
								// means a call to that agent is still in progress.
								if (reusable.State != PartyState.Talking && reusable.State != PartyState.Held)
									return new PartyResult(ResultCode.None, "There is already an agent call in progress");

								// If the agent leg sits in another conversation that still has a
								// party not yet held by the agent, that conversation is first
								// cleared when it is a monitoring one, or system-held otherwise,
								// before the leg is moved here.
								if (!other2.Id.Equals(Id) && other2.Parties.Length > 1 && !other2.IsHoldingEveryone(otherSipParty))
								{
									if (other2.IsMonitoringConversation)
										other2.Clear(otherSipParty);
									else
										other2.SystemHold(otherSipParty);
								}
								reusable.ChangeConversation(this, false);
								// Unless the caller forbids it, the moved leg is first sent to the
								// announcer resource when one is configured, and AppliedRouting is
								// returned; otherwise the requestor connects straight to the
								// agent's party.
								if (!ensureNoAnnoucer)
								{
									string uri = GetResourceUri(ResourceRole.Announcer);
									if (!string.IsNullOrEmpty(uri))
									{
										reusable.ConnectTo(new SipURI(uri), PartyRole.AnnouncerConnected, false, false, "announcer", false, false, false);
										return new PartyResult(ResultCode.AppliedRouting);
									}
								}
								return new PartyResult((requestor as SipParty).DevConnectTo(m_CtiParties[reusable]));
							}
						}
					}

					// check redirection servers
					string switchconsultid = m_Core.InternalDestination(destination.RawValue);
					if (!String.IsNullOrEmpty(switchconsultid))
					{
						destination = m_Controller.GetInternalDestinationMapping(this, destination, switchconsultid);
					}
					if (destination != null)
					{
						if (!String.IsNullOrEmpty(destination.RawValue))
						{
							if (requestor == null)
								return new PartyResult(ResultCode.None, "Requestor is null in MakeCall");
							return new PartyResult((requestor as SipParty).ConnectTo(destination, false, destination.Hidden));
						}
						else
							return new PartyResult(ResultCode.AppliedRouting);
					}
					else
						return new PartyResult(ResultCode.None);
				}
				finally
				{
				}
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex);
				return new PartyResult(ex);
			}
		}

		/// <summary>
		/// When requestor and destination are the same party, the party is put in a black hole and
		/// returned on success; otherwise the requestor connects to the destination party.
		/// </summary>
		public PartyResult MakeCall(ICtiParty requestor, ICtiParty destination)
		{
			try
			{
				if (requestor == destination)
				{
					try
					{
						if ((requestor as SipParty).BlackHole())
							return new PartyResult(destination);
						return new PartyResult(ResultCode.None);
					}
					finally
					{
					}
				}
				else
				{
					return new PartyResult((requestor as SipParty).ConnectTo(destination, false));
				}
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex);
				return new PartyResult(ex);
			}
		}

		/// <summary>
		/// Dials a destination without a requestor. Agent legs are reused as in the other MakeCall,
		/// but only setting 2 with a busy conversation refuses, and setting 1 falls through to a
		/// new call; a reused leg raises a synthetic Dialing to Talking event. Otherwise a new
		/// SipCall is built from the destination URI.
		/// </summary>
		public PartyResult MakeCall(Destination destination)
		{
			SipCall result = null;
			try
			{
				if (((destination.Role & PartyRole.Agent) == PartyRole.Agent || (destination.Role & PartyRole.ConsultedAgent) == PartyRole.ConsultedAgent) && (destination.Address == null || destination.Address != "customer"))
				{
					// We assume parties are agents
					result = m_Core.GetSipCallByDeviceAddress(destination.Address);
					if (result != null && (!result.Dying || result.Device != null && result.Device.KeepConnectionOpened))
					{
						SipConversation other = result.Conversation;
						bool empty = false;
						if (other != null)
						{
							if (other.Parties.Length == 0)
							{
								// Everything is clear
								empty = true;
							}
						}

						if (!empty && m_Core.Settings.DisableAgentConversationReuse == 2)
						{
							return new PartyResult(ResultCode.None, "There is already an agent connection");
						}
						if (empty || m_Core.Settings.DisableAgentConversationReuse <= 0)
						{
							result.Hidden = false;
							result.Dying = false;
							SipConversation other2 = result.Conversation;
							SipParty otherSipParty = other2.m_CtiParties[result];
							Monitoring.Log(String.Format("Found reusable agent call with address {0} and state {1} ({2}, {3})", destination.Address, result.State, other2.Parties.Length, other2.ActiveParties), "SipConversation");

							if (result.State != PartyState.Talking && result.State != PartyState.Held)
								return new PartyResult(ResultCode.None, "There is already an agent call in progress");

							if (!other2.Id.Equals(Id) && other2.Parties.Length > 1 && !other2.IsHoldingEveryone(otherSipParty))
							{
								if (other2.IsMonitoringConversation)
									other2.Clear(otherSipParty);
								else
									other2.SystemHold(otherSipParty);
							}
							result.ChangeConversation(this, false);
							EvtPartyStateChanged(m_CtiParties[result], PartyState.Dialing, PartyState.Talking, 0);
							return new PartyResult(m_CtiParties[result]);
						}
					}
				}
				SipURI uri2 = new SipURI(destination.RawValue);
				if (uri2.IsValid)
				{
					// The transport test passes true to GetBestChannel when the URI names no
					// transport or names "udp", compared without case.
					result = new SipCall(SipRequest.FromUri(uri2, m_Core.Settings, m_Core.GetBestChannel(uri2, uri2.Parameters.Transport == null || uri2.Parameters.Transport.Equals("udp", StringComparison.OrdinalIgnoreCase)), m_Core.DefaultOriginator), m_Core, this, destination.Role, m_Controller, destination.Hidden, destination.Address, null, null, destination.ExternalLine, destination.DialerRequest, destination.AutoAnswer, false);
				}
				else
					return new PartyResult(ResultCode.AdapterError, "Invalid uri");
			}
			catch (Exception ex)
			{
				return new PartyResult(ex);
			}
			return new PartyResult(m_CtiParties[result]);
		}

		public PartyResult Clear(ICtiParty toBeCleared, int reason)
		{
			if (toBeCleared != null)
			{
				(toBeCleared as SipParty).Clear(reason);
				return new PartyResult(toBeCleared);
			}
			else
			{
				return new PartyResult(ResultCode.ParameterError, String.Format("Could not find a valid party to apply clear while processing clear of party {{null}} in conversation {0}", Id));
			}
		}

		/// <summary>
		/// Clears the requestor's counterpart rather than the requestor: first the newest related
		/// Talking leg, then a Dialing, Ringing or Talking one, and an error result if neither
		/// exists.
		/// </summary>
		public PartyResult Clear(ICtiParty requestor)
		{
			SipCall result = null;
			if (requestor != null)
			{
				result = GetRelatedSipCall(requestor);
				if (result != null)
				{
					result.Clear();
					return new PartyResult(m_CtiParties[result]);
				}
				else
				{
					result = GetRelatedDialingSipCall(requestor);
					if (result != null)
					{
						result.Clear();
						return new PartyResult(m_CtiParties[result]);
					}
					else
					{
						return new PartyResult(ResultCode.ParameterError, String.Format("Could not find a valid party to apply clear while processing clear request from party {0} in conversation {1}", requestor.DeviceDescription, Id));
					}
				}
			}
			else
				return new PartyResult(ResultCode.AdapterError);
		}

		/// <summary>
		/// Clears every leg whose address matches, under the write lock, and returns AppliedRouting
		/// with the address even when no leg matched.
		/// </summary>
		public PartyResult ClearByAddress(string address)
		{
			try
			{
				UACore.LockWrite(m_SipCallsSyncObject, "A92FEF89-4E4A-4628-B8D2-098B0D63786B", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (m_SipCalls[i].Address.Equals(address))
							m_SipCalls[i].Clear();
					}
				}
				finally
				{
					UACore.UnlockWrite(m_SipCallsSyncObject, "A92FEF89-4E4A-4628-B8D2-098B0D63786B");
				}
			}
			catch (Exception ex)
			{
				return new PartyResult(ex);
			}
			return new PartyResult(ResultCode.AppliedRouting, address);
		}

		/// <summary>
		/// Kills every leg whose party has an address; legs without a party or without an address
		/// are left alone.
		/// </summary>
		public void Kill()
		{
			UACore.LockWrite(m_SipCallsSyncObject, "5787E3A8-A655-4296-A3Z9-BC26BFAB0BEE", "ZalriRex.SipServer.SipConversation.m_SipCalls");
			try
			{
				for (int i = 0; i < m_SipCalls.Count; i++)
				{
					ICtiParty party = m_CtiParties[m_SipCalls[i]];
					if (party != null && party.Address != null)
						m_SipCalls[i].Kill();
				}
			}
			finally
			{
				UACore.UnlockWrite(m_SipCallsSyncObject, "5787E3A8-A655-4296-A3Z9-BC26BFAB0BEE");
			}
		}

		public PartyResult Redirect(Destination destination)
		{
			return Redirect(destination, -1);
		}

		/// <summary>
		/// Redirects only a conversation with exactly one leg; the target URI gets an x-cr-id
		/// header carrying this conversation's id, and the validity value is passed through to the
		/// leg, -1 from the shorter overload.
		/// </summary>
		public PartyResult Redirect(Destination destination, int validity)
		{
			try
			{
				UACore.LockWrite(m_SipCallsSyncObject, "E391DA1C-5A3F-4A34-A77D-5AF42C5DFD44", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					if (m_SipCalls.Count == 1)
					{
						// This is a simple call
						SipParty result = m_CtiParties[m_SipCalls[0]];
						SipURI target = new SipURI(destination.RawValue);
						target.Headers.Add("x-cr-id", Id);
						if (m_SipCalls[0].Redirect(target, validity))
							return new PartyResult(result);
						else
							return new PartyResult(ResultCode.ParameterError, "Impossible to redirect that kind of call");
					}
					else
						return new PartyResult(ResultCode.ParameterError, "More than one call in conversation or no call in conversation!");
				}
				finally
				{
					UACore.UnlockWrite(m_SipCallsSyncObject, "E391DA1C-5A3F-4A34-A77D-5AF42C5DFD44");
				}
			}
			catch (Exception ex)
			{
				return new PartyResult(ex);
			}
		}

		/// <summary>
		/// Forces the recording to stop, then clears every leg and returns each distinct party
		/// once. Unlike Clear(int), it neither sets m_Clearing nor passes a reason.
		/// </summary>
		public PartyArrayResult Clear()
		{
			StopRecording(RecordingAuthorizationMode.Stop);
			ICtiParty[] parties = null;
			try
			{
				List<ICtiParty> lparties = new List<ICtiParty>();
				UACore.LockWrite(m_SipCallsSyncObject, "CE3D82FA-E5BB-4AA4-A923-4EEF68B26849", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (!lparties.Contains(m_CtiParties[m_SipCalls[i]]))
							lparties.Add(m_CtiParties[m_SipCalls[i]]);
						m_SipCalls[i].Clear();
					}
				}
				finally
				{
					UACore.UnlockWrite(m_SipCallsSyncObject, "CE3D82FA-E5BB-4AA4-A923-4EEF68B26849");
				}
				parties = new ICtiParty[lparties.Count];
				lparties.CopyTo(parties);
			}
			catch (Exception ex)
			{
				return new PartyArrayResult(ex);
			}
			return new PartyArrayResult(parties);
		}

		/// <summary>
		/// Sets m_Clearing before clearing, so AddCall refuses new legs from then on; the recording
		/// is not stopped here.
		/// </summary>
		public PartyArrayResult Clear(int reason)
		{
			ICtiParty[] parties = null;
			try
			{
				List<ICtiParty> lparties = new List<ICtiParty>();
				UACore.LockWrite(m_SipCallsSyncObject, "745ECB42-7ED8-4E8A-B940-8667DA1F36B9", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					m_Clearing = true;
					for (int i = 0; i < m_SipCalls.Count; i++)
					{
						if (!lparties.Contains(m_CtiParties[m_SipCalls[i]]))
							lparties.Add(m_CtiParties[m_SipCalls[i]]);
						m_SipCalls[i].Clear(reason);
					}
				}
				finally
				{
					UACore.UnlockWrite(m_SipCallsSyncObject, "745ECB42-7ED8-4E8A-B940-8667DA1F36B9");
				}
				parties = new ICtiParty[lparties.Count];
				lparties.CopyTo(parties);
			}
			catch (Exception ex)
			{
				return new PartyArrayResult(ex);
			}
			return new PartyArrayResult(parties);
		}

		#region new signatures
		public ConversationResult Transfer(ICtiParty requestor)
		{
			return Transfer(requestor, (ICtiController)null);
		}

		public ConversationResult Transfer(ICtiParty requestor, ICtiParty destination)
		{
			return Transfer(requestor, destination, null);
		}

		public ConversationResult Transfer(ICtiParty requestor, Destination destination)
		{
			return Transfer(requestor, destination, null);
		}

		/// <summary>
		/// Joins the requestor's counterpart with the earliest held leg in a new conversation. In a
		/// conference, the requestor simply leaves and roles are repaired. When the counterpart is
		/// a ringer, the transfer is completed from the dialing leg instead and the old
		/// conversation is cleared.
		/// </summary>
		public ConversationResult Transfer(ICtiParty requestor, ICtiController controller)
		{
			try
			{
				// Heuristic
				SipConversation newConversation;

				// Priority to rooster
				if (requestor.Conversation.IsConference)
				{
					// In this case the conference has to be cleared
					ICtiConversation conf = requestor.Conversation;
					(requestor as SipParty).Clear();
					// We must ensure the roles are correct
					(conf as SipConversation).CheckRoles(requestor);
					return new ConversationResult(conf);
				}

				// We try to find a non transitional party
				SipParty p1 = GetRelatedParty(requestor) as SipParty;
				bool failedTransferTriggered = false;
				if (p1 == null)
				{
					// We try to find a party which is held
					p1 = GetUnconstrainedRelatedParty(requestor) as SipParty;
					if (p1 == null)
						return new ConversationResult(ResultCode.ParameterError, "Could not find a party that could be used as the transfer source.");
				}
				else
				{
					Monitoring.Log(String.Format("totransfer {0} {1} {2}", p1.DeviceDescription, p1.Role, p1.State), "SipConversation", MonitoringLevel.Debug);
					if (p1.IsRoleRinger)
					{
						// A ringer counterpart means the consulted side has not answered yet, so
						// the dialing leg becomes the source and the flag switches the completion
						// to the clear-and-change-destination path below.
						failedTransferTriggered = true;
						p1 = GetRelatedDialingParty(requestor) as SipParty;
						Monitoring.Log(String.Format("totransfer {0} {1} {2}", p1.DeviceDescription, p1.Role, p1.State), "SipConversation", MonitoringLevel.Debug);
					}
				}

				SipCall p2 = null;
				UACore.LockRead(m_SipCallsSyncObject, "B52F7A8A-D06F-4187-A7CC-FFF88F9D81D4", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				List<SipCall> calls;
				try
				{
					calls = new List<SipCall>(m_SipCalls);
				}
				finally
				{
					UACore.UnlockRead(m_SipCallsSyncObject, "B52F7A8A-D06F-4187-A7CC-FFF88F9D81D4");
				}
				calls.Sort(new SipCallComparer());
				// Picks the held leg that connected first, excluding the source party. Example:
				// customer held at 10:00 and second caller held at 10:05 gives the customer.
				for (int i = 0; i < calls.Count; i++)
				{
					if (calls[i] != null && m_CtiParties[calls[i]].State == PartyState.Held && !(m_CtiParties[calls[i]] == p1))
					{
						p2 = calls[i];
						break;
					}
				}
				if (p2 == null)
					return new ConversationResult(ResultCode.ParameterError, "Could not find a party that could be used as the transfer destination.");

				ICtiConversation oldconv = p1.Conversation;
				SipParty oldp1 = p1;
				// The source moves to a new conversation, the held party follows it, and roles are
				// rechecked there before the transferring event lists the old and new party
				// objects.
				p1 = p1.InitNewConversation(controller) as SipParty;
				SipParty oldp2 = m_CtiParties[p2];
				SipParty oldp2x = oldp2;
				oldp2 = oldp2.ChangeConversation(p1.Conversation as SipConversation, failedTransferTriggered) as SipParty;
				(p1.Conversation as SipConversation).CheckRoles();
				HandleEvtTransferring(new object[] { p1.Conversation.Controller, oldconv, p1.Conversation, new ICtiParty[] { oldp1, oldp2x }, new ICtiParty[] { p1, oldp2 } });
				// In the ringer case the conversations are linked in the core, the old one is
				// cleared and the source only changes destination; otherwise the source connects
				// to the moved party.
				if (failedTransferTriggered)
				{
					m_Core.AddTransferAssociation(oldconv.Id, p1.Conversation.Id);
					oldconv.Clear();
					p1.ChangeDestination(oldp2);
				}
				else
				{
					p1.ConnectTo(oldp2, false);
				}
				return new ConversationResult(p1.Conversation);
			}
			catch (Exception ex)
			{
				return new ConversationResult(ex);
			}
		}

		/// <summary>
		/// Same as the held-party transfer, but the destination party is given by the caller
		/// instead of being searched for among the held legs.
		/// </summary>
		public ConversationResult Transfer(ICtiParty requestor, ICtiParty destination, ICtiController controller)
		{
			try
			{
				// We try to find a non transitional party
				SipParty p1 = GetRelatedParty(requestor) as SipParty;
				if (p1 == null)
				{
					// We try to find a party which is held
					p1 = GetUnconstrainedRelatedParty(requestor) as SipParty;
					if (p1 == null)
						return new ConversationResult(ResultCode.ParameterError, "Could not find a party that could be used as the transfer source.");
				}
				ICtiConversation oldconv = p1.Conversation;
				SipParty oldp1 = p1;
				p1 = p1.InitNewConversation(controller) as SipParty;
				SipParty oldp2 = destination as SipParty;
				destination = (destination as SipParty).ChangeConversation(p1.Conversation as SipConversation, false);
				(p1.Conversation as SipConversation).CheckRoles();
				HandleEvtTransferring(new object[] { p1.Conversation.Controller, oldconv, p1.Conversation, new ICtiParty[] { oldp1, oldp2 }, new ICtiParty[] { p1, destination } });
				p1.ConnectTo(destination, false);
				return new ConversationResult(p1.Conversation);
			}
			catch (Exception ex)
			{
				return new ConversationResult(ex);
			}
		}

		/// <summary>
		/// Blind transfer of the requestor's counterpart to a destination. Without a requestor, the
		/// conversation must have exactly one party. Devices flagged to redirect through a
		/// conference bridge, or a setting preferring REFER, try REFER first, then re-INVITE; other
		/// devices try re-INVITE first, then REFER.
		/// </summary>
		public ConversationResult Transfer(ICtiParty requestor, Destination destination, ICtiController controller)
		{
			try
			{
				// We try to find a non transitional party
				SipParty p1 = null;
				if (requestor == null)
				{
					if (Parties.Length == 1)
						p1 = Parties[0] as SipParty;
					else
						return new ConversationResult(ResultCode.ParameterError, "No requestor provided and more than one party in the conversation.");
				}
				else
				{
					p1 = GetRelatedParty(requestor) as SipParty;
					if (p1 == null)
					{
						// We try to find a party which is held
						p1 = GetUnconstrainedRelatedParty(requestor) as SipParty;
						if (p1 == null)
							return new ConversationResult(ResultCode.ParameterError, "Could not find a party that could be used as the transfer source.");
					}
				}
				ICtiConversation oldconv = p1.Conversation;
				SipParty oldp1 = p1;
				if ((p1.Capabilities & DeviceCapabilities.UseConferenceBridgeToRedirect) == DeviceCapabilities.UseConferenceBridgeToRedirect || m_Core.Settings.ReferIsPrefered)
				{
					if ((p1.Capabilities & DeviceCapabilities.Refer) == DeviceCapabilities.Refer && p1.AllowsRefer)
					{
						Monitoring.Log(String.Format("PIR {0} is sending refer to {1}", p1.DeviceDescription, destination.RawValue), "SipConversation");
						// A REFER leaves the party in this conversation and registers only this
						// conversation's id with the core, while the re-INVITE paths register the
						// old and new ids together.
						p1.SendRefer(destination);
						m_Core.AddTransferAssociation(Id);
					}
					else if ((p1.Capabilities & DeviceCapabilities.ReInvite) == DeviceCapabilities.ReInvite)
					{
						// Replacement
						// Internal Resolution
						string switchconsultid = m_Core.InternalDestination(destination.RawValue);
						if (!String.IsNullOrEmpty(switchconsultid))
						{
							destination = m_Controller.GetInternalDestinationMapping(this, destination, switchconsultid);
						}
						if (destination != null)
						{
							// Create a new conversation
							p1 = p1.InitNewConversation(controller) as SipParty;
							HandleEvtTransferring(new object[] { p1.Conversation.Controller, oldconv, p1.Conversation, new ICtiParty[] { oldp1 }, new ICtiParty[] { p1 } });
							if (!string.IsNullOrEmpty(destination.RawValue))
							{
								Monitoring.Log(String.Format("PIR {0} is connecting to {1}", p1.DeviceDescription, destination.RawValue), "SipConversation");
								p1.ConnectTo(destination, false, false);
								m_Core.AddTransferAssociation(oldconv.Id, p1.Conversation.Id);
							}
							else
							{
								Monitoring.Log(String.Format("PIR Returning success without action", Array.Empty<object>()), "SipConversation");
								return new ConversationResult(ResultCode.AppliedRouting);
							}
						}
						else
							return new ConversationResult(ResultCode.None, "Destination is null");
					}
					else
					{
						return new ConversationResult(ResultCode.None, "There is no allowed transfer method (neither re-invite, neither refer): check devices.config!");
					}
				}
				else
				{
					// Capabilities of zero are treated like re-INVITE; on this path the
					// destination must parse as a URI with both a host and a user before a new
					// conversation is created.
					if (p1.Capabilities == 0 || (p1.Capabilities & DeviceCapabilities.ReInvite) == DeviceCapabilities.ReInvite)
					{
						// Internal Resolution
						string switchconsultid = m_Core.InternalDestination(destination.RawValue);
						if (!String.IsNullOrEmpty(switchconsultid))
						{
							destination = m_Controller.GetInternalDestinationMapping(this, destination, switchconsultid);
						}
						if (destination != null)
						{
							SipURI uridest = new SipURI(destination.RawValue);
							if (!uridest.IsValid || String.IsNullOrEmpty(uridest.Host) || String.IsNullOrEmpty(uridest.User))
							{
								return new ConversationResult(ResultCode.None, "destination is invalid");
							}
							// Create a new conversation
							p1 = p1.InitNewConversation(controller) as SipParty;
							HandleEvtTransferring(new object[] { p1.Conversation.Controller, oldconv, p1.Conversation, new ICtiParty[] { oldp1 }, new ICtiParty[] { p1 } });
							if (!string.IsNullOrEmpty(destination.RawValue))
							{
								Monitoring.Log(String.Format("{0} is connecting to {1}", p1.DeviceDescription, destination.RawValue), "SipConversation");
								p1.ConnectTo(destination, false, false);
								m_Core.AddTransferAssociation(oldconv.Id, p1.Conversation.Id);
							}
							else
							{
								Monitoring.Log(String.Format("Returning success without action", Array.Empty<object>()), "SipConversation");
								return new ConversationResult(ResultCode.AppliedRouting);
							}
						}
						else
							return new ConversationResult(ResultCode.None, "destination is null");
					}
					else if ((p1.Capabilities & DeviceCapabilities.Refer) == DeviceCapabilities.Refer && p1.AllowsRefer)
					{
						Monitoring.Log(String.Format("{0} is sending refer to {1}", p1.DeviceDescription, destination.RawValue), "SipConversation");
						p1.SendRefer(destination);
						m_Core.AddTransferAssociation(Id);
					}
					else
					{
						return new ConversationResult(ResultCode.None, "There is no allowed transfer method (neither re-invite, neither refer): check devices.config!");
					}
				}

				return new ConversationResult(p1.Conversation);
			}
			catch (Exception ex)
			{
				return new ConversationResult(ex);
			}
		}

		/// <summary>
		/// Puts the replacement party in place of toReplace: the replacement moves into toReplace's
		/// conversation, connects to toReplace's counterpart and becomes the customer, while
		/// toReplace's role is reset to Unknown.
		/// </summary>
		public ConversationResult Replace(ICtiParty toReplace, ICtiParty replacement)
		{
			try
			{
				Monitoring.Log(String.Format("Replace {0}({1}) by {2}({3}) in conversation {4}", toReplace.ID, toReplace.Conversation.Id, replacement.ID, replacement.Conversation.Id, this.Id), "SipConversation");
				// We try to find a non transitional party
				SipParty other = GetRelatedParty(toReplace) as SipParty;
				if (other == null)
				{
					// We try to find a party which is held
					other = GetUnconstrainedRelatedParty(toReplace) as SipParty;
				}
				Monitoring.Log(String.Format("After replace, {0}({1}) will be connected to {2}({3})", replacement.ID, replacement.Conversation.Id, other.ID, other.Conversation.Id), "SipConversation");
				SipParty source = toReplace as SipParty;
				SipParty dest = replacement as SipParty;
				source.Role = PartyRole.Unknown;
				ICtiConversation oldconv = replacement.Conversation;
				// We move the new party into the replaced party conversation
				dest = dest.ChangeConversation(source.Conversation as SipConversation, false) as SipParty;
				Monitoring.Log(String.Format("{0} has moved to conversation {1}", dest.ID, dest.Conversation.Id), "SipConversation");
				HandleEvtTransferring(new object[] { Controller, oldconv, this, new ICtiParty[] { source }, new ICtiParty[] { dest } });
				if (other != null)
				{
					Monitoring.Log(String.Format("Connecting {0}({1}) to {2}({3})", dest.ID, dest.Conversation.Id, other.ID, other.Conversation.Id), "SipConversation");
					dest.ConnectTo(other, false);
				}
				dest.Role = PartyRole.Customer;
				return new ConversationResult(this);
			}
			catch (Exception ex)
			{
				return new ConversationResult(ex);
			}
		}
		#endregion

		/// <summary>
		/// Reconnects the requestor to the destination with the secure variant of ConnectTo, under
		/// the write lock; a requestor that is not a SipParty or a null destination is logged and
		/// reported as an adapter error.
		/// </summary>
		public PartyResult SecureReconnect(ICtiParty requestor, Destination destination)
		{
			try
			{
				SipParty p1 = requestor as SipParty;
				if (p1 != null)
				{
					if (destination != null)
					{
						UACore.LockWrite(m_SipCallsSyncObject, "85AB0ADD-B457-4381-9710-099F74582E2A", "ZalriRex.SipServer.SipConversation.m_SipCalls");
						try
						{
							return new PartyResult(p1.SecureConnectTo(destination, true));
						}
						finally
						{
							UACore.UnlockWrite(m_SipCallsSyncObject, "85AB0ADD-B457-4381-9710-099F74582E2A");
						}
					}
					else
					{
						Monitoring.Log("Destination is null while executing reconnect -> Ignoring", MonitoringLevel.UserActivity);
						return new PartyResult(ResultCode.AdapterError, "Destination is null");
					}
				}
				else
				{
					Monitoring.Log("Requestor party is null while executing reconnect -> Ignoring", MonitoringLevel.UserActivity);
					return new PartyResult(ResultCode.AdapterError, "Requestor party is null");
				}
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex);
				return new PartyResult(ex);
			}
		}

		/// <summary>
		/// Same as SecureReconnect, but it uses the plain ConnectTo.
		/// </summary>
		public PartyResult Reconnect(ICtiParty requestor, Destination destination)
		{
			try
			{
				SipParty p1 = requestor as SipParty;
				if (p1 != null)
				{
					if (destination != null)
					{
						UACore.LockWrite(m_SipCallsSyncObject, "30B689EE-66E8-46E8-8E8C-57AAEC6BF73A", "ZalriRex.SipServer.SipConversation.m_SipCalls");
						try
						{
							return new PartyResult(p1.ConnectTo(destination, true));
						}
						finally
						{
							UACore.UnlockWrite(m_SipCallsSyncObject, "30B689EE-66E8-46E8-8E8C-57AAEC6BF73A");
						}
					}
					else
					{
						Monitoring.Log("Destination is null while executing reconnect -> Ignoring", MonitoringLevel.UserActivity);
						return new PartyResult(ResultCode.AdapterError, "Destination is null");
					}
				}
				else
				{
					Monitoring.Log("Requestor party is null while executing reconnect -> Ignoring", MonitoringLevel.UserActivity);
					return new PartyResult(ResultCode.AdapterError, "Requestor party is null");
				}
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex);
				return new PartyResult(ex);
			}
		}

		/// <summary>
		/// Builds or extends a conference. Without a bridge, the requestor's counterpart is taken
		/// first, then the requestor connects to a bridge resource and the counterpart joins at the
		/// bridge address; then every held party joins the bridge. The status event fires only when
		/// the conversation was not a conference before and is one now.
		/// </summary>
		public PartyArrayResult Conference(ICtiParty requestor)
		{
			bool wasconf = IsConference;
			ICtiParty[] parties = null;
			try
			{
				List<ICtiParty> lparties = new List<ICtiParty>();
				UACore.LockWrite(m_SipCallsSyncObject, "3BE1478F-CBC7-4B54-9F39-5655D629FE4F", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					SipParty bridge = ConferenceBridge as SipParty;
					if (bridge == null)
					{
						// no bridge, we need a new one
						SipParty related = GetRelatedParty(requestor) as SipParty;
						SipParty requestor1 = (requestor as SipParty).ConnectTo(Controller.GetResource(this, PartyRole.ConferenceBridge), false, true) as SipParty;
						bridge = requestor1;
						lparties.Add(requestor);
						if (related != null)
						{
							related.ConnectTo(new Destination(bridge.Address, PartyRole.ConferenceBridge, bridge.Address), false, true);
							lparties.Add(related);
						}
					}

					if (bridge != null)
					{
						for (int i = 0; i < m_SipCalls.Count; i++)
						{
							if (m_CtiParties[m_SipCalls[i]].State == PartyState.Held)
							{
								lparties.Add(m_CtiParties[m_SipCalls[i]]);
								m_CtiParties[m_SipCalls[i]].ConnectTo(new Destination(bridge.Address, PartyRole.ConferenceBridge, bridge.Address), false, bridge.Hidden);
							}
						}
					}
				}
				finally
				{
					UACore.UnlockWrite(m_SipCallsSyncObject, "3BE1478F-CBC7-4B54-9F39-5655D629FE4F");
				}
				parties = new ICtiParty[lparties.Count];
				lparties.CopyTo(parties);
				if (!wasconf && IsConference)
					HandleEvtConferenceStatusChanged(new object[] { m_Controller, this, true });
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex);
				return new PartyArrayResult(ex);
			}
			return new PartyArrayResult(parties);
		}

		/// <summary>
		/// Like the other overload, but with a caller-supplied bridge; an existing bridge is an
		/// error, and joining parties dial the bridge party's DNIS instead of its address.
		/// </summary>
		public PartyArrayResult Conference(ICtiParty requestor, Destination conferenceBridge)
		{
			ICtiParty[] parties = null;
			bool wasconf = IsConference;
			try
			{
				List<ICtiParty> lparties = new List<ICtiParty>();
				UACore.LockWrite(m_SipCallsSyncObject, "999AC2F0-8E9C-4736-B688-C3008497D1FC", "ZalriRex.SipServer.SipConversation.m_SipCalls");
				try
				{
					SipParty bridge = ConferenceBridge as SipParty;
					if (bridge == null)
					{
						// no bridge, we need a new one
						SipParty related = GetRelatedParty(requestor) as SipParty;
						SipParty requestor1 = (requestor as SipParty).ConnectTo(conferenceBridge, false) as SipParty;
						bridge = requestor1;
						lparties.Add(requestor);
						if (related != null)
						{
							related.ConnectTo(new Destination(bridge.DNIS, PartyRole.ConferenceBridge, conferenceBridge.Address), false);
							lparties.Add(related);
						}
					}
					else
					{
						return new PartyArrayResult(ResultCode.AdapterError, "A conference bridge is already in use in that conversation");
					}

					if (bridge != null)
					{
						for (int i = 0; i < m_SipCalls.Count; i++)
						{
							if (m_CtiParties[m_SipCalls[i]].State == PartyState.Held)
							{
								lparties.Add(m_CtiParties[m_SipCalls[i]]);
								m_CtiParties[m_SipCalls[i]].ConnectTo(new Destination(bridge.DNIS, PartyRole.ConferenceBridge, conferenceBridge.Address), false);
							}
						}
					}
				}
				finally
				{
					UACore.UnlockWrite(m_SipCallsSyncObject, "999AC2F0-8E9C-4736-B688-C3008497D1FC");
				}
				parties = new ICtiParty[lparties.Count];
				lparties.CopyTo(parties);
				if (!wasconf && IsConference)
					HandleEvtConferenceStatusChanged(new object[] { m_Controller, this, true });
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex);
				return new PartyArrayResult(ex);
			}
			return new PartyArrayResult(parties);
		}

		public ICtiController Controller
		{
			get
			{
				return m_Controller;
			}
			set
			{
				m_Controller = value;
			}
		}

		public void Popup(ICtiParty target, string url)
		{
			SipParty target2 = target as SipParty;
			target2.Popup(url);
		}

		/// <summary>
		/// Looks up a resource URI for the conversation from the device configuration and logs when
		/// none is returned, but still returns the empty result.
		/// </summary>
		public string GetResourceUri(ResourceRole role)
		{
			string result = m_Core.Devices.GetResourceUri(role, this);
			if (String.IsNullOrEmpty(result))
				Monitoring.Log(String.Format("GetResourceUri returned null {0}", role), "SipConversation");
			return result;
		}

		public string GetOutboundGateway(string carrier, out string resourceId)
		{
			string result = m_Core.Devices.GetOutboundGatewayUri(this, carrier, out resourceId);
			if (String.IsNullOrEmpty(result))
				Monitoring.Log(String.Format("GetOutboundGatewayUri returned null {0}", carrier), "SipConversation");
			return result;
		}

		public string GetResourceUri(ResourceRole role, ICtiParty party)
		{
			string result = m_Core.Devices.GetResourceUri(role, party);
			if (String.IsNullOrEmpty(result))
				Monitoring.Log(String.Format("GetResourceUri returned null {0} (party is {1})", role, party == null ? "null" : "not null"), "SipConversation");
			return result;
		}

		public int CurrentResourceFailed(ResourceRole role)
		{
			return m_Core.Devices.CurrentResourceFailed(role, this);
		}

		/// <summary>
		/// Reorders its parameters into the array layout the private handler expects: controller,
		/// from, to, removed, added.
		/// </summary>
		public static void HandleEvtTransferring(ICtiController controller, ICtiConversation from, ICtiParty[] removed, ICtiConversation to, ICtiParty[] added)
		{
			HandleEvtTransferring(new object[] { controller, from, to, removed, added });
		}

		#region HandleEvents
		private static void HandleEvtPartyOffered(object obj)
		{
			object[] args = obj as object[];
			ICtiController controller = args[0] as ICtiController;
			ICtiConversation conv = args[1] as ICtiConversation;
			ICtiParty party = args[2] as ICtiParty;
			try
			{
				controller.EvtPartyOffered(conv, party);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "HandleEvtPartyOffered");
			}
		}

		private static void HandleEvtPartyConnected(object obj)
		{
			object[] args = obj as object[];
			ICtiController controller = args[0] as ICtiController;
			ICtiConversation conv = args[1] as ICtiConversation;
			ICtiParty party = args[2] as ICtiParty;
			try
			{
				controller.EvtPartyConnected(conv, party);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "HandleEvtPartyConnected");
			}
		}

		private static void HandleEvtHiddenPartyConnected(object obj)
		{
			object[] args = obj as object[];
			ICtiController controller = args[0] as ICtiController;
			ICtiConversation conv = args[1] as ICtiConversation;
			ICtiParty party = args[2] as ICtiParty;
			try
			{
				controller.EvtHiddenPartyConnected(conv, party);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "HandleEvtPartyConnected");
			}
		}

		private static void HandleEvtPartyHeld(object obj)
		{
			object[] args = obj as object[];
			ICtiController controller = args[0] as ICtiController;
			ICtiConversation conv = args[1] as ICtiConversation;
			ICtiParty party = args[2] as ICtiParty;
			try
			{
				controller.EvtPartyHeld(conv, party);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "HandleEvtPartyHeld");
			}
		}

		private static void HandleEvtPartyDialing(object obj)
		{
			object[] args = obj as object[];
			ICtiController controller = args[0] as ICtiController;
			ICtiConversation conv = args[1] as ICtiConversation;
			ICtiParty party = args[2] as ICtiParty;
			try
			{
				controller.EvtPartyDialing(conv, party);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "HandleEvtPartyDialing");
			}
		}

		private static void HandleEvtPartyRinging(object obj)
		{
			object[] args = obj as object[];
			ICtiController controller = args[0] as ICtiController;
			ICtiConversation conv = args[1] as ICtiConversation;
			ICtiParty party = args[2] as ICtiParty;
			try
			{
				controller.EvtPartyRinging(conv, party);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "HandleEvtPartyDialing");
			}
		}

		private static void HandleEvtPartyDisconnected(object obj)
		{
			object[] args = obj as object[];
			ICtiController controller = args[0] as ICtiController;
			ICtiConversation conv = args[1] as ICtiConversation;
			ICtiParty party = args[2] as ICtiParty;
			// The clear code is unboxed before the try block, so args[3] must hold a boxed int.
			int clearCode = (int)args[3];
			try
			{
				controller.EvtPartyDisconnected(conv, party, clearCode);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "HandleEvtPartyDisconnected");
			}
		}

		private static void HandleEvtHiddenPartyDisconnected(object obj)
		{
			object[] args = obj as object[];
			ICtiController controller = args[0] as ICtiController;
			ICtiConversation conv = args[1] as ICtiConversation;
			ICtiParty party = args[2] as ICtiParty;
			int clearCode = (int)args[3];
			try
			{
				controller.EvtHiddenPartyDisconnected(conv, party, clearCode);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "HandleEvtPartyDisconnected");
			}
		}

		private static void HandleEvtConferenceStatusChanged(object obj)
		{
			object[] args = obj as object[];
			ICtiController controller = args[0] as ICtiController;
			ICtiConversation conv = args[1] as ICtiConversation;
			// True when a conference has just started, false when it has just ended.
			bool enabled = (bool)args[2];
			try
			{
				controller.EvtConferenceStatusChanged(conv, enabled);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "HandleEvtConferenceStatusChanged");
			}
		}

		private static void HandleEvtConversationDataChanged(object obj)
		{
			object[] args = obj as object[];
			ICtiController controller = args[0] as ICtiController;
			ICtiConversation conv = args[1] as ICtiConversation;
			IConversationProperties data = args[2] as IConversationProperties;
			try
			{
				controller.EvtConversationDataChanged(conv, data);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "HandleEvtConversationChanged");
			}
		}

		/// <summary>
		/// The array layout is controller, source conversation, target conversation, removed
		/// parties, added parties; the controller is called with the parties next to their
		/// conversations.
		/// </summary>
		private static void HandleEvtTransferring(object obj)
		{
			object[] args = obj as object[];
			ICtiController controller = args[0] as ICtiController;
			ICtiConversation from = args[1] as ICtiConversation;
			ICtiConversation to = args[2] as ICtiConversation;
			ICtiParty[] removed = args[3] as ICtiParty[];
			ICtiParty[] added = args[4] as ICtiParty[];
			try
			{
				controller.EvtTransferring(from, removed, to, added);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "HandleEvtTransferring");
			}
		}

		private static void HandleEvtDtmfReceived(object obj)
		{
			object[] args = obj as object[];
			ICtiController controller = args[0] as ICtiController;
			ICtiConversation conv = args[1] as ICtiConversation;
			ICtiParty party = args[2] as ICtiParty;
			// Carries the DtmfRelay signal string, which becomes null here if args[3] is not a
			// string.
			string dtmf = args[3] as string;
			try
			{
				controller.EvtDtmfReceived(conv, party, dtmf);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "HandleEvtDtmfReceived");
			}
		}

		private static void HandleEvtTransferSucceeded(object obj)
		{
			object[] args = obj as object[];
			ICtiController controller = args[0] as ICtiController;
			ICtiConversation conv = args[1] as ICtiConversation;
			try
			{
				controller.EvtTransferSucceeded(conv);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "HandleEvtTransferSucceeded");
			}
		}

		private static void HandleEvtTransferFailed(object obj)
		{
			object[] args = obj as object[];
			ICtiController controller = args[0] as ICtiController;
			ICtiConversation conv = args[1] as ICtiConversation;
			try
			{
				controller.EvtTransferFailed(conv);
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex, "HandleEvtTransferFailed");
			}
		}
		#endregion
	}
}
