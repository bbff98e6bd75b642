/*
 * Answers a diagnostic request with a text report of this machine's IPv4 and TCP/IPv4 counters,
 * read from System.Net.NetworkInformation. NetStat is a BaseMessage: the report is built and sent
 * from SetHeadersReceived once the base class has parsed the request headers, and the channel is
 * disconnected afterwards. If the request's RawURL parses as an IP address, four ping results to
 * that address are streamed after the report, each sent as soon as it arrives.
 */
using System;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;

using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Exposes the NetStat type through IApplicationServerTypeFactory; GetRealType is the member
    /// here that returns a result.
    /// </summary>
    internal class NetStatTypeFactory : IApplicationServerTypeFactory
    {
        public NetStatTypeFactory()
        {
        }

        public System.Type GetRealType()
        {
            return typeof(NetStat);
        }

        public object CreateInstance(object[] activationData)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }

    internal class NetStat : BaseMessage
    {
        public NetStat(IClientChannel channel, IDomainTypeProvider domainTypeProvider) : base(channel, domainTypeProvider)
        {
        }

		/// <summary>
		/// Reports IPv4 global statistics; the version argument is not consulted. Each line is a
		/// dotted label followed by the counter value.
		/// </summary>
		public static void ShowIpStatistics(System.Net.NetworkInformation.NetworkInterfaceComponent version, StringBuilder sb)
		{
			System.Net.NetworkInformation.IPGlobalProperties properties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
			
			System.Net.NetworkInformation.IPGlobalStatistics ipstat = null;

			sb.AppendLine();
			ipstat = properties.GetIPv4GlobalStatistics();
			sb.AppendLine("IPv4 Statistics:");

			sb.AppendLine();
			sb.AppendFormat("  Interfaces .............................. : {0}", ipstat.NumberOfInterfaces ).AppendLine();
			sb.AppendFormat("  IP addresses ............................ : {0}", ipstat.NumberOfIPAddresses ).AppendLine();
			sb.AppendFormat("  Routes .................................. : {0}", ipstat.NumberOfRoutes ).AppendLine();
	        
			sb.AppendLine();
			sb.AppendLine("  Packet Data:");
	        
			sb.AppendFormat("      Received ............................ : {0}", ipstat.ReceivedPackets ).AppendLine();
			sb.AppendFormat("      Sent ................................ : {0}", ipstat.OutputPacketRequests ).AppendLine();
			sb.AppendFormat("      Reassembly required ................. : {0}", ipstat.PacketReassembliesRequired ).AppendLine();
	        
			sb.AppendLine();
			sb.AppendLine("  Packet Errors:");
	        
			sb.AppendFormat("      Received discarded .................. : {0}",ipstat.ReceivedPacketsDiscarded ).AppendLine();
			sb.AppendFormat("      Received forwarded .................. : {0}",ipstat.ReceivedPacketsForwarded ).AppendLine();
			sb.AppendFormat("      Received address error .............. : {0}", ipstat.ReceivedPacketsWithAddressErrors ).AppendLine();
			sb.AppendFormat("      Received headers error .............. : {0}", ipstat.ReceivedPacketsWithHeadersErrors ).AppendLine();
			sb.AppendFormat("      Received unknown protocol ........... : {0}", ipstat.ReceivedPacketsWithUnknownProtocol ).AppendLine();
			sb.AppendFormat("      Reassembly failure .................. : {0}", ipstat.PacketReassemblyFailures ).AppendLine();
			sb.AppendFormat("      Reassembly timeout .................. : {0}", ipstat.PacketReassemblyTimeout ).AppendLine();
			sb.AppendFormat("      Fragment failure .................... : {0}", ipstat.PacketFragmentFailures ).AppendLine();
			sb.AppendLine();
		}

		/// <summary>
		/// Selects IPv4 or IPv6 TCP counters from version. Any other NetworkInterfaceComponent
		/// throws ArgumentException, after only a blank line has been written to sb.
		/// </summary>
		public static void ShowTcpStatistics(System.Net.NetworkInformation.NetworkInterfaceComponent version, StringBuilder sb)
		{
			System.Net.NetworkInformation.IPGlobalProperties properties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
			
			System.Net.NetworkInformation.TcpStatistics ipstat = null;

			sb.AppendLine();
			switch(version)
			{
				case System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4:
					ipstat = properties.GetTcpIPv4Statistics();
					sb.AppendLine("TCP/IPv4 Statistics:");
					break;
				case System.Net.NetworkInformation.NetworkInterfaceComponent.IPv6:
					ipstat = properties.GetTcpIPv6Statistics();
					sb.AppendLine("TCP/IPv6 Statistics:");
					break;
				default:
					throw new ArgumentException("version");
			} 

			sb.AppendLine();
			sb.AppendFormat("  Minimum Transmission Timeout............. : {0}", ipstat.MinimumTransmissionTimeout ).AppendLine();
			sb.AppendFormat("  Maximum Transmission Timeout............. : {0}", ipstat.MaximumTransmissionTimeout ).AppendLine();
			sb.AppendFormat("  Errors received.......................... : {0}", ipstat.ErrorsReceived ).AppendLine();
			sb.AppendLine();
			sb.AppendLine("  Connection Data:");
	        
			sb.AppendFormat("      Current  ............................ : {0}", ipstat.CurrentConnections ).AppendLine();
			sb.AppendFormat("      Cumulative .......................... : {0}", ipstat.CumulativeConnections ).AppendLine();
			sb.AppendFormat("      Initiated ........................... : {0}", ipstat.ConnectionsInitiated ).AppendLine();
			sb.AppendFormat("      Accepted ............................ : {0}", ipstat.ConnectionsAccepted ).AppendLine();
			sb.AppendFormat("      Failed Attempts ..................... : {0}", ipstat.FailedConnectionAttempts ).AppendLine();
			sb.AppendFormat("      Reset received....................... : {0}", ipstat.ResetConnections ).AppendLine();
			sb.AppendFormat("      Reset sent........................... : {0}", ipstat.ResetsSent ).AppendLine();

			sb.AppendLine();
			sb.AppendLine("  Segment Data:");
	        
			sb.AppendFormat("      Received  ........................... : {0}", ipstat.SegmentsReceived ).AppendLine();
			sb.AppendFormat("      Sent ................................ : {0}", ipstat.SegmentsSent ).AppendLine();
			sb.AppendFormat("      Retransmitted ....................... : {0}", ipstat.SegmentsResent ).AppendLine();

			sb.AppendLine();
		}
        
        /// <summary>
        /// The base call runs first, so Protocol and RawURL are available when the reply is built
        /// below.
        /// </summary>
        protected override void SetHeadersReceived()
        {
            base.SetHeadersReceived();

            StringBuilder sb = new StringBuilder();
            // The reply opens with an HTTP-style status line that echoes the request's protocol
            // token, followed by a blank line before the report body.
            sb.Append(this.Protocol).AppendLine(" 200 OK");
            sb.AppendLine();

			ShowIpStatistics(
				System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4,
				sb);
			ShowTcpStatistics(
				System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4,
				sb);

            sb.AppendLine();

	    	// The whole report is sent in one call, before any ping starts, so the client receives
	    	// it even if the pings run to their timeouts.
	    	byte[] ibuff = Encoding.ASCII.GetBytes(sb.ToString());
            this.ClientChannel.Send(ibuff, 0, ibuff.Length);

			IPAddress dest = null;
			// The ping section runs only when RawURL is a bare IP address; anything else skips
			// straight to the disconnect.
			if(IPAddress.TryParse(this.RawURL, out dest))
			{
				byte[] ping = Encoding.UTF8.GetBytes(String.Format("Ping {0}\r\n", dest.ToString()));
				this.ClientChannel.Send(ping, 0, ping.Length);
				System.Net.NetworkInformation.Ping p = new System.Net.NetworkInformation.Ping();
				// At worst this blocks the handler for 4 × 5000 ms of timeouts plus 3 × 2000 ms of
				// pauses, which is 26 seconds.
				for(int n=0; n<4; n++)
				{
					System.Net.NetworkInformation.PingReply rep = p.Send(dest, 5000);

					// Each line carries the reply status and its round-trip time in milliseconds.
					byte[] p1 = Encoding.UTF8.GetBytes(String.Format("  {0}: {1}ms\r\n",
						rep.Status.ToString(), rep.RoundtripTime));
					this.ClientChannel.Send(p1, 0, p1.Length);

					// The pause is skipped after the fourth ping, so the disconnect follows the
					// last result immediately.
					if(n<3)
						System.Threading.Thread.Sleep(2000);
				}
			}

            // Disconnect is reached after the report whether or not the ping section ran.
            this.ClientChannel.Disconnect();
        }
    }
}
