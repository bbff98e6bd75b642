/*
 * Receives UDP datagrams on the sockets of registered services and maps each remote endpoint to a
 * client channel, which it creates by reflection from the owning service's client type. Each
 * payload goes to that channel either at once or through a queue thread. UdpServer reads with one
 * polling thread that uses Socket.Select and a synchronous ReceiveFrom. UdpAsyncServer overrides
 * InternalListen to read through SocketAsyncEventArgs completion callbacks instead. Both share a
 * static list of in-transit message codes for dropping duplicates, a static AsyncBuffer pool, and
 * a static dump stream that appends datagrams to hourly files when a UdpDump folder exists beside
 * the assembly. Idle clients are evicted a few at a time in a rotating sweep.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Tools;
using ZalriRex.Tools.Diagnostics;
using ZalriRex.Tools.Threading;

namespace ZalriRex.ApplicationServer
{
	internal class UdpServer: IpServer
	{
		/// <summary>
		/// Kept sorted by m_Comparer so that BinarySearch works on it, and shared by every server
		/// instance because it is static; every access goes through lock on the list itself.
		/// </summary>
		protected static ArrayList m_MessagesInTransition = new ArrayList();
		protected static ByteArrayComparer m_Comparer = new ByteArrayComparer();

		/// <summary>
		/// These counters may stay null if binding fails, so the dedup code checks for null before
		/// each use.
		/// </summary>
		protected static ZalriRex.Tools.Diagnostics.PerformanceCounter DroppedRetransmissionsCounter = null;
		protected static ZalriRex.Tools.Diagnostics.PerformanceCounter RetransmitsSizeCounter = null;
		protected static ZalriRex.Tools.Diagnostics.PerformanceCounter UdpProcessingCounter = null;

		/// <summary>
		/// Counter binding errors are only traced, so the type still initializes when performance
		/// counters are unavailable.
		/// </summary>
		static UdpServer()
		{
			try
			{
				Diagnostics.PerformanceCounters.UdpCounters.Bind(typeof(UdpServer), true);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine((ex.InnerException ?? ex).ToString());
			}
		}

		/// <summary>
		/// Created and started lazily by the first InternalListen call, so no polling thread runs
		/// until something listens.
		/// </summary>
		private ControlledThread m_ServerThread = null;
		protected QueueProcessingThread m_ProcessBufferQueue = null;
		/// <summary>
		/// Keyed by the remote endpoint string (address:port). A SortedList is used so GetByIndex
		/// can drive the rotating timeout sweep. Code that takes both locks takes m_Clients first,
		/// then m_Services.
		/// </summary>
		protected SortedList m_Clients = new SortedList();
		/// <summary>
		/// Static, so UdpServer and UdpAsyncServer draw buffers from the same pool.
		/// </summary>
		protected static Pool<AsyncBuffer> m_AsyncBuffersPool = new Pool<AsyncBuffer>();

		/// <summary>
		/// Dumping is enabled only if the UdpDump folder exists when the server is constructed. The
		/// queue thread starts at once, before any socket is listening.
		/// </summary>
		public UdpServer() : base()
		{
			string udpDumpDirectory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "UdpDump");
			if (System.IO.Directory.Exists(udpDumpDirectory))
				m_UdpDumpDirectory = udpDumpDirectory;

			// Queued datagrams are handed to ProcessBuffer on this thread.
			m_ProcessBufferQueue = new QueueProcessingThread(new WaitCallback(ProcessBuffer), "Udp server queue processing thread", ThreadPriority.Normal);
			m_ProcessBufferQueue.QueueCounter = UdpProcessingCounter;
			m_ProcessBufferQueue.Start();
		}

		/// <summary>
		/// Polling loop: it snapshots the service sockets, runs part of the idle sweep, waits for
		/// readable sockets, and then reads one datagram from each socket that is ready.
		/// </summary>
		private void ServerThread(ControlledThread ownerThread)
		{
			// Reused for every receive; this path handles at most 4096 bytes per datagram, and
			// anything queued is copied out of it first.
			byte[] buff = new byte[4096];
			// Rotating index into m_Clients that carries over between passes of the idle sweep.
			int lastClientCheck = 0;

			ArrayList list = new ArrayList();
			while (ownerThread.Wait(0))
			{
				list.Clear();

				// The sockets are copied out under the lock so that Select and the receives run
				// without holding m_Services.
				lock (m_Services)
				{
					foreach (IpService service in m_Services)
					{
						if (service.Sock != null)
						{
							list.Add(service.Sock);
							if (service.OutSock != null)
								list.Add(service.OutSock);
						}
					}
				}

				if (list.Count == 0)
				{
					// With nothing to poll, the loop waits 100 before taking a new snapshot.
					ownerThread.Wait(100);
				}
				else
				{
					lock (m_Clients)
					{
						int itms = m_Clients.Count;
						// Checks itms/100+1 clients per pass; with 250 clients that is 3. After a
						// removal it breaks without advancing, because RemoveAt shifts the next
						// client into the same index, which is checked on the next pass. Reaching
						// the end resets the index to 0.
						for (int cnt = itms / 100 + 1, i = 0; i < cnt; i++)
						{
							if (lastClientCheck >= itms)
							{
								lastClientCheck = 0;
								break;
							}

							IClientChannel cli = m_Clients.GetByIndex(lastClientCheck) as IClientChannel;
							IpService srv = cli.ServerState as IpService;

							// Timeout is in seconds, compared against LastActivity taken as UTC.
							if ((DateTime.UtcNow - cli.LastActivity).TotalSeconds > srv.Timeout)
							{
								try
								{
									cli.Disconnect();
								}
								catch (Exception ex)
								{
									Monitoring.Log(ex);
								}

								m_Clients.RemoveAt(lastClientCheck);
								break;
							}

							lastClientCheck++;
						}
					}

					try
					{
						// The timeout is 10000 microseconds (10 ms); Select reduces the list to
						// the readable sockets. On an exception the list is cleared, so nothing is
						// read on this pass.
						Socket.Select(list, null, null, 10000);
					}
					catch
					{
						list.Clear();
					}

					foreach (Socket sock in list)
					{
						try
						{
							// A socket reported readable with no bytes available is treated as
							// gone, so its endpoint is unlistened under lock(this).
							if (sock.Available == 0)
							{
								try
								{
									lock (this)
									{
										try
										{
											UnListen(sock.LocalEndPoint as IPEndPoint);
											Monitoring.Log(string.Format("Host udp socket at {0} terminated on select", sock.LocalEndPoint), sock.LocalEndPoint.ToString());
										}
										catch (Exception ex)
										{
											Monitoring.Log(ex);
										}
									}
								}
								catch (Exception ex)
								{
									Monitoring.Log(ex);
								}
							}
							else
							{
								EndPoint remoteEndPoint = null;
								try
								{
									// ReceiveFrom needs an endpoint of the right family to fill in
									// with the sender's address.
									remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);

									int bytes = sock.ReceiveFrom(buff, buff.Length, SocketFlags.None, ref remoteEndPoint);
									if (bytes > 0)
									{
										IpService srv = null;

										IClientChannel client;
										lock (m_Clients)
										{
											// Looks up an existing channel for the sender; if
											// there is none, the owning service is found by
											// matching either its in or out socket.
											client = m_Clients[remoteEndPoint.ToString()] as IClientChannel;
											if (client == null)
											{
												lock (m_Services)
												{
													foreach (IpService service in m_Services)
													{
														if (service.Sock == sock || service.OutSock == sock)
														{
															srv = service;
															break;
														}
													}

													if (srv == null || srv.ClientType == null)
													{
														Monitoring.Log(CRAppServer.GetString("NoClientChannelType"));
													}
													else
													{
														// Constructor argument order: server, null,
														// receiving socket, out socket, the service's local
														// endpoint, sender endpoint, settings, service.
														client = Activator.CreateInstance(srv.ClientType, new object[] { this, null, sock, srv.OutSock, srv.Sock.LocalEndPoint, remoteEndPoint, srv.Settings, srv }) as IClientChannel;
														m_Clients.Add(remoteEndPoint.ToString(), client);
													}
												}
										}
										else
										{
											srv = client.ServerState as IpService;
										}
										}

                                        try
                                        {
                                            // Datagrams no larger than m_UdpMaxLoopbackSize are
                                            // echoed back to the sender unprocessed, and continue
                                            // moves on to the next ready socket.
                                            if (bytes <= m_UdpMaxLoopbackSize)
                                            {
                                                //NAT keepalive message
                                                if (CRAppServer.AppSettings.TraceUdpKeepAlives)
                                                {
                                                    Monitoring.Log("UDP short packet (NAT keepalive)", MonitoringLevel.Hight);
                                                }

                                                client.Send(buff, 0, bytes);

                                                continue;
                                            }

                                            if (m_UdpDumpDirectory != null)
                                            {
                                                try
                                                {
                                                    // The name uses the format yyyyMMdd-HH in local
                                                    // time, so the stream is closed and a new file
                                                    // opened whenever the hour changes.
                                                    string udpDumpFilename = System.IO.Path.Combine(m_UdpDumpDirectory, DateTime.Now.ToString("yyyyMMdd-HH"));
                                                    if (!udpDumpFilename.Equals(m_UdpDumpFileName))
                                                    {
                                                        if (m_UdpDumpStream != null)
                                                        {
                                                            m_UdpDumpStream.Close();
                                                            m_UdpDumpStream = null;
                                                        }

                                                        m_UdpDumpFileName = udpDumpFilename;
                                                        m_UdpDumpStream = System.IO.File.Open(m_UdpDumpFileName, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                                                    }

                                                    if (m_UdpDumpStream != null)
                                                    {
                                                        IPEndPoint endp = (IPEndPoint)remoteEndPoint;

                                                        // Record layout: one marker byte, the 4-byte IPv4
                                                        // address, the port and the length as 4-byte
                                                        // BitConverter values in machine byte order, then
                                                        // the payload. Dump errors are swallowed so they
                                                        // never block delivery.
                                                        m_UdpDumpStream.WriteByte((byte)StreamVersion.AddressSpecified);
                                                        m_UdpDumpStream.Write(endp.Address.GetAddressBytes(), 0, 4);
                                                        m_UdpDumpStream.Write(BitConverter.GetBytes(endp.Port), 0, 4);
                                                        m_UdpDumpStream.Write(BitConverter.GetBytes(bytes), 0, 4);
                                                        m_UdpDumpStream.Write(buff, 0, bytes);
                                                    }
                                                }
                                                catch
                                                { }
                                            }

                                            // Queued data must be copied because buff is
                                            // overwritten by the next receive. It goes into a
                                            // pooled AsyncBuffer if it fits in DataSize; otherwise
                                            // an exact-size array is sent as an object[3] of
                                            // client, data and length.
                                            if (srv.Settings.ReceiveQueued)
                                            {
                                                if (bytes <= AsyncBuffer.DataSize)
                                                {
                                                    AsyncBuffer asyncBuff = m_AsyncBuffersPool.Pop();
                                                    asyncBuff.Fill(client, buff, 0, bytes);
                                                    m_ProcessBufferQueue.Enqueue(asyncBuff);
                                                }
                                                else
                                                {
                                                    byte[] data = new byte[bytes];
                                                    Buffer.BlockCopy(buff, 0, data, 0, bytes);
                                                    m_ProcessBufferQueue.Enqueue(new object[3] { client, data, bytes });
                                                }
                                            }
                                            else
                                            {
                                                // Without queueing, the channel processes the data
                                                // on this polling thread before the next socket is
                                                // read.
                                                client.ProcessIncomingData(buff, 0, bytes);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Monitoring.Log(ex);
                                        }
									}
								}
								catch (Exception ex)
								{
                                    // On UDP, ConnectionReset reports an ICMP port-unreachable
                                    // caused by an earlier send, so it is logged as a plain notice
                                    // rather than as an exception.
                                    if (ex is SocketException && ((ex as SocketException).SocketErrorCode == SocketError.ConnectionReset))
                                        Monitoring.Log("No one is listening on the requested udp port ", "UdpServer", MonitoringLevel.Important);
									else
									Monitoring.Log(ex);
								}
							}
						}
						catch (Exception ex)
						{
							Monitoring.Log(ex);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns false if the code is already present, which drops the duplicate. Otherwise it
		/// inserts at ~idx, the complement of BinarySearch's negative result: with [A,C] and B, the
		/// search returns -2, and ~(-2)=1 puts B between A and C.
		/// </summary>
		public override bool AddHashCode(byte[] code)
		{
			lock (m_MessagesInTransition)
			{
				int idx = m_MessagesInTransition.BinarySearch(code, m_Comparer);
				if (idx >= 0)
				{
					// Есть копия !!! Отбрасываем
					if (DroppedRetransmissionsCounter != null) DroppedRetransmissionsCounter.Increment();
					return false;
				}
				
				if (RetransmitsSizeCounter != null) RetransmitsSizeCounter.Increment();
				m_MessagesInTransition.Insert(~idx, code);
			}
			return true;
		}

		/// <summary>
		/// Returns false if the code is unknown; otherwise it removes the code and decrements the
		/// size counter.
		/// </summary>
		public override bool RemoveHashCode(byte[] code)
		{
			lock (m_MessagesInTransition)
			{
				int idx = m_MessagesInTransition.BinarySearch(code, m_Comparer);
				if (idx < 0) return false;

				if (RetransmitsSizeCounter != null) RetransmitsSizeCounter.Decrement();
				m_MessagesInTransition.RemoveAt(idx);
			}
			return true;
		}

		/// <summary>
		/// Reuses the channel mapped to the endpoint unless its ClientEndPoint is null, in which
		/// case the channel is replaced. A new channel is built for the first service whose
		/// Settings.Key equals serverKey; if no key matches, null is returned.
		/// </summary>
		public override IClientChannel CreateClient(System.Net.EndPoint clientEndPoint, string serverKey)
		{
			IClientChannel cli = null;

			lock (m_Clients)
			lock (m_Services)
			{
				cli = m_Clients[clientEndPoint.ToString()] as IClientChannel;
				if (cli != null && cli.ClientEndPoint == null)
				{
					m_Clients.Remove(clientEndPoint.ToString());
					cli = null;
					Monitoring.Log("Existing client channel is disconnected, removing", MonitoringLevel.Hight);
				}

				if (cli == null)
				{
					foreach (IpService service in m_Services)
					{
						if (service.Settings.Key == serverKey)
						{
							cli = Activator.CreateInstance(service.ClientType, new object[] { this, null, service.Sock, service.OutSock, service.Sock.LocalEndPoint, clientEndPoint, service.Settings, service }) as IClientChannel;
							m_Clients.Add(clientEndPoint.ToString(), cli);

							break;
						}
					}
				}
			}
			
			if (cli == null || cli.ClientEndPoint == null)
			{
				Monitoring.Log("New client channel is created disconnected !!", MonitoringLevel.Hight);
			}

			return cli;
		}
		/// <summary>
		/// Drops any channel mapped to the source's endpoint and builds a channel of the same type
		/// on a new socket. That socket is bound to the same local address with port 0, so the
		/// system picks the port, and it serves as both the in and out socket. The new socket is
		/// not added to m_Services.
		/// </summary>
		public override IClientChannel DuplicateClient(IClientChannel source)
		{
			IClientChannel cli = null;

			lock (m_Clients)
			lock (m_Services)
			{
				cli = m_Clients[source.ClientEndPoint.ToString()] as IClientChannel;
				if (cli != null)
				{
					m_Clients.Remove(source.ClientEndPoint.ToString());
					cli = null;
					Monitoring.Log("Removing client channel from " + source.ClientEndPoint.ToString() + " for duplication", MonitoringLevel.Hight);
				}

				if (cli == null)
				{
					Socket newSocket = new Socket(source.Socket.AddressFamily, source.Socket.SocketType, source.Socket.ProtocolType);
					newSocket.Bind(new IPEndPoint(((IPEndPoint)source.Socket.LocalEndPoint).Address, 0));
					cli = Activator.CreateInstance(source.GetType(), new object[] { this, null, newSocket, newSocket, newSocket.LocalEndPoint, source.ClientEndPoint, ((IpService)source.ServerState).Settings, source.ServerState }) as IClientChannel;
					m_Clients.Add(cli.ClientEndPoint.ToString(), cli); 
					
					Monitoring.Log("Duplicated client channel from " + source.ClientEndPoint.ToString() + " added", MonitoringLevel.Hight);
				}
			}
			
			if (cli == null || cli.ClientEndPoint == null)
			{
				Monitoring.Log("New client channel is created disconnected !!", MonitoringLevel.Hight);
			}

			return cli;
		}

		/// <summary>
		/// Binds a non-blocking IPv4 UDP socket and applies buffer sizes only when they are
		/// positive. The first successful call also starts the polling thread. Failures are logged
		/// and return null.
		/// </summary>
		protected override Socket InternalListen(IPEndPoint endPoint, ChannelSettings settings)
		{
			try
			{
				Socket res = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				res.Bind(endPoint);
				res.Blocking = false;

				if (settings != null)
					{
					if (settings.ReceiveBuffer > 0)
						res.ReceiveBufferSize = settings.ReceiveBuffer;
					if (settings.SendBuffer > 0)
						res.SendBufferSize = settings.SendBuffer;
					}

				if (m_ServerThread == null)
				{
					m_ServerThread = new ControlledThread(new ControlledThreadStart(ServerThread), "Udp services");
					m_ServerThread.Start();
				}

				return res;
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex);
			}
			return null;
		}

		/// <summary>
		/// Sockets are closed and nulled under m_Services, so the polling loop's next snapshot
		/// skips the service. Close errors are swallowed.
		/// </summary>
		protected override void InternalUnListen(IpService service)
		{
			try
			{
				lock (m_Services)
				{
					service.Sock.Close();
					service.Sock = null;

					if (service.OutSock != null)
					{
						service.OutSock.Close();
						service.OutSock = null;
					}
				}
			}
			catch
			{ }
		}

		public override void Shutdown()
		{
			// The receive thread is stopped before base shutdown runs.
			if (m_ServerThread != null)
				m_ServerThread.Stop(2500);

			base.Shutdown();
		}

		/// <summary>
		/// Runs on the queue thread and accepts either a pooled AsyncBuffer or an object[] of
		/// client, data and length.
		/// </summary>
		private void ProcessBuffer(object obj)
		{
			AsyncBuffer asyncBuff = obj as AsyncBuffer;
			if (asyncBuff != null)
			{
				try
				{
					((IClientChannel)asyncBuff.Owner).ProcessIncomingData(asyncBuff.Data, 0, asyncBuff.Count);
				}
				catch
				{ }
					
				// The buffer returns to the pool even when processing throws, since that exception
				// is swallowed above.
				m_AsyncBuffersPool.Push(asyncBuff);
			}
			else
			{
				// Errors from this form are not caught here.
				object[] bff = obj as object[];
				IClientChannel cli = bff[0] as IClientChannel;
				byte[] data = bff[1] as byte[];
				int bytes = (int)bff[2];

				cli.ProcessIncomingData(data, 0, bytes);
			}
		}

		/// <summary>
		/// Only the directory belongs to the instance; the stream and file name are static, so
		/// every instance writes to the same hourly file.
		/// </summary>
		protected string m_UdpDumpDirectory = null;
		protected static FileStream m_UdpDumpStream = null;
		protected static string m_UdpDumpFileName = string.Empty;
	}

	/// <summary>
	/// Receives through SocketAsyncEventArgs callbacks instead of the polling thread. Because
	/// InternalListen is overridden, the base polling thread is never started.
	/// </summary>
	internal class UdpAsyncServer: UdpServer, IAsyncIpServer, IIpServer
	{
		#region Performance counters
		private static ZalriRex.Tools.Diagnostics.PerformanceCounter AsyncBufferAllocatedCounter = null;
		private static ZalriRex.Tools.Diagnostics.PerformanceCounter AsyncBufferFreeCounter = null;
		private static ZalriRex.Tools.Diagnostics.PerformanceCounter AsyncBufferPushCounter = null;
		private static ZalriRex.Tools.Diagnostics.PerformanceCounter AsyncBufferPopCounter = null;

		private static ZalriRex.Tools.Diagnostics.PerformanceCounter AcceptQueueLengthCounter = null;
		private static ZalriRex.Tools.Diagnostics.PerformanceCounter AcceptCounter = null;
		#endregion
		/// <summary>
		/// The pool is static, so these counters also track the buffers taken in the base class's
		/// queued path.
		/// </summary>
		static UdpAsyncServer()
		{
			try
			{
				Diagnostics.PerformanceCounters.AsyncChannelCounters.Bind(typeof(UdpAsyncServer));

				m_AsyncBuffersPool.AllocatedItemsCounter = AsyncBufferAllocatedCounter;
				m_AsyncBuffersPool.FreeItemsCounter = AsyncBufferFreeCounter;
				m_AsyncBuffersPool.PushCounter = AsyncBufferPushCounter;
				m_AsyncBuffersPool.PopCounter = AsyncBufferPopCounter;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine((ex.InnerException ?? ex).ToString());
			}
		}

		/// <summary>
		/// Time of the last idle sweep in milliseconds, so the sweep runs at most once per distinct
		/// millisecond value.
		/// </summary>
		private long m_LastClientCheckTime = 0;
		/// <summary>
		/// Rotating sweep index, used the same way as in the polling thread.
		/// </summary>
		private int LastClientCheck = 0;

		public UdpAsyncServer() : base()
		{
		}

		/// <summary>
		/// Processes a completed receive and then reissues ReceiveFromAsync. A false return means
		/// the next receive finished synchronously, so the loop handles it on this thread; a true
		/// return means the callback will fire later, and the loop exits.
		/// </summary>
		private static void ReceiveAsyncCompleted(object sender, SocketAsyncEventArgs e)
		{
			Socket sock = (Socket)sender;

			AsyncBuffer asyncBuff = (AsyncBuffer)e.UserToken;
			UdpAsyncServer srv = (UdpAsyncServer)asyncBuff.Owner;

			while(true)
			{
				// Empty or failed receives are just reissued. A disposed socket ends the loop,
				// which stops receiving on it.
				if (e.BytesTransferred == 0 || e.SocketError != SocketError.Success)
				{
					try
					{
						if (sock.ReceiveFromAsync(e))
							break;
					}
					catch(ObjectDisposedException)
					{
						break;
					}
					catch(Exception ex)
					{
						Monitoring.Log(ex);
						break;
					}
					continue;
				}

				asyncBuff.Count = e.BytesTransferred;
				try
				{
					EndPoint remoteEndPoint = e.RemoteEndPoint;
					IpService srvobj = null;

					IClientChannel client;
					lock (srv.m_Clients)
					{
						client = srv.m_Clients[remoteEndPoint.ToString()] as IClientChannel;
						if (client == null)
						{
							lock (srv.m_Services)
							{
								foreach (IpService service in srv.m_Services)
								{
									if (service.Sock == sock || service.OutSock == sock)
									{
										srvobj = service;
										break;
									}
								}

								if (srvobj == null || srvobj.ClientType == null)
								{
									Monitoring.Log(CRAppServer.GetString("NoClientChannelType"));
								}
								else
								{
									// The server comes from the buffer's Owner, set when the
									// buffer was attached, so this static handler can reach
									// instance state.
									client = Activator.CreateInstance(srvobj.ClientType, new object[] { srv, null, sock, srvobj.OutSock, srvobj.Sock.LocalEndPoint, remoteEndPoint, srvobj.Settings, srvobj }) as IClientChannel;
									srv.m_Clients.Add(remoteEndPoint.ToString(), client);
								}
							}
					}
					else
					{
						srvobj = client.ServerState as IpService;
					}
					}


					try
					{
						// Datagrams of 4 bytes or fewer are echoed back to the sender as
						// keepalives and go no further.
						if (e.BytesTransferred <= 4)
						{
							//NAT keepalive message
							if (CRAppServer.AppSettings.TraceUdpKeepAlives)
							{
								Monitoring.Log("UDP short packet (NAT keepalive)", MonitoringLevel.Hight);
							}

							client.Send(asyncBuff.Data, 0, asyncBuff.Count);
						}
						else
						{
							if (srv.m_UdpDumpDirectory != null)
							{
								try
								{
									string udpDumpFilename = System.IO.Path.Combine(srv.m_UdpDumpDirectory, DateTime.Now.ToString("yyyyMMdd-HH"));
									if (!udpDumpFilename.Equals(m_UdpDumpFileName))
									{
										if (m_UdpDumpStream != null)
										{
											m_UdpDumpStream.Close();
											m_UdpDumpStream = null;
										}

										m_UdpDumpFileName = udpDumpFilename;
										m_UdpDumpStream = System.IO.File.Open(m_UdpDumpFileName, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
									}

									if (m_UdpDumpStream != null)
									{
										IPEndPoint endp = (IPEndPoint)remoteEndPoint;

										m_UdpDumpStream.WriteByte((byte)StreamVersion.AddressSpecified);
										m_UdpDumpStream.Write(endp.Address.GetAddressBytes(), 0, 4);
										m_UdpDumpStream.Write(BitConverter.GetBytes(endp.Port), 0, 4);
										m_UdpDumpStream.Write(BitConverter.GetBytes(asyncBuff.Count), 0, 4);
										m_UdpDumpStream.Write(asyncBuff.Data, 0, asyncBuff.Count);
									}
								}
								catch
								{ }
							}

							// Queueing hands the buffer over to the queue thread, which returns it
							// to the pool. Fill(client, null) makes the client its owner, and the
							// null marks that it must be replaced before the next receive.
							if (srvobj.Settings.ReceiveQueued)
							{
								asyncBuff.Fill(client, null);
								srv.m_ProcessBufferQueue.Enqueue(asyncBuff);
								asyncBuff = null;
							}
							else
							{
								// Processed on this thread, and the same buffer is reused for the
								// next receive.
								client.ProcessIncomingData(asyncBuff.Data, 0, asyncBuff.Count);
							}
						}
					}
					catch (Exception ex)
					{
						Monitoring.Log(ex);
					}

					if (asyncBuff == null)
					{
						// The replacement buffer is owned by the server, so the next completion
						// can find srv through UserToken again.
						asyncBuff = m_AsyncBuffersPool.Pop();
						asyncBuff.Fill(srv, null);

						e.UserToken = asyncBuff;
						e.SetBuffer(asyncBuff.Data, 0, AsyncBuffer.DataSize);
					}

					if (sock.ReceiveFromAsync(e)) 
						break;
				}
				catch(ObjectDisposedException)
				{
					break;
				}
				catch(Exception ex)
				{
					// After an unexpected error the receive is reissued; if that also fails, this
					// socket stops receiving.
					Monitoring.Log(ex);
					try
					{
						if (sock.ReceiveFromAsync(e))
							break;
					}
					catch
					{
						break;
					}
				}
			}

			DateTime now = DateTime.Now;
			long nowTicks = now.Ticks / TimeSpan.TicksPerMillisecond;
			// The idle sweep runs on the completion thread after the receive loop, using the same
			// itms/100+1 rotation as the polling thread.
			if (nowTicks > srv.m_LastClientCheckTime)
			{
				srv.m_LastClientCheckTime = nowTicks;
				lock (srv.m_Clients)
				{
					int itms = srv.m_Clients.Count;
					for(int maxClientsToCheck = itms/100+1, i=0; i<maxClientsToCheck; i++)
					{
						if (srv.LastClientCheck >= itms)
						{
							srv.LastClientCheck = 0;
							break;
						}

						IClientChannel cli = srv.m_Clients.GetByIndex(srv.LastClientCheck) as IClientChannel;
						IpService srvobj = cli.ServerState as IpService;
						
						// Timeout in seconds against the UTC LastActivity; after a removal the
						// index stays put because RemoveAt shifts the next client down.
						if ((DateTime.UtcNow - cli.LastActivity).TotalSeconds > srvobj.Timeout)
						{
							try
							{
								cli.Disconnect();
							}
							catch (Exception ex)
							{
								Monitoring.Log(ex);
							}
							
							srv.m_Clients.RemoveAt(srv.LastClientCheck);
							break;
						}

						srv.LastClientCheck++;
					}
				}
			}		
		}

		/// <summary>
		/// Binds the socket like the base class, then starts one pending receive. Its buffer is
		/// owned by this server and its RemoteEndPoint is set, because ReceiveFromAsync requires
		/// one.
		/// </summary>
		protected override Socket InternalListen(IPEndPoint endPoint, ChannelSettings settings)
		{
			try
			{
				Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				listener.Bind(endPoint);
				listener.Blocking = false;

				if (settings != null)
				{
					if (settings.ReceiveBuffer > 0)
						listener.ReceiveBufferSize = settings.ReceiveBuffer;
					if (settings.SendBuffer > 0)
						listener.SendBufferSize = settings.SendBuffer;
				}

				var item = new SocketAsyncEventArgs();

				var asyncBuff = m_AsyncBuffersPool.Pop();
				asyncBuff.Fill(this, null);
				item.SetBuffer(asyncBuff.Data, 0, AsyncBuffer.DataSize);
				item.UserToken = asyncBuff;
				item.RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
				item.Completed += new EventHandler<SocketAsyncEventArgs>(ReceiveAsyncCompleted);

				// A false return means the data arrived synchronously and no Completed event will
				// fire, so the handler is called directly.
				if (!listener.ReceiveFromAsync(item)) // Got data
					ReceiveAsyncCompleted(listener, item);

				return listener;
			}
			catch(Exception ex)
			{
				Monitoring.Log(ex);
			}
			return null;
		}

		#region IAsyncIpServer Members
		/// <summary>
		/// Static, so one trace source is shared by all async server instances.
		/// </summary>
		private static TraceSource m_TraceSource = null;

		public TraceSource TraceSource
		{
			get { return m_TraceSource; }
			set { m_TraceSource = value; }
		}

		/// <summary>
		/// Exposes the same static pool that the base class uses.
		/// </summary>
		public Pool<AsyncBuffer> AsyncBuffersPool
		{
			get { return m_AsyncBuffersPool; }
		}
		#endregion
		private static Pool<SocketAsyncEventArgs> m_AsyncEventArgs = new Pool<SocketAsyncEventArgs>();
	}
}
