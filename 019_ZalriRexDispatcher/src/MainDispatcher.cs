/*
 * Keeps an in-process table of typed items, each with key/value data, a lock count and a deleted
 * flag, and delivers add, remove, change-data, trigger, execute and assembly-load events about
 * them to registered sink delegates. Public methods change the table under a reader/writer lock,
 * then queue a NotificationInfo on a SequentialHandler pool whose handler, NotifySinks, writes to
 * the optional repository, calls the item's owner sink and then every registered sink whose
 * filters match. A background thread visits one item per pass, drops items that report OutOfTime,
 * announces removals not yet announced and reports sink calls that block. ExecuteItem blocks on a
 * pooled ManualResetEvent until the pool finishes its notification and returns the sink's reply.
 * The DEBUG and TRACE defines keep this file's Debug.WriteLine and Trace.WriteLine calls compiled
 * in, whatever the build configuration.
 */
#define DEBUG
#define TRACE

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using ZalriRex.Dispatcher;
using ZalriRex.Dispatcher.Diagnostics;
using ZalriRex.Tools.Diagnostics;
using ZalriRex.Tools.Threading;
using ZalriRex.Tools.Collections;

namespace ZalriRex.Dispatcher
{
    /// <summary>
    /// Item removal is two-phase: RemoveItem only marks an item deleted, and the entry leaves the
    /// table when the timeout thread finds it OutOfTime. Every constructor starts the notification
    /// pool and the timeout thread, so they run as soon as construction returns.
    /// </summary>
    public class MainDispatcher : IDispatcher, IMasterDispatcher
    {
        /// <summary>
        /// Shared by every dispatcher instance and null until assigned. Each direct use in this
        /// class checks for null first, so the dispatcher works without any counters.
        /// </summary>
        public static PerformanceCounter NotificationsPerSec = null;
        public static PerformanceCounter RepositoryAccessPerSec = null;
        public static PerformanceCounter NotificationThreads = null;
        public static PerformanceCounter NotificationQueue = null;
        public static PerformanceCounter RequestsPerSec = null;

        /// <summary>
        /// Per-type item counters. ItemsCounter's static constructor copies these references once,
        /// on first use of ItemsCounter, so a counter assigned after that point is never updated by
        /// it.
        /// </summary>
        public static PerformanceCounter ServiceItems = null;
        public static PerformanceCounter ContactItems = null;
        public static PerformanceCounter AgentItems = null;
        public static PerformanceCounter DataItems = null;
        public static PerformanceCounter SupervisionItems = null;

        /// <summary>
        /// ObjectPool access is serialised by locking the pool itself. The pool was registered with
        /// the constructor argument false, so a newly created handle starts unsignalled. The 'as'
        /// cast yields null for any object that is not a ManualResetEvent.
        /// </summary>
        public static ManualResetEvent GetWaitHandleFromPool()
        {
            lock (m_WaitHandlesPool)
                return m_WaitHandlesPool.GetObject(typeof(ManualResetEvent)) as ManualResetEvent;
        }

        /// <summary>
        /// A null handle is ignored, so callers can release in a finally block without checking
        /// first.
        /// </summary>
        public static void ReleaseToPool(ManualResetEvent waitHandle)
        {
            if (waitHandle != null)
                lock (m_WaitHandlesPool)
                    m_WaitHandlesPool.ReleaseObject(waitHandle);
        }

        /// <summary>
        /// Batch that does no batching: every call is forwarded straight to the dispatcher and
        /// takes effect right away. Execute only drops the dispatcher reference and reports
        /// success.
        /// </summary>
        protected class DummyBatch : IDispatcherBatch
        {
            private IDispatcher m_Dispatcher;

            public DummyBatch (IDispatcher dispatcher)
            {
                m_Dispatcher = dispatcher;
            }

            /// <summary>
            /// Passes a null owner sink id, so items added through a batch never get an owner sink
            /// and NotifySinks skips the owner-first call for them.
            /// </summary>
            public void AddItem(DispatcherItemTypes item, string itemId)
            {
                m_Dispatcher.AddItem(item, itemId, null);
            }

            public void RemoveItem(DispatcherItemTypes item, string itemId)
            {
                m_Dispatcher.RemoveItem(item, itemId);
            }

            public void LockItem(DispatcherItemTypes item, string itemId)
            {
                m_Dispatcher.LockItem(item, itemId);
            }

            public void UnlockItem(DispatcherItemTypes item, string itemId)
            {
                m_Dispatcher.UnlockItem(item, itemId);
            }

            public void SetItemData(DispatcherItemTypes item, string itemId, string key, object value)
            {
                m_Dispatcher.SetItemData(item, itemId, key, value);
            }

            public void SetItemData(DispatcherItemTypes item, string itemId, string[] key, object[] value)
            {
                m_Dispatcher.SetItemData(item, itemId, key, value);
            }

            public void TriggerItem(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
            {
                m_Dispatcher.TriggerItem(item, itemId, triggerId, parameters);
            }

            /// <summary>
            /// Always throws NotSupportedException. A caller that needs a reply must call
            /// ExecuteItem on the dispatcher itself.
            /// </summary>
            public object ExecuteItem(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
            {
                throw new NotSupportedException("Cannot execute from batch");
            }

            /// <summary>
            /// Nothing is left to flush because each operation was already applied when it was
            /// called. Clearing the reference ends the batch's link to the dispatcher.
            /// </summary>
            public bool Execute()
            {
                m_Dispatcher = null;
                return true;
            }
        }

        /// <summary>
        /// Maps each item type to its performance counter through an array indexed by the enum's
        /// numeric value. Every counter operation swallows exceptions, so a faulty counter never
        /// interrupts item handling.
        /// </summary>
        static private class ItemsCounter
        {
            static private PerformanceCounter[] MapPerf;

            static ItemsCounter()
            {
                // Sized so that Supervision, the highest type mapped here, is a valid index. Slots
                // for types with no counter stay null and are skipped.
                MapPerf = new PerformanceCounter[
                (int) DispatcherItemTypes.Supervision+1];

                MapPerf[(int) DispatcherItemTypes.Service] = ServiceItems;
                MapPerf[(int) DispatcherItemTypes.Contact] = ContactItems;
                MapPerf[(int) DispatcherItemTypes.Agent] = AgentItems;
                MapPerf[(int) DispatcherItemTypes.Data] = DataItems;
                MapPerf[(int) DispatcherItemTypes.Supervision] = SupervisionItems;
            }

            static public void Increment(DispatcherItemTypes itemType)
            {
                // The mask clears any bits outside All, so an item type carrying an extra flag
                // updates the same counter as its plain type.
                PerformanceCounter perf = MapPerf[(int) (itemType & DispatcherItemTypes.All)];

                if (perf != null)
                {
                    try
                    {
                        perf.Increment();
                    }
                    catch
                    {
                    }
                }
            }

            static public void Decrement(DispatcherItemTypes itemType)
            {
                PerformanceCounter perf = MapPerf[(int) (itemType & DispatcherItemTypes.All)];

                if (perf != null)
                {
                    try
                    {
                        perf.Decrement();
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Returns the counter's raw value, or -1 when the type has no counter or the read
            /// throws. The item methods pass this value as the event id of their trace events.
            /// </summary>
            static public int Get(DispatcherItemTypes itemType)
            {
                PerformanceCounter perf = MapPerf[(int) (itemType & DispatcherItemTypes.All)];

                if (perf != null)
                {
                    try
                    {
                        return (int) perf.RawValue;
                    }
                    catch
                    {
                    }
                }

                return -1;
            }
        }

        /// <summary>
        /// A shared, growing set of slots, one per sink call in progress, recording the thread, the
        /// start time, the notification and the sink. Get claims a slot before a call, Release
        /// frees it and logs calls longer than 100 ms, and Check, run from the timeout thread,
        /// reports calls still running after 30 s.
        /// </summary>
        private class NotifySinksTimeoutState
        {
            /// <summary>
            /// Static, so all dispatcher instances share the slots. Slots are reused after release
            /// and never removed from the list.
            /// </summary>
            static List<NotifySinksTimeoutState> m_States = new List<NotifySinksTimeoutState>();

            /// <summary>
            /// 0 means free and 1 means claimed. It is an int so Interlocked.Exchange can claim and
            /// free it atomically.
            /// </summary>
            private int InUse = 0;
            private long StartTicks = 0;
            private int ThreadId = 0;

            private NotificationInfo Info = null;
            private EventSink Sink = null;
            /// <summary>
            /// Set once a slow or blocking report has been written for the current call, so Check
            /// reports each call at most once. Get resets it for the next call.
            /// </summary>
            private bool Traced = false;

            public static NotifySinksTimeoutState Get(NotificationInfo info, EventSink sink)
            {
                NotifySinksTimeoutState result = null;

                for (int i = 0; i < m_States.Count; i++)
                {
                    // Exchange writes 1 and returns the old value, so of several threads racing
                    // for the same free slot only the one that reads 0 owns it.
                    if (Interlocked.Exchange(ref m_States[i].InUse, 1) == 0)
                    {
                        result = m_States[i];
                        break;
                    }
                }

                if (result == null)
                {
                    // Above 1000 slots no new one is created and null is returned. Callers still
                    // pass that null to Release, which ignores it, so the sink call runs without
                    // being timed.
                    if (m_States.Count > 1000)
                    {
                        System.Diagnostics.Trace.WriteLine("Dispatcher notify state info too high");
                    }
                    else
                    {
                        lock (m_States)
                        {
                            // The new slot is marked in use before it joins the list, so a thread
                            // scanning the list cannot claim it before this thread fills it in.
                            result = new NotifySinksTimeoutState()
                            {
                                InUse = 1
                            };
                            m_States.Add(result);
                        }
                    }
                }

                if (result != null)
                {
                    // The fields are filled only after the slot is owned. Resetting Traced makes
                    // the call visible to Check again.
                    result.ThreadId = Thread.CurrentThread.ManagedThreadId;
                    result.StartTicks = DateTime.UtcNow.Ticks;
                    result.Info = info;
                    result.Sink = sink;
                    result.Traced = false;
                }

                return result;
            }

            public static void Release (NotifySinksTimeoutState state)
            {
                if (state != null)
                {
                    // Timing is logged only when a notification was recorded. Otherwise only the
                    // slot is freed.
                    if (state.Info != null)
                    {
                        long now = DateTime.UtcNow.Ticks;
                        // Ticks are 100 ns, so TicksPerMillisecond is 10,000. For example,
                        // 1,500,000 elapsed ticks give 150 ms, which is over 100 and writes one
                        // "Sink handling too long" line naming the item, event, data key and the
                        // sink's declaring type and method.
                        long ms = (now - state.StartTicks) / TimeSpan.TicksPerMillisecond;

                        if (ms > 100)
                            System.Diagnostics.Debug.WriteLine(string.Format("{4}ms on {0} {1} for {2} {3} at {5}.{6} ", state.Info.Info.Item, state.Info.Info.ItemId, state.Info.EventInfo.EventType, state.Info.DataKey == null ? string.Empty : state.Info.DataKey, ms, state.Sink.Sink.Method.DeclaringType.Name, state.Sink.Sink.Method.Name), "Sink handling too long");
                    }

                    // Traced is set before InUse is cleared, so Check skips a slot that is being
                    // released rather than reporting it as blocking.
                    state.Traced = true;
                    Interlocked.Exchange(ref state.InUse, 0);
                }
            }

            /// <summary>
            /// Scans every slot without the list lock. A slot counts as blocking when it is in use,
            /// not yet reported and older than 30,000 ms.
            /// </summary>
            public static void Check ()
            {
                long now = DateTime.UtcNow.Ticks;

                for (int i = 0; i < m_States.Count; i++)
                {
                    if (m_States [i].InUse == 1 && !m_States[i].Traced)
                    {
                        // For example, a sink that started 45 seconds ago gives 45,000 ms. That is
                        // over 30,000, so one line is written and Traced stops any repeat for that
                        // call.
                        long ms = (now - m_States[i].StartTicks) / TimeSpan.TicksPerMillisecond;

                        if (ms > 30000)
                        {
                            // The message gets as much detail as the slot holds: the full
                            // notification and sink, only the sink, or only the elapsed time.
                            if (m_States[i].Info != null && m_States[i].Sink != null)
                                System.Diagnostics.Debug.WriteLine(string.Format("{4}ms on {0} {1} for {2} {3} at {5}.{6} ", m_States[i].Info.Info.Item, m_States[i].Info.Info.ItemId, m_States[i].Info.EventInfo.EventType, m_States[i].Info.DataKey == null ? string.Empty : m_States[i].Info.DataKey, ms, m_States[i].Sink.Sink.Method.DeclaringType.Name, m_States[i].Sink.Sink.Method.Name), "Sink handling is blocking");
                            else if (m_States[i].Sink != null)
                                System.Diagnostics.Debug.WriteLine(string.Format("{0}ms on sink at {1}.{2} ", ms, m_States[i].Sink.Sink.Method.DeclaringType.Name, m_States[i].Sink.Sink.Method.Name), "Sink handling is blocking");
                            else
                                System.Diagnostics.Debug.WriteLine(string.Format("{0}ms on sink", ms), "Sink handling is blocking");
                            m_States[i].Traced = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts AddMeasure calls per second, grouped by item type, event type and key. At each
        /// new second the live counter set is swapped for a fresh one and the old set is appended
        /// to a history of at most 300 seconds, which Dump writes out as CSV.
        /// </summary>
        public class NotifySinksMeasure
        {
            /// <summary>
            /// One entry per archived second: the archive time and the counter set for that second.
            /// </summary>
            static List<Tuple<DateTime, ConcurrentDictionary<string, ConcurrentDictionary<string, long>>>> m_AccessHistory;
            static ConcurrentDictionary<string, ConcurrentDictionary<string, long>> m_AccessCounters;
            /// <summary>
            /// Whole seconds (ticks / 10,000,000) of the last rotation. It is updated with
            /// Interlocked so that only one caller rotates per second.
            /// </summary>
            static long m_LastHistoryTime = 0;

            static NotifySinksMeasure()
            {
                m_AccessHistory = new List<Tuple<DateTime, ConcurrentDictionary<string, ConcurrentDictionary<string, long>>>>(600);
                m_AccessCounters = NewCounters();
            }

            /// <summary>
            /// Pre-creates an inner dictionary for every item-name and event-name pair from
            /// Enum.GetNames, because AddMeasure uses the indexer and relies on its pair already
            /// existing.
            /// </summary>
            static ConcurrentDictionary<string, ConcurrentDictionary<string, long>> NewCounters()
            {
                ConcurrentDictionary<string, ConcurrentDictionary<string, long>> ret = new ConcurrentDictionary<string, ConcurrentDictionary<string, long>>(10, 100);

                foreach (string item in Enum.GetNames(typeof(DispatcherItemTypes)))
                {
                    foreach (string evt in Enum.GetNames(typeof(DispatcherEventTypes)))
                    {
                        ret.TryAdd(CounterName(item, evt), new ConcurrentDictionary<string, long>(10, 10000));
                    }
                }

                return ret;
            }

            /// <summary>
            /// Builds keys such as "Agent-ChangeData" from the enum names, matching the keys
            /// NewCounters created.
            /// </summary>
            static string CounterName (DispatcherItemTypes itemType, DispatcherEventTypes eventType)
            {
                return itemType.ToString() + "-" + eventType.ToString();
            }

            static string CounterName(string itemType, string eventType)
            {
                return itemType + "-" + eventType;
            }

            /// <summary>
            /// Splits only at the first '-' (count 2), so a dash later in the name stays in the
            /// event part. A name with no dash gives an empty event type.
            /// </summary>
            static Tuple<string, string> SplitCounterName(string counterName)
            {
                string[] sp = counterName.Split(new char[] { '-' }, 2);
                return new Tuple<string, string>(sp[0], (sp.Length > 1) ? sp[1] : "");
            }

            public static void AddMeasure (DispatcherItemTypes itemType, DispatcherEventTypes eventType, string key = null)
            {
                // DateTime.Now.Ticks divided by 10,000,000 gives whole local seconds, so t changes
                // once per second.
                long now = DateTime.Now.Ticks;
                long t = now / 10000000;

                // The rotation runs only when the second has changed and this thread's Exchange
                // was the one that stored t, which keeps racing callers from archiving the same
                // second twice. On the very first call the stored value becomes non-zero, so the
                // initial empty set is archived too.
                if (m_LastHistoryTime != t &&
                  Interlocked.Exchange(ref m_LastHistoryTime, t) != t && m_LastHistoryTime != 0)
                {
                    var old = m_AccessCounters;
                    // Later increments go to the fresh set, and the old one is archived as the
                    // counts for the second that just ended.
                    Interlocked.Exchange(ref m_AccessCounters, NewCounters());
                    lock (m_AccessHistory)
                    {
                        // Capped at 300 entries, which is five minutes when every second had at
                        // least one measure. The oldest entry is dropped first.
                        if (m_AccessHistory.Count >= 300)
                            m_AccessHistory.RemoveAt(0);
                        m_AccessHistory.Add(new Tuple<DateTime, ConcurrentDictionary<string, ConcurrentDictionary<string, long>>>(new DateTime(now), old));
                    }
                }

                // A key seen for the first time in this second starts at 1, and later calls add 1.
                // A null key is counted under the empty string.
                m_AccessCounters[CounterName(itemType, eventType)].AddOrUpdate(key ?? "", 1, (k, v) => v + 1);
            }

            /// <summary>
            /// Overwrites fileName with one row per period, counter and key. Item type, event type,
            /// key and period (HH:mm:ss) are quoted; the count is not.
            /// </summary>
            public static void Dump(string fileName)
            {
                using(System.IO.StreamWriter sw = System.IO.File.CreateText(fileName))
                {
                    sw.WriteLine("Period,ItemType,EventType,Key,Count");
                    Tuple<DateTime, ConcurrentDictionary<string, ConcurrentDictionary<string, long>>>[] accesHistory;
                    lock (m_AccessHistory)
                    {
                        // Takes a snapshot under the history lock so the file is written without
                        // holding it, while AddMeasure can keep appending.
                        accesHistory = m_AccessHistory.ToArray();
                    }

                    foreach (var ahItem in accesHistory.ToArray())
                        foreach (var ahCounter in ahItem.Item2.ToArray())
                        {
                            Tuple<string, string> counterName = SplitCounterName(ahCounter.Key);
                            foreach (var ahKey in ahCounter.Value.ToArray())
                                sw.WriteLine(string.Format("\"{4}\",\"{0}\",\"{1}\",\"{2}\",{3}", counterName.Item1, counterName.Item2, ahKey.Key, ahKey.Value, ahItem.Item1.ToString("HH:mm:ss")));
                        }
                }
            }
        }

        /// <summary>
        /// Created at level Off, so its TraceEvent and TraceInformation calls write nothing unless
        /// the level for the "ZalriRex.Dispatcher" source is raised.
        /// </summary>
        private static System.Diagnostics.TraceSource m_TraceSource;
        /// <summary>
        /// Static and shared by all instances. Access goes through GetWaitHandleFromPool and
        /// ReleaseToPool, which lock it.
        /// </summary>
        private static ObjectPool m_WaitHandlesPool;
        /// <summary>
        /// Runs NotifySinks for each queued NotificationInfo, unless Enqueue is given another
        /// handler, as RegisterEventSink does with NotifyNewSink.
        /// </summary>
        private SequentialHandler m_ProcessingPool;
        /// <summary>
        /// Keyed and sorted by sink id and guarded by its own monitor. NotifySinks walks it by
        /// index and releases the monitor during each sink call, so other threads can register or
        /// unregister sinks meanwhile.
        /// </summary>
        private SortedList<string, EventSink> m_EventSinks;
        /// <summary>
        /// Holds the same ids as m_ItemsKeys, and the two are always changed together under the
        /// write lock. Only the timeout thread removes entries, so deleted items stay here until
        /// they time out.
        /// </summary>
        private Dictionary<string, ItemInfo> m_Items;
        /// <summary>
        /// Insertion-ordered ids that let the timeout thread and the replay methods walk items by
        /// index.
        /// </summary>
        private List<string> m_ItemsKeys;
        private ControlledThread m_TimeoutThread = null;
        private IDispatcherRepository m_Repository = null;
        /// <summary>
        /// Every name passed to LoadDynamicAssembly, kept so that NotifyNewSink can replay
        /// LoadAssembly events to sinks registered later. Guarded by its own monitor.
        /// </summary>
        private List<string> m_Assemblies;
        /// <summary>
        /// Guards the structure of m_Items and m_ItemsKeys. Changes to an item's data and lock
        /// count happen under the read lock only.
        /// </summary>
        private ReaderWriterLockSlim m_ReaderWriterLock = new ReaderWriterLockSlim();
        private List<NotifySinksTimeoutState> m_TimeoutStates;

        static MainDispatcher()
        {
            // Unless configuration raises the level, item-level tracing produces no output.
            m_TraceSource = new System.Diagnostics.TraceSource("ZalriRex.Dispatcher", System.Diagnostics.SourceLevels.Off);

            try
            {
                // If binding the counters throws, the exception is ignored and the counter fields
                // may stay null, which every use tolerates.
                ZalriRex.Dispatcher.Diagnostics.PerformanceCounters.CommonCounters.Bind(typeof(MainDispatcher), true);
            }
            catch
            {
            }

            m_WaitHandlesPool = new ObjectPool();
            // The argument list { false } is used to build each ManualResetEvent, so pooled
            // handles start unsignalled.
            m_WaitHandlesPool.RegisterType(typeof(ManualResetEvent), new object[] { false });
        }

        /// <summary>
        /// Registers the dispatcher itself as a Service item, then starts the notification pool and
        /// the timeout thread. The owner item goes in without taking the lock because no other
        /// thread is running yet.
        /// </summary>
        public MainDispatcher ()
        {
            m_EventSinks = new SortedList<string, EventSink>();
            m_Items = new Dictionary<string, ItemInfo>();
            m_ItemsKeys = new List<string>();
            m_Assemblies = new List<string>();
            m_TimeoutStates = new List<NotifySinksTimeoutState>();

            // A Guid in "N" format gives a 32-digit hex id. The item has no owner sink.
            ItemInfo ownerService = new ItemInfo (DispatcherItemTypes.Service, Guid.NewGuid().ToString("N"), null);
            // GetEntryAssembly can be null, for example when the process was not started from a
            // managed executable, and then no "assembly" data is stored.
            if (Assembly.GetEntryAssembly() != null)
                ownerService.SetData("assembly", Assembly.GetEntryAssembly().FullName);
            // No AddItem notification is queued for this item. Sinks learn of it through the
            // NotifyNewSink replay when they register.
            m_Items.Add(ownerService.ItemId, ownerService);
            m_ItemsKeys.Add(ownerService.ItemId);
            ItemsCounter.Increment(DispatcherItemTypes.Service);

            m_TraceSource.TraceInformation("Main dispatcher starting");
            // Queue and thread counters are attached right after creation, so the pool's own
            // activity shows up in NotificationQueue and NotificationThreads.
            m_ProcessingPool = new SequentialHandler(8, "Notification pool", NotifySinks, ThreadPriority.Normal);
            m_ProcessingPool.QueueCounter = NotificationQueue;
            m_ProcessingPool.ThreadsCounter = NotificationThreads;

            m_TimeoutThread = new ControlledThread(TimeoutLoop, "Dispatcher timeout control", ThreadPriority.Lowest).Start();
            m_TraceSource.TraceInformation("Main dispatcher started");
        }

        /// <summary>
        /// Chains to the default constructor first, so the pool and timeout thread are already
        /// running while repository items load. That is why each insert below takes the write lock.
        /// </summary>
        public MainDispatcher (IDispatcherRepository repository):this()
        {
            m_Repository = repository;

            if (m_Repository != null)
            {
                // Each repository call counts once on RepositoryAccessPerSec: one listing plus one
                // Retrieve per item.
                IDispatcherItem[] keys = m_Repository.ListItems();
                if (RepositoryAccessPerSec != null) RepositoryAccessPerSec.Increment();

                if (keys != null)
                {
                    foreach (IDispatcherItem key in keys)
                    {
                        // Items rebuilt from the repository get no owner sink, and no AddItem
                        // notification is queued for them. Sinks see them only through the replay.
                        ItemInfo item = new ItemInfo (key.ItemType, key.ItemId, null, true);
                        IDispatcherData[] data = m_Repository.Retrieve(key.ItemType, key.ItemId);
                        if (RepositoryAccessPerSec != null) RepositoryAccessPerSec.Increment();
                    
                        if (data != null)
                        {
                            foreach (IDispatcherData dataItem in data)
                            {
                                item.AddData(dataItem.Key, dataItem.Value);
                            }
                        }

                        m_ReaderWriterLock.EnterWriteLock();
                        try
                        {
                            // An id already in the table, such as a repository entry repeated,
                            // makes Dictionary.Add throw. The exception leaves the constructor
                            // after the lock is released.
                            m_Items.Add(key.ItemId, item);
                            m_ItemsKeys.Add(key.ItemId);
                            ItemsCounter.Increment(item.Item);
                        }
                        finally
                        {
                            m_ReaderWriterLock.ExitWriteLock();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs while owner.Wait(ticks) returns true. Each pass examines at most one item, then
        /// recomputes ticks so that one sweep over all items spreads across about 30,000 units of
        /// Wait.
        /// </summary>
        private void TimeoutLoop ( ControlledThread owner )
        {
            int ticks = 0;
            int currentIndex = 0;
            bool traceItemsOverload = false;
            int traceItemsHour = -1;

            while (owner.Wait(ticks))
            {
                ItemInfo item = null;
                bool removeItem = false;
                int itemCount;

                // traceItemsHour starts at -1, so the per-type item counts are written on the
                // first pass and then once per clock hour. Any exception during the count is
                // ignored.
                int h = DateTime.Now.Hour;
                if (h != traceItemsHour)
                {
                    traceItemsHour = h;

                    try
                    {
                        int[] itemsByType = new int[256];
                        for (int i = 0; i < itemsByType.Length; i++)
                            itemsByType[i] = 0;

                        m_ReaderWriterLock.EnterReadLock();
                        try
                        {
                            // The count is kept in an array indexed by the item type's numeric
                            // value. Only types with at least one item are printed, by their enum
                            // name.
                            foreach(var itm in m_Items.Values)
                                itemsByType[(int)itm.Item] += 1;
                        }
                        finally
                        {
                            m_ReaderWriterLock.ExitReadLock();
                        }

                        for (int i = 0; i < itemsByType.Length; i++)
                            if (itemsByType[i] > 0)
                            {
                                System.Diagnostics.Trace.WriteLine(string.Format("Current dispatcher {0} count: {1}", ((DispatcherItemTypes)i).ToString(), itemsByType[i]));
                            }
                    }
                    catch { }
                }

                // The upgradeable read lock lets this thread read the count and key, and take the
                // write lock only when an item must go. Only one thread at a time can hold this
                // mode.
                m_ReaderWriterLock.EnterUpgradeableReadLock();
                try
                { 
                    itemCount = m_Items.Count;
                    // Once the index passes the end it returns to 0, and that pass examines no
                    // item.
                    if (currentIndex < itemCount)
                    {
                        string key = m_ItemsKeys[currentIndex];
                        item = m_Items[key];
                        // OutOfTime is decided by ItemInfo. The loop only acts on it.
                        if (item.OutOfTime)
                        {
                            m_ReaderWriterLock.EnterWriteLock();
                            try
                            {
                                // A notice is needed unless the item was already deleted with no
                                // locks, because then RemoveItem or the UnlockItem that brought
                                // the count to zero has already queued the RemoveItem event.
                                // Undeleted items and deleted items still locked have not been
                                // announced yet.
                                removeItem = (!item.Deleted || item.LockCount > 0);
                                m_Items.Remove(key);
                                // Removing at currentIndex shifts the next id into this slot.
                                // Incrementing afterwards means that id is examined on the
                                // following sweep.
                                m_ItemsKeys.RemoveAt(currentIndex);
                                m_TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Information, ItemsCounter.Get(item.Item), "Destroying {0} {1} (owd={2}, olc={3})", item.Item, item.ItemId, item.Deleted, item.LockCount);
                                ItemsCounter.Decrement(item.Item);
                            }
                            finally
                            {
                                m_ReaderWriterLock.ExitWriteLock();
                            }
                        }
                        currentIndex++;
                    }
                    else currentIndex = 0;
                }
                finally
                {
                    m_ReaderWriterLock.ExitUpgradeableReadLock();
                }

                // The notification is queued after the lock is released. It has a null originator
                // and the item's id as the pool key.
                if (removeItem)
                { 
                    m_ProcessingPool.Enqueue(
                        new NotificationInfo(
                            new DispatcherEventInfo(null, DispatcherEventTypes.RemoveItem,
                                item.Item,
                                item.ItemId
                            ),
                            item,
                            null, null, false
                            ),
                        item.ItemId
                        );
                }

                if (itemCount > 0)
                {
                    // For example, 600 items give 50 ticks, and 600 × 50 = 30,000 per sweep.
                    // 10,000 items give 3, which is raised to 5, with a single overload warning
                    // until the rate falls back to 5 or more.
                    ticks = 30000 / itemCount;
                    if (ticks < 5)
                    {
                        ticks = 5;
                        if (!traceItemsOverload)
                        {
                            traceItemsOverload = true;
                            System.Diagnostics.Trace.WriteLine("Possible dispatcher overload detected");
                        }
                    }
                    else
                    {
                        traceItemsOverload = false;
                    }
                }
                else
                {
                    // With no items, the loop waits the full 30,000 between passes.
                    ticks = 30000;
                }

                try
                {
                    // Reports sink calls that have blocked for over 30 s. Exceptions are ignored
                    // so that the timeout loop keeps running.
                    NotifySinksTimeoutState.Check();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Pool handler for item notifications, run in this order: write to the repository, call
        /// the owner sink, then broadcast to matching registered sinks. Any sink returning non-null
        /// stops the dispatch. The finally block always signals a waiting ExecuteItem, even on that
        /// early return.
        /// </summary>
        private void NotifySinks (object state)
        {
            NotificationInfo info = state as NotificationInfo;
            int i = 0;

            try
            {
                // Data is persisted for ChangeData when the event type carries the Persistent bit
                // or the notification was queued as persistent. The item is marked persistent so
                // that a later RemoveItem also deletes it from the repository. Repository errors
                // are ignored.
                if ((info.EventInfo.EventType & DispatcherEventTypes.All) == DispatcherEventTypes.ChangeData
                  && ((info.EventInfo.EventType & DispatcherEventTypes.Persistent) != 0 || info.Persistent))
                {
                    if (RepositoryAccessPerSec != null) RepositoryAccessPerSec.Increment();

                    info.Info.Persistent = true;
                    try
                    {
                        m_Repository.Store(info.Info.Item, info.Info.ItemId, info.DataKey, info.DataValue);
                    }
                    catch
                    {
                    }
                }

                // Only items marked persistent are removed from the repository, and the flag is
                // cleared so the removal happens once.
                if ((info.EventInfo.EventType & DispatcherEventTypes.All) == DispatcherEventTypes.RemoveItem
                  && info.Info.Persistent)
                {
                    if (RepositoryAccessPerSec != null) RepositoryAccessPerSec.Increment();

                    info.Info.Persistent = false;
                    try
                    {
                        m_Repository.Remove(info.Info.Item, info.Info.ItemId);
                    }
                    catch
                    {
                    }
                }

                // The owner sink always sees the full data value and is called before any other
                // sink. A non-null reply becomes ExecuteItem's return value and ends the dispatch.
                if (info.Info != null && info.Info.OwnerSink != null && info.Info.OwnerSink.Sink != null)
                {
                    var timeoutState = NotifySinksTimeoutState.Get(info, info.Info.OwnerSink);

                    try
                    {
                        info.ReturnValue = info.Info.OwnerSink.Sink(info.Info.OwnerSink.Id, info.EventInfo, info.DataKey, info.DataValue);

                        if (NotificationsPerSec != null)
#pragma warning disable CS0618 // Type or member is obsolete
                            NotificationsPerSec.Increment();
#pragma warning restore CS0618 // Type or member is obsolete
                        
                        if (info.ReturnValue != null) return; // Abort dispatch
                    }
                    catch
                    {
                    }
                    finally
                    {
                        NotifySinksTimeoutState.Release(timeoutState);
                    }
                }

                // Private items go only to their owner sink. The broadcast below runs for
                // notifications with no item or for non-private items.
                if (info.Info == null || (info.Info.Item & DispatcherItemTypes.Private) != DispatcherItemTypes.Private)
                { 
                
                    // Using a monitor as we have control on what to do on a locked routine
                    if (!Monitor.TryEnter(m_EventSinks, 250))
                    {
                        System.Diagnostics.Debug.WriteLine("M.NotifySinks 1", "Master lock too long");
                        Monitor.Enter(m_EventSinks);
                    }

                    while (i < m_EventSinks.Count)
                    {
                        EventSink sink = null;
                        try
                        {
                            sink = m_EventSinks.Values[i];

                            // Those guards should be strong enough to avoid sink execution under an administrative lock
                            // especially in the notification sink, since it tells the config the server is up
                            if ( ((info.EventInfo.SourceType != DispatcherItemTypes.None && (sink.Items & info.EventInfo.SourceType) == 0) || (sink.Types & info.EventInfo.EventType) == 0)
                                || ((info.Info != null && info.Info.OwnerSink != null && info.Info.OwnerSink.Sink != null && sink.Id == info.Info.OwnerSink.Id)) )
                            { 
                                i++;
                                continue;
                            }
                        }
                        catch
                        {
                        }
                        // The monitor is released before the sink runs, so a slow or re-entrant
                        // sink does not hold up registration on other threads. It also means the
                        // early return below leaves no lock held.
                        Monitor.Exit(m_EventSinks);

                        var timeoutState = NotifySinksTimeoutState.Get(info, sink);
                        try
                        {
                            // Sinks registered with DataMode Data get the value, and all other
                            // sinks get null while still seeing the data key.
                            info.ReturnValue = sink.Sink(sink.Id, info.EventInfo, info.DataKey, (sink.DataMode == DispatcherDataModes.Data ? info.DataValue : null));
                            if (NotificationsPerSec != null)
#pragma warning disable CS0618 // Type or member is obsolete
                                NotificationsPerSec.Increment();
#pragma warning restore CS0618 // Type or member is obsolete

                            if (info.ReturnValue != null) return; // Abort dispatch
                        }
                        catch
                        {
                        }
                        finally
                        {
                            NotifySinksTimeoutState.Release(timeoutState);
                        }

                        i++;

                        // The monitor is taken again before the next index is read. Count is
                        // re-read each time, because the list may have changed during the call.
                        if (!Monitor.TryEnter(m_EventSinks, 250))
                        {
                            System.Diagnostics.Debug.WriteLine("M.NotifySinks 2", "Master lock too long");
                            Monitor.Enter(m_EventSinks);
                        }
                    }

                    Monitor.Exit(m_EventSinks);
                }
            }
            finally
            {
                // Set on every exit path: normal end, abort by a reply, or exception. This is what
                // releases a caller blocked in ExecuteItem.
                if (info.WaitHandle != null)
                    info.WaitHandle.Set();
            }
        }

        /// <summary>
        /// Replays state to a newly registered sink: first one LoadAssembly event per recorded
        /// assembly name, then one AddItem event per non-private item the sink subscribes to. Each
        /// step is sent only if the sink's Types include that event. Locks are released around
        /// every sink call.
        /// </summary>
        private void NotifyNewSink (object state)
        {
            NotificationInfo info = state as NotificationInfo;
            EventSink sink = state as EventSink;
            int i = 0;
            int j = 0;

            Monitor.Enter(m_Assemblies);

            // The monitor is held only while the count and name are read, and released during the
            // call, so LoadDynamicAssembly can add names while the replay runs. Count is re-read
            // each time.
            while (j < m_Assemblies.Count)
            {
                string assemblyName = m_Assemblies[j];
                Monitor.Exit(m_Assemblies);

                var timeoutState = NotifySinksTimeoutState.Get(info, sink);
                try
                {
                    if ((sink.Types & DispatcherEventTypes.LoadAssembly) != 0)
                    {
                        // The assembly name travels as the data key and the value is null, with an
                        // empty originator and item id.
                        sink.Sink(sink.Id, new DispatcherEventInfo("", DispatcherEventTypes.LoadAssembly, DispatcherItemTypes.None, ""), assemblyName, null);
                        if (NotificationsPerSec != null)
#pragma warning disable CS0618 // Type or member is obsolete
                            NotificationsPerSec.Increment();
#pragma warning restore CS0618 // Type or member is obsolete
                    }
                }
                catch
                {
                }
                finally
                {
                    NotifySinksTimeoutState.Release(timeoutState);
                }

                j++;
                Monitor.Enter(m_Assemblies);
            }

            Monitor.Exit(m_Assemblies);

            m_ReaderWriterLock.EnterReadLock();

            // The read lock is dropped during each sink call and taken again before Count and the
            // next key are read. A lookup failure leaves item null, and the resulting exception is
            // ignored by the catch below.
            while (i < m_Items.Count)
            {
                ItemInfo item = null;
                try
                {
                    item = m_Items[m_ItemsKeys[i]];
                }
                catch { }

                m_ReaderWriterLock.ExitReadLock();

                var timeoutState = NotifySinksTimeoutState.Get(info, sink);
                try
                {
                    if ((sink.Items & item.Item) != 0 && (item.Item & DispatcherItemTypes.Private) != DispatcherItemTypes.Private)
                    {
                        if ((sink.Types & DispatcherEventTypes.AddItem) != 0)
                        {
                            // The originator is the item's owner sink id, or "" when the item has
                            // no owner sink, matching what live AddItem notifications carry.
                            sink.Sink(sink.Id, new DispatcherEventInfo((item.OwnerSink == null) ? "" : item.OwnerSink.Id, DispatcherEventTypes.AddItem, item.Item, item.ItemId), null, null);
                            if (NotificationsPerSec != null)
#pragma warning disable CS0618 // Type or member is obsolete
                                NotificationsPerSec.Increment();
#pragma warning restore CS0618 // Type or member is obsolete
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    NotifySinksTimeoutState.Release(timeoutState);
                }

                i++;
                m_ReaderWriterLock.EnterReadLock();
            }

            m_ReaderWriterLock.ExitReadLock();
        }

        /// <summary>
        /// Sends AddItem events to the sink carried in the notification's DataValue, one for each
        /// non-private item whose type overlaps the event's SourceType. Unlike NotifyNewSink, the
        /// sink's own Items and Types are not checked. The wait handle is set when done.
        /// </summary>
        private void NotifyList (object state)
        {
            NotificationInfo info = state as NotificationInfo;
            EventSink sink = info.DataValue as EventSink;
            int i = 0;

            m_ReaderWriterLock.EnterReadLock();

            try
            {

                // The read lock is held only between sink calls. It is taken again at the bottom
                // of each pass, so the single ExitReadLock in finally balances it whether the loop
                // ends normally or leaves early.
                while (i < m_Items.Count)
                {
                    ItemInfo item = null;
                    try
                    {
                        item = m_Items[m_ItemsKeys[i]];
                    }
                    catch { }

                    m_ReaderWriterLock.ExitReadLock();

                    var timeoutState = NotifySinksTimeoutState.Get(info, sink);
                    try
                    {
                        if ((info.EventInfo.SourceType & item.Item) != 0)
                        {
                            if ((item.Item & DispatcherItemTypes.Private) != DispatcherItemTypes.Private)
                            {
                                sink.Sink(sink.Id, new DispatcherEventInfo((item.OwnerSink == null) ? "" : item.OwnerSink.Id, DispatcherEventTypes.AddItem, item.Item, item.ItemId), null, null);
                                if (NotificationsPerSec != null)
#pragma warning disable CS0618 // Type or member is obsolete
                                    NotificationsPerSec.Increment();
#pragma warning restore CS0618 // Type or member is obsolete
                            }
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        NotifySinksTimeoutState.Release(timeoutState);
                    }

                    i++;
                    m_ReaderWriterLock.EnterReadLock();
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();

                if (info.WaitHandle != null)
                    info.WaitHandle.Set();
            }
        }

        /// <summary>
        /// A null sinkId gets a fresh 32-digit hex id. Reusing an existing id first sends the old
        /// delegate a RemoveItem event for Service "*" on the calling thread, then updates that
        /// same EventSink in place, so it keeps its position in the list. In both cases a replay is
        /// queued through NotifyNewSink.
        /// </summary>
        public string RegisterEventSink(DispatcherItemTypes items, DispatcherEventTypes types, DispatcherDataModes dataMode, string sinkId, DispatcherSinkDelegate sink)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            EventSink prev = null;

            if (sinkId == null)
            {
                sinkId = Guid.NewGuid().ToString("N");
            }
            else
            {
                lock (m_EventSinks) { m_EventSinks.TryGetValue(sinkId, out prev); }
            }

            EventSink newSink;
            if (prev != null)
            {
                try
                {
                    // Exceptions from the old delegate are ignored so that the re-registration
                    // still goes ahead.
                    prev.Sink(prev.Id, new DispatcherEventInfo(prev.Id, DispatcherEventTypes.RemoveItem, DispatcherItemTypes.Service, "*"), null, null);
                }
                catch { }

                prev.Items = items;
                prev.Types = types;
                prev.DataMode = dataMode;
                prev.Sink = sink;
                newSink = prev;
            }
            else
            {
                newSink = new EventSink(sinkId, items, types, dataMode, sink);
                lock (m_EventSinks) { m_EventSinks.Add(newSink.Id, newSink); }
            }

            // Queued with a null key and NotifyNewSink as handler. The sink receives its replay
            // asynchronously, after this method has returned the id.
            m_ProcessingPool.Enqueue(newSink, null, NotifyNewSink);
            return newSink.Id;
        }

        /// <summary>
        /// An unknown id is a no-op, and an exception from Remove (for example on a null id) is
        /// ignored. A dispatch that has already fetched the sink can still call it once.
        /// </summary>
        public void UnregisterEventSink (string sinkId)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }
            lock (m_EventSinks) { try { m_EventSinks.Remove(sinkId); } catch {} }
        }

        public bool AddItem(DispatcherItemTypes item, string itemId, string ownerSinkId)
        {
            return AddItem(new DispatcherEventInfo(ownerSinkId, DispatcherEventTypes.AddItem, item, itemId));
        }

        /// <summary>
        /// Adds an item, resolving the owner sink from OriginatorSinkId. An unknown or empty id
        /// leaves the item without an owner. It returns false only if updating the table throws.
        /// </summary>
        public bool AddItem(DispatcherEventInfo eventInfo)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            EventSink sink = null;
            ItemInfo info = null;
            bool traceOwner = true;

            if (!string.IsNullOrEmpty(eventInfo.OriginatorSinkId))
            {
                lock (m_EventSinks)
                {
                    if (!m_EventSinks.TryGetValue(eventInfo.OriginatorSinkId, out sink))
                        info = new ItemInfo(eventInfo.SourceType, eventInfo.SourceId, null);
                    else
                        info = new ItemInfo(eventInfo.SourceType, eventInfo.SourceId, sink);
                }
            }
            else
            {
                info = new ItemInfo(eventInfo.SourceType, eventInfo.SourceId, null);
            }

            m_ReaderWriterLock.EnterWriteLock();
            try
            {
                m_TraceSource.TraceEvent (System.Diagnostics.TraceEventType.Information, ItemsCounter.Get(info.Item), 
                    "Request add {0} {1}", info.Item.ToString(), info.ItemId);

                try
                {
                    ItemInfo prev = null;
                    // An id already in the table keeps its existing entry. The item is undeleted,
                    // and an AddItem event is queued only if it had been deleted. The item type of
                    // the existing entry is not compared.
                    if (m_Items.TryGetValue(eventInfo.SourceId, out prev))
                    {
                        traceOwner = prev.Deleted;
                        prev.Deleted = false;
                        m_TraceSource.TraceEvent (System.Diagnostics.TraceEventType.Verbose, ItemsCounter.Get(info.Item), 
                            "Add {0} {1} reactivated existing item (owd={2})", info.Item.ToString(), info.ItemId, traceOwner);
                    }
                    else
                    {
                        m_Items.Add(eventInfo.SourceId, info);
                        m_ItemsKeys.Add(eventInfo.SourceId);
                        ItemsCounter.Increment(info.Item);
                    }
                }
                catch (Exception ex)
                {
                    m_TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(info.Item), "Add {0} {1} failed: {2}", info.Item.ToString(), info.ItemId, ex.ToString());
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitWriteLock();
            }

            // A new item or a reactivated deleted one is announced with the item id as the pool
            // key, after the write lock is released.
            if (traceOwner)
            { 
                m_ProcessingPool.Enqueue (
                    new NotificationInfo (
                        new DispatcherEventInfo (eventInfo, DispatcherEventTypes.AddItem),
                        info,
                        null, null, false
                        ),
                    eventInfo.SourceId
                    );
            }

            return true;
        }

        /// <summary>
        /// Marks the item deleted without taking it out of the table. Its entry goes only when the
        /// timeout thread finds it OutOfTime. It returns false when the id is unknown or the masked
        /// type differs.
        /// </summary>
        public bool RemoveItem (DispatcherItemTypes item, string itemId)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            ItemInfo info = null;
            bool traceOwner = true;

            m_ReaderWriterLock.EnterWriteLock();
            try { 
                m_TraceSource.TraceEvent (System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(item), "Request remove {0} {1}", item.ToString(), itemId);

                try
                {
                    m_Items.TryGetValue(itemId, out info);

                    if (info == null || (info.Item & DispatcherItemTypes.All) != item)
                    {
                        m_TraceSource.TraceEvent (System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(item), "Remove {0} {1} failed: No such item", item.ToString(), itemId);
                        return false;
                    }

                    // The RemoveItem event is sent now only on the first removal of an unlocked
                    // item. For example, with a lock count of 2 nothing is sent here, and
                    // UnlockItem sends it when the count drops from 1 to 0. A repeated removal
                    // returns true without a second event.
                    traceOwner = (!info.Deleted && info.LockCount == 0);
                    if (!traceOwner) m_TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(item), "Remove {0} {1} delayed (owd={2}, olc={3})", item.ToString(), itemId, info.Deleted, info.LockCount);

                    info.Deleted = true;
                }
                catch (Exception ex)
                {
                    m_TraceSource.TraceEvent (System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(item), "Remove {0} {1} failed: {2}", item.ToString(), itemId, ex.ToString());
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitWriteLock();
            }

            if (traceOwner)
            {
                m_ProcessingPool.Enqueue(
                    new NotificationInfo(
                        new DispatcherEventInfo(info.OwnerSink == null ? "" : info.OwnerSink.Id, DispatcherEventTypes.RemoveItem, info.Item, info.ItemId),
                        info, null, null, false
                        ),
                        info.ItemId
                    );
            }

            return true;
        }

        /// <summary>
        /// Same rules as the overload above, except the type and id come from eventInfo and the
        /// queued event is built from eventInfo.
        /// </summary>
        public bool RemoveItem (DispatcherEventInfo eventInfo)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            ItemInfo info = null;
            bool traceOwner = true;

            m_ReaderWriterLock.EnterWriteLock();
            try
            {
                m_TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(eventInfo.SourceType), "Request remove {0} {1}", eventInfo.SourceType.ToString(), eventInfo.SourceId);

                try
                {
                    m_Items.TryGetValue(eventInfo.SourceId, out info);

                    if (info == null || (info.Item & DispatcherItemTypes.All) != eventInfo.SourceType)
                    {
                        m_TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(eventInfo.SourceType), "Remove {0} {1} failed: No such item", eventInfo.SourceType.ToString(), eventInfo.SourceId);
                        return false;
                    }

                    traceOwner = (!info.Deleted && info.LockCount == 0);
                    if (!traceOwner) m_TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(eventInfo.SourceType), "Remove {0} {1} delayed (owd={2}, olc={3})", eventInfo.SourceType.ToString(), eventInfo.SourceId, info.Deleted, info.LockCount);

                    info.Deleted = true;
                }
                catch (Exception ex)
                {
                    m_TraceSource.TraceEvent(System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(eventInfo.SourceType), "Remove {0} {1} failed: {2}", eventInfo.SourceType.ToString(), eventInfo.SourceId, ex.ToString());
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitWriteLock();
            }

            if (traceOwner)
            {
                m_ProcessingPool.Enqueue(
                    new NotificationInfo(
                        new DispatcherEventInfo(eventInfo, DispatcherEventTypes.RemoveItem),
                        info, null, null, false),
                        info.ItemId);
            }

            return true;
        }

        /// <summary>
        /// A read lock is enough because only the item's own lock count changes, not the table.
        /// Locking a deleted item succeeds and delays its RemoveItem event until it is fully
        /// unlocked.
        /// </summary>
        public bool LockItem(DispatcherItemTypes item, string itemId)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            ItemInfo info = null;

            m_ReaderWriterLock.EnterReadLock();
            try
            {
                m_TraceSource.TraceEvent (System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(item), "Request lock {0} {1}", item.ToString(), itemId);

                try
                {
                    m_Items.TryGetValue(itemId, out info);

                    if (info == null || (info.Item & DispatcherItemTypes.All) != item)
                    {
                        m_TraceSource.TraceEvent (System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(item), "Lock {0} {1} failed: No such item", item.ToString(), itemId);
                        return false;
                    }

                    var lc = info.Lock();
                    m_TraceSource.TraceEvent (System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(item), "Lock {0} {1} succeeded: {2}", item.ToString(), itemId, lc);
                }
                catch (Exception ex)
                {
                    m_TraceSource.TraceEvent (System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(item), "Lock {0} {1} failed: {2}", item.ToString(), itemId, ex.ToString());
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }

            return true;
        }

        /// <summary>
        /// Lowers the lock count. When it reaches 0 on an item already marked deleted, this call
        /// queues the RemoveItem event that RemoveItem held back.
        /// </summary>
        public bool UnlockItem (DispatcherItemTypes item, string itemId)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            ItemInfo info = null;
            bool traceOwner = false;

            m_ReaderWriterLock.EnterReadLock();
            try { 
                m_TraceSource.TraceEvent (System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(item), "Request unlock {0} {1}", item.ToString(), itemId);

                try
                {
                    m_Items.TryGetValue(itemId, out info);

                    if (info == null || (info.Item & DispatcherItemTypes.All) != item)
                    {
                        m_TraceSource.TraceEvent (System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(item), "Unlock {0} {1} failed: No such item", item.ToString(), itemId);
                        return false;
                    }

                    var lc = info.Unlock();
                    m_TraceSource.TraceEvent (System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(item), "Unlock {0} {1} succeeded: {2} (owd={3})", item.ToString(), itemId, lc, info.Deleted);

                    if (lc == 0 && info.Deleted)
                        traceOwner = true;
                }
                catch (Exception ex)
                {
                    m_TraceSource.TraceEvent (System.Diagnostics.TraceEventType.Start, ItemsCounter.Get(item), "Unlock {0} {1} failed: {2}", item.ToString(), itemId, ex.ToString());
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }

            if (traceOwner)
            {
                m_ProcessingPool.Enqueue(
                    new NotificationInfo(
                        new DispatcherEventInfo(info.OwnerSink == null ? "" : info.OwnerSink.Id, DispatcherEventTypes.RemoveItem, info.Item, info.ItemId),
                        info, null, null, false
                        ),
                        info.ItemId
                    );
            }

            return true;
        }

        /// <summary>
        /// Compares the full item type without masking, so items that carry extra flag bits are
        /// listed only when those same bits are requested. The result is a snapshot array built
        /// under the read lock.
        /// </summary>
        public IDispatcherItem[] ListItems(DispatcherItemTypes item)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            List<IDispatcherItem> lst = new List<IDispatcherItem>();

            m_ReaderWriterLock.EnterReadLock();
            try {

                foreach (ItemInfo info in m_Items.Values)
                {
                    if (info.Item == item)
                    {
                        lst.Add(new BaseDispatcherItem(item, info.ItemId));
                    }
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }

            return lst.ToArray();
        }

        /// <summary>
        /// Writes the value at once under the read lock. The ChangeData event, and any write to the
        /// repository, follow asynchronously on the pool.
        /// </summary>
        public bool SetItemData(DispatcherItemTypes item, string itemId, string key, object value)
        {
            return SetItemData(item, itemId, key, value, false);
        }

        public bool SetItemData(DispatcherItemTypes item, string itemId, string key, object value, bool persistent)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            ItemInfo info = null;

            m_ReaderWriterLock.EnterReadLock();
            try
            {
                try
                {
                    m_Items.TryGetValue(itemId, out info);
                    if (info == null || (info.Item & DispatcherItemTypes.All) != item)
                        return false;

                    info.SetData(key, value);
                }
                catch
                {
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }

            m_ProcessingPool.Enqueue(
                new NotificationInfo(
                    new DispatcherEventInfo(info.OwnerSink == null ? "" : info.OwnerSink.Id, DispatcherEventTypes.ChangeData, info.Item, info.ItemId),
                    info, key, value, persistent),
                info.ItemId
                );

            return true;
        }

        public bool SetItemData(DispatcherItemTypes item, string itemId, string[] key, object[] value)
        {
            return SetItemData(item, itemId, key, value, false);
        }

        /// <summary>
        /// Applies pairs in order and queues one ChangeData event per pair while still holding the
        /// read lock. If value is shorter than key, the exception is caught and false is returned,
        /// with the earlier pairs already applied and announced.
        /// </summary>
        public bool SetItemData(DispatcherItemTypes item, string itemId, string[] key, object[] value, bool persistent)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            ItemInfo info = null;

            m_ReaderWriterLock.EnterReadLock();
            try 
            { 
                try
                {
                    m_Items.TryGetValue(itemId, out info);
                    if (info == null || (info.Item & DispatcherItemTypes.All) != item)
                        return false;

                    for (int i = 0; i < key.Length; i++)
                    {
                        info.SetData(key[i], value[i]);

                        m_ProcessingPool.Enqueue(
                            new NotificationInfo(
                                new DispatcherEventInfo(info.OwnerSink == null ? "" : info.OwnerSink.Id, DispatcherEventTypes.ChangeData, info.Item, info.ItemId),
                                info, key[i], value[i], persistent),
                            info.ItemId
                            );
                    }
                }
                catch
                {
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }

            return true;
        }

        public bool SetItemData(DispatcherEventInfo eventInfo, string key, object value)
        {
            return SetItemData(eventInfo, key, value, false);
        }

        /// <summary>
        /// Looks the item up by eventInfo's id and type. The queued event is built from eventInfo,
        /// so it keeps the caller's originator.
        /// </summary>
        public bool SetItemData(DispatcherEventInfo eventInfo, string key, object value, bool persistent)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            ItemInfo info = null;

            m_ReaderWriterLock.EnterReadLock();
            try
            {
                try
                {
                    m_Items.TryGetValue(eventInfo.SourceId, out info);
                    if (info == null || (info.Item & DispatcherItemTypes.All) != eventInfo.SourceType)
                        return false;

                    info.SetData(key, value);
                }
                catch
                {
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }

            m_ProcessingPool.Enqueue(
                new NotificationInfo(
                    new DispatcherEventInfo(eventInfo, DispatcherEventTypes.ChangeData),
                    info, key, value, persistent),
                info.ItemId
                );

            return true;
        }

        public bool SetItemData(DispatcherEventInfo eventInfo, string[] key, object[] value)
        {
            return SetItemData(eventInfo, key, value, false);
        }

        /// <summary>
        /// Array form of the eventInfo overload, with the same partial-failure behaviour as the
        /// item-type array overload.
        /// </summary>
        public bool SetItemData(DispatcherEventInfo eventInfo, string[] key, object[] value, bool persistent)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            ItemInfo info = null;
            m_ReaderWriterLock.EnterReadLock();
            try { 
                try
                {
                    m_Items.TryGetValue(eventInfo.SourceId, out info);
                    if (info == null || (info.Item & DispatcherItemTypes.All) != eventInfo.SourceType)
                        return false;

                    for (int i = 0; i < key.Length; i++)
                    {
                        info.SetData(key[i], value[i]);

                        m_ProcessingPool.Enqueue(
                            new NotificationInfo(
                                new DispatcherEventInfo(eventInfo, DispatcherEventTypes.ChangeData),
                                info, key[i], value[i], persistent),
                            info.ItemId
                            );
                    }
                }
                catch
                {
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }

            return true;
        }

        /// <summary>
        /// Stores raw bytes through SetOpaqueData. The ChangeData event carries the byte array as
        /// its value and is never queued as persistent.
        /// </summary>
        public bool SetItemOpaqueData(DispatcherItemTypes item, string itemId, string key, byte[] value)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            ItemInfo info = null;
            m_ReaderWriterLock.EnterReadLock();
            try
            {
                try
                {
                    m_Items.TryGetValue(itemId, out info);
                    if (info == null || (info.Item & DispatcherItemTypes.All) != item)
                        return false;

                    info.SetOpaqueData(key, value);
                }
                catch
                {
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }

            m_ProcessingPool.Enqueue(
                new NotificationInfo(
                    new DispatcherEventInfo(info.OwnerSink == null ? "" : info.OwnerSink.Id, DispatcherEventTypes.ChangeData, info.Item, info.ItemId),
                    info, key, value, false),
                info.ItemId
                );

            return true;
        }

        /// <summary>
        /// Reads the value under the read lock. The result stays null when the id is unknown or the
        /// masked type differs.
        /// </summary>
        public object GetItemData (DispatcherItemTypes item, string itemId, string key)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            ItemInfo info = null;
            object value = null;

            m_ReaderWriterLock.EnterReadLock();
            try 
            { 
                try
                {
                    m_Items.TryGetValue(itemId, out info);
                    if (info != null && (info.Item & DispatcherItemTypes.All) == item)
                    {
                        info.GetData(key, out value);
                    }
                }
                catch
                {
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }

            return value;
        }

        /// <summary>
        /// The lock only guards the lookup. The opaque read happens after the read lock is
        /// released, on the ItemInfo found.
        /// </summary>
        public bool GetItemOpaqueData(DispatcherItemTypes item, string itemId, string key, out byte[] value)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            ItemInfo info = null;
            value = null;

            m_ReaderWriterLock.EnterReadLock();
            try
            {
                try
                {
                    m_Items.TryGetValue(itemId, out info);
                    if (info == null || (info.Item & DispatcherItemTypes.All) != item)
                        return false;

                }
                catch
                {
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }

            return info.GetOpaqueData(key, out value);
        }

        /// <summary>
        /// Looks the item up by itemId only, and returns null for an unknown id.
        /// </summary>
        public IDispatcherData[] ListItemData (DispatcherItemTypes item, string itemId)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }
            m_ReaderWriterLock.EnterReadLock();
            try { 
                if (!m_Items.ContainsKey (itemId))
                    return null;

                return m_Items[itemId].ListData();
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns the values for the requested keys as given by ItemInfo.ListData, or null for an
        /// unknown id. The lookup uses itemId only.
        /// </summary>
        public object[] GetItemData (DispatcherItemTypes item, string itemId, string[] keys)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }
            m_ReaderWriterLock.EnterReadLock();
            try
            {
                if (!m_Items.ContainsKey(itemId))
                    return null;

                return m_Items[itemId].ListData(keys);
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }
        }

        /// <summary>
        /// Fire-and-forget: the trigger id travels as the data key and the parameters as the value.
        /// True means the event was queued, not that any sink handled it.
        /// </summary>
        public bool TriggerItem (DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            ItemInfo info = null;

            m_ReaderWriterLock.EnterReadLock();
            try { 
                try
                {
                    if (!m_Items.TryGetValue(itemId, out info))
                        return false;

                    if (info == null || (info.Item & DispatcherItemTypes.All) != item)
                        return false;
                }
                catch
                {
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }

            m_ProcessingPool.Enqueue(
                new NotificationInfo(
                    new DispatcherEventInfo(info.OwnerSink == null ? "" : info.OwnerSink.Id, DispatcherEventTypes.Trigger, info.Item, info.ItemId),
                    info, triggerId, parameters, false),
                info.ItemId);

            return true;
        }

        public bool TriggerItem (DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            ItemInfo info = null;
            m_ReaderWriterLock.EnterReadLock();
            try {
                try
                {
                    if (!m_Items.TryGetValue(eventInfo.SourceId, out info))
                        return false;

                    if (info == null || (info.Item & DispatcherItemTypes.All) != eventInfo.SourceType)
                        return false;
                }
                catch
                {
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }

            m_ProcessingPool.Enqueue(
                new NotificationInfo(
                    new DispatcherEventInfo(eventInfo, DispatcherEventTypes.Trigger),
                    info, triggerId, parameters, false),
                info.ItemId);

            return true;
        }

        /// <summary>
        /// Synchronous counterpart of TriggerItem. It queues an Execute event carrying a pooled
        /// wait handle, blocks with no timeout until NotifySinks signals it, and returns the
        /// notification's ReturnValue, which is null when no sink replied with a value.
        /// </summary>
        public object ExecuteItem (DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            ItemInfo info = null;
            m_ReaderWriterLock.EnterReadLock();
            try { 
                try
                {
                    if (!m_Items.TryGetValue(itemId, out info))
                        return false;

                    if (info == null || (info.Item & DispatcherItemTypes.All) != item)
                        return false;
                }
                catch
                {
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }

            object returnValue = null;

            ManualResetEvent waitHandle = GetWaitHandleFromPool();
            try
            {
                NotificationInfo ni = new NotificationInfo(
                    new DispatcherEventInfo(info.OwnerSink == null ? "" : info.OwnerSink.Id, DispatcherEventTypes.Execute, info.Item, info.ItemId),
                    info, triggerId, parameters, false);

                // A pooled handle may still be signalled from its previous use. Without the reset,
                // WaitOne could return before the sinks have run.
                waitHandle.Reset();
                ni.WaitHandle = waitHandle;

                m_ProcessingPool.Enqueue(ni, info.ItemId);
                waitHandle.WaitOne();

                returnValue = ni.ReturnValue;
            }
            finally
            {
                // The handle goes back to the pool even if queuing or waiting throws.
                ReleaseToPool(waitHandle);
            }

            return returnValue;
        }

        /// <summary>
        /// Same flow as the overload above, with the lookup and the queued event taken from
        /// eventInfo.
        /// </summary>
        public object ExecuteItem(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            ItemInfo info = null;
            m_ReaderWriterLock.EnterReadLock();
            try {
                try
                {
                    if (!m_Items.TryGetValue(eventInfo.SourceId, out info))
                        return false;

                    if (info == null || (info.Item & DispatcherItemTypes.All) != eventInfo.SourceType)
                        return false;
                }
                catch
                {
                    return false;
                }
            }
            finally
            {
                m_ReaderWriterLock.ExitReadLock();
            }

            object returnValue = null;

            ManualResetEvent waitHandle = GetWaitHandleFromPool();
            try
            {
                NotificationInfo ni = new NotificationInfo(
                    new DispatcherEventInfo(eventInfo, DispatcherEventTypes.Execute),
                    info, triggerId, parameters, false);

                waitHandle.Reset();
                ni.WaitHandle = waitHandle;

                m_ProcessingPool.Enqueue(ni, info.ItemId);
                waitHandle.WaitOne();

                returnValue = ni.ReturnValue;
            }
            finally
            {
                ReleaseToPool(waitHandle);
            }

            return returnValue;
        }

        /// <summary>
        /// Operations on the returned batch take effect immediately, one call at a time.
        /// </summary>
        public IDispatcherBatch BeginBatch ()
        {
            return new DummyBatch (this);
        }

        /// <summary>
        /// Records the name for replay to future sinks, then announces a LoadAssembly event when
        /// the assembly is already loaded (full name compared case-insensitively) or loads without
        /// error. On failure it logs and returns false, and the name stays recorded.
        /// </summary>
        public bool LoadDynamicAssembly (string fullName)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            Assembly[] asmList = AppDomain.CurrentDomain.GetAssemblies();

            System.Diagnostics.Debug.WriteLine ("Requested to load " + fullName);
            lock (m_Assemblies)
            {
                // Contains compares case-sensitively, so the same name spelled with different
                // casing is recorded twice.
                if (!m_Assemblies.Contains(fullName)) m_Assemblies.Add(fullName);
            }

            foreach (Assembly asm in asmList)
            {
                if (asm.FullName.Equals(fullName, StringComparison.OrdinalIgnoreCase))
                {
                    // Queued without a pool key, with the assembly name in the notification.
                    m_ProcessingPool.Enqueue(
                        new NotificationInfo(
                            new DispatcherEventInfo("", DispatcherEventTypes.LoadAssembly, DispatcherItemTypes.None, ""),
                            fullName, null, false)
                        );

                    System.Diagnostics.Debug.WriteLine ("Found in loaded assemblies");
                    return true;
                }
            }

            try
            {
                Assembly.Load (fullName);
                System.Diagnostics.Debug.WriteLine ("Loaded " + fullName);

                m_ProcessingPool.Enqueue(
                        new NotificationInfo(
                            new DispatcherEventInfo("", DispatcherEventTypes.LoadAssembly, DispatcherItemTypes.None, ""),
                            fullName, null, false)
                        );

                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine (ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Loads the assembly from raw bytes. The name is recorded before the load, so it stays in
        /// the replay list even if the load fails. The queued notification passes null and the
        /// bytes where the name-based overload passes the name and null.
        /// </summary>
        public bool LoadDynamicAssembly (string fullName, byte[] rawAssembly)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            lock (m_Assemblies)
            {
                if (!m_Assemblies.Contains(fullName)) m_Assemblies.Add(fullName);
            }

            try
            {
                Assembly.Load (rawAssembly);

                m_ProcessingPool.Enqueue(
                    new NotificationInfo(
                        new DispatcherEventInfo("", DispatcherEventTypes.LoadAssembly, DispatcherItemTypes.None, ""),
                        null, rawAssembly, false
                        )
                    );

                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine (ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Finds the assembly among those already loaded (case-insensitive full name) or loads it
        /// by name, then returns the bytes of its file. The result is null when nothing is found or
        /// when the assembly reports more than one file.
        /// </summary>
        public byte[] GetRawAssembly (string fullName)
        {
            if (RequestsPerSec != null) try { RequestsPerSec.Increment(); } catch { }

            Assembly foundAssembly = null;
            Assembly[] asmList = AppDomain.CurrentDomain.GetAssemblies();

            foreach (Assembly asm in asmList)
            {
                if (asm.FullName.Equals (fullName, StringComparison.OrdinalIgnoreCase))
                {
                    foundAssembly = asm;
                    break;
                }
            }

            if (foundAssembly == null)
            {
                try
                {
                    foundAssembly = Assembly.Load (fullName);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine (ex.ToString());
                }
            }

            if (foundAssembly == null)
            {
                return null;
            }

            // GetFiles returns one stream per file of the assembly, and only single-file
            // assemblies pass the check below.
            System.IO.FileStream[] fileStreams = foundAssembly.GetFiles();

            if (fileStreams.Length > 1)
            {
                return null;
            }

            // The buffer is sized from the file stream's length, and a single Read fills it from
            // offset 0.
            byte[] ret = new byte[fileStreams[0].Length];
            fileStreams[0].Read (ret, 0, ret.Length);

            return ret;
        }
    }
}
