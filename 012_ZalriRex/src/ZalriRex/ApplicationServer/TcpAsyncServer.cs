/*
 * Runs TCP services whose client connections are read through SocketAsyncEventArgs completions
 * instead of a polling thread. InternalListen starts an accept chain on each listening socket.
 * ProcessAccept re-arms that accept, finds the service that owns the socket, builds a channel of
 * the service's ClientType, registers it in the inherited client map and starts its first receive.
 * CreateClient does the same for outgoing connections, after reserving the endpoint key with a
 * null entry. ReceiveAsyncCompleted feeds data to the channel until a receive goes pending or the
 * connection ends, then returns its buffer and event args to the static pools, which every
 * instance shares.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;

using ZalriRex.Tools.Threading;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters;
using ZalriRex.Tools.Diagnostics;
using ZalriRex.Communication.Xml;

namespace ZalriRex.ApplicationServer
{
	internal class TcpAsyncServer : TcpServer, IAsyncIpServer
	{
		private static ZalriRex.Tools.Diagnostics.PerformanceCounter AsyncBufferAllocatedCounter;
		private static ZalriRex.Tools.Diagnostics.PerformanceCounter AsyncBufferFreeCounter;
		private static ZalriRex.Tools.Diagnostics.PerformanceCounter AsyncBufferPushCounter;
		private static ZalriRex.Tools.Diagnostics.PerformanceCounter AsyncBufferPopCounter;
		private static ZalriRex.Tools.Diagnostics.PerformanceCounter AcceptQueueLengthCounter;
		private static ZalriRex.Tools.Diagnostics.PerformanceCounter AcceptCounter;

		/// <summary>
		/// AsyncChannelCounters.Bind gets this type, and the counter fields are read only after
		/// that call, so the pool receives whatever counters it left in them; any failure is only
		/// traced, and the pool then runs without counters.
		/// </summary>
		static TcpAsyncServer()
		{
			try
			{
				Diagnostics.PerformanceCounters.AsyncChannelCounters.Bind(typeof(TcpAsyncServer));

				m_AsyncBuffersPool.AllocatedItemsCounter = AsyncBufferAllocatedCounter;
				m_AsyncBuffersPool.FreeItemsCounter = AsyncBufferFreeCounter;
				m_AsyncBuffersPool.PushCounter = AsyncBufferPushCounter;
				m_AsyncBuffersPool.PopCounter = AsyncBufferPopCounter;
			}
			catch (Exception e)
			{
				Trace.WriteLine((e.InnerException ?? e).ToString());
			}
		}
		public TcpAsyncServer() {}

		/// <summary>
		/// The endpoint string is the map key. A missing key gets a null placeholder and this
		/// caller builds the connection. A healthy entry is returned as is. A stale entry is
		/// dropped and the key is reserved on the next pass. A null entry belongs to another
		/// caller's reservation, so this call retries every 10 ms, up to 3000 times (about 30 s),
		/// and then returns null.
		/// </summary>
		public override IClientChannel CreateClient(EndPoint clientEndPoint, string serverKey)
		{
			string key = clientEndPoint.ToString();
			IClientChannel cl = null;
			IpService service = null;
			bool wasZero = false;

			int count = 3000;

			while (cl == null && count-- > 0)
			{
				lock (m_Clients)
				{
					if (!m_Clients.TryGetValue(key, out cl))
					{
						m_Clients.Add(key, null);
						wasZero = true;

						break;
					}
					else
						if (cl != null)
						{
							// Any missing socket, endpoint or connection marks the stored channel
							// as dead, so it is replaced instead of returned.
							if (cl.Socket == null || cl.Socket.LocalEndPoint == null || cl.Socket.RemoteEndPoint == null ||
								!cl.Socket.Connected || cl.ClientEndPoint == null || cl.ServerEndPoint == null)
							{
								m_Clients.Remove(key);
								cl = null;
							}
							else
								break;
						}
				}

				System.Threading.Thread.Sleep(10);
			}

			// Only the caller that placed the placeholder opens a socket; callers that found a
			// live channel skip this part.
			if (wasZero)
			{
				lock (m_Services)
					foreach (IpService sv in m_Services)
						if (sv.Settings.Key == serverKey)
						{
							service = sv;
							break;
						}

				// Without a service whose settings key matches, the placeholder is removed and
				// null is returned.
				if (service == null)
				{
					Monitoring.Log(CRAppServer.GetString("NoClientChannelType"));
					RemoveClient(key);
				}
				else
					try
					{
						Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

						socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
						// Port 0 lets the system pick a port, while the address is the one the
						// service listens on, so the outgoing connection leaves from the same
						// interface.
						socket.Bind(new IPEndPoint(((IPEndPoint)service.Sock.LocalEndPoint).Address, 0));

						try
						{
							socket.Connect(clientEndPoint);
						}
						catch (Exception e)
						{
							Monitoring.Log(e);
							socket = null;
						}

						// The placeholder is removed so that callers waiting on this key stop
						// retrying.
						if (socket == null || socket.Connected == false)
						{
							lock (m_Clients)
								m_Clients.Remove(key);
						}
						else
						{
							try
							{
								cl = (IClientChannel)Activator.CreateInstance(service.ClientType, this, null, socket, null, socket.LocalEndPoint, socket.RemoteEndPoint, service.Settings, service);
								// Swapping the placeholder for the live channel is what lets
								// waiting callers see and return it.
								ReplaceClient(key, cl);

								SocketAsyncEventArgs args = m_AsyncEventArgs.Pop();
								AsyncBuffer buff = m_AsyncBuffersPool.Pop();
								buff.Fill(cl, null);

								// Args taken back from the pool keep their UserToken, and
								// ReceiveAsyncCompleted never clears it, so a non-null token means
								// Completed is already hooked; subscribing only on null keeps the
								// handler from running twice.
								if (args.UserToken == null)
									args.Completed += new EventHandler<SocketAsyncEventArgs>(ReceiveAsyncCompleted);
								args.UserToken = buff;

								args.SetBuffer(buff.Data, 0, AsyncBuffer.DataSize);
								// A false result means the receive finished synchronously and
								// Completed will not be raised, so the handler is called directly.
								if (!socket.ReceiveAsync(args))
									ReceiveAsyncCompleted(null, args);
							}
							catch (Exception e)
							{
								Monitoring.Log(e);
								cl = null;

								lock (m_Clients)
									m_Clients.Remove(key);
							}

							if (cl == null)
							{
								try { socket.Close(); }
								catch {}
								RemoveClient(key);
							}
						}
					}
					catch (Exception e) { Monitoring.Log(e); }
			}

			return cl;
		}

		/// <summary>
		/// Static, so buffers and event args are shared across every instance of this server.
		/// </summary>
		private static Pool<AsyncBuffer> m_AsyncBuffersPool = new Pool<AsyncBuffer>();
		private static Pool<SocketAsyncEventArgs> m_AsyncEventArgs = new Pool<SocketAsyncEventArgs>();

		private static TraceSource m_TraceSource;
		public TraceSource TraceSource { get { return m_TraceSource; } set { m_TraceSource = value; } }

		/// <summary>
		/// Each pass hands the bytes to the channel and re-arms the receive on the same args. A
		/// pending receive returns here and comes back through Completed, while a synchronous one
		/// loops with the new count. Zero bytes, a socket error or any exception ends the loop, and
		/// the connection is closed.
		/// </summary>
		private static void ReceiveAsyncCompleted(object sender, SocketAsyncEventArgs e)
		{
			AsyncBuffer buffer = (AsyncBuffer)e.UserToken;

			IClientChannel channel = (IClientChannel)buffer.Owner;
			int received = e.BytesTransferred;

			while (received > 0 && e.SocketError == SocketError.Success)
			{
				try
				{
					channel.ProcessIncomingData(e.Buffer, e.Offset, e.BytesTransferred);

					// A channel that dropped its socket while processing cannot receive again.
					if (channel.Socket == null)
						break;

					if (channel.Socket.ReceiveAsync(e))
						return;

					received = e.BytesTransferred;
				}
				catch (ObjectDisposedException)
				{
					received = 0;
				}
				catch (Exception ee)
				{
					received = 0;

					Monitoring.Log(ee);
				}
			}

			if (m_TraceSource != null)
				m_TraceSource.TraceEvent(
					TraceEventType.Information,
					(int)ProcessingEvents.ConnectionClosed,
					"Connection closed on async receive with {0} bytes received ({1})", e.BytesTransferred, e.SocketError.ToString());
			else
				Monitoring.Log(string.Format("Connection closed on async receive with {0} bytes received ({1})",
					e.BytesTransferred, e.SocketError.ToString()));

			// The pools get the buffer and args back before Disconnect, with the UserToken still
			// set, as the Completed check in the receive setup expects.
			m_AsyncBuffersPool.Push(buffer);
			m_AsyncEventArgs.Push(e);

			channel.Disconnect();
		}

		/// <summary>
		/// Called from the Completed event and directly when AcceptAsync finishes synchronously.
		/// The accept is re-armed before the current connection is handled, so the next accept
		/// overlaps the work here. The queue-length counter goes up on entry and down in finally,
		/// so nested synchronous calls each count.
		/// </summary>
		private void ProcessAccept(object sender, SocketAsyncEventArgs e)
		{
			Socket socket = (Socket)sender;

			try
			{
				Socket accepted = e.AcceptSocket;

				IpService owner = null;
				// Cleared so that the same args can carry the next accept with a fresh socket.
				e.AcceptSocket = null;

				if (AcceptQueueLengthCounter != null)
				{
					try { AcceptQueueLengthCounter.Increment(); }
					catch {}
				}

				if (AcceptCounter != null)
				{
					try { AcceptCounter.Increment(); }
					catch {}
				}

				// With no accepted socket, the accept is not re-armed, so this listener stops
				// taking connections.
				if (accepted == null)
				{
					Monitoring.Log("TCP accept terminated");
					return;
				}

				try
				{
					if (!socket.AcceptAsync(e))
					{
						ProcessAccept(socket, e);
					}
				}
				catch (ObjectDisposedException) { return; }
				catch (Exception ex) { Monitoring.Log(ex); }

				// The owning service is found by comparing its listening socket with the one that
				// raised the accept.
				lock (m_Services)
				{
					foreach (IpService service in m_Services)
					{
						if (service.Sock == socket)
						{
							owner = service;
							break;
						}
					}
				}

				if (accepted != null)
				{
					if (owner == null || owner.ClientType == null)
					{
						Monitoring.Log(CRAppServer.GetString("NoClientChannelType"));
						accepted.Close();
					}
					else
					{
						IClientChannel client = null;

						try
						{
							client = (IClientChannel)Activator.CreateInstance(
                                owner.ClientType,
                                this,
                                null,
                                accepted,
                                null,
                                accepted.LocalEndPoint,
                                accepted.RemoteEndPoint,
                                owner.Settings,
                                owner
                            );
						}
						catch (Exception ex2)
						{
							Monitoring.Log(ex2);
						}

						if (client == null)
							try { accepted.Close(); }
							catch {}
						else
						{
							SocketAsyncEventArgs received = null;
							lock (m_Clients)
							{
								try
								{
									// An existing entry under the same ClientKey is overwritten by
									// the new channel.
									if (m_Clients.ContainsKey(client.ClientKey))
										m_Clients.Remove(client.ClientKey);

									m_Clients.Add(client.ClientKey, client);

									SocketAsyncEventArgs args = m_AsyncEventArgs.Pop();
									AsyncBuffer buff = m_AsyncBuffersPool.Pop();
									buff.Fill(client, null);

									if (args.UserToken == null)
										args.Completed += new EventHandler<SocketAsyncEventArgs>(ReceiveAsyncCompleted);
									args.UserToken = buff;

									args.SetBuffer(buff.Data, 0, AsyncBuffer.DataSize);
									// A receive finished at once is handled after the lock is
									// released, so its processing does not hold the client map;
									// the sender is the socket rather than null, and
									// ReceiveAsyncCompleted does not read it.
									if (!accepted.ReceiveAsync(args))
										received = args;
									}
								catch (Exception ex)
								{
									Monitoring.Log(ex);
								}
							}
							if (received != null)
								ReceiveAsyncCompleted(accepted, received);
						}
					}
				}
			}
			catch (ObjectDisposedException) { return; }
			catch (Exception exx)
			{
				Monitoring.Log(exx);
			}
			finally
			{
				// Runs on every exit, including the early returns, so it undoes the increment made
				// at entry.
				if (AcceptQueueLengthCounter != null)
				{
					try { AcceptQueueLengthCounter.Decrement(); }
					catch {}
				}
			}
		}

		/// <summary>
		/// Uses a backlog of 1000 and a single SocketAsyncEventArgs per listening socket, which
		/// ProcessAccept reuses for the whole accept chain; on failure it logs and returns null.
		/// </summary>
		protected override Socket InternalListen(IPEndPoint endPoint, ChannelSettings settings)
		{
			try
			{
				Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				socket.Bind(endPoint);
				socket.Listen(1000);
				socket.Blocking = false;

				SocketAsyncEventArgs args = new SocketAsyncEventArgs();
				args.UserToken = this;
				args.Completed += new EventHandler<SocketAsyncEventArgs>(ProcessAccept);

				// A synchronous completion raises no event, so the first accept is processed
				// directly.
				if (!socket.AcceptAsync(args))
					ProcessAccept(socket, args);

				return socket;
			}
			catch (Exception e) { Monitoring.Log(e); return null; }
		}

		protected override void InternalUnListen(IpService service)
		{
			try { service.Sock.Close(); }
			catch {}
		}

		public override void Shutdown()
		{
			if (m_ServerThread != null)
				m_ServerThread.Stop(2500);

			base.Shutdown();
		}

		/// <summary>
		/// Returns the static pool, the same one for every instance.
		/// </summary>
		public Pool<AsyncBuffer> AsyncBuffersPool
		{
			get
			{
				return m_AsyncBuffersPool;
			}
		}
	}
}
