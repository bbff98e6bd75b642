/*
 * Speaks the dispatcher's line protocol over a TCP or UDP line socket and implements IDispatcher
 * on top of it. Each request is one text line sent under the m_ResponseEvent lock. The caller then
 * blocks until the reader thread's OnTextReceived sees the matching "res" or "err" line, plus any
 * raw bytes it announces, which OnDataReceived collects. Lines starting with "event" are queued to
 * m_EventThread, where ProcessEvent updates the per-item cache m_Infos and calls the one
 * registered sink. Values that are set or fetched are cached, so GetItemData can answer without a
 * round trip. After a disconnect the cache is cleared and the sink is registered again on the
 * first end point that connects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using ZalriRex.ApplicationServer.Formatting;
using ZalriRex.Tools.Communications;
using ZalriRex.Tools.Threading;

namespace ZalriRex.Dispatcher 
{
	public class DispatchTcpClient : IDispatcher, IDisposable
	{
		// transport variables
		private BaseLineSocketClient m_Client;
		/// <summary>
		/// Candidate dispatcher addresses: InternalInit connects to the first one, and OnDisconnect
		/// tries them all in order.
		/// </summary>
		private IPEndPoint[] m_EndPoints;
		private bool m_Disposed = false;

		// connection request/response synch
		private int m_ResultTimeout = 10000;
		/// <summary>
		/// Holds the text after "res" in the latest reply, null when the reply has none, and
		/// "False" after an "err" line. EndExecute returns it after waiting at most m_ResultTimeout
		/// milliseconds; 10000 ms is 10 seconds.
		/// </summary>
		private string m_LastResult = null;
		/// <summary>
		/// The raw bytes that a "+n" reply announces, and how many of them have come in; the
		/// response event is set once they all have.
		/// </summary>
		private byte[] m_LastData = null;
		private int m_LastDataCount = 0;
		/// <summary>
		/// Starts signalled. BeginExecute resets it before each request, and the reader thread sets
		/// it when the reply is complete. The same object is the lock that keeps a single request
		/// waiting for its reply at a time.
		/// </summary>
		private ManualResetEvent m_ResponseEvent = new ManualResetEvent(true);

		// event handler
		private string m_SinkId = null;
		/// <summary>
		/// Sink settings from the last RegisterEventSink call, kept so OnDisconnect can register
		/// the same sink again after reconnecting.
		/// </summary>
		private DispatcherItemTypes m_SinkItems = DispatcherItemTypes.None;
		private DispatcherEventTypes m_SinkTypes = DispatcherEventTypes.None;
		private DispatcherDataModes m_SinkDataMode = DispatcherDataModes.NoData;
		private DispatcherSinkDelegate m_Sink = null;
		/// <summary>
		/// Runs ProcessEvent for each queued event line, away from the socket reader thread.
		/// </summary>
		private QueueProcessingThread m_EventThread;

		// items
		private SortedList<string,ItemInfo> m_Infos = new SortedList<string,ItemInfo>();

		/// <summary>
		/// IsOpaque marks byte arrays stored through SetOpaqueData, so GetData and GetOpaqueData
		/// each return only values of their own kind.
		/// </summary>
		protected class ValueInfo
		{
			public bool IsOpaque;
			public object Value;

			public ValueInfo(bool isOpaque,object value)
			{
				IsOpaque = isOpaque;
				Value = value;
			}
		}

		/// <summary>
		/// Cached values of one item, held in m_Infos under its item id; each instance locks its
		/// own value list.
		/// </summary>
		protected class ItemInfo
		{
			public string ItemId;
			public DispatcherItemTypes Item;
			public DispatcherSinkDelegate OwnerSink;
			public bool DataListed = false;
			SortedList<string,ValueInfo> m_Values;

			public ItemInfo(string itemId,DispatcherItemTypes item,DispatcherSinkDelegate ownerSink)
			{
				ItemId = itemId;
				Item = item;
				OwnerSink = ownerSink;
				m_Values = new SortedList<string, ValueInfo>();
			}

			public void SetData(string dataKey,object dataValue)
			{
				lock(m_Values)
				{
					// Removing first lets a key be overwritten, since SortedList.Add throws on a
					// key that is already present.
					if(m_Values.ContainsKey(dataKey)) m_Values.Remove(dataKey);
					m_Values.Add(dataKey,new ValueInfo(false,dataValue));
				}
			}

			public void SetOpaqueData(string dataKey,byte[] dataValue)
			{
				lock(m_Values)
				{
					if(m_Values.ContainsKey(dataKey)) m_Values.Remove(dataKey);
					m_Values.Add(dataKey,new ValueInfo(true,dataValue));
				}
			}

			public bool GetData(string dataKey,out object dataValue)
			{
				lock(m_Values)
				{
					ValueInfo valueInfo;
					// A key holding an opaque value counts as missing here, so GetItemData falls
					// through to a server request for it.
					if(!m_Values.TryGetValue(dataKey,out valueInfo) || valueInfo.IsOpaque)
					{
						dataValue = null;
						return false;
					}
					dataValue = valueInfo.Value;
					return true;
				}
			}

			public bool GetOpaqueData(string dataKey,out byte[] dataValue)
			{
				ValueInfo valueInfo;
				if(!m_Values.TryGetValue(dataKey,out valueInfo) || !valueInfo.IsOpaque)
				{
					dataValue = null;
					return false;
				}
				dataValue = (byte[])valueInfo.Value;
				return true;
			}

			public Dictionary<string,ValueInfo> ListData()
			{
				// The copy is taken under the lock, so a caller can enumerate it while other
				// threads call SetData.
				lock(m_Values) return new Dictionary<string,ValueInfo>(m_Values);
			}
		}

		public DispatchTcpClient(ProtocolType protocolType,IPEndPoint dispatcherEndPoint) : this(protocolType,new IPEndPoint[] { dispatcherEndPoint })
		{
		}

		/// <summary>
		/// An empty array is rejected before any socket object is made. The protocol value picks
		/// the TCP or UDP line client.
		/// </summary>
		public DispatchTcpClient(ProtocolType protocolType,IPEndPoint[] dispatcherEndPoints)
		{
			if(dispatcherEndPoints.Length<1) throw new ArgumentOutOfRangeException("dispatcherEndPoints");

			m_EndPoints = dispatcherEndPoints;
			if(protocolType==ProtocolType.Tcp)
			{
				m_Client = new TcpLineSocketClient();
			}
			else if(protocolType==ProtocolType.Udp)
			{
				m_Client = new UdpLineSocketClient();
			}

			InternalInit();
		}

		/// <summary>
		/// Accepts an optional "tcp:" or "udp:" prefix, using TCP when there is none, followed by
		/// an IP address, a colon and a port. For "udp:" plus an IPv4 literal and ":5000", the
		/// prefix picks UdpLineSocketClient and the text after the next colon gives port 5000.
		/// </summary>
		public DispatchTcpClient(string dispatcherSettings)
		{
			string networkConfig;

			if(dispatcherSettings.StartsWith("tcp:"))
			{
				m_Client = new TcpLineSocketClient();
				networkConfig = dispatcherSettings.Substring(4);
			}
			else if(dispatcherSettings.StartsWith("udp:"))
			{
				m_Client = new UdpLineSocketClient();
				networkConfig = dispatcherSettings.Substring(4);
			}
			else
			{
				m_Client = new TcpLineSocketClient();
				networkConfig = dispatcherSettings;
			}
			// Fetch the hostname and port number
			int portStart = networkConfig.IndexOf(':');
			// IPAddress.Parse takes only a literal address, not a host name, and Convert.ToInt32
			// throws on a port that is not a number. The result is a single end point, so
			// OnDisconnect has only this one to retry.
			m_EndPoints = new IPEndPoint[] { new IPEndPoint(IPAddress.Parse(networkConfig.Substring(0,portStart)),Convert.ToInt32(networkConfig.Substring(portStart+1))) };
			InternalInit();
		}

		/// <summary>
		/// UTF-8 is set before anything is read. The event thread is started and all three socket
		/// handlers are hooked before Connect, so the first line or disconnect of the new
		/// connection already has a receiver.
		/// </summary>
		private void InternalInit()
		{
			m_Client.Encoding = Encoding.UTF8;

			// start asynchronous event handler
			m_EventThread = new QueueProcessingThread(new WaitCallback(ProcessEvent),"Dispatcher remote client thread",ThreadPriority.Normal).Start();

			// Setup socket listener
			m_Client.ProcessText += new BaseLineSocketClient.ProcessTextDelegate(OnTextReceived);
			m_Client.ProcessData += new SocketClient.ProcessDataDelegate(OnDataReceived);
			m_Client.OnDisconnect += new SocketClient.DisconnectedDelegate(OnDisconnect);

			// Start the connection process
			m_Client.Connect(m_EndPoints[0]);
		}

		/// <summary>
		/// Tries each end point, starting with the first. An exception on one is swallowed and the
		/// next is tried; if none connects, the method returns with no connection. On success the
		/// cache is cleared so values from before the break are not served. Then hello is sent with
		/// the earlier sink id, and the sink is registered again with the saved settings.
		/// </summary>
		private void OnDisconnect()
		{
			int i = 0;
			while(i<m_EndPoints.Length)
			{
				try
				{
					m_Client.Connect(m_EndPoints[i]);
					if(m_Client.Socket.Connected)
					{
						// Restart the dispatching tables
						lock(m_Infos)
						{
							m_Infos.Clear();
						}

						Execute(String.Format("hello {0}\r\n",m_SinkId));
						RegisterEventSink(m_SinkItems,m_SinkTypes,m_SinkDataMode,m_SinkId,m_Sink);
						return;
					}
				}
				catch(Exception)
				{
				}
				i++;
			}
		}

		/// <summary>
		/// Splits off the first word. For "res True +12" the rest splits into "True" and "+12": a
		/// 12-byte buffer is made, ExpectRawData(12) is called, and the waiting caller is released
		/// only when OnDataReceived has all 12 bytes. "res True ready" releases the caller at once
		/// with m_LastResult "True ready", and an "err" line releases it with "False". Lines with
		/// any other first word change nothing.
		/// </summary>
		private void OnTextReceived(string text)
		{
			string[] tokens = text.Split(new char[] { ' ' },2);

			// Check if server sent a response to our request
			if(String.Compare(tokens[0],"res",StringComparison.OrdinalIgnoreCase)==0)
			{
				if(tokens.Length>1) m_LastResult = tokens[1];
				else m_LastResult = null;
				// A "+n" value announces n raw bytes, here on the reader thread, before the next
				// line is read; OnDataReceived completes the reply once they have come in.
				string[] parms = tokens.Length>1 ? tokens[1].Split(new char[] { ' ' },2, StringSplitOptions.RemoveEmptyEntries) : new string[0];
				int rawLength;
				// Cleared on every reply, so OnDataReceived ignores bytes this reply did not
				// announce, and GetItemData never reads the payload of an earlier request.
				m_LastData = null;
				if(parms.Length>1 && parms[1][0]=='+' && Int32.TryParse(parms[1].Substring(1),out rawLength) && rawLength>0)
				{
					m_LastData = new byte[rawLength];
					m_LastDataCount = 0;
					m_Client.ExpectRawData(rawLength);
					return;
				}
				m_ResponseEvent.Set();
			}
			else if(String.Compare(tokens[0],"err",StringComparison.OrdinalIgnoreCase)==0)
			{
				m_LastResult = "False";
				m_ResponseEvent.Set();
			}
			else if(String.Compare(tokens[0],"event",StringComparison.OrdinalIgnoreCase)==0)
			{
				// For "event Contact c1 4 status +8" the rest splits into five fields with "+8"
				// last, so 8 raw bytes are announced. The whole rest of the line is queued, and
				// ProcessEvent splits it the same way.
				if(tokens.Length>1)
				{
					// Raw bytes are announced here on the reader thread, before the next line is read.
					string[] parms = tokens[1].Split(new char[] { ' ' },5);
					int rawLength;
					if(parms.Length>4 && parms[4].Length>0 && parms[4][0]=='+' && Int32.TryParse(parms[4].Substring(1),out rawLength))
					{
						m_Client.ExpectRawData(rawLength);
					}
					m_EventThread.Enqueue(tokens[1]);
				}
			}

		}

		// send control to a different thread
		private void ProcessEvent(object state)
		{
			// The fields are item kind, item id, event kind, data key and value. Enum.Parse
			// ignores case and also takes numbers, so "4" reads as ChangeData. A short line or an
			// unknown name throws into the outer catch, and the event is dropped without reaching
			// the sink.
			string[] parms = ((string)state).Split(new char[] { ' ' },5);

			try
			{
				DispatcherItemTypes sourceItem = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes),parms[0],true);
				string sourceId = parms[1];
				DispatcherEventTypes eventId = (DispatcherEventTypes)Enum.Parse(typeof(DispatcherEventTypes),parms[2],true);
				string dataKey = null;
				object dataValue = null;

				// fetch and update local information
				ItemInfo itemInfo = null;
				lock(m_Infos) m_Infos.TryGetValue(sourceId,out itemInfo);

				if(parms.Length>3)
				{
					dataKey = parms[3];
				}
				if(parms.Length>4)
				{
					// check for raw data
					if(parms[4][0]=='+')
					{
						// A value such as "+42" means 42 raw bytes follow on the socket; dataValue
						// stays null, so the cache is not updated for it.
						// The reader thread has already announced the raw bytes.
					}
					else
					{
						dataValue = parms[4];
					}
				}

				// Masking with All (0xFFF) drops the Persistent bit, so 0x4004 is handled as
				// ChangeData. Trigger and the other kinds change no cache entry but still reach
				// the sink.
				switch(eventId & DispatcherEventTypes.All)
				{
					case DispatcherEventTypes.AddItem:
						try
						{
							// An existing entry is kept with its values; only an unknown id gets a
							// new one.
							if(itemInfo==null)
							{
								lock(m_Infos)
								{
									m_Infos.Add(sourceId,itemInfo = new ItemInfo(sourceId,sourceItem,null));
								}
							}
						}
						catch(Exception)
						{
						}
						break;
					case DispatcherEventTypes.RemoveItem:
						try
						{
							if(itemInfo!=null)
							{
								lock(m_Infos)
								{
									m_Infos.Remove(itemInfo.ItemId);
								}
							}
						}
						catch(Exception)
						{
						}
						break;
					case DispatcherEventTypes.ChangeData:
						try
						{
							if(dataValue!=null)
							{
								// A data change for an id that has had no AddItem creates the
								// entry on the spot.
								if(itemInfo==null)
								{
									lock(m_Infos)
									{
										m_Infos.Add(sourceId,itemInfo = new ItemInfo(sourceId,sourceItem,null));
									}
								}
								itemInfo.SetData(dataKey,dataValue);
							}
						}
						catch(Exception)
						{
						}
						break;
				}

				// send control to client
				if(m_Sink!=null) m_Sink(m_SinkId,new DispatcherEventInfo(m_SinkId,eventId,sourceItem,sourceId),dataKey,dataValue);
			}
			catch(Exception)
			{
				// invalid event - ignore
			}
		}

		/// <summary>
		/// Bytes may arrive over several calls. A 12-byte reply sent as 5 and then 7 bytes raises
		/// the count to 5, then to 12, and only the second call sets the response event.
		/// </summary>
		private void OnDataReceived(byte[] data,int offset,int count)
		{
			// Raw bytes of a reply are kept for its caller; those of an event are not.
			if(m_LastData==null || m_LastDataCount>=m_LastData.Length) return;
			Array.Copy(data,offset,m_LastData,m_LastDataCount,count);
			m_LastDataCount += count;
			if(m_LastDataCount>=m_LastData.Length) m_ResponseEvent.Set();
		}

		// send execution command
		private bool BeginExecute(string command)
		{
			// Reset comes before Send, so a reply that arrives before EndExecute starts waiting
			// leaves the event set instead of being missed. The lock is re-entered from Execute,
			// which C# locks allow on the same thread.
			lock(m_ResponseEvent)
			{
				m_ResponseEvent.Reset();
				m_Client.Send(command);
				return true;
			}
		}

		// wait for completion
		private string EndExecute()
		{
			// WaitOne gives up after m_ResultTimeout milliseconds, and the TimeoutException goes
			// to the caller. On success the reply text, possibly null, is returned.
			lock(m_ResponseEvent)
			{
				if(!m_ResponseEvent.WaitOne(m_ResultTimeout,true))
				{
					throw new TimeoutException();
				}
				return m_LastResult;
			}
		}

		/// <summary>
		/// Holding the lock across send and wait makes requests from different threads take turns,
		/// so only one request waits for a reply at any time.
		/// </summary>
		private string Execute(string command)
		{
			lock(m_ResponseEvent)
			{
				if(!BeginExecute(command)) return null;
				return EndExecute();
			}
		}

		#region IDispatcher Members

		/// <summary>
		/// The settings are saved before the request, so reconnection can replay them even if this
		/// call fails. Kinds are sent as numbers: Contact|Agent with ChangeData and data mode Data
		/// sends "sink 6 4 1". A reply of "True" with an id stores and returns that id. "False" or
		/// a missing id gives null, and a first word other than True or False makes Boolean.Parse
		/// throw.
		/// </summary>
		public string RegisterEventSink(DispatcherItemTypes items, DispatcherEventTypes types, DispatcherDataModes dataMode, string sinkId, DispatcherSinkDelegate sink)
		{
			m_Sink = sink;
			m_SinkItems = items;
			m_SinkTypes = types;
			m_SinkDataMode = dataMode;
			m_SinkId = sinkId;

			string cmd = String.Format("sink {0} {1} {2}\r\n",(int)items,(int)types,(int)dataMode,sinkId==null ? String.Empty:sinkId);
			string res = Execute(cmd);
			if(res==null) return null;
			string[] tokens = res.Split(new char[] { ' ' },2, StringSplitOptions.RemoveEmptyEntries);
			if(!Boolean.Parse(tokens[0]) || tokens.Length<2) return null;
			m_SinkId = tokens[1];
			return tokens[1];
		}

		public void UnregisterEventSink(string sinkId)
		{
			string cmd = String.Format("unsink {0}\r\n",sinkId);
			// Sent directly rather than through Execute, so no reply is awaited or checked.
			m_Client.Send(cmd);
		}

		/// <summary>
		/// The result is the first word of the reply parsed as a Boolean, and null reply text gives
		/// false; RemoveItem works the same way.
		/// </summary>
		public bool AddItem(DispatcherItemTypes item, string itemId, string ownerSinkId)
		{
			string cmd = String.Format("add {0} {1}\r\n",(int)item,itemId);
			string res = Execute(cmd);
			if(res==null) return false;
			string[] tokens = res.Split(new char[] { ' ' },2, StringSplitOptions.RemoveEmptyEntries);
			return Boolean.Parse(tokens[0]);
		}

		public bool RemoveItem(DispatcherItemTypes item, string itemId)
		{
			string cmd = String.Format("del {0} {1}\r\n",(int)item,itemId);
			string res = Execute(cmd);
			if(res==null) return false;
			string[] tokens = res.Split(new char[] { ' ' },2, StringSplitOptions.RemoveEmptyEntries);
			return Boolean.Parse(tokens[0]);
		}

		public IDispatcherItem[] ListItems(DispatcherItemTypes item)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool SetItemData(DispatcherItemTypes item, string itemId, string key, object value)
		{
			return SetItemData(item,itemId,key,value,false);
		}

		/// <summary>
		/// Only string values are sent; any other value returns false with no request. For an Agent
		/// item (4) with id a1, key state and value ready, the line is "set 4 a1 state ready".
		/// After a True reply the value is cached under the item, so a later GetItemData for that
		/// key is answered locally.
		/// </summary>
		public bool SetItemData(DispatcherItemTypes item, string itemId, string key, object value, bool persistent)
		{
			string cmd;
			if(value is string)
			{
				cmd = String.Format("set {0} {1} {2} {3}\r\n",(int)item,itemId,key,(string)value);
			}
			else
			{
				return false;
			}
			string res = Execute(cmd);
			if(res==null) return false;
			string[] tokens = res.Split(new char[] { ' ' },2, StringSplitOptions.RemoveEmptyEntries);
			if(!Boolean.Parse(tokens[0]))
			{
				return false;
			}
			// Keep connection state locally in case of disconnection
			ItemInfo itemInfo = null;
			lock(m_Infos)
			{
				if(!m_Infos.TryGetValue(itemId,out itemInfo))
				{
					m_Infos.Add(itemId,itemInfo = new ItemInfo(itemId,item,m_Sink));
				}
				itemInfo.SetData(key,value);
			}
			return true;
		}

		public bool SetItemData(DispatcherItemTypes item, string itemId, string[] key, object[] value)
		{
			return SetItemData(item,itemId,key,value,false);
		}

		public bool SetItemData(DispatcherItemTypes item, string itemId, string[] key, object[] value, bool persistent)
		{
			// Each pair is sent as its own request; any failure makes the method return false.
			// The key and value arrays must be the same length.
			bool result = true;
			for(int i=0; i<key.Length; i++)
			{
				if(!SetItemData(item,itemId,key[i],value[i])) result = false;
			}
			return result;
		}

		public bool SetItemOpaqueData(DispatcherItemTypes item, string itemId, string key, byte[] value)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Looks in the cache first and returns a cached non-opaque value without a request.
		/// Otherwise it sends "get". A reply whose second word starts with "+" is decoded from the
		/// raw bytes with a pooled FormatterTool, released in finally; any other second word is
		/// returned as text. A False first word returns null and caches nothing; otherwise the
		/// value, even null, is cached.
		/// </summary>
		public object GetItemData(DispatcherItemTypes item, string itemId, string key)
		{
			// Fetch or create local cache information
			ItemInfo itemInfo = null;
			string cmd;
			object oValue = null;

			lock(m_Infos)
			{
				if(m_Infos.TryGetValue(itemId,out itemInfo))
				{
					if(itemInfo.GetData(key,out oValue))
					{
						return oValue;
					}
				}
			}

			cmd = String.Format("get {0} {1} {2}\r\n",(int)item,itemId,key);
			// Fetch from remote dispatcher; the reply's raw bytes are taken under the same lock.
			string res;
			byte[] data;
			// Taking the lock here as well keeps another thread's request from replacing
			// m_LastData between Execute and this read.
			lock(m_ResponseEvent)
			{
				res = Execute(cmd);
				data = m_LastData;
			}
			if(res==null) return false;
			string[] tokens = res.Split(new char[] { ' ' },2, StringSplitOptions.RemoveEmptyEntries);
			// Check on value when provided
			if(tokens.Length>1)
			{
				// A "+n" value came with n raw bytes, which hold the serialized value.
				if(tokens[1][0]=='+')
				{
					if(data!=null)
					{
						FormatterTool tool = FormatterTool.GetFromPool();
						try
						{
							oValue = tool.Deserialize(data);
						}
						finally
						{
							FormatterTool.ReleaseToPool(tool);
						}
					}
				}
				else
				{
					oValue = tokens[1];
				}
			}

			// Must exist to provide value
			if(!Boolean.Parse(tokens[0]))
			{
				return null;
			}
			lock(m_Infos)
			{
				if(!m_Infos.TryGetValue(itemId,out itemInfo))
				{
					m_Infos.Add(itemId,itemInfo = new ItemInfo(itemId,item,m_Sink));
				}
			}
			itemInfo.SetData(key,oValue);
			return oValue;
		}

		public bool GetItemOpaqueData(DispatcherItemTypes item, string itemId, string key, out byte[] value)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public IDispatcherData[] ListItemData(DispatcherItemTypes item, string itemId)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public object[] GetItemData(DispatcherItemTypes item, string itemId, string[] keys)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// As with SetItemData, only string parameters are sent. The result is the reply's first
		/// word as a Boolean, and the cache is not touched.
		/// </summary>
		public bool TriggerItem(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
		{
			string cmd;
			if(parameters is string)
			{
				cmd = String.Format("trigger {0} {1} {2} {3}\r\n",(int)item,itemId,triggerId,(string)parameters);
			}
			else
			{
				return false;
			}
			string res = Execute(cmd);
			if(res==null) return false;
			string[] tokens = res.Split(new char[] { ' ' },2, StringSplitOptions.RemoveEmptyEntries);
			return Boolean.Parse(tokens[0]);
		}

		public object ExecuteItem(DispatcherItemTypes item, string itemId, string triggerId, object parameters)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public void Dispose()
		{
			// m_Disposed makes later calls do nothing. The client is disconnected and released.
			if(!m_Disposed)
			{
				m_Disposed = true;
				m_Client.Disconnect();
				m_Client = null;
				GC.SuppressFinalize(this);
			}
		}

		public IDispatcherBatch BeginBatch()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool LockItem(DispatcherItemTypes item, string itemId)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool UnlockItem(DispatcherItemTypes item, string itemId)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool LoadDynamicAssembly(string fullName)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool LoadDynamicAssembly(string fullName, byte[] rawAssembly)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		#endregion

		#region IControlRepository Members

		public byte[] GetRawAssembly(string fullName)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		#endregion
	}
}
