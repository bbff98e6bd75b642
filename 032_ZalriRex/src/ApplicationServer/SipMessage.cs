/*
 * Carries a SIP message's headers, body, transaction and dialog, and moves it between the network
 * and the application that serves its domain. A message built with a client channel counts as
 * received, and its body is read from the transfer buffer. After the headers arrive,
 * SetEndHeadersReceived finds the domain settings and passes the message to that domain's
 * application. For sending, each Send overload calls Prepare, picks or creates a client channel
 * for the target, then calls the base Send. If that throws, the error is reported to the
 * transaction. PrepareHeaders turns SipHeaders into the outgoing header lines.
 */
using System;
using System.Text;
using System.Security;
using System.Net;
using System.Threading;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.ScriptEngine;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// A base class for all Sip messages.
	/// </summary>
	/// <remarks>This class provides common functionality relevant to all Sip messages.</remarks>
	public class SipMessage : BaseMessage
    {
		protected ISipTransaction m_Transaction;
		protected ISipDialog m_Dialog;

		// Timer code
		protected DateTime m_CreatedAt;
		/// <summary>
		/// Set only in the constructor: true exactly when a client channel was passed in.
		/// </summary>
		protected bool m_bReceived = false;
		
		/// <summary>
		/// The structured header set. PrepareHeaders rebuilds m_Headers from it, so anything put
		/// directly into m_Headers before then is replaced.
		/// </summary>
		protected SipHeaders m_SipHeaders = new SipHeaders();

		public SipMessage(IClientChannel clientChannel, IDomainTypeProvider domainTypeProvider) : base(clientChannel, domainTypeProvider)
		{
			// Local time, which Expired compares against.
			m_CreatedAt = DateTime.Now;
			if (clientChannel != null)
			{
				m_bReceived = true;
			}
			else
			{
				m_bReceived = false;
			}
		}

		public bool IsReceived
		{
			get
			{
				return m_bReceived;
			}
		}

		public int Size
		{
			get { return 0; }
		}

		public SipHeaders SipHeaders
		{
			get
			{
				return m_SipHeaders;
			}
			set
			{
				m_SipHeaders = value;
			}
		}

		public ISipTransaction Transaction
		{
			get { return m_Transaction; }
			set { m_Transaction = value; }
		}

		public ISipDialog Dialog
		{
			get { return m_Dialog; }
			set { m_Dialog = value; }
		}

		protected override bool AcceptBodyTransfer()
		{
			return true;
		}

		public byte[] Body
		{
			get
			{
				if (IsReceived) 
				{
					// A received body may still be arriving. After the call to WaitForCompletion
					// the buffer is returned whether or not Completed has become true.
					if (!this.Completed)
					{
						this.WaitForCompletion(2000);
					}

					return this.m_RawDataBuffer;
				}
				else
				{
					return this.m_RawDataBuffer;
				}
			}

			set
			{
				// A body set without a Content-Type gets SessionDescription.MimeType. The value
				// must not be null, because value.Length is read.
				if (string.IsNullOrEmpty(m_SipHeaders.ContentType.Value))
					m_SipHeaders.ContentType.Value = SessionDescription.MimeType;
				// PrepareHeaders takes the body length from m_RawDataBufferPos, so it must match
				// the new buffer.
				m_RawDataBufferPos = value.Length;
				m_RawDataBuffer = value;
			}
		}

		/// <summary>
		/// Created timestamp
		/// </summary>
		public DateTime CreatedAt
		{
			get { return m_CreatedAt; }
		}

		/// <summary>
		/// Is message expired
		/// </summary>
		public bool Expired
		{
			get
			{
				// A negative Expires means the message never expires. Example: with Expires 30, a
				// message created 31 seconds ago is expired. With Expires 0 it is expired at once.
				return (this.SipHeaders.Expires >= 0) && 
					(DateTime.Now.Subtract(CreatedAt).TotalSeconds >= this.SipHeaders.Expires);
			}
		}

		/// <summary>
		/// Parse the Url querystring into its constituent name value pairs
		/// </summary>
		protected override void ParseQuery(string rawQuery)
		{
			// Sip querys are always sent raw and are never in the url
			base.ParseQuery(rawQuery);
		}

		protected override void PrepareHeaders()
		{
			// Locks on this, as ContentEncoding does, so that m_Headers is not swapped out while
			// another thread reads it.
			lock (this)
			{
				m_Headers = m_SipHeaders.ToHttpHeaders();

				// User-Agent is added only when SipHeaders did not already supply one.
				if (m_Headers["User-Agent"] == null)
					m_Headers.Add("User-Agent", BasePacket.ServerVersion);
				// The compact form uses the SIP short names "c" for Content-Type and "l" for
				// Content-Length.
				if (SipSettingsContainer.CompactHeaders)
				{
					if (m_RawDataBufferPos > 0)
					{
						if (m_Headers["c"] == null)
							m_Headers.Add("c", "text/plain");
					}
					// Set replaces any existing length header, so the value always matches the
					// buffer. Example: a 120-byte body gives "l: 120", and an empty body gives "l:
					// 0".
					m_Headers.Set(new HttpHeader("l", m_RawDataBufferPos.ToString()));
				}
				else
				{
					if (m_RawDataBufferPos > 0)
					{
						if (m_Headers["Content-Type"] == null)
							m_Headers.Add("Content-Type", "text/plain");
					}
					m_Headers.Set(new HttpHeader("Content-Length", m_RawDataBufferPos.ToString()));
				}

                // Each header becomes one "Name: Value" line, in collection order.
                for (int iCounter = 0; iCounter < m_Headers.Count; iCounter++)
                {
                    PrepareLine(m_Headers[iCounter].Name + ": " + m_Headers[iCounter].Value);
                }
            }
		}

		protected override void SetHeadersReceived()
		{
			base.SetHeadersReceived();
		}

		/// <summary>
		/// Looks up the domain by the origin validation's DomainId when one is present, and
		/// otherwise by the host the message was addressed to.
		/// </summary>
		protected void SetEndHeadersReceived()
		{
			SipServerSettings settings = null;
			if (this.OriginValidation != null && !string.IsNullOrEmpty(this.OriginValidation.DomainId))
				settings = BaseDomainSettings.GetDomainSettingsById(this.m_DomainTypeProvider.DomainType, this.OriginValidation.DomainId) as SipServerSettings;
			else
				settings = BaseDomainSettings.GetDomainSettings(this.m_DomainTypeProvider.DomainType, this.m_Host) as SipServerSettings;

			// For an unknown domain the method logs and returns, and the application is not
			// called.
			if (settings == null)
			{
				Monitoring.Log(string.Format("Host {0} does not exist! Ignoring... ", m_Host), MonitoringLevel.WARNING);

				RemoveHash(); // Remove hashcode so that timeout thread won't clear it after timeout

				return;
			}

			IApplication app = settings.Instance as IApplication;
			if (app == null)
			{
				Monitoring.Log(string.Format("No application for {0} at {1} {2}", m_Verb, m_Host, m_Protocol));

				SipResponse response = new SipResponse(this as SipRequest, new SipResponse.ResponseStatus(400));

				RemoveHash(); // Remove hashcode so that timeout thread won't clear it after timeout

				return;
			}
			// Exceptions from the application are logged and not rethrown, so they stop here.
			try
			{
                app.ProcessRequest(this);
            }
			catch (Exception ex)
			{
				Monitoring.Log(ex);
			}
		}

		protected override IHttpHeader ContentLength
		{
			get
			{
				// The compact "l" header is checked first, then "Content-Length", both in
				// SipHeaders.Others.
				IHttpHeader header = m_SipHeaders.Others["l"];
				if (header == null)
				{
					header = m_SipHeaders.Others["Content-Length"];
				}

				return header;
			}
		}

		public override string ContentEncoding
		{
			get
			{
				lock (this)
				{
					// Caches the resolved WebName. "content-encoding" is tried first, then the
					// compact "e". A missing or unknown encoding returns UTF-8 without caching, so
					// the lookup is repeated on the next read. Example: "ISO-8859-1" is cached as
					// "iso-8859-1".
					if (string.IsNullOrEmpty(m_ContentEncoding))
					{
						IHttpHeader header = m_Headers["content-encoding"];
						if (header == null)
						{
							header = m_Headers["e"];
							if (header == null)
								return Encoding.UTF8.WebName;
						}

						try
						{
							// Encoding.GetEncoding throws for an unknown name. That is caught and
							// logged, which leaves m_ContentEncoding null.
							m_ContentEncoding = Encoding.GetEncoding(header.Value).WebName;
						}
						catch
						{
							Monitoring.Log(String.Format("Unknown encoding '{0}'", header.Value), MonitoringLevel.WARNING);
						}

						if (m_ContentEncoding == null)
							return Encoding.UTF8.WebName;
					}

					return m_ContentEncoding;
				}
			}
		}

		public override void Send()
		{
			// Log does nothing in this class unless a subclass overrides it.
			this.Log("-->");

			base.Send();
		}

        public void RemoveHash()
        {
			if (this.HashCode != null)
            {
				try
				{
                    // Any exception from the server is ignored.
                    m_ClientChannel.Server.RemoveHashCode(this.HashCode);
				}
                catch { }
			}
		}

        // CallId, Cseq, From and To
        public string GetHashString()
        {
            // Joins Call-ID, CSeq, From and To with no separator between them.
            StringBuilder sb = new StringBuilder(128);
            sb.Append(SipHeaders.CallID.ToString());
            sb.Append(SipHeaders.CSeq.ToString());
            sb.Append(SipHeaders.From.ToString());
            sb.Append(SipHeaders.To.ToString());

            return sb.ToString();
        }
        public virtual void Log(string prefix) { return; }

        public void Send(IPAddress Address, int Port, ChannelSettings chanset)
		{
			if (chanset == null)
			{
				Monitoring.Log("Could not send sipmessage because channelsetting is null", MonitoringLevel.WARNING);
				return;
			}

			this.Prepare();

			if (m_ClientChannel != null)
			{
				IPEndPoint ipe = m_ClientChannel.ClientEndPoint as IPEndPoint;
				if (ipe != null)
				{
					// The current channel is kept only when the address, the port and the
					// transport all match. Transport matches when the channel's ConnectionLess
					// equals chanset.Udp. Otherwise a new channel is made for the target.
					if ((ipe.Address.Equals(Address) && ipe.Port == Port) && (m_ClientChannel.ConnectionLess == chanset.Udp))
					{
						// Same address, so we're all set
					}
					else
					{	// The message is being sent to new destination which requires a new ClientChannel based on the same Server (probably)
						m_ClientChannel = CreateClientChannel(new IPEndPoint(Address, Port), chanset.Key, m_ClientChannel);
					}
				}
				else
				{
					m_ClientChannel = CreateClientChannel(new IPEndPoint(Address, Port), chanset.Key, m_ClientChannel);
				}
			}
			else
			{	
				m_ClientChannel = CreateClientChannel(new IPEndPoint(Address, Port), chanset.Key, m_ClientChannel);
			}

			// A missing channel is only logged. Sending is still attempted.
			if (m_ClientChannel == null || m_ClientChannel.ClientEndPoint == null)
			{
				Monitoring.Log("No client channel while sending sipmessage", MonitoringLevel.IMPORTANT_INFORMATION);
			}

			try
			{
				// Any exception is consumed here after the transaction, if any, is told of the
				// transport error.
				Send();
			}
			catch
			{
				if (Transaction != null)
					Transaction.TransportError();
			}
		}

        public void Send(string Address, int Port, ChannelSettings chanset)
        {
	        if (chanset == null)
	        {
	            Monitoring.Log("Could not send sipmessage because channelsetting is null", MonitoringLevel.WARNING);
	            return;
	        }

	        this.Prepare();

	        IPAddress ipaddr;
	        if (m_ClientChannel != null)
	        {
		        var ipe = m_ClientChannel.ClientEndPoint as IPEndPoint;
		        if (ipe != null)
		        {
			        // The address must be an IP literal. A host name fails TryParse and leaves
			        // m_ClientChannel unchanged, even when it is null.
			        if (IPAddress.TryParse(Address, out ipaddr))
			        {
				        if ((ipe.Address.Equals(ipaddr) && ipe.Port == Port) &&
				            (m_ClientChannel.ConnectionLess == chanset.Udp))
				        {
					        // Same address, so we're all set
				        }
				        else
				        {
					        // The message is being sent to new destination which requires a new ClientChannel based on the
					        // same Server (probably)
					        m_ClientChannel = CreateClientChannel(new IPEndPoint(ipaddr, Port), chanset.Key, m_ClientChannel);
				        }
			        }
		        }
		        else
		        {
			        if (IPAddress.TryParse(Address, out ipaddr))
				        m_ClientChannel = CreateClientChannel(new IPEndPoint(ipaddr, Port), chanset.Key, m_ClientChannel);
		        }
	        }
	        else
	        {
		        if (IPAddress.TryParse(Address, out ipaddr))
			        m_ClientChannel = CreateClientChannel(new IPEndPoint(ipaddr, Port), chanset.Key, m_ClientChannel);
	        }

	        if (m_ClientChannel == null || m_ClientChannel.ClientEndPoint == null)
	        {
	            Monitoring.Log("No client channel while sending sipmessage", MonitoringLevel.IMPORTANT_INFORMATION);
	        }

	        try
	        {
		        Send();
	        }
	        catch
	        {
		        if (Transaction != null)
			        Transaction.TransportError();
	        }
        }

        public void Send(IClientChannel channel)
		{
			this.Prepare();

			// The given channel is used as is, without the address or transport check the other
			// overloads make.
			m_ClientChannel = channel;

			if (m_ClientChannel == null || m_ClientChannel.ClientEndPoint == null)
			{
				Monitoring.Log("No client channel while sending sipmessage", MonitoringLevel.IMPORTANT_INFORMATION);
			}

			try
			{
				Send();
			}
			catch
			{
				if (Transaction != null)
					Transaction.TransportError();
			}
		}


		public override void AddHeader(string headerName, string headerValue)
		{
			// Goes into m_SipHeaders, so it takes effect when PrepareHeaders rebuilds m_Headers.
			m_SipHeaders.AddHeader(headerName, headerValue);
		}

		public static ChannelSettings GetChannelsSettings(string key)
		{
			// Returns the first channel setting whose Key matches, or null if none does.
			var d = AppDomain.CurrentDomain.GetData("ChannelSettings") as ChannelSettingsContainer;
			
			for (int i = 0; i < d.Channels.Length; i++)
			{
				if (d.Channels[i].Key == key)
				{
					return d.Channels[i];
				}
			}

			return null;
		}

		public static SipSettingsContainer GetSipSettings()
		{
			return AppDomain.CurrentDomain.GetData("SipSettings") as SipSettingsContainer;
		}

		private IClientChannel CreateClientChannel(EndPoint clientEndPoint, string serverKey, IClientChannel baseChannel)
		{
			IClientChannel clientChannel;

			// A new client is taken from the existing channel's server when there is one.
			// Otherwise the UDP or TCP server stored in AppDomain data is chosen by the key's
			// channel settings.
			if(baseChannel != null && baseChannel.Server != null)
			{
				clientChannel = baseChannel.Server.CreateClient(clientEndPoint, serverKey);
			}
			else
			{
				ChannelSettings chanSet = GetChannelsSettings(serverKey);
				if (chanSet.Udp)
					clientChannel = (AppDomain.CurrentDomain.GetData("UdpServer") as IIpServer).CreateClient(clientEndPoint, serverKey);
				else
					clientChannel = (AppDomain.CurrentDomain.GetData("TcpServer") as IIpServer).CreateClient(clientEndPoint, serverKey);
			}

			return clientChannel;
		}
    }
}
