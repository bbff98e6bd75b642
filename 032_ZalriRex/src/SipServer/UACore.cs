/*
 * Runs the SIP user-agent core. Requests and responses from the SipProcessor transport are matched
 * to server or client transactions through branch-keyed tables. Transactions report back through
 * TransactionStarted, TransactionCompleted, TransactionTerminated and the ringing methods, which
 * queue the work on one of four QueueProcessingThread instances, split by server or client and by
 * INVITE or non-INVITE. The queued handlers build responses, create and remove dialogs, drive
 * SipCall and SipConversation state, and handle authentication challenges, 491 retries,
 * subscriptions and REFER transfers. A cleaner thread ages out stored ACKs, answers expired
 * INVITEs with 487, refreshes registration, probes idle dialogs and cleans devices, while a static
 * timer queue retransmits 2xx responses until their ACK arrives. Every shared collection is taken
 * through the static Lock/LockRead/LockWrite helpers, which log and throw after 10 s and can
 * optionally profile wait and hold times per reason key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Web;
using System.CodeDom.Compiler;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.Utils;
using ZalriRex.Tools.Diagnostics;
using ZalriRex.Tools.Threading;
using ZalriRex.Tools.Collections;
using ZalriRex.Admin;
using Belnolia.DispatcherWellKnown;
using ZalriRex.Dispatcher;

namespace ZalriRex.SipServer
{
	/// <summary>
	/// Core object handed to transactions, dialogs and calls as their owner. Each plain collection
	/// below is guarded by passing the collection object itself to Lock/Unlock; m_Conversations is
	/// the exception and is guarded by the reader-writer lock m_ConversationsSyncObject.
	/// </summary>
	public class UACore : ICtiCore
	{
		/// <summary>
		/// One 2xx response to an incoming INVITE that is resent until an ACK arrives. VerifyTimers
		/// resends it when Expires has passed, then doubles TimerIncrement up to Settings.T2. It
		/// gives up once 64*T1 ms have passed since FirstRetransmit. An Expires of
		/// DateTime.MaxValue makes VerifyTimers skip the entry without keeping the timer queue
		/// busy.
		/// </summary>
		private class RetransmitInfo
		{
			public DateTime Expires;
			/// <summary>
			/// Set in UTC at construction; VerifyTimers subtracts it from DateTime.UtcNow, so both
			/// sides must stay UTC or the 64*T1 limit shifts by the local offset.
			/// </summary>
			public DateTime FirstRetransmit = DateTime.UtcNow;
			public SipMessage Response;
			/// <summary>
			/// Interval in milliseconds until the next resend after the current one. StartRetry2xx
			/// starts it at 2*T1, capped at T2.
			/// </summary>
			public int TimerIncrement;
		}

		/// <summary>
		/// Measures how long profiling has been on. It is restarted when ProfileLocks switches on
		/// and stopped when it switches off, and it is shown as the capture duration.
		/// </summary>
		private static Stopwatch m_ProfileLocksStopWatch = new Stopwatch();
		private static bool m_ProfileLocks = false;
		/// <summary>
		/// All profiling dictionaries are keyed by the lock reason string and are written only
		/// while holding the m_LockHelper monitor. m_LockMap maps a reason to its category so the
		/// report can group reasons; the others hold counts and wait and hold times in
		/// milliseconds.
		/// </summary>
		private static Dictionary<string, int> m_LockCount = new Dictionary<string, int>();
		private static Dictionary<string, string> m_LockMap = new Dictionary<string, string>();
		private static Dictionary<string, long> m_LockAquireTotalDuration = new Dictionary<string, long>();
		private static Dictionary<string, long> m_LockAquireMaxDuration = new Dictionary<string, long>();
		/// <summary>
		/// For each reason, a FIFO of stopwatches started when the lock was acquired. Each release
		/// dequeues the oldest one, so concurrent holders of the same reason are paired in arrival
		/// order rather than per thread.
		/// </summary>
		private static Dictionary<string, Queue<Stopwatch>> m_LockHelper = new Dictionary<string, Queue<Stopwatch>>();
		private static Dictionary<string, long> m_LockTotalDuration = new Dictionary<string, long>();
		private static Dictionary<string, long> m_LockMaxDuration = new Dictionary<string, long>();

		// Counters
		public ZalriRex.Tools.Diagnostics.PerformanceCounter ActiveRegistrationCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter DevicesCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter SipCallsCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter SipConversationsCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter SipTransportReceiverCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter SipTransportSenderCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter SipTransportDelayedSenderCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter ActiveTransactionCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter ServerTransactionCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter ClientTransactionCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter ServerInviteTransactionCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter ClientInviteTransactionCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter ServerNonInviteTransactionCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter ClientNonInviteTransactionCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter ServerInviteTransactionsTimerCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter ServerNonInviteTransactionsTimerCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter ClientInviteTransactionsTimerCounter;
		public ZalriRex.Tools.Diagnostics.PerformanceCounter ClientNonInviteTransactionsTimerCounter;
		public static ZalriRex.ApplicationServer.Diagnostics.IMonitoring Monitoring;
		public static string SupportedEventPackages;
		/// <summary>
		/// One queue thread shared by every UACore instance. Each queued item is a UACore, which
		/// VerifyTimers receives as its argument to scan that instance's 2xx retransmissions.
		/// </summary>
		private static QueueProcessingThread m_TimerHandler;

		private SipServerSettings m_Settings;
		private ControlledThread m_Cleaner;
		private ICtiControllerMaster m_ControllerMaster;
		public AsyncExecutionTimer m_AsyncServerInviteTransactionTimer;
		public AsyncExecutionTimer m_AsyncServerNonInviteTransactionTimer;
		public AsyncExecutionTimer m_AsyncClientNonInviteTransactionTimer;
		public AsyncExecutionTimer m_AsyncClientInviteTransactionTimer;
		private SipRegistrar m_Registrar;
		private Devices m_Devices;
		public QueueProcessingThread m_ServerInviteTransactionHandler;
		private QueueProcessingThread m_ClientInviteTransactionHandler;
		private QueueProcessingThread m_ServerNonInviteTransactionHandler;
		private QueueProcessingThread m_ClientNonInviteTransactionHandler;

		/// <summary>
		/// Guards m_Conversations only. Readers copy the list or scan it under a read lock, and add
		/// and remove take the write lock.
		/// </summary>
		private System.Threading.ReaderWriterLock m_ConversationsSyncObject = new System.Threading.ReaderWriterLock();
		/// <summary>
		/// Pending 2xx retransmissions, guarded by locking this list. StartRetry2xx adds,
		/// VerifyTimers resends or expires, and ProcessReceive removes an entry when the matching
		/// ACK arrives.
		/// </summary>
		private List<RetransmitInfo> m_2xx_Retransmits = new List<RetransmitInfo>();
		/// <summary>
		/// Client transactions keyed by m_Id. GetMatchingTransaction(SipResponse) looks them up by
		/// top Via branch plus CSeq method, so the ids must be built the same way for responses to
		/// match.
		/// </summary>
		private SortedList<string, SipClientTransaction> m_ClientTransactions = new SortedList<string, SipClientTransaction>();
		/// <summary>
		/// Server transactions whose branch carries the z9hG4bK prefix, keyed by m_Id.
		/// GetMatchingTransaction(SipRequest) looks them up with the branch after the prefix, plus
		/// Via sent-by, plus the method, with ACK counted as INVITE.
		/// </summary>
		private SortedList<string, SipServerTransaction> m_ServerTransactions = new SortedList<string, SipServerTransaction>();
		/// <summary>
		/// Server transactions whose m_Id is null. They are found by a linear Match scan and are
		/// guarded by the m_ServerTransactions lock in ProcessReceive and TransactionTerminated.
		/// </summary>
		private List<SipServerTransaction> m_NonMagicServerTransactions = new List<SipServerTransaction>();
		/// <summary>
		/// INVITE dialogs keyed by SipDialog.Key. CreateDialog adds them, DialogTerminated removes
		/// them, and the cleaner probes them for liveness.
		/// </summary>
		private SortedList<string, SipDialog> m_Dialogs = new SortedList<string, SipDialog>();
		private SortedList<string, SipSubscribeDialog> m_SubscribeDialogs = new SortedList<string, SipSubscribeDialog>();
		/// <summary>
		/// Maps a conversation id to the REFER subscription that reports the transfer outcome. The
		/// value stays null until the subscription is known. Both this and m_MutingTransfers are
		/// guarded by locking m_Transfers.
		/// </summary>
		private SortedList<string, Subscription> m_Transfers = new SortedList<string, Subscription>();
		private SortedList<string, string> m_MutingTransfers = new SortedList<string, string>();
		private List<SipCall> m_Calls = new List<SipCall>();
		private List<SipConversation> m_Conversations = new List<SipConversation>();
		private SipProcessor m_Transport = null;
		/// <summary>
		/// Maps the hash string of a received 2xx to the ACK that was sent for it, so
		/// Process(SipResponse) can resend that ACK when the same 2xx arrives again. A null value
		/// records a 2xx whose ACK is not built yet. The cleaner drops entries older than 120 s.
		/// </summary>
		private SortedList<string, SipRequest> m_Acks = new SortedList<string, SipRequest>();
		/// <summary>
		/// Incoming INVITE transactions that carried an Expires header of 0 or more. The cleaner
		/// answers them with 487 once their initial request reports Expired.
		/// </summary>
		private List<SipServerInviteTransaction> m_ExpiringTransactions = new List<SipServerInviteTransaction>();
		/// <summary>
		/// Local time of the next registration attempt. The cleaner calls CheckRegistration once
		/// this time has passed, and REGISTER completion moves it forward.
		/// </summary>
		private DateTime m_AskRegistration = DateTime.Now;
		private string m_ResourcesSettingsFile = null;
		/// <summary>
		/// Maps a request URL to the last Authorization or Proxy-Authorization header that
		/// succeeded in being added. When CacheCredentials is on, ProcessSend copies it onto later
		/// requests to the same URL. Guarded by a lock statement on the list itself.
		/// </summary>
		private SortedList<string, HttpHeader> m_CredentialCache = new SortedList<string, HttpHeader>();
		private string m_DefaultOriginator = null;
		private DispatcherClient m_DispatcherClient = null;
		/// <summary>
		/// Requests that were already resent with credentials. A 401 or 407 answering one of them
		/// is not answered again, which bounds each challenge chain to one authenticated retry.
		/// </summary>
		private HashSet<SipRequest> m_AuthenticatedResends = new HashSet<SipRequest>();

		/// <summary>
		/// Builds the advertised event-package list, creates and starts the shared timer thread,
		/// and picks up the Monitoring sink from AppDomain data. A failure to read that data is
		/// swallowed, leaving Monitoring null.
		/// </summary>
		static UACore()
		{
			SupportedEventPackages = string.Join(",", new string[] { 
				MessageSummaryEventHandler.Name,
				ReferEventHandler.Name,
				PresenceEventHandler.Name});
			// VerifyTimers re-enqueues its own UACore while retransmissions are pending, so this
			// one thread polls every instance that has work.
			m_TimerHandler = new QueueProcessingThread(VerifyTimers, "UACore timers verifier", ThreadPriority.AboveNormal);
			ZalriRex.Tools.Threading.Lock.KeepStackTrace = false;
			try
			{
				// The "Monitoring" slot is expected to be set by the host before this type is
				// first used; the as-cast yields null for any other type.
				Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as ZalriRex.ApplicationServer.Diagnostics.IMonitoring;
			}
			catch { }
			m_TimerHandler.Start();
		}

		/// <summary>
		/// Wiring order matters here. Counters are bound first so the queues can take them. Devices
		/// is created before admin events are replayed, because those handlers forward to it. The
		/// controller master and transport are set before the cleaner starts using them. The
		/// dispatcher client is attached last.
		/// </summary>
		public UACore(SipProcessor transport, SipServerSettings settings)
		{
			try
			{
				// Bind fills the public counter fields for this settings key. If it throws, the
				// fields stay null, which is why AddSipCall and AddConversation null-check their
				// per-instance counters.
				ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters.SipInstanceCounters.Bind(this, settings.Key, true);
			}
			catch (Exception x)
			{
				System.Diagnostics.Trace.WriteLine((x.InnerException ?? x).ToString());
			}
			m_Settings = settings;
			m_ResourcesSettingsFile = m_Settings.ResourcesConfig;
			AdminAccess adminAccess = m_Settings.Domain["AdminAccess"] as AdminAccess;
			// Must exist before the phone and resource replay below, because every admin handler
			// forwards to Devices.
			m_Devices = new Devices(this);
			if (adminAccess == null)
			{
				Monitoring.Log(@"No shared AdminAccess available, check configuration ...", @"UACore");
			}
			else
			{
				m_DefaultOriginator = adminAccess.DefaultOriginator;
				adminAccess.SettingAddedEvent += admin_SettingAddedEvent;
				adminAccess.SettingDeletedEvent += admin_SettingDeletedEvent;
				adminAccess.SettingUpdatedEvent += admin_SettingUpdatedEvent;
				adminAccess.PhoneAddedEvent += adminAccess_PhoneAddedEvent;
				adminAccess.PhoneDeletedEvent += adminAccess_PhoneDeletedEvent;
				adminAccess.PhoneUpdatedEvent += adminAccess_PhoneUpdatedEvent;
				adminAccess.ResourceAddedEvent += adminAccess_ResourceAddedEvent;
				adminAccess.ResourceDeletedEvent += adminAccess_ResourceDeletedEvent;
				adminAccess.ResourceUpdatedEvent += adminAccess_ResourceUpdatedEvent;

				// Replays the phones and resources already known to AdminAccess through the same
				// Added handlers that later live events use, so startup and runtime additions take
				// one path.
				Phone[] phones = adminAccess.Phones;
				for (int i = 0; i < phones.Length; i++)
				{
					adminAccess_PhoneAddedEvent(phones[i]);
				}
				Resource[] resources = adminAccess.Resources;
				for (int i = 0; i < resources.Length; i++)
				{
					adminAccess_ResourceAddedEvent(resources[i]);
				}
			}

			// One queue per transaction kind. Started, Completed, Terminated and Ringing events
			// for a kind are all enqueued on that kind's handler, so their relative order is the
			// enqueue order.
			m_ServerInviteTransactionHandler = new QueueProcessingThread("Server invite transaction processing queue") { Priority = ThreadPriority.AboveNormal };
			m_ServerInviteTransactionHandler.QueueCounter = ServerInviteTransactionCounter;
			m_ServerInviteTransactionHandler.Start();
			m_ClientInviteTransactionHandler = new QueueProcessingThread("Client invite transaction processing queue") { Priority = ThreadPriority.AboveNormal };
			m_ClientInviteTransactionHandler.QueueCounter = ClientInviteTransactionCounter;
			m_ClientInviteTransactionHandler.Start();
			m_ServerNonInviteTransactionHandler = new QueueProcessingThread("Server non invite transaction processing queue") { Priority = ThreadPriority.AboveNormal };
			m_ServerNonInviteTransactionHandler.QueueCounter = ServerNonInviteTransactionCounter;
			m_ServerNonInviteTransactionHandler.Start();
			m_ClientNonInviteTransactionHandler = new QueueProcessingThread("Client non invite transaction processing queue") { Priority = ThreadPriority.AboveNormal };
			m_ClientNonInviteTransactionHandler.QueueCounter = ClientNonInviteTransactionCounter;
			m_ClientNonInviteTransactionHandler.Start();

			m_AsyncServerInviteTransactionTimer = new AsyncExecutionTimer();
			m_AsyncServerNonInviteTransactionTimer = new AsyncExecutionTimer();
			m_AsyncClientInviteTransactionTimer = new AsyncExecutionTimer();
			m_AsyncClientNonInviteTransactionTimer = new AsyncExecutionTimer();

			m_Registrar = new SipRegistrar(this);

			// The controller type comes from configuration by name. A null result is only logged;
			// Activator.CreateInstance then throws on the null type, so construction stops here.
			Type controllerType = Type.GetType(m_Settings.ControllerType);
			if (controllerType == null)
				Monitoring.Log(@"Unknown controller master type specified: check config file!", @"UACore", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Error);
			m_ControllerMaster = (ICtiControllerMaster)Activator.CreateInstance(controllerType);
			m_ControllerMaster.Settings = m_Settings;
			m_ControllerMaster.Core = this;

			m_Transport = transport;

			// Starts MakeClean, which waits 10 s and then loops on 50 ms ticks.
			m_Cleaner = new ControlledThread(MakeClean, "Cleaner thread", ThreadPriority.AboveNormal);
			m_Cleaner.Start();

			// A dispatcher client is created only when the domain's dispatcher is a
			// MainDispatcher. Otherwise m_DispatcherClient stays null and
			// PublishContactPropertiesOnDispatcher does nothing.
			IDispatcher dispatcher = Settings.Domain["Dispatcher"] as IDispatcher;
			if (dispatcher is MainDispatcher)
			{
				m_DispatcherClient = new DispatcherClient(dispatcher, DispatcherItemTypes.Agent, DispatcherEventTypes.ItemDataChanged | DispatcherEventTypes.Trigger, DispatcherDataModes.Changes);
				// On the contact merge trigger, finds the conversation whose properties match
				// x-cr-con equal to the item id, and raises its data-changed event with the
				// trigger parameters. Nothing happens when no conversation matches.
				m_DispatcherClient.RegisterTriggerTarget(DispatcherItemTypes.Contact, Belnolia.DispatcherWellKnown.Contact.Triggers.MergeProperties, new DispatcherTriggerDelegate((item, itemId, triggerId, parameters) =>
				{
					ConversationProperties props = new ConversationProperties();
					props.Add("x-cr-con", itemId);
					SipConversation conversation = GetConversation(props) as SipConversation;
					if (conversation != null)
					{
						conversation.TriggerConversationDataChanged(parameters as System.Collections.Specialized.NameValueCollection);
					}
				}));
			}
		}

		/// <summary>
		/// Takes a reader lock with a 10 s timeout. On timeout it logs the reason and the current
		/// call stack, then throws, so the loop body runs at most once and callers never proceed
		/// without the lock.
		/// </summary>
		public static void LockRead(System.Threading.ReaderWriterLock syncObject, string reason, string category)
		{
			while (!LockReadProfilingHelper(syncObject, reason, category))
			{
				Monitoring.Log(@"Long locking time detected!", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(reason, ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(new TraceEventCache().Callstack.Replace('\n', ' ').Replace('\r', ' '), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(@"---------------------------", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(@"=======================================================================");
				throw new Exception(@"Potential deadlock detected!");
			}
		}

		/// <summary>
		/// When profiling is on, closes the oldest hold stopwatch for this reason and adds its
		/// elapsed time to the total and maximum hold. The reader lock is released whether or not
		/// the bookkeeping succeeds.
		/// </summary>
		public static void UnlockRead(System.Threading.ReaderWriterLock syncObj, string reason)
		{
			if (m_ProfileLocks)
			{
				try
				{
					lock (m_LockHelper)
					{
						// No queue exists for a reason that was first seen while profiling was
						// off. If profiling was turned on between acquire and release, Dequeue on
						// an empty queue throws; that is caught below and the lock is still
						// released.
						if (m_LockHelper.ContainsKey(reason))
						{
							Stopwatch helper = m_LockHelper[reason].Dequeue();
							if (helper != null)
							{
								helper.Stop();
								long t = helper.ElapsedMilliseconds;
								m_LockTotalDuration[reason] = m_LockTotalDuration[reason] + t;
								if (t > m_LockMaxDuration[reason])
									m_LockMaxDuration[reason] = t;
							}
						}
					}
				}
				catch (Exception x)
				{
					Monitoring.Log(x, @"######################################");
				}
			}
			// Release happens after the profiling block, so an exception inside that block cannot
			// leave the lock held.
			syncObj.ReleaseReaderLock();
		}

		/// <summary>
		/// Upgrades a held reader lock to a writer lock with a 10 s timeout. On timeout it logs and
		/// throws like LockRead.
		/// </summary>
		public static void LockUpgradeToWrite(System.Threading.ReaderWriterLock syncObject, string reason, string category)
		{
			while (!LockUpgradeToWriteProfilingHelper(syncObject, reason, category))
			{
				Monitoring.Log(@"Long locking time detected!", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(reason, ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(new TraceEventCache().Callstack.Replace('\n', ' ').Replace('\r', ' '), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(@"---------------------------", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(@"=======================================================================");
				throw new Exception(@"Potential deadlock detected!");
			}
		}

		/// <summary>
		/// Only closes the profiling measurement for an upgrade; it performs no lock operation on
		/// any ReaderWriterLock.
		/// </summary>
		public static void UnlockUpgradedWrite(string reason)
		{
			if (m_ProfileLocks)
			{
				try
				{
					lock (m_LockHelper)
					{
						if (m_LockHelper.ContainsKey(reason))
						{
							Stopwatch helper = m_LockHelper[reason].Dequeue();
							if (helper != null)
							{
								helper.Stop();
								long t = helper.ElapsedMilliseconds;
								m_LockTotalDuration[reason] = m_LockTotalDuration[reason] + t;
								if (t > m_LockMaxDuration[reason])
									m_LockMaxDuration[reason] = t;
							}
						}
					}
				}
				catch (Exception x)
				{
					Monitoring.Log(x, @"######################################");
				}
			}
		}

		/// <summary>
		/// Takes a writer lock with a 10 s timeout, logging and throwing on timeout like LockRead.
		/// </summary>
		public static void LockWrite(System.Threading.ReaderWriterLock syncObject, string reason, string category)
		{
			while (!LockWriteProfilingHelper(syncObject, reason, category))
			{
				Monitoring.Log(@"Long locking time detected!", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(reason, ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(new TraceEventCache().Callstack.Replace('\n', ' ').Replace('\r', ' '), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(@"---------------------------", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(@"=======================================================================");
				throw new Exception(@"Potential deadlock detected!");
			}
		}

		/// <summary>
		/// Writer-lock counterpart of UnlockRead: records hold time when profiling, then always
		/// releases the writer lock.
		/// </summary>
		public static void UnlockWrite(System.Threading.ReaderWriterLock syncObj, string reason)
		{
			if (m_ProfileLocks)
			{
				try
				{
					lock (m_LockHelper)
					{
						if (m_LockHelper.ContainsKey(reason))
						{
							Stopwatch helper = m_LockHelper[reason].Dequeue();
							if (helper != null)
							{
								helper.Stop();
								long t = helper.ElapsedMilliseconds;
								m_LockTotalDuration[reason] = m_LockTotalDuration[reason] + t;
								if (t > m_LockMaxDuration[reason])
									m_LockMaxDuration[reason] = t;
							}
						}
					}
				}
				catch (Exception x)
				{
					Monitoring.Log(x, @"######################################");
				}
			}
			syncObj.ReleaseWriterLock();
		}

		/// <summary>
		/// Returns false instead of throwing when the 10 s acquire times out, since
		/// ReaderWriterLock reports a timeout by exception. When profiling, the wait time is
		/// recorded in the finally block, including on timeout, and a hold stopwatch is started by
		/// IncrementLockCount.
		/// </summary>
		public static bool LockReadProfilingHelper(System.Threading.ReaderWriterLock syncObj, string reason, string category)
		{
			if (m_ProfileLocks)
			{
				Stopwatch watch = new Stopwatch();
				watch.Start();
				try
				{
					syncObj.AcquireReaderLock(10000);
					return true;
				}
				catch
				{
					return false;
				}
				finally
				{
					watch.Stop();
					IncrementLockCount(category, reason, watch.ElapsedMilliseconds);
				}
			}
			try
			{
				syncObj.AcquireReaderLock(10000);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Writer variant of LockReadProfilingHelper with the same 10 s timeout and recording.
		/// </summary>
		public static bool LockWriteProfilingHelper(System.Threading.ReaderWriterLock syncObj, string reason, string category)
		{
			if (m_ProfileLocks)
			{
				Stopwatch watch = new Stopwatch();
				watch.Start();
				try
				{
					syncObj.AcquireWriterLock(10000);
					return true;
				}
				catch
				{
					return false;
				}
				finally
				{
					watch.Stop();
					IncrementLockCount(category, reason, watch.ElapsedMilliseconds);
				}
			}
			try
			{
				syncObj.AcquireWriterLock(10000);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Upgrade variant of LockReadProfilingHelper; the upgraded lock is later closed by
		/// UnlockUpgradedWrite for profiling purposes.
		/// </summary>
		public static bool LockUpgradeToWriteProfilingHelper(System.Threading.ReaderWriterLock syncObj, string reason, string category)
		{
			if (m_ProfileLocks)
			{
				Stopwatch watch = new Stopwatch();
				watch.Start();
				try
				{
					syncObj.UpgradeToWriterLock(10000);
					return true;
				}
				catch
				{
					return false;
				}
				finally
				{
					watch.Stop();
					IncrementLockCount(category, reason, watch.ElapsedMilliseconds);
				}
			}
			try
			{
				syncObj.UpgradeToWriterLock(10000);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Enters the library monitor for obj with a 10 s limit. On timeout it logs the reason,
		/// this thread's stack, the owner's stack and a dump of all locks, then throws to report a
		/// potential deadlock instead of waiting forever.
		/// </summary>
		public static void Lock(object obj, string reason, string category)
		{
			while (!LockProfilingHelper(obj, reason, category))
			{
				Monitoring.Log(@"Long locking time detected!", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(reason, ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(new TraceEventCache().Callstack.Replace('\n', ' ').Replace('\r', ' '), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(@"---------------------------", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				// Owner and all-lock dumps come from the Lock library. Newlines are flattened so
				// each dump stays on one log line.
				Monitoring.Log(ZalriRex.Tools.Threading.Lock.GetLockOwnerStackString(obj).Replace('\n', ' ').Replace('\r', ' '), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(@"***************************", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);
				Monitoring.Log(@"=======================================================================");
				Monitoring.Log(ZalriRex.Tools.Threading.Lock.GetAllLockString(obj));
				Monitoring.Log(@"=======================================================================");
				throw new Exception(@"Potential deadlock detected!");
			}
		}

		/// <summary>
		/// Monitor counterpart of UnlockRead: records hold time when profiling, then leaves the
		/// library lock on obj.
		/// </summary>
		public static void Unlock(object obj, string reason)
		{
			if (m_ProfileLocks)
			{
				try
				{
					lock (m_LockHelper)
					{
						if (m_LockHelper.ContainsKey(reason))
						{
							Stopwatch helper = m_LockHelper[reason].Dequeue();
							if (helper != null)
							{
								helper.Stop();
								long t = helper.ElapsedMilliseconds;
								m_LockTotalDuration[reason] = m_LockTotalDuration[reason] + t;
								if (t > m_LockMaxDuration[reason])
									m_LockMaxDuration[reason] = t;
							}
						}
					}
				}
				catch (Exception x)
				{
					Monitoring.Log(x, @"######################################");
				}
			}
			// Must pair with a successful Lock on the same obj; every caller in this class calls
			// it from a finally block.
			ZalriRex.Tools.Threading.Lock.Leave(obj);
		}

		/// <summary>
		/// Builds an HTML report of the profiled locks. Reasons are grouped by category; each
		/// category gets a clickable summary row followed by a hidden tbody of per-reason rows.
		/// Example: reasons r1 (count 2, acquire total 10 ms) and r2 (count 3, acquire total 5 ms)
		/// in one category give a summary count of 5, a total of 15 and an average of 3.0.
		/// </summary>
		public static string LockProfilingResults
		{
			get
			{
				StringBuilder result = new StringBuilder(512);
				result.Append("<HTML><HEAD><TITLE>Sip locks profiling</TITLE>");
				result.Append("<style type=\"text/css\"><!--h1{font-size: 20px}h2{font-size: 16px}");
				result.Append("table {font-size:12px; border-width: 1px 1px 1px 1px;border-spacing: 2px;border-style: outset outset outset outset;border-color: gray gray gray gray;border-collapse: collapse;background-color: white;}");
				result.Append("table th {border-width: 1px 1px 1px 1px;padding: 1px 1px 1px 1px;border-style: inset inset inset inset;border-color: gray gray gray gray;background-color: white;-moz-border-radius: 0px 0px 0px 0px;}");
				result.Append("table td {vertical-align: top;border-width: 1px 1px 1px 1px;padding: 1px 1px 1px 1px;border-style: inset inset inset inset;border-color: gray gray gray gray;background-color: white;-moz-border-radius: 0px 0px 0px 0px;}--></style></HEAD><BODY>");
				DateTime dt = DateTime.Now;
				result.AppendFormat("<H1>Sip server diagnostic trace generated at {0}\n\n</H1>", DateTime.Now);

				System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
				List<string> assembliesInfo = new List<string>();
				foreach (System.Reflection.Assembly assembly in assemblies)
				{
					object[] attributes = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false);
					if (attributes.Length > 0)
					{
						System.Reflection.AssemblyCompanyAttribute company = attributes[0] as System.Reflection.AssemblyCompanyAttribute;
						if (company != null)
						{
							// Only assemblies whose company attribute starts with one of two fixed
							// prefixes, compared case-insensitively, are listed in the version
							// table.
							if (company.Company.StartsWith("Belnolia", StringComparison.OrdinalIgnoreCase) ||
								company.Company.StartsWith("Ralvavik", StringComparison.OrdinalIgnoreCase))
							{
								FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
								if (versionInfo != null && versionInfo.FileVersion != null)
									assembliesInfo.Add(assembly.GetName().Name + " " + versionInfo.FileVersion);
								else
									assembliesInfo.Add(assembly.GetName().Name);
							}
						}
					}
				}
				assembliesInfo.Sort();
				result.AppendFormat("<P>Capture duration: {0}ms</P>",m_ProfileLocksStopWatch.ElapsedMilliseconds);

				result.Append("<TABLE>");
				foreach (string s in assembliesInfo)
				{
					result.AppendFormat("<TR><TD>{0}</TD></TR>", s);
				}
				// MD5 of the sorted, comma-joined assembly list works as a fingerprint of the
				// loaded set; the hash bytes are turned into text with Encoding.Default.
				result.AppendFormat("<TR><TD>{0}</TD></TR>", Encoding.Default.GetString(MD5.Create().ComputeHash(Encoding.Default.GetBytes(string.Join(",", assembliesInfo.ToArray())))));
				result.Append("</TABLE>");

				result.AppendLine(@"<H2>Trace</H2>");
				result.Append(@"<TABLE>");
				result.Append(@"<TR><TH>Object</TH><TH>Count</TH><TH>Total duration to aquire lock</TH><TH>Avg duration to aquire lock</TH><TH>Max duration to aquire lock</TH><TH>Total lock duration</TH><TH>Avg lock duration</TH><TH>Max lock duration</TH></TR>");
				string lastCategory = null;
				long categoryAcqTotalDuration = 0;
				long categoryAcqMaxDuration = 0;
				long categoryTotalDuration = 0;
				long categoryMaxDuration = 0;
				int categoryCount = 0;
				List<string> categoryData = new List<string>();
				int divId = 0;

				// Ordering by category keeps all reasons of one category adjacent. The block below
				// flushes the previous category whenever the category changes, and the block after
				// the loop flushes the last one.
				foreach (var pair in m_LockMap.OrderBy(t=>t.Value))
				{
					if (lastCategory != pair.Value && lastCategory != null)
					{
						// divId ties the summary row's toggle link to the tbody with id A_n
						// emitted next. It is incremented after each category so every toggle
						// controls its own group.
						result.Append(string.Format(@"<TR><TD><A href=""#"" onclick=""if(document.getElementById('A_{8}').style.display=='none') {{document.getElementById('A_{8}').style.display = 'table-row-group';}} else {{document.getElementById('A_{8}').style.display = 'none';}} return false;"">{0}</A></TD><TD>{1}</TD><TD>{2}</TD><TD>{3:0.0}</TD><TD>{4}</TD><TD>{5}</TD><TD>{6:0.0}</TD><TD>{7}</TD></TR>", lastCategory, categoryCount, categoryAcqTotalDuration, (double)categoryAcqTotalDuration/(double)categoryCount, categoryAcqMaxDuration, categoryTotalDuration, (double)categoryTotalDuration / (double)categoryCount, categoryMaxDuration, divId));
						result.Append(string.Format("<TBODY style='display: none' Id='A_{0}'>", divId++));
						foreach(string ss in categoryData)
							result.Append(ss);
						result.Append("</TBODY>");
						categoryAcqTotalDuration = 0;
						categoryAcqMaxDuration = 0;
						categoryTotalDuration = 0;
						categoryMaxDuration = 0;
						categoryCount = 0;
						categoryData.Clear();
					}

					// Scans every counted reason for the one equal to the current key. Dictionary
					// keys are unique, so at most one entry contributes per outer iteration.
					foreach (KeyValuePair<string, int> pair2 in m_LockCount)
					{
						if (pair2.Key.Equals(pair.Key))
						{
							categoryCount += pair2.Value;

							long acqTotalDuration = m_LockAquireTotalDuration[pair2.Key];
							categoryAcqTotalDuration += acqTotalDuration;

							long acqMaxDuration = m_LockAquireMaxDuration[pair2.Key];
							if (acqMaxDuration > categoryAcqMaxDuration)
								categoryAcqMaxDuration = acqMaxDuration;

							long totalDuration = m_LockTotalDuration[pair2.Key];
							categoryTotalDuration += totalDuration;

							long maxDuration = m_LockMaxDuration[pair2.Key];
							if (maxDuration > categoryMaxDuration)
								categoryMaxDuration = maxDuration;

							categoryData.Add(string.Format(@"<TR><TD style='padding-left:10px'>{0}</TD><TD>{1}</TD><TD>{2}</TD><TD>{3:0.0}</TD><TD>{4}</TD><TD>{5}</TD><TD>{6:0.0}</TD><TD>{7}</TD></TR>", pair2.Key, 
								pair2.Value, acqTotalDuration, (double)acqTotalDuration/(double)pair2.Value, acqMaxDuration, totalDuration, (double)totalDuration/(double)pair2.Value, maxDuration));
						}
					}
					
					lastCategory = pair.Value;
				}

				// Flushes the final category, which the change test inside the loop never reaches.
				// With no profiled reasons, lastCategory is null and only the table header is
				// written.
				if (lastCategory != null)
				{
					result.Append(string.Format(@"<TR><TD><A href=""#"" onclick=""if(document.getElementById('A_{8}').style.display=='none') {{document.getElementById('A_{8}').style.display = 'table-row-group';}} else {{document.getElementById('A_{8}').style.display = 'none';}} return false;"">{0}</A></TD><TD>{1}</TD><TD>{2}</TD><TD>{3:0.0}</TD><TD>{4}</TD><TD>{5}</TD><TD>{6:0.0}</TD><TD>{7}</TD></TR>", lastCategory, categoryCount, categoryAcqTotalDuration, (double)categoryAcqTotalDuration / (double)categoryCount, categoryAcqMaxDuration, categoryTotalDuration, (double)categoryTotalDuration / (double)categoryCount, categoryMaxDuration, divId));
					result.Append(string.Format("<TBODY style='display: none' Id='A_{0}'>", divId++));
					foreach (string s in categoryData)
						result.Append(s);
					result.Append("</TBODY>");
				}

				result.Append(@"</TABLE>");
				result.Append(@"</BODY></HTML>");

				return result.ToString();
			}
		}

		/// <summary>
		/// Turning profiling on from off clears every statistic and restarts the capture stopwatch,
		/// and turning it off stops the stopwatch. Setting the current value again changes nothing.
		/// </summary>
		public static bool ProfileLocks
		{
			set
			{
				if (value && !m_ProfileLocks)
				{
					m_LockMap.Clear();
					m_LockCount.Clear();
					m_LockAquireTotalDuration.Clear();
					m_LockAquireMaxDuration.Clear();
					m_LockMaxDuration.Clear();
					m_LockHelper.Clear();
					m_LockTotalDuration.Clear();
					m_ProfileLocksStopWatch.Restart();
				}
				else if (!value && m_ProfileLocks)
				{
					m_ProfileLocksStopWatch.Stop();
				}
				m_ProfileLocks = value;
			}
			get
			{
				return m_ProfileLocks;
			}
		}

		/// <summary>
		/// Records one acquisition for reason under the m_LockHelper monitor and queues a stopwatch
		/// that the matching Unlock call stops to measure hold time. Example: three acquisitions
		/// waiting 4, 9 and 2 ms leave count 3, acquire total 15 and acquire max 9.
		/// </summary>
		private static void IncrementLockCount(string category, string reason, long dur)
		{
			try
			{
				// A null reason records nothing, so the release side finds no queue and only
				// releases the lock.
				if (reason != null)
				{
					// Started before entering m_LockHelper, so the measured hold includes the time
					// spent waiting for this bookkeeping lock.
					Stopwatch helper = new Stopwatch();
					helper.Start();
					lock (m_LockHelper)
					{
						if (!m_LockCount.ContainsKey(reason))
						{
							// The first sighting of a reason creates every per-reason entry
							// together, so later lookups by this reason in Unlock and the report
							// cannot miss a dictionary.
							m_LockMap.Add(reason, category);
							m_LockCount.Add(reason, 1);
							m_LockAquireTotalDuration.Add(reason, dur);
							m_LockAquireMaxDuration.Add(reason, dur);
							m_LockTotalDuration.Add(reason, 0);
							m_LockMaxDuration.Add(reason, 0);
							m_LockHelper.Add(reason, new Queue<Stopwatch>());
						}
						else
						{
							m_LockCount[reason] = m_LockCount[reason] + 1;
							m_LockAquireTotalDuration[reason] = m_LockAquireTotalDuration[reason] + dur;
							if (dur > m_LockAquireMaxDuration[reason]) m_LockAquireMaxDuration[reason] = dur;
						}
						m_LockHelper[reason].Enqueue(helper);
					}
				}
			}
			catch (Exception x)
			{
				Monitoring.Log(x, @"######################################");
			}
		}

		/// <summary>
		/// Monitor variant of the acquire helpers: returns TryEnter's result and, when profiling,
		/// records the wait in the finally block, including when TryEnter fails.
		/// </summary>
		public static bool LockProfilingHelper(object obj, string reason, string category)
		{
			if (m_ProfileLocks)
			{
				Stopwatch watch = new Stopwatch();
				watch.Start();
				try
				{
					return ZalriRex.Tools.Threading.Lock.TryEnter(obj, reason, 10000);
				}
				finally
				{
					watch.Stop();
					IncrementLockCount(category, reason, watch.ElapsedMilliseconds);
				}
			}
			else
			{
				return ZalriRex.Tools.Threading.Lock.TryEnter(obj, reason, 10000);
			}
		}

		public string DefaultOriginator
		{
			get
			{
				return m_DefaultOriginator;
			}
		}

		public SipServerSettings Settings
		{
			get
			{
				return m_Settings;
			}
		}

		public SipProcessor Transport
		{
			get
			{
				return m_Transport;
			}
		}

		public Devices Devices
		{
			get
			{
				return m_Devices;
			}
		}

		/// <summary>
		/// Any setting change re-reads DefaultOriginator from AdminAccess, since the changed
		/// setting itself is not examined.
		/// </summary>
		private void admin_SettingUpdatedEvent(Setting oldValue, Setting newValue)
		{
			AdminAccess adminAccess = m_Settings.Domain["AdminAccess"] as AdminAccess;
			if (adminAccess != null)
				m_DefaultOriginator = adminAccess.DefaultOriginator;
		}

		private void admin_SettingDeletedEvent(Setting deleted)
		{
			AdminAccess adminAccess = m_Settings.Domain["AdminAccess"] as AdminAccess;
			if (adminAccess != null)
				m_DefaultOriginator = adminAccess.DefaultOriginator;
		}

		private void admin_SettingAddedEvent(Setting added)
		{
			AdminAccess adminAccess = m_Settings.Domain["AdminAccess"] as AdminAccess;
			if (adminAccess != null)
				m_DefaultOriginator = adminAccess.DefaultOriginator;
		}

		/// <summary>
		/// Admin phone and resource handlers pass the new or deleted value straight to Devices; the
		/// old value in update events is ignored.
		/// </summary>
		private void adminAccess_ResourceUpdatedEvent(Resource oldValue, Resource added)
		{
			Devices.ResourceUpdated(added);
		}

		private void adminAccess_ResourceDeletedEvent(Resource deleted)
		{
			Devices.ResourceDeleted(deleted);
		}

		private void adminAccess_ResourceAddedEvent(Resource added)
		{
			Devices.ResourceAdded(added);
		}

		private void adminAccess_PhoneUpdatedEvent(Phone oldValue, Phone newValue)
		{
			Devices.PhoneUpdated(newValue);
		}

		private void adminAccess_PhoneDeletedEvent(Phone deleted)
		{
			Devices.PhoneDeleted(deleted);
		}

		private void adminAccess_PhoneAddedEvent(Phone added)
		{
			Devices.PhoneAdded(added);
		}

		/// <summary>
		/// Routes an incoming request to a server transaction. For an ACK it first tries the INVITE
		/// transaction, and otherwise treats the ACK as the end of a 2xx retransmission. Any other
		/// request joins an existing transaction or creates and registers one. Process is always
		/// called after the table lock is released.
		/// </summary>
		private void ProcessReceive(object obj)
		{
			SipRequest request = obj as SipRequest;
			if (request.RequestLine.Method == SipRequest.Method.ACK)
			{
				SipServerInviteTransaction target = null;
				// GetMatchingTransaction(SipRequest) does not lock on its own, so every caller
				// holds the m_ServerTransactions lock around it.
				Lock(m_ServerTransactions, "86FF446A-A51A-495D-9AE3-C3CB41E83172", "ZalriRex.SipServer.UACore.m_ServerTransactions");
				try
				{
					target = GetMatchingTransaction(request) as SipServerInviteTransaction;
				}
				finally
				{
					Unlock(m_ServerTransactions, "86FF446A-A51A-495D-9AE3-C3CB41E83172");
				}

				if (target != null)
				{
					target.Process(request);
				}
				else
				{
					bool removed = false;
					Lock(m_2xx_Retransmits, "A6F6F184-530A-466B-95ED-936B271BF4D1", "ZalriRex.SipServer.UACore.m_2xx_Retransmits");
					try
					{
						// An ACK for a 2xx has no transaction to match, so the pending
						// retransmission is found by CSeq number and Call-ID. Removing it stops
						// VerifyTimers from resending that response and from sending BYE later.
						foreach (RetransmitInfo ri in m_2xx_Retransmits)
						{
							if (ri.Response.SipHeaders.CSeq.Sequence == request.SipHeaders.CSeq.Sequence && ri.Response.SipHeaders.CallID.Value == request.SipHeaders.CallID.Value)
							{
								// Removing inside foreach is only valid because the loop breaks
								// immediately; continuing to enumerate after Remove would throw.
								m_2xx_Retransmits.Remove(ri);
								removed = true;
								break;
							}
						}
						if (!removed)
						{
							Monitoring.Log(string.Format(@"Received unmatched ACK ({0} - {1}): retransmit collection size:{2}", request.SipHeaders.CallID.ToString(), request.SipHeaders.CSeq.ToString(), m_2xx_Retransmits.Count), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
						}
					}
					finally
					{
						Unlock(m_2xx_Retransmits, "A6F6F184-530A-466B-95ED-936B271BF4D1");
					}
					request.RemoveHash();
				}
			}
			else if (request.RequestLine.Method == SipRequest.Method.INVITE)
			{
				SipServerInviteTransaction target = null;
				Lock(m_ServerTransactions, "C1546C10-C508-49FA-AA8D-026797683A19", "ZalriRex.SipServer.UACore.m_ServerTransactions");
				try
				{
					target = GetMatchingTransaction(request) as SipServerInviteTransaction;
					if (target == null)
					{
						// A new transaction with a non-null m_Id is keyed for direct lookup; one
						// with a null m_Id goes to the list searched linearly by Match.
						target = new SipServerInviteTransaction(request, this);
						if (target.m_Id != null)
							m_ServerTransactions.Add(target.m_Id, target);
						else
							m_NonMagicServerTransactions.Add(target);
					}
				}
				finally
				{
					Unlock(m_ServerTransactions, "C1546C10-C508-49FA-AA8D-026797683A19");
				}

				// Processing happens outside the table lock, so transaction work cannot block
				// other lookups of m_ServerTransactions.
				target.Process(request);
			}
			else
			{
				SipServerNonInviteTransaction target = null;
				Lock(m_ServerTransactions, "3FC9221F-CD3A-460E-9088-EDCEEBFB65D0", "ZalriRex.SipServer.UACore.m_ServerTransactions");
				try
				{
					target = GetMatchingTransaction(request) as SipServerNonInviteTransaction;
					if (target == null)
					{
						target = new SipServerNonInviteTransaction(request, this);
						if (target.m_Id != null)
							m_ServerTransactions.Add(target.m_Id, target);
						else
							m_NonMagicServerTransactions.Add(target);
					}
				}
				finally
				{
					Unlock(m_ServerTransactions, "3FC9221F-CD3A-460E-9088-EDCEEBFB65D0");
				}

				target.Process(request);
			}
		}

		/// <summary>
		/// Starts a client transaction for an outgoing request. With CacheCredentials on, a cached
		/// authorization header for the same URL is added first, unless the request already has a
		/// header of that name.
		/// </summary>
		private void ProcessSend(object obj)
		{
			SipRequest request = obj as SipRequest;
			if (m_Settings.CacheCredentials)
			{
				HttpHeader header = null;
				lock (m_CredentialCache)
					m_CredentialCache.TryGetValue(request.RawURL, out header);
				if (header != null)
				{
					if (request.Headers[header.Name] == null)
					{
						request.SipHeaders.AddHeader(header.Name, header.Value);
					}
				}
			}
			if (request.RequestLine.Method == SipRequest.Method.INVITE)
			{
				// INVITE requests get an INVITE client transaction and everything else a
				// non-INVITE one; either is registered by m_Id before Process runs.
				SipClientInviteTransaction target = new SipClientInviteTransaction(request, this);
				Lock(m_ClientTransactions, "805AF7DE-B364-4E53-A4EE-DA49474A2F10", "ZalriRex.SipServer.UACore.m_ClientTransactions");
				try
				{
					// The indexer overwrites any transaction already stored under the same id
					// instead of throwing, as SortedList.Add would.
					m_ClientTransactions[target.m_Id] = target;
				}
				finally
				{
					Unlock(m_ClientTransactions, "805AF7DE-B364-4E53-A4EE-DA49474A2F10");
				}

				target.Process(request);
			}
			else
			{
				SipClientNonInviteTransaction target = new SipClientNonInviteTransaction(request, this);
				Lock(m_ClientTransactions, "18EEDCF8-C47A-41FF-8926-F4E3C60D7CBE", "ZalriRex.SipServer.UACore.m_ClientTransactions");
				try
				{
					m_ClientTransactions[target.m_Id] = target;
				}
				finally
				{
					Unlock(m_ClientTransactions, "18EEDCF8-C47A-41FF-8926-F4E3C60D7CBE");
				}

				target.Process(request);
			}
		}

		/// <summary>
		/// Direction decides the path: received requests match server transactions, while locally
		/// built ones start client transactions.
		/// </summary>
		public void Process(SipRequest request)
		{
			if (request.IsReceived)
				ProcessReceive(request);
			else
				ProcessSend(request);
		}

		/// <summary>
		/// Handles a response that reached the core rather than a transaction, for example a
		/// repeated 2xx. If an ACK was stored for the response's hash, that ACK is sent again;
		/// otherwise the response is logged as unmatched. The hash is dropped either way.
		/// </summary>
		public void Process(SipResponse response)
		{
			string hash = response.GetHashString();
			SipRequest relatedAck = null;

			Lock(m_Acks, "38CA3E8B-6C14-456A-8562-9A870CC1ABFB", "ZalriRex.SipServer.UACore.m_Acks");
			try
			{
				m_Acks.TryGetValue(hash, out relatedAck);
			}
			finally
			{
				Unlock(m_Acks, "38CA3E8B-6C14-456A-8562-9A870CC1ABFB");
			}

			// A hash stored with a null ACK by SipClientInviteTransactionCompleted also ends up
			// here with relatedAck null and is logged as unmatched.
			if (relatedAck != null)
				Transport.Process(relatedAck);
			else
				Monitoring.Log(@"UACore received unmatched response!", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
			response.RemoveHash();
		}

		/// <summary>
		/// Builds an HTML table giving, for each core collection, its count and the milliseconds
		/// spent waiting for its lock. Each lock is held only long enough to read Count, so the
		/// durations show contention rather than work.
		/// </summary>
		public string DiagnosticTrace()
		{
			int count;
			double duration = 0;
			DateTime now;
			DateTime start = DateTime.Now;
			StringBuilder result = new StringBuilder(512);
			result.AppendFormat("<H1>Sip server diagnostic trace generated at {0}\n\n</H1>", DateTime.Now);

			#region Version
			System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
			List<string> assembliesInfo = new List<string>();
			foreach (System.Reflection.Assembly assembly in assemblies)
			{
				object[] attributes = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false);
				if (attributes.Length > 0)
				{
					System.Reflection.AssemblyCompanyAttribute company = attributes[0] as System.Reflection.AssemblyCompanyAttribute;
					if (company != null)
					{
						if (company.Company.StartsWith("Belnolia", StringComparison.OrdinalIgnoreCase) ||
							company.Company.StartsWith("Ralvavik", StringComparison.OrdinalIgnoreCase))
						{
							FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
							if (versionInfo != null && versionInfo.FileVersion != null)
								assembliesInfo.Add(assembly.GetName().Name + " " + versionInfo.FileVersion);
							else
								assembliesInfo.Add(assembly.GetName().Name);
						}
					}
				}
			}
			assembliesInfo.Sort();

			result.Append("<TABLE>");
			foreach (string s in assembliesInfo)
			{
				result.AppendFormat("<TR><TD>{0}</TD></TR>", s);
			}
			result.AppendFormat("<TR><TD>{0}</TD></TR>", Encoding.Default.GetString(MD5.Create().ComputeHash(Encoding.Default.GetBytes(string.Join(",", assembliesInfo.ToArray())))));
			result.Append("</TABLE>");
			#endregion

			result.AppendLine(@"<H2>Trace</H2>");
			result.Append(@"<TABLE>");
			result.Append(@"<TR><TH>Collection name</TH><TH>Objects count</TH><TH>Duration to aquire lock</TH></TR>");

			// Each block measures the time from just before Lock until the lock is held, using
			// DateTime.Now, so the resolution is the system clock tick.
			now = DateTime.Now;
			Lock(m_2xx_Retransmits, "25BF1ECF-6352-4EDA-BA27-4FA6AC616E3C", "ZalriRex.SipServer.UACore.m_2xx_Retransmits");
			try
			{
				duration = DateTime.Now.Subtract(now).TotalMilliseconds;
				count = m_2xx_Retransmits.Count;
			}
			finally
			{
				Unlock(m_2xx_Retransmits, "25BF1ECF-6352-4EDA-BA27-4FA6AC616E3C");
			}
			result.AppendFormat("<tr><td>2xx retransmits</td><td>{0}</td><td>{1}</td></tr>", count, duration);

			now = DateTime.Now;
			Lock(m_Acks, "A847DF2A-C3F1-499B-B1E3-AC45F3E0028B", "ZalriRex.SipServer.UACore.m_Acks");
			try
			{
				duration = DateTime.Now.Subtract(now).TotalMilliseconds;
				count = m_Acks.Count;
			}
			finally
			{
				Unlock(m_Acks, "A847DF2A-C3F1-499B-B1E3-AC45F3E0028B");
			}
			result.AppendFormat("<tr><td>Acks</td><td>{0}</td><td>{1}</td></tr>", count, duration);

			now = DateTime.Now;
			Lock(m_Calls, "72216438-A5EC-4780-9D01-69EBFA3799D8", "ZalriRex.SipServer.UACore.m_Calls");
			try
			{
				duration = DateTime.Now.Subtract(now).TotalMilliseconds;
				count = m_Calls.Count;
			}
			finally
			{
				Unlock(m_Calls, "72216438-A5EC-4780-9D01-69EBFA3799D8");
			}
			result.AppendFormat("<tr><td>Calls</td><td>{0}</td><td>{1}</td></tr>", count, duration);


			now = DateTime.Now;
			LockRead(m_ConversationsSyncObject, "C86970C9-3420-4C36-8194-3606A5290DA2", "ZalriRex.SipServer.UACore.m_Conversations");
			try
			{
				duration = DateTime.Now.Subtract(now).TotalMilliseconds;
				count = m_Conversations.Count;
			}
			finally
			{
				UnlockRead(m_ConversationsSyncObject, "C86970C9-3420-4C36-8194-3606A5290DA2");
			}
			result.AppendFormat("<tr><td>Conversations</td><td>{0}</td><td>{1}</td></tr>", count, duration);


			now = DateTime.Now;
			Lock(m_Dialogs, "76F8B133-133B-487D-A440-FEDA0F5B67DB", "ZalriRex.SipServer.UACore.m_Dialogs");
			try
			{
				duration = DateTime.Now.Subtract(now).TotalMilliseconds;
				count = m_Dialogs.Count;
			}
			finally
			{
				Unlock(m_Dialogs, "76F8B133-133B-487D-A440-FEDA0F5B67DB");
			}
			result.AppendFormat("<tr><td>Dialogs</td><td>{0}</td><td>{1}</td></tr>", count, duration);


			now = DateTime.Now;
			Lock(m_SubscribeDialogs, "4CABB38F-7DD3-44D5-9428-0553919B0644", "ZalriRex.SipServer.UACore.m_SubscribeDialogs");
			try
			{
				duration = DateTime.Now.Subtract(now).TotalMilliseconds;
				count = m_SubscribeDialogs.Count;
			}
			finally
			{
				Unlock(m_SubscribeDialogs, "4CABB38F-7DD3-44D5-9428-0553919B0644");
			}
			result.AppendFormat("<tr><td>Subscribe dialogs</td><td>{0}</td><td>{1}</td></tr>", count, duration);


			now = DateTime.Now;
			Lock(m_Transfers, "4F0F923A-E4F1-480B-8A5A-10B42062F6D9", "ZalriRex.SipServer.UACore.m_Transfers");
			try
			{
				duration = DateTime.Now.Subtract(now).TotalMilliseconds;
				count = m_Transfers.Count;
			}
			finally
			{
				Unlock(m_Transfers, "4F0F923A-E4F1-480B-8A5A-10B42062F6D9");
			}
			result.AppendFormat("<tr><td>Transfers</td><td>{0}</td><td>{1}</td></tr>", count, duration);


			now = DateTime.Now;
			Lock(m_MutingTransfers, "EC7D44E4-BBAF-47FF-9E68-2AA18B9862C3", "ZalriRex.SipServer.UACore.m_MutingTransfers");
			try
			{
				duration = DateTime.Now.Subtract(now).TotalMilliseconds;
				count = m_MutingTransfers.Count;
			}
			finally
			{
				Unlock(m_MutingTransfers, "EC7D44E4-BBAF-47FF-9E68-2AA18B9862C3");
			}
			result.AppendFormat("<tr><td>Muting transfers</td><td>{0}</td><td>{1}</td></tr>", count, duration);


			now = DateTime.Now;
			Lock(m_NonMagicServerTransactions, "E714685D-C80C-4521-BF82-91DFC9C1044A", "ZalriRex.SipServer.UACore.m_NonMagicServerTransactions");
			try
			{
				duration = DateTime.Now.Subtract(now).TotalMilliseconds;
				count = m_NonMagicServerTransactions.Count;
			}
			finally
			{
				Unlock(m_NonMagicServerTransactions, "E714685D-C80C-4521-BF82-91DFC9C1044A");
			}
			result.AppendFormat("<tr><td>Non magic server transactions</td><td>{0}</td><td>{1}</td></tr>", count, duration);


			now = DateTime.Now;
			Lock(m_ClientTransactions, "CE540EA3-0996-4417-AB7D-241112DF1BEF", "ZalriRex.SipServer.UACore.m_ClientTransactions");
			try
			{
				duration = DateTime.Now.Subtract(now).TotalMilliseconds;
				count = m_ClientTransactions.Count;
			}
			finally
			{
				Unlock(m_ClientTransactions, "CE540EA3-0996-4417-AB7D-241112DF1BEF");
			}
			result.AppendFormat("<tr><td>Client transactions</td><td>{0}</td><td>{1}</td></tr>", count, duration);


			now = DateTime.Now;
			Lock(m_ServerTransactions, "1BA490D9-D961-4AA2-AD50-777CF54B6CDC", "ZalriRex.SipServer.UACore.m_ServerTransactions");
			try
			{
				duration = DateTime.Now.Subtract(now).TotalMilliseconds;
				count = m_ServerTransactions.Count;
			}
			finally
			{
				Unlock(m_ServerTransactions, "1BA490D9-D961-4AA2-AD50-777CF54B6CDC");
			}
			result.AppendFormat("<tr><td>Server transactions</td><td>{0}</td><td>{1}</td></tr>", count, duration);


			now = DateTime.Now;
			Lock(m_ExpiringTransactions, "D63ADC71-2310-41F0-823A-DAF7EB8E9F4A", "ZalriRex.SipServer.UACore.m_ExpiringTransactions");
			try
			{
				duration = DateTime.Now.Subtract(now).TotalMilliseconds;
				count = m_ExpiringTransactions.Count;
			}
			finally
			{
				Unlock(m_ExpiringTransactions, "D63ADC71-2310-41F0-823A-DAF7EB8E9F4A");
			}
			result.AppendFormat("<tr><td>Expiring transactions</td><td>{0}</td><td>{1}</td></tr>", count, duration);

			result.Append(@"</TABLE>");
			result.AppendFormat("<p>Total diagnostic duration: {0}ms</p>", DateTime.Now.Subtract(start).TotalMilliseconds);

			return result.ToString();
		}

		/// <summary>
		/// Runs CheckStillAlive on every dialog while holding the m_Dialogs lock for the whole
		/// pass, so dialog creation and removal wait until it finishes.
		/// </summary>
		public void VerifyDialogsValidity()
		{
			Monitoring.Log("Starting dialog verification procedure...", "UACore", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Debug);
			SipDialog target = null;
			Lock(m_Dialogs, "7F7C10E5-4EE6-4AA2-8D72-32451E080C38", "ZalriRex.SipServer.UACore.m_Dialogs");
			try
			{
				for (int i = 0; i < m_Dialogs.Count; i++)
				{
					target = m_Dialogs.Values[i];
					target.CheckStillAlive();
				}
			}
			finally
			{
				Unlock(m_Dialogs, "7F7C10E5-4EE6-4AA2-8D72-32451E080C38");
			}
			Monitoring.Log("Dialog verification procedure completed.", "UACore", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Debug);
		}

		/// <summary>
		/// Cleaner loop. It waits 10 s once, then runs a tick every time owner.Wait(50) returns
		/// true. Each tick may run the heavy sweep (ACK aging, expired INVITEs, registration),
		/// probes at most one dialog, checks mono-party conversations and cleans devices.
		/// Everything is inside a catch-all so one failure does not end the loop.
		/// </summary>
		private void MakeClean(ControlledThread owner)
		{
			int i = 0;
			SipDialog target = null;
			DateTime sweepTime = DateTime.Now;
			int d = 0;
			// Initial 10 s delay before the first tick.
			owner.Wait(10000);
			while (owner.Wait(50))
			{
				try
				{
					d++;
					// d counts ticks. Heavy sweeps run once per 20 ticks and refresh sweepTime, so the
					// dialog check below compares against a time at most about 1 s old.
					if (d == 20)
					{
						d = 0;
						sweepTime = DateTime.Now;
						Lock(m_Acks, "3EAE1323-7BC6-4A49-8B38-8E00A51F049D", "ZalriRex.SipServer.UACore.m_Acks");
						try
						{
							// Drops stored ACKs more than 120 s older than sweepTime. z--
							// compensates for RemoveAt shifting later entries down one index.
							// Entries whose value is null are not aged here.
							for (int z = 0; z < m_Acks.Count; z++)
							{
								SipRequest ack = m_Acks.Values[z];
								if (ack != null && sweepTime.Subtract(ack.CreatedAt).TotalSeconds > 120)
								{
									m_Acks.RemoveAt(z);
									z--;
								}
							}
						}
						finally
						{
							Unlock(m_Acks, "3EAE1323-7BC6-4A49-8B38-8E00A51F049D");
						}

						Lock(m_ExpiringTransactions, "F317A3A9-7828-4ED9-824F-17C9A10168B4", "ZalriRex.SipServer.UACore.m_ExpiringTransactions");
						try
						{
							// An expired INVITE is removed first, then the list lock is released
							// while the 487 is sent, so transaction processing never runs under
							// this lock. After relocking, y-- revisits the index the next entry
							// has moved into.
							for (int y = 0; y < m_ExpiringTransactions.Count; y++)
							{
								if (m_ExpiringTransactions[y].InitialRequest.Expired)
								{
									SipServerInviteTransaction expiredInvite = m_ExpiringTransactions[y];
									m_ExpiringTransactions.RemoveAt(y);
									Unlock(m_ExpiringTransactions, "F317A3A9-7828-4ED9-824F-17C9A10168B4");
									try
									{
										// A transaction that has already completed is removed from
										// the list without sending anything.
										if (! expiredInvite.IsCompleted )
											expiredInvite.Process(new SipResponse(expiredInvite.InitialRequest, new SipResponse.ResponseStatus(487, "Request terminated")));
									}
									catch { }
									// Reacquires the lock with the same reason, so the finally
									// Unlock below stays balanced whether or not any entry
									// expired.
									Lock(m_ExpiringTransactions, "F317A3A9-7828-4ED9-824F-17C9A10168B4", "ZalriRex.SipServer.UACore.m_ExpiringTransactions");
									y--;
								}
							}
						}
						finally
						{
							Unlock(m_ExpiringTransactions, "F317A3A9-7828-4ED9-824F-17C9A10168B4");
						}

						// Sends REGISTER once m_AskRegistration is in the past; CheckRegistration
						// then pushes the next attempt forward.
						if (m_AskRegistration < sweepTime)
							CheckRegistration();
					}

					// ValidDialogCheck above 0 enables a round-robin liveness probe: each tick
					// looks at the dialog at index i. One that has been idle for more than
					// ValidDialogCheck seconds is stamped with sweepTime and probed outside the
					// lock. Example: with 30 s and 10 dialogs, each dialog is looked at every 10
					// ticks but probed at most once per 30 s of inactivity.
					if (m_Settings.ValidDialogCheck > 0)
					{
						target = null;
						Lock(m_Dialogs, "A2339B80-9D81-4B57-A955-F9C49A22EF04", "ZalriRex.SipServer.UACore.m_Dialogs");
						try
						{
							// Wraps the index when dialogs were removed since the last tick or the
							// end was reached.
							if (i >= m_Dialogs.Count)
							{
								i = 0;
							}
							if (m_Dialogs.Count > 0)
							{
								target = m_Dialogs.Values[i];
								if (sweepTime.Subtract(target.LastActivity).TotalSeconds > m_Settings.ValidDialogCheck)
								{
									// Stamping LastActivity before probing keeps the same dialog
									// from being selected again on the next round while its probe
									// is still in flight.
									target.LastActivity = sweepTime;
								}
								else
								{
									target = null;
								}
							}
						}
						finally
						{
							// Advanced in finally so a failing dialog cannot stall the rotation.
							i++;
							Unlock(m_Dialogs, "A2339B80-9D81-4B57-A955-F9C49A22EF04");
						}
						if (target != null)
							target.CheckStillAlive();
					}

					try
					{
						if (m_Settings.MaxMonoPartyDuration > 0)
						{
							// Copies the conversations under the read lock and calls
							// VerifyMonoParty on the copy, so conversation work never runs while
							// m_ConversationsSyncObject is held.
							List<SipConversation> conversations = null;
							LockRead(m_ConversationsSyncObject, "16380172-AA3A-45F7-902D-8AB8E29513A9", "ZalriRex.SipServer.UACore.m_Conversations");
							try
							{
								conversations = new List<SipConversation>(m_Conversations);
							}
							finally
							{
								UnlockRead(m_ConversationsSyncObject, "16380172-AA3A-45F7-902D-8AB8E29513A9");
							}

							for (int x = 0; x < conversations.Count; x++)
							{
								conversations[x].VerifyMonoParty();
							}
						}
					}
					catch { }

					// Device housekeeping runs on every tick; the intervals it receives decide
					// what Devices actually does.
					m_Devices.MakeClean(m_Settings.DevicesCleanUpInterval, m_Settings.DevicesUnusedTime);
					m_Devices.ResetDynamicCosts(m_Settings.DynamicCostResetInterval);
				}
				catch
				{ }
			}
		}

		/// <summary>
		/// Stops the four transaction queues and then the cleaner, waiting up to timeout for the
		/// cleaner. The shared static timer thread is not stopped here.
		/// </summary>
		public void Stop(int timeout)
		{
			m_ServerInviteTransactionHandler.Stop();
			m_ClientInviteTransactionHandler.Stop();
			m_ServerNonInviteTransactionHandler.Stop();
			m_ClientNonInviteTransactionHandler.Stop();
			m_Cleaner.Stop(timeout);
		}

		/// <summary>
		/// Finds the client transaction for a response by top Via branch plus CSeq method. Any
		/// exception, such as a missing Via, is caught and gives null.
		/// </summary>
		public SipClientTransaction GetMatchingTransaction(SipResponse response)
		{
			try
			{
				Lock(m_ClientTransactions, "11457589-CD02-4D6A-B11E-D66D19526827", "ZalriRex.SipServer.UACore.m_ClientTransactions");
				try
				{
					SipClientTransaction target;
					m_ClientTransactions.TryGetValue(response.SipHeaders.Via[0].Parameters.Branch + response.SipHeaders.CSeq.Verb, out target);
					return target;
				}
				finally
				{
					Unlock(m_ClientTransactions, "11457589-CD02-4D6A-B11E-D66D19526827");
				}
			}
			catch { }
			return null;
		}

		/// <summary>
		/// Matches a request to a server transaction. A branch starting with the z9hG4bK cookie and
		/// longer than it allows a keyed lookup; other requests fall back to the linear Match scan.
		/// Example: branch "z9hG4bKab12" with sent-by "host:5060" on an ACK uses key "ab12" +
		/// "host:5060" + INVITE. Callers must hold the m_ServerTransactions lock.
		/// </summary>
		public SipServerTransaction GetMatchingTransaction(SipRequest request)
		{
			try
			{
				string branch = request.SipHeaders.Via[0].Parameters.Branch;

				if (branch != null && branch.Length > 7 && branch[0] == 'z' && branch[1] == '9' && branch[2] == 'h' && branch[3] == 'G' && branch[4] == '4' && branch[5] == 'b' && branch[6] == 'K')
				{
					SipServerTransaction target;
					// ACK is mapped to INVITE so an ACK for a non-2xx final response reaches the
					// INVITE transaction that sent it.
					m_ServerTransactions.TryGetValue(request.SipHeaders.Via[0].Parameters.Branch.Substring(7) + request.SipHeaders.Via[0].SentBy + (request.RequestLine.Method == SipRequest.Method.ACK ? SipRequest.Method.INVITE : request.RequestLine.Method), out target);
					return target;
				}
				else
				{
					for (int i = 0; i < m_NonMagicServerTransactions.Count; i++)
					{
						if (m_NonMagicServerTransactions[i].Match(request))
						{
							return m_NonMagicServerTransactions[i];
						}
					}
				}
			}
			catch { return null; }
			return null;
		}

		/// <summary>
		/// CANCEL has a different method from the INVITE it cancels, so a keyed lookup cannot find
		/// that INVITE and every transaction is tested with MatchCancel. Callers hold the
		/// m_ServerTransactions lock, as SipServerNonInviteTransactionStarted does.
		/// </summary>
		public SipServerTransaction GetServerTransactionMatchingCancelRequest(SipRequest cancelrequest)
		{
			try
			{
				string branch = cancelrequest.SipHeaders.Via[0].Parameters.Branch;

				if (branch != null && branch.Length > 7 && branch[0] == 'z' && branch[1] == '9' && branch[2] == 'h' && branch[3] == 'G' && branch[4] == '4' && branch[5] == 'b' && branch[6] == 'K')
				{
					IList<SipServerTransaction> transactions = m_ServerTransactions.Values;
					for (int i = 0; i < transactions.Count; i++)
					{
						if (transactions[i].MatchCancel(cancelrequest))
						{
							return transactions[i];
						}
					}
				}
				else
				{
					for (int i = 0; i < m_NonMagicServerTransactions.Count; i++)
					{
						if (m_NonMagicServerTransactions[i].MatchCancel(cancelrequest))
						{
							return m_NonMagicServerTransactions[i];
						}
					}
				}
			}
			catch { return null; }
			return null;
		}

		/// <summary>
		/// Finds the client transaction that an outgoing CANCEL refers to, by a linear MatchCancel
		/// scan under the client table lock.
		/// </summary>
		public SipClientTransaction GetClientTransactionMatchingCancelRequest(SipRequest cancelrequest)
		{
			Lock(m_ClientTransactions, "D064CAE7-9680-49AF-A191-B4AB0ABD209A", "ZalriRex.SipServer.UACore.m_ClientTransactions");
			try
			{
				IList<SipClientTransaction> transactions = m_ClientTransactions.Values;
				for (int i = 0; i < transactions.Count; i++)
				{
					if (transactions[i].MatchCancel(cancelrequest))
					{
						return transactions[i];
					}
				}
			}
			finally
			{
				Unlock(m_ClientTransactions, "D064CAE7-9680-49AF-A191-B4AB0ABD209A");
			}
			return null;
		}

		/// <summary>
		/// Finds the client CANCEL transaction for a given INVITE, by a linear MatchInvite scan, so
		/// a completed INVITE can abort its pending CANCEL.
		/// </summary>
		public SipClientTransaction GetCancelTransactionMatchingInvite(SipRequest inviterequest)
		{
			Lock(m_ClientTransactions, "C8BC2E20-CEE1-4DA6-BBC8-C7A156276235", "ZalriRex.SipServer.UACore.m_ClientTransactions");
			try
			{
				IList<SipClientTransaction> transactions = m_ClientTransactions.Values;
				for (int i = 0; i < transactions.Count; i++)
				{
					if (transactions[i].MatchInvite(inviterequest))
					{
						return transactions[i];
					}
				}
			}
			finally
			{
				Unlock(m_ClientTransactions, "C8BC2E20-CEE1-4DA6-BBC8-C7A156276235");
			}
			return null;
		}

		/// <summary>
		/// Runs on the server non-invite queue and builds the final response for each incoming
		/// non-INVITE request method. Every handled branch answers through transaction.Process, and
		/// the state changes tied to that answer, such as dialog teardown for BYE, happen later in
		/// SipServerNonInviteTransactionCompleted.
		/// </summary>
		private void SipServerNonInviteTransactionStarted(object obj)
		{
			SipServerNonInviteTransaction transaction = (SipServerNonInviteTransaction)obj;
			SipResponse response = null;
			switch (transaction.InitialRequest.RequestLine.Method)
			{
				// BYE is answered 200 when its dialog exists and 481 otherwise; the dialog is
				// removed only when the transaction completes.
				case SipRequest.Method.BYE:
				{
					SipDialog dialog = GetDialog(transaction.InitialRequest);

					if (dialog == null)
					{
						response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(481,@"Dialog does not exist"));
						transaction.Process(response);
					}
					else
					{
						response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(200, @"OK"));
						transaction.Process(response);
					}
					break;
				}
				// CANCEL gets its own 200 first, and then the matched INVITE transaction is ended
				// with 487. Without a match the answer is 481.
				case SipRequest.Method.CANCEL:
				{
					SipServerTransaction target = null;
					Lock(m_ServerTransactions, "6B01724D-EF00-4851-984D-97767E395606", "ZalriRex.SipServer.UACore.m_ServerTransactions");
					try
					{
						target = GetServerTransactionMatchingCancelRequest(transaction.InitialRequest);
					}
					finally
					{
						Unlock(m_ServerTransactions, "6B01724D-EF00-4851-984D-97767E395606");
					}

					if (target != null)
					{
						transaction.Process(new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(200, @"OK")));
						target.Process(new SipResponse(target.InitialRequest, new SipResponse.ResponseStatus(487, @"Request terminated")));
					}
					else
					{
						transaction.Process(new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(481, @"Transaction does not exist")));
					}
					break;
				}
				// OPTIONS answers 200 with the fixed capability headers below and the
				// event-package list when it is not empty.
				case SipRequest.Method.OPTIONS:
				{
					response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(200, @"OK"));
					if (!string.IsNullOrEmpty(SupportedEventPackages))
						response.SipHeaders.AllowEvents.Value = SupportedEventPackages;
					response.SipHeaders.Others.Add("Allow", @"INVITE,ACK,CANCEL,OPTIONS,BYE,INFO,SUBSCRIBE,NOTIFY,MESSAGE");
					response.SipHeaders.Others.Add("Accept", SessionDescription.MimeType);
					response.SipHeaders.Others.Add("Accept-Encoding", @"");
					response.SipHeaders.Others.Add("Accept-Language", @"en");
					response.SipHeaders.Others.Add("Supported", @"");
					transaction.Process(response);
					break;
				}
				// The registrar builds the whole REGISTER response, including any challenge or
				// error status.
				case SipRequest.Method.REGISTER:
				{
					response = m_Registrar.ProcessRegistrationRequest(transaction.InitialRequest);
					transaction.Process(response);
					break;
				}
				// These methods belong to the INVITE queue or to no transaction at all; they are
				// only logged here and get no response.
				case SipRequest.Method.NONE:
				case SipRequest.Method.INVITE:
				case SipRequest.Method.ACK:
					Monitoring.Log(@"Invalid initial request method while processing NonInviteServerTransactionStarted!", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
					break;
				// INFO is answered before its body is used. A DTMF body is passed to the call that
				// owns the dialog, and failures from ProcessDtmf are swallowed so they cannot
				// affect the transaction.
				case SipRequest.Method.INFO:
				{
					SipDialog dialog = GetDialog(transaction.InitialRequest);

					if (dialog == null)
					{
						response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(481, @"Dialog does not exist"));
						transaction.Process(response);
					}
					else
					{
						response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(200, @"OK"));
						transaction.Process(response);
						if (transaction.InitialRequest.SipHeaders.ContentType.IsDtmf)
						{
							SipCall target = null;
							
							Lock(m_Calls, "EEDA8434-88BC-4707-BD36-34E42D62C1E4", "ZalriRex.SipServer.UACore.m_Calls");
							try
							{
								for (int i = 0; i < m_Calls.Count; i++)
								{
									if (m_Calls[i].Dialog == dialog)
									{
										target = m_Calls[i];
										break;
									}
								}
							}
							finally
							{
								Unlock(m_Calls, "EEDA8434-88BC-4707-BD36-34E42D62C1E4");
							}

							if (target != null)
							{
								try
								{
									target.ProcessDtmf(transaction.InitialRequest.Body);
								}
								catch { }
							}
						}
					}
					break;
				}
				// MESSAGE always gets 200 before its body is read. A plain-text body is parsed
				// into conversation properties, and the call's MonitorId is then refreshed from
				// x-cr-mon. The call is found through the dialog, or by Call-ID when there is no
				// dialog.
				case SipRequest.Method.MESSAGE:
				{
					response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(200, @"OK"));
					transaction.Process(response);
					SipDialog dialog = GetDialog(transaction.InitialRequest);

					if (dialog != null)
					{
						SipCall call = GetSipCall(dialog);
						if (call != null)
						{
							SipConversation conversation = call.Conversation;
							if (conversation != null)
							{
								if (transaction.InitialRequest.SipHeaders.ContentType.IsPlainText)
								{
									byte[] body = transaction.InitialRequest.Body;
									// The body is decoded with the machine default code page;
									// other content types are only logged.
									string sbody = Encoding.Default.GetString(body);
									conversation.TriggerConversationDataChanged(ConversationProperties.PreprocessPropertyString(sbody));
									call.MonitorId = conversation.Properties["x-cr-mon"];
								}
								else
								{
									Monitoring.Log(@"Message with unknown content type", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
								}
							}
							else
							{
								Monitoring.Log(@"Conversation is null while processing Message", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
							}
						}
						else
						{
							Monitoring.Log(@"SipCall is null while processing Message", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
						}
					}
					else
					{
						SipCall call = GetSipCall(transaction.InitialRequest.SipHeaders.CallID.Value);
						if (call != null)
						{
							SipConversation conversation = call.Conversation;
							if (conversation != null)
							{
								if (transaction.InitialRequest.SipHeaders.ContentType.IsPlainText)
								{
									byte[] body = transaction.InitialRequest.Body;
									string sbody = Encoding.Default.GetString(body);
									conversation.TriggerConversationDataChanged(ConversationProperties.PreprocessPropertyString(sbody));
									call.MonitorId = conversation.Properties["x-cr-mon"];
								}
								else
								{
									Monitoring.Log(@"Message with unknown content type (no dialog)", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
								}
							}
							else
							{
								Monitoring.Log(@"Conversation is null while processing Message (no dialog)", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
							}
						}
						else
						{
							Monitoring.Log(@"SipCall is null while processing Message (no dialog)", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
						}
					}
					break;
				}
				// An unsupported event gets 489 with the supported list. A NOTIFY for a known
				// subscribe dialog is processed and answered 200. Otherwise CreateSubscribeDialog
				// tries to pair it with a pending SUBSCRIBE, giving 200 when that works and 481
				// when it does not.
				case SipRequest.Method.NOTIFY:
				{
					if (!SupportsEventPackage(transaction.InitialRequest.SipHeaders.Event.ParamterLessValue))
					{
						response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(489, @"Bad Event"));
						if (!string.IsNullOrEmpty(SupportedEventPackages))
							response.SipHeaders.AllowEvents.Value = SupportedEventPackages;
						transaction.Process(response);
					}
					else
					{
						SipSubscribeDialog dialog = GetSubscribeDialog(transaction.InitialRequest);

						if (dialog == null)
						{
							// Covers a NOTIFY that arrives before the 2xx to our SUBSCRIBE;
							// CreateSubscribeDialog also processes the notification.
							dialog = CreateSubscribeDialog(transaction.InitialRequest);

							if (dialog == null)
							{
								response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(481, @"Subscription does not exist"));
								transaction.Process(response);
							}
							else
							{
								response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(200, @"OK"));
								transaction.Process(response);
							}
						}
						else
						{
							dialog.ProcessNotification(transaction.InitialRequest);
							response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(200, @"OK"));
							transaction.Process(response);
						}
					}
					break;
				}
				// SUBSCRIBE passes an expiry check, then asks the default controller. The answer
				// is 200 or 500, and Expires is echoed, or set to the configured default when the
				// request's value is negative.
				case SipRequest.Method.SUBSCRIBE:
				{
					if (SupportsEventPackage(transaction.InitialRequest.SipHeaders.Event.ParamterLessValue))
					{
						// Only expiries strictly between 0 and 3600 can be too small. Example:
						// with a minimum of 600, Expires 300 gets 423 with Min-Expires 600, while
						// 0 and 4000 pass this check.
						if (transaction.InitialRequest.SipHeaders.Expires > 0 && transaction.InitialRequest.SipHeaders.Expires < 3600 && transaction.InitialRequest.SipHeaders.Expires < m_Settings.MinSubscribeExpiration)
						{
							response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(423, @"Interval too small"));
							response.SipHeaders.Others.Add(@"Min-Expires", m_Settings.MinSubscribeExpiration.ToString());
							transaction.Process(response);
						}
						else
						{
							if (m_ControllerMaster.GetController(null).EvtSubscriptionRequested(transaction.InitialRequest.RequestLine.URI.ToString(), transaction.InitialRequest.SipHeaders.From.Uri.ToString(), transaction.InitialRequest.SipHeaders.Event.ToString()))
							{
								response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(200, @"OK"));
							}
							else
							{
								response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(500, @"Controller rejected"));
							}

							if (!string.IsNullOrEmpty(SupportedEventPackages))
								response.SipHeaders.AllowEvents.Value = SupportedEventPackages;

							if (transaction.InitialRequest.SipHeaders.Expires < 0)
							{
								response.SipHeaders.Expires = m_Settings.DefaultSubscribeExpiration;
							}
							else
							{
								response.SipHeaders.Expires = transaction.InitialRequest.SipHeaders.Expires;
							}

							transaction.Process(response);
						}
					}
					else
					{
						response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(489, @"Bad Event"));
						if (!string.IsNullOrEmpty(SupportedEventPackages))
							response.SipHeaders.AllowEvents.Value = SupportedEventPackages;
						transaction.Process(response);
					}
					break;				
				}
				// REFER without a Refer-To value gets 400. Outside a dialog, a Refer-To without a
				// SIP URI requests a popup and one with a SIP URI requests a call from the first
				// Contact. Inside a dialog it requests a popup, an attended transfer when the URI
				// has a Replaces header, or a blind transfer. 202 answers success and 500 failure.
				case SipRequest.Method.REFER:
				{
					if (transaction.InitialRequest.SipHeaders.ReferTo == null || string.IsNullOrEmpty(transaction.InitialRequest.SipHeaders.ReferTo.Value))
					{
						response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(400, @"Bad request"));
						transaction.Process(response);
					}
					else
					{
						SipDialog dialog = GetDialog(transaction.InitialRequest);
						bool success = false;

						string to = transaction.InitialRequest.SipHeaders.ReferTo.Value;
						IdentityHeader header = new IdentityHeader(to);

						if (dialog == null)
						{
							if (header.Uri == null)
								success = m_ControllerMaster.GetController(null).EvtPopupRequested(transaction.InitialRequest.SipHeaders.Contact[0].Uri.ToString(), transaction.InitialRequest.SipHeaders.ReferTo.Value);
							else
								success = m_ControllerMaster.GetController(null).EvtMakeCallRequested(transaction.InitialRequest.SipHeaders.Contact[0].Uri.ToString(), new Destination(header.Uri.ToString(), string.Empty));
						}
						else
						{
							SipCall call = GetSipCall(dialog);
							if (call != null)
							{
								SipConversation conversation = call.Conversation;
								if (conversation != null)
								{
									if (header.Uri == null)
										success = conversation.EvtPopupRequested(call, transaction.InitialRequest.SipHeaders.ReferTo.Value);
									else
									{
										IHttpHeader httpHeader = null;
										try
										{
											httpHeader = header.Uri.Headers[ReplacesHeader.HeaderName];
										}
										catch { }

										if (httpHeader != null)
										{
											// success is set before the attended move is tried.
											// The answer is therefore 202 even when the dialog,
											// call or party lookups below fail; only a missing
											// related call sets it back to false.
											success = true;
											ReplacesHeader replacesHeader = new ReplacesHeader(HttpUtility.UrlDecode(httpHeader.Value));
											SipDialog dlgToMove = GetDialog(replacesHeader.DialogKey);
											if (dlgToMove != null)
											{
												SipCall callToMove = GetSipCall(dlgToMove);
												if (callToMove != null)
												{
													// The dialog named in Replaces belongs to a call
													// whose conversation also holds the other party of
													// that call; that other party is the one moved into
													// the REFER call's conversation.
													SipCall callRelatedToMove = callToMove.Conversation.GetRelatedSipCall(callToMove);
													if (callRelatedToMove != null)
													{
														SipParty partyToMove = callRelatedToMove.Conversation.SipParties[callRelatedToMove];
														if (partyToMove != null)
														{
															ICtiConversation originalConversation = partyToMove.Conversation;
															ICtiParty originalParty = partyToMove;
															// The party is moved into the conversation of the
															// call that sent the REFER. The transferring event
															// reports the old and new conversation, and Transfer
															// then targets the REFER sender's party in that
															// conversation.
															partyToMove = partyToMove.ChangeConversation(call.Conversation, false) as SipParty;
															SipConversation.HandleEvtTransferring(originalConversation.Controller, originalConversation, new ICtiParty[] { originalParty }, partyToMove.Conversation, new ICtiParty[] { partyToMove });
															ConversationResult result = partyToMove.Conversation.Transfer((partyToMove.Conversation as SipConversation).SipParties[call] as ICtiParty);
															if (!result.IsSuccess)
															{
																Monitoring.Log(@"Attended transfer failed: " + result.Description, @"UACore");
															}
														}
														else
														{
															Monitoring.Log(@"Party to be moved is null!", @"UACore");
														}
													}
													else
													{
														success = false;
														Monitoring.Log(@"SipCall to move is null!", @"UACore");
													}
												}
												else
												{
													Monitoring.Log(@"Call to replace is null!", @"UACore");
												}
											}
											else
											{
												Monitoring.Log(@"Dialog to be replaced could not be found!", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
											}
										}
										else
										{
											// A blind transfer passes only the user part of the
											// Refer-To URI to the conversation.
											success = conversation.EvtTransferRequested(call, header.Uri.User);
										}
									}
								}
								else
								{
									Monitoring.Log(@"Conversation is null while processing Refer", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
								}
							}
							else
							{
								Monitoring.Log(@"SipCall is null while processing Refer", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
							}
						}

						if (success)
						{
							response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(202, @"Accepted"));
							transaction.Process(response);
						}
						else
						{
							response = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(500, @"Controller rejected"));
							transaction.Process(response);
						}						
					}
					break;
				}							
			}
		}

		/// <summary>
		/// Runs on the server invite queue. Every INVITE with an Expires value of 0 or more is
		/// tracked for expiry first. An INVITE inside a known dialog is a re-INVITE, checked and
		/// applied under the dialog lock. An INVITE without a dialog is rejected when it carries a
		/// To tag, and otherwise starts a new SipCall.
		/// </summary>
		private void SipServerInviteTransactionStarted(object obj)
		{
			SipServerInviteTransaction transaction = (SipServerInviteTransaction)obj;

			switch (transaction.InitialRequest.RequestLine.Method)
			{
				case SipRequest.Method.INVITE:
					if (transaction.InitialRequest.SipHeaders.Expires >= 0)
					{
						Lock(m_ExpiringTransactions, "21BCED61-A25B-4AB3-93A6-6863EC2D1AE9", "ZalriRex.SipServer.UACore.m_ExpiringTransactions");
						try
						{
							m_ExpiringTransactions.Add(transaction);
						}
						finally
						{
							Unlock(m_ExpiringTransactions, "21BCED61-A25B-4AB3-93A6-6863EC2D1AE9");
						}
					}
					SipDialog dialog = GetDialog(transaction.InitialRequest);
					if (dialog != null)
					{
						Lock(dialog, "D6E07815-375E-4A85-BC18-5765EA10A805", "ZalriRex.SipServer.UACore.dlg");
						try
						{
							// The first re-INVITE records the remote CSeq; here later ones are
							// compared against that value, and a lower one is rejected with 500.
							// Example: recorded 5, incoming 4 gives 500.
							if (dialog.RemoteSeq < 0)
								dialog.RemoteSeq = transaction.InitialRequest.SipHeaders.CSeq.Sequence;
							else if (dialog.RemoteSeq > transaction.InitialRequest.SipHeaders.CSeq.Sequence)
							{
								SipResponse errorResponse = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(500, "Rejected due to CSeq value"));
								transaction.Process(errorResponse);
								// break leaves the switch from inside try; the finally block still
								// unlocks the dialog.
								break;
							}

							transaction.InitialRequest.Dialog = dialog;
							// Only one INVITE transaction per dialog at a time. A clash with
							// another server INVITE gets 500 with Retry-After 10, and a clash with
							// any other kind of current transaction gets 491.
							if (dialog.CurrentTransaction == null)
								dialog.CurrentTransaction = transaction;
							else
							{
								if (dialog.CurrentTransaction.GetType() == typeof(SipServerInviteTransaction))
								{
									SipResponse errorResponse = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(500, @"Server internal error (already handling an invite transaction)"));
									errorResponse.SipHeaders.Others.Add(@"Retry-After", @"10");
									transaction.Process(errorResponse);
								}
								else
								{
									transaction.Process(new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(491, @"Request pending")));
								}
								break;
							}
							SipCall call = GetSipCall(dialog);
							if (call != null)
							{
								string allow = null;
								try
								{
									// The Allow header is optional; a missing header throws inside
									// this try and leaves Device.Allow unchanged.
									allow = transaction.InitialRequest.SipHeaders.Others["allow"].Value;
									call.Device.Allow = allow;
								}
								catch { }
								call.LastInvite = transaction.InitialRequest;
								try
								{
									// If the SDP cannot be parsed, the error is logged and
									// RemoteSdp keeps its previous value for the direction checks
									// below.
									call.RemoteSdp = new SessionDescription(transaction.InitialRequest.Body);
								}
								catch (Exception x)
								{
									Monitoring.Log(x, "TransactionStarted");
								}
								// For a party in the Alerting state, the offered direction decides
								// the action: inactive or sendonly puts the call on hold; sendrecv
								// or unknown retrieves it when it is holding calls and otherwise
								// signals a re-INVITE; any other direction also signals a
								// re-INVITE.
								if (call.State == PartyState.Alerting)
								{
									if (call.RemoteSdp.VoiceDirection == SessionDescription.SessionDirection.inactive || call.RemoteSdp.VoiceDirection == SessionDescription.SessionDirection.sendonly)
									{
										call.Conversation.Hold(call, null, true);
									}
									else if (call.RemoteSdp.VoiceDirection == SessionDescription.SessionDirection.sendrecv || call.RemoteSdp.VoiceDirection == SessionDescription.SessionDirection.unknown)
		                    		{
		                    			if (call.IsHoldingCalls)
		                    			{
		                    				call.Conversation.Retrieve(call, null);
		                    			}
		                    			else
		                    			{
		                    			    call.EvtReinvited();
		                    			}
		                    		}
		                    		else
		                    		{
		                    		    call.EvtReinvited();
									}
								}
								else if (call.State == PartyState.Held)
								{
									// A re-INVITE to a party in the Held state calls BlackHole.
									call.BlackHole();
								}
								else
								{
									Monitoring.Log(string.Format("Re-invite received while the party is {0}", call.State), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
									// A re-INVITE in any other party state is answered with a
									// plain 500.
									transaction.Process(new SipResponse(call.LastInvite, new SipResponse.ResponseStatus(500)));
								}
							}
							else
							{
								Monitoring.Log(@"Could not find a party related with dialog during re-invite", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
							}
						}
						finally
						{
							Unlock(dialog, "D6E07815-375E-4A85-BC18-5765EA10A805");
						}
					}
					else
					{
						// A To tag means the sender believes a dialog exists; since none was
						// found, the answer is 481 instead of starting a new call.
						if (transaction.InitialRequest.SipHeaders.To.Parameters.Tag != null)
						{
							SipResponse errorResponse = new SipResponse(transaction.InitialRequest, new SipResponse.ResponseStatus(481, @"Dialog does not exist"));
							transaction.Process(errorResponse);
						}
						else
						{
							// The SipCall is constructed for its side effects; this method keeps
							// no reference to it.
							SipCall call = new SipCall(transaction.InitialRequest, this, string.Empty);
						}
					}   
					break;
				case SipRequest.Method.NONE:
				case SipRequest.Method.REGISTER:
				case SipRequest.Method.OPTIONS:
				case SipRequest.Method.ACK:
				case SipRequest.Method.BYE:
				case SipRequest.Method.CANCEL:
					Monitoring.Log(@"Invalid initial request method while processing InviteServerTransactionStarted!", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
					break;
			}
		}

		/// <summary>
		/// For an outgoing re-INVITE in a known dialog, takes the dialog's current-transaction slot
		/// if it is free and records the INVITE as the call's LastInvite. Initial INVITEs have no
		/// dialog yet and need nothing here.
		/// </summary>
		private void SipClientInviteTransactionStarted(object obj)
		{
			SipClientInviteTransaction transaction = (SipClientInviteTransaction)obj;
			switch (transaction.InitialRequest.RequestLine.Method)
			{
				case SipRequest.Method.INVITE:
					SipDialog dialog = GetDialog(transaction.InitialRequest);
					if (dialog != null)
					{
						Lock(dialog, "5B7B3116-D781-468C-8F99-F182473D4AEB", "ZalriRex.SipServer.UACore.dlg");
						try
						{
							if (dialog.CurrentTransaction == null)
								dialog.CurrentTransaction = transaction;
							SipCall call = GetSipCall(dialog);
							if (call != null)
								call.LastInvite = transaction.InitialRequest;
						}
						finally
						{
							Unlock(dialog, "5B7B3116-D781-468C-8F99-F182473D4AEB");
						}
					}
					break;
				case SipRequest.Method.NONE:
				case SipRequest.Method.REGISTER:
				case SipRequest.Method.OPTIONS:
				case SipRequest.Method.ACK:
				case SipRequest.Method.BYE:
				case SipRequest.Method.CANCEL:
					Monitoring.Log(@"Invalid initial request method while processing InviteClientTransactionStarted!", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
					break;
			}
		}

		/// <summary>
		/// Outgoing non-INVITE transactions need no action when they start.
		/// </summary>
		private void SipClientNonInviteTransactionStarted(object obj)
		{
			SipClientNonInviteTransaction transaction = (SipClientNonInviteTransaction)obj;
		}

		/// <summary>
		/// Runs on the server non-invite queue once our answer to an incoming request is final. The
		/// payload is an object array holding the transaction and the final response. BYE removes
		/// the dialog whatever the status, SUBSCRIBE sets up or updates a subscribe dialog, and
		/// REFER also links the refer subscription to the transfer.
		/// </summary>
		private void SipServerNonInviteTransactionCompleted(object obj)
		{
			SipServerNonInviteTransaction transaction = (SipServerNonInviteTransaction)((Object[])obj)[0];
			SipResponse result = (SipResponse)((Object[])obj)[1];
			SipDialog dialog;
			switch (transaction.InitialRequest.RequestLine.Method)
			{
				case SipRequest.Method.NONE:
				case SipRequest.Method.INVITE:
				case SipRequest.Method.ACK:
					break;
				case SipRequest.Method.REGISTER:
					break;
				case SipRequest.Method.OPTIONS:
					break;
				case SipRequest.Method.BYE:
					if (result != null && result.Is2xx)
					{
						dialog = GetDialog(transaction.InitialRequest);
						if (dialog != null)
						{
							DialogTerminated(dialog);
						}
						else
						{
							Monitoring.Log(@"Received Bye Transaction completed without dialog!", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
						}
					}
					else
					{
						// A BYE that we answered with a non-2xx still tears down its dialog, after
						// the warning is logged.
						Monitoring.Log(@"Received Bye Transaction completed with a non 2xx response", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
						dialog = GetDialog(transaction.InitialRequest);
						if (dialog != null)
						{
							DialogTerminated(dialog);
						}
					}
					break;
				case SipRequest.Method.CANCEL:
					break;
				// On 2xx, an existing subscribe dialog is reused. A new one is made only if
				// SipSubscribeDialog.Match accepts the request and response pair, and then it
				// receives the subscription.
				case SipRequest.Method.SUBSCRIBE:
					if (result != null && result.Is2xx)
					{
						SipSubscribeDialog sip = GetSubscribeDialog(transaction.InitialRequest, result);
						if (sip == null)
						{
							if (SipSubscribeDialog.Match(transaction.InitialRequest, result))
							{
								sip = CreateSubscribeDialog(transaction.InitialRequest, result);
							}
						}
						if (sip != null)
						{
							sip.ProcessSubscription(transaction.InitialRequest, result);
						}
					}
					break;
				// On 2xx to a REFER, a subscribe dialog is created for the implicit refer
				// subscription. For a Refer-To with Replaces, the transfer is reported successful
				// at once and the replaced dialog gets BYE. Otherwise the subscription is tied to
				// the conversation to await the transfer result.
				case SipRequest.Method.REFER:
					if (result != null && result.Is2xx)
					{
						SipSubscribeDialog sip = null;
						if (SipSubscribeDialog.Match(transaction.InitialRequest, result))
						{
							sip = CreateSubscribeDialog(transaction.InitialRequest, result);
						}
						if (sip != null)
						{
							sip.ProcessSubscription(transaction.InitialRequest, result);
						}

						dialog = GetDialog(transaction.InitialRequest);
						if (dialog != null)
						{
							string to = transaction.InitialRequest.SipHeaders.ReferTo.Value;
							IdentityHeader header = new IdentityHeader(to);
							IHttpHeader httpHeader = null;
							try
							{
								httpHeader = header.Uri.Headers[ReplacesHeader.HeaderName];
							}
							catch { }
							SipCall call = GetSipCall(dialog);
							if (call != null)
							{
								SipConversation conversation = call.Conversation;
								if (conversation != null)
								{
									// Nothing is linked when the Refer-To has no URI or no
									// subscribe dialog could be created.
									if (header.Uri != null && sip != null)
									{
										Subscription sub = sip.GetSubscription("refer");
										if (httpHeader != null)
										{
											(sub.EventPackageHandler as ReferEventHandler).StateSuccessful = true;
											sub.Notify();
											sub.Terminate();
											ReplacesHeader replacesHeader = new ReplacesHeader(HttpUtility.UrlDecode(httpHeader.Value));
											SipDialog dlg = GetDialog(replacesHeader.DialogKey);
											if (dlg != null)
												dlg.SendBye();
										}
										else
										{
											AddTransferAssociation(conversation.Id, sub);
										}
									}
								}
							}
						}
					}
					break;
			}
		}

		/// <summary>
		/// Runs on the server invite queue when our answer to an incoming INVITE is final. A
		/// missing or failure response disconnects the call that owns this INVITE. A success starts
		/// 2xx retransmission, frees the dialog's current-transaction slot and connects the call.
		/// </summary>
		private void SipServerInviteTransactionCompleted(object obj)
		{
			SipServerInviteTransaction transaction = (SipServerInviteTransaction)((Object[])obj)[0];
			SipResponse result = (SipResponse)((Object[])obj)[1];
			switch (transaction.InitialRequest.RequestLine.Method)
			{
				case SipRequest.Method.INVITE:
					if (result == null || result.IsFailure)
					{
						Lock(m_Calls, "D98FEF92-9AEF-4B22-9539-70AFC1137A6B", "ZalriRex.SipServer.UACore.m_Calls");
						SipCall target = null;
						try
						{
							// The call is found by reference equality on its initial request, so
							// only the call created from this exact INVITE matches.
							for (int i = 0; i < m_Calls.Count; i++)
							{
								if (m_Calls[i].InitialRequest == transaction.InitialRequest)
								{
									target = m_Calls[i];
									break;
								}
							}
						}
						finally
						{
							Unlock(m_Calls, "D98FEF92-9AEF-4B22-9539-70AFC1137A6B");
						}
						if (target != null)
						{
	                        target.EvtDisconnected();
						}
					}
					else
					{
						// Must run before waiting on anything else: the 2xx is resent on the T1/T2
						// schedule until the ACK removes it in ProcessReceive.
						StartRetry2xx(result);
						SipDialog dialog = GetDialog(transaction.InitialRequest, result);
						if (dialog != null)
						{
							dialog.CurrentTransaction = null;
							SipCall call = GetSipCall(dialog);
							if (call != null)
							{
								call.EvtConnected();
								// A connect request queued while the call was being set up is
								// carried out now, and then cleared so it runs once.
								if (call.WaitingConnectTo != null)
								{
									call.WaitingConnectTo.ConnectTo(call, false);
									call.WaitingConnectTo = null;
								}
							}
						}
						else
						{
							Monitoring.Log(@"Could not find a dialog while processing ServerTransactionCompleted (with success)", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
						}
					}
					break;
				case SipRequest.Method.NONE:
					break;
				case SipRequest.Method.REGISTER:
					break;
				case SipRequest.Method.OPTIONS:
					break;
				case SipRequest.Method.ACK:
					break;
				case SipRequest.Method.BYE:
					return;
				case SipRequest.Method.CANCEL:
					return;
			}
		}

		/// <summary>
		/// Runs on the client invite queue when our INVITE ends. A 401/407 is retried once with
		/// credentials and a 491 with a delayed resend. Other failures, 1xx and missing responses
		/// disconnect the call that owns the INVITE, recording a clear code. If no such call
		/// exists, the result is applied to the dialog as the outcome of a re-INVITE.
		/// </summary>
		private void SipClientInviteTransactionCompleted(object obj)
		{
			SipClientInviteTransaction transaction = (SipClientInviteTransaction)((Object[])obj)[0];
			SipResponse result = (SipResponse)((Object[])obj)[1];
			switch (transaction.InitialRequest.RequestLine.Method)
			{
				case SipRequest.Method.NONE:
				case SipRequest.Method.ACK:
					break;
				case SipRequest.Method.REGISTER:
					break;
				case SipRequest.Method.INVITE:
					SipDialog dialog = null;
					bool authenticatedResend;
					// Removing the request here tells whether it was already an authenticated
					// resend, and also keeps the set from growing with completed requests.
					lock (m_AuthenticatedResends)
						authenticatedResend = m_AuthenticatedResends.Remove(transaction.InitialRequest);
					if (result == null || result.IsFailure || result.Is1xx)
					{
						// 401/407 on our INVITE: the request is cloned, the call is repointed to
						// the clone, credentials are added and the clone is sent. The old
						// transaction is marked invalid so its later completion does nothing more.
						// This happens only once per transaction, because Valid is then false, and
						// not again for the authenticated clone.
						if (result != null && (result.StatusCode == 401 || result.StatusCode == 407) && transaction.Valid && !authenticatedResend)
						{
							string authentication;
							string realm = string.Empty;
							string headerName = null;
							// 401 uses WWW-Authenticate and answers with Authorization; 407 uses
							// Proxy-Authenticate and answers with Proxy-Authorization.
							if (result.StatusCode == 401)
							{
								authentication = result.SipHeaders.WWWAuthenticate.Value;
								realm = result.SipHeaders.WWWAuthenticate.Realm;
								headerName = @"Authorization";
							}
							else
							{
								authentication = result.SipHeaders.ProxyAuthenticate.Value;
								realm = result.SipHeaders.ProxyAuthenticate.Realm;
								headerName = @"Proxy-Authorization";
							}
							SipRequest challengedInvite = SipRequest.FromOther(transaction.InitialRequest);
							// The clone replaces the original inside its call first; if no call
							// holds the original any more, nothing is resent.
							if (SubstituteInitialRequest(transaction.InitialRequest, challengedInvite))
							{
								if (HandleAuthentication(challengedInvite, authentication, realm, headerName))
								{
                                    transaction.Valid = false;
                                    lock (m_AuthenticatedResends)
                                        m_AuthenticatedResends.Add(challengedInvite);
                                    // ProcessSend starts a fresh client transaction for the clone;
                                    // break skips the disconnect handling because the call
                                    // continues on the clone.
                                    ProcessSend(challengedInvite);
									break;
								}
								else
								{
									Monitoring.Log(@"Authentication failed in invite transaction!", @"UACore");
								}
							}
							else
							{
								Monitoring.Log(string.Format(@"Not resending authenticated invite because call with id {0} is dying", challengedInvite.SipHeaders.CallID), @"UACore");
							}
						}

						// 491 retries are limited by MaxPendingRetries. Within a dialog, the count
						// is kept on the dialog and the INVITE is re-sent through it; for an
						// initial INVITE, a cloned request carries the count.
						if (result != null && result.StatusCode == 491 && transaction.Valid)
						{
							if (m_Settings.MaxPendingRetries > 0)
							{
								dialog = GetDialog(transaction.InitialRequest, result);
								if (dialog != null)
								{
									if (dialog.PendingRetries < m_Settings.MaxPendingRetries)
									{
										// The side that owns the Call-ID waits 2.5 s and the other
										// side 0.5 s, so both ends do not retry at the same
										// moment. The sleep blocks this queue's thread, so other
										// queued client INVITE events wait as well.
										if (dialog.OwnCallId)
										{
											Monitoring.Log(@"Waiting 2.5 seconds due to 491 response!", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
											Thread.Sleep(2500);
										}
										else
										{
											Monitoring.Log(@"Waiting 0.5 seconds due to 491 response!", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
											Thread.Sleep(500);
										}
										// An INVITE without a body is re-sent without an offer;
										// otherwise the original SDP is parsed and sent again.
										byte[] body = transaction.InitialRequest.Body;
										dialog.PendingRetries++;

										if (body == null || body.Length == 0)
											dialog.SendInvite(null, null);
										else
										{
											try
											{
												dialog.SendInvite(new SessionDescription(body), null);
											}
											catch (Exception x)
											{
												Monitoring.Log(x, @"Processing 491");
											}
										}
										break;
									}
								}
								else
								{
									// Example with MaxPendingRetries 2: the original has 0, its
									// first clone 1 and the next clone 2, and 2 < 2 stops further
									// retries.
									if (transaction.InitialRequest.PendingRetries < m_Settings.MaxPendingRetries)
									{
										Thread.Sleep(2400);
										SipRequest indirect = SipRequest.FromOther(transaction.InitialRequest);
										indirect.PendingRetries++;
										// The clone needs a new CSeq number because it is a new
										// request in the same call.
										indirect.SipHeaders.CSeq.Increment();

										if (SubstituteInitialRequest(transaction.InitialRequest, indirect))
										{
											transaction.Valid = false;
                                            ProcessSend(indirect);
											break;
										}
										else
										{
											Monitoring.Log(@"Not resending on pending request because call is dying", @"UACore");
										}
									}
								}
							}
						}

						// The call is found under the m_Calls lock. A missing User-Agent is
						// learned from the response, the clear code is set, and any CANCEL for
						// this INVITE is aborted. EvtDisconnected runs after the lock is released.
						Lock(m_Calls, "CA93A16F-F801-4500-8A25-A187BF532562", "ZalriRex.SipServer.UACore.m_Calls");
						SipCall target = null;
						try
						{
							for (int i = 0; i < m_Calls.Count; i++)
							{
								SipCall call = m_Calls[i];
								if (call.InitialRequest == transaction.InitialRequest)
								{
									if (string.IsNullOrEmpty(call.Device.UserAgent))
									{
										string userAgent = null;
										try
										{
											IHttpHeader h = result.SipHeaders.Others[@"user-agent"];
											if (h != null)
												userAgent = h.Value;
										}
										catch { }
										if (!string.IsNullOrEmpty(userAgent))
											call.Device.UserAgent = userAgent;
									}

									// A final response's status becomes the clear code, while a
									// missing or 1xx-only outcome is recorded as 487.
									if (result != null && !result.Is1xx)
									{									
										call.ClearInfo = result.StatusCode;
										string cause = null;
										try
										{
											if (!string.IsNullOrEmpty(Settings.HangupCauseCodeHeader))
											{
												if (result.SipHeaders != null && result.SipHeaders.Others[Settings.HangupCauseCodeHeader] != null)
													cause = result.SipHeaders.Others[Settings.HangupCauseCodeHeader].Value;
												if (!string.IsNullOrEmpty(cause))
												{
													// A cause from the configured header is folded into
													// the code. Example: status 486 with cause 17 gives
													// 486 + 1000000 + 17000 = 1017486. A non-numeric
													// cause throws, is logged below, and leaves the
													// plain status.
													call.ClearInfo += 1000000 + int.Parse(cause) * 1000;
												}
												else if ( Settings.TraceMissingHangupCauseCodeHeader)
												{
													if (result.SipHeaders != null)
													{
														Monitoring.Log(string.Format("Could not find {0} in {1}", Settings.HangupCauseCodeHeader, result.SipHeaders.ToHttpHeaders().ToUriString()), "UACore");
													}
												}
											}
										}
										catch (Exception x)
										{
											Monitoring.Log(x.ToString(), @"UACore");
										}
									}
									else
										call.ClearInfo = 487;
									target = call;
									// Any CANCEL still running for this INVITE is aborted, since
									// the INVITE has already ended.
									SipClientTransaction cancelTransaction = GetCancelTransactionMatchingInvite(transaction.InitialRequest);
									if (cancelTransaction != null)
										cancelTransaction.Abort();
									break;
								}
							}
						}
						finally
						{
							Unlock(m_Calls, "CA93A16F-F801-4500-8A25-A187BF532562");
						}
						if (target != null)
						{
							target.EvtDisconnected();
							break;
						}
					}
					// Reached for successful INVITEs and for failures that belong to no call, that
					// is, re-INVITEs in an existing dialog.
					dialog = GetDialog(transaction.InitialRequest, result);
					if (dialog != null)
					{
						if (result.IsFailure)
						{
							Monitoring.Log(@"Failed re-invite detected!", @"TransactionCompleted");
							// A failed re-INVITE leaves the call as it is, unless its raw status
							// starts with the configured ClearFailedReinvite prefix, in which case
							// the call is disconnected.
							if (!string.IsNullOrEmpty(m_Settings.ClearFailedReinvite) && result.Status.Rawstatus.StartsWith(m_Settings.ClearFailedReinvite))
							{
								dialog.CurrentTransaction = null;
								SipCall call = GetSipCall(dialog);
								if (call != null)
								{
									call.EvtDisconnected();
									SipClientTransaction cancelTransaction = GetCancelTransactionMatchingInvite(transaction.InitialRequest);
									if (cancelTransaction != null)
										cancelTransaction.Abort();
								}
							}
							break;
						}

						// Frees the dialog's current-transaction slot so the next re-INVITE in
						// either direction can proceed.
						dialog.CurrentTransaction = null;
						SipCall call2 = GetSipCall(dialog);
						if (call2 != null)
						{
							string userAgent = null;
							if (string.IsNullOrEmpty(call2.Device.UserAgent))
							{
								try
								{
									IHttpHeader h = result.SipHeaders.Others[@"user-agent"];
									if (h != null)
										userAgent = h.Value;
								}
								catch { }
								if (!string.IsNullOrEmpty(userAgent))
									call2.Device.UserAgent = userAgent;
							}
							userAgent = null;
							try
							{
								// The Allow value is read even when User-Agent was already known;
								// a missing header throws inside the try and is ignored.
								userAgent = result.SipHeaders.Others["allow"].Value;
								call2.Device.Allow = userAgent;
							}
							catch { }
						}

						// When our INVITE carried an offer, the ACK is sent now and stored under
						// the response hash, so a repeated 2xx can resend it.
						if (transaction.InitialRequest.Body != null)
						{
							SipRequest request = dialog.SendAck(transaction.InitialRequest.SipHeaders.CSeq.Sequence);
							AddAckAssociation(result.GetHashString(), request);
						}
						else
						{
							// Without an offer in our INVITE, the ACK cannot be built yet. The
							// call keeps the CSeq and response hash for later, and the hash is
							// mapped to null for now.
							if (call2 != null)
							{
								call2.NeedCompletionSequence = transaction.InitialRequest.SipHeaders.CSeq.Sequence;
								call2.NeedCompletionHash = result.GetHashString();
								AddAckAssociation(result.GetHashString(), null);
							}
						}

						if (call2 != null)
						{
							try
							{
								call2.RemoteSdp = new SessionDescription(result.Body);
							}
							catch (Exception x)
							{
								Monitoring.Log(x, @"TransactionCompleted");
							}
											
							// Set by MakeCall when an agent connection is reused: the answer's
							// direction is treated as sendrecv once, and the flag is then cleared.
							if (call2.ForceSendRcv)
							{
								call2.RemoteSdp.VoiceDirection = SessionDescription.SessionDirection.sendrecv;
								call2.ForceSendRcv = false;
							}

							// An answer that is inactive or recvonly means the far end holds the
							// call; any other direction counts as connected.
							if (call2.RemoteSdp.VoiceDirection == SessionDescription.SessionDirection.inactive || call2.RemoteSdp.VoiceDirection == SessionDescription.SessionDirection.recvonly)
								call2.EvtHeld();
							else
							{
								call2.EvtConnected();
								if (call2.WaitingConnectTo != null)							
								{
									call2.WaitingConnectTo.ConnectTo(call2, false);
									call2.WaitingConnectTo = null;
								}
							}
						}
					}
					else
					{
						Monitoring.Log(string.Format(@"Invite client transaction {0} completed without being able to find a dialog.", transaction.m_Id), @"TransactionCompleted");
					}
					break;
				case SipRequest.Method.OPTIONS:
					break;
				case SipRequest.Method.BYE:
					break;
				case SipRequest.Method.CANCEL:
					break;
			}
		}

		/// <summary>
		/// Runs on the client non-invite queue when one of our non-INVITE requests ends. 401/407
		/// leads to one authenticated resend, except for ACK and CANCEL. Other outcomes are handled
		/// by method: registration timing, INFO liveness, dialog teardown on BYE, CANCEL cleanup,
		/// and subscription results.
		/// </summary>
		private void SipClientNonInviteTransactionCompleted(object obj)
		{
			SipClientNonInviteTransaction transaction = (SipClientNonInviteTransaction)((Object[])obj)[0];
			SipResponse result = (SipResponse)((Object[])obj)[1];
			bool authenticatedResend;
			lock (m_AuthenticatedResends)
				authenticatedResend = m_AuthenticatedResends.Remove(transaction.InitialRequest);
			// Unlike the INVITE path, no Valid flag is checked; the m_AuthenticatedResends set
			// alone stops a second challenge from being answered again.
			if (result != null && (result.StatusCode == 401 || result.StatusCode == 407) && !authenticatedResend && transaction.InitialRequest.RequestLine.Method != SipRequest.Method.ACK && transaction.InitialRequest.RequestLine.Method != SipRequest.Method.CANCEL)
			{
				string authentication;
				string realm = string.Empty;
				string headerName = null;
				if (result.StatusCode == 401)
				{
					authentication = result.SipHeaders.WWWAuthenticate.Value;
					realm = result.SipHeaders.WWWAuthenticate.Realm;
					headerName = @"Authorization";
				}
				else
				{
					authentication = result.SipHeaders.ProxyAuthenticate.Value;
					realm = result.SipHeaders.ProxyAuthenticate.Realm;
					headerName = @"Proxy-Authorization";
				}
				// The clone gets a new CSeq and credentials in HandleAuthentication and is sent as
				// a new transaction; the original is not replaced anywhere.
				SipRequest challengedRequest = SipRequest.FromOther(transaction.InitialRequest);
				if (HandleAuthentication(challengedRequest, authentication, realm, headerName))
				{
					lock (m_AuthenticatedResends)
						m_AuthenticatedResends.Add(challengedRequest);
					ProcessSend(challengedRequest);
				}
				else
					Monitoring.Log(@"Authentication failed in non invite transaction!", @"UACore");
			}
			else
			{
				SipDialog dialog;
				SipCall call;
				switch (transaction.InitialRequest.RequestLine.Method)
				{
					case SipRequest.Method.NONE:
					case SipRequest.Method.INVITE:
					case SipRequest.Method.ACK:
						break;
					case SipRequest.Method.REGISTER:
						// After a 2xx, the next REGISTER is scheduled 20 s before the granted
						// expiry, or after 3580 s when Expires is negative or unreadable. Example:
						// Expires 600 schedules 580 s ahead. Any other outcome retries after
						// RegistrationFrequency seconds.
						if (result != null && result.Is2xx)
						{
							int sec = 3600;
							try
							{
								if (result.SipHeaders.Expires >= 0)
									sec = result.SipHeaders.Expires;
							}
							catch { }
							sec -= 20;
							m_AskRegistration = DateTime.Now.AddSeconds(sec);
						}
						else
						{
							m_AskRegistration = DateTime.Now.AddSeconds(m_Settings.RegistrationFrequency);
						}
						break;
					case SipRequest.Method.OPTIONS:
						break;
					case SipRequest.Method.INFO:
					{
						// A failed INFO means the dialog is gone: no response, 481 or 489 kills
						// and disconnects the call, or drops the dialog when no call holds it. The
						// checking flag is cleared before any of this.
						dialog = transaction.InitialRequest.Dialog as SipDialog;
						call = null;
						if (dialog != null)
						{
							dialog.m_CheckingStillAlive = false;
							if (result == null)
							{
								Monitoring.Log(string.Format(@"Terminating dialog {0} due to no response on INFO!", dialog.Key), @"UACore");
                                call = GetSipCall(dialog);
								if (call != null)
								{
									call.Kill();
									call.EvtDisconnected();
								}
								else
								{
									Lock(m_Dialogs, "C01C4318-FFE9-4ECA-B083-CD1AE2F62FB1", "ZalriRex.SipServer.UACore.m_Dialogs");
									try
									{
										m_Dialogs.Remove(dialog.Key);
									}
									finally
									{
										Unlock(m_Dialogs, "C01C4318-FFE9-4ECA-B083-CD1AE2F62FB1");
									}
									Monitoring.Log(string.Format(@"Dialog {0} removed because it is not associated to a call", dialog.Key), @"UACore");
								}
							}
							else if (result.StatusCode == 481 || result.StatusCode == 489)
							{
								Monitoring.Log(string.Format(@"Terminating dialog {0} due to 481 response on INFO!", dialog.Key), @"UACore");
								call = GetSipCall(dialog);
								if (call != null)
								{
									call.Kill();
                                    call.EvtDisconnected();
								}
								else
								{
									Lock(m_Dialogs, "16858376-A642-4936-97B9-C83B4F7EA4AC", "ZalriRex.SipServer.UACore.m_Dialogs");
									try
									{
										m_Dialogs.Remove(dialog.Key);
									}
									finally
									{
										Unlock(m_Dialogs, "16858376-A642-4936-97B9-C83B4F7EA4AC");
									}
									Monitoring.Log(string.Format(@"Dialog {0} removed because it is not associated to a call", dialog.Key), @"UACore");
								}
							}
						}
						break;
					}
					case SipRequest.Method.BYE:
						// Like the server side, a BYE tears down its dialog even when the response
						// was not 2xx.
						if (result != null && result.Is2xx)
						{
							if (transaction.InitialRequest.Dialog != null)
							{
								DialogTerminated(transaction.InitialRequest.Dialog as SipDialog);
							}
							else
							{
								Monitoring.Log(@"Received Bye Transaction completed without dialog!", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
							}
						}
						else
						{
							Monitoring.Log(@"Received Bye Transaction completed with a non 2xx response", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
							if (transaction.InitialRequest.Dialog != null)
							{
								DialogTerminated(transaction.InitialRequest.Dialog as SipDialog);
							}
						}
						break;
					case SipRequest.Method.CANCEL:
						// A CANCEL that timed out without being aborted, or that got 481, means
						// the INVITE may never finish. Its client transaction is aborted, but only
						// while it has seen nothing beyond 1xx.
						if ((result == null && !transaction.Aborted) || (result != null && result.StatusCode == 481))
						{
							SipClientTransaction InviteTransaction = null;
							InviteTransaction = GetClientTransactionMatchingCancelRequest(transaction.InitialRequest);
							if (InviteTransaction != null && InviteTransaction.LastReceived != null && InviteTransaction.LastReceived.Is1xx)
							{
								Monitoring.Log(@"Terminating Client Invite Transaction due to no answer or 481 on Cancel transaction", "UACore", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
								InviteTransaction.Abort();
							}
						}
						break;
					case SipRequest.Method.NOTIFY:
					{
						// A NOTIFY that failed or was not answered is reported to its subscribe
						// dialog, if there is one.
						if (result == null || !result.Is2xx)
						{
							SipSubscribeDialog d = GetSubscribeDialog(transaction.InitialRequest);
							if (d != null)
							{
								d.NotificationFailed(transaction.InitialRequest, result);
							}
						}
						break;
					}
					case SipRequest.Method.SUBSCRIBE:
					{
						if (result == null || !result.Is2xx)
						{
							SipSubscribeDialog d = GetSubscribeDialog(transaction.InitialRequest);
							if (d != null)
							{
								d.SubscribeFailed(transaction.InitialRequest, result);
							}
						}
						else
						{
							SipSubscribeDialog d = GetSubscribeDialog(transaction.InitialRequest, result);
							if (d == null)
							{
								if (SipSubscribeDialog.Match(transaction.InitialRequest, result))
								{
									d = CreateSubscribeDialog(transaction.InitialRequest, result);
								}
							}
							if (d != null)
							{
								d.ProcessSubscription(transaction.InitialRequest, result);
							}
						}
						break;
					}
					case SipRequest.Method.REFER:
						// REFER results are handled like SUBSCRIBE results, because a REFER
						// creates an implicit subscription.
						if (result == null || !result.Is2xx)
						{
							SipSubscribeDialog d = GetSubscribeDialog(transaction.InitialRequest);
							if (d != null)
							{
								d.SubscribeFailed(transaction.InitialRequest, result);
							}
						}
						else
						{
							SipSubscribeDialog d = GetSubscribeDialog(transaction.InitialRequest, result);
							if (d == null)
							{
								if (SipSubscribeDialog.Match(transaction.InitialRequest, result))
								{
									d = CreateSubscribeDialog(transaction.InitialRequest, result);
								}
							}
							if (d != null)
							{
								d.ProcessSubscription(transaction.InitialRequest, result);
							}
						}
						break;
				}
			}
		}

		/// <summary>
		/// These public entry points are called by the transactions themselves. They only enqueue,
		/// so the caller returns at once and the handlers above run on the queue for that
		/// transaction kind.
		/// </summary>
		public void TransactionStarted(SipServerInviteTransaction transaction)
		{
			m_ServerInviteTransactionHandler.Enqueue(transaction, new WaitCallback(SipServerInviteTransactionStarted));
		}

		public void TransactionStarted(SipServerNonInviteTransaction transaction)
		{
			m_ServerNonInviteTransactionHandler.Enqueue(transaction, new WaitCallback(SipServerNonInviteTransactionStarted));
		}

		public void TransactionStarted(SipClientInviteTransaction transaction)
		{
			m_ClientInviteTransactionHandler.Enqueue(transaction, new WaitCallback(SipClientInviteTransactionStarted));
		}

		public void TransactionStarted(SipClientNonInviteTransaction transaction)
		{
			m_ClientNonInviteTransactionHandler.Enqueue(transaction, new WaitCallback(SipClientNonInviteTransactionStarted));
		}

		/// <summary>
		/// The transaction and result travel as a two-element object array; the Completed handlers
		/// read them back by index 0 and 1, so the shape must not change.
		/// </summary>
		public void TransactionCompleted(SipServerInviteTransaction transaction, SipResponse result)
		{
			m_ServerInviteTransactionHandler.Enqueue(new Object[] { transaction, result }, new WaitCallback(SipServerInviteTransactionCompleted));
		}

		public void TransactionCompleted(SipServerNonInviteTransaction transaction, SipResponse result)
		{
			m_ServerNonInviteTransactionHandler.Enqueue(new Object[] { transaction, result }, new WaitCallback(SipServerNonInviteTransactionCompleted));
		}

		public void TransactionCompleted(SipClientInviteTransaction transaction, SipResponse result)
		{
			m_ClientInviteTransactionHandler.Enqueue(new Object[] { transaction, result }, new WaitCallback(SipClientInviteTransactionCompleted));
		}

		public void TransactionCompleted(SipClientNonInviteTransaction transaction, SipResponse result)
		{
			m_ClientNonInviteTransactionHandler.Enqueue(new Object[] { transaction, result }, new WaitCallback(SipClientNonInviteTransactionCompleted));
		}

		/// <summary>
		/// Removes a finished transaction from the table it was registered in: client ones by m_Id,
		/// server ones by m_Id, or from the linear list when m_Id is null. Failures are logged.
		/// </summary>
		private void TransactionTerminated(object obj)
		{
			try
			{
				Object[] parms = (Object[])obj;
				SipTransaction transaction = parms[0] as SipTransaction;
				SipResponse result = parms[1] as SipResponse;

				// IsSubclassOf is false for an instance whose exact type is SipClientTransaction;
				// such an object would take the server branch.
				if (transaction.GetType().IsSubclassOf(typeof(SipClientTransaction)))
				{
					Lock(m_ClientTransactions, "A0FFB196-A91B-4C24-A842-18E63217DE92", "ZalriRex.SipServer.UACore.m_ClientTransactions");
					try
					{
						m_ClientTransactions.Remove((transaction as SipClientTransaction).m_Id);
					}
					finally
					{
						Unlock(m_ClientTransactions, "A0FFB196-A91B-4C24-A842-18E63217DE92");
					}
				}
				else
				{
					Lock(m_ServerTransactions, "33B0A1FC-289A-47EE-8860-52E312341745", "ZalriRex.SipServer.UACore.m_ServerTransactions");
					try
					{
						SipServerTransaction st = transaction as SipServerTransaction;
						if (st.m_Id != null)
						{
							m_ServerTransactions.Remove(st.m_Id);
						}
						else
							m_NonMagicServerTransactions.Remove(st);
					}
					finally
					{
						Unlock(m_ServerTransactions, "33B0A1FC-289A-47EE-8860-52E312341745");
					}
				}
			}
			catch (Exception x)
			{
				Monitoring.Log(x);
			}
		}

		/// <summary>
		/// Each Terminated overload is queued behind the earlier events of the same kind, so
		/// removal from the tables happens after those events are handled.
		/// </summary>
		public void TransactionTerminated(SipServerInviteTransaction transaction, SipResponse result)
		{
			m_ServerInviteTransactionHandler.Enqueue(new Object[] { transaction, result }, new WaitCallback(TransactionTerminated));
		}

		public void TransactionTerminated(SipServerNonInviteTransaction transaction, SipResponse result)
		{
			m_ServerNonInviteTransactionHandler.Enqueue(new Object[] { transaction, result }, new WaitCallback(TransactionTerminated));
		}

		public void TransactionTerminated(SipClientInviteTransaction transaction, SipResponse result)
		{
			m_ClientInviteTransactionHandler.Enqueue(new Object[] { transaction, result }, new WaitCallback(TransactionTerminated));
		}

		public void TransactionTerminated(SipClientNonInviteTransaction transaction, SipResponse result)
		{
			m_ClientNonInviteTransactionHandler.Enqueue(new Object[] { transaction, result }, new WaitCallback(TransactionTerminated));
		}

		/// <summary>
		/// Forwards a provisional ringing or session-progress indication to the call that owns the
		/// dialog; a null dialog is logged and nothing else happens.
		/// </summary>
		private void TransactionRinging(object obj)
		{
			try
			{
				Object[] parms = (Object[])obj;
				SipDialog dialog = parms[0] as SipDialog;
				bool isSessionProgress = (bool)parms[1];

				if (dialog != null)
				{
					SipCall call = GetSipCall(dialog);
					if (call != null)
					{
						call.EvtRinging(isSessionProgress);
					}
				}
				else
				{
					Monitoring.Log( @"Could not find a dialog while processing TransactionRinging", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
				}
			}
			catch (Exception x)
			{
				Monitoring.Log(x);
			}
		}

		public void ServerTransactionRinging(SipDialog dlg, bool isSessionProgress)
		{
			m_ServerInviteTransactionHandler.Enqueue(new Object[] { dlg, isSessionProgress }, new WaitCallback(TransactionRinging));
		}

		public void ClientTransactionRinging(SipDialog dlg, bool isSessionProgress)
		{
			m_ClientInviteTransactionHandler.Enqueue(new Object[] { dlg, isSessionProgress }, new WaitCallback(TransactionRinging));
		}

		/// <summary>
		/// Points the call whose LastInvite is original at the replacement request. If original is
		/// also the call's initial request, SubstituteRequests is used; otherwise only the last
		/// INVITE is replaced. false means no call holds the original, and callers then skip the
		/// resend.
		/// </summary>
		private bool SubstituteInitialRequest(SipRequest original, SipRequest replaced)
		{
			List<SipCall> calls = null;
			Lock(m_Calls, "C9EE9367-805B-4CE9-9A13-14407C85270D", "ZalriRex.SipServer.UACore.m_Calls");
			try
			{
				// Searches a copy taken under the lock, so the substitute calls run without
				// holding m_Calls.
				calls = new List<SipCall>(m_Calls);
			}
			finally
			{
				Unlock(m_Calls, "C9EE9367-805B-4CE9-9A13-14407C85270D");
			}
			for (int i = 0; i < calls.Count; i++)
			{
				if (calls[i].LastInvite == original)
				{
					if (calls[i].InitialRequest == original)
					{
						return calls[i].SubstituteRequests(replaced);
					}
					else
						return calls[i].SubstituteLastInvite(replaced);
				}
			}
			return false;
		}

		/// <summary>
		/// Adds credentials for a challenge to a cloned request. The settings key is user@realm,
		/// taken from the To URI for REGISTER and from the first Contact otherwise. The CSeq is
		/// bumped by one, and the header is added, retrying once after removing an old header of
		/// the same name. The result is cached by URL when enabled. false means no credentials or a
		/// failed add.
		/// </summary>
		private bool HandleAuthentication(SipRequest request, string authentication, string realm, string headerName)
		{
			string key;
			SipAuthenticationSettings[] settings = m_Settings.AuthenticationSettings;
			NetworkCredential credentials = null;
			if (request.RequestLine.Method == SipRequest.Method.REGISTER)
				key = request.SipHeaders.To.Uri.User + @"@" + realm;
			else
				key = request.SipHeaders.Contact[0].Uri.User + @"@" + realm;
			// Example: CSeq "1 INVITE" becomes "2 INVITE", so the resend counts as a new request.
			request.SipHeaders.CSeq = new CSeqHeader(string.Format(@"{0} {1}", request.SipHeaders.CSeq.Sequence + 1, request.SipHeaders.CSeq.Verb));
			// The loop does not stop at the first hit, so if several entries share the key, the
			// last one wins.
			for (int i = 0; i < settings.Length; i++)
			{
				if (settings[i].Key.Equals(key, StringComparison.InvariantCultureIgnoreCase))
				{
					credentials = new NetworkCredential(settings[i].User, settings[i].Password);
				}
			}
			if (credentials == null)
			{
				Monitoring.Log(string.Format(@"Could not find authentication settings for {0}", key), @"UACore");
				return false;
			}

			// A request that already carries a header of that name, for example from the
			// credential cache, may refuse the add; removing the header and trying again handles
			// that.
			if (!request.AddAuthorization(authentication, credentials, headerName))
			{
				request.Headers.Remove(headerName);
				if (!request.AddAuthorization(authentication, credentials, headerName))
					return false;
			}

			if (m_Settings.CacheCredentials)
			{
				HttpHeader header = null;
				if (headerName.Equals(@"Authorization"))
					header = new HttpHeader(headerName, request.SipHeaders.Authorization.ToString());
				else if (headerName.Equals(@"Proxy-Authorization"))
					header = new HttpHeader(headerName, request.SipHeaders.ProxyAuthorization.ToString());
				lock (m_CredentialCache)
				{
					if (m_CredentialCache.ContainsKey(request.RawURL))
						m_CredentialCache[request.RawURL] = header;
					else
						m_CredentialCache.Add(request.RawURL, header);
				}
			}
			request.UnPrepare();
			return true;
		}

		/// <summary>
		/// Queue callback that hands a message to the server transaction attached to it. The exact
		/// type SipRequest is treated as a request and every other object as a response. The hash
		/// is dropped for requests only.
		/// </summary>
		internal void ProcessServerTransaction(object obj)
		{
			if (obj.GetType() == typeof(SipRequest))
			{
				SipRequest request = obj as SipRequest;
				SipServerTransaction t = request.Transaction as SipServerTransaction;
				if (t != null)
					t.ProcessRequest(request);
				request.RemoveHash();
			}
			else
			{
				SipResponse response = obj as SipResponse;
				SipServerTransaction t = response.Transaction as SipServerTransaction;
				if (t != null)
					t.ProcessResponse(response);
			}
		}

		/// <summary>
		/// Client counterpart of ProcessServerTransaction. Here the hash is dropped for responses
		/// only.
		/// </summary>
		internal void ProcessClientTransaction(object obj)
		{
			if (obj.GetType() == typeof(SipRequest))
			{
				SipRequest request = obj as SipRequest;
				SipClientTransaction t = request.Transaction as SipClientTransaction;
				if (t != null)
					t.ProcessRequest(request);
			}
			else
			{
				SipResponse response = obj as SipResponse;
				SipClientTransaction t = response.Transaction as SipClientTransaction;
				if (t != null)
					t.ProcessResponse(response);
				response.RemoveHash();
			}
		}

		/// <summary>
		/// Finds a call by reference equality on its dialog; null when none.
		/// </summary>
		private SipCall GetSipCall(SipDialog dialog)
		{
			Lock(m_Calls, "D5441342-B27E-4CA5-BFAE-F4379057F295", "ZalriRex.SipServer.UACore.m_Calls");
			try
			{
				for (int i = 0; i < m_Calls.Count; i++)
				{
					if (m_Calls[i].Dialog == dialog)
						return m_Calls[i];
				}
				return null;
			}
			finally
			{
				Unlock(m_Calls, "D5441342-B27E-4CA5-BFAE-F4379057F295");
			}
		}

		/// <summary>
		/// Matches on dialog Key equality instead of reference, skipping null calls and calls
		/// without a dialog.
		/// </summary>
		private SipCall GetSipCall(Subscription subs)
		{
			Lock(m_Calls, "A4BA0F9D-F93D-45AD-9BDC-E2BD03891C2D", "ZalriRex.SipServer.UACore.m_Calls");
			try
			{
				for (int i = 0; i < m_Calls.Count; i++)
				{
					if (m_Calls[i] != null && m_Calls[i].Dialog != null)
					{
						if (m_Calls[i].Dialog.Key.Equals(subs.Dialog.Key))
							return m_Calls[i];
					}
				}
				return null;
			}
			finally
			{
				Unlock(m_Calls, "A4BA0F9D-F93D-45AD-9BDC-E2BD03891C2D");
			}
		}

		/// <summary>
		/// Matches by call ID.
		/// </summary>
		private SipCall GetSipCall(string callId)
		{
			Lock(m_Calls, "0B418E18-18E2-4954-9CBC-D912758B7ED6", "ZalriRex.SipServer.UACore.m_Calls");
			try
			{
				for (int i = 0; i < m_Calls.Count; i++)
				{
					if (m_Calls[i].ID.Equals(callId))
						return m_Calls[i];
				}
				return null;
			}
			finally
			{
				Unlock(m_Calls, "0B418E18-18E2-4954-9CBC-D912758B7ED6");
			}
		}

		/// <summary>
		/// Creates and stores a dialog for an INVITE and its response, then hands it to the call
		/// whose initial request is that INVITE. If no call claims it, the dialog is removed again
		/// and null is returned. m_Calls is locked while m_Dialogs is already held.
		/// </summary>
		public SipDialog CreateDialog(SipRequest InviteRequest, SipResponse InviteResponse)
		{
			Lock(m_Dialogs, "B7E0239B-0225-47BB-B767-EF0234292EB9", "ZalriRex.SipServer.UACore.m_Dialogs");
			try
			{
				SipDialog dialog = new SipDialog(this, InviteRequest, InviteResponse);
				// SortedList.Add throws when the key is already present, so a second dialog with
				// the same key is not stored.
				m_Dialogs.Add(dialog.Key, dialog);

				Lock(m_Calls, "3D3FCE58-C53C-4701-85FD-0DDBDCBF735B", "ZalriRex.SipServer.UACore.m_Calls");
				try
				{
					for (int i = 0; i < m_Calls.Count; i++)
					{
						if (m_Calls[i].InitialRequest == InviteRequest)
						{
							m_Calls[i].DialogCreated(dialog);
							return dialog;
						}
					}
				}
				finally
				{
					Unlock(m_Calls, "3D3FCE58-C53C-4701-85FD-0DDBDCBF735B");
				}
				Monitoring.Log(@"Dialog created without call!", @"UACore");
				m_Dialogs.Remove(dialog.Key);
				return null;
			}
			finally
			{
				Unlock(m_Dialogs, "B7E0239B-0225-47BB-B767-EF0234292EB9");
			}
		}

		/// <summary>
		/// Lookup by the dialog id built from a request and response pair; null when no id can be
		/// built or nothing is stored under it.
		/// </summary>
		public SipDialog GetDialog(SipRequest InviteRequest, SipResponse InviteResponse)
		{
			Lock(m_Dialogs, "F2B7359C-C809-421C-9242-E37E7B852CC0", "ZalriRex.SipServer.UACore.m_Dialogs");
			try
			{
				string key = SipDialog.GetDialogId(InviteRequest, InviteResponse);
				if (key == null)
					return null;
				SipDialog dialog;
				m_Dialogs.TryGetValue(key, out dialog);
				return dialog;
			}
			finally
			{
				Unlock(m_Dialogs, "F2B7359C-C809-421C-9242-E37E7B852CC0");
			}
		}

		/// <summary>
		/// Same lookup using the id built from a single message, such as an in-dialog request.
		/// </summary>
		public SipDialog GetDialog(SipMessage message)
		{
			Lock(m_Dialogs, "24CE2DE3-48E0-4695-9A48-56198389B449", "ZalriRex.SipServer.UACore.m_Dialogs");
			try
			{
				string key = SipDialog.GetDialogId(message);
				if (key == null)
					return null;
				SipDialog dialog;
				m_Dialogs.TryGetValue(key, out dialog);
				return dialog;
			}
			finally
			{
				Unlock(m_Dialogs, "24CE2DE3-48E0-4695-9A48-56198389B449");
			}
		}

		/// <summary>
		/// Lookup by a key already known, for example from a Replaces header; a null key gives
		/// null.
		/// </summary>
		public SipDialog GetDialog(string key)
		{
			Lock(m_Dialogs, "9691FDE8-BC14-43C3-BE3C-06CD819937F6", "ZalriRex.SipServer.UACore.m_Dialogs");
			try
			{
				if (key == null)
					return null;
				SipDialog dialog;
				m_Dialogs.TryGetValue(key, out dialog);
				return dialog;
			}
			finally
			{
				Unlock(m_Dialogs, "9691FDE8-BC14-43C3-BE3C-06CD819937F6");
			}
		}

		/// <summary>
		/// Removes the dialog and, only if it was still stored, tells the call that owned it.
		/// Repeated termination therefore notifies at most once. The call is found and notified
		/// after the m_Dialogs lock is released.
		/// </summary>
		public void DialogTerminated(SipDialog dialog, int reason)
		{
			bool deleted = false;
			Lock(m_Dialogs, "419E3B7A-6C4B-4F07-A17F-2E00A059CB3F", "ZalriRex.SipServer.UACore.m_Dialogs");
			try
			{
				if (m_Dialogs.ContainsKey(dialog.Key))
				{
					m_Dialogs.Remove(dialog.Key);
					deleted = true;
				}
				else
				{
					Monitoring.Log(string.Format(@"Could not find dialog {0} in dialogs collection while handling DialogTerminated", dialog.Key), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
				}
			}
			finally
			{
				Unlock(m_Dialogs, "419E3B7A-6C4B-4F07-A17F-2E00A059CB3F");
			}
			SipCall app = null;
			if (deleted)
			{
				Lock(m_Calls, "C88E9ACB-1F9A-42CB-BF2A-7242DB3D828E", "ZalriRex.SipServer.UACore.m_Calls");
				try
				{
					for (int i = 0; i < m_Calls.Count; i++)
					{
						if (m_Calls[i].Dialog == dialog)
						{
							app = m_Calls[i];
							break;
						}
					}
				}
				finally
				{
					Unlock(m_Calls, "C88E9ACB-1F9A-42CB-BF2A-7242DB3D828E");
				}
			}
			if (app != null)
				app.DialogDestroyed(dialog, reason);
		}

		/// <summary>
		/// Same as the overload above, without passing a reason to DialogDestroyed.
		/// </summary>
		public void DialogTerminated(SipDialog dialog)
		{
			bool deleted = false;
			Lock(m_Dialogs, "4E2F09ED-9EEC-4978-83EF-2ADFBE04FD67", "ZalriRex.SipServer.UACore.m_Dialogs");
			try
			{
				if (m_Dialogs.ContainsKey(dialog.Key))
				{
					m_Dialogs.Remove(dialog.Key);
					deleted = true;
				}
				else
				{
					Monitoring.Log(string.Format(@"Could not find dialog {0} in dialogs collection while handling DialogTerminated", dialog.Key), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
				}
			}
			finally
			{
				Unlock(m_Dialogs, "4E2F09ED-9EEC-4978-83EF-2ADFBE04FD67");
			}
			SipCall app = null;
			if (deleted)
			{
				Lock(m_Calls, "CE2309ED-6A04-4B38-9EF4-2609B978A2D9", "ZalriRex.SipServer.UACore.m_Calls");
				try
				{
					for (int i = 0; i < m_Calls.Count; i++)
					{
						if (m_Calls[i].Dialog == dialog)
						{
							app = m_Calls[i];
							break;
						}
					}
				}
				finally
				{
					Unlock(m_Calls, "CE2309ED-6A04-4B38-9EF4-2609B978A2D9");
				}
			}
			if (app != null)
				app.DialogDestroyed(dialog);
		}

		/// <summary>
		/// Stores or replaces the ACK for a response hash; a null ackreq records a 2xx whose ACK is
		/// still pending.
		/// </summary>
		public void AddAckAssociation(string hash, SipRequest ackreq)
		{
			Lock(m_Acks, "8BC87157-528A-430C-8730-9700FFF69A2D", "ZalriRex.SipServer.UACore.m_Calls");
			try
			{
				m_Acks[hash] = ackreq;
			}
			finally
			{
				Unlock(m_Acks, "8BC87157-528A-430C-8730-9700FFF69A2D");
			}
		}

		/// <summary>
		/// The per-instance counter is updated only when Bind succeeded; the static SipServer
		/// counter is always updated.
		/// </summary>
		public void AddSipCall(SipCall call)
		{
			Lock(m_Calls, "FA795ADD-3E15-4FBE-869A-876307C91C55", "ZalriRex.SipServer.UACore.m_Calls");
			try
			{
				m_Calls.Add(call);
				if (SipCallsCounter != null)
					SipCallsCounter.Increment();
				SipServer.SipCallsCounter.Increment();
			}
			finally
			{
				Unlock(m_Calls, "FA795ADD-3E15-4FBE-869A-876307C91C55");
			}
		}

		/// <summary>
		/// The call leaves the core list first, and its conversation is told after the lock is
		/// released, so conversation work never runs under m_Calls.
		/// </summary>
		public void RemoveSipCall(SipCall call)
		{
			Lock(m_Calls, "618A6A17-1916-4B56-A146-CD95924DA1FF", "ZalriRex.SipServer.UACore.m_Calls");
			try
			{
				m_Calls.Remove(call);
				if (SipCallsCounter != null)
					SipCallsCounter.Decrement();
				SipServer.SipCallsCounter.Decrement();
			}
			finally
			{
				Unlock(m_Calls, "618A6A17-1916-4B56-A146-CD95924DA1FF");
			}
			call.Conversation.RemoveCall(call);
		}

		/// <summary>
		/// Added under the writer lock; both counters go up.
		/// </summary>
		public void AddConversation(SipConversation conversation)
		{
			LockWrite(m_ConversationsSyncObject, "0DA27C66-2EE4-4DE6-8C08-EF343ADBAA2E", "ZalriRex.SipServer.UACore.m_Conversations");
			try
			{
				m_Conversations.Add(conversation);
				if (SipConversationsCounter != null)
					SipConversationsCounter.Increment();
				SipServer.SipConversationsCounter.Increment();
			}
			finally
			{
				UnlockWrite(m_ConversationsSyncObject, "0DA27C66-2EE4-4DE6-8C08-EF343ADBAA2E");
			}
		}

		/// <summary>
		/// Counters are decremented only when the conversation was actually in the list, so
		/// repeated removal keeps them correct.
		/// </summary>
		public void RemoveConversation(SipConversation conversation)
		{
			LockWrite(m_ConversationsSyncObject, "E51C1FC4-E925-4465-932D-0306FD97818B", "ZalriRex.SipServer.UACore.m_Conversations");
			try
			{
				if (m_Conversations.Remove(conversation))
				{
					if (SipConversationsCounter != null)
						SipConversationsCounter.Decrement();
					SipServer.SipConversationsCounter.Decrement();
				}
			}
			finally
			{
				UnlockWrite(m_ConversationsSyncObject, "E51C1FC4-E925-4465-932D-0306FD97818B");
			}
		}

		/// <summary>
		/// Returns the first call in any conversation that matches the device address.
		/// Conversations are copied under the read lock and searched without it.
		/// </summary>
		public SipCall GetSipCallByDeviceAddress(string deviceAddress)
		{
			SipCall sipCall = null;
			List<SipConversation> conversations = null;
			LockRead(m_ConversationsSyncObject, "53F837C9-E700-405F-9095-33B95CA7945D", "ZalriRex.SipServer.UACore.m_Conversations");
			try
			{
				conversations = new List<SipConversation>(m_Conversations);
			}
			finally
			{
				UnlockRead(m_ConversationsSyncObject, "53F837C9-E700-405F-9095-33B95CA7945D");
			}

			for (int i = 0; i < conversations.Count; i++)
			{
				if (conversations[i] != null)
				{
					sipCall = conversations[i].GetSipCallByAddress(deviceAddress);
					if (sipCall != null)
					{
						return sipCall;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the first conversation linked to the Call-ID, using a copy taken under the read
		/// lock.
		/// </summary>
		public ICtiConversation GetConversationByCallId(string callid)
		{
			List<SipConversation> conversations = null;
			LockRead(m_ConversationsSyncObject, "D35D7784-860C-430F-9954-7B1DC0B4FFDE", "ZalriRex.SipServer.UACore.m_Conversations");
			try
			{
				conversations = new List<SipConversation>(m_Conversations);
			}
			finally
			{
				UnlockRead(m_ConversationsSyncObject, "D35D7784-860C-430F-9954-7B1DC0B4FFDE");
			}
			for (int i = 0; i < conversations.Count; i++)
			{
				if (conversations[i] != null && conversations[i].IsLinkedToCallId(callid))
					return conversations[i];
			}
			return null;
		}

		/// <summary>
		/// Scans under the read lock itself and returns the first conversation with an equal Id.
		/// </summary>
		public ICtiConversation GetConversation(string conversationId)
		{
			LockRead(m_ConversationsSyncObject, "88227642-AF52-46FD-8C1C-10060B0B51A3", "ZalriRex.SipServer.UACore.m_Conversations");
			try
			{
				for (int i = 0; i < m_Conversations.Count; i++)
				{
					if (m_Conversations[i].Id.Equals(conversationId))
						return m_Conversations[i];
				}
			}
			finally
			{
				UnlockRead(m_ConversationsSyncObject, "88227642-AF52-46FD-8C1C-10060B0B51A3");
			}
			return null;
		}

		/// <summary>
		/// Returns the first conversation whose properties match the given set, scanning under the
		/// read lock.
		/// </summary>
		public ICtiConversation GetConversation(IConversationProperties properties)
		{
			LockRead(m_ConversationsSyncObject, "9F1A908C-FA3D-4623-A0C7-8C9D1DB6B326", "ZalriRex.SipServer.UACore.m_Conversations");
			try
			{
				for (int i = 0; i < m_Conversations.Count; i++)
				{
					if (m_Conversations[i].MatchProperties(properties as ConversationProperties))
						return m_Conversations[i];
				}
			}
			finally
			{
				UnlockRead(m_ConversationsSyncObject, "9F1A908C-FA3D-4623-A0C7-8C9D1DB6B326");
			}
			return null;
		}

        /// <summary>
        /// Collects every conversation whose user data for the key equals the value, using Equals,
        /// so boxed values compare by value.
        /// </summary>
        public ZalriRex.ApplicationServer.ICtiConversation[] GetConversations(ConversationExtraData userDataKey, object userDataValue)
        {
            List<ICtiConversation> matching = new List<ICtiConversation>();
            LockRead(m_ConversationsSyncObject, "D8FBE3C8-B5ED-48B3-84CA-C884B657B9BF", "ZalriRex.SipServer.UACore.m_Conversations");
            try
            {
                for (int i = 0; i < m_Conversations.Count; i++)
                {
                    if (m_Conversations[i] != null && m_Conversations[i].GetUserData(userDataKey) != null && m_Conversations[i].GetUserData(userDataKey).Equals(userDataValue))
                    {
                        matching.Add(m_Conversations[i]);
                    }
                }
            }
            finally
            {
                UnlockRead(m_ConversationsSyncObject, "D8FBE3C8-B5ED-48B3-84CA-C884B657B9BF");
            }
            return matching.ToArray();
        }

        /// <summary>
        /// Lists conversations that have an agent and whose Active user data is unset or true. An
        /// item that throws, for example because Active is not a bool, is skipped.
        /// </summary>
        public ZalriRex.ApplicationServer.ICtiConversation[] GetPotentialConversationsToListen()
        {
            List<SipConversation> matching = new List<SipConversation>();
            LockRead(m_ConversationsSyncObject, "D8FBE3C8-Z5ED-48B3-84CA-C884B657B9BF", "ZalriRex.SipServer.UACore.m_Conversations");
            try
            {
                for (int i = 0; i < m_Conversations.Count; i++)
                {
                    try
                    {
                        if (m_Conversations[i] != null && m_Conversations[i].Agent != null)
                        {
                            if (m_Conversations[i].GetUserData(ConversationExtraData.Active) == null || (bool)m_Conversations[i].GetUserData(ConversationExtraData.Active))
                            {
                                matching.Add(m_Conversations[i]);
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
                UnlockRead(m_ConversationsSyncObject, "D8FBE3C8-Z5ED-48B3-84CA-C884B657B9BF");
            }
            return matching.ToArray();
        }

		/// <summary>
		/// Finds the conversation that has a call on the device with this association id, searching
		/// a copy outside the lock.
		/// </summary>
		public ICtiConversation GetConversationByAssociationId(string associationId)
		{
			List<SipConversation> conversations = null;
			LockRead(m_ConversationsSyncObject, "C60B8B18-A4C1-47CB-A8FA-0D739772F52D", "ZalriRex.SipServer.UACore.m_Conversations");
			try
			{
				conversations = new List<SipConversation>(m_Conversations);
			}
			finally
			{
				UnlockRead(m_ConversationsSyncObject, "C60B8B18-A4C1-47CB-A8FA-0D739772F52D");
			}
			for (int i = 0; i < conversations.Count; i++)
			{
				SipCall call = conversations[i].GetSipCallByAddress(associationId);
				if (call != null)
					return conversations[i];
			}
			return null;
		}

		/// <summary>
		/// Shared timer callback for one UACore. For each pending 2xx it either skips the entry,
		/// sends BYE and drops it after 64*T1 ms, resends it when due, or leaves it waiting.
		/// Example with T1 500 and T2 4000: resends at about 500, 1500, 3500 and 7500 ms, then
		/// every 4000 ms until 32000 ms.
		/// </summary>
		private static void VerifyTimers(object obj)
		{
			UACore parent = obj as UACore;
			bool found = false;
			DateTime now = DateTime.UtcNow;

			Lock(parent.m_2xx_Retransmits, "74B9A9A9-43CE-495A-BFF8-C56AC66F6554", "ZalriRex.SipServer.UACore.m_2xx_Retransmits");
			try
			{
				for (int i = 0; i < parent.m_2xx_Retransmits.Count; i++)
				{
					RetransmitInfo ri = parent.m_2xx_Retransmits[i];
					if (ri.Expires == DateTime.MaxValue)
					{
						// Expires is Max value when accepted
					}
					else if (now.Subtract(ri.FirstRetransmit).TotalMilliseconds >= (64 * parent.Settings.T1))
					{
						// Giving up means the call is ended with BYE, because the peer never
						// confirmed the 2xx. The dialog lookup and the BYE run while the
						// retransmit list is locked.
						SipDialog dlg = parent.GetDialog(ri.Response);
						if (dlg != null)
						{
							Monitoring.Log(string.Format(@"Sending BYE to terminate dialog as no ACK is received for call {0}", ri.Response.SipHeaders.CallID), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
							dlg.SendBye();
						}
						else
						{
							Monitoring.Log(string.Format(@"Could not find a dialog while trying to send BYE in order to terminate it as no ACK is received for call {0}", ri.Response.SipHeaders.CallID), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
						}
						// i-- revisits the index that the next entry has moved into after
						// RemoveAt.
						parent.m_2xx_Retransmits.RemoveAt(i);
						i--;
					}
					else if (ri.Expires < now)
					{
						parent.Transport.Process(ri.Response);
						// The next resend time uses the current increment, and only then is the
						// increment doubled and capped at T2.
						ri.Expires = now.AddMilliseconds(ri.TimerIncrement);
						ri.TimerIncrement *= 2;
						if (ri.TimerIncrement > parent.Settings.T2)
						{
							ri.TimerIncrement = parent.Settings.T2;
						}
						// Any entry still pending keeps the timer running for this core.
						found = true;
					}
					else
					{
						found = true;
					}
				}
			}
			finally
			{
				Unlock(parent.m_2xx_Retransmits, "74B9A9A9-43CE-495A-BFF8-C56AC66F6554");
			}

			// Re-enqueueing itself makes the check repeat while entries remain; once nothing is
			// pending, polling stops until StartRetry2xx enqueues the core again.
			if (found)
				m_TimerHandler.Enqueue(parent);
			// Spaces out checks so a busy list does not spin the timer thread.
			Thread.Sleep(5);
		}

		/// <summary>
		/// Queues a 2xx for retransmission and wakes the timer. The first resend is due T1 ms from
		/// now, with the following interval already doubled to 2*T1 and capped at T2.
		/// </summary>
		public void StartRetry2xx(SipMessage response)
		{
			RetransmitInfo ri = new RetransmitInfo();
			ri.Response = response;
			ri.TimerIncrement = Settings.T1;
			// UTC is required because VerifyTimers compares against DateTime.UtcNow.
			ri.Expires = DateTime.UtcNow.AddMilliseconds(Settings.T1);
			ri.TimerIncrement *= 2;
			if (ri.TimerIncrement > Settings.T2)
			{
				ri.TimerIncrement = Settings.T2;
			}
			Lock(m_2xx_Retransmits, "0C7311B3-072F-4AEF-80A1-FDDEEF53EC82", "ZalriRex.SipServer.UACore.m_2xx_Retransmits");
			try
			{
				m_2xx_Retransmits.Add(ri);
			}
			finally
			{
				Unlock(m_2xx_Retransmits, "0C7311B3-072F-4AEF-80A1-FDDEEF53EC82");
			}
			m_TimerHandler.Enqueue(this);
		}

        public ZalriRex.ApplicationServer.ConversationResult MakeCall(Destination destination, ICtiController controller, System.Collections.Specialized.NameValueCollection properties, SortedList<ConversationExtraData, object> userData)
        {
            return MakeCall(destination, controller, properties, userData, false);
        }

		/// <summary>
		/// Starts an outgoing call. For an agent destination whose address is not "customer", the
		/// agent's existing connection may be reused: the call gets a new conversation and a
		/// re-INVITE carrying the new properties. Otherwise a new SipCall is made to the
		/// destination URI. Exceptions become a failed ConversationResult.
		/// </summary>
		public ZalriRex.ApplicationServer.ConversationResult MakeCall(Destination destination, ICtiController controller, System.Collections.Specialized.NameValueCollection properties, SortedList<ConversationExtraData, object> userData, bool allowConversationReuse)
		{
			SipCall call = null;
			try
			{
				try
				{
					Monitoring.Log(string.Format(@"Makecall to {0} with address {1} for {2} role", destination.RawValue, destination.Address, destination.Role), @"UACore");
				}
				catch { }
				if ((destination.Role & PartyRole.Agent) == PartyRole.Agent)
				{
					if (destination.Address == null || destination.Address != @"customer")
					{
						// Reuse needs a call already on the agent's device; without one, a new
						// call is placed below.
						call = GetSipCallByDeviceAddress(destination.Address);
						if (call != null)
						{
							SipConversation conversation = call.Conversation;
							bool newConversation = false;
							if (conversation != null)
							{
								// A conversation with no parties counts as new, and new
								// conversations are always allowed to reuse the connection.
								if (conversation.Parties.Length == 0)
								{
									newConversation = true;
								}
							}
							// Rejection rule, for conversations that are neither new nor
							// monitoring: setting 2 always refuses; setting 1 refuses unless
							// allowConversationReuse; 0 or less refuses only a call marked Dying.
							// Example: setting 1 with allowConversationReuse false returns
							// ConversationExists.
							if (!newConversation && (Settings.DisableAgentConversationReuse == 2 || (Settings.DisableAgentConversationReuse == 1 && !allowConversationReuse) || (Settings.DisableAgentConversationReuse <= 0 && call.Dying)) && !conversation.IsMonitoringConversation)
							{
								if (destination.DialerRequest && !string.IsNullOrEmpty(destination.ResourceId))
								{
									Monitoring.Log(string.Format("{0} {1} ({2})-D", destination.ResourceId, -1, call.ID), "LinesCounter");
									// A refused dialer request gives back one outbound channel for
									// its resource.
									m_Devices.ModifyOutboundChannelCounter(destination.ResourceId, -1, 0);
								}
								return new ConversationResult(ResultCode.ConversationExists, "There is already an agent connection");
							}

							// Reuse is allowed for new or monitoring conversations, when the
							// caller allows it, or when the setting is 0 or less. A setting of 3
							// or more that meets none of these falls through to a new call.
							if (newConversation || allowConversationReuse || Settings.DisableAgentConversationReuse <= 0 || conversation.IsMonitoringConversation)
							{
								call.Hidden = false;
								call.Dying = false;
								SipConversation oldConversation = call.Conversation;
								SipParty agentParty = oldConversation.SipParties[call] as SipParty;
								// Other parties of the old conversation are protected before the
								// agent leaves it. In a monitoring conversation the agent is
								// cleared; otherwise the agent is system-held. Nothing is done
								// when the agent is alone or already holding everyone.
								if (oldConversation.Parties.Length > 1 && !oldConversation.IsHoldingEveryone(agentParty))
								{
									if (oldConversation.IsMonitoringConversation)
										oldConversation.Clear(agentParty);
									else
										oldConversation.SystemHold(agentParty);
								}

								// The old conversation is not closed; the agent's call moves into
								// a fresh conversation for this controller.
								SipConversation suppConversation = call.InitNewConversation(controller, false) as SipConversation;

								// The new conversation's properties are replaced by the given
								// ones, and its user data is replaced only when userData is
								// provided.
								suppConversation.Properties.Clear();
								for (int i = 0; i < properties.Count; i++)
								{
									suppConversation.Properties.Add(properties.GetKey(i), properties.Get(i));
								}

								if (userData != null)
								{
									suppConversation.ClearUserData();
									foreach (var ud in userData)
										suppConversation.SetUserData(ud.Key, ud.Value);
								}

								// The answer to this re-INVITE will be treated as sendrecv, as
								// handled in SipClientInviteTransactionCompleted.
								call.ForceSendRcv = true;
								call.Dialog.SendInvite(null, suppConversation.Properties);

								return new ConversationResult(suppConversation);
							}
						}
					}
				}

				// Destinations that are not valid SIP URIs fail with InvalidUri; a dialer request
				// also gives back one outbound channel for its resource.
				SipURI uri = new SipURI(destination.RawValue);
				if (uri.IsValid)
				{
					call = new SipCall(uri, destination.Role, this, controller, destination.Address, properties, userData, destination.ExternalLine, destination.DialerRequest, destination.AutoAnswer, destination.DialerRequestFlagged);
				}
				else
				{
					if (destination.DialerRequest && !string.IsNullOrEmpty(destination.ResourceId))
					{
						Monitoring.Log(string.Format("{0} {1} ({2})-E", destination.ResourceId, -1, destination.RawValue), "LinesCounter");
						m_Devices.ModifyOutboundChannelCounter(destination.ResourceId, -1, 0);
					}
					return new ConversationResult(ResultCode.InvalidUri, "Invalid uri");
				}
			}
			catch (Exception x)
			{
				return new ConversationResult(x);
			}
			return new ConversationResult(call.Conversation);
		}

		/// <summary>
		/// Appends headers to a URI as a query string. The first non-empty header uses '?' unless
		/// the base already has one, and later headers use '&amp;'. Example: "sip:a@b" with "x=1",
		/// "" and "y=2" gives "sip:a@b?x=1&amp;y=2".
		/// </summary>
		public static string IncludeHeaders(string strBase, params string[] headers)
		{
			bool hasParams = strBase.IndexOf('?') >= 0;

			for (int i = 0; i < headers.Length; i++)
			{
				if (!string.IsNullOrEmpty(headers[i]))
				{
					if (hasParams)
					{
						strBase += @"&" + headers[i];
					}
					else
					{
						strBase += @"?" + headers[i];
						hasParams = true;
					}
				}
			}
			return strBase;
		}

		public ICtiController GetController(ICtiConversation conversation)
		{
			return m_ControllerMaster.GetController(conversation);
		}

		public IRegistrationHandler RegistrationHandler
		{
			get
			{
				return m_Registrar;
			}
		}

		public ICtiController[] Controllers
		{
			get
			{
				return m_ControllerMaster.Controllers;
			}
		}

		/// <summary>
		/// Returns the user part when the destination is a valid SIP URI in one of our domains and
		/// either has no port or has a port equal to some channel's public or private port.
		/// Otherwise it returns null, including on parse errors.
		/// </summary>
		public string InternalDestination(string destination)
		{
			try
			{
				SipURI uri = new SipURI(destination);
				if (!uri.IsValid)
					return null;

				if(m_Settings.IsValidDomain(uri.Host))
				{
					foreach (ChannelSettings cs in m_Settings.Channels)
					{ 
						// Any matching channel is enough; the order of Channels does not matter
						// here.
						if ( (uri.Port <= 0 || cs.PublicPort == uri.Port) || cs.PrivatePort == uri.Port) 
							return uri.User; 
					}
					return null;
				}
			}
			catch
			{ }
			return null;
		}
		public bool IsGatewayRelated(string address)
		{
			return m_Devices.IsGatewayRelated(address);
		}
        		
		/// <summary>
		/// The party is cast to SipParty to read its resource id, which Devices then checks.
		/// </summary>
		public bool IsInboundAllowed(ICtiParty party)
		{
			string resourceId = null;
	            resourceId = (party as SipParty).ResourceId;
	        return m_Devices.IsInboundAllowed(resourceId);
		}
	    
		/// <summary>
		/// Resolves a registration id to its bound address. The canonical form is tried first, then
		/// the same form without the default port (:5060 for non-secure, :5061 for secure). A miss
		/// is logged and gives null or an empty string.
		/// </summary>
		public string UriByRegistrationId(string registrationId)
		{
			ZalriRex.ApplicationServer.SipURI uri = new ZalriRex.ApplicationServer.SipURI(registrationId);
			string address = m_Registrar.BindingFromRegisteredDestination(uri.CanonicalForm);
			if (string.IsNullOrEmpty(address))
			{
				if (uri.Port == 5060 && !uri.Secure)
				{
					address = m_Registrar.BindingFromRegisteredDestination(uri.CanonicalForm.Replace(@":5060", string.Empty));
				}
				else if (uri.Port == 5061 && uri.Secure)
				{
					address = m_Registrar.BindingFromRegisteredDestination(uri.CanonicalForm.Replace(@":5061", string.Empty));
				}
				if (string.IsNullOrEmpty(address))
				{
					Monitoring.Log(string.Format("Could not find a device with registrationId = {0}, used canonical form is {1}", registrationId, uri.CanonicalForm), @"UACore");
					try
					{
						List<string> bindings = new List<string>();
						for (int i = 0; i < m_Registrar.Count; i++)
						{
							bindings.Add(m_Registrar[i].AddressOfRecord);
						}
					}
					catch { }
				}
			}
			return address;
		}

		public string RegistrationIdByUri(string binding)
		{
			return m_Registrar.RegisteredDestinationFromBinding(binding);
		}

		/// <summary>
		/// A device without a registration id answers with its own ID; otherwise the registration
		/// id is resolved through UriByRegistrationId. An unknown association id is logged and
		/// gives null.
		/// </summary>
		public string UriByAssociationId(string associationId)
		{
			Device dev = m_Devices.GetDeviceFromAssociationId(associationId);
			if (dev != null)
			{
				if (string.IsNullOrEmpty(dev.RegistrationId))
				{
					return dev.ID;
				}
				else
				{
					return UriByRegistrationId(dev.RegistrationId);
				}
			}
			else
			{
				Monitoring.Log(string.Format("Could not find a device with associationId = {0}", associationId), @"UACore");
				return null;
			}
		}

		/// <summary>
		/// Returns the id unchanged when it names a known phone. Otherwise it returns the user part
		/// of the id parsed as a SIP URI, even if no such phone exists, and null when parsing
		/// throws.
		/// </summary>
		public string PhoneExists(string stationShortId)
		{
			try
			{
				if (m_Devices.GetPhone(stationShortId) != null)
					return stationShortId;
				return new SipURI(stationShortId).User;
			}
			catch
			{ }
			return null;
		}

		private IAgentStationValidator m_validator = null;

		/// <summary>
		/// Lazily loads the configured validator type. The cached instance is reused while its
		/// assembly-qualified name starts with the configured name; otherwise the type is loaded
		/// again by reflection and initialised. A bad name or any failure is logged and gives null.
		/// </summary>
		private IAgentStationValidator Validator
		{
			get
			{
				if (m_validator != null && m_validator.GetType().AssemblyQualifiedName.StartsWith(m_Settings.DynamicAgentStationValidator, StringComparison.InvariantCultureIgnoreCase))
					return m_validator;
				try
				{
					Type type = Type.GetType(m_Settings.DynamicAgentStationValidator);
					if (type != null)
					{
						m_validator = Activator.CreateInstance(type) as IAgentStationValidator;
						m_validator.Init(Settings);
						return m_validator;
					}
					m_validator = null;
					Monitoring.Log(string.Format(@"{0} type is incorrect", m_Settings.DynamicAgentStationValidator), @"UACore");
				}
				catch (Exception x)
				{
					m_validator = null;
					Monitoring.Log(x.ToString(), @"UACore");
				}
				return null;
			}
		}

		/// <summary>
		/// Binds an association id to a station and returns the device location, setting wasFound.
		/// A known phone is matched to a device in this order: by registration id from its address,
		/// by the canonical form of that address, by device id, and by canonical device id. If none
		/// matches, the association is kept for the phone and its computed location is returned
		/// with wasFound false.
		/// </summary>
		public string SetAssociationId(string stationShortId, string associationId, out bool wasFound, bool ignoreValidation)
		{
			Monitoring.Log(string.Format(@"Setting association id {0} -> {1}", associationId, stationShortId), @"UACore");
			Phone phone = m_Devices.GetPhone(stationShortId);
			Device dev = null;
			if (phone != null)
			{
				Monitoring.Log(string.Format(@"Phone {0} is located at {1}", phone.ShortCode, phone.ComputedLocationId), @"UACore"); 
				// Each matching step copies the same fields: dynamic association, location and
				// keep-connected flag from the phone, and the phone's user agent only for
				// unregistered phones whose device has none.
				dev = m_Devices.GetDeviceFromRegistrationId(phone.Address);
				if (dev != null)
				{
					dev.AssociationIdIsDynamic = true;
					dev.AssociationId = associationId;
					m_Devices.UpdateAssociationIdIndex(dev);
					dev.Location = phone.ComputedLocationId;
					dev.KeepConnectionOpened = phone.KeepConnected;
					if (!phone.Register && !string.IsNullOrEmpty(phone.UserAgent) && string.IsNullOrEmpty(dev.UserAgent))
						dev.UserAgent = phone.UserAgent;
				}
				else
				{
					dev = m_Devices.GetDeviceFromRegistrationId(InternalGetCanonicalSipUri(phone.Address));
					if(dev != null)
					{
						dev.AssociationIdIsDynamic = true;
						dev.AssociationId = associationId;
						m_Devices.UpdateAssociationIdIndex(dev);
						dev.Location = phone.ComputedLocationId;
						dev.KeepConnectionOpened = phone.KeepConnected;
						if (!phone.Register && !string.IsNullOrEmpty(phone.UserAgent) && string.IsNullOrEmpty(dev.UserAgent))
							dev.UserAgent = phone.UserAgent;
					}
					else
					{
						dev = m_Devices.GetDeviceById(phone.Address);
						if (dev != null)
						{
							dev.AssociationIdIsDynamic = true;
							dev.AssociationId = associationId;
							m_Devices.UpdateAssociationIdIndex(dev);
							dev.Location = phone.ComputedLocationId;
							dev.KeepConnectionOpened = phone.KeepConnected;
							if (!phone.Register && !string.IsNullOrEmpty(phone.UserAgent) && string.IsNullOrEmpty(dev.UserAgent))
								dev.UserAgent = phone.UserAgent;
						}
						else
						{
							dev = m_Devices.GetDeviceById(InternalGetCanonicalSipUri(phone.Address));
							if (dev != null)
							{
								dev.AssociationIdIsDynamic = true;
								dev.AssociationId = associationId;
								m_Devices.UpdateAssociationIdIndex(dev);
								dev.Location = phone.ComputedLocationId;
								dev.KeepConnectionOpened = phone.KeepConnected;
								if (!phone.Register && !string.IsNullOrEmpty(phone.UserAgent) && string.IsNullOrEmpty(dev.UserAgent))
									dev.UserAgent = phone.UserAgent;
							}
							else
							{
								// The association is stored against the phone so it can be applied
								// when a device appears; the return value is the phone's location
								// even though wasFound is false.
								m_Devices.AddPhoneAssociationId(phone, associationId);
								Monitoring.Log(string.Format(@"Device with addresss {0} could not be found!", phone.Address), @"UACore"); 
								wasFound = false;
								return phone.ComputedLocationId;
							}
						}
					}
				}
			}
			else
			{
				// A station that is not a phone is matched by registration id, then by device id;
				// only the association is set, not location or connection fields.
				dev = m_Devices.GetDeviceFromRegistrationId(stationShortId);
				if (dev != null)
				{
					dev.AssociationIdIsDynamic = true;
					dev.AssociationId = associationId;
					m_Devices.UpdateAssociationIdIndex(dev);
				}
				else
				{
					dev = m_Devices.GetDeviceById(stationShortId);
					if (dev != null)
					{
						dev.AssociationIdIsDynamic = true;
						dev.AssociationId = associationId;
						m_Devices.UpdateAssociationIdIndex(dev);
					}
					else
					{
						// Unknown stations are created as external gateway devices, either
						// unconditionally when ignoreValidation is set or after the configured
						// validator approves. The gateway resource URI for the fixed default
						// location is a format string whose {0} receives the station id.
						if (ignoreValidation)
						{
							string uri = GetResourceUri(ResourceRole.Gateway , "defaultlocation+++++++++++++++++");
							SipURI suri = new SipURI(string.Format(uri, stationShortId));
							dev = m_Devices.GetOrCreate(SipRequest.FromUri(suri, Settings, this.GetBestChannel(suri, true), DefaultOriginator));
							dev.AssociationIdIsDynamic = true;
							dev.AssociationId = associationId;
							m_Devices.UpdateAssociationIdIndex(dev);
							dev.ExternalLine = true;
							dev.AdminExternal = true;
							dev.Location = "defaultlocation+++++++++++++++++";
						}
						else if(!string.IsNullOrEmpty(m_Settings.DynamicAgentStationValidator))
						{
							if (Validator != null)
							{
								try
								{
									if (Validator.Validate(stationShortId))
									{
										string uri = GetResourceUri(ResourceRole.Gateway, "defaultlocation+++++++++++++++++");
										SipURI suri = new SipURI(string.Format(uri, stationShortId));
										dev = m_Devices.GetOrCreate(SipRequest.FromUri(suri, Settings, this.GetBestChannel(suri, true), DefaultOriginator));
										dev.AssociationIdIsDynamic = true;
										dev.AssociationId = associationId;
										m_Devices.UpdateAssociationIdIndex(dev);
										dev.ExternalLine = true;
										dev.AdminExternal = true;
										dev.Location = "defaultlocation+++++++++++++++++";
									}
									else
									{
										Monitoring.Log(string.Format("Validation failed for {0}!", stationShortId), @"UACore");
									}
								}
								catch(Exception x)
								{
									Monitoring.Log(x.ToString(), "UACore");
								}
							}
						}
						else
						{
							Monitoring.Log(string.Format(@"Device with registration {0} could not be found!", stationShortId), @"UACore"); 
						}
					}
				}
			}
			// The returned location is the device's, which for created gateway devices is the
			// fixed default location string.
			if (dev != null)
			{
				wasFound = true;
				return dev.Location;
			}
			else
			{
				wasFound = false;
				return null;
			}
		}

		/// <summary>
		/// Undoes an association: kills a hidden supervision call on it, drops any pending phone
		/// association, cleans the device's association in Devices (errors ignored) and clears the
		/// dynamic flag.
		/// </summary>
		public void RemoveAssociationId(string associationId)
		{
			SipCall hiddenSupervisionCall = GetSipCallByDeviceAddress(associationId);
			if (hiddenSupervisionCall != null && hiddenSupervisionCall.Hidden)
			{
				hiddenSupervisionCall.Kill();
			}
			m_Devices.RemovePhoneAssociationId(associationId);
			Device device = m_Devices.GetDeviceFromAssociationId(associationId);
			if (device != null)
			{
				try
				{
					this.Devices.CleanAssociation(device);
				}
				catch { }
				if (device.AssociationIdIsDynamic)
				{
					device.AssociationIdIsDynamic = false;					
				}
			}
		}

		/// <summary>
		/// Lets the party adopt the agent identity. When that yields a new device id, Devices
		/// re-indexes the party from the old id to the new one.
		/// </summary>
		public void EnsureAgent(ICtiParty party, string associationId, string monitoringUniqueId)
		{
			SipParty sp = party as SipParty;
			string originalDeviceId = sp.DeviceId;
			string newDeviceId = sp.EnsureAgent(associationId, monitoringUniqueId);
			if (newDeviceId != null)
				m_Devices.UpdateDeviceId(originalDeviceId, newDeviceId, sp);
		}

		public string GetAssociationId(string registrationId)
		{
			return GetAssociationId(registrationId, false);
		}
		/// <summary>
		/// Returns the association id of the device registered under the canonical URI, retrying
		/// without the default port as UriByRegistrationId does. When searchByDeviceId is set, the
		/// device-id index is also tried. null when nothing matches.
		/// </summary>
		public string GetAssociationId(string registrationId, bool searchByDeviceId)
		{
			ZalriRex.ApplicationServer.SipURI uri = new ZalriRex.ApplicationServer.SipURI(registrationId);
			Device device = m_Devices.GetDeviceFromRegistrationId(uri.CanonicalForm);
			if(device != null)
			{
				return device.AssociationId;
			}
			else
			{
				if (uri.Port == 5060 && !uri.Secure)
				{
					device = m_Devices.GetDeviceFromRegistrationId(uri.CanonicalForm.Replace(@":5060", string.Empty));
				}
				else if (uri.Port == 5061 && uri.Secure)
				{
					device = m_Devices.GetDeviceFromRegistrationId(uri.CanonicalForm.Replace(@":5061", string.Empty));
				}
				if (device != null)
					return device.AssociationId;
				else
				{
					if (searchByDeviceId && device == null)
					{
						device = m_Devices.GetDeviceById(uri.CanonicalForm);
						if (device != null)
							return device.AssociationId;
					}
					return null;
				}
			}
		}

		public int GetOutboundPrivateLines(string locationId)
		{
			return m_Devices.GetOutboundPrivateLines(locationId);
		}

		public int GetPrivateLines(string locationId)
		{
			return m_Devices.GetPrivateLines(locationId);
		}

		/// <summary>
		/// Looks up the resource URI for a role and location; an empty result is logged and
		/// returned as is.
		/// </summary>
		public string GetResourceUri(ResourceRole role, string location)
		{
			string uri = m_Devices.GetResourceUri(role , location);
			if(string.IsNullOrEmpty(uri))
				Monitoring.Log(string.Format(@"GetResourceUri returned null value for {0} at {1}", role, location), @"UACore"); 

			return uri;
		}

        /// <summary>
        /// Looks up an outbound gateway and its resource id for a location and carrier; an empty
        /// result is logged and returned as is.
        /// </summary>
        public string GetOutboundGateway(string location, string carrier, out string resourceId)
        {
            string uri = m_Devices.GetOutboundGatewayUri(location, carrier, out resourceId);
            if (string.IsNullOrEmpty(uri))
                Monitoring.Log(string.Format(@"GetOutboundGatewayUri returned null value on {0} - {1}", location, carrier), @"UACore");
            return uri;
        }

        public int CurrentResourceFailed(ResourceRole role, string location, string deviceId)
        {
			return m_Devices.CurrentResourceFailed(role, location, deviceId);
		}

		/// <summary>
		/// Counts one more outbound channel in use for the resource and returns the value that
		/// Devices reports.
		/// </summary>
		public int IncrementDialingCounter(string resourceId)
		{
			return Devices.ModifyOutboundChannelCounter(resourceId, 1, 0);
		}

		/// <summary>
		/// Builds a SUBSCRIBE for the resource and sends it through Process; the request is locally
		/// built, so it takes the client transaction path.
		/// </summary>
		public void InitiateSubscription(string subscriptionId, string resource, string eventType, int validity)
		{
			SipRequest subscription = Subscription.GetSubscriptionInitiatorRequest(subscriptionId, new SipURI(resource), m_Settings, eventType, validity, this);
			Process(subscription);
		}

		/// <summary>
		/// A substring test over the comma-joined list: an event name that appears anywhere in it,
		/// including inside a longer name, counts as supported.
		/// </summary>
		private bool SupportsEventPackage(string eventName)
		{
			return SupportedEventPackages.Contains(eventName);
		}

		/// <summary>
		/// Creates a subscribe dialog for a SUBSCRIBE or REFER and its 2xx, building it on an
		/// existing INVITE dialog with the same id when there is one. If the key is already stored,
		/// a warning is logged and the new object is returned without being stored.
		/// </summary>
		public SipSubscribeDialog CreateSubscribeDialog(SipRequest subscribeRequest, SipResponse subscribeResponse)
		{
			SipDialog dlg = GetDialog(subscribeRequest, subscribeResponse);
			SipSubscribeDialog app = null;
			if (dlg != null)
			{
				app = new SipSubscribeDialog(dlg);
			}
			else 
			{
				app = new SipSubscribeDialog(this, subscribeRequest, subscribeResponse);
			}

			Lock(m_SubscribeDialogs, "A69DD110-C859-4C99-B4FF-6774B7302980", "ZalriRex.SipServer.UACore.m_SubscribeDialogs");
			try
			{
				if (m_SubscribeDialogs.ContainsKey(app.Key))
				{
					Monitoring.Log(string.Format(@"Subscribe dialog {0} already in  collection while handling CreateSubscribeDialog", app.Key), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
				}
				else 
				{
					m_SubscribeDialogs.Add(app.Key, app);
				}
			}
			finally
			{
				Unlock(m_SubscribeDialogs, "A69DD110-C859-4C99-B4FF-6774B7302980");
			}

			return app;
		}

		/// <summary>
		/// Handles a NOTIFY that arrives before the 2xx to our SUBSCRIBE. It scans for a SUBSCRIBE
		/// client transaction that is still running and matches the NOTIFY, builds the dialog from
		/// that pair, stores it, and processes the notification outside all locks. It returns null
		/// when nothing matches.
		/// </summary>
		public SipSubscribeDialog CreateSubscribeDialog(SipRequest notifyRequest)
		{
			SipClientNonInviteTransaction clientTransaction = null;
			SipSubscribeDialog app = null;
			Lock(m_ClientTransactions, "B0432BAA-5B64-4E0E-9258-50F00F33A614", "ZalriRex.SipServer.UACore.m_ClientTransactions");			
			try
			{
				for (int i = 0; i < m_ClientTransactions.Count; i++)
				{
					clientTransaction = m_ClientTransactions.Values[i] as SipClientNonInviteTransaction;
					if (clientTransaction != null && !clientTransaction.IsCompleted && clientTransaction.InitialRequest.RequestLine.Method == SipRequest.Method.SUBSCRIBE)
					{
						if (SipSubscribeDialog.Match(clientTransaction.InitialRequest, notifyRequest))
						{
							app = new SipSubscribeDialog(this, clientTransaction.InitialRequest, notifyRequest);
							break;
						}
					}
				}
			}
			finally
			{
				Unlock(m_ClientTransactions, "B0432BAA-5B64-4E0E-9258-50F00F33A614");
			}

			if (app != null)
			{
				Lock(m_SubscribeDialogs, "29036017-3BCB-4497-95C2-B0E98DB9C97F", "ZalriRex.SipServer.UACore.m_SubscribeDialogs");
				try
				{
					if (m_SubscribeDialogs.ContainsKey(app.Key))
					{
						Monitoring.Log(string.Format(@"Subscribe dialog {0} already in  collection while handling CreateSubscribeDialog", app.Key), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
					}
					else
					{
						m_SubscribeDialogs.Add(app.Key, app);
					}
				}
				finally
				{
					Unlock(m_SubscribeDialogs, "29036017-3BCB-4497-95C2-B0E98DB9C97F");
				}
			}

			if (app != null)
			{
				// clientTransaction still refers to the transaction that matched, because the loop
				// broke right after creating app.
				app.ProcessNotification(clientTransaction.InitialRequest, notifyRequest) ;
			}

			return app;
		}

		/// <summary>
		/// Lookup by the subscribe dialog id built from a request and response pair; null when no
		/// id can be built.
		/// </summary>
		public SipSubscribeDialog GetSubscribeDialog(SipRequest subscribeRequest, SipResponse subscribeResponse)
		{
			Lock(m_SubscribeDialogs, "8CE9F063-184C-4BE2-81CA-89DBF5D3494C", "ZalriRex.SipServer.UACore.m_SubscribeDialogs");
			try
			{
				string key = SipSubscribeDialog.GetDialogId(subscribeRequest, subscribeResponse);
				if (key == null)
					return null;
				SipSubscribeDialog dialog;
				m_SubscribeDialogs.TryGetValue(key, out dialog);
				return dialog;
			}
			finally
			{
				Unlock(m_SubscribeDialogs, "8CE9F063-184C-4BE2-81CA-89DBF5D3494C");
			}
		}

		/// <summary>
		/// Lookup by the id built from an in-dialog request such as NOTIFY.
		/// </summary>
		public SipSubscribeDialog GetSubscribeDialog(SipRequest notifyRequest)
		{
			Lock(m_SubscribeDialogs, "FE66AD1F-90D8-48B6-B49C-B35765FE9D94", "ZalriRex.SipServer.UACore.m_SubscribeDialogs");
			try
			{
				string key = SipSubscribeDialog.GetDialogId(notifyRequest);
				if (key == null)
					return null;
				SipSubscribeDialog dialog;
				m_SubscribeDialogs.TryGetValue(key, out dialog);
				return dialog;
			}
			finally
			{
				Unlock(m_SubscribeDialogs, "FE66AD1F-90D8-48B6-B49C-B35765FE9D94");
			}
		}

		/// <summary>
		/// Removes the subscribe dialog by key; a missing key is only logged.
		/// </summary>
		public void SubscribeDialogTerminated(SipSubscribeDialog dialog)
		{
			Lock(m_SubscribeDialogs, "6CF2FBA9-11B2-461C-8954-88C9046A38BC", "ZalriRex.SipServer.UACore.m_SubscribeDialogs");
			try
			{
				if (m_SubscribeDialogs.ContainsKey(dialog.Key))
				{
					m_SubscribeDialogs.Remove(dialog.Key);
				}
				else
				{
					Monitoring.Log(string.Format(@"Could not find subscribe dialog {0} in  collection while handling DialogTerminated", dialog.Key), ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Warning);
				}
			}
			finally
			{
				Unlock(m_SubscribeDialogs, "6CF2FBA9-11B2-461C-8954-88C9046A38BC");
			}
		}

		/// <summary>
		/// Subscription lifecycle and notification events always go to the controller returned for
		/// a null conversation.
		/// </summary>
		public void SubscriptionAdded(Subscription sub)
		{
			m_ControllerMaster.GetController(null).EvtSubscriptionInitiated(sub);
		}

		public void SubscriptionTerminated(Subscription sub)
		{
			m_ControllerMaster.GetController(null).EvtSubscriptionTerminated(sub);
		}

		/// <summary>
		/// For refer subscriptions, a Refer-To that is not a SIP URI ends the subscription and
		/// returns before the controller is notified. Otherwise a successful state completes the
		/// transfer on the call bound to the subscription's dialog, and a failed or denied state
		/// fails it.
		/// </summary>
		public void NotificationReceived(Subscription sub)
		{
			if (sub.EventPackageHandler is ReferEventHandler)
			{
				ReferEventHandler refer = sub.EventPackageHandler as ReferEventHandler;
				// if Refer-To is not a SIP URI we need to terminate the subscription
				if (!refer.IsReferingToSip)
				{
					sub.Terminate();
					return;
				}
				SipCall call = GetSipCall(sub);
				if (call != null && call.Conversation != null)
				{
					if (refer.StateSuccessful)
					{
						TransferSucceeded(call);
					}
					else if (refer.StateFailed || refer.StateDenied)
					{
						TransferFailed(call);
					}
				}
			}
			m_ControllerMaster.GetController(null).EvtNotificationReceived(sub);
		}

		/// <summary>
		/// Completes a transfer for the call's conversation, all under the m_Transfers lock: clears
		/// any party in the hold-server role, notifies success on the refer subscription and ends
		/// it, removes the transfer entries, and raises the success event. Blind-transfer call
		/// roles return right after the hold-server clearing, leaving the entries in place.
		/// </summary>
		public void TransferSucceeded(SipCall call)
		{
			Subscription sub = null;
			Lock(m_Transfers, "845E1B63-6CC1-4277-A0B6-6C624689C56F", "ZalriRex.SipServer.UACore.m_Transfers");
			try
			{
				if (m_Transfers.TryGetValue(call.Conversation.Id, out sub))
				{
					Monitoring.Log(string.Format(@"In transfer succeeded from call {0} with state {1}, partystate {2} and role {3}", call.ID, call.State, call.PartyState, call.Type), "TortaVik", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Info);

					ICtiParty inActiveTransferer = null;
					foreach (ICtiParty party in call.Conversation.AllParties)
					{
						if (party.IsRoleHoldServer)
							inActiveTransferer = party;
					}

					if (inActiveTransferer != null)
						call.Conversation.Clear(inActiveTransferer, 409);

					if ((call.Type & PartyRole.BlindTransferTarget) == PartyRole.BlindTransferTarget || (call.Type & PartyRole.BlindTransferOriginal) == PartyRole.BlindTransferOriginal)
						return;

					if (sub != null)
					{
						(sub.EventPackageHandler as ReferEventHandler).StateSuccessful = true;
						sub.Notify();
						sub.Terminate();
					}
					// Both muting entries are removed: the one keyed by this conversation and the
					// one whose value is this conversation.
					m_Transfers.Remove(call.Conversation.Id);
					m_MutingTransfers.Remove(call.Conversation.Id);
					int index = m_MutingTransfers.IndexOfValue(call.Conversation.Id);
					if (index >= 0)
					{
						m_MutingTransfers.RemoveAt(index);
					}

					// Raise EvtTransferSucceeded on new conversation
					call.Conversation.EvtTransferSucceeded();
				}
			}
			finally
			{
				Unlock(m_Transfers, "845E1B63-6CC1-4277-A0B6-6C624689C56F");
			}
		}

		/// <summary>
		/// Failure counterpart of TransferSucceeded: marks the refer subscription failed, notifies
		/// and ends it, removes the entries on both sides, and raises the failure event. Nothing
		/// happens when no transfer is recorded for the conversation.
		/// </summary>
		public void TransferFailed(SipCall call)
		{
			Subscription sub = null;
			SipConversation conversation = call.Conversation;
			string key = conversation.Id;
			Lock(m_Transfers, "13AA5D3F-95F6-4AF0-8391-4C70B60576AA", "ZalriRex.SipServer.UACore.m_Transfers");
			try
			{
				if (m_Transfers.TryGetValue(key, out sub))
				{
					if (sub != null)
					{
						(sub.EventPackageHandler as ReferEventHandler).StateFailed = true;
						sub.Notify();
						sub.Terminate();
					}
					m_Transfers.Remove(key);
					m_MutingTransfers.Remove(key);
					int index = m_MutingTransfers.IndexOfValue(key);
					if (index >= 0)
					{
						m_MutingTransfers.RemoveAt(index);
					}
					call.Conversation.EvtTransferFailed();
				}
			}
			finally
			{
				Unlock(m_Transfers, "13AA5D3F-95F6-4AF0-8391-4C70B60576AA");
			}
		}

		/// <summary>
		/// Records a transfer with no subscription yet; an existing entry is left untouched.
		/// </summary>
		public void AddTransferAssociation(string conversationId)
		{
			Lock(m_Transfers, "16DAA30A-535D-4293-B981-A2D43C373E05", "ZalriRex.SipServer.UACore.m_Transfers");
			try
			{
				if (!m_Transfers.ContainsKey(conversationId))
					m_Transfers.Add(conversationId, null);
			}
			finally
			{
				Unlock(m_Transfers, "16DAA30A-535D-4293-B981-A2D43C373E05");
			}
		}

		/// <summary>
		/// Records that a transfer from one conversation ends in another, with a placeholder for
		/// the target's subscription. SortedList.Add throws if either key is already present.
		/// </summary>
		public void AddTransferAssociation(string fromConversationId, string toConversationId)
		{
			Lock(m_Transfers, "A347C38F-6AF3-4356-B757-466113B3542F", "ZalriRex.SipServer.UACore.m_Transfers");
			try
			{
				m_MutingTransfers.Add(fromConversationId, toConversationId);
				m_Transfers.Add(toConversationId, null);
			}
			finally
			{
				Unlock(m_Transfers, "A347C38F-6AF3-4356-B757-466113B3542F");
			}
		}

		/// <summary>
		/// Attaches a refer subscription. A known conversation gets it directly, but a null
		/// subscription does not overwrite. A conversation that is a key in m_MutingTransfers has
		/// the subscription stored under the id it maps to, and that mapping is dropped. Any other
		/// conversation is a bad REFER, and its subscription is failed and ended.
		/// </summary>
		public void AddTransferAssociation(string conversationId, Subscription subscription)
		{
			bool badRefer = false;
			Lock(m_Transfers, "5EF0FA81-D6F6-4888-A7A3-9BFAEAF4B27E", "ZalriRex.SipServer.UACore.m_Transfers");
			try
			{
				if (m_Transfers.ContainsKey(conversationId))
				{
					if (subscription != null)
						m_Transfers[conversationId] = subscription;
				}
				else
				{
					string fromConversationId;
					m_MutingTransfers.TryGetValue(conversationId, out fromConversationId);
					if (!string.IsNullOrEmpty(fromConversationId))
					{
						m_Transfers[fromConversationId] = subscription;
						m_MutingTransfers.Remove(conversationId);
					}
					else
					{
						badRefer = true;
						(subscription.EventPackageHandler as ReferEventHandler).StateFailed = true;
						subscription.Terminate();
					}
				}
				// With UseSimpleRefer, a valid REFER is reported successful and ended at once
				// instead of waiting for the transfer outcome.
				if (!badRefer && m_Settings.UseSimpleRefer)
				{
					(subscription.EventPackageHandler as ReferEventHandler).StateSuccessful = true;
					subscription.Terminate();						
				}
			}
			finally
			{
				Unlock(m_Transfers, "5EF0FA81-D6F6-4888-A7A3-9BFAEAF4B27E");
			}
		}

		/// <summary>
		/// With no registration address, only the next check time moves RegistrationFrequency
		/// seconds ahead. Otherwise a REGISTER is sent, and the next attempt is provisionally set
		/// 64*T1 ms ahead (32 s for T1 500) until the REGISTER result reschedules it.
		/// </summary>
		private void CheckRegistration()
		{
			string domain = m_Settings.RegistrationAddress;
			if (string.IsNullOrEmpty(domain))
			{
				m_AskRegistration = DateTime.Now.AddSeconds(m_Settings.RegistrationFrequency);
			}
			else
			{
				SipRequest request = SipRegistrar.GetRegistrationRequest(new SipURI(domain), m_Settings, this);
				m_AskRegistration = DateTime.Now.AddMilliseconds(64*m_Settings.T1);
				Process(request);
			}
		}

		/// <summary>
		/// Picks the channel for sending. A null destination takes the first channel with the
		/// requested transport. A device with a stored channel of that transport uses that channel.
		/// Otherwise the channel whose public address is closest to the destination's IP by
		/// IpDistance is chosen. The result is null when no channel has the transport.
		/// </summary>
		public ChannelSettings GetBestChannel(SipURI destination, bool udp)
		{
			if (destination == null)
				for (int i = 0; i < m_Settings.Channels.Length; i++)
				{
					if (m_Settings.Channels[i].Udp == udp)
					{
						return m_Settings.Channels[i];
					}
				}

			if (destination == null)
			{
				Monitoring.Log(@"Could not find a channel for sip!", @"SipServer");
				return null;
			}

			Device target = Devices.GetDeviceById(destination.CanonicalForm);
			if (target != null && target.ChannelId != null)
			{
				ChannelSettings cs = m_Settings.GetChannel(target.ChannelId);
				if (cs.Udp == udp)
				{
					return cs;
				}
			}
			ChannelSettings channel = null;
			IPAddress address = IPAddress.None;
			// The host is used directly when it is an IP literal, otherwise as its first DNS
			// address; failures leave IPAddress.None and the distance is still compared.
			try
			{
				if (!IPAddress.TryParse(destination.Host, out address))
					address = Dns.GetHostAddresses(destination.Host)[0];
			}
			catch
			{ }

			for (int i = 0; i < m_Settings.Channels.Length; i++)
			{
				if (m_Settings.Channels[i].Udp == udp)
				{
					// A strictly smaller distance is required to switch, so among equally close
					// channels the earliest one in Channels wins.
					if (channel == null || address != null && SipServerSettings.IpDistance(channel.PublicAddress, address) > SipServerSettings.IpDistance(m_Settings.Channels[i].PublicAddress, address))
					{
						channel = m_Settings.Channels[i];
					}
				}
			}
			return channel;
		}

		/// <summary>
		/// Builds the HTML trace page chosen by substring tests on query, checked in this order:
		/// client transactions, server transactions, devices, otherwise the main page. Lists are
		/// copied under their locks and rendered afterwards, with values HTML-encoded.
		/// </summary>
		public string TraceInfo(string query)
		{
			StringBuilder result = new StringBuilder(512);
			result.AppendFormat("<H1>Sip server trace information generated at {0}\n\n</H1>", DateTime.Now);
			System.Reflection.Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
			List<string> assembliesInfo = new List<string>();
			foreach (System.Reflection.Assembly assembly in assemblies)
			{
				object[] attributes = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false);
				if (attributes.Length > 0)
				{
					System.Reflection.AssemblyCompanyAttribute company = attributes[0] as System.Reflection.AssemblyCompanyAttribute;
					if (company != null)
					{
						if (company.Company.StartsWith("Belnolia", StringComparison.OrdinalIgnoreCase) ||
							company.Company.StartsWith("Ralvavik", StringComparison.OrdinalIgnoreCase))
						{
							FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(assembly.Location);
							if (versionInfo != null && versionInfo.FileVersion != null)
								assembliesInfo.Add(assembly.GetName().Name + " " + versionInfo.FileVersion);
							else
								assembliesInfo.Add(assembly.GetName().Name);
						}
					}
				}
			}
			assembliesInfo.Sort();

			result.Append("<TABLE>");
			foreach (string s in assembliesInfo)
			{
				result.AppendFormat("<TR><TD>{0}</TD></TR>", s);
			}
			// Unlike the other reports, the assembly fingerprint is written as Base64.
			result.AppendFormat("<TR><TD>{0}</TD></TR>", Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.Default.GetBytes(string.Join(",", assembliesInfo.ToArray())))));
			result.Append("</TABLE>");

			if (query.Contains("ClientTransactions"))
			{
				result.AppendLine(@"<H2>Active client transactions</H2>");
				result.Append(@"<TABLE>");
				List<SipClientTransaction> clientTransactions = null;
				Lock(m_ClientTransactions, "7446B2AE-C8D8-4E00-97BE-06EC7E3D7637", "ZalriRex.SipServer.UACore.m_ClientTransactions");
				try
				{
					clientTransactions = new List<SipClientTransaction>(m_ClientTransactions.Values);
				}
				finally
				{
					Unlock(m_ClientTransactions, "7446B2AE-C8D8-4E00-97BE-06EC7E3D7637");
				}

				result.Append(@"<TR><TH>Date</TH><TH>Id</TH><TH>Initial</TH><TH>State</TH><TH>LastReceived</TH><TH>Valid</TH></TR>");
				for (int i = 0; i < clientTransactions.Count; i++)
				{
					result.AppendFormat(@"<TR><TD>{0}</TD><TD>{1}</TD><TD>{2}</TD><TD>{3}</TD><TD>{4}</TD><TD>{5}</TD></TR>", clientTransactions[i].CreationTime, HttpUtility.HtmlEncode(clientTransactions[i].m_Id), HttpUtility.HtmlEncode(clientTransactions[i].InitialRequest.RequestLine), HttpUtility.HtmlEncode(clientTransactions[i].StateDescription), HttpUtility.HtmlEncode(clientTransactions[i].LastReceived != null ? clientTransactions[i].LastReceived.Status.ToString() : string.Empty), clientTransactions[i].Valid);
				}
				result.Append(@"</TABLE>");
				result.AppendLine("<A href=\"?ServerTransactions\">Server transactions</A>");
				result.AppendLine("<A href=\"?\">Main page</A>");
				return result.ToString();
			}
			else if (query.Contains("ServerTransactions"))
			{
				result.AppendLine(@"<H2>Active server transactions</H2>");
				result.Append(@"<TABLE>");
				List<SipServerTransaction> serverTransactions = null;
				Lock(m_ServerTransactions, "DA65DC72-1389-4BEC-BE3F-59D2975E34D5", "ZalriRex.SipServer.UACore.m_ServerTransactions");
				try
				{
					serverTransactions = new List<SipServerTransaction>(m_ServerTransactions.Values);
				}
				finally
				{
					Unlock(m_ServerTransactions, "DA65DC72-1389-4BEC-BE3F-59D2975E34D5");
				}

				result.Append(@"<TR><TH>Date</TH><TH>Id</TH><TH>Initial</TH><TH>State</TH><TH>Valid</TH></TR>");
				for (int i = 0; i < serverTransactions.Count; i++)
				{
					result.AppendFormat(@"<TR><TD>{0}</TD><TD>{1}</TD><TD>{2}</TD><TD>{3}</TD><TD>{4}</TD></TR>", serverTransactions[i].CreationTime, HttpUtility.HtmlEncode(serverTransactions[i].m_Id), HttpUtility.HtmlEncode(serverTransactions[i].InitialRequest.RequestLine), HttpUtility.HtmlEncode(serverTransactions[i].StateDescription), serverTransactions[i].Valid);
				}

				result.Append(@"</TABLE>");
				result.AppendLine("<A href=\"?ClientTransactions\">Client transactions</A>");
				result.AppendLine("<A href=\"?\">Main page</A>");
				return result.ToString();
			}
			else if (query.Contains("Devices"))
			{
				result.AppendLine(@"<H2>Devices</H2>");
				result.Append(m_Devices.TraceInfo);
				result.AppendLine("<A href=\"?\">Main page</A>");
				return result.ToString();
			}
			else
			{
				result.AppendLine(@"<H2>Active transactions</H2>");
				result.Append(@"<TABLE>");
				result.AppendFormat(@"<TR><TD>Client transactions</TD><TD><A href=""?ClientTransactions"">{0}</A></TD></TR>", m_ClientTransactions.Count);
				result.AppendFormat(@"<TR><TD>Server transactions</TD><TD><A href=""?ServerTransactions"">{0}</A></TD></TR>", m_ServerTransactions.Count);
				result.Append(@"</TABLE>");

				result.AppendLine(@"<BR/><A href=""?Devices"">Devices information</A>");

				result.AppendLine(@"<H2>Registrar information</H2>");
				result.Append(m_Registrar.TraceInfo);
				result.Append(m_Transport.TraceInfo);

				result.AppendLine(@"<H2>Lines in use</H2>");
				result.Append(m_Devices.LinesUsageTraceInfo);

				result.AppendLine(@"<H2>Current conversations</H2>");
				List<SipConversation> conversations = null;
				LockRead(m_ConversationsSyncObject, "9DF88D37-4D66-4701-8B34-0B08D312B692", "ZalriRex.SipServer.UACore.m_Conversations");
				try
				{
					conversations = new List<SipConversation>(m_Conversations);
				}
				finally
				{
					UnlockRead(m_ConversationsSyncObject, "9DF88D37-4D66-4701-8B34-0B08D312B692");
				}

				result.Append(@"<TABLE>");
				result.Append(@"<TR><TH>Date</TH><TH>ConversationId</TH><TH>Device</TH><TH>ANI</TH><TH>DNIS</TH><TH>Address</TH><TH>Location</TH><TH>Role</TH><TH>State</TH><TH>MonId</TH></TR>");
				try
				{
					for (int i = 0; i < conversations.Count; i++)
					{
						List<ICtiParty> parties = new List<ICtiParty>(conversations[i].Parties);
						// Conversation ids are URL-encoded for the link and HTML-encoded for
						// display, so ids with special characters stay intact.
						result.AppendFormat("<TR><TD>{0} {1}</TD><TD colspan=9> <A href='?action=getConversation&id={2}'>{3}</A></TD></TR>", i, conversations[i].CreationTime, HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(conversations[i].Id)), HttpUtility.HtmlEncode(conversations[i].Id));
						for (int j = 0; j < parties.Count; j++)
						{
							result.AppendFormat("<TR><TD></TD><TD></TD><TD>{0}</TD><TD>{1}</TD><TD>{2}</TD><TD>{3}</TD><TD>{4}</TD><TD>{5}</TD><TD>{6}</TD><TD>{7}</TD></TR>",
								HttpUtility.HtmlEncode(parties[j].DeviceDescription), HttpUtility.HtmlEncode(parties[j].ANI), HttpUtility.HtmlEncode(parties[j].DNIS), HttpUtility.HtmlEncode(parties[j].Address), HttpUtility.HtmlEncode(parties[j].Location), HttpUtility.HtmlEncode(parties[j].Role), HttpUtility.HtmlEncode(parties[j].State), HttpUtility.HtmlEncode(parties[j].MonitorId));
						}
					}
				}
				catch (Exception x)
				{
					result.AppendLine(HttpUtility.HtmlEncode(x.ToString()));
				}

				result.Append(@"</TABLE>");
				result.Append(m_ControllerMaster.GetController(null).TraceInfo);

				return result.ToString();
			}
		}

		/// <summary>
		/// True only when the string parses as a SIP URI that reports itself valid; parse errors
		/// give false.
		/// </summary>
		public bool IsDestinationValid(string destination)
		{
			try
			{
				SipURI uri = new SipURI(destination);
				if (uri != null && uri.IsValid)
					return true;
			}
			catch
			{ }
			return false;
		}

		/// <summary>
		/// Removes the conversation's calls one at a time, for at most 10 attempts, and then
		/// removes the conversation from the core even if some parties remain.
		/// </summary>
		public void KillConversation(string id)
		{
			SipConversation conversation = GetConversation(id) as SipConversation;
			if (conversation != null)
			{
				int attempts = 0;
				while (conversation.Parties.Length != 0 && attempts < 10)
				{
					attempts++;
					conversation.RemoveCall(conversation.GetSipCall(conversation.Parties[0]));
				}
				RemoveConversation(conversation);
			}
		}

		public string GetCanonicalSipUri(string strUri)
		{
			return InternalGetCanonicalSipUri(strUri);
		}

		/// <summary>
		/// Returns the canonical form of a valid SIP URI and the input unchanged when it is not
		/// valid or cannot be parsed.
		/// </summary>
		internal static string InternalGetCanonicalSipUri(string strUri)
		{
			try
			{
				SipURI uri = new SipURI(strUri);
				if (uri != null && uri.IsValid)
					return uri.CanonicalForm;
			}
			catch
			{ }
			return strUri;
		}

		/// <summary>
		/// Publishes conversation properties for a contact only when a dispatcher client exists and
		/// a contact id is given.
		/// </summary>
		public void PublishContactPropertiesOnDispatcher(string contactId, System.Collections.Specialized.NameValueCollection convProperties)
		{
			if (contactId != null && m_DispatcherClient != null)
				m_DispatcherClient.SetItemData(DispatcherItemTypes.Contact, contactId, Belnolia.DispatcherWellKnown.Contact.Data.Properties, convProperties);
		}
	}
}
