/*
 * Holds the state of one SIP dialog and builds the requests sent inside it. The first constructor
 * fills the state from the request that opened the dialog (INVITE or SUBSCRIBE) and its response
 * or NOTIFY, taking different headers depending on whether that request was received or sent.
 * Initiate turns the stored state into a new request and advances the local CSeq; the Send methods
 * add a body or headers to it and pass it to m_Core.Process. SendAck builds its request
 * separately, with a sequence number supplied by the caller, and hands it straight to
 * m_Core.Transport.
 */
using System;
using System.Text;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.SipServer
{
	public abstract class SipBaseDialog : ZalriRex.ApplicationServer.ISipDialog, IDomainTypeProvider
	{
		protected UACore				m_Core						= null;
		protected		Protocol				m_InitialProtocol			= Protocol.UDP;

		protected		string					m_CallID					= null;
		protected		string					m_RemoteTag					= null;
		protected		string					m_LocalTag					= null;
		protected		bool					m_Secure					= false;
		/// <summary>
		/// -1 means no remote CSeq is known; only a received opening request sets it in the
		/// constructor.
		/// </summary>
		protected		int						m_RemoteSeq					= -1;

		protected		SipURI					m_RemoteUri					= null;
		protected		SipURI					m_LocalUri					= null;

		/// <summary>
		/// -1 makes the next Initiate call pick a random starting CSeq; any other value is
		/// incremented per request.
		/// </summary>
		protected		int						m_LocalSeq					= -1;

		protected		SipURI					m_RemoteTarget				= null;
		/// <summary>
		/// Stored in the order used for the Route headers of outgoing requests; null or empty means
		/// requests go straight to m_RemoteTarget.
		/// </summary>
		protected		RecordRouteHeaderCollection m_RouteSet					= null;

		protected		bool					m_Early						= false;

		protected		string					m_Host						= string.Empty;
		protected		string					m_ChannelKey				= string.Empty;

		protected		string					m_DomainType				= null;

		protected		bool					m_AckIsSent					= false;

		/// <summary>
		/// True only when this side sent the opening request.
		/// </summary>
		protected		bool					m_CallIdOwned				= false;

		/// <summary>
		/// Set at construction and refreshed by SendInvite, SendAck and SendRefer, not by INFO,
		/// MESSAGE or BYE.
		/// </summary>
		protected		DateTime				m_LastRealActivity			= DateTime.Now;

		protected SipBaseDialog(UACore core, SipRequest InviteOrSubscribe, SipMessage ResponseOrNotify)
		{
			m_DomainType = InviteOrSubscribe.DomainType;
			m_Core = core;
			m_InitialProtocol = InviteOrSubscribe.SipHeaders.Via[0].Protocol;
			m_AckIsSent = false;

			// Received case: the route set keeps the request's Record-Route order, the local tag
			// comes from the response's To header and the remote tag from the request's From
			// header.
			if (InviteOrSubscribe.IsReceived)
			{
				m_RouteSet = InviteOrSubscribe.SipHeaders.RecordRoute;
				m_Secure = InviteOrSubscribe.RequestLine.URI.Secure;
				m_RemoteTarget = InviteOrSubscribe.SipHeaders.Contact[0].Uri;
				m_RemoteSeq = InviteOrSubscribe.SipHeaders.CSeq.Sequence;
				m_LocalSeq = -1;
				m_CallID = InviteOrSubscribe.SipHeaders.CallID.ToString();
                m_LocalTag = ResponseOrNotify.SipHeaders.To.Parameters.Tag;
                m_RemoteTag = ResponseOrNotify.SipHeaders.From.Parameters.Tag;
				m_LocalUri = ResponseOrNotify.SipHeaders.To.Uri;
				m_RemoteUri = InviteOrSubscribe.SipHeaders.From.Uri;

				m_ChannelKey = InviteOrSubscribe.ClientChannel.ChannelSettingsKey;
				m_Host = InviteOrSubscribe.Host;
				m_CallIdOwned = false;
			}
			else
			{
				m_Secure = InviteOrSubscribe.RequestLine.URI.Secure;
				if (ResponseOrNotify.SipHeaders.RecordRoute != null && ResponseOrNotify.SipHeaders.RecordRoute.Count > 0)
				{
					m_RouteSet = ResponseOrNotify.SipHeaders.RecordRoute;
					// For the sending side RFC 3261 takes the route set from the response's
					// Record-Route in reverse order.
					m_RouteSet.Reverse();
				}
				else
				{
					m_RouteSet = null;
				}

				// With no Contact in the response, the original Request-URI is used as the remote
				// target.
				if (ResponseOrNotify.SipHeaders.Contact.Count > 0)
					m_RemoteTarget = ResponseOrNotify.SipHeaders.Contact[0].Uri;
				else
				{
					m_RemoteTarget = InviteOrSubscribe.RequestLine.URI;
				}

				m_RemoteSeq = -1;
				m_LocalSeq = InviteOrSubscribe.SipHeaders.CSeq.Sequence;
				m_CallID = InviteOrSubscribe.SipHeaders.CallID.ToString();
				m_LocalTag = InviteOrSubscribe.SipHeaders.From.Parameters.Tag;
				m_RemoteTag = ResponseOrNotify.SipHeaders.To.Parameters.Tag;
				m_LocalUri = InviteOrSubscribe.SipHeaders.From.Uri;
				m_RemoteUri = ResponseOrNotify.SipHeaders.To.Uri;

				m_ChannelKey = ResponseOrNotify.ClientChannel.ChannelSettingsKey;
				// m_Host keeps its empty default when the sent request carried no Contact.
				if (InviteOrSubscribe.SipHeaders.Contact.Count > 0) 
					m_Host = InviteOrSubscribe.SipHeaders.Contact[0].Uri.Host;
				m_CallIdOwned = true;
			}

			// Calculate if the dialog is early
			m_Early = (ResponseOrNotify.StatusCode / 100 == 1) && (ResponseOrNotify.StatusCode != 100);

					
		}

		/// <summary>
		/// Assigns the source dialog's field values one by one; m_AckIsSent restarts as false, and
		/// m_LastRealActivity is not copied, so it takes this object's creation time.
		/// </summary>
		protected SipBaseDialog(SipBaseDialog dialog)
		{
			m_DomainType		= dialog.m_DomainType;
			m_InitialProtocol	= dialog.m_InitialProtocol;
			m_Core				= dialog.m_Core;
			m_CallID			= dialog.m_CallID;
			m_RemoteTag			= dialog.m_RemoteTag;
			m_LocalTag			= dialog.m_LocalTag;
			m_Secure			= dialog.m_Secure;
			m_RemoteUri			= dialog.m_RemoteUri;
			m_LocalUri			= dialog.m_LocalUri;
			m_LocalSeq			= dialog.m_LocalSeq;
			m_RemoteSeq			= dialog.m_RemoteSeq;
			m_RemoteTarget		= dialog.m_RemoteTarget;
			m_RouteSet			= dialog.m_RouteSet;
			m_Host				= dialog.m_Host;
			m_ChannelKey		= dialog.m_ChannelKey;
			m_Early				= dialog.m_Early;
			m_CallIdOwned		= dialog.m_CallIdOwned;
			m_AckIsSent			= false;
		}

		#region ISipDialog Members

		public string DomainType
		{
			get
			{
				return m_DomainType; 
			}
		}

		/// <summary>
		/// Besides the public setter, the class sets this only in the constructors.
		/// </summary>
		public int RemoteSeq
		{
			get
			{
				return m_RemoteSeq;
			}
			set
			{
				m_RemoteSeq = value;
			}
		}

		public bool IsEarly
		{
			get
			{
				return m_Early;
			}
		}

		/// <summary>
		/// The three parts are joined without a separator, remote tag before local tag: Call-ID
		/// "a", remote tag "b", local tag "c" give "abc".
		/// </summary>
		public string Key
		{
			get
			{
				return m_CallID + m_RemoteTag + m_LocalTag;
			}
		}

		public bool AckSent
		{
			get
			{
				return m_AckIsSent;
			}
		}

		public DateTime LastRealActivity
		{
			get
			{ 
				return m_LastRealActivity;
			}
			set
			{
				m_LastRealActivity = value;
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns null after logging when the channel settings cannot be found, and every caller
		/// checks for that. The CSeq is set only after the settings check: the first request draws
		/// from Random.Next(1, Int32.MaxValue), so 1 to Int32.MaxValue - 1, and later requests add
		/// one each.
		/// </summary>
		protected ZalriRex.ApplicationServer.SipRequest Initiate(SipRequest.Method method, ZalriRex.ApplicationServer.SessionDescription sdp, IConversationProperties properties)
		{
			ChannelSettings settings = m_Core.Settings.GetChannel(m_ChannelKey);
			
			if (settings == null)
			{
				SipDialog.Monitoring.Log("Could not retrieve channel settings and url settings while initiating request", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.ERROR);
				return null;
			}

			if (m_LocalSeq < 0)
			{
				Random r = new Random();
				m_LocalSeq = r.Next(1, Int32.MaxValue);
			}
			else
				m_LocalSeq++;

			SipRequest sip = new SipRequest(m_Core.Settings);

			// If the first route has the lr parameter (loose routing), the Request-URI is the
			// remote target and every route becomes a Route header. Otherwise (strict routing) the
			// first route's URI becomes the Request-URI, the remaining routes follow, and the
			// remote target is appended as the last Route.
			if (m_RouteSet == null || m_RouteSet.Count == 0)
			{
				sip.RequestLine = new SipRequest.RequestLineInfo(method, m_RemoteTarget);
			}
			else
			{
				if (m_RouteSet[0].Uri.Parameters != null && m_RouteSet[0].Uri.Parameters.Lr)
				{
					sip.RequestLine = new SipRequest.RequestLineInfo(method, m_RemoteTarget);
					for (int i = 0; i < m_RouteSet.Count; i++)
						sip.SipHeaders.Route.Add(m_RouteSet[i]);
				}
				else
				{
					sip.RequestLine = new SipRequest.RequestLineInfo(method, m_RouteSet[0].Uri);
					for (int i = 1; i < m_RouteSet.Count; i++)
						sip.SipHeaders.Route.Add(m_RouteSet[i]);

					sip.SipHeaders.Route.Add(m_RemoteTarget);
				}
			}

			sip.SipHeaders.CallID.Value = m_CallID;
			sip.SipHeaders.To = new ToHeader(m_RemoteUri);
			// Tags are set only when known, so an unset tag leaves that header without a tag
			// parameter.
			if (m_RemoteTag != null)
				sip.SipHeaders.To.Parameters.Tag = m_RemoteTag;
			sip.SipHeaders.From = new FromHeader(m_LocalUri);
			if (m_LocalTag != null)
				sip.SipHeaders.From.Parameters.Tag = m_LocalTag;
			sip.SipHeaders.CSeq = new CSeqHeader(m_LocalSeq, method);
			sip.SipHeaders.MaxForwards.Value = "70";
			// The Contact host is FredOutgoingHostName and the port is the channel's private port
			// when IgnorePublic is set, its public port otherwise.
			if (m_Core.Settings.IgnorePublic)
				sip.SipHeaders.Contact.Add(new ContactHeader(new SipURI(false, settings.Key, null, m_Core.Settings.FredOutgoingHostName, settings.PrivatePort)));
			else
				sip.SipHeaders.Contact.Add(new ContactHeader(new SipURI(false, settings.Key, null, m_Core.Settings.FredOutgoingHostName, settings.PublicPort)));
			sip.SipHeaders.Via.Insert(0, new ViaHeader());
			sip.SipHeaders.Via[0].Protocol = m_InitialProtocol;
			
			// The branch begins with RFC 3261's "z9hG4bK" magic cookie, then a fresh hyphen-free
			// GUID and the host name, so each request gets a new branch.
			sip.SipHeaders.Via[0].Parameters.Branch = "z9hG4bK" + Guid.NewGuid().ToString("N") + "-" + m_Core.Settings.FredOutgoingHostName;

			if (sdp != null)
				sip.Body = sdp.ToBytes();

			// When "x-cr-iex" equals "http" only the listed property names are passed to
			// AddPropertiesHeader; in every other case all properties are passed.
			if (properties != null && properties.Count > 0) 
			{
				if (properties.Contains("x-cr-iex") && properties["x-cr-iex"] == "http")
					sip.AddPropertiesHeader(properties, "x-cr-rec", "x-cr-prompt", "x-cr-ivrdir", "x-cr-ani", "x-cr-dnis", "x-cr-ivr", "x-cr-ivrcfg", "x-cr-uui", "x-cr-mongroup", "x-cr-mon", "x-cr-hmt", "x-cr-ewt", "x-cr-rew", "x-cr-pos", "x-cr-rpo", "x-cr-lqp", "x-cr-lqs", "x-cr-prov", "x-cr-id", "x-cr-var");
				else
					sip.AddPropertiesHeader(properties);
			}
						
			// Links the request back to this dialog and to the channel it must be sent on.
			sip.Dialog = this;

			sip.SendParams = new SipRequest.SendingParam(m_ChannelKey);

			return sip;

		}

		/// <summary>
		/// Sends nothing, silently, when Initiate returns null; the body is a DtmfRelay built with
		/// the configured DTMF length.
		/// </summary>
		public void SendDtmf(string dtmf)
		{
			SipRequest sip = this.Initiate(SipRequest.Method.INFO, null, null);

			if (sip != null)
			{
				DtmfRelay dr = new DtmfRelay(dtmf, m_Core.Settings.DtmfsLength);
				sip.Body = dr.ToBytes();
				sip.SipHeaders.ContentType.IsDtmf = true;
				m_Core.Process(sip);
			}
		}

		/// <summary>
		/// The string is encoded with Encoding.Default and marked as custom info in Content-Type.
		/// </summary>
		public void SendCustomInfo(string data, IConversationProperties properties) 
		{
			SipRequest sip = this.Initiate(SipRequest.Method.INFO, null, properties);

			if (sip != null) 
			{
				sip.Body = Encoding.Default.GetBytes(data);
				sip.SipHeaders.ContentType.IsCustomInfo = true;
				m_Core.Process(sip);
			}
		}

		/// <summary>
		/// Sends the text as a plain-text MESSAGE body; nothing is sent if Initiate fails.
		/// </summary>
		public void SendMessage(string message)
		{
			SipRequest sip = this.Initiate(SipRequest.Method.MESSAGE, null, null);
			if (sip != null)
			{
				sip.Body = Encoding.Default.GetBytes(message);
				sip.SipHeaders.ContentType.IsPlainText = true;
				m_Core.Process(sip);
			}

		}

		/// <summary>
		/// Consumes a CSeq number like any other Initiate call.
		/// </summary>
		public void SendBye()
		{
			SipRequest sip = this.Initiate(SipRequest.Method.BYE, null, null);

			if (sip != null)
				m_Core.Process(sip);

		}

		/// <summary>
		/// Clears m_AckIsSent before building the new INVITE, so AckSent stays false until SendAck
		/// runs for it; Allow-Events is added only when UACore.SupportedEventPackages is non-empty.
		/// </summary>
		public void SendInvite(ZalriRex.ApplicationServer.SessionDescription sdp, IConversationProperties properties)
		{
			this.LastRealActivity = System.DateTime.Now;

			m_AckIsSent = false;

			SipRequest sip = this.Initiate(SipRequest.Method.INVITE, sdp, properties);

			if (sip != null && !string.IsNullOrEmpty(UACore.SupportedEventPackages))
					sip.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
			
			if (sip != null)
				m_Core.Process(sip);
		}

		/// <summary>
		/// Repeats Initiate's routing and header steps but does not touch m_LocalSeq, using the
		/// caller's sequence instead, and adds no property headers. It sends through
		/// m_Core.Transport.Process rather than m_Core.Process, then sets m_AckIsSent. Returns the
		/// built request, or null after logging if the channel settings are missing.
		/// </summary>
		public SipRequest SendAck(int sequence, ZalriRex.ApplicationServer.SessionDescription sdp)
		{
			this.LastRealActivity = System.DateTime.Now;

			ChannelSettings settings = m_Core.Settings.GetChannel(m_ChannelKey);

			if (settings == null)
			{
				SipDialog.Monitoring.Log("Could not retrieve channel settings and url settings while sending ack with sdp", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.ERROR);
				return null;
			}

			SipRequest sip = new SipRequest(m_Core.Settings);
			
			if (m_RouteSet == null || m_RouteSet.Count == 0)
			{
				sip.RequestLine = new SipRequest.RequestLineInfo(SipRequest.Method.ACK, m_RemoteTarget);
			}
			else
			{
				if (m_RouteSet[0].Uri.Parameters != null && m_RouteSet[0].Uri.Parameters.Lr)
				{
					sip.RequestLine = new SipRequest.RequestLineInfo(SipRequest.Method.ACK, m_RemoteTarget);
					for (int i = 0; i < m_RouteSet.Count; i++)
						sip.SipHeaders.Route.Add(m_RouteSet[i]);
			
				}
				else
				{
					sip.RequestLine = new SipRequest.RequestLineInfo(SipRequest.Method.ACK, m_RouteSet[0].Uri);
					for (int i = 1; i < m_RouteSet.Count; i++)
						sip.SipHeaders.Route.Add(m_RouteSet[i]);
			
					sip.SipHeaders.Route.Add(m_RemoteTarget);
				}
			}

			sip.SipHeaders.CallID.Value = m_CallID;
			sip.SipHeaders.To = new ToHeader(m_RemoteUri);
			if (m_RemoteTag != null)
				sip.SipHeaders.To.Parameters.Tag = m_RemoteTag;
			sip.SipHeaders.From = new FromHeader(m_LocalUri);
			if (m_LocalTag != null)
				sip.SipHeaders.From.Parameters.Tag = m_LocalTag;			
			sip.SipHeaders.CSeq = new CSeqHeader(sequence, SipRequest.Method.ACK);
			sip.SipHeaders.MaxForwards.Value = "70";
			if (m_Core.Settings.IgnorePublic)			
				sip.SipHeaders.Contact.Add(new ContactHeader(new SipURI(false, settings.Key, null, m_Core.Settings.FredOutgoingHostName, settings.PrivatePort)));
			else
				sip.SipHeaders.Contact.Add(new ContactHeader(new SipURI(false, settings.Key, null, m_Core.Settings.FredOutgoingHostName, settings.PublicPort)));
			sip.SipHeaders.Via.Insert(0, new ViaHeader());
			sip.SipHeaders.Via[0].Protocol = m_InitialProtocol;
			sip.SipHeaders.Via[0].Parameters.Branch = "z9hG4bK" + Guid.NewGuid().ToString("N") + "-" + m_Core.Settings.FredOutgoingHostName;

			if (sdp != null)
				sip.Body = sdp.ToBytes();

			sip.Dialog = this;
			sip.SendParams = new SipRequest.SendingParam(m_ChannelKey);
			
			m_Core.Transport.Process(sip);

			m_AckIsSent = true;

			return sip;

		}

		/// <summary>
		/// Same as the two-argument overload with no SDP body.
		/// </summary>
		public SipRequest SendAck(int sequence)
		{
			return SendAck(sequence, null);
		}

		/// <summary>
		/// Updates the activity time before the settings check, so it changes even when Initiate
		/// returns null and nothing is sent.
		/// </summary>
		public void SendRefer(string destination)
		{
			this.LastRealActivity = System.DateTime.Now;

			SipRequest sip = this.Initiate(SipRequest.Method.REFER, null, null);

			if (sip == null)
				return;

			// The destination string is given to ReferToHeader unchanged.
			sip.SipHeaders.ReferTo = new ReferToHeader(destination);

			if (!string.IsNullOrEmpty(UACore.SupportedEventPackages))
					sip.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
			
			m_Core.Process(sip);
		}

		#endregion
	}
}
