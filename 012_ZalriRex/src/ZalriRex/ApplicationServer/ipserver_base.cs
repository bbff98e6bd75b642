/*
 * Holds the listening endpoints of an IP server, leaving the actual socket work to subclasses
 * through InternalListen and InternalUnListen. Endpoints are bound either directly by address and
 * port or from ChannelSettings. A settings binding made before Start is queued in
 * m_SuspendedBindings, and Start binds each queued entry once. Each bound endpoint becomes an
 * IpService in m_Services, and every lookup matches endpoints by their string form under
 * lock(m_Services). When a channel's settings change, its endpoint is unbound and the settings are
 * passed to CRAppServer.Running.OnNewChannel. Shutdown unbinds every endpoint and then shuts down
 * each client group.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;

using ZalriRex.ApplicationServer;
using ZalriRex.Tools.Threading;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Configuration;


namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// One bound endpoint: the listening socket, an optional outbound socket bound beside it, the
    /// channel type created for its clients, and its settings, which stay null when bound by
    /// address and port alone.
    /// </summary>
    class IpService
    {
        /// <summary>
        /// Idle limit in seconds; TcpClientGroup disconnects any client inactive for longer than
        /// this.
        /// </summary>
        public int Timeout = 30;

        public Socket Sock;
        public Socket OutSock;

        public Type ClientType;
        public ChannelSettings Settings = null;

        internal IpService(Socket socket,Socket outSock, Type clientType, ChannelSettings settings)
        {
            this.Sock = socket;
            this.OutSock = outSock;
            this.ClientType = clientType;
            this.Settings = settings;
        }
    }

    class ByteArrayComparer : IComparer
    {
        public ByteArrayComparer()
        {
        }

        /// <summary>
        /// Orders byte arrays by length first, then byte by byte: {9} sorts before {0,0} because it
        /// is shorter, and {1,2} sorts before {1,3} at the second byte.
        /// </summary>
        public int Compare(object x, object y)
        {
            byte[] a = x as byte[];
            byte[] b = y as byte[];

            if(a == null || y == null)
                return -1;

            if(a.Length < b.Length)
                return -1;
            else if(a.Length > b.Length)
                return 1;
            else
            {
                int result = 0;
                for(int i=0;i<a.Length;i++)
                {
                    result = a[i].CompareTo(b[i]);
                    if(result != 0)
                        return result;
                }

                return 0;
            }
        }
    }

    /// <summary>
    /// Servers start suspended: settings-based bindings take effect only after Start.
    /// </summary>
    abstract class IpServer : IIpServer2, IIpServer
    {
        static protected IMonitoring Monitoring = null;

        static IpServer()
        {
            try
            {
                Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Groups and services are both ArrayLists, each locked on itself while it is used.
        /// </summary>
        protected System.Collections.ArrayList m_ClientGroups = new System.Collections.ArrayList();
        protected System.Collections.ArrayList m_Services = new System.Collections.ArrayList();
        /// <summary>
        /// Defaults to 64, and is overwritten by every Listen(ChannelSettings) call, so the most
        /// recent settings win.
        /// </summary>
        private int m_ClientsPerThread = 64;
        private int m_MaxClients = 0;

        #region Suspended Binding settings
        /// <summary>
        /// True until the first Start call; it is never set back to true.
        /// </summary>
        bool m_Suspended = true;
		List<SettingsBinding> m_SuspendedBindings = new List<SettingsBinding>();
        /// <summary>
        /// Links one ChannelSettings to the endpoints derived from it; stored in
        /// ChannelSettings.State so that OnSettingsChanged can find which endpoint to unbind.
        /// </summary>
        class SettingsBinding
        {
            public string Key;
            public IPEndPoint EndPoint;
            public IPEndPoint OutEndPoint;
            public ChannelSettings ChannelSettings;
        }
        #endregion

        public IpServer()
        {
        }

        public int UsersOnThread
        {
            set
            {
                this.m_ClientsPerThread = value;
            }
            get
            {
                return m_ClientsPerThread;
            }
        }

        public int MaxClients
        {
            set
            {
                this.m_MaxClients = value;
            }
            get
            {
                return m_MaxClients;
            }
        }

        public virtual bool AddHashCode(byte[] code)
        {
            throw new InvalidOperationException("Hash codes are not supported");
        }

        public virtual bool RemoveHashCode(byte[] code)
        {
            throw new InvalidOperationException("Hash codes are not supported");
        }

        protected IpService FindService(IPEndPoint endPoint)
        {
            lock(m_Services)
            {
                foreach(IpService service in this.m_Services)
                {
                    if(service.Sock.LocalEndPoint.ToString() == endPoint.ToString())
                        return service;
                }
            }

            return null;
        }

        protected abstract Socket InternalListen(IPEndPoint endPoint, ChannelSettings settings);

        protected abstract void InternalUnListen(IpService service);

        public virtual IClientChannel CreateClient(EndPoint clientEndPoint, string serverKey)
        {
            throw new InvalidOperationException("Unable to initiate a new client channel in current state");
        }

        public virtual IClientChannel DuplicateClient(IClientChannel source)
        {
            throw new InvalidOperationException("Unable to initiate a new client channel in current state");
        }

        /// <summary>
        /// Binds immediately, even while the server is suspended, with no settings and no outbound
        /// socket. It returns false when the endpoint is already bound or InternalListen returns
        /// null.
        /// </summary>
        public bool Listen(IPEndPoint endPoint, Type clientType)
        {
            lock(m_Services)
            {
                IpService service = FindService(endPoint);
                if(service == null)
                {
                    Monitoring.Log(String.Format("{0} initializing at {1} for {2}",
                        GetType().Name, endPoint.ToString(), clientType.Name));
               
                    Socket sock = InternalListen(endPoint, null);
                    if(sock == null)
                        return false;
               
                    this.m_Services.Add(new IpService(sock, null, clientType, null));
                    return true;
                }
                else
                    Monitoring.Log(String.Format("{0} already running at {1}", GetType().Name, endPoint.ToString()), MonitoringLevel.MUTED);
            }
            return false;
        }

        public bool Listen(IPAddress address, int port, Type clientType)
        {
            return Listen(new IPEndPoint(address, port), clientType);
        }

        public bool Listen(int port, Type clientType)
        {
            return Listen(new IPEndPoint(IPAddress.Any, port), clientType);
        }

        /// <summary>
        /// While suspended, this only queues the binding and returns true; errors appear only
        /// later, in Start's log.
        /// </summary>
        public bool Listen(ChannelSettings settings)
        {
            SettingsBinding binding = new SettingsBinding();
            binding.Key = settings.Key;
            binding.EndPoint = new IPEndPoint(settings.PrivateAddress, settings.PrivatePort);
            binding.ChannelSettings = settings;
            // The back-reference used by OnSettingsChanged to recover this binding.
            settings.State = binding;

            m_ClientsPerThread = settings.ClientsPerThread;

            // A separate outbound endpoint exists only for a positive OutboundPort that differs
            // from PrivatePort; for example, PrivatePort 5000 with OutboundPort 5001 adds one on
            // the same private address.
            if(settings.OutboundPort > 0 && settings.OutboundPort != settings.PrivatePort)
                binding.OutEndPoint = new IPEndPoint(settings.PrivateAddress, settings.OutboundPort);
            else
                binding.OutEndPoint = null;

            if(m_Suspended)
            {
				m_SuspendedBindings.Add(binding);
                return true;
            }
            else
            {
                // Subscribed before binding, so a settings change fires OnSettingsChanged for this
                // channel.
                settings.SettingsChanged += this.OnSettingsChanged;

                lock(m_Services)
                {
                    IpService service = FindService(binding.EndPoint);
                    if(service == null)
                    {
                        Monitoring.Log(String.Format("{0} initializing at {1} for {2}",
                            GetType().Name, binding.EndPoint.ToString(), settings.ChannelType.Name));

                        Socket sock = InternalListen(binding.EndPoint, settings);
                        if(sock == null)
                            return false;

                        Socket outsock = null;
                        // The outbound socket takes the listening socket's family, type and
                        // protocol and is set non-blocking. The buffer sizes are applied to the
                        // listening socket.
                        if(binding.OutEndPoint != null)
                        {
                            try
                            {
                                outsock = new Socket(sock.AddressFamily, sock.SocketType, sock.ProtocolType);
                                outsock.Blocking = false;

                                if(settings.ReceiveBuffer > 0)
                                    sock.ReceiveBufferSize = settings.ReceiveBuffer;
                                if(settings.SendBuffer > 0)
                                    sock.SendBufferSize = settings.SendBuffer;

                                outsock.Bind(binding.OutEndPoint);
                            }
                            catch
                            {
                                outsock = null;
                            }

                            // If the outbound socket cannot be created or bound, the listening
                            // socket is closed too, so no half-configured service is recorded.
                            if(outsock == null)
                            {
                                sock.Close();
                                return false;
                            }
                        }   // end if setting exists

                        service = new IpService(sock, outsock,
                            settings.ChannelType, settings);
                        // The service Timeout comes from the settings and replaces the default of
                        // 30 seconds.
                        service.Timeout = settings.Timeout;
                        this.m_Services.Add(service);

                        return true;
                    }
                    else
                        Monitoring.Log(String.Format("{0} already running at {1}", GetType().Name, binding.EndPoint.ToString()), MonitoringLevel.MUTED);
                }
                return false;
            }
        }

        /// <summary>
        /// Only the first call does anything. The queue is detached and set to null, which is safe
        /// because later Listen(ChannelSettings) calls take the non-suspended branch and never
        /// touch it.
        /// </summary>
        public void Start()
        {
            if(!m_Suspended)
                return;
            m_Suspended = false;

			List<SettingsBinding> bindings = m_SuspendedBindings;
			m_SuspendedBindings = null;

			foreach(SettingsBinding binding in bindings)
			{
				lock(m_Services)
				{
					IpService service = this.FindService(binding.EndPoint);
					if(service == null)
					{
						// An incomplete binding is logged by its key and skipped, and the
						// remaining bindings are still processed.
						if(binding.ChannelSettings == null || binding.ChannelSettings.ChannelType == null || binding.EndPoint == null)
						{
							Monitoring.Log(String.Format("{0} cannot initialize binding {1}",
								GetType().Name, (binding.Key == null ? "" : binding.Key)));
							continue;
						}
						else
						{
							Monitoring.Log(String.Format("{0} initializing at {1} for {2}",
								GetType().Name, binding.EndPoint.ToString(), binding.ChannelSettings.ChannelType.Name));
                			
							binding.ChannelSettings.SettingsChanged += this.OnSettingsChanged;

							// A null socket from InternalListen skips this binding silently and
							// moves on to the next.
							Socket sock = InternalListen(binding.EndPoint, binding.ChannelSettings);
							if(sock == null)
							{
								continue;
							}

							Socket outsock = null;
							if(binding.OutEndPoint != null)
							{
								try
								{
									outsock = new Socket(sock.AddressFamily, sock.SocketType, sock.ProtocolType);
									outsock.Blocking = false;

									if(binding.ChannelSettings.ReceiveBuffer > 0)
										sock.ReceiveBufferSize = binding.ChannelSettings.ReceiveBuffer;
									if(binding.ChannelSettings.SendBuffer > 0)
										sock.SendBufferSize = binding.ChannelSettings.SendBuffer;

									outsock.Bind(binding.OutEndPoint);
								}
								catch
								{
									outsock = null;
								}

								if(outsock == null)
								{
									sock.Close();
									continue;
								}
							}	// end if setting exists

							service = new IpService(sock, outsock,
								binding.ChannelSettings.ChannelType, binding.ChannelSettings);
							service.Timeout = binding.ChannelSettings.Timeout;
							this.m_Services.Add(service);
						}
					}
					else
						Monitoring.Log(String.Format("{0} already running at {1}", GetType().Name, binding.EndPoint.ToString()), MonitoringLevel.MUTED);
				}
			}
        }

        /// <summary>
        /// Settings without a SettingsBinding in State are ignored. Otherwise the old endpoint is
        /// released and the handler detached before the settings go to
        /// CRAppServer.Running.OnNewChannel, so this server holds no stale subscription.
        /// </summary>
        private void OnSettingsChanged(BaseSettings settings)
        {
            SettingsBinding binding = settings.State as SettingsBinding;
            if(binding != null)
            {
                this.UnListen(binding.EndPoint);
                settings.SettingsChanged -= this.OnSettingsChanged;
                CRAppServer.Running.OnNewChannel(settings);
            }
        }

        /// <summary>
        /// Returns false and logs at MUTED level when nothing is bound at the endpoint; otherwise
        /// InternalUnListen runs before the service leaves the list.
        /// </summary>
        public bool UnListen(IPEndPoint endPoint)
        {
            lock(m_Services)
            {
                IpService service = FindService(endPoint);
                if(service == null)
                {
                    Monitoring.Log(String.Format("{0} not running at {1}", GetType().Name, endPoint.ToString()), MonitoringLevel.MUTED);
                    return false;
                }
                else
                {
                    Monitoring.Log(String.Format("{0} terminating at {1}", GetType().Name, endPoint.ToString()));
                    InternalUnListen(service);
                    this.m_Services.Remove(service);
                }
            }
            return true;
        }

        public bool UnListen(IPAddress address, int port)
        {
            return UnListen(new IPEndPoint(address, port));
        }

        public bool UnListen(int port)
        {
            return UnListen(new IPEndPoint(IPAddress.Any, port));
        }

        /// <summary>
        /// Removes every service. Logging and InternalUnListen failures are swallowed so that one
        /// bad entry cannot leave the rest bound; it always returns true.
        /// </summary>
        public bool UnListen()
        {
            lock(m_Services)
            {
                while(m_Services.Count > 0)
                {
                    IpService service = m_Services[0] as IpService;
                    if(service != null)
                    {
                        try
                        {
                            Monitoring.Log(String.Format("{0} terminating at {1}", GetType().Name, service.Sock.LocalEndPoint.ToString()));
                        }
                        catch
                        {
                        }

                        try
                        {
                            InternalUnListen(service);
                        }
                        catch
                        {
                        }
                    }

                    m_Services.RemoveAt(0);
                }
            }
            return true;
        }

        public bool IsListening(IPEndPoint endPoint)
        {
            return FindService(endPoint) != null;
        }

        public bool IsListening(IPAddress address, int port)
        {
            return IsListening(new IPEndPoint(address, port));
        }

        public bool IsListening(int port)
        {
            return IsListening(new IPEndPoint(IPAddress.Any, port));
        }

        public bool IsListening()
        {
            lock(m_Services)
            {
                return m_Services.Count > 0;
            }
        }

        /// <summary>
        /// Listening sockets are closed before the client groups shut down, and the group list is
        /// emptied afterwards.
        /// </summary>
        public virtual void Shutdown()
        {
            this.UnListen();
            lock(this.m_ClientGroups)
            {
                foreach(IClientChannelGroup group in this.m_ClientGroups)
                {
                    group.Shutdown();
                }

                m_ClientGroups.Clear();
            }
        }

        /// <summary>
        /// Does nothing when CRAppServer.RequestsPerSec is null.
        /// </summary>
        public void IncrementRequestsReceivedCount()
        {
            if(CRAppServer.RequestsPerSec != null)
                CRAppServer.RequestsPerSec.Increment();
        }

        // UDP Packet looping while sending
        protected int m_UdpMaxLoopbackSize = 4;
        public int UdpMaxLoopbackSize
        {
            set
            {
                m_UdpMaxLoopbackSize = value;
            }
            get
            {
                return m_UdpMaxLoopbackSize;
            }
        }

    }
}
