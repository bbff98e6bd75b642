/*
 * Implements IDispatcher on the client side. Each request goes to an abstract Do method that a
 * subclass supplies, and around those calls the class keeps a local cache of items and their data
 * and fans events out to local subscribers. A subclass reports each incoming event through
 * DispatchEvent, which updates the m_Infos cache and queues the event on one background
 * QueueProcessingThread; NotifySinks then hands it to the item's owner sink and then to each
 * matching client sink. RegisterEventSink and UnregisterEventSink fold all local subscriptions
 * into one remote registration under m_SinkId. Reads are served from the cache only while that
 * merged registration keeps the cache current.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Reflection;

using ZalriRex.Dispatcher.Diagnostics;
using ZalriRex.Tools.Threading;
using ZalriRex.Tools.Diagnostics;
using ZalriRex.Tools.Collections;

namespace ZalriRex.Dispatcher
{
    public abstract class BaseDispatcherClientLink : IDispatcher, IDisposable
    {

        /// <summary>
        /// Static counters shared by all instances. The static constructor passes this type to
        /// CommonCounters.Bind, which is the only code here that may set them. Every use below
        /// checks for null first, except NotificationQueue, which the constructor hands to the
        /// notification thread as it is.
        /// </summary>
        public static ZalriRex.Tools.Diagnostics.PerformanceCounter NotificationsPerSec = null;
        public static ZalriRex.Tools.Diagnostics.PerformanceCounter NotificationThreads = null;
        public static ZalriRex.Tools.Diagnostics.PerformanceCounter NotificationQueue = null;
        public static ZalriRex.Tools.Diagnostics.PerformanceCounter RequestsPerSec = null;
        public static ZalriRex.Tools.Diagnostics.PerformanceCounter ServiceItems = null;
        public static ZalriRex.Tools.Diagnostics.PerformanceCounter ContactItems = null;
        public static ZalriRex.Tools.Diagnostics.PerformanceCounter AgentItems = null;
        public static ZalriRex.Tools.Diagnostics.PerformanceCounter DataItems = null;
        public static ZalriRex.Tools.Diagnostics.PerformanceCounter SupervisionItems = null;

        /// <summary>
        /// Maps an item type to its per-type counter so that adding an item to the cache and
        /// removing it are counted. Its static constructor copies the outer counter fields once,
        /// when ItemsCounter is first used.
        /// </summary>
        private static class ItemsCounter
        {
            private static ZalriRex.Tools.Diagnostics.PerformanceCounter[] MapPerf;
			static ItemsCounter()
			{
                // Indexed by the enum's integer value, and slots not set below stay null. Because
                // lookups cast the item type straight to int, a combined flag value lands on the
                // slot for that combined number rather than on its single-type slot.
                MapPerf = new ZalriRex.Tools.Diagnostics.PerformanceCounter[17];
                MapPerf[(int)DispatcherItemTypes.Services] = ServiceItems;
                MapPerf[(int)DispatcherItemTypes.Contacts] = ContactItems;
                MapPerf[(int)DispatcherItemTypes.Agents] = AgentItems;
                MapPerf[(int)DispatcherItemTypes.DataStores] = DataItems;
                MapPerf[(int)DispatcherItemTypes.Supervision] = SupervisionItems;
            }

            public static void Increment(DispatcherItemTypes itemType)
			{
                // A null slot means that type has no counter. Any exception from the counter is
                // swallowed, so counting cannot interrupt the cache update that called it.
                ZalriRex.Tools.Diagnostics.PerformanceCounter counter = MapPerf[(int)itemType];
				if (counter != null)
				{
					try
					{
						counter.Increment();
					}
					catch
					{
					}
				}
			}

            public static void Decrement(DispatcherItemTypes itemType)
			{
                ZalriRex.Tools.Diagnostics.PerformanceCounter counter = MapPerf[(int)itemType];
				if (counter != null)
				{
					try
					{
						counter.Decrement();
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Binds the counters only when the common counter set exists and ignores any bind failure.
		/// It then creates the wait-handle pool, which must exist before any instance or caller
		/// uses GetWaitHandleFromPool.
		/// </summary>
		static BaseDispatcherClientLink()
		{
			if (ZalriRex.Dispatcher.Diagnostics.PerformanceCounters.CommonCounters != null)
			{
				try
				{
					ZalriRex.Dispatcher.Diagnostics.PerformanceCounters.CommonCounters.Bind(typeof(BaseDispatcherClientLink), true);
				}
				catch
				{
				}
			}
			m_WaitHandlesPool = new ObjectPool();
			m_WaitHandlesPool.RegisterType(typeof(ManualResetEvent), false);
		}


		/// <summary>
		/// The pool is shared by every instance and thread, so each access is locked. NotifySinks
		/// and NotifyList call Set on a NotificationInfo's WaitHandle when they finish, which lets
		/// a caller block until a queued notification has been handled. Return the handle with
		/// ReleaseToPool.
		/// </summary>
		public static ManualResetEvent GetWaitHandleFromPool()
		{
			lock (m_WaitHandlesPool)
			{
				return m_WaitHandlesPool.GetObject(typeof(ManualResetEvent)) as ManualResetEvent;
			}
		}

		/// <summary>
		/// A null handle is ignored, so callers can release without checking.
		/// </summary>
		public static void ReleaseToPool(ManualResetEvent waitHandle)
		{
			if (waitHandle != null)
			{
				lock (m_WaitHandlesPool)
				{
					m_WaitHandlesPool.ReleaseObject(waitHandle);
				}
			}
		}

        /// <summary>
        /// Subclass hooks that talk to the actual dispatcher. Each public IDispatcher method below
        /// counts the request and calls its Do counterpart; the base class only adds caching and
        /// local event fan-out around them.
        /// </summary>
        protected abstract void SetAsyncMode(bool asyncMode);
        protected abstract string DoRegisterEventSink(DispatcherItemTypes items, DispatcherEventTypes types, DispatcherDataModes dataMode, string sinkId);
        protected abstract void DoUnregisterEventSink(string sinkId);
        protected abstract bool DoAddItem(DispatcherItemTypes item, string itemId);
        protected abstract bool DoRemoveItem(DispatcherItemTypes item, string itemId);
        protected abstract bool DoLockItem(DispatcherItemTypes item, string itemId);
        protected abstract bool DoUnlockItem(DispatcherItemTypes item, string itemId);
        protected abstract IDispatcherItem[] DoListItems(DispatcherItemTypes item);
        protected abstract bool DoSetItemData(DispatcherItemTypes item, string itemId, string key, object value, bool persistent);
        protected abstract bool DoSetItemData(DispatcherItemTypes item, string itemId, string[] key, object[] value, bool persistent);
        protected abstract bool DoTriggerItem(DispatcherItemTypes item, string itemId, string triggerId, object parameters);
        protected abstract object DoExecuteItem(DispatcherItemTypes item, string itemId, string triggerId, object parameters);
        protected abstract object DoGetItemData(DispatcherItemTypes item, string itemId, string key);
        protected abstract IDispatcherData[] DoListItemData(DispatcherItemTypes item, string itemId);
        protected abstract object[] DoGetItemData(DispatcherItemTypes item, string itemId, string[] keys);
        protected abstract bool DoLoadDynamicAssembly(string fullName);
        protected abstract bool DoLoadDynamicAssembly(string fullName, byte[] rawAssembly);
        protected abstract byte[] DoGetRawAssembly(string fullName);
        protected abstract bool DoGetItemOpaqueData(DispatcherItemTypes item, string itemId, string key, out byte[] value);
        protected abstract bool DoSetItemOpaqueData(DispatcherItemTypes item, string itemId, string key, byte[] value);
        protected abstract IDispatcherBatch DoBeginBatch();

        /// <summary>
        /// Id of the single remote registration that covers all local sinks. It is null while no
        /// local sink is registered and is cleared again when the last one is removed.
        /// </summary>
        private string m_SinkId = null;
        /// <summary>
        /// Merged filter last sent through DoRegisterEventSink: the union of all sinks' item and
        /// event flags and the highest data mode. The cache-read paths test these fields to decide
        /// whether cached data can be trusted.
        /// </summary>
        private DispatcherItemTypes m_SinkItems = DispatcherItemTypes.None;
        /// <summary>
        /// Both here and in UnregisterEventSink's rebuild, the merged event set starts from
        /// LoadAssembly, so that flag stays in the remote registration.
        /// </summary>
        private DispatcherEventTypes m_SinkTypes = DispatcherEventTypes.LoadAssembly;
        private DispatcherDataModes m_SinkDataMode = DispatcherDataModes.NoData;
        /// <summary>
        /// Local subscribers keyed by sink id. Its lock also guards m_SinkId and the merged filter
        /// fields in RegisterEventSink and UnregisterEventSink.
        /// </summary>
        private SortedList<string, EventSink> m_ClientSinks = new SortedList<string, EventSink>();
        /// <summary>
        /// Cache of known items keyed by item id alone, not by type, holding each item's owner sink
        /// and data values. It is filled by AddItem, SetItemData and DispatchEvent and read by the
        /// list and get methods.
        /// </summary>
        private SortedList<string, ItemInfo> m_Infos = new SortedList<string, ItemInfo>();
        /// <summary>
        /// Names of assemblies announced by LoadAssembly events. Each new sink gets these replayed
        /// in NotifyNewSink.
        /// </summary>
        private List<string> m_Assemblies = new List<string>();

        /// <summary>
        /// One worker runs NotifySinks and NotifyNewSink in queue order, so sink callbacks run one
        /// at a time and off the caller's thread.
        /// </summary>
        private QueueProcessingThread m_NotificationThread = null;

        private static ObjectPool m_WaitHandlesPool = null;

        protected BaseDispatcherClientLink()
        {
            // The thread starts in the base constructor, so events can be processed as soon as a
            // subclass begins dispatching them.
            m_NotificationThread = new QueueProcessingThread(NotifySinks, "Dispatcher notification", ThreadPriority.Normal).Start();
            m_NotificationThread.QueueCounter = NotificationQueue;
        }

        private bool m_Disposed = false;
        private bool m_AsyncMode = false;
        /// <summary>
        /// The setter forwards only a real change to the subclass, so setting the same value twice
        /// does nothing. Dispose sets it back to false.
        /// </summary>
        public bool AsyncMode
        {
            get { return m_AsyncMode; }
            set
            {
                if (value != m_AsyncMode)
                {
                    m_AsyncMode = value;

                    SetAsyncMode(m_AsyncMode);
                }
            }
        }

        /// <summary>
        /// Runs on the notification thread for each NotificationInfo that DispatchEvent queues. For
        /// a LoadAssembly event it first loads and records the assembly. Then it calls the item's
        /// owner sink, then each matching client sink. The first sink to return a non-null value
        /// has that value stored in nInfo.ReturnValue and stops delivery to the rest. The wait
        /// handle is set on every path.
        /// </summary>
        private void NotifySinks(object state)
        {
            NotificationInfo nInfo = state as NotificationInfo;
            int sinkNo = 0;

            #region Notify new assembly information

            try
            {
                if (nInfo.EventInfo.EventType == DispatcherEventTypes.LoadAssembly)
                {
                    if (!string.IsNullOrEmpty(nInfo.DataKey))
                    {
                        Assembly a = null;
                        try
                        {
                            // Tries to load by name first. If that throws or yields nothing, it
                            // fetches raw bytes through GetRawAssembly, which counts a request and
                            // asks the dispatcher, and loads those. The name is recorded even when
                            // both loads fail, so new sinks are still told about it.
                            a = Assembly.Load(nInfo.DataKey);
                        }
                        catch { }

                        if (a == null)
                        {
                            byte[] rawAssembly = GetRawAssembly(nInfo.DataKey);
                            try
                            {
                                a = Assembly.Load(rawAssembly);
                            }
                            catch { }
                        }

                        lock (m_Assemblies)
                        {
                            if (!m_Assemblies.Contains(nInfo.DataKey)) m_Assemblies.Add(nInfo.DataKey);
                        }
                    }
                }

                // The owner sink, the one named when the item was added, hears of the event first.
                // It always gets the data value, whatever its data mode.
                if (nInfo.Info.OwnerSink != null && nInfo.Info.OwnerSink.Sink != null)
                {
                    try
                    {
                        long dtimestart = DateTime.Now.Ticks;
                        nInfo.ReturnValue = nInfo.Info.OwnerSink.Sink(nInfo.Info.OwnerSink.Id, nInfo.EventInfo, nInfo.DataKey, nInfo.DataValue);
                        long dtimeend = DateTime.Now.Ticks;
                        // A DateTime tick is 100 ns, so dividing by 10000 gives milliseconds. For
                        // example, 1,500,000 ticks gives 150 ms, which is above the 100 ms limit
                        // and is logged.
                        long ddeltatime = (dtimeend - dtimestart) / 10000;
                        if (ddeltatime > 100)
                            Debug.WriteLine(string.Format("{4}ms on owner of {0} {1} for {2} {3} ",
                                nInfo.Info.Item, nInfo.Info.ItemId, nInfo.EventInfo.EventType, nInfo.DataKey == null ? string.Empty : nInfo.DataKey, ddeltatime), "Sink handling too long");

                        if (NotificationsPerSec != null) NotificationsPerSec.Increment();
                        // A non-null return from the owner ends this notification, so no
                        // subscriber is called. The finally block still sets the wait handle.
                        if (nInfo.ReturnValue != null)  return;
                    }
                    catch {   }
                }
            #endregion

                // Items flagged Private are delivered only to their owner sink, never to other
                // subscribers.
                if ((nInfo.Info.Item & DispatcherItemTypes.Private) != DispatcherItemTypes.Private)
                {
                    // Waits up to 250 ms for the sink-list lock, logs a debug message if that
                    // times out, and then waits without limit. The log only marks slow contention
                    // and does not change the outcome.
                    if (!Monitor.TryEnter(m_ClientSinks, 250))
                    {
                        Debug.WriteLine("C.NotifySinks 1", "Client lock too long");
                        Monitor.Enter(m_ClientSinks);
                    }

                    // Walks the sorted list by index and releases the lock around each callback. A
                    // sink can therefore register or unregister sinks from inside its callback
                    // without blocking on this lock. Count is re-read after the lock is retaken
                    // each pass.
                    while (sinkNo < m_ClientSinks.Count)
                    {
                        EventSink sink = null;
                        try
                        {
                            sink = m_ClientSinks.Values[sinkNo];
                        }
                        catch { }
                        Monitor.Exit(m_ClientSinks);

                        try
                        {
                            // A subscriber is called only when both its item flags and its event
                            // flags overlap the event. The owner sink is excluded here because it
                            // was already called above. The data value goes only to sinks in Data
                            // mode; the others get null.
                            if ((sink.Items & nInfo.Info.Item) != 0)
                            {
                                if ((sink.Types & nInfo.EventInfo.EventType) != 0)
                                {
                                    if (nInfo.Info.OwnerSink == null || nInfo.Info.OwnerSink.Sink == null || sink.Id != nInfo.Info.OwnerSink.Id)
                                    {
                                        long dtimestart = DateTime.Now.Ticks;
                                        nInfo.ReturnValue = sink.Sink(sink.Id, nInfo.EventInfo, nInfo.DataKey, sink.DataMode == DispatcherDataModes.Data ? nInfo.DataValue : null);
                                        long dtimeend = DateTime.Now.Ticks;
                                        long ddeltatime = (dtimeend - dtimestart) / 10000;
                                        if (ddeltatime > 100)
                                            Debug.WriteLine(string.Format("{4}ms on subscriber of {0} {1} for {2} {3} ",
                                                nInfo.Info.Item, nInfo.Info.ItemId, nInfo.EventInfo.EventType, nInfo.DataKey == null ? string.Empty : nInfo.DataKey, ddeltatime), "Sink handling too long");

                                        if (NotificationsPerSec != null) NotificationsPerSec.Increment();
                                        // As with the owner, the first subscriber to return a
                                        // non-null value ends delivery. No later sink sees the
                                        // event.
                                        if (nInfo.ReturnValue != null)
                                        {
                                            return;
                                        }

                                    }
                                }
                            }
                        }
                        catch { }

                        // Retakes the lock before the loop re-checks Count, so the loop always
                        // exits holding it, and the lock is released right after the loop.
                        sinkNo++;
                        if (!Monitor.TryEnter(m_ClientSinks, 250))
                        {
                            Debug.WriteLine("C.NotifySinks 2", "Client lock too long");
                            Monitor.Enter(m_ClientSinks);
                        }
                    }

                    Monitor.Exit(m_ClientSinks);
                }
            }
            finally
            {
                // The handle is set in finally, so a waiting caller is released even when a sink
                // throws or delivery stops early.
                if (nInfo.WaitHandle != null) nInfo.WaitHandle.Set();
            }

        }

        /// <summary>
        /// Queued by RegisterEventSink to replay current state to a newly registered sink. It sends
        /// one LoadAssembly event per recorded assembly, then one AddItem event for each cached
        /// non-private item whose type overlaps the sink's item flags. Running on the same queue as
        /// NotifySinks keeps this replay in order with events queued before it.
        /// </summary>
        private void NotifyNewSink(object state)
        {
            EventSink sink = state as EventSink;
            int infoNo = 0;
            int assemblyNo = 0;

            Monitor.Enter(m_Assemblies);
            while (assemblyNo < m_Assemblies.Count)
            {
                string assemblyName = m_Assemblies[assemblyNo];
                Monitor.Exit(m_Assemblies);

                try
                {
                    if ((sink.Types & DispatcherEventTypes.LoadAssembly) != 0)
                    {
                        // The replayed event has an empty source id and type None, and the
                        // assembly name is passed as the key.
                        sink.Sink(sink.Id, new DispatcherEventInfo("", DispatcherEventTypes.LoadAssembly, DispatcherItemTypes.None, ""), assemblyName, null);
                        if (NotificationsPerSec != null) NotificationsPerSec.Increment();
                    }
                }
                catch { }

                assemblyNo++;
                Monitor.Enter(m_Assemblies);
            }
            Monitor.Exit(m_Assemblies);

            Monitor.Enter(m_Infos);
            while (infoNo < m_Infos.Count)
            {

                ItemInfo info = null;
                try
                {
                    info = m_Infos.Values[infoNo];
                }
                catch { }
                Monitor.Exit(m_Infos);

                try
                {
                    if ((sink.Items & info.Item) != 0 && (info.Item & DispatcherItemTypes.Private) != DispatcherItemTypes.Private)
                    {
                        if ((sink.Types & DispatcherEventTypes.AddItem) != 0)
                        {
                            // The owner's sink id goes in the event so the receiver can tell who
                            // owns the item. It is an empty string when the item has no owner.
                            sink.Sink(sink.Id, new DispatcherEventInfo(info.OwnerSink == null ? "" : info.OwnerSink.Id, DispatcherEventTypes.AddItem, info.Item, info.ItemId), null, null);
                            if (NotificationsPerSec != null) NotificationsPerSec.Increment();
                        }
                    }
                }
                catch { }

                infoNo++;
                Monitor.Enter(m_Infos);
            }
            Monitor.Exit(m_Infos);
        }

        /// <summary>
        /// Expects a NotificationInfo whose DataValue is the target EventSink. It sends that sink
        /// nInfo.EventInfo once for each cached non-private item whose type overlaps the event's
        /// source type. The same event object goes out each time with a null key and value, so the
        /// sink learns how many items matched but not which ones.
        /// </summary>
        private void NotifyList(object state)
        {
            NotificationInfo nInfo = state as NotificationInfo;
            EventSink sink = nInfo.DataValue as EventSink;
            int infoNo = 0;

            Monitor.Enter(m_Infos);
            try
            {
                while (infoNo < m_Infos.Count)
                {
                    ItemInfo info = null;
                    try
                    {
                        info = m_Infos.Values[infoNo];
                    }
                    catch { }
                    Monitor.Exit(m_Infos);

                    try
                    {
                        if ((nInfo.EventInfo.SourceType & info.Item) != 0 && (info.Item & DispatcherItemTypes.Private) != DispatcherItemTypes.Private)
                        {
                            sink.Sink(sink.Id, nInfo.EventInfo, null, null);
                            if (NotificationsPerSec != null) NotificationsPerSec.Increment();
                        }
                    }
                    catch { }

                    infoNo++;
                    Monitor.Enter(m_Infos);
                }
            }
            finally
            {
                // Releasing here balances the Enter taken before the loop or at the end of its
                // last pass. The wait handle is then set even if the walk threw.
                Monitor.Exit(m_Infos);

                if (nInfo.WaitHandle != null) nInfo.WaitHandle.Set();
            }
        }

        // **IDispatcher
        #region IDispatcher Members

        public string RegisterEventSink(DispatcherItemTypes items, DispatcherEventTypes types, DispatcherDataModes dataMode, string sinkId, DispatcherSinkDelegate sink)
        {
            // Widens the single remote registration only when something new is asked for: the
            // first registration, new item or event flags, or a higher data mode. For example, if
            // the merged items are Services and a sink asks for Services|Agents, then items &
            // m_SinkItems is Services, which is not equal to items. Agents is therefore added and
            // the remote side is re-registered. Narrowing happens only in UnregisterEventSink.
            string actualSinkId = sinkId;

            bool needToUpdate = false;

            lock (m_ClientSinks)
            {
                if (m_SinkId == null)
                {
                    m_SinkId = Guid.NewGuid().ToString("N");
                    needToUpdate = true;
                }

                if ((items & m_SinkItems) != items)
                {
                    m_SinkItems |= items;
                    needToUpdate = true;
                }
                if ((types & m_SinkTypes) != types)
                {
                    m_SinkTypes |= types;
                    needToUpdate = true;
                }
                // Data modes are compared by their numeric value, and the higher value is kept for
                // the merged registration.
                if (dataMode > m_SinkDataMode)
                {
                    m_SinkDataMode = dataMode;
                    needToUpdate = true;
                }

                if (needToUpdate)
                {
                    // The subclass may return a different id, which then replaces m_SinkId for
                    // every later call.
                    m_SinkId = DoRegisterEventSink(m_SinkItems, m_SinkTypes, m_SinkDataMode, m_SinkId);
                }

                // A null or empty caller id gets a fresh GUID in "N" format: 32 hex digits with no
                // dashes. It is returned so the caller can unregister later.
                if (string.IsNullOrEmpty(actualSinkId)) actualSinkId = Guid.NewGuid().ToString("N");

                // Registering an id that already exists replaces the earlier sink instead of
                // failing on a duplicate key.
                if (m_ClientSinks.ContainsKey(actualSinkId))
                    m_ClientSinks.Remove(actualSinkId);
                EventSink clSink = new EventSink(actualSinkId, items, types, dataMode, sink);
                m_ClientSinks.Add(actualSinkId, clSink);

                // Queued while the lock is still held, so the replay for this sink takes its place
                // in the queue before any later event.
                m_NotificationThread.Enqueue(clSink, NotifyNewSink);
            }

            return actualSinkId;
        }

        /// <summary>
        /// Unknown ids are ignored. Removing the last sink drops the remote registration and clears
        /// m_SinkId. Otherwise it rebuilds the union from the remaining sinks and re-registers only
        /// if that union changed, which is how the remote filter narrows.
        /// </summary>
        public void UnregisterEventSink(string sinkId)
        {
            lock (m_ClientSinks)
            {
                if (m_ClientSinks.ContainsKey(sinkId))
                {
                    m_ClientSinks.Remove(sinkId);

                    DispatcherItemTypes sinkItems = DispatcherItemTypes.None;
                    DispatcherEventTypes sinkTypes = DispatcherEventTypes.LoadAssembly;
                    DispatcherDataModes dataMode = DispatcherDataModes.NoData;

                    if (m_ClientSinks.Count == 0)
                    {
                        DoUnregisterEventSink(m_SinkId);
                        m_SinkId = null;
                    }
                    else
                    {
                        for (int n = 0; n < m_ClientSinks.Count; n++)
                        {
                            EventSink clSink = m_ClientSinks.Values[n];
                            sinkItems |= clSink.Items;
                            sinkTypes |= clSink.Types;
                            if (clSink.DataMode > dataMode) dataMode = clSink.DataMode;
                        }
                        if (sinkItems != m_SinkItems || sinkTypes != m_SinkTypes || dataMode != m_SinkDataMode)
                        {
                            m_SinkItems = sinkItems;
                            m_SinkTypes = sinkTypes;
                            m_SinkDataMode = dataMode;

                            m_SinkId = DoRegisterEventSink(m_SinkItems, m_SinkTypes, m_SinkDataMode, m_SinkId);
                        }
                    }
                }
            }
        }

        #endregion

        // **IDispatcher
        #region IDispatcher Members

        public bool AddItem(DispatcherItemTypes item, string itemId, string ownerSinkId)
        {
            // An id already in the cache is rejected without asking the dispatcher. The owner sink
            // is looked up by id, and an unknown id leaves no owner. The cache check and the
            // insert use separate locks around DoAddItem, so an AddItem event passed to
            // DispatchEvent in between may have cached the item already; the else branch then only
            // attaches the owner.
            ItemInfo info = null;
            EventSink ownerSink = null;

            if (RequestsPerSec != null)
            {
                try
                {
                    RequestsPerSec.Increment();
                }
                catch { }
            }

            lock (m_Infos)
            {
                // The cache is keyed by id only, so the same id under a different item type also
                // counts as already present.
                if (m_Infos.TryGetValue(itemId, out info))
                    return false;
            }

            if (ownerSinkId != null)
            {
                lock (m_ClientSinks)
                {
                    m_ClientSinks.TryGetValue(ownerSinkId, out ownerSink);
                }
            }

            if (DoAddItem(item, itemId))
            {
                lock (m_Infos)
                {
                    if (!m_Infos.ContainsKey(itemId))
                    {
                        m_Infos.Add(itemId, new ItemInfo(item, itemId, ownerSink));
                        ItemsCounter.Increment(item);
                    }
                    else
                    {
                        m_Infos[itemId].OwnerSink = ownerSink;
                    }
                }

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The cache entry is dropped whether or not DoRemoveItem succeeded, so the next read for
        /// that id goes back to the dispatcher. The counter is decremented under the type passed by
        /// the caller.
        /// </summary>
        public bool RemoveItem(DispatcherItemTypes item, string itemId)
        {
            if (RequestsPerSec != null)
            {
                try
                {
                    RequestsPerSec.Increment();
                }
                catch { }
            }

            bool result = DoRemoveItem(item, itemId);

            lock (m_Infos)
            {
                if (m_Infos.ContainsKey(itemId))
                {
                    m_Infos.Remove(itemId);
                    ItemsCounter.Decrement(item);
                }
            }


            return result;
        }

        #endregion

        // **IDispatcher
        #region IDispatcher Members

        public bool LockItem(DispatcherItemTypes item, string itemId)
        {
            // Locking keeps no local state; the result comes straight from the subclass.
            if (RequestsPerSec != null)
            {
                try
                {
                    RequestsPerSec.Increment();
                }
                catch { }
            }

            return DoLockItem(item, itemId);
        }

        #endregion

        // **IDispatcher
        #region IDispatcher Members

        public bool UnlockItem(DispatcherItemTypes item, string itemId)
        {
            // Like LockItem, this keeps no local state and returns the subclass result.
            if (RequestsPerSec != null)
            {
                try
                {
                    RequestsPerSec.Increment();
                }
                catch { }
            }

            return DoUnlockItem(item, itemId);
        }

        #endregion

        // **IDispatcher
        #region IDispatcher Members

        public IDispatcherItem[] ListItems(DispatcherItemTypes item)
        {
            if (RequestsPerSec != null)
            {
                try
                {
                    RequestsPerSec.Increment();
                }
                catch { }
            }

            // Answers from the cache only when the merged registration covers the type and
            // includes both AddItem and RemoveItem events, because only then does DispatchEvent
            // keep cache membership current. Matching uses ==, so asking for a combined flag value
            // returns only items cached with exactly that value.
            lock (m_Infos)
            {
                if ((m_SinkItems & item) != 0 && (m_SinkTypes & DispatcherEventTypes.AddItem) != 0 && (m_SinkTypes & DispatcherEventTypes.RemoveItem) != 0)
                {
                    List<IDispatcherItem> items = new List<IDispatcherItem>();
                    foreach (ItemInfo info in m_Infos.Values)
                    {
                        if (info.Item == item)
                            items.Add(new BaseDispatcherItem(info.Item, info.ItemId));
                    }

                    return items.ToArray();
                }
            }

            return DoListItems(item);
        }

        #endregion

        // **IDispatcher
        #region IDispatcher Members

        public bool SetItemData(DispatcherItemTypes item, string itemId, string key, object value)
        {
            if (RequestsPerSec != null)
            {
                try
                {
                    RequestsPerSec.Increment();
                }
                catch { }
            }

            // Delegates to the overload below with persistent set to false.
            return SetItemData(item, itemId, key, value, false);
        }

        #endregion

        // **IDispatcher
        #region IDispatcher Members

        public bool SetItemData(DispatcherItemTypes item, string itemId, string key, object value, bool persistent)
        {
            if (RequestsPerSec != null)
            {
                try
                {
                    RequestsPerSec.Increment();
                }
                catch { }
            }

            // After a successful write, the value is cached, and an entry with no owner is created
            // if the id is unknown. A later GetItemData can then answer from the cache when its
            // conditions allow. A failed write leaves the cache untouched.
            bool result = DoSetItemData(item, itemId, key, value, persistent);
            if (result)
            {
                lock (m_Infos)
                {
                    ItemInfo info = null;
                    if (!m_Infos.TryGetValue(itemId, out info))
                    {
                        m_Infos.Add(itemId, info = new ItemInfo(item, itemId, null));
                        ItemsCounter.Increment(item);
                    }
                    info.SetData(key, value);
                }
            }

            return result;
        }

        #endregion

        // **IDispatcher
        #region IDispatcher Members

        public bool SetItemData(DispatcherItemTypes item, string itemId, string[] key, object[] value)
        {
            // Delegates to the array overload below with persistent set to false.
            return SetItemData(item, itemId, key, value, false);
        }

        #endregion

        // **IDispatcher
        #region IDispatcher Members

        public bool SetItemData(DispatcherItemTypes item, string itemId, string[] key, object[] value, bool persistent)
        {
            if (RequestsPerSec != null)
            {
                try
                {
                    RequestsPerSec.Increment();
                }
                catch { }
            }

            bool result = DoSetItemData(item, itemId, key, value, persistent);
            if (result)
            {
                lock (m_Infos)
                {
                    ItemInfo info = null;
                    if (!m_Infos.TryGetValue(itemId, out info))
                    {
                        m_Infos.Add(itemId, info = new ItemInfo(item, itemId, null));
                        ItemsCounter.Increment(item);
                    }
                    // Keys and values are paired by index, and the loop is bounded by key.Length.
                    for (int n = 0; n < key.Length; n++)
                    {
                        info.SetData(key[n], value[n]);
                    }
                }
            }

            return result;
        }

        #endregion

        // **IDispatcher
        #region IDispatcher Members

        public bool TriggerItem(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (RequestsPerSec != null)
            {
                try
                {
                    RequestsPerSec.Increment();
                }
                catch { }
            }

            // Fire-and-forget trigger; only the subclass's success flag comes back.
            return DoTriggerItem(item, itemId, triggerId, parameters);
        }

        #endregion

        // **IDispatcher
        #region IDispatcher Members

        public object ExecuteItem(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
        {
            if (RequestsPerSec != null)
            {
                try
                {
                    RequestsPerSec.Increment();
                }
                catch { }
            }

            // Like TriggerItem, but it returns the subclass's result object.
            return DoExecuteItem(item, itemId, triggerId, parameters);
        }

        #endregion

        // **IDispatcher
        #region IDispatcher Members

        public object GetItemData(DispatcherItemTypes item, string itemId, string key)
        {
            if (RequestsPerSec != null)
            {
                try
                {
                    RequestsPerSec.Increment();
                }
                catch { }
            }

            // The cached value is used only when the item is cached and the merged registration
            // covers its type, includes ChangeData and uses Data mode, because then DispatchEvent
            // stores every change. In any other case, including a key missing from the cache, the
            // value is fetched. If the item is cached, the fetched value is stored for the next
            // read.
            ItemInfo info = null;
            object value = null;

            lock (m_Infos)
            {
                if (m_Infos.TryGetValue(itemId, out info))
                {
                    if ((m_SinkItems & item) != 0 && (m_SinkTypes & DispatcherEventTypes.ChangeData) != 0 && m_SinkDataMode == DispatcherDataModes.Data)
                    {
                        if (info.GetData(key, out value))
                            return value;
                    }
                }
            }

            value = DoGetItemData(item, itemId, key);
            if (info != null)
            {
                info.SetData(key, value);
            }

            return value;
        }

        #endregion

        // **IDispatcher
        #region IDispatcher Members

        public IDispatcherData[] ListItemData(DispatcherItemTypes item, string itemId)
        {
            if (RequestsPerSec != null)
            {
                try
                {
                    RequestsPerSec.Increment();
                }
                catch { }
            }

            ItemInfo info = null;

            // Uses the same conditions as GetItemData and returns whatever keys the cache holds
            // for the item. Otherwise the subclass lists the data.
            lock (m_Infos)
            {
                if (m_Infos.TryGetValue(itemId, out info))
                {
                    if ((m_SinkItems & item) != 0 && (m_SinkTypes & DispatcherEventTypes.ChangeData) != 0 && m_SinkDataMode == DispatcherDataModes.Data)
                    {
                        return info.ListData();
                    }
                }
            }

            return DoListItemData(item, itemId);
        }

        #endregion

        // **IDispatcher
        #region IDispatcher Members

        public object[] GetItemData(DispatcherItemTypes item, string itemId, string[] keys)
        {
            if (RequestsPerSec != null)
            {
                try
                {
                    RequestsPerSec.Increment();
                }
                catch { }
            }
            // The cached values are used all or nothing. With keys {a, b} and only a cached,
            // values is reset to null and a single DoGetItemData call fetches both. Fetched values
            // are stored with AddData only when the caching conditions held, unlike the single-key
            // overload, which stores a value whenever the item is cached.
            ItemInfo info = null;
            bool cacheValue = false;

            lock (m_Infos)
            {
                if (m_Infos.TryGetValue(itemId, out info))
                {
                    if ((m_SinkItems & item) != 0 && (m_SinkTypes & DispatcherEventTypes.ChangeData) != 0 && m_SinkDataMode == DispatcherDataModes.Data)
                    {
                        cacheValue = true;

                    }
                }
            }

            object[] values = null;

            if (cacheValue)
            {
                values = new object[keys.Length];
                for (int n = 0; n < keys.Length; n++)
                {
                    if (!info.GetData(keys[n], out values[n]))
                    {
                        values = null;
                        break;
                    }
                }
            }

            if(values == null)
            {
                values = DoGetItemData(item, itemId, keys);
                if (cacheValue)
                {
                    for (int n = 0; n < keys.Length; n++)
                    {
                        info.AddData(keys[n], values[n]);
                    }
                }
            }

            return values;
        }

        #endregion

        // **IDispatcher
        #region IDispatcher Members

        public bool LoadDynamicAssembly(string fullName)
        {
            if (RequestsPerSec != null)
            {
                try
                {
                    RequestsPerSec.Increment();
                }
                catch { }
            }

            // Returns exactly the subclass result.
            if(DoLoadDynamicAssembly(fullName))
                return true;
            else
                return false;
        }

        public bool LoadDynamicAssembly(string fullName, byte[] rawAssembly)
        {
            // This overload passes straight through without incrementing RequestsPerSec.
            return DoLoadDynamicAssembly(fullName, rawAssembly);
        }

        #endregion

        // **IDispatcher
        #region IDispatcher Members

        public byte[] GetRawAssembly(string fullName)
        {
            if (RequestsPerSec != null)
            {
                try
                {
                    RequestsPerSec.Increment();
                }
                catch { }
            }

            // Also called from NotifySinks when an assembly cannot be loaded by name.
            return DoGetRawAssembly(fullName);
        }

        #endregion

        #region IDispatcher Members


        /// <summary>
        /// Opaque data is not supported here; both methods throw NotSupportedException for every
        /// input.
        /// </summary>
        public bool GetItemOpaqueData(DispatcherItemTypes item, string itemId, string key, out byte[] value)
        {
            throw new NotSupportedException();
        }

        public bool SetItemOpaqueData(DispatcherItemTypes item, string itemId, string key, byte[] value)
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Subclasses call this for each event from the dispatcher. An unknown source id gets a new
        /// ItemInfo that is cached unless the event is RemoveItem. A known id with a RemoveItem
        /// event is removed from the cache, but its info still travels with the notification so the
        /// owner sink is reached. Masking with All keeps bits outside All from affecting which case
        /// is chosen.
        /// </summary>
        protected void DispatchEvent(DispatcherEventInfo eventInfo, string key, object value)
        {
            ItemInfo info = null;
            lock (m_Infos)
            {
                if (!m_Infos.TryGetValue(eventInfo.SourceId, out info))
                {
                    info = new ItemInfo(eventInfo.SourceType, eventInfo.SourceId, null);
                    if ((eventInfo.EventType & DispatcherEventTypes.All) != DispatcherEventTypes.RemoveItem)
                    {
                        m_Infos.Add(eventInfo.SourceId, info);
                        ItemsCounter.Increment(info.Item);
                    }
                }
                else if (((eventInfo.EventType & DispatcherEventTypes.All)) == DispatcherEventTypes.RemoveItem)
                {
                    m_Infos.Remove(eventInfo.SourceId);
                    ItemsCounter.Decrement(eventInfo.SourceType);
                }
            }

            if (info != null)
            {
                // A ChangeData event stores the new value, which keeps the cache behind
                // GetItemData and ListItemData current.
                if ((eventInfo.EventType & DispatcherEventTypes.All) == DispatcherEventTypes.ChangeData)
                {
                    info.SetData(key, value);
                }
            }

            // The event is queued for NotifySinks on the notification thread. The last argument is
            // true when the event carries the Persistent flag.
            m_NotificationThread.Enqueue(new NotificationInfo(eventInfo, info, key, value, (eventInfo.EventType & DispatcherEventTypes.Persistent) != 0));
        }

        #region IDispatcher Members


        public IDispatcherBatch BeginBatch()
        {
            // Batches are handled entirely by the subclass.
            return DoBeginBatch();
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Runs its body once, guarded by m_Disposed. It turns async mode off through the subclass,
        /// then stops the notification thread and ignores any error from that. The method is
        /// virtual, so subclasses can add their own cleanup.
        /// </summary>
        public virtual void Dispose()
        {
            if (!m_Disposed)
            {
                m_Disposed = true;
                AsyncMode = false;
                try
                {
                    m_NotificationThread.Stop();
                }
                catch { }
                GC.SuppressFinalize(this);
            }
        }

        #endregion
    }
}
