/*
 * Runs TCP services with one polling thread that waits on all listening sockets with Select and
 * accepts connections synchronously. Each new channel, whether accepted or created by CreateClient
 * for an outgoing connection, goes into the least-filled TcpClientGroup below UsersOnThread
 * members, or into a new group, and is then stored in m_Clients under its key. m_Clients is locked
 * on every access and is shared with TcpAsyncServer; m_Services and m_ClientGroups are locked
 * while scanned. The first InternalListen starts the thread, and Shutdown stops it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

using ZalriRex.Communication.Xml;
using ZalriRex.Tools.Threading;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.ApplicationServer
{
	internal class TcpServer : IpServer
	{
		protected ControlledThread m_ServerThread;
		/// <summary>
		/// Maps a client key to its channel; a null value marks a key reserved by a CreateClient
		/// still in progress.
		/// </summary>
		protected Dictionary<string, IClientChannel> m_Clients = new Dictionary<string, IClientChannel>();

		public TcpServer()
		{}

		/// <summary>
		/// Runs while ownerThread.Wait(0) returns true. Each pass copies the listening sockets
		/// under the lock, so Select does not hold m_Services.
		/// </summary>
		private void ServerThread(ControlledThread ownerThread)
		{
			ArrayList sockets = new ArrayList();

			while (ownerThread.Wait(0))
			{
				sockets.Clear();

				lock (m_Services)
				{
					foreach (IpService service in m_Services)
						sockets.Add(service.Sock);
				}

				if (sockets.Count == 0)
				{
					// With no listeners it waits 100 and checks again, so services added later are
					// picked up.
					ownerThread.Wait(100);
					continue;
				}

				try
				{
					// Select removes sockets with nothing to read from the list, so the loop below
					// sees only listeners that have a pending connection.
					Socket.Select(sockets, null, null, 100000); // 100 msec
				}
				catch
				{
				}

				// A listener closed by InternalUnListen throws ObjectDisposedException here, and
				// that exception is ignored.
				foreach (Socket sock in sockets)
				{
					try
					{
						Socket accepted = sock.Accept();

						IpService owner = null;
						lock (m_Services)
						{
							foreach (IpService service in m_Services)
							{
								if (service.Sock == sock)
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
								TcpClientGroup clientGroup = null;

								// The group with the smallest Count below the limit wins. With
								// UsersOnThread 50 and counts 50, 12 and 7, the group with 7 is
								// chosen; if every group holds 50 or more, a new one is created.
								int minSize = UsersOnThread;

								lock (m_ClientGroups)
								{
									foreach (TcpClientGroup group in m_ClientGroups)
									{
										if (group.Count < minSize)
										{
											minSize = group.Count;
											clientGroup = group;
										}
									}

									if (clientGroup == null)
									{
										clientGroup = new TcpClientGroup(this);
										m_ClientGroups.Add(clientGroup);
									}

									try
									{
										client = (IClientChannel)Activator.CreateInstance(owner.ClientType, this, clientGroup, accepted, null, accepted.LocalEndPoint, accepted.RemoteEndPoint, owner.Settings, owner);
									}
									catch (Exception e)
									{
										Monitoring.Log(e);
									}
								}

								if (client == null)
									try { accepted.Close(); }
									catch {}
								else
								{
									// The channel goes into its group only after construction
									// succeeds; a failed construction closes the socket instead.
									clientGroup.Add(client);
									lock (m_Clients)
									{
										try
										{
											if (m_Clients.ContainsKey(client.ClientKey))
												m_Clients.Remove(client.ClientKey);

											m_Clients.Add(client.ClientKey, client);
										}
										catch (Exception e)
										{

											Monitoring.Log(e);
										}
									}
								}
							}
						}
					}
					catch (ObjectDisposedException)
					{
					}
					catch (Exception e)
					{
						Monitoring.Log(e);
					}
				}
			}
		}

		/// <summary>
		/// Dictionary.Add throws on a duplicate key; that is logged, and the existing entry stays.
		/// </summary>
		internal void AddClient(IClientChannel client)
		{
			lock (m_Clients)
				try { m_Clients.Add(client.ClientKey, client); }
				catch (Exception e) { Monitoring.Log(e); }
		}

		internal void RemoveClient(string clientKey)
		{
			lock (m_Clients)
				try { m_Clients.Remove(clientKey); }
				catch (Exception e) { Monitoring.Log(e); }
		}

		internal void RemoveClient(IClientChannel client)
		{
			lock (m_Clients)
				try { m_Clients.Remove(client.ClientKey); }
				catch (Exception e) { Monitoring.Log(e); }
		}

		/// <summary>
		/// Remove and Add run under one lock, so no other thread sees the key missing in between.
		/// </summary>
		protected void ReplaceClient(string clientKey, IClientChannel client)
		{
			lock (m_Clients)
			{
				try { m_Clients.Remove(clientKey); }
				catch (Exception e) { Monitoring.Log(e); }

				try { m_Clients.Add(clientKey, client); }
				catch (Exception e2) { Monitoring.Log(e2); }
			}
		}
		/// <summary>
		/// Same reservation protocol as the async server: a null placeholder, a retry every 10 ms
		/// up to 3000 times, and removal of stale channels. Here the new channel is also given a
		/// client group and added to it, and no receive is started.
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

			if (wasZero)
			{
				lock (m_Services)
					foreach (IpService sv in m_Services)
						if (sv.Settings.Key == serverKey)
						{
							service = sv;
							break;
						}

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
						// Binding to the service's listening address with port 0 makes the
						// outgoing connection use that interface and a port the system picks.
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

						if (socket == null || socket.Connected == false)
						{
							lock (m_Clients)
								m_Clients.Remove(key);
						}
						else
						{
							TcpClientGroup clientGroup = null;

							int minSize = UsersOnThread;

							lock (m_ClientGroups)
							{
								foreach (TcpClientGroup group in m_ClientGroups)
								{
									if (group.Count < minSize)
									{
										minSize = group.Count;
										clientGroup = group;
									}
								}

								if (clientGroup == null)
								{
									clientGroup = new TcpClientGroup(this);
									m_ClientGroups.Add(clientGroup);
								}

								try
								{
									cl = (IClientChannel)Activator.CreateInstance(service.ClientType, this, clientGroup, socket, null, socket.LocalEndPoint, socket.RemoteEndPoint, service.Settings, service);
								}
								catch (Exception e)
								{
									Monitoring.Log(e);
								}
							}

							if (cl == null)
							{
								try { socket.Close(); }
								catch {}
								RemoveClient(key);
							}
							else
							{
								clientGroup.Add(cl);
								// Replacing the placeholder makes the channel visible to callers
								// waiting on the same key.
								ReplaceClient(key, cl);
							}
						}
					}
					catch (Exception e) { Monitoring.Log(e); }
			}

			return cl;
		}

		/// <summary>
		/// Sets a backlog of 10 and non-blocking mode. Only the first call starts the polling
		/// thread; later listeners are found on its next pass through m_Services.
		/// </summary>
		protected override Socket InternalListen(IPEndPoint endPoint, ChannelSettings settings)
		{
			try
			{
				Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				socket.Bind(endPoint);
				socket.Listen(10);
				socket.Blocking = false;

				if (m_ServerThread == null)
				{
					m_ServerThread = new ControlledThread(ServerThread, "Tcp services");
					m_ServerThread.Start();
				}

				return socket;
			}
			catch (Exception e) { Monitoring.Log(e); }

			return null;
		}

		protected override void InternalUnListen(IpService service)
		{
			try { service.Sock.Close(); }
			catch {}
		}

		/// <summary>
		/// Stops the polling thread, waiting up to 2500, before the base shutdown runs.
		/// </summary>
		public override void Shutdown()
		{
			if (m_ServerThread != null)
				m_ServerThread.Stop(2500);

			base.Shutdown();
		}
	}
}
