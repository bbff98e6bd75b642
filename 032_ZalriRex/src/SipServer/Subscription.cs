/*
 * Holds one SIP event subscription on a dialog, built from a SUBSCRIBE or REFER request, and
 * tracks its state, end reason and expiry time. Each constructor fixes the key (the request's
 * "subscriptionId" property or a new GUID), URI, event class, a private copy of the body and the
 * validity, then obtains an event package handler for this subscription. The role is Subscriber
 * when the request was received and Publisher when it was sent. CheckValidity compares the clock
 * with the expiry by role, PrepareRequest fills an outgoing NOTIFY, and ProcessNotification
 * applies an incoming one. Terminations are reported through the dialog's SubscriptionExpired.
 */
using System;
using ZalriRex.ApplicationServer;

namespace ZalriRex.SipServer
{
	public class Subscription : IComparable<Subscription>, ICtiSubscription
	{
		/// <summary>
		/// Chosen by BaseEventPackageHandler.GetHandler from this subscription and the request;
		/// PrepareRequest and ProcessNotification delegate body handling to it.
		/// </summary>
		BaseEventPackageHandler m_EventPackageHandler;
		
		DateTime m_ExpireAt;		
		string m_Key;
		string m_SubscribeUri;
		string m_EventClass;
		SubscriptionState m_State = SubscriptionState.active;
		EndReason m_EndReason = EndReason.unknown;
		/// <summary>
		/// Private copy, so later changes to the caller's array do not reach the stored body.
		/// </summary>
		byte[] m_Body;
		int m_Validity;
		SipSubscribeDialog m_Dialog;
		SubscriptionRole m_Role;
		/// <summary>
		/// CSeq of the creating request, sent as the id parameter of the Event header in
		/// PrepareRequest.
		/// </summary>
		int m_CSeq;
		
		public enum SubscriptionState
		{
			active = 0,			
			pending = 1,
			terminated = 2
		};
		public enum EndReason
		{ 
			unknown, 
			deactivated, 
			probation, 
			rejected, 
			timeout, 
			giveup,
			noresource,
		}
		
		public Subscription(SipSubscribeDialog dialog, SipRequest SubscribeRequest, SipRequest NotifyRequest)
				:this(
						SubscribeRequest.Properties.Contains("subscriptionId") ? SubscribeRequest.Properties["subscriptionId"] : Guid.NewGuid().ToString("N"),
						dialog,
						SubscribeRequest.RequestLine.URI.CanonicalForm,
						SubscribeRequest.SipHeaders.Event.CanonicalForm,
						SubscribeRequest.Body, 0,
						SubscribeRequest.IsReceived ? SubscriptionRole.Subscriber : SubscriptionRole.Publisher,					
						SubscribeRequest
				)
		{
			// The SUBSCRIBE-based constructor chain passes validity 0, so the expiry starts at
			// creation time and is extended only by the expires value of an active
			// Subscription-State in the NOTIFY; a missing or non-numeric value keeps it, as
			// ProcessNotification does.
			if (NotifyRequest != null && NotifyRequest.SipHeaders.SubscriptionState != null)
			{
				if (NotifyRequest.SipHeaders.SubscriptionState.Value.Equals(SubscriptionState.active.ToString(), StringComparison.OrdinalIgnoreCase))
				{	//extend 
					string exp = NotifyRequest.SipHeaders.SubscriptionState.Params.Expires;
					int sec;
					if (Int32.TryParse(exp, out sec))
						m_ExpireAt = m_ExpireAt.AddSeconds(sec);
				}	
			}
		}						

		/// <summary>
		/// SUBSCRIBE takes its validity from the response's Expires header, and REFER uses event
		/// class "refer" with 60 seconds. Any other method leaves URI and event class null and
		/// validity 0, so it expires at construction time.
		/// </summary>
		public Subscription(SipSubscribeDialog dialog, SipRequest SubscribeRequest, SipResponse SubscribeResponse)
		{
			m_CSeq = SubscribeRequest.SipHeaders.CSeq.Sequence;
			m_Role = SubscribeRequest.IsReceived ? SubscriptionRole.Subscriber : SubscriptionRole.Publisher;
			
			m_Dialog = dialog;
			if (SubscribeRequest.RequestLine.Method == SipRequest.Method.SUBSCRIBE)
			{				
				m_SubscribeUri = SubscribeRequest.RequestLine.URI.CanonicalForm;
				m_EventClass = SubscribeRequest.SipHeaders.Event.CanonicalForm;
				m_Validity = SubscribeResponse.SipHeaders.Expires;
			}
			else if (SubscribeRequest.RequestLine.Method == SipRequest.Method.REFER)
			{				
				m_SubscribeUri = SubscribeRequest.RequestLine.URI.CanonicalForm;
				m_EventClass = "refer";
				m_Validity = 60;				
			}
																	
			if (SubscribeRequest.Body == null)
			{
				m_Body = null;
			}
			else
			{
				m_Body = new byte[SubscribeRequest.Body.Length];
				SubscribeRequest.Body.CopyTo(m_Body, 0);
			}
			// E.g. a response Expires of 3600 sets expiry one hour after construction.
			m_ExpireAt = DateTime.Now.AddSeconds(m_Validity);
			m_Key = SubscribeRequest.Properties.Contains("subscriptionId") ? SubscribeRequest.Properties["subscriptionId"] : Guid.NewGuid().ToString("N");
			
			m_EventPackageHandler = BaseEventPackageHandler.GetHandler(this, SubscribeRequest);
		}		
		public Subscription(string subscriptionId, SipSubscribeDialog dialog, 
				string subscribeUri, string eventClass, byte[] body,
				int validity, SubscriptionRole role, SipRequest subscribeRequest)
		{
			m_CSeq = subscribeRequest.SipHeaders.CSeq.Sequence;
			m_Role = role;
			
			m_Dialog = dialog;
			m_SubscribeUri = subscribeUri;
			m_EventClass = eventClass;
			if (body == null)
			{
				m_Body = null;
			}
			else
			{
				m_Body = new byte[body.Length];
				body.CopyTo(m_Body, 0);
			}
			m_Validity = validity;
			m_ExpireAt = DateTime.Now.AddSeconds(validity);
			m_Key = subscriptionId;
			
			m_EventPackageHandler = BaseEventPackageHandler.GetHandler(this, subscribeRequest);
		}

		

		public string Key
		{
			get
			{
				return m_Key;
			}
		}
		public int Validity
		{
			get
			{
				return m_Validity;
			}
		}
		public DateTime ExpireAt
		{
			get
			{
				return m_ExpireAt;
			}
		}
		public SubscriptionState State
		{
			get
			{
				return m_State;
			}
		}
		public string SubscribeUri
		{
			get
			{
				return m_SubscribeUri;
			}
		}
		public string EventClass
		{
			get
			{
				return m_EventClass;
			}
		}

		public SipSubscribeDialog Dialog
		{
			get
			{
				return m_Dialog;
			}
		}
		
		
		/// <summary>
		/// The method defaults to SUBSCRIBE only when the URI carries none. GetBestChannel gets
		/// true when the transport parameter is absent or "udp". The "subscriptionId" property
		/// added here is what the constructors later read as the key.
		/// </summary>
		static public SipRequest GetSubscriptionInitiatorRequest(string subscriptionId, SipURI uri, ZalriRex.ApplicationServer.Configuration.SipServerSettings settings, string eventType, int validity, UACore core)
		{
			if (String.IsNullOrEmpty(uri.Parameters.Method))
			{
				uri.Parameters.Method = SipRequest.Method.SUBSCRIBE.ToString();
			}
			
			SipRequest request = SipRequest.FromUri(uri, settings, core.GetBestChannel(uri, uri.Parameters.Transport == null || uri.Parameters.Transport.Equals("udp", StringComparison.OrdinalIgnoreCase)), core.DefaultOriginator);
			
			request.SipHeaders.Event = new EventHeader(eventType);
			request.SipHeaders.Expires = validity;
			request.Properties.Add("subscriptionId", subscriptionId);
			request.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
			return request;
		}
		/// <summary>
		/// Restarts the expiry from now rather than from the old expiry, e.g. Expires 600 gives now
		/// plus 600 s.
		/// </summary>
		public void Refresh(SipResponse SubscribeResponse)
		{
			int Validity = SubscribeResponse.SipHeaders.Expires;
			m_ExpireAt = DateTime.Now.AddSeconds(Validity);
			m_Validity = Validity;
		}
		/// <summary>
		/// Returns false only when this call terminated the subscription.
		/// </summary>
		public bool CheckValidity()
		{
			DateTime Now = DateTime.Now;
			if (m_Role == SubscriptionRole.Subscriber)
			{
				// Subscriber side allows 10 s of grace, e.g. with expiry T it terminates at the
				// first check after T+10 s.
				if (Now > m_ExpireAt.AddSeconds(10))
				{
					m_State = SubscriptionState.terminated;
					m_EndReason = EndReason.timeout;
					m_Dialog.SubscriptionExpired(this);
					return false;
				}
				else
					return true;
			}
			else
			{
				// Publisher side asks the dialog to refresh from 20 s before expiry onward and
				// keeps reporting valid.
				if (Now > m_ExpireAt.AddSeconds(-20))
				{
					m_Dialog.RefreshSubscription(this);
					return true;
				}
				else if (Now > m_ExpireAt)
				{
					m_State = SubscriptionState.terminated;
					m_EndReason = EndReason.timeout;
					m_Dialog.SubscriptionExpired(this);
					return false;
				}
				else
					return true;
			}
		}

		/// <summary>
		/// Fills the Subscription-State and Event headers of an outgoing request from the current
		/// state, then lets the handler add the notification content.
		/// </summary>
		public void PrepareRequest(SipRequest request)
		{
			request.SipHeaders.SubscriptionState.Value = State.ToString();
			switch (State)
			{
				case SubscriptionState.terminated:
					request.SipHeaders.SubscriptionState.Params.Reason = m_EndReason.ToString();
					break;
				case SubscriptionState.pending:
					break;
				case SubscriptionState.active:
					// The cast truncates, e.g. 90.7 s remaining gives "90"; the floor of 1 keeps
					// an active subscription from advertising 0 or a negative value.
					int expires = (int)ExpireAt.Subtract(DateTime.Now).TotalSeconds;
					if (expires < 1) expires = 1;
					request.SipHeaders.SubscriptionState.Params.Expires = expires.ToString();
					break;
			}
			
			// E.g. event class "refer" with CSeq 7 gives "refer;id=7".
			request.SipHeaders.Event = new EventHeader(String.Format("{0};id={1}", m_EventClass, m_CSeq));
			
			m_EventPackageHandler.PrepareNotification(request);
		}


		/// <summary>
		/// The handler sees the NOTIFY first and the dialog is told next, before any state change
		/// below. expires stays -1 when the parameter is missing or not an integer, so an active
		/// state then keeps the current expiry.
		/// </summary>
		public void ProcessNotification(SipRequest notifyRequest)
		{
			m_EventPackageHandler.ProcessNotification(notifyRequest);
			
			m_Dialog.NotificationReceived(this);
			
			string state = string.Empty;
			int expires = -1;	
			
			SubscriptionStateHeader subscriptionState = notifyRequest.SipHeaders.SubscriptionState;
			
			if(subscriptionState != null)
			{
				state = subscriptionState.Value;
				
				if(subscriptionState.Params != null && !String.IsNullOrEmpty(subscriptionState.Params.Expires))
				{
					try
					{
						expires = Int32.Parse(subscriptionState.Params.Expires);
					}
					catch
					{
						// keep -1
					}
				}
			}
			
			try
			{
				// An empty or unknown state value throws here and is ignored, keeping the previous
				// m_State, which the switch below then acts on.
				m_State = (SubscriptionState)Enum.Parse(typeof(SubscriptionState), state, true);
			}
			catch
			{
			}
			switch (m_State)
			{
				case SubscriptionState.active:
					if(expires >= 0)
						m_ExpireAt = DateTime.Now.AddSeconds(expires);
					break;
				case SubscriptionState.pending:
					break;
				case SubscriptionState.terminated:
					// The reason parameter is optional; a missing or unknown reason gives unknown.
					Enum.TryParse(notifyRequest.SipHeaders.SubscriptionState.Params.Reason, true, out m_EndReason);
					m_Dialog.SubscriptionExpired(this);
					break;
			}
		}

		/// <summary>
		/// Orders by expiry time, earliest first; a null argument gives -1, so this instance sorts
		/// before it.
		/// </summary>
		public int CompareTo(Subscription other)
		{
			if (other == null) return -1;
			else
				return ExpireAt.CompareTo(other.m_ExpireAt);
		}
		
		/// <summary>
		/// Local termination always records reason unknown and reports it to the dialog like a
		/// timeout.
		/// </summary>
		public void Terminate()
		{
			m_State = SubscriptionState.terminated;
			m_EndReason = EndReason.unknown;			
			m_Dialog.SubscriptionExpired(this);
		}
		
		public void Notify()
		{
			m_Dialog.NotifyState(this);
		}

		public SubscriptionRole Role
		{
			get
			{
				return m_Role;
			}
		}
		
		public ICtiSubscriptionEventPackageHandler EventPackageHandler
		{
			get
			{
				return m_EventPackageHandler;
			}
		}
	}
}
