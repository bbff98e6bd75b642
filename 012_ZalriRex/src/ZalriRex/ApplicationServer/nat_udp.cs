/*
 * Replies to a request with the client's address and port as seen by this server, for example an
 * address after network address translation. It also lists every protocol registered under a
 * "CHECK/" key in the ChannelSettingsContainer held in the AppDomain's "ChannelSettings" data
 * slot. The reply is written once headers are parsed, sent as ASCII, and followed by a disconnect.
 * NatCheckTypeFactory exposes the NatCheck type through GetRealType.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;

using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.ApplicationServer
{
    internal class NatCheckTypeFactory : IApplicationServerTypeFactory
    {
        public NatCheckTypeFactory()
        {
        }

        public System.Type GetRealType()
        {
            return typeof(NatCheck);
        }

        public object CreateInstance(object[] activationData)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }

    internal class NatCheck : BaseMessage
    {
        #region Construction
        public NatCheck(IClientChannel channel, IDomainTypeProvider domainTypeProvider) : base(channel, domainTypeProvider)
        {
        }
        #endregion

        protected override void SetHeadersReceived()
        {
            base.SetHeadersReceived();

            StringBuilder sb = new StringBuilder();
            sb.Append(this.Protocol).AppendLine(" 200 OK");
            // ClientEndPoint is the remote endpoint of this connection, so these values are the
            // source address and port that reached the server.
            sb.Append("PublicAddress:").AppendLine(((IPEndPoint)this.ClientChannel.ClientEndPoint).Address.ToString());
            sb.Append("PublicPort:").AppendLine(((IPEndPoint)this.ClientChannel.ClientEndPoint).Port.ToString());

            // Let the client know where they can be better diagnosed
			ChannelSettingsContainer container = AppDomain.CurrentDomain.GetData("ChannelSettings")
				as ChannelSettingsContainer;
			// Without the container, the reply carries only the status line and the public address
			// and port.
			if(container != null)
			{
				foreach(ChannelSettings setting in container.Channels)
				{
					foreach(ProtocolSettings protocol in setting.Protocols)
					{
						// The prefix test ignores case, so a key beginning "check/" also matches.
						if(protocol.Key.StartsWith("CHECK/", StringComparison.OrdinalIgnoreCase))
						{
							sb.Append("WellKnownService:").Append(';')
								.Append(setting.PublicAddress == null ? setting.PrivateAddress : setting.PublicAddress)
								.Append(';').Append(setting.PublicPort <= 0 ? setting.PrivatePort : setting.PublicPort)
								.Append(';').Append(setting.Udp ? "UDP" : "TCP")
								.Append(';').AppendLine(protocol.Key.Substring(6));
						}
					}
				}
			}

            sb.AppendLine();

            byte[] data = Encoding.ASCII.GetBytes(sb.ToString());
            this.ClientChannel.Send(data, 0, data.Length);
            // One reply per connection: the channel is closed right after the send.
            this.ClientChannel.Disconnect();
        }
    }
}
