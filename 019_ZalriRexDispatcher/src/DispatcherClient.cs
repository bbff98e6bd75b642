/*
 * Connects a caller to an IDispatcher as a named event sink and forwards data-access calls to it.
 * Assigning the Dispatcher property unregisters the sink from any previous dispatcher and
 * registers OnDispatcherEvent with the new one, using the sink id and filters fixed at
 * construction. Incoming item add and remove events raise public events. Trigger, execute and
 * data-change events first raise their public event and then look up keyed handlers at three
 * levels: one item instance, then one item type, then the bare key. Dispose releases the two
 * reader-writer locks and unregisters the sink.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace ZalriRex.Dispatcher
{
    /// <summary>
    /// Plays two roles: on the sink side it receives dispatcher events and routes them, and on the
    /// caller side it mirrors dispatcher operations. The finalizer and Dispose share one cleanup
    /// path guarded by m_Disposed.
    /// </summary>
    public class DispatcherClient : IDispatcherClient, IDisposable
    {
        #region Fields
        /// <summary>
        /// Current dispatcher. It stays null until assigned, and the forwarding methods below
        /// dereference it without a check, so they require a dispatcher to be attached first.
        /// </summary>
        private IDispatcher m_Dispatcher;
        /// <summary>
        /// Sink identity passed to RegisterEventSink, UnregisterEventSink and AddItem. It is set
        /// only by the primary constructor, where the chained constructors supply a fresh GUID.
        /// </summary>
        private string m_SinkId;
        /// <summary>
        /// These three filters are set only in the primary constructor and are re-sent unchanged
        /// each time the Dispatcher property attaches a dispatcher, so changing dispatcher never
        /// changes what the sink registers for.
        /// </summary>
        private DispatcherItemTypes m_SinkItems;
        private DispatcherEventTypes m_SinkTypes;
        private DispatcherDataModes m_SinkDataMode;
        #endregion

        #region Constructor / Destructor
        // 不挂接Dispatcher的默认构造函数
        public DispatcherClient()
            : this(null, DispatcherItemTypes.None, DispatcherEventTypes.None, DispatcherDataModes.NoData)
        { }

        // Data access only (get/set item data): the sink takes no items and no events.
        public DispatcherClient(IDispatcher dispatcher)
            : this(dispatcher, DispatcherItemTypes.None, DispatcherEventTypes.None, DispatcherDataModes.NoData)
        { }

        // 析构函数
        ~DispatcherClient()
        {
            // Runs only if Dispose was never called, since Dispose suppresses finalization. The
            // m_Disposed flag turns a repeated call into a no-op.
            Dispose();
        }

        // 不挂接Dispatcher并自动生成Sink Id的构造函数
        public DispatcherClient(
            DispatcherItemTypes items,
            DispatcherEventTypes types,
            DispatcherDataModes dataMode)
            : this(null, items, types, dataMode, Guid.NewGuid().ToString("N"))
        { }

        // 可销毁释放标记
        private bool m_Disposed = false;
        // Triggers的读写操作锁
        private ReaderWriterLockSlim m_RWLS_Triggers = new ReaderWriterLockSlim();
        // DataChanges的读写操作锁
        private ReaderWriterLockSlim m_RWLS_DataChanges = new ReaderWriterLockSlim();
        // 保存Trigger的操作信息索引
        private SortedList<string, Delegate> m_Triggers = new SortedList<string, Delegate>();
        // 保存data change的操作信息索引
        private SortedList<string, Delegate> m_DataChanges = new SortedList<string, Delegate>();
        // 保存execute的操作信息索引
        private SortedList<string, Delegate> m_Executes = new SortedList<string, Delegate>();
        #endregion


        #region Helper Methods
        // ==========================================
        // Primary constructor.
        // All others chain to this one, possibly through
        // several layers of chaining.
        // ==========================================
        public DispatcherClient(
            IDispatcher dispatcher,
            DispatcherItemTypes items,
            DispatcherEventTypes types,
            DispatcherDataModes dataMode,
            string sinkId)
        {
            // Field initializers, including the two locks and three tables, run before this body
            // even though they are declared later in the class, so they exist before the
            // Dispatcher setter below registers the sink.
            m_SinkId = sinkId;
            m_SinkItems = items;
            m_SinkTypes = types;
            m_SinkDataMode = dataMode;
            // Assigned last and through the property, not the field, so registration sees the sink
            // id and filters stored above. A null dispatcher equals the initial field value, so
            // the client is left unregistered.
            Dispatcher = dispatcher;
        }

        /// <summary>
        /// Gives each client a unique sink id: a GUID in "N" format, which is 32 hex digits with no
        /// hyphens. The parameterless and single-dispatcher constructors also reach this overload.
        /// </summary>
        public DispatcherClient(
            IDispatcher dispatcher,
            DispatcherItemTypes items,
            DispatcherEventTypes types,
            DispatcherDataModes dataMode)
            : this(dispatcher, items, types, dataMode, Guid.NewGuid().ToString("N"))
        { }

        //
        // 内部使用的处理函数
        //
        private object OnDispatcherEvent(string targetSinkId, DispatcherEventInfo eventInfo, string dataKey, object dataValue)
        {
            // Masking with All drops any bits outside All before matching. A masked value that
            // equals none of the five cases falls to default, and the method returns null.
            switch (eventInfo.EventType & DispatcherEventTypes.All)
            {
                case DispatcherEventTypes.AddItem:
                    OnAddItem(eventInfo.SourceType, eventInfo.SourceId);
                    break;
                case DispatcherEventTypes.RemoveItem:
                    OnRemoveItem(eventInfo.SourceType, eventInfo.SourceId);
                    break;
                case DispatcherEventTypes.ChangeData:
                    OnDataChangeEvent(eventInfo, dataKey, dataValue);
                    break;
                case DispatcherEventTypes.Trigger:
                    OnTriggerEvent(eventInfo, dataKey, dataValue);
                    break;
                case DispatcherEventTypes.Execute:
                    // Only Execute hands a result back to the dispatcher; that result is whatever
                    // OnExecuteEvent settles on, possibly null.
                    return OnExecuteEvent(eventInfo, dataKey, dataValue);
                default:
                    break;
            }

            return null;
        }

        //
        // 内部使用的处理函数
        //
        private void OnTriggerEvent(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            //
            // 处理 Trigger 事件的顺序：
            // (1) 特定对象ID的Trigger
            // (2) 对象类型一致且ID为空串的Trigger
            // (3) 无具体对象类型但ID相同的Trigger
            //
            string triggerIndex = ((int)eventInfo.SourceType).ToString() + "##" + eventInfo.SourceId + "##" + triggerId;
            // The key built above has the form type##id##trigger, with the item type written as
            // its integer value. For example, item type 4 with id "A1" and trigger "open" gives
            // "4##A1##open", which matches what RegisterTriggerTarget stores for that item type
            // and id.
            Delegate traceDelegate = null;
            // 首先处理专门为特定对象实例挂接的处理函数
            OnTrigger(eventInfo.SourceType, eventInfo.SourceId, triggerId, parameters);
            // 之后处理全局Trigger
            m_RWLS_Triggers.EnterReadLock();
            // The read lock is held only for the lookup and released before the handler runs. A
            // handler can therefore call RegisterTriggerTarget, which takes the write lock,
            // without ReaderWriterLockSlim raising a lock recursion error.
            try
            {
                m_Triggers.TryGetValue(triggerIndex, out traceDelegate);
            }
            finally
            {
                m_RWLS_Triggers.ExitReadLock();
            }
            if (traceDelegate != null)
            {
                // Handlers registered as DispatcherTriggerDelegate are called directly with type,
                // id, trigger and parameters. Any other delegate, as stored by the
                // DispatcherEventDelegate overloads, is called through DynamicInvoke with the
                // event info instead. Exceptions are swallowed so the next stage still runs.
                try
                {
                    // 根据委托类型的情况调用对应类型的函数
                    if (traceDelegate is DispatcherTriggerDelegate)
                        ((DispatcherTriggerDelegate)traceDelegate)(eventInfo.SourceType, eventInfo.SourceId, triggerId, parameters);
                    else
                        traceDelegate.DynamicInvoke(eventInfo, triggerId, parameters);
                }
                catch { }
            }

            // 接着处理只绑定了特定Trigger的对象
            traceDelegate = null;
            // Type-wide key with an empty id between the separators: type 4 and trigger "open"
            // give "4####open". It matches a registration for that item type made with a null or
            // empty item id.
            triggerIndex = ((int)eventInfo.SourceType).ToString() + "####" + triggerId;
            m_RWLS_Triggers.EnterReadLock();
            try
            {
                m_Triggers.TryGetValue(triggerIndex, out traceDelegate);
            }
            finally
            {
                m_RWLS_Triggers.ExitReadLock();
            }
            if (traceDelegate != null)
            {
                try
                {
                    // 根据委托类型的情况调用对应类型的函数
                    if (traceDelegate is DispatcherTriggerDelegate)
                        ((DispatcherTriggerDelegate)traceDelegate)(eventInfo.SourceType, eventInfo.SourceId, triggerId, parameters);
                    else
                        traceDelegate.DynamicInvoke(eventInfo, triggerId, parameters);
                }
                catch { }
            }

            // 最后处理工作组广播的通用全局Trigger
            traceDelegate = null;
            m_RWLS_Triggers.EnterReadLock();
            try
            {
                // Bare trigger id, the key used when a handler was registered with
                // DispatcherItemTypes.None. After the ItemTriggered event, up to three stored
                // handlers can thus run for one trigger, from the most specific key to the least.
                m_Triggers.TryGetValue(triggerId, out traceDelegate);
            }
            finally
            {
                m_RWLS_Triggers.ExitReadLock();
            }
            if (traceDelegate != null)
            {
                try
                {
                    // 根据委托类型的情况调用对应类型的函数
                    if (traceDelegate is DispatcherTriggerDelegate)
                        ((DispatcherTriggerDelegate)traceDelegate)(eventInfo.SourceType, eventInfo.SourceId, triggerId, parameters);
                    else
                        traceDelegate.DynamicInvoke(eventInfo, triggerId, parameters);
                }
                catch { }
            }
        }

        // 
        // 内部使用的处理函数
        //
        private object OnExecuteEvent(DispatcherEventInfo eventInfo, string triggerId, object parameters)
        {
            //
            // 处理 Execute 事件的顺序：
            // (1) 特定对象ID的Execute
            // (2) 对象类型一致且ID为空串的Execute
            // (3) 无具体对象类型但ID相同的Execute
            //
            string triggerIndex = ((int)eventInfo.SourceType).ToString() + "##" + eventInfo.SourceId + "##" + triggerId;
            // Keys use the same three forms as triggers, but they are looked up in m_Executes,
            // which uses its own lock.
            Delegate traceDelegate = null;
            // Holds the latest result. It starts as the ItemExecuted result, and each stage whose
            // handler is found and returns normally overwrites it, even with null. A found
            // instance handler therefore replaces a non-null event result.
            object returnValue = null;

            // 首先处理专门为特定对象实例挂接的处理函数
            returnValue = OnExecute(eventInfo.SourceType, eventInfo.SourceId, triggerId, parameters);

            // 之后处理全局Execute
            lock (m_Executes)
            {
                // Execute lookups are guarded by a plain monitor on the table itself, unlike the
                // reader-writer locks used for triggers and data changes. The lock is released
                // before the handler runs.
                m_Executes.TryGetValue(triggerIndex, out traceDelegate);
            }
            if (traceDelegate != null)
            {
                // If the handler throws, the assignment never happens and returnValue keeps its
                // previous value, so a failing handler neither clears nor sets the result.
                try
                {
                    // 根据委托类型的情况调用对应类型的函数
                    if (traceDelegate is DispatcherExecuteDelegate)
                        returnValue = ((DispatcherExecuteDelegate)traceDelegate)(eventInfo.SourceType, eventInfo.SourceId, triggerId, parameters);
                    else
                        returnValue = traceDelegate.DynamicInvoke(eventInfo, triggerId, parameters);
                }
                catch { }
            }

            // 如果进程返回了非空值，就直接返回，不再处理后续的Execute
            if (returnValue != null)
                return returnValue;

            // 接着处理只绑定了特定Trigger的对象
            traceDelegate = null;
            // Reached only when everything so far produced null. The type-wide key then gets its
            // turn, e.g. "4####run" for item type 4 and execute id "run".
            triggerIndex = ((int)eventInfo.SourceType).ToString() + "####" + triggerId;
            lock (m_Executes)
            {
                m_Executes.TryGetValue(triggerIndex, out traceDelegate);
            }
            if (traceDelegate != null)
            {
                try
                {
                    // 根据委托类型的情况调用对应类型的函数
                    if (traceDelegate is DispatcherExecuteDelegate)
                        returnValue = ((DispatcherExecuteDelegate)traceDelegate)(eventInfo.SourceType, eventInfo.SourceId, triggerId, parameters);
                    else
                        returnValue = traceDelegate.DynamicInvoke(eventInfo, triggerId, parameters);
                }
                catch { }
            }

            // 如果进程返回了非空值，就直接返回，不再处理后续的Execute
            if (returnValue != null)
                return returnValue;

            // 最后处理工作组广播的通用全局Execute
            traceDelegate = null;
            lock (m_Executes)
            {
                // Last stage, keyed by the bare execute id; its result, null included, is returned
                // as it is.
                m_Executes.TryGetValue(triggerId, out traceDelegate);
            }
            if (traceDelegate != null)
            {
                try
                {
                    // 根据委托类型的情况调用对应类型的函数
                    if (traceDelegate is DispatcherExecuteDelegate)
                        returnValue = ((DispatcherExecuteDelegate)traceDelegate)(eventInfo.SourceType, eventInfo.SourceId, triggerId, parameters);
                    else
                        returnValue = traceDelegate.DynamicInvoke(eventInfo, triggerId, parameters);
                }
                catch { }
            }

            return returnValue;
        }

        //
        // 内部使用的处理函数
        //
        private void OnDataChangeEvent(DispatcherEventInfo eventInfo, string dataKey, object dataValue)
        {
            //
            // 处理 DataChange 事件的顺序：
            // (1) 特定对象ID的DataChange
            // (2) 对象类型一致且ID为空串的DataChange
            // (3) 无具体对象类型但Key相同的DataChange
            //
            string traceIndex = ((int)eventInfo.SourceType).ToString() + "##" + eventInfo.SourceId + "##" + dataKey;
            // Data changes use the same three key forms, with the data key in place of a trigger
            // id. The DataChanged event runs first, through OnDataChange.
            Delegate traceDelegate = null;

            // 首先处理专门为特定对象实例挂接的处理函数
            OnDataChange(eventInfo.SourceType, eventInfo.SourceId, dataKey, dataValue);

            // 之后处理全局DataChange
            m_RWLS_DataChanges.EnterReadLock();
            try
            {
                m_DataChanges.TryGetValue(traceIndex, out traceDelegate);
            }
            finally
            {
                m_RWLS_DataChanges.ExitReadLock();
            }
            if (traceDelegate != null)
            {
                // Each keyed handler is timed with DateTime.Now ticks so that a slow one can be
                // reported. The timing spans the swallowing try block, so it also covers a handler
                // that throws.
                Int64 traceTick = System.DateTime.Now.Ticks;
                try
                {
                    // 根据委托类型的情况调用对应类型的函数
                    if (traceDelegate is DispatcherDataDelegate)
                        ((DispatcherDataDelegate)traceDelegate)(eventInfo.SourceType, eventInfo.SourceId, dataKey, dataValue);
                    else
                        traceDelegate.DynamicInvoke(eventInfo, dataKey, dataValue);
                }
                catch { }

                Int64 traceTickMed = System.DateTime.Now.Ticks;
                // Ticks are 100-nanosecond units and TicksPerMillisecond is 10,000, so a
                // difference of 1,234,567 ticks gives 123 ms. Integer division truncates, so
                // 1,009,999 ticks gives 100 and is not reported.
                Int64 traceTickDiv = (traceTickMed - traceTick) / TimeSpan.TicksPerMillisecond;
                // Reports only above 100 ms, naming the handler's declaring type and method.
                // Debug.WriteLine is compiled in only when DEBUG is defined, so release builds log
                // nothing. The elapsed time is format argument {4} but is printed first.
                if (traceTickDiv > 100)
                    System.Diagnostics.Debug.WriteLine(string.Format(
                        "{4}ms on registered target of {0} {1} for {2} {3} at {5}.{6} ",
                        eventInfo.SourceType,
                        eventInfo.SourceId,
                        eventInfo.EventType,
                        dataKey == null ? "" : dataKey,
                        traceTickDiv,
                        traceDelegate.Method.DeclaringType.Name,
                        traceDelegate.Method.Name), "Client Sink handling too long");
            }

            // 接着处理只绑定了特定Data Key匹配的对象
            traceDelegate = null;
            // Type-wide data key, e.g. "4####Level" for item type 4 and data key "Level". It
            // matches registrations for that type made with no item id.
            traceIndex = ((int)eventInfo.SourceType).ToString() + "####" + dataKey;
            m_RWLS_DataChanges.EnterReadLock();
            try
            {
                m_DataChanges.TryGetValue(traceIndex, out traceDelegate);
            }
            finally
            {
                m_RWLS_DataChanges.ExitReadLock();
            }
            if (traceDelegate != null)
            {
                Int64 traceTick = System.DateTime.Now.Ticks;
                try
                {
                    // 根据委托类型的情况调用对应类型的函数
                    if (traceDelegate is DispatcherDataDelegate)
                        ((DispatcherDataDelegate)traceDelegate)(eventInfo.SourceType, eventInfo.SourceId, dataKey, dataValue);
                    else
                        traceDelegate.DynamicInvoke(eventInfo, dataKey, dataValue);
                }
                catch { }

                Int64 traceTickMed = System.DateTime.Now.Ticks;
                Int64 traceTickDiv = (traceTickMed - traceTick) / TimeSpan.TicksPerMillisecond;
                if (traceTickDiv > 100)
                    System.Diagnostics.Debug.WriteLine(string.Format(
                        "{4}ms on registered target of {0} {1} for {2} {3} at {5}.{6} ",
                        eventInfo.SourceType,
                        eventInfo.SourceId,
                        eventInfo.EventType,
                        dataKey == null ? "" : dataKey,
                        traceTickDiv,
                        traceDelegate.Method.DeclaringType.Name,
                        traceDelegate.Method.Name), "Client Sink handling too long");
            }

            // 最后处理工作组广播的功用全局通用DataChange
            traceDelegate = null;
            m_RWLS_DataChanges.EnterReadLock();
            try
            {
                // Bare data key, as stored by the registrations that pass
                // DispatcherItemTypes.None.
                m_DataChanges.TryGetValue(dataKey, out traceDelegate);
            }
            finally
            {
                m_RWLS_DataChanges.ExitReadLock();
            }
            if (traceDelegate != null)
            {
                Int64 traceTick = System.DateTime.Now.Ticks;
                try
                {
                    // 根据委托类型的情况调用对应类型的函数
                    if (traceDelegate is DispatcherDataDelegate)
                        ((DispatcherDataDelegate)traceDelegate)(eventInfo.SourceType, eventInfo.SourceId, dataKey, dataValue);
                    else
                        traceDelegate.DynamicInvoke(eventInfo, dataKey, dataValue);
                }
                catch { }

                Int64 traceTickMed = System.DateTime.Now.Ticks;
                Int64 traceTickDiv = (traceTickMed - traceTick) / TimeSpan.TicksPerMillisecond;
                if (traceTickDiv > 100)
                    System.Diagnostics.Debug.WriteLine(string.Format(
                        "{4}ms on registered target of {0} {1} for {2} {3} at {5}.{6} ",
                        eventInfo.SourceType,
                        eventInfo.SourceId,
                        eventInfo.EventType,
                        dataKey == null ? "" : dataKey,
                        traceTickDiv,
                        traceDelegate.Method.DeclaringType.Name,
                        traceDelegate.Method.Name), "Client Sink handling too long");
            }
        }
        #endregion

        #region IDispatcherClient 成员
        public string SinkId
        {
            get { return m_SinkId; }
        }

        /// <summary>
        /// Setting this moves the sink from one dispatcher to another; reading it has no side
        /// effect.
        /// </summary>
        public IDispatcher Dispatcher
        {
            get { return m_Dispatcher; }
            set
            {
                // Equality on interface-typed references is reference equality, so assigning the
                // same dispatcher again does not re-register the sink.
                if (m_Dispatcher != value)
                {
                    // Unregistering happens before the field is replaced, while the old reference
                    // is still at hand.
                    if (m_Dispatcher != null)
                        m_Dispatcher.UnregisterEventSink(m_SinkId);

                    m_Dispatcher = value;

                    // Registers OnDispatcherEvent, wrapped in a new DispatcherSinkDelegate, under
                    // the same sink id and filters. Setting null only unregisters.
                    if (m_Dispatcher != null)
                        m_Dispatcher.RegisterEventSink(
                            m_SinkItems,
                            m_SinkTypes,
                            m_SinkDataMode,
                            m_SinkId,
                            new DispatcherSinkDelegate(OnDispatcherEvent));
                }
            }
        }

        /// <summary>
        /// The shorter overloads pass None or a null item id. This widens the registration to the
        /// bare trigger id or to every item of one type.
        /// </summary>
        public void RegisterTriggerTarget(string triggerId, DispatcherTriggerDelegate target)
        {
            RegisterTriggerTarget(DispatcherItemTypes.None, null, triggerId, target);
        }
        public void RegisterTriggerTarget(DispatcherItemTypes item, string triggerId, DispatcherTriggerDelegate target)
        {
            RegisterTriggerTarget(item, null, triggerId, target);
        }
        public void RegisterTriggerTarget(DispatcherItemTypes item, string itemId, string triggerId, DispatcherTriggerDelegate target)
        {
            string triggerIndex;
            // Builds the key that OnTriggerEvent looks up. With an item type the key is
            // "type##id##trigger", and a null id becomes empty, giving the type-wide
            // "type####trigger". With None the key is the trigger id alone, and any item id is
            // ignored.
            if (item != DispatcherItemTypes.None)
                triggerIndex = ((int)item).ToString() + "##" + (itemId == null ? "" : itemId) + "##" + triggerId;
            else
                triggerIndex = triggerId;
            m_RWLS_Triggers.EnterWriteLock();
            try
            {
                // At most one handler is kept per key: a new registration replaces the old one
                // rather than combining with it. The check avoids the ArgumentException that
                // SortedList.Add throws on a duplicate key.
                if (m_Triggers.ContainsKey(triggerIndex))
                    m_Triggers.Remove(triggerIndex);
                m_Triggers.Add(triggerIndex, target);
            }
            finally
            {
                m_RWLS_Triggers.ExitWriteLock();
            }
        }

        /// <summary>
        /// Stores a DispatcherEventDelegate, which OnTriggerEvent calls through DynamicInvoke with
        /// the event info, trigger id and parameters. It shares keys with the other overloads, so
        /// the two delegate kinds replace each other.
        /// </summary>
        public void RegisterTriggerTarget(string triggerId, DispatcherEventDelegate target)
        {
            RegisterTriggerTarget(DispatcherItemTypes.None, null, triggerId, target);
        }
        public void RegisterTriggerTarget(DispatcherItemTypes item, string triggerId, DispatcherEventDelegate target)
        {
            RegisterTriggerTarget(item, null, triggerId, target);
        }
        public void RegisterTriggerTarget(DispatcherItemTypes item, string itemId, string triggerId, DispatcherEventDelegate target)
        {
            string triggerIndex;
            if (item != DispatcherItemTypes.None)
                triggerIndex = ((int)item).ToString() + "##" + (itemId == null ? "" : itemId) + "##" + triggerId;
            else
                triggerIndex = triggerId;
            m_RWLS_Triggers.EnterWriteLock();
            try
            {
                if (m_Triggers.ContainsKey(triggerIndex))
                    m_Triggers.Remove(triggerIndex);
                m_Triggers.Add(triggerIndex, target);
            }
            finally
            {
                m_RWLS_Triggers.ExitWriteLock();
            }
        }

        /// <summary>
        /// Data-change counterparts of the trigger registrations. They are keyed the same way and
        /// stored in m_DataChanges for OnDataChangeEvent.
        /// </summary>
        public void RegisterDataChangeTarget(string dataKey, DispatcherDataDelegate target)
        {
            RegisterDataChangeTarget(DispatcherItemTypes.None, null, dataKey, target);
        }
        public void RegisterDataChangeTarget(DispatcherItemTypes item, string dataKey, DispatcherDataDelegate target)
        {
            RegisterDataChangeTarget(item, null, dataKey, target);
        }
        public void RegisterDataChangeTarget(DispatcherItemTypes item, string itemId, string dataKey, DispatcherDataDelegate target)
        {
            string traceIndex;
            // Item type 4 with id "A1" and key "Level" gives "4##A1##Level"; a null id gives
            // "4####Level"; None gives "Level".
            if (item != DispatcherItemTypes.None)
                traceIndex = ((int)item).ToString() + "##" + (itemId == null ? "" : itemId) + "##" + dataKey;
            else
                traceIndex = dataKey;
            m_RWLS_DataChanges.EnterWriteLock();
            try
            {
                // Replacing the existing entry keeps one handler per key, as with triggers.
                if (m_DataChanges.ContainsKey(traceIndex))
                    m_DataChanges.Remove(traceIndex);
                m_DataChanges.Add(traceIndex, target);
            }
            finally
            {
                m_RWLS_DataChanges.ExitWriteLock();
            }
        }

        /// <summary>
        /// Event-delegate form; OnDataChangeEvent calls it through DynamicInvoke with the event
        /// info, key and value.
        /// </summary>
        public void RegisterDataChangeTarget(string dataKey, DispatcherEventDelegate target)
        {
            RegisterDataChangeTarget(DispatcherItemTypes.None, null, dataKey, target);
        }
        public void RegisterDataChangeTarget(DispatcherItemTypes item, string dataKey, DispatcherEventDelegate target)
        {
            RegisterDataChangeTarget(item, null, dataKey, target);
        }
        public void RegisterDataChangeTarget(DispatcherItemTypes item, string itemId, string dataKey, DispatcherEventDelegate target)
        {
            string traceIndex;
            if (item != DispatcherItemTypes.None)
                traceIndex = ((int)item).ToString() + "##" + (itemId == null ? "" : itemId) + "##" + dataKey;
            else
                traceIndex = dataKey;
            m_RWLS_DataChanges.EnterWriteLock();
            try
            {
                if (m_DataChanges.ContainsKey(traceIndex))
                    m_DataChanges.Remove(traceIndex);
                m_DataChanges.Add(traceIndex, target);
            }
            finally
            {
                m_RWLS_DataChanges.ExitWriteLock();
            }
        }

        /// <summary>
        /// Raises ItemAdded and reports a handler that takes more than 100 ms. The method is
        /// virtual, so an override replaces both the event raise and the timing unless it calls the
        /// base.
        /// </summary>
        public virtual void OnAddItem(DispatcherItemTypes item, string itemId)
        {
            if (ItemAdded != null)
            {
                long m1 = DateTime.Now.Ticks;
                try
                {
                    // Exceptions from subscribers are swallowed. Because this is a single
                    // multicast call, a subscriber that throws stops the rest of the invocation
                    // list.
                    ItemAdded(item, itemId);
                }
                catch { }

                long m2 = DateTime.Now.Ticks;
                long m3 = (m2 - m1) / TimeSpan.TicksPerMillisecond;
                // Same millisecond arithmetic and threshold as in OnDataChangeEvent. The report
                // itself is wrapped in try so that a failure while formatting cannot escape.
                if (m3 > 100)
                {
                    try
                    {
                        Debug.WriteLine(string.Format(
                            "{4}ms on generic target of {0} {1} for {2} {3} at {5}.{6} ",
                            item,
                            itemId,
                            DispatcherEventTypes.AddItem,
                            "",
                            m3,
                            ItemAdded.Method.DeclaringType.Name,
                            ItemAdded.Method.Name), "Client Sink handling too long");
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Mirrors OnAddItem for ItemRemoved; the report is labelled RemoveItem.
        /// </summary>
        public virtual void OnRemoveItem(DispatcherItemTypes item, string itemId)
        {
            if (ItemRemoved != null)
            {
                long m1 = DateTime.Now.Ticks;
                try
                {
                    ItemRemoved(item, itemId);
                }
                catch { }

                long m2 = DateTime.Now.Ticks;
                long m3 = (m2 - m1) / TimeSpan.TicksPerMillisecond;
                if (m3 > 100)
                {
                    try
                    {
                        Debug.WriteLine(string.Format(
                            "{4}ms on generic target of {0} {1} for {2} {3} at {5}.{6} ",
                            item,
                            itemId,
                            DispatcherEventTypes.RemoveItem,
                            "",
                            m3,
                            ItemRemoved.Method.DeclaringType.Name,
                            ItemRemoved.Method.Name), "Client Sink handling too long");
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Raises DataChanged; OnDataChangeEvent calls this before any keyed data-change handler.
        /// </summary>
        public virtual void OnDataChange(DispatcherItemTypes item, string itemId, string dataKey, object dataValue)
        {
            if (DataChanged != null)
            {
                long m1 = DateTime.Now.Ticks;
                try
                {
                    DataChanged(item, itemId, dataKey, dataValue);
                }
                catch { }

                long m2 = DateTime.Now.Ticks;
                long m3 = (m2 - m1) / TimeSpan.TicksPerMillisecond;
                if (m3 > 100)
                {
                    try
                    {
                        Debug.WriteLine(string.Format(
                            "{4}ms on generic target of {0} {1} for {2} {3} at {5}.{6} ",
                            item,
                            itemId,
                            DispatcherEventTypes.ChangeData,
                            dataKey == null ? "" : dataKey,
                            m3,
                            DataChanged.Method.DeclaringType.Name,
                            DataChanged.Method.Name), "Client Sink handling too long");
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Raises ItemTriggered; OnTriggerEvent calls this before the keyed trigger handlers.
        /// </summary>
        public virtual void OnTrigger(DispatcherItemTypes sourceItem, string sourceId, string triggerId, object parameters)
        {
            if (ItemTriggered != null)
            {
                long m1 = DateTime.Now.Ticks;
                try
                {
                    ItemTriggered(sourceItem, sourceId, triggerId, parameters);
                }
                catch { }

                long m2 = DateTime.Now.Ticks;
                long m3 = (m2 - m1) / TimeSpan.TicksPerMillisecond;
                if (m3 > 100)
                {
                    try
                    {
                        Debug.WriteLine(string.Format(
                            "{4}ms on generic target of {0} {1} for {2} {3} at {5}.{6} ",
                            sourceItem,
                            sourceId,
                            DispatcherEventTypes.Trigger,
                            triggerId == null ? "" : triggerId,
                            m3,
                            ItemTriggered.Method.DeclaringType.Name,
                            ItemTriggered.Method.Name), "Client Sink handling too long");
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Raises ItemExecuted and returns its result, or null when there are no subscribers or a
        /// subscriber throws. OnExecuteEvent uses this value as its starting result.
        /// </summary>
        public virtual object OnExecute(DispatcherItemTypes sourceItem, string sourceId, string triggerId, object parameters)
        {
            object returnValue = null;
            if (ItemExecuted != null)
            {
                long m1 = DateTime.Now.Ticks;
                try
                {
                    // For a multicast event, only the last subscriber's return value is kept.
                    returnValue = ItemExecuted(sourceItem, sourceId, triggerId, parameters);
                }
                catch { }

                long m2 = DateTime.Now.Ticks;
                long m3 = (m2 - m1) / TimeSpan.TicksPerMillisecond;
                if (m3 > 100)
                {
                    try
                    {
                        Debug.WriteLine(string.Format(
                            "{4}ms on generic target of {0} {1} for {2} {3} at {5}.{6} ",
                            sourceItem,
                            sourceId,
                            DispatcherEventTypes.Trigger,
                            triggerId == null ? "" : triggerId,
                            m3,
                            ItemExecuted.Method.DeclaringType.Name,
                            ItemExecuted.Method.Name), "Client Sink handling too long");
                    }
                    catch { }
                }
            }

            return returnValue;
        }
        /// <summary>
        /// Runs once. The flag is set first, then the locks are disposed and the sink is
        /// unregistered, each step in its own try so that one failure does not stop the rest.
        /// </summary>
        public void Dispose()
        {
            // ========================================
            // 清除后台资源占用
            // ========================================
            if (!m_Disposed)
            {
                m_Disposed = true;
                // --------------------
                // 释放线程资源
                // --------------------
                if (m_RWLS_Triggers != null)
                {
                    try
                    {
                        m_RWLS_Triggers.Dispose();
                    }
                    catch { }
                }

                if (m_RWLS_DataChanges != null)
                {
                    try
                    {
                        m_RWLS_DataChanges.Dispose();
                    }
                    catch { }
                }

                try
                {
                    // Exceptions here are swallowed, including the one raised when no dispatcher
                    // is attached, so that finalization is still suppressed below.
                    m_Dispatcher.UnregisterEventSink(m_SinkId);
                }
                catch { }

                // After this call the finalizer no longer runs for the object, so cleanup happens
                // only once.
                GC.SuppressFinalize(this);
            }
        }
        #endregion


        #region IDispatcher 成员
        /// <summary>
        /// Each method from here on forwards to the attached dispatcher and needs Dispatcher to be
        /// set; with none attached, dereferencing m_Dispatcher throws NullReferenceException.
        /// </summary>
        public bool AddItem(DispatcherItemTypes item, string itemId)
        {
            // Unlike the other forwarders, AddItem also passes this client's sink id to the
            // dispatcher.
            return m_Dispatcher.AddItem(item, itemId, m_SinkId);
        }

        public bool RemoveItem(DispatcherItemTypes item, string itemId)
        {
            return m_Dispatcher.RemoveItem(item, itemId);
        }

        public IDispatcherItem[] ListItems(DispatcherItemTypes item)
        {
            return m_Dispatcher.ListItems(item);
        }

        public bool SetItemData(DispatcherItemTypes item, string itemId, string key, object value)
        {
            return m_Dispatcher.SetItemData(item, itemId, key, value);
        }
        public bool SetItemData(
            DispatcherItemTypes item, string itemId,
            string key, object value, bool persistent)
        {
            return m_Dispatcher.SetItemData(item, itemId, key, value, persistent);
        }

        public bool SetItemData(
            DispatcherItemTypes item, string itemId,
            string[] keys, object[] values)
        {
            return m_Dispatcher.SetItemData(item, itemId, keys, values);
        }
        public bool SetItemData(
            DispatcherItemTypes item, string itemId,
            string[] keys, object[] values, bool persistent)
        {
            return m_Dispatcher.SetItemData(
                item, itemId, keys, values, persistent);
        }

        public bool TriggerItem(
            DispatcherItemTypes item, string itemId,
            string triggerId, object parameters)
        {
            return m_Dispatcher.TriggerItem(item, itemId, triggerId, parameters);
        }

        public object ExecuteItem(DispatcherItemTypes item, string itemId,
            string triggerId, object parameters)
        {
            return m_Dispatcher.ExecuteItem(item, itemId, triggerId, parameters);
        }

        public object ExecuteItem(DispatcherItemTypes item, string itemId, string triggerId)
        {
            // Convenience form that passes null parameters to the four-argument overload.
            return ExecuteItem(item, itemId, triggerId, null);
        }

        public bool LockItem(
            DispatcherItemTypes item, string itemId)
        {
            return m_Dispatcher.LockItem(item, itemId);
        }
        public bool UnlockItem(
            DispatcherItemTypes item, string itemId)
        {
            return m_Dispatcher.UnlockItem(item, itemId);
        }

        public object GetItemData(DispatcherItemTypes item, string itemId, string key)
        {
            return m_Dispatcher.GetItemData(item, itemId, key);
        }

        public IDispatcherData[] ListItemData(DispatcherItemTypes item, string itemId)
        {
            return m_Dispatcher.ListItemData(item, itemId);
        }

        /// <summary>
        /// A call with exactly one key string binds to the single-key overload above, which C#
        /// prefers over the params expansion. Pass a string array to get an object array back.
        /// </summary>
        public object[] GetItemData(
            DispatcherItemTypes item, string itemId, params string[] keys)
        {
            return m_Dispatcher.GetItemData(item, itemId, keys);
        }

        /// <summary>
        /// The client only hands back the batch object that the attached dispatcher returns from
        /// BeginBatch.
        /// </summary>
        public IDispatcherBatch BeginBatch()
        {
            return m_Dispatcher.BeginBatch();
        }

        public bool LoadDynamicAssembly(string fullName)
        {
            return m_Dispatcher.LoadDynamicAssembly(fullName);
        }

        #endregion


        #region Events of DispatcherClient
        /// <summary>
        /// Generic events raised through the virtual On methods for each incoming event of their
        /// kind, before any keyed handler. Subscribers see every source, whatever keys are
        /// registered.
        /// </summary>
        public event DispatcherItemDelegate ItemAdded;
        public event DispatcherItemDelegate ItemRemoved;
        public event DispatcherDataDelegate DataChanged;
        public event DispatcherTriggerDelegate ItemTriggered;
        public event DispatcherExecuteDelegate ItemExecuted;
        #endregion


        #region Helper Classes
        /// <summary>
        /// Groups an item type, an item id and a trigger delegate, each set once by the
        /// constructor.
        /// </summary>
        private class TriggerInfo
        {
            public DispatcherItemTypes Item;
            public string ItemId;
            public DispatcherTriggerDelegate Target;

            public TriggerInfo(DispatcherItemTypes item, string itemId, DispatcherTriggerDelegate target)
            {
                Item = item;
                ItemId = itemId;
                Target = target;
            }
        }
        #endregion
    }
}
