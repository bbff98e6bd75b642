/*
 * Serves the dispatcher to UDP clients. UdpServer listens on each given end point, and
 * OnClientAccepted wraps every new client in a DispatchConnectedClient. OnClientDataReady hands
 * that client the shared dispatcher to process what it received. A static Monitoring instance is
 * chosen once per AppDomain.
 */
using System;
using System.Net;
using System.Net.Sockets;

using ZalriRex.Tools.Communications;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Dispatcher 
{
	public class DispatchUdpServer
	{
		#region Provate Members

		// Current UDP listener
		private UdpServer m_UdpServer;

		// Current dispatcher
		private IDispatcher m_Dispatcher;
		#endregion

		#region Monitoring Instrumentation

		private static IMonitoring m_Monitoring;

		/// <summary>
		/// Private, so outside code must use the constructor that takes a dispatcher and end
		/// points.
		/// </summary>
		private DispatchUdpServer()
		{
		}

		public DispatchUdpServer(IDispatcher dispatcher,IPEndPoint[] endPoints)
		{
			m_Dispatcher = dispatcher;
			m_UdpServer = new UdpServer();
			m_UdpServer.ClientAccepted +=new ClientAcceptedDelegate(OnClientAccepted);
			m_UdpServer.ClientRemoved +=new ClientNotificationDelegate(OnClientRemoved);
			m_UdpServer.ClientDataReady+=new ClientNotificationDelegate(OnClientDataReady);
			// An end point that fails to bind raises its error to the caller.
			foreach(IPEndPoint endPoint in endPoints)
			{
				try
				{
					m_UdpServer.Listen(endPoint);
				}
				catch
				{
					throw;
				}
			}
		}
		#endregion

		#region Monitoring

		private IServerClient OnClientAccepted(Socket clientSocket, IPEndPoint endPoint)
		{
			return new DispatchConnectedClient(clientSocket,endPoint);
		}

		private void OnClientRemoved(IServerClient client)
		{
		}

		private void OnClientDataReady(IServerClient client)
		{
			((DispatchConnectedClient)client).OnDataReady(m_Dispatcher);
		}
		#endregion

		#region Debug Instrumentation

		public static IMonitoring Monitoring
		{
			get
			{
				return m_Monitoring;
			}
		}
		#endregion

		#region Static Initialization

		/// <summary>
		/// Runs before the type is first used and reads the "Monitoring" slot of the current
		/// AppDomain; an object there that is not an IMonitoring counts as absent.
		/// </summary>
		static DispatchUdpServer()
		{
			// Try to fetch the monitoring instrumentation; never allow null handlers; use null monitoring instead
			m_Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
			if(m_Monitoring==null) m_Monitoring = new NullMonitoring();
		}
		#endregion
	}
}
