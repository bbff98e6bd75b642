/*
 * Serves the dispatcher over TCP with a line-based UTF-8 text protocol. DispatchTcpServer listens
 * on the given endpoints and creates one DispatchConnectedClient per accepted socket through
 * TcpServer callbacks. It forwards each data-ready signal to that client together with the shared
 * dispatcher. Each call reads one command line (hello, sink, add, lst, del, trigger, set), calls
 * the matching dispatcher method and answers with a res, result or err line. A client keeps its
 * sink id between commands and receives events from its registered sink as event lines.
 */
using System;
using System.Net;
using System.Net.Sockets;

using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Formatting;
using ZalriRex.Tools.Communications;

namespace ZalriRex.Dispatcher
{
	internal class DispatchConnectedClient : TextLineServerClient
	{
		private DispatchConnectedClient() : base(null) { }

		public DispatchConnectedClient(Socket clientSock, IPEndPoint endPoint) : base(clientSock, endPoint)
		{
			// UTF-8 applies to command and reply lines, and it is also the encoding
			// OnDispatcherEvent passes when writing event text.
			this.Encoding = System.Text.Encoding.UTF8;
		}

		int ExpectedArgsSize = 0;
		/// <summary>
		/// Null until hello or sink sets it. add passes it to AddItem, and sink passes it back to
		/// RegisterEventSink so a later registration can reuse the same id.
		/// </summary>
		string m_SinkId = null;
		/// <summary>
		/// Reads one line per call and dispatches on its first word, compared case-insensitively. A
		/// blank or all-space line gets no reply at all.
		/// </summary>
		public void OnDataReady(IDispatcher dispatcher)
		{
			string ln = ReadLine();
			if (!string.IsNullOrEmpty(ln) && ln.Trim(' ').Length > 0)
			{
				// The limit of 2 keeps everything after the command word as one string, which each
				// branch splits again as it needs.
				string[] arg = ln.Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);

				if (String.Equals(arg[0], "sink", StringComparison.OrdinalIgnoreCase))
				{
					if (arg.Length < 2)
					{
						WriteLine("err Missing Parameters");
						return;
					}
					string[] param = arg[1].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					if (param.Length < 2)
					{
						WriteLine("err Missing Parameters");
						return;
					}
					try
					{
						// Enum.Parse throws on an unknown name, which lands in the catch and
						// produces an err reply instead of a registration.
						DispatcherItemTypes itemType = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), param[0], true);
						DispatcherEventTypes evtType = (DispatcherEventTypes)Enum.Parse(typeof(DispatcherEventTypes), param[1], true);
						DispatcherDataModes dataMode = DispatcherDataModes.NoData;
						// The data mode is optional and defaults to NoData when only the item and
						// event types are given.
						if (param.Length > 2)
							dataMode = (DispatcherDataModes)Enum.Parse(typeof(DispatcherDataModes), param[2], true);
						m_SinkId = dispatcher.RegisterEventSink(itemType, evtType, dataMode, m_SinkId, this.OnDispatcherEvent);
						// The reply is res True when the dispatcher returned a sink id and res
						// False when it returned null.
						WriteLine(String.Format("res {0}", (m_SinkId != null).ToString()));
					}
					catch (Exception ex)
					{
						WriteLine(String.Format("err Invalid Parameters", ex.Message));
						return;
					}
				}
				else if (String.Equals(arg[0], "add", StringComparison.OrdinalIgnoreCase))
				{
					if (arg.Length < 2)
					{
						WriteLine("err Missing Parameters");
						return;
					}
					bool ret = false;
					string[] param = arg[1].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					if (param.Length < 2)
					{
						WriteLine("err Missing Parameters");
						return;
					}
					try
					{
						DispatcherItemTypes itemType = DispatcherItemTypes.None;
						// Item types may be joined with '|', so 'A|B' becomes A OR B before
						// AddItem is called.
						string[] itemTypes = param[0].Split(new char[] { '|' });
						foreach (string itype in itemTypes)
							itemType |= (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), itype, true);
						ret = dispatcher.AddItem(itemType, param[1], m_SinkId);
						WriteLine(String.Format("res {0}", ret.ToString()));
					}
					catch (Exception ex)
					{
						WriteLine(String.Format("err Invalid Parameters", ex.Message));
						return;
					}
				}
				else if (String.Equals(arg[0], "lst", StringComparison.OrdinalIgnoreCase))
				{
					if (arg.Length < 2)
					{
						WriteLine("err Missing Parameters");
						return;
					}
					bool ret = false;
					string[] param = arg[1].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					if (param.Length < 1)
					{
						WriteLine("err Missing Parameters");
						return;
					}
					try
					{
						DispatcherItemTypes itemType = DispatcherItemTypes.None;
						string[] itemTypes = param[0].Split(new char[] { '|' });
						foreach (string itype in itemTypes)
							itemType |= (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), itype, true);
						// Only whether the list came back non-null is reported; the items
						// themselves are not written to the client.
						IDispatcherItem[] items = dispatcher.ListItems(itemType);
						if (items != null)
						{
							ret = true;
						}
						WriteLine(String.Format("res {0}", ret.ToString()));
					}
					catch (Exception ex)
					{
						WriteLine(String.Format("err Invalid Parameters", ex.Message));
						return;
					}
				}
				else if (String.Equals(arg[0], "del", StringComparison.OrdinalIgnoreCase))
				{
					if (arg.Length < 2)
					{
						WriteLine("err Missing Parameters");
						return;
					}
					bool ret = false;
					string[] param = arg[1].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					if (param.Length < 2)
					{
						WriteLine("err Missing Parameters");
						return;
					}
					try
					{
						DispatcherItemTypes itemType = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), param[0], true);
						ret = dispatcher.RemoveItem(itemType, param[1]);
						WriteLine(String.Format("res {0}", ret.ToString()));
					}
					catch (Exception ex)
					{
						WriteLine(String.Format("err Invalid Parameters", ex.Message));
						return;
					}
				}
				else if (String.Equals(arg[0], "trigger", StringComparison.OrdinalIgnoreCase))
				{
					if (arg.Length < 2)
					{
						WriteLine("err Missing Parameters");
						return;
					}
					string[] param = arg[1].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					if (param.Length < 3)
					{
						WriteLine("err Missing Parameters");
						return;
					}
					try
					{
						DispatcherItemTypes itemType = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), param[0], true);
						bool ret = false;
						string message = string.Empty;
						// A value starting with '+' announces a binary payload: '+128' reads the
						// next 128 bytes and deserializes them. Any other word is passed on as a
						// plain string value.
						if (param[3][0] == '+')
						{
							int size = Convert.ToInt32(param[3].Substring(1));
							byte[] data = ReadChunk(size);
							object value;
							FormatterTool tool = FormatterTool.GetFromPool();
							try
							{
								value = tool.Deserialize(data);
								ret = dispatcher.TriggerItem(itemType, param[1], param[2], value);
							}
							catch (Exception ex)
							{
								// Deserialization or dispatcher errors become the text after the
								// result flag, rather than an err line.
								message = ex.Message;
							}
							finally
							{
								FormatterTool.ReleaseToPool(tool);
							}
						}
						else
						{
							ret = dispatcher.TriggerItem(itemType, param[1], param[2], param[3]);
						}
						WriteLine(String.Format("result {0} {1}", ret.ToString(), message));
					}
					catch (Exception ex)
					{
						WriteLine(String.Format("err Invalid Parameters", ex.Message));
						return;
					}
				}
				else if (String.Equals(arg[0], "set", StringComparison.OrdinalIgnoreCase))
				{
					if (arg.Length < 2)
					{
						WriteLine("err Missing Parameters");
						return;
					}
					// The limit of 4 keeps everything after the key as the value, so a plain
					// string value may contain spaces.
					string[] param = arg[1].Split(new char[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
					if (param.Length < 4)
					{
						WriteLine("err Missing Parameters");
						return;
					}
					try
					{
						DispatcherItemTypes itemType = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), param[0], true);
						bool ret = false;
						string message = string.Empty;
						if (param[3][0] == '+')
						{
							int size = Convert.ToInt32(param[3].Substring(1));
							byte[] data = ReadChunk(size);
							object value;
							FormatterTool tool = FormatterTool.GetFromPool();
							try
							{
								value = tool.Deserialize(data);
								ret = dispatcher.SetItemData(itemType, param[1], param[2], value);
							}
							catch (Exception ex)
							{
								message = ex.Message;
							}
							finally
							{
								FormatterTool.ReleaseToPool(tool);
							}
						}
						else
						{
							ret = dispatcher.SetItemData(itemType, param[1], param[2], param[3]);
						}
						WriteLine(String.Format("res {0} {1}", ret.ToString(), message));
					}
					catch (Exception ex)
					{
						WriteLine(String.Format("err Invalid Parameters", ex.Message));
						return;
					}
				}
				else if (String.Equals(arg[0], "get", StringComparison.OrdinalIgnoreCase))
				{
				}
				else if (String.Equals(arg[0], "hello", StringComparison.OrdinalIgnoreCase))
				{
					// Without an argument a new GUID in N format, 32 hex digits, becomes the sink
					// id. A given id is lower-cased and trimmed.
					if (arg.Length < 2)
						m_SinkId = Guid.NewGuid().ToString("N");
					else
						m_SinkId = arg[1].ToLowerInvariant().Trim();
					WriteLine(String.Format("res {0} {1}", true.ToString(), m_SinkId));
				}
				else
				{
					WriteLine("err Unknow command");
				}
			}
		}

		/// <summary>
		/// Callback handed to RegisterEventSink that writes one event line to this client and
		/// always returns null. String values are written inline as text; other values follow ' ='
		/// in the formatter's serialized form. Without a data key, only the event info is sent.
		/// Write and serialization errors are ignored.
		/// </summary>
		private object OnDispatcherEvent(string targetSinkId, DispatcherEventInfo eventInfo, string dataKey, object dataValue)
		{
			FormatterTool tool = FormatterTool.GetFromPool();
			try
			{
				byte[] buffer;
				int index, count;
				if (dataKey != null)
				{
					if (dataValue != null && dataValue is string)
					{
						// strings are send as-is to optimize XSL transformation
						string report = String.Format("event {0} {1} {2}\r\n", eventInfo.ToString(), dataKey, dataValue);
						tool.Add(report, Encoding);
					}
					else
					{
						string report = String.Format("event {0} {1}", eventInfo.ToString(), dataKey);
						tool.Add(report, Encoding);
						if (dataValue != null)
						{
							tool.Add(" =");
							tool.Serialize(dataValue);
						}
						tool.Add("\r\n");
					}
				}
				else
				{
					string report = String.Format("event {0}\r\n", eventInfo.ToString());
					tool.Add(report, Encoding);
				}
				// The accumulated bytes are taken as a buffer slice so the whole event goes out in
				// a single Write.
				tool.GetData(out buffer, out index, out count);
				this.Write(buffer, index, count);
			}
			catch
			{
			}
			finally
			{
				FormatterTool.ReleaseToPool(tool);
			}

			return null;
		}
	}

	public class DispatchTcpServer
	{
		/// <summary>
		/// Shared by all instances: taken from the AppDomain data slot 'Monitoring', or a
		/// NullMonitoring when absent, so the Monitoring property is never null.
		/// </summary>
		static IMonitoring m_Monitoring;

		static DispatchTcpServer()
		{
			m_Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
			if (m_Monitoring == null)
			{
				m_Monitoring = new NullMonitoring();
			}
		}

		public static IMonitoring Monitoring
		{
			get { return m_Monitoring; }
		}

		TcpServer m_TcpServer;
		IDispatcher m_Dispatcher;

		private DispatchTcpServer() { }

		/// <summary>
		/// An endpoint that fails to listen is skipped silently, so the server may end up listening
		/// on fewer endpoints than given, or on none.
		/// </summary>
		public DispatchTcpServer(IDispatcher dispatcher, IPEndPoint[] endPoints)
		{
			m_Dispatcher = dispatcher;

			m_TcpServer = new TcpServer();
			m_TcpServer.ClientAccepted += this.OnClientAccepted;
			m_TcpServer.ClientRemoved += this.OnClientRemoved;
			m_TcpServer.ClientDataReady += this.OnClientDataReady;

			foreach (IPEndPoint endPoint in endPoints)
			{
				try
				{
					m_TcpServer.Listen(endPoint);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Each accepted socket gets its own client object, and that object carries the sink id and
		/// protocol state for the connection.
		/// </summary>
		private IServerClient OnClientAccepted(Socket clientSocket, IPEndPoint endPoint)
		{
			return new DispatchConnectedClient(clientSocket, endPoint);
		}

		private void OnClientRemoved(IServerClient client)
		{
		}

		/// <summary>
		/// The cast relies on OnClientAccepted having created every client this server sees.
		/// </summary>
		private void OnClientDataReady(IServerClient client)
		{
			((DispatchConnectedClient)client).OnDataReady(m_Dispatcher);
		}
	}
}
