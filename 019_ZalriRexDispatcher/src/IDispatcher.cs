/*
 * Declares the contracts shared by dispatcher servers and clients. These are flag enums for item
 * kinds and event kinds, the data mode enum, and the IDispatcher request interface that
 * DispatchTcpClient implements. Interfaces for client-side event routing, master dispatching,
 * links and repositories follow, then the callback delegates and the byte markers of batch
 * records. Many enum members are other names for one value, so parsing any of them yields the same
 * number. Flag values combine with bitwise OR: Contact|Agent is 6.
 */
using System;

namespace ZalriRex.Dispatcher 
{
	/// <summary>
	/// The five basic kinds use one bit each. All (0x0FFF) covers the low twelve bits, so it
	/// includes every basic kind but not Private (0x1000). Private|Contact is 0x1002, and masking
	/// that with All leaves 0x0002.
	/// </summary>
	[Flags]
	public enum DispatcherItemTypes : int
	{
		None		= 0,
		// Basic predefined items
		Service		= 0x0001,
		Contact		= 0x0002,
		Agent		= 0x0004,
		Data		= 0x0008,
		Supervision	= 0x0010,
		// Other spellings of the basic items, as the callers name them
		Services = Service, Server = Service, CtiService = Service, Call = Service, Controller = Service,
		Source = Service, MediaType = Service, SiteRoutepoint = Service,
		Contacts = Contact, CONTACT = Contact, DITT_CONTACT = Contact, Interaction = Contact, InteractionScript = Contact,
		QueueItem = Contact, Query = Contact, Object = Contact, ClientScreen = Contact, Device = Contact, Dial = Contact,
		ConnectedObject = Contact,
		Agents = Agent, AGENT = Agent, Worker = Agent, Resource = Agent, DITT_RESOURCE = Agent, Staff = Agent,
		Station = Agent, Radio = Agent, Client = Agent, AgentSession = Agent,
		DataStores = Data, Storage = Data, Misc = Data, System = Data, Extended = Data, Campaign = Data,
		Activity = Data, Dialing = Data, CallingList = Data, Cluster = Data,
		SupItem = Supervision, SupMonitor = Supervision, DT_SUPERVISOR = Supervision, NormalString = Supervision,
		PubEvent = Supervision, Timer = Supervision, Request = Supervision,
		// Definable items
		Private		= 0x1000,
		All			= 0x0FFF,
	}

	/// <summary>
	/// Event kinds take bits 0x01 to 0x80 and all fall inside All (0xFFF). The Persistent modifier
	/// (0x4000) lies outside it, so masking with All strips the modifier and keeps the kind.
	/// </summary>
	[Flags]
	public enum DispatcherEventTypes
	{
		None		= 0,
		// Shared event types
		AddItem		= 0x0001,
		RemoveItem	= 0x0002,
		ChangeData	= 0x0004,
		Trigger		= 0x0008,
		LockItem	= 0x0010,
		UnlockItem	= 0x0020,
		LoadAssembly= 0x0040,
		// Private event types
		Execute		= 0x0080,
		// Other spellings of the event kinds, as the callers name them
		LinkChanged = AddItem,
		ItemRemoved = RemoveItem, Dequeued = RemoveItem, Ended = RemoveItem,
		DataChanged = ChangeData, DataChanges = ChangeData, ItemDataChanged = ChangeData, ItemPropertyChanged = ChangeData,
		AgentAvailable = ChangeData,
		Triggers = Trigger, DistributionFound = Trigger,
		ContactItemPrivate = Execute, NextAgentFound = Execute,
		/// <summary>
		/// These two combine two bits into the value 3, so a masked value of 3 matches neither
		/// AddItem nor RemoveItem in a switch on single kinds.
		/// </summary>
		ItemManagement = AddItem | RemoveItem, ItemStatusChanged = AddItem | RemoveItem,
		// Modifier
		Persistent	= 0x4000,
		// Combined event types
		All			= 0xFFF,
	}

	/// <summary>
	/// Not flags: every alias maps to NoData (0) or Data (1), so each named mode is sent as 0 or 1
	/// when DispatchTcpClient registers a sink.
	/// </summary>
	public enum DispatcherDataModes
	{
		NoData,
		Data,
		// Other spellings, as the callers name them: keys only, or keys with their values
		Default = NoData,
		Full = Data, Value = Data, Cached = Data, Buffered = Data, HashtableBased = Data, PreLoad = Data,
		Changes = Data, Client = Data, Custom = Data, Item = Data
	}

	/// <summary>
	/// Requests against the dispatcher, naming an item by kind and id. RegisterEventSink returns
	/// the sink id in force, or null. In DispatchTcpClient the Set overloads without persistent
	/// pass false.
	/// </summary>
	public interface IDispatcher
	{
		// Registers an event sink
		string RegisterEventSink(DispatcherItemTypes items,DispatcherEventTypes types,DispatcherDataModes dataMode,string sinkId,DispatcherSinkDelegate sink);
		void UnregisterEventSink(string sinkId);

		// Add or remove items
		bool AddItem(DispatcherItemTypes item,string itemId,string ownerSinkId);
		bool RemoveItem(DispatcherItemTypes item,string itemId);
		IDispatcherItem[] ListItems(DispatcherItemTypes item);

		// Measurements and triggering
		bool TriggerItem(DispatcherItemTypes item,string itemId,string triggerId,object parameters);
		object ExecuteItem(DispatcherItemTypes item,string itemId,string triggerId,object parameters);
		bool LockItem(DispatcherItemTypes item,string itemId);
		bool UnlockItem(DispatcherItemTypes item,string itemId);

		// Read and write measurements
		bool SetItemData(DispatcherItemTypes item,string itemId, string key, object value, bool persistent);
		bool SetItemData(DispatcherItemTypes item,string itemId, string key, object value);
		bool SetItemData(DispatcherItemTypes item,string itemId, string[] key, object[] value, bool persistent);
		bool SetItemData(DispatcherItemTypes item,string itemId, string[] key, object[] value);
		object GetItemData(DispatcherItemTypes item,string itemId, string key);
		object[] GetItemData(DispatcherItemTypes item,string itemId, string[] keys);
		IDispatcherData[] ListItemData(DispatcherItemTypes item,string itemId);

		// Assembly management
		bool LoadDynamicAssembly(string fullName);
		bool LoadDynamicAssembly(string fullName,byte[] rawAssembly);
		byte[] GetRawAssembly(string fullName);

		// Opaque data management
		bool GetItemOpaqueData(DispatcherItemTypes item,string itemId, string key, out byte[] value);
		bool SetItemOpaqueData(DispatcherItemTypes item,string itemId, string key,  byte[] value);

		// Perform atomic operations
		IDispatcherBatch BeginBatch();
	}

	// Items
	public interface IDispatcherItem
	{
		DispatcherItemTypes ItemType { get; }
		string ItemId { get; }
	}

	/// <summary>
	/// A single key and value of one item, the element type ListItemData returns.
	/// </summary>
	public interface IDispatcherData
	{
		IDispatcherItem Item { get; }
		string Key { get; }
		object Value { get; }
	}

	/// <summary>
	/// The item, data and trigger delegates carry the source kind and id directly, while
	/// DispatcherEventDelegate bundles them into a DispatcherEventInfo.
	/// </summary>
	public delegate void DispatcherItemDelegate(DispatcherItemTypes sourceItem, string sourceId);
	public delegate void DispatcherDataDelegate(DispatcherItemTypes sourceItem, string sourceId, string dataKey, object dataValue);
	public delegate void DispatcherTriggerDelegate(DispatcherItemTypes sourceItem, string sourceId, string triggerId,object parameters);
	public delegate void DispatcherEventDelegate(DispatcherEventInfo eventInfo, string key, object value);
	/// <summary>
	/// The sink callback takes the target sink id, the event and any key and value.
	/// DispatchTcpClient calls it from its event thread and discards the returned object.
	/// </summary>
	public delegate object DispatcherSinkDelegate(string targetSinkId, DispatcherEventInfo eventInfo, string dataKey, object dataValue);
	public delegate object DispatcherExecuteDelegate(DispatcherItemTypes sourceItem, string sourceId,string triggerId,object parameters);

	// Event batches
	public interface IDispatcherBatch
	{
		void AddItem(DispatcherItemTypes item,string itemId);
		void RemoveItem(DispatcherItemTypes item,string itemId);
		void SetItemData(DispatcherItemTypes item,string itemId, string key, object value);
		void SetItemData(DispatcherItemTypes item,string itemId, string[] key, object[] value);
		void TriggerItem(DispatcherItemTypes item,string itemId,string triggerId,object parameters);
		object ExecuteItem(DispatcherItemTypes item,string itemId,string triggerId,object parameters);

		bool Execute();
	}

	// Event sinks
	public interface IDispatcherClient : IDisposable
	{
		/// <summary>
		/// The Register overloads pair a target delegate with an item kind, item id and key or
		/// trigger id, or with fewer of these.
		/// </summary>
		IDispatcher Dispatcher { get; set; }

		event DispatcherItemDelegate ItemAdded;
		event DispatcherItemDelegate ItemRemoved;
		event DispatcherDataDelegate DataChanged;
		event DispatcherTriggerDelegate ItemTriggered;

		bool AddItem(DispatcherItemTypes item,string itemId);
		bool RemoveItem(DispatcherItemTypes item,string itemId);
		IDispatcherItem[] ListItems(DispatcherItemTypes item);
		bool SetItemData(DispatcherItemTypes item,string itemId, string key, object value);
		bool SetItemData(DispatcherItemTypes item,string itemId, string key, object value, bool persistent);
		bool SetItemData(DispatcherItemTypes item,string itemId, string[] key, object[] value);
		bool SetItemData(DispatcherItemTypes item,string itemId, string[] key, object[] value, bool persistent);
		bool TriggerItem(DispatcherItemTypes item,string itemId,string triggerId,object parameters);
		object ExecuteItem(DispatcherItemTypes item,string itemId,string triggerId,object parameters);
		object GetItemData(DispatcherItemTypes item,string itemId, string key);
		object[] GetItemData(DispatcherItemTypes item,string itemId, string[] keys);
		IDispatcherData[] ListItemData(DispatcherItemTypes item,string itemId);
		bool LockItem(DispatcherItemTypes item,string itemId);
		bool UnlockItem(DispatcherItemTypes item,string itemId);
		IDispatcherBatch BeginBatch();
		void RegisterTriggerTarget(DispatcherItemTypes item,string itemId,string triggerId, DispatcherTriggerDelegate target);
		void RegisterTriggerTarget(DispatcherItemTypes item,string triggerId, DispatcherTriggerDelegate target);
		void RegisterTriggerTarget(string triggerId, DispatcherTriggerDelegate target);
		void RegisterTriggerTarget(DispatcherItemTypes item,string itemId,string triggerId, DispatcherEventDelegate target);
		void RegisterTriggerTarget(DispatcherItemTypes item,string itemId, DispatcherEventDelegate target);
		void RegisterTriggerTarget(string triggerId, DispatcherEventDelegate target);
		void RegisterDataChangeTarget(DispatcherItemTypes item,string itemId,string dataKey, DispatcherDataDelegate target);
		void RegisterDataChangeTarget(DispatcherItemTypes item,string dataKey, DispatcherDataDelegate target);
		void RegisterDataChangeTarget(string dataKey, DispatcherDataDelegate target);
		void RegisterDataChangeTarget(DispatcherItemTypes item,string itemId,string dataKey, DispatcherEventDelegate target);
		void RegisterDataChangeTarget(DispatcherItemTypes item,string dataKey, DispatcherEventDelegate target);
		void RegisterDataChangeTarget(string dataKey, DispatcherEventDelegate target);
		void OnAddItem(DispatcherItemTypes item,string itemId);
		void OnRemoveItem(DispatcherItemTypes item,string itemId);
		void OnDataChange(DispatcherItemTypes item, string itemId, string dataKey, object dataValue);
		void OnTrigger(DispatcherItemTypes sourceItem, string sourceId, string triggerId, object parameters);
		bool LoadDynamicAssembly(string fullName);
	}

	/// <summary>
	/// Offers the same requests as IDispatcher, but each names its item through a
	/// DispatcherEventInfo instead of a kind and an id.
	/// </summary>
	public interface IMasterDispatcher
	{
		bool AddItem(DispatcherEventInfo eventInfo);
		bool RemoveItem(DispatcherEventInfo eventInfo);

		bool TriggerItem(DispatcherEventInfo eventInfo, string triggerId, object parameters);
		object ExecuteItem(DispatcherEventInfo eventInfo, string triggerId, object parameters);

		bool SetItemData(DispatcherEventInfo eventInfo,  string key, object value, bool persistent);
		bool SetItemData(DispatcherEventInfo eventInfo,  string key, object value);
		bool SetItemData(DispatcherEventInfo eventInfo,  string[] key, object[] value, bool persistent);
		bool SetItemData(DispatcherEventInfo eventInfo,  string[] key, object[] value);

	}

	public interface IDispatcherLink
	{
		bool Connect();
		void Disconnect();
	}

	/// <summary>
	/// Store and Remove work on a whole item or on one key of it; Retrieve returns one value or all
	/// data entries of an item.
	/// </summary>
	public interface IDispatcherRepository
	{
		bool Store(DispatcherItemTypes item,string itemId);
		bool Store(DispatcherItemTypes item,string itemId, string key, object value);
		object Retrieve(DispatcherItemTypes item,string itemId,string key);
		IDispatcherData[] Retrieve(DispatcherItemTypes item,string itemId);
		IDispatcherItem[] ListItems();
		bool Remove(DispatcherItemTypes item,string itemId);
		bool Remove(DispatcherItemTypes item,string itemId,string key);
	}

	/// <summary>
	/// Byte values: Custom is 0 and Multiple is 0xFF, the two values DataSetTypes reuses.
	/// </summary>
	[Flags]
	public enum DispatcherDataId : byte
	{
		Custom		= 0x00,
		Multiple	= 0xFF,

	}

	/// <summary>
	/// Record kinds of a batch buffer (BaseDispatcherBatch); they carry the byte values of the
	/// matching event kinds.
	/// </summary>
	internal enum BatchRecordTypes : byte
	{
		/// <summary>
		/// Casting to byte keeps the low eight bits. The four event values 1, 2, 4 and 8 all fit,
		/// so each record byte equals its event value.
		/// </summary>
		ItemAdd		= (byte)DispatcherEventTypes.AddItem,
		ItemRemove	= (byte)DispatcherEventTypes.RemoveItem,
		ItemDataSet	= (byte)DispatcherEventTypes.ChangeData,
		ItemTrigger	= (byte)DispatcherEventTypes.Trigger,
	}

	/// <summary>
	/// Data entry marker of a batch record: Set is followed by key and value, SetMultiple by a
	/// count and that many Set entries, as DispatcherDataId Custom and Multiple are.
	/// </summary>
	internal enum DataSetTypes : byte
	{
		Set			= (byte)DispatcherDataId.Custom,
		SetMultiple	= (byte)DispatcherDataId.Multiple,
	}

}
