/*
 * Runs an HTTP front end over a pluggable dispatcher: Load builds the IDispatcher from application
 * settings and publishes it in the domain, and ProcessRequest turns each request into dispatcher
 * calls. A request either names a command in the action query parameter, which selects a text
 * handler such as sink, set, get or execute, or has no action and posts a binary stream of
 * dispatcher events in its body. Event sinks are tied to HTTP sessions in two directions: the
 * session stores the sink id under "sink" plus the context parameter, and m_SinkSessions maps each
 * sink id back to its session. OnDispatcherEvent uses that map to queue notifications on the
 * owning session, and OnSessionClosed, hooked on each new session's first request, unregisters the
 * session's sinks and drops them from the map.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.JScript;

using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Formatting;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Dispatcher
{
	/// <summary>
	/// HTTP server application
	/// </summary>
	public class DispatcherApp : BaseApplication
	{
		/// <summary>
		/// Created by Load and used by every request and callback, so Load must have succeeded
		/// before ProcessRequest runs.
		/// </summary>
		IDispatcher m_Dispatcher = null;
		/// <summary>
		/// Passed to the repository constructor and to the connection lookup when a dispatcher
		/// repository is configured.
		/// </summary>
		private HttpDomainSettings m_DomainSettings = null;
        /// <summary>
        /// Stored before base.Load so the repository connection lookup in Load can use it.
        /// </summary>
        private IApplicationDefinition m_ApplicationDefinition = null;
		/// <summary>
		/// Maps each registered sink id to the session that receives its events. Request threads
		/// and dispatcher callbacks both use it, so every access is inside a lock on the dictionary
		/// itself.
		/// </summary>
		private SortedDictionary<string, IHttpSession> m_SinkSessions = new SortedDictionary<string,IHttpSession>();

		/// <summary>
		/// Separators for the raw query string, '&amp;' between parameters and '=' between name and
		/// value, and for line-based bodies, where '\r' and '\n' each split and the empty pieces
		/// between them are dropped.
		/// </summary>
		static private char[] QuerySeparator = new char[] { '&'};
		static private char[] ValueSeparator = new char[] { '=' };
		static private char[] LineSeparator = new char[] { '\r', '\n' };

		/// <summary>
		/// Only the domain settings are kept; they feed the repository construction in Load.
		/// </summary>
		public DispatcherApp(IDomain domain, HttpDomainSettings domainSettings)
		{
			m_DomainSettings = domainSettings;
		}


		/// <summary>
		/// Initialize this instance
		/// </summary>
		public override bool Load(string appID, IApplicationDefinition appDefinition)
		{
            // Builds the dispatcher once base.Load has read the settings, returning false on any
            // failure so the application is not started with no dispatcher.
            m_ApplicationDefinition = appDefinition;
			if(! base.Load( appID, appDefinition))
			{
				return false;
			}
			// MainDispatcher is the default; a dispatcherType setting replaces it, and because
			// Type.GetType is told not to throw, an unknown name gives null, raises an error alert
			// and fails the load.
			Type dispatcherType = typeof(MainDispatcher);
			try
			{
				string dispTypeName = m_Settings["dispatcherType"];
				if(dispTypeName != null)
				{
					dispatcherType = Type.GetType(dispTypeName, false);
					if(dispatcherType == null)
					{
						Monitoring.Alert(string.Format("Invalid dispatcher type {0}", dispTypeName), MonitoringLevel.Error);
						return false;
					}
				}

				// Three constructors are tried in this order: one taking the dispatcherSettings
				// string, one taking a repository built from dispatcherRepositoryType, or the
				// parameterless one. The chosen type must have the matching constructor, or
				// Activator throws and the catch below fails the load.
				string buffer = m_Settings["dispatcherSettings"];
				if(buffer != null)
				{
					// Create the dispatcher instance
					m_Dispatcher = Activator.CreateInstance(dispatcherType, new object[] { buffer }) as IDispatcher;
				}
				else
				{
					// Get dispatcher repository if configured
					string repTypeName = m_Settings["dispatcherRepositoryType"];
					if(repTypeName != null)
					{
						// The repository is built with the domain settings, the connection
						// properties read under "dispatcherRepositoryConnection" and the name
						// "DispatcherRepository". An unresolvable type name leaves repType null,
						// CreateInstance throws, and the catch below logs it.
						Type repType = Type.GetType(repTypeName);
						IDispatcherRepository repository = Activator.CreateInstance(repType, new object[] { m_DomainSettings, Data.DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_ApplicationDefinition, "dispatcherRepositoryConnection"), "DispatcherRepository" }) as IDispatcherRepository;
						m_Dispatcher = Activator.CreateInstance(dispatcherType, new object[] { repository }) as IDispatcher;
					}
					else
					{
						m_Dispatcher = Activator.CreateInstance(dispatcherType) as IDispatcher;
					}
				}
				// The as-cast gives null when the created type does not implement IDispatcher,
				// which fails the load.
				if (m_Dispatcher == null)
				{
					return false;
				}
				if (m_Dispatcher is IDispatcherLink)
				{
					// No initialization needed
				}
				// Published in the domain under "Dispatcher" so other components of the domain
				// reach the same instance.
				Domain["Dispatcher"] = m_Dispatcher;
			}
			catch(Exception e)
			{
				// Any exception from resolving or constructing is logged and turns into a failed
				// load instead of escaping.
				Monitoring.Log(e);
				return false;
			}
			return true;
		}



		/// <summary>
		/// Parses the raw query into a lower-cased key map, then either decodes a binary event body
		/// or runs the command named by action; each branch ends the request with a reply or a
		/// status code.
		/// </summary>
		public override void ProcessRequest(IHttpRequest request)
		{
			// Sink ids live in the session, so a request without one is refused with 500.
			if(request.Session == null)
			{
				request.Reject(500, "<html><head></head><body><h2>No valid session</h2></body></html>");
				return;
			}
			// The close handler is attached only on a session's first request, so it runs once per
			// session.
			if(request.Session.IsNewSession)
			{
				request.Session.SessionClosed += new SessionEventDelegate(OnSessionClosed);
			}
			if(request.Url.Segments.Length < 2)
			{
				request.Reject(400);
				return;
			}

			// Split parameters
			string[] parameters;
			// Url.Query only tests whether a query exists; the parameters are cut from
			// OriginalString after the first '?', so names and values stay as the client sent them
			// unless a handler unescapes them.
			if(string.IsNullOrEmpty(request.Url.Query))
			{
				parameters = new string[0];
			}
			else
			{
				parameters = request.Url.OriginalString.Substring(request.Url.OriginalString.IndexOf('?') + 1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries);
			}
			SortedDictionary<string, string> urlValues = new SortedDictionary<string, string>();
			foreach (string par in parameters)
			{
				// Splitting on the first '=' only, "?action=Set&ID=a=b&flag" gives action=Set,
				// id=a=b and flag with an empty value. Keys are lower-cased, values keep their
				// case, a repeated key keeps its last value, and a piece like "=out.csv" is stored
				// under the empty key.
				string[] tokens = par.Split(ValueSeparator, 2);
				urlValues[tokens[0].ToLowerInvariant()] = tokens.Length > 1 ? tokens[1] : string.Empty; // All keys lower case
			}

			// Common http headers
			string currDate = DateTime.Now.ToString("r");
			// One timestamp serves as both date and expires, and together with no-cache it marks
			// every reply as already stale.
			request.Response.Headers.Add("date", currDate);
			request.Response.Headers.Add("cache-control", "no-cache");
			request.Response.Headers.Add("expires", currDate);

			try
			{
				string command = null;
				if(urlValues.ContainsKey("action"))
				{
					command = urlValues["action"];
				}
				string ctxKey = string.Empty;
				string sinkId = null;
				if(urlValues.ContainsKey("context"))
				{
					ctxKey = urlValues["context"];
				}

				// Sink identifier is stored on client session
				string sinkKey = "sink" + ctxKey;
				// With context=abc the session key is "sinkabc"; without a context it is plain
				// "sink", the same key the hello command writes, so each context of one session
				// can hold its own sink id.
				if(((IDictionary<string,object>)request.Session).ContainsKey(sinkKey))
					sinkId = ((IDictionary<string,object>)request.Session)[sinkKey] as string;

				// No action means the body is a binary event stream; if the body does not complete
				// within the 10000 wait or has no data, the reply is 408. Each event starts with a
				// header byte whose low twelve bits give the event type and whose 0x4000 bit sets
				// onlyNotifyMe.
				if(command == null)
				{
					// Dispatcher event in body
					if (request.WaitForCompletion(10000) == false || request.RawData == null)
					{
						request.Reject(408);
						return;
					}
					DataFormatter buffer = DataFormatter.GetFromPool();
					try
					{
						buffer.Initialize(request.RawData, 0, request.RawData.Length, false);
						int x;
						// Events are read back to back until ReadByte returns a negative value at
						// the end of the buffer. A break inside a case leaves only the switch, so
						// a truncated or id-less event is skipped and reading resumes at the next
						// byte. A deserialized value of the wrong type makes the DateTime or int
						// cast throw, ending the request in the outer catch with 404.
						while ((x = buffer.ReadByte()) >= 0)
						{
							DispatcherEventTypes evtType = (DispatcherEventTypes)(x & 0x0fff);
							bool onlyNotifyMe = ((x & 0x4000) != 0);
							switch (evtType)
							{
							// AddItem layout: item type byte, item id string, DateTime timestamp,
							// int transaction id. A master dispatcher receives all of it together
							// with the caller's sink id; a plain dispatcher receives only type, id
							// and sink id.
							case DispatcherEventTypes.AddItem:
								{
									if ((x = buffer.ReadByte()) < 0)
									{
										break;
									}
									DispatcherItemTypes itemType = (DispatcherItemTypes)x;
									string itemId = buffer.Deserialize() as string;
									DateTime timeStamp = (DateTime)buffer.Deserialize();
									int transactionId = (int)buffer.Deserialize();
									if (itemId == null)
									{
										break;
									}
									if (m_Dispatcher is IMasterDispatcher)
										((IMasterDispatcher)m_Dispatcher).AddItem(new DispatcherEventInfo(sinkId, DispatcherEventTypes.AddItem, itemType, itemId, timeStamp, transactionId));
									else
										m_Dispatcher.AddItem(itemType, itemId, sinkId);
								}
								break;
							// Same layout as AddItem; on the plain dispatcher path only type and
							// id are passed, so timestamp and transaction id are read but not used
							// there.
							case DispatcherEventTypes.RemoveItem:
								{
									x = buffer.ReadByte();
									if (x < 0)
									{
										break;
									}
									DispatcherItemTypes itemType = (DispatcherItemTypes)x;
									string itemId = buffer.Deserialize() as string;
									DateTime timeStamp = (DateTime)buffer.Deserialize();
									int transactionId = (int)buffer.Deserialize();
									if (itemId == null)
									{
										break;
									}

									if (m_Dispatcher is IMasterDispatcher)
										((IMasterDispatcher)m_Dispatcher).RemoveItem(new DispatcherEventInfo(sinkId, DispatcherEventTypes.RemoveItem, itemType, itemId, timeStamp, transactionId));
									else
										m_Dispatcher.RemoveItem(itemType, itemId);
								}
								break;
							// Lock and unlock events carry only the item type byte and id, with no
							// timestamp or transaction id, and use the plain dispatcher interface
							// even when it is a master.
							case DispatcherEventTypes.LockItem:
								{
									x = buffer.ReadByte();
									if (x < 0)
									{
										break;
									}
									DispatcherItemTypes itemType = (DispatcherItemTypes)x;
									string itemId = buffer.Deserialize() as string;
									if (itemId == null)
									{
										break;
									}
									m_Dispatcher.LockItem(itemType, itemId);
								}
								break;
							case DispatcherEventTypes.UnlockItem:
								{
									x = buffer.ReadByte();
									if (x < 0)
									{
										break;
									}
									DispatcherItemTypes itemType = (DispatcherItemTypes)x;
									string itemId = buffer.Deserialize() as string;
									if (itemId == null)
									{
										break;
									}
									m_Dispatcher.UnlockItem(itemType, itemId);
								}
								break;
							// After the common fields comes a data id byte. A Custom id is
							// followed by a serialized key string; any other id becomes the key
							// "@@" plus its enum name. Multiple is followed by a count byte and
							// then that many data id, optional key and value groups, so Multiple,
							// 2, id1, value1, id2, value2 gives two SetItemData calls sharing one
							// timestamp and transaction id.
							case DispatcherEventTypes.ChangeData:
								{
									if ((x = buffer.ReadByte()) < 0)
									{
										break;
									}
									DispatcherItemTypes itemType = (DispatcherItemTypes)x;
									string itemId = buffer.Deserialize() as string;
									DateTime timeStamp = (DateTime)buffer.Deserialize();
									int transactionId = (int)buffer.Deserialize();
									if (itemId != null)
									{
										if ((x = buffer.ReadByte()) >= 0)
										{
											DispatcherDataId dataId = (DispatcherDataId)(byte)x;
											string dataKey;
											object dataValue;
											int dataCount = 1;
											if (dataId == DispatcherDataId.Multiple)
											{
												// Multiple data in one event
												dataCount = buffer.ReadByte();
												dataId = (DispatcherDataId)(byte)buffer.ReadByte();
											}
											while (dataCount > 0)
											{
												if (dataId == DispatcherDataId.Custom)
												{
													dataKey = buffer.Deserialize() as string;
												}
												else
												{
													dataKey = "@@" + dataId.ToString();
												}
												dataValue = buffer.Deserialize();
												if (m_Dispatcher is IMasterDispatcher)
													((IMasterDispatcher)m_Dispatcher).SetItemData(new DispatcherEventInfo(sinkId, DispatcherEventTypes.ChangeData, itemType, itemId, timeStamp, transactionId), dataKey, dataValue, onlyNotifyMe);
												else
													m_Dispatcher.SetItemData(itemType, itemId, dataKey, dataValue, onlyNotifyMe);
												// The next data id is read only while groups remain,
												// so after the last value the stream is positioned
												// at the next event's header.
												if (--dataCount != 0)
												{
													dataId = (DispatcherDataId)(byte)buffer.ReadByte();
												}
											}
										}
									}
								}
								break;
							// Trigger carries a single data group using the same key encoding as
							// ChangeData.
							case DispatcherEventTypes.Trigger:
								{
									x = buffer.ReadByte();
									if (x < 0)
									{
										break;
									}
									DispatcherItemTypes itemType = (DispatcherItemTypes)x;
									string itemId = buffer.Deserialize() as string;
									DateTime timeStamp = (DateTime)buffer.Deserialize();
									int transactionId = (int)buffer.Deserialize();
									if (itemId != null)
									{
										if ((x = buffer.ReadByte()) >= 0)
										{
											DispatcherDataId dataId = (DispatcherDataId)(byte)x;
											string dataKey;
											if (dataId == DispatcherDataId.Custom)
											{
												dataKey = buffer.Deserialize() as string;
											}
											else
											{
												dataKey = "@@" + dataId.ToString();
											}
											object dataValue = buffer.Deserialize();
											if (m_Dispatcher is IMasterDispatcher)
												((IMasterDispatcher)m_Dispatcher).TriggerItem(new DispatcherEventInfo(sinkId, DispatcherEventTypes.Trigger, itemType, itemId, timeStamp, transactionId), dataKey, dataValue);
											else
												m_Dispatcher.TriggerItem(itemType, itemId, dataKey, dataValue);
										}
									}
								}
								break;
							// Decodes like Trigger but expects a result; a non-null result is
							// serialized with a pooled DataFormatter and written as the response
							// body, and the formatter goes back to the pool even if sending
							// throws.
							case DispatcherEventTypes.Execute:
								{
									x = buffer.ReadByte();
									if (x < 0)
									{
										break;
									}
									DispatcherItemTypes itemType = (DispatcherItemTypes)x;
									string itemId = buffer.Deserialize() as string;
									DateTime timeStamp = (DateTime)buffer.Deserialize();
									int transactionId = (int)buffer.Deserialize();
									if (itemId != null)
									{
										if ((x = buffer.ReadByte()) >= 0)
										{
											DispatcherDataId dataId = (DispatcherDataId)(byte)x;
											string dataKey;
											if (dataId == DispatcherDataId.Custom)
											{
												dataKey = buffer.Deserialize() as string;
											}
											else
											{
												dataKey = "@@" + dataId.ToString();
											}
											object dataValue = buffer.Deserialize();
											object response = null;
											if (m_Dispatcher is IMasterDispatcher)
												response = ((IMasterDispatcher)m_Dispatcher).ExecuteItem(new DispatcherEventInfo(sinkId, DispatcherEventTypes.Execute, itemType, itemId, timeStamp, transactionId), dataKey, dataValue);
											else
												response = m_Dispatcher.ExecuteItem(itemType, itemId, dataKey, dataValue);
											if(response != null)
											{
												DataFormatter formatter = DataFormatter.GetFromPool();
												try
												{
													formatter.Serialize(response);
													request.Response.SendBuffer(formatter.UnderlyingBuffer, (int)formatter.Length);
												}
												finally
												{
													DataFormatter.ReleaseToPool(formatter);
												}
											}
										}
									}
								}
								break;
							// Reads one byte that is only checked for end of stream, then a name
							// and an optional byte array; with no bytes the dispatcher loads the
							// assembly by name, otherwise from the supplied image.
							case DispatcherEventTypes.LoadAssembly:
								{
									if ((x = buffer.ReadByte()) < 0)
									{
										break;
									}
									string assemName = buffer.Deserialize() as string;
									byte[] binaryData = buffer.Deserialize() as byte[];
									if (binaryData == null || binaryData.Length == 0)
									{
										m_Dispatcher.LoadDynamicAssembly(assemName);
									}
									else
									{
										m_Dispatcher.LoadDynamicAssembly(assemName, binaryData);
									}
								}
								break;
							}
						}
					}
					finally
					{
						// The pooled reader is returned to the pool even when decoding throws.
						DataFormatter.ReleaseToPool(buffer);
					}
					// Reached only when the whole stream was read without an exception; the
					// outcome of each event is not reported back.
					request.Reject(200);
				}
				else if (command.Equals("measures", StringComparison.OrdinalIgnoreCase))
				{
					// The file name comes from the empty-key parameter, so
					// "?action=measures&=run1.csv" dumps to run1.csv, else DispatcherMeasures.csv
					// is used. It dumps the static MainDispatcher measures whatever dispatcher
					// type is configured.
					MainDispatcher.NotifySinksMeasure.Dump(urlValues.ContainsKey("") ? urlValues[""] : "DispatcherMeasures.csv");
					request.Reject(200);
				}
				else if (command.Equals("sink", StringComparison.OrdinalIgnoreCase))
				{
					// Add event sink
					try
					{
						// items and types are required and parsed case-insensitively as enum
						// names; a missing key throws KeyNotFoundException and the client gets 500
						// with its message. mode is optional and defaults to NoData.
						DispatcherItemTypes items = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), urlValues["items"], true);
						DispatcherEventTypes evtTypes = (DispatcherEventTypes)Enum.Parse(typeof(DispatcherEventTypes), urlValues["types"], true);
						DispatcherDataModes dataMode = DispatcherDataModes.NoData;
						if (urlValues.ContainsKey("mode"))
							dataMode = (DispatcherDataModes)Enum.Parse(typeof(DispatcherDataModes), urlValues["mode"], true);
						// LockEvents is paired with ReleaseEvents in the finally below, so it is
						// released on every path once sink bookkeeping starts.
						request.Session.LockEvents();
						string oldSinkId = sinkId;
						// A sink id already stored on this session is moved here: if the map holds
						// it for another session, that registration is dropped and the id now
						// points to this session; if the map lacks it, it is added.
						if (!string.IsNullOrEmpty(sinkId))
						{
							lock (m_SinkSessions)
							{
								if (m_SinkSessions.ContainsKey(sinkId))
								{
									if (m_SinkSessions[sinkId].SessionID != request.SessionID)
									{
										// Sink moved to another session, remove old sink
										m_SinkSessions.Remove(sinkId);
										m_Dispatcher.UnregisterEventSink(sinkId);
										m_SinkSessions.Add(sinkId, request.Session);
									}
								}
								else
								{
									m_SinkSessions.Add(sinkId, request.Session);
								}
							}
						}
						try
						{
							// The dispatcher may keep the passed id or return a new one; only when
							// it changes are the session entry and the map rewritten, replacing
							// the old id with the new one.
							sinkId = m_Dispatcher.RegisterEventSink(items, evtTypes, dataMode, sinkId, OnDispatcherEvent);
							if (oldSinkId != sinkId)
							{
								if (((IDictionary<string, object>)request.Session).ContainsKey(sinkKey))
									((IDictionary<string, object>)request.Session).Remove(sinkKey);
								((IDictionary<string, object>)request.Session).Add(sinkKey, sinkId);
								lock (m_SinkSessions)
								{
									if (!string.IsNullOrEmpty(oldSinkId))
										m_SinkSessions.Remove(oldSinkId);
									if (!string.IsNullOrEmpty(sinkId))
										m_SinkSessions.Add(sinkId, request.Session);
								}
							}
							// An empty id means the dispatcher refused the sink and the client
							// gets 404; otherwise the id is returned as text.
							if (string.IsNullOrEmpty(sinkId))
							{
								request.Reject(404);
							}
							else
							{
								request.Response.SendText(sinkId);
							}
						}
						finally
						{
							request.Session.ReleaseEvents();
						}
					}
					catch (Exception e)
					{
						request.Reject(500, e.Message);
					}
				}
				else if (command.Equals("unsink", StringComparison.OrdinalIgnoreCase))
				{
					// Eliminate event sink
					try
					{
						request.Session.LockEvents();
						try
						{
							// Without a stored sink id nothing is unregistered and the reply is
							// still 200.
							if (!string.IsNullOrEmpty(sinkId))
							{
								m_Dispatcher.UnregisterEventSink(sinkId);
								lock (m_SinkSessions)
								{
									if (m_SinkSessions.ContainsKey(sinkId))
									{
										if (m_SinkSessions[sinkId].SessionID != request.SessionID)
										{
											m_SinkSessions.Remove(sinkId);
										}
									}
								}
							}
						}
						finally
						{
							request.Session.ReleaseEvents();
						}
						request.Reject(200);
					}
					catch (Exception e)
					{
						request.Reject(500, e.Message);
					}
				}
				else if (command.Equals("add", StringComparison.OrdinalIgnoreCase))
				{
					// Add item
					try
					{
						// items may name several types joined by '|' and is unescaped first, so
						// "A%7CB" becomes "A|B" and the parsed flags are OR-ed together.
						DispatcherItemTypes items = DispatcherItemTypes.None;
						string[] strItems = Uri.UnescapeDataString(urlValues["items"]).Split('|');
						foreach (string verb in strItems)
							items |= (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), verb, true);
						// The item is added with the caller's sink id; false from the dispatcher
						// maps to 404.
						if (m_Dispatcher.AddItem(items, urlValues["id"], sinkId) == false)
						{
							request.Reject(404);
						}
						else
						{
							request.Reject(200);
						}
					}
					catch (Exception e)
					{
						request.Reject(500, e.Message);
					}
				}
				else if (command.Equals("lst", StringComparison.OrdinalIgnoreCase))
				{
					// List items
					try
					{
						// Get item types to list
						DispatcherItemTypes items = DispatcherItemTypes.None;
						string[] strItems = Uri.UnescapeDataString(urlValues["items"]).Split('|');
						foreach (string verb in strItems)
							items |= (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), verb, true);
						// Get listing
						IDispatcherItem[] info = m_Dispatcher.ListItems(items);
						// Replies with one item id per CRLF-terminated line; failures in this
						// command answer 400 rather than 500.
						if (info == null)
						{
							request.Reject(404);
						}
						else
						{
							FormatterTool resp = FormatterTool.GetFromPool();
							try
							{
								foreach (IDispatcherItem item in info)
								{
									resp.Add(item.ItemId);
									resp.Add("\r\n");
								}
								request.Response.SendText(resp.GetData());
							}
							finally
							{
								FormatterTool.ReleaseToPool(resp);
							}
						}
					}
					catch (Exception e)
					{
						request.Reject(400, e.Message);
					}
				}
				else if (command.Equals("del", StringComparison.OrdinalIgnoreCase))
				{
					// Remove item
					try
					{
						// items is parsed directly as an enum name, without the unescaping and '|'
						// splitting used by add and lst.
						DispatcherItemTypes type = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), urlValues["items"], true);
						if (m_Dispatcher.RemoveItem(type, urlValues["id"]) == false)
						{
							request.Reject(404);
						}
						else
						{
							request.Reject(200);
						}
					}
					catch (Exception e)
					{
						request.Reject(500, e.Message);
					}
				}
				else if (command.Equals("trigger", StringComparison.OrdinalIgnoreCase))
				{
					// Trigger item event
					try
					{
						// The value comes from the first source present: value, unescaped with the
						// JScript unescape function for %XX and %uXXXX sequences; encoded, as
						// FormatterTool serialized text; or else the request body as UTF-8
						// serialized text. With none of them the trigger gets a null value.
						DispatcherItemTypes type = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), urlValues["items"], true);
						bool success = true;
						string err = string.Empty;
						object value = null;
						if (urlValues.ContainsKey("value"))
						{
							// Unescape symbolic parameter
							value = GlobalObject.unescape(urlValues["value"]);
						}
						else if (urlValues.ContainsKey("encoded"))
						{
							FormatterTool buffImg = FormatterTool.GetFromPool();
							try
							{
								// A decoding failure is recorded instead of thrown, so the reply
								// can be 404 carrying the decoder's message.
								try
								{
									value = buffImg.Deserialize(urlValues["encoded"]);
								}
								catch (Exception e)
								{
									// Completing with error response
									success = false;
									err = e.Message;
								}
							}
							finally
							{
								FormatterTool.ReleaseToPool(buffImg);
							}
						}
						else
						{
							if (request.WaitForCompletion(10000) && request.RawData != null)
							{
								FormatterTool buffImg = FormatterTool.GetFromPool();
								try
								{
									try
									{
										value = buffImg.Deserialize(Encoding.UTF8.GetString(request.RawData));
									}
									catch (Exception e)
									{
										// Completing with error response
										success = false;
										err = e.Message;
									}
								}
								finally
								{
									FormatterTool.ReleaseToPool(buffImg);
								}
							}
						}

						// The dispatcher is skipped when decoding failed; on success the reply
						// body is err, which is still empty.
						if (success)
							success = m_Dispatcher.TriggerItem(type, urlValues["id"], urlValues["key"], value);
						if (success == false)
						{
							request.Reject(404, err);
						}
						else
						{
							request.Response.SendText(err);
						}
					}
					catch (Exception e)
					{
						request.Reject(500, e.Message);
					}
				}
				else if (command.Equals("execute", StringComparison.OrdinalIgnoreCase))
				{
					// Execute item event with result
					try
					{
						// Same value sources as trigger, except that value is passed exactly as
						// sent, without unescaping.
						DispatcherItemTypes type = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), urlValues["items"], true);
						bool success = true;
						string err = string.Empty;
						object value = null;
						if (urlValues.ContainsKey("value"))
						{
							// Normal and encoded string
							value = urlValues["value"];
						}
						else if (urlValues.ContainsKey("encoded"))
						{
							FormatterTool buffImg = FormatterTool.GetFromPool();
							try
							{
								try
								{
									value = buffImg.Deserialize(urlValues["encoded"]);
								}
								catch (Exception e)
								{
									// Completing with error response
									success = false;
									err = e.Message;
								}
							}
							finally
							{
								FormatterTool.ReleaseToPool(buffImg);
							}
						}
						else
						{
							if (request.WaitForCompletion(10000) && request.RawData != null)
							{
								FormatterTool buffImg = FormatterTool.GetFromPool();
								try
								{
									try
									{
										value = buffImg.Deserialize(Encoding.UTF8.GetString(request.RawData));
									}
									catch (Exception e)
									{
										// Completing with error response
										success = false;
										err = e.Message;
									}
								}
								finally
								{
									FormatterTool.ReleaseToPool(buffImg);
								}
							}
						}

						// A null result is sent as empty text; any other result is sent through
						// ToString.
						object response = null;
						if (success)
							response = m_Dispatcher.ExecuteItem(type, urlValues["id"], urlValues["key"], value);
						if (success == false)
						{
							request.Reject(404, err);
						}
						else
						{
							request.Response.SendText(response == null ? "" : response.ToString());
						}
					}
					catch (Exception e)
					{
						request.Reject(500, e.Message);
					}
				}
				else if (command.Equals("set", StringComparison.OrdinalIgnoreCase))
				{
					// Set item data
					try
					{
						// persist goes through bool.Parse, so only true or false in any letter
						// case is accepted and anything else ends in 500.
						DispatcherItemTypes type = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), urlValues["items"], true);
						bool success = true;
						string err = string.Empty;
						object value = null;
						bool persist = false;

						if (urlValues.ContainsKey("persist"))
						{
							persist = bool.Parse(urlValues["persist"]);
						}
						// With a key, one value is stored, taken from the same sources as execute.
						// Without a key, the body holds one assignment per line; with no key and
						// no body nothing is stored and the reply is empty text.
						if (urlValues.ContainsKey("key"))
						{
							if (urlValues.ContainsKey("value"))
							{
								value = urlValues["value"];
							}
							else if (urlValues.ContainsKey("encoded"))
							{
								FormatterTool buffImg = FormatterTool.GetFromPool();
								try
								{
									try
									{
										value = buffImg.Deserialize(urlValues["encoded"]);
									}
									catch (Exception e)
									{
										// Completing with error response
										success = false;
										err = e.Message;
									}
								}
								finally
								{
									FormatterTool.ReleaseToPool(buffImg);
								}
							}
							else
							{
								if (request.WaitForCompletion(10000) && request.RawData != null)
								{
									FormatterTool buffImg = FormatterTool.GetFromPool();
									try
									{
										try
										{
											value = buffImg.Deserialize(Encoding.UTF8.GetString(request.RawData));
										}
										catch (Exception e)
										{
											// Completing with error response
											success = false;
											err = e.Message;
										}
									}
									finally
									{
										FormatterTool.ReleaseToPool(buffImg);
									}
								}
							}
							if (success)
								success = m_Dispatcher.SetItemData(type, urlValues["id"], urlValues["key"], value, persist);
						}
						else
						{
							if (request.WaitForCompletion(10000) && request.RawData != null)
							{
								// Each line splits at its first space into key and serialized
								// value; a line with no space, or starting with one, becomes a key
								// with a null value. Empty lines vanish in the split, and one
								// value that fails to decode fails the whole batch before anything
								// is stored.
								string[] lines = Encoding.UTF8.GetString(request.RawData).Split(LineSeparator, StringSplitOptions.RemoveEmptyEntries);
								string[] keys = new string[lines.Length];
								object[] values = new object[lines.Length];
								FormatterTool buffImg = FormatterTool.GetFromPool();
								try
								{
									try
									{
										for (int i = 0; i < lines.Length; i++)
										{
											int pos = lines[i].IndexOf(" ");
											if (pos > 0)
											{
												keys[i] = lines[i].Substring(0, pos);
												values[i] = buffImg.Deserialize(lines[i].Substring(pos + 1));
											}
											else
											{
												keys[i] = lines[i];
												values[i] = null;
											}
										}
									}
									catch (Exception e)
									{
										// Completing with error response
										success = false;
										err = e.Message;
									}
								}
								finally
								{
									FormatterTool.ReleaseToPool(buffImg);
								}
								if (success)
									success = m_Dispatcher.SetItemData(type, urlValues["id"], keys, values, persist);
							}
						}

						// Failures here answer 404 without the decoder's message.
						if (success == false)
						{
							request.Reject(404);
						}
						else
						{
							request.Response.SendText(err);
						}
					}
					catch (Exception e)
					{
						request.Reject(500, e.Message);
					}
				}
				else if (command.Equals("get", StringComparison.OrdinalIgnoreCase))
				{
					// Gets item data
					try
					{
						// Three forms: a key parameter returns one value; no key with a body
						// returns the values for the key names listed one per line; no key and no
						// body lists all data of the item.
						DispatcherItemTypes type = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), urlValues["items"], true);

						if (urlValues.ContainsKey("key") == false)
						{
							if (request.WaitForCompletion(10000) && request.RawData != null)
							{
								string[] buffImg = Encoding.UTF8.GetString(request.RawData).Split(LineSeparator, StringSplitOptions.RemoveEmptyEntries);
								object[] dataVals = m_Dispatcher.GetItemData(type, urlValues["id"], buffImg);
								if (dataVals != null)
								{
									FormatterTool resp = FormatterTool.GetFromPool();
									try
									{
										// Values come back in request order, one line each, as "="
										// plus the serialized value or a bare "=" for null, so the
										// client matches lines to keys by position.
										foreach (object val in dataVals)
										{
											resp.Add("=");
											if (val != null)
											{
												resp.Serialize(val);
											}
											resp.Add("\r\n");
										}
										request.Response.SendText(resp.GetData());
									}
									finally
									{
										FormatterTool.ReleaseToPool(resp);
									}
								}
								else
								{
									request.Reject(404);
								}
							}
							else
							{
								// O busca toda la lista
								IDispatcherData[] datos = m_Dispatcher.ListItemData(type, urlValues["id"]);
								if (datos != null)
								{
									// fmt=text gives "key=value" lines using ToString; the default
									// writes the key as UTF-8, then " =" and the serialized value
									// only when it is not null.
									if (urlValues.ContainsKey("fmt") && urlValues["fmt"].Equals("text", StringComparison.OrdinalIgnoreCase))
									{
										// Contenido en modo texto
										StringBuilder resp = new StringBuilder(500);
										for (int i = 0; i < datos.Length; i++)
										{
											resp.Append(datos[i].Key).Append('=').AppendLine((datos[i].Value ?? "").ToString());
										}
										request.Response.SendText(resp.ToString());
									}
									else
									{
										FormatterTool resp = FormatterTool.GetFromPool();
										try
										{
											for (int i = 0; i < datos.Length; i++)
											{
												resp.Add(datos[i].Key, Encoding.UTF8);
												if (datos[i].Value != null)
												{
													resp.Add(" =");
													resp.Serialize(datos[i].Value);
												}
												resp.Add("\r\n");
											}
											request.Response.SendText(resp.GetData());
										}
										finally
										{
											FormatterTool.ReleaseToPool(resp);
										}
									}
								}
								else
								{
									request.Reject(404);
								}
							}
						}
						else
						{
							object val = m_Dispatcher.GetItemData(type, urlValues["id"], urlValues["key"]);
							if (val != null)
							{
								// A single value is sent as ToString text with fmt=text, otherwise
								// as "=" followed by its serialized form; a null value answers
								// 404.
								if (urlValues.ContainsKey("fmt") && urlValues["fmt"].Equals("text", StringComparison.OrdinalIgnoreCase))
								{
									// Valor en modo texto
									request.Response.SendText(val.ToString());
								}
								else
								{
									FormatterTool resp = FormatterTool.GetFromPool();
									try
									{
										resp.Add("=");
										resp.Serialize(val);
										request.Response.SendText(resp.GetData());
									}
									finally
									{
										FormatterTool.ReleaseToPool(resp);
									}
								}
							}
							else
							{
								request.Reject(404);
							}
						}
					}
					catch (Exception e)
					{
						request.Reject(500, e.Message);
					}
				}

				else if (command.Equals("coff", StringComparison.OrdinalIgnoreCase))
				{
					// Obtiene el contenido de una DLL cargada en el dispatcher
					try
					{
						// The id selects the assembly; its bytes are serialized after a leading
						// "=", and a null result answers 404.
						byte[] data = m_Dispatcher.GetRawAssembly(urlValues["id"]);
						if (data != null)
						{
							FormatterTool resp = FormatterTool.GetFromPool();
							try
							{
								resp.Add("=");
								resp.Serialize(data);
								request.Response.SendText(resp.GetData());
							}
							finally
							{
								FormatterTool.ReleaseToPool(resp);
							}
						}
						else
						{
							request.Reject(404);
						}
					}
					catch (Exception e)
					{
						request.Reject(500, e.Message);
					}
				}
				else if (command.Equals("hello", StringComparison.OrdinalIgnoreCase))
				{
					// Hello request to obtain a new event sink id
					if (urlValues.ContainsKey("sink"))
					{
						// A client may reclaim a known id through the sink parameter; otherwise a
						// new GUID in "N" form, 32 hex digits without hyphens, is issued. It is
						// stored under the plain "sink" key, so it becomes the sink of requests
						// without a context.
						sinkId = urlValues["sink"];
					}
					else
					{
						sinkId = Guid.NewGuid().ToString("N");
					}
					if (((IDictionary<string, object>)request.Session).ContainsKey("sink"))
						((IDictionary<string, object>)request.Session).Remove("sink");
					((IDictionary<string, object>)request.Session).Add("sink", sinkId);
					request.Response.SendText(sinkId);
				}
				else if (command.Equals("lock", StringComparison.OrdinalIgnoreCase))
				{
					// Lock item
					try
					{
						// Lock and unlock answer 200 or 404 from the dispatcher's result; parse
						// errors and missing parameters answer 500.
						DispatcherItemTypes type = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), urlValues["items"], true);
						if (m_Dispatcher.LockItem(type, urlValues["id"]) == false)
						{
							request.Reject(404);
						}
						else
						{
							request.Reject(200);
						}
					}
					catch (Exception e)
					{
						request.Reject(500, e.Message);
					}
				}
				else if (command.Equals("unlock", StringComparison.OrdinalIgnoreCase))
				{
					// Unlock item
					try
					{
						DispatcherItemTypes type = (DispatcherItemTypes)Enum.Parse(typeof(DispatcherItemTypes), urlValues["items"], true);
						if (m_Dispatcher.UnlockItem(type, urlValues["id"]) == false)
						{
							request.Reject(404);
						}
						else
						{
							request.Reject(200);
						}
					}
					catch (Exception e)
					{
						request.Reject(500, e.Message);
					}
				}
				else
				{
					// Unrecognized actions answer 404.
					request.Reject(404);
				}
			}
			catch
			{
				// Anything escaping the handlers, including a malformed binary event stream, ends
				// as 404 with no detail.
				request.Reject(404);
			}
		}



		/// <summary>
		/// Walks a copy of the session entries so the enumeration is not disturbed if the session
		/// changes meanwhile. Each string entry whose key starts with "sink", both the hello key
		/// and every per-context key, is unregistered from the dispatcher and removed from the map.
		/// </summary>
		private void OnSessionClosed(IHttpSession session)
		{
			foreach (KeyValuePair<string, object> entry in new List<KeyValuePair<string, object>>((IDictionary<string, object>)session))
			{
				string sink = entry.Value as string;
				if (!entry.Key.StartsWith("sink", StringComparison.Ordinal) || sink == null)
					continue;
				m_Dispatcher.UnregisterEventSink(sink);
				lock (m_SinkSessions)
				{
					if (m_SinkSessions.ContainsKey(sink))
						m_SinkSessions.Remove(sink);
				}
			}
		}

		/// <summary>
		/// Callback handed to RegisterEventSink. It finds the session owning the target sink under
		/// the map lock, then queues a DispatcherHttpEvent with the event text, key and value on
		/// that session outside the lock. Unknown sinks are logged and ignored, every exception is
		/// swallowed so none reaches the dispatcher, and the return value is always null.
		/// </summary>
		private object OnDispatcherEvent(string targetSinkId, DispatcherEventInfo eventInfo, string dataKey, object dataValue)
		{
			try
			{
				// Add event to the session's event list
				IHttpSession targetSession;
				lock (m_SinkSessions)
				{
					m_SinkSessions.TryGetValue(targetSinkId, out targetSession);
				}
				if (targetSession == null)
				{
					Monitoring.Log(string.Format("Session event received for unknown sink {0}", eventInfo.OriginatorSinkId));
					return null;
				}
				targetSession.AddEvent(new DispatcherHttpEvent(eventInfo.ToString(), dataKey, dataValue));
			}
			catch
			{
			}
			return null;
		}
	}
}
