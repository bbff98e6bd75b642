#region Using directives

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;

using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Remoting;
using ZalriRex.Tools.Collections;
#endregion

namespace ZalriRex.SipServer
{
	/// <summary>
	/// Call Object
	/// </summary>
	public class SipCall
	{
		/// <summary>
		/// Read once in the static constructor and shared by every instance; every log call in this
		/// class goes through it.
		/// </summary>
		private static IMonitoring Monitoring = null;
		/// <summary>
		/// Stamped by the State setter each time the state becomes Active, and stays
		/// DateTime.MinValue until then.
		/// </summary>
		private DateTime			m_LastConnected		= DateTime.MinValue;
		private string				m_HeldByAssociationId = null;

		/// <summary>
		/// Both request fields start as the constructor's INVITE. Ring, Redirect, BlackHole, Clear
		/// and SendCancel work from m_LastInvite, which SubstituteLastInvite can replace on its
		/// own.
		/// </summary>
		private SipRequest			m_InitialRequest = null;
		private SipRequest			m_LastInvite	= null;
		private PartyDirection		m_Direction		= PartyDirection.Unknown;
		/// <summary>
		/// Set on the held leg by SendOnly and Hold on the holding leg, cleared by SendRcv and
		/// Retrieve, and compared by reference in IsHeldBy.
		/// </summary>
		private SipCall				m_HeldBy		= null;
		private SipConversation		m_Conversation = null;
		/// <summary>
		/// Null until DialogCreated stores the first dialog, and reset to null by DialogDestroyed;
		/// many methods do nothing or take another branch while it is null.
		/// </summary>
		private SipDialog			m_Dialog		= null;
		/// <summary>
		/// One-shot permission used by Clear: it is set after a CANCEL goes out for an outbound leg
		/// that already got a response, and the next Clear on the dying leg uses it once to send
		/// BYE or abort the transaction.
		/// </summary>
		private bool				m_AllowSendBye	= false;

		/// <summary>
		/// Taken from the INVITE's Call-ID header and used as the key when the leg registers with
		/// its device.
		/// </summary>
		private string				m_ID			= null;
		private string				m_MonitorId     = null;
		private UACore				m_Core			= null;
		
		private SipURI				m_DNIS			= null;
		private SipURI				m_ANI			= null;
		private Device				m_Device		= null;

		private PartyRole			m_Type			= PartyRole.None;
		private PartyState			m_State			= PartyState.Unknown;
		private PartyState			m_OldState		= PartyState.Unknown;
		
		/// <summary>
		/// m_Dying marks a leg whose teardown has begun. m_Clearing is raised under lock at the
		/// start of Clear and lowered at the end of each branch; while either is set, both
		/// Substitute methods refuse.
		/// </summary>
		private bool				m_Dying			= false;
		private bool				m_Clearing		= false;
		private bool				m_Hidden		= false;

		/// <summary>
		/// A value of -1 means no completion is pending. When it is 0 or more, FinishConnectTo and
		/// Clear send an ACK with this sequence that carries the local SDP, register that ACK with
		/// the core under m_NeedCompletionHash, and reset the value to -1.
		/// </summary>
		private int					m_NeedCompletionSequence = -1;
		private string				m_NeedCompletionHash  = string.Empty;
		/// <summary>
		/// When true, FinishConnectTo sends a re-INVITE on this dialog instead of a final answer or
		/// ACK. Setting NeedCompletionSequence resets it to false.
		/// </summary>
		private bool				m_NeedReinvite = false;
		
		/// <summary>
		/// m_RemoteSdp comes from an inbound INVITE body or from callers. m_LocalSdp is built
		/// lazily by CreateOrUpdateLocalSdp and then reused and changed in place.
		/// </summary>
		private SessionDescription	m_RemoteSdp		= null;
		private SessionDescription	m_LocalSdp		= null;

		/// <summary>
		/// The peer leg whose media this leg is bridged to; FinishConnectTo sets it on both legs.
		/// </summary>
		private SipCall				m_ConnectedTo		= null;
		private string				m_Address			= string.Empty;
		/// <summary>
		/// True while this leg itself has offered sendonly (SendOnly, or Hold without a pending
		/// transaction). It stops EvtHeld from reporting Held and lets SendRcv re-INVITE back to
		/// sendrecv; most other operations reset it.
		/// </summary>
		private bool				m_SendOnlyUsed		= false;
		private SipCall				m_WaitingConnectTo	= null;
		/// <summary>
		/// Legs that may become this leg's peer. Every access goes through UACore.Lock on the list
		/// itself, and the list is pruned when a connection completes.
		/// </summary>
		private List<SipCall>		m_PotentialDestinations = new List<SipCall>();

		private int					m_ClearInfo = 0;
		
		/// <summary>
		/// Set on the other leg by DevConnectTo; this class only stores and exposes it.
		/// </summary>
		private bool				m_ForceSendRcv = false;

		/// <summary>
		/// Progress data kept by the IsSessionProgress setter; the two ProgressStep fields
		/// accumulate flags and keep the previous value.
		/// </summary>
		private bool				m_IsSessionProgress = false;
		private DateTime			m_LastProgress = DateTime.MinValue;
		private DateTime			m_FirstProgress = DateTime.MinValue;

		private ProgressStep		m_SessionProgress = ProgressStep.None;
		private ProgressStep		m_OldSessionProgress = ProgressStep.None;

		/// <summary>
		/// If reading the AppDomain data throws, the exception is swallowed and Monitoring keeps
		/// its null initial value.
		/// </summary>
		static SipCall()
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
		/// Makes call from
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="type"></param>
		/// <param name="core"></param>
		/// <param name="address"></param>
		public SipCall(SipURI uri, PartyRole role, UACore core, string address)
			: this(uri, role, core, false, address)
		{
		}

		/// <summary>
		/// Makes call from
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="type"></param>
		/// <param name="core"></param>
		/// <param name="address"></param>
		public SipCall(SipURI uri, PartyRole role, UACore core, bool hidden, string address)
			: this(uri, role, core, null, hidden, address)
		{
		}
		
		/// <summary>
		/// Makes call from
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="role"></param>
		/// <param name="core"></param>
		/// <param name="controller"></param>
		/// <param name="hidden"></param>
		/// <param name="address"></param>
		public SipCall(SipURI uri, PartyRole role, UACore core, ICtiController controller, bool hidden, string address)
			: this(SipRequest.FromUri(uri, core.Settings, core.GetBestChannel(uri, uri.Parameters.Transport == null || uri.Parameters.Transport.Equals("udp", StringComparison.OrdinalIgnoreCase)), core.DefaultOriginator), core, null, role, controller, hidden, address, null, null, false, false, false, false)
		{
		}

		/// <summary>
		/// Makes call from
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="role"></param>
		/// <param name="core"></param>
		/// <param name="controller"></param>
		/// <param name="address"></param>
		public SipCall(SipURI uri, PartyRole role, UACore core, ICtiController controller, string address)
			: this(SipRequest.FromUri(uri, core.Settings, core.GetBestChannel(uri, uri.Parameters.Transport == null || uri.Parameters.Transport.Equals("udp", StringComparison.OrdinalIgnoreCase)), core.DefaultOriginator), core, null, role, controller, false, address, null, null, false, false, false, false)
		{
		}

		/// <summary>
		/// Makes call from
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="type"></param>
		/// <param name="core"></param>
		/// <param name="controller"></param>
		/// <param name="address"></param>
		public SipCall(SipURI uri, PartyRole role, UACore core, ICtiController controller, string address, NameValueCollection properties)
			: this(SipRequest.FromUri(uri, core.Settings, core.GetBestChannel(uri, uri.Parameters.Transport == null || uri.Parameters.Transport.Equals("udp", StringComparison.OrdinalIgnoreCase)), core.DefaultOriginator), core, null, role, controller, false, address, properties, null, false, false, false, false)
		{

		}

		/// <summary>
		/// Makes call from
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="type"></param>
		/// <param name="core"></param>
		/// <param name="controller"></param>
		/// <param name="address"></param>
		public SipCall(SipURI uri, PartyRole role, UACore core, ICtiController controller, string address, NameValueCollection properties, SortedList<ConversationExtraData, object> userData, bool externalLine, bool dialerRequest, bool autoanswer, bool dialerRequestFlagged)
			: this(SipRequest.FromUri(uri, core.Settings, core.GetBestChannel(uri, uri.Parameters.Transport == null || uri.Parameters.Transport.Equals("udp", StringComparison.OrdinalIgnoreCase)), core.DefaultOriginator), core, null, role, controller, false, address, properties, userData, externalLine, dialerRequest, autoanswer, dialerRequestFlagged)
		{
		}

		/// <summary>
		/// Makes call from
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="type"></param>
		/// <param name="core"></param>
		/// <param name="address"></param>
		public SipCall(SipRequest InviteRequest, UACore core, string address)
			: this(InviteRequest, core, null, false, address)
		{
		}

		/// <summary>
		/// Makes call from
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="type"></param>
		/// <param name="core"></param>
		/// <param name="address"></param>
		public SipCall(SipRequest InviteRequest, UACore core, bool hidden, string address)
			: this(InviteRequest, core, null, hidden, address)
		{
		}

		/// <summary>
		/// Makes call from
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="type"></param>
		/// <param name="core"></param>
		/// <param name="address"></param>
		public SipCall(SipRequest InviteRequest, UACore core, SipConversation conversation, string address)
			: this(InviteRequest, core, conversation, PartyRole.Customer, false, address, false, false, false)
		{
		}

		/// <summary>
		/// Makes call from
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="type"></param>
		/// <param name="core"></param>
		/// <param name="address"></param>
		public SipCall(SipRequest InviteRequest, UACore core, SipConversation conversation, bool hidden, string address)
			: this(InviteRequest, core, conversation, PartyRole.Customer, hidden, address, false, false, false)
		{
		}

		/// <summary>
		/// Makes call from
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="role"></param>
		/// <param name="core"></param>
		/// <param name="conversation"></param>
		/// <param name="hidden"></param>
		/// <param name="address"></param>
		public SipCall(SipRequest InviteRequest, UACore core, SipConversation conversation, PartyRole role, bool hidden, string address, bool externalLine, bool dialerRequest, bool autoanswer)
			: this(InviteRequest, core, conversation, role, null, hidden, address, null, null, externalLine, dialerRequest, autoanswer, false)
		{
		}

		/// <summary>
		/// Makes call from
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="role"></param>
		/// <param name="core"></param>
		/// <param name="conversation"></param>
		/// <param name="hidden"></param>
		/// <param name="address"></param>
		public SipCall(SipRequest InviteRequest, UACore core, SipConversation conversation, PartyRole role, ICtiController controller, bool hidden, string address, NameValueCollection properties, SortedList<ConversationExtraData, object> userData, bool externalLine, bool dialerRequest, bool autoAnswer, bool dialerRequestFlagged)
		{
			// Each construction phase adds its elapsed milliseconds to marks, and the final log
			// line prints them joined by commas, for example "0,3,1,0,2,5".
			Stopwatch				timer = new Stopwatch();
			List<long>				marks = new List<long>();
			
			timer.Start();

			// Marks the request as the initial INVITE before any other component sees it.
			InviteRequest.IsInitial = true;

			m_Address	= address;
			m_Hidden	= hidden;
			m_Type		= role;
			m_ID		= InviteRequest.SipHeaders.CallID.Value;

			// A missing or unreadable "x-cr-mon" header leaves MonitorId null; the exception is
			// swallowed.
			try
			{
				IHttpHeader header = InviteRequest.SipHeaders.Others["x-cr-mon"];

				if (header != null)
					m_MonitorId = header.Value;
			}
			catch
			{
			}

			m_Core			= core;
			m_InitialRequest = InviteRequest;
			m_LastInvite	= m_InitialRequest;

			// Direction comes from whether the request was received. State is set through its
			// property, so OldState records the Unknown initial value.
			if (InviteRequest.IsReceived)
			{
				m_Direction		= PartyDirection.Inbound;
				State			= PartyState.Trying;

				// A body that fails to parse is only logged; m_RemoteSdp stays null, and ConnectTo
				// and FinishConnectTo then take their no-SDP paths.
				if (InviteRequest.Body != null && InviteRequest.Body.Length > 0)
				{
					try
					{
						m_RemoteSdp = new SessionDescription(InviteRequest.Body);
					}
					catch (Exception x)
					{
						Monitoring.Log(x, "SipCall");
					}
				}
			}
			else
			{
				m_Direction		= PartyDirection.Outbound;
				State			= PartyState.Calling;
			}

			// DNIS is read from the To header and ANI from the From header of the initial request.
			m_DNIS = m_InitialRequest.SipHeaders.To.Uri;
			m_ANI = m_InitialRequest.SipHeaders.From.Uri;
			m_Dialog = null;

			timer.Stop();
			marks.Add(timer.ElapsedMilliseconds);
			timer.Restart();
			
			// Register SipCall on UACore
			m_Core.AddSipCall(this);

			// Runs after the core registration; the device is found or created from the INVITE,
			// and the later code reads its flags and capabilities.
			m_Device = m_Core.Devices.GetOrCreate(InviteRequest);

			timer.Stop();
			marks.Add(timer.ElapsedMilliseconds);
			timer.Restart();

			// AdminExternal on the device forces ExternalLine to true; otherwise the caller's
			// externalLine argument is used.
			if (m_Device.AdminExternal) m_Device.ExternalLine = true;
			else m_Device.ExternalLine = externalLine;
			m_Device.DialerRequest = dialerRequest;
			m_Device.DialerRequestFlagged = dialerRequestFlagged;
			
			Monitoring.Log(string.Format("Created {0} associated with {1} at {2}", m_ID, m_Device.ID, m_Device.Location), "SipCall");

			// Registers this leg with the device under its Call-ID; EvtDisconnected undoes it with
			// AddToCall(null, ID).
			m_Device.AddToCall(this, ID);
			
			timer.Stop();
			marks.Add(timer.ElapsedMilliseconds);
			timer.Restart();

			// With no conversation given, a non-empty "x-cr-id" header names a conversation to
			// continue. If the core finds it, a new conversation is created and a transfer event
			// is raised from the found one to it. If the core does not find it, the header value
			// is kept as the "Redirector" property. Without the header, a plain new conversation
			// is created.
			if (conversation == null)
			{
				IHttpHeader header = null;

				// IVR transferred call
				header = (InviteRequest.SipHeaders.Others["x-cr-id"] as IHttpHeader);
				if (header != null && !string.IsNullOrEmpty(header.Value))
				{
					SipConversation ivrConversation = m_Core.GetConversation(header.Value) as SipConversation;
					
					if (ivrConversation != null)
					{
						// A controller passed in wins; otherwise the new conversation inherits the
						// controller of the conversation found through the header.
						if(controller != null)
							m_Conversation = new SipConversation(this, controller);
						else
							m_Conversation = new SipConversation(this, ivrConversation.Controller);
						
						m_Conversation.AddCall(this);
						// Reports the transfer from the found conversation to the new one, with
						// empty party arrays on both sides.
						SipConversation.HandleEvtTransferring(
							ivrConversation.Controller, ivrConversation,
							new ICtiParty[0],
							m_Conversation,
							new ICtiParty[0]);
					}
					else
					{
						m_Conversation = new SipConversation(this, controller);
						m_Conversation.Properties.Add("Redirector", header.Value);
					}
				}

				// Reached when no header was present, so the leg always ends up with a
				// conversation.
				if (m_Conversation == null)
					m_Conversation = new SipConversation(this, controller);
			}
			else
			{
				m_Conversation = conversation;

				// Joining an existing conversation replaces its controller only when one was
				// passed in.
				if (controller != null) m_Conversation.Controller = controller;
				m_Conversation.AddCall(this);
			}

			timer.Stop();
			marks.Add(timer.ElapsedMilliseconds);
			timer.Restart();

			// Add Request Properties
			m_Conversation.MergeProperties(InviteRequest.Properties);
			
			// Caller properties are merged after the INVITE's own properties, and user data
			// entries are set last, one key at a time.
			if (properties != null)
			{
				m_Conversation.MergeProperties(properties);
			}
			
			if (userData != null)
			{
				foreach (KeyValuePair<ConversationExtraData, object> kvp in userData)
					m_Conversation.SetUserData(kvp.Key, kvp.Value);
			}

			// The device capability chooses which conversation properties become headers on the
			// initial request. SoftPhone is tested first and gets the longest name list. SlimIvr
			// gets a shorter list, with "x-cr-iex" defaulting to "http" when absent. Other devices
			// pass only "x-cr-rec" for agent roles and no name list otherwise.
			if (m_Device != null)
			{
				if ((m_Device.Capabilities & DeviceCapabilities.SoftPhone) == DeviceCapabilities.SoftPhone)
				{
					m_InitialRequest.AddPropertiesHeader(
						m_Conversation.Properties,
						"x-cr-lan", "x-cr-act", "x-cr-acc", "x-cr-rec", "x-cr-prompt", "x-cr-ivrdir", "x-cr-con", "x-cr-ani", "x-cr-dnis", "x-cr-hsr", "x-cr-ivr", "x-cr-ivrcfg", "x-cr-uui", "x-cr-mongroup", "x-cr-mon", "x-cr-hmt", "x-cr-ewt", "x-cr-rew", "x-cr-pos", "x-cr-rpo", "x-cr-lqp", "x-cr-lqs", "x-cr-prov", "x-cr-id", "x-cr-var", "x-cr-cid", "x-cr-acdagt", "x-cr-spyoptions", "x-cr-spyid");
				}
				else if ((m_Device.Capabilities & DeviceCapabilities.SlimIvr) == DeviceCapabilities.SlimIvr)
				{
					if (!m_Conversation.Properties.Contains("x-cr-iex"))
						m_Conversation.Properties.Add("x-cr-iex", "http");

					m_InitialRequest.AddPropertiesHeader(
						m_Conversation.Properties,
						"x-cr-rec", "x-cr-prompt", "x-cr-ivrdir", "x-cr-ani", "x-cr-dnis", "x-cr-ivr", "x-cr-ivrcfg", "x-cr-uui", "x-cr-mongroup", "x-cr-mon", "x-cr-hmt", "x-cr-ewt", "x-cr-rew", "x-cr-pos", "x-cr-rpo", "x-cr-lqp", "x-cr-lqs", "x-cr-prov", "x-cr-id", "x-cr-var", "x-cr-acdagt", "x-cr-spyoptions", "x-cr-spyid");
				}
				else
				{
					// The role tested here is the constructor argument, not the conversation party
					// role that the IsRole properties read.
					if (role.HasFlag(PartyRole.Agent))
						m_InitialRequest.AddPropertiesHeader(
							m_Conversation.Properties,
							"x-cr-rec");
					else
						m_InitialRequest.AddPropertiesHeader(m_Conversation.Properties);
				}
			}
			else
			{
				// Same choice as for a device without SoftPhone or SlimIvr, kept for a null
				// device.
				if (role.HasFlag(PartyRole.Agent))
					m_InitialRequest.AddPropertiesHeader(
						m_Conversation.Properties,
						"x-cr-rec");
				else
					m_InitialRequest.AddPropertiesHeader(m_Conversation.Properties);
			}

			timer.Stop();
			marks.Add(timer.ElapsedMilliseconds);
			timer.Restart();

			// The auto-answer setting is split at the first "=" into header name and value, so
			// "A=B=C" gives name "A" and value "B=C". A setting with no "=" leaves one element,
			// values[1] throws, the exception is caught, and no header is added.
			if (m_Device != null)
			{
				// Headers: auto answer header if configured for the device
				if (!string.IsNullOrEmpty(m_Device.AutoAnswer))
				{
					try
					{
						string[] values = m_Device.AutoAnswer.Split(new string[] { "=" }, 2, StringSplitOptions.RemoveEmptyEntries);

						m_InitialRequest.AddHeader(values[0], values[1]);
					}
					catch
					{
					}
				}
				else if (autoAnswer && !String.IsNullOrEmpty(m_Device.RawAutoAnswer) && m_Device.AdminIntegratedSoftphone)
				{
					// Used only when the device has no AutoAnswer, the caller asked for
					// auto-answer, RawAutoAnswer is set and the device is an admin integrated
					// softphone; it is parsed the same way.
					try
					{
						string[] values = m_Device.RawAutoAnswer.Split
							(new string[] { "=" }, 2, StringSplitOptions.RemoveEmptyEntries);

						m_InitialRequest.AddHeader(values[0], values[1]);
					}
					catch
					{
					}

				}
			}

			// The conversation hears of the new leg before an outbound INVITE is handed to the
			// core.
			m_Conversation.EvtSipCallStateChanged(this);
			
			if (m_Direction == PartyDirection.Outbound)
			{
				// Only outbound INVITEs are sent here; inbound ones are answered later by Ring,
				// Redirect, BlackHole, FinishConnectTo or Clear.
				m_Core.Process(InviteRequest);
			}

			timer.Stop();
			marks.Add(timer.ElapsedMilliseconds);
			
			// The format prints Call-ID, device ID and direction before the colon, and the phase
			// timings after it.
			Monitoring.Log(string.Format("SipCall construction {0} {1} {3}: {2}", 
				m_ID, m_Device.ID, string.Join(",", marks), m_Direction), "SipCall");
		}
		#region Properties

		///<summary>
		///Contains received invite
		///</summary>
		public SipRequest InitialRequest
		{
			get
			{
				return m_InitialRequest;
			}
			set
			{
				m_InitialRequest = value;
			}
		}

		///<summary>
		///Contains last invite
		///</summary>
		public SipRequest LastInvite
		{
			get
			{
				return m_LastInvite;
			}
			set
			{
				m_LastInvite = value;
			}
		}

		///<summary>
		///Dialog of the call if any, else null
		///</summary>
		public SipDialog Dialog
		{
			get
			{
				return m_Dialog;
			}
		}
		
		/// <summary>
		/// UACore
		/// </summary>
		public UACore Core
		{
			get
			{
				return m_Core;
			}
		}

		/// <summary>
		/// Direction of the call (Inbound or outboud)
		/// </summary>
		public PartyDirection Direction
		{
			get
			{
				return m_Direction;
			}
		}

		/// <summary>
		/// Conversation associated to the SipCall
		/// </summary>
		public SipConversation Conversation
		{
			get
			{
				return m_Conversation;
			}
		}

		/// <summary>
		/// DNIS of the call
		/// </summary>
		public SipURI DNIS
		{
			get
			{
				return m_DNIS;
			}
		}

		/// <summary>
		/// ANI of the call
		/// </summary>
		public SipURI ANI
		{
			get
			{
				return m_ANI;
			}
		}

		public PartyState OldState
		{
			get
			{
				return m_OldState;
			}
		}

		/// <summary>
		/// State of the call
		/// </summary>
		public PartyState State
		{
			get
			{
				return m_State;
			}
			set
			{
				// OldState takes the previous value on every assignment, even when the new value
				// is the same.
				m_OldState = m_State;
				m_State = value;

				if (m_State == PartyState.Active)
					m_LastConnected = DateTime.Now;
			}
		}

		public ProgressStep OldSessionProgress
		{
			get
			{
				return m_OldSessionProgress;
			}
		}

		public ProgressStep SessionProgress
		{
			get
			{
				return m_SessionProgress;
			}

			internal set
			{
				// Keeps the previous flags so that observers can compare OldSessionProgress with
				// SessionProgress.
				m_OldSessionProgress = m_SessionProgress;
				m_SessionProgress = value;
			}
		}

		public DateTime LastProgress
		{
			get
			{
				return m_LastProgress;
			}
		}

		public DateTime FirstProgress
		{
			get
			{
				return m_FirstProgress;
			}
		}

		public bool IsSessionProgress
		{
			get
			{
				return m_IsSessionProgress;
			}
			set
			{
				// Every assignment stamps LastProgress, and FirstProgress is restamped only while
				// SessionProgress is still None. True adds Announced and false adds Progress; bits
				// are only ever added here, so false then true leaves both set.
				m_LastProgress = DateTime.Now;
				if (m_SessionProgress == ProgressStep.None)
				{
					m_FirstProgress = DateTime.Now;
				}

				m_IsSessionProgress = value;

				if (value)
				{
					m_SessionProgress |= ProgressStep.Announced;
				}
				else
				{
					m_SessionProgress |= ProgressStep.Progress;
				}	
			}
		}

		/// <summary>
		/// ID of the call
		/// </summary>
		public string ID
		{
			get
			{
				return m_ID;
			}
			set
			{
				m_ID = value;
			}
		}
		
		/// <summary>
		/// Device associated to the call
		/// </summary>
		public Device Device
		{
			get
			{
				return m_Device;
			}
		}

		/// <summary>
		/// Tells if the call currently holds other calls
		/// </summary>
		public bool IsHoldingCalls
		{
			get
			{
				// Delegates to the conversation, which decides whether this leg currently holds
				// others.
				return m_Conversation.IsCallHolder(this);
			}
		}

		/// <summary>
		/// Remote SDP
		/// </summary>
		public SessionDescription RemoteSdp
		{
			get
			{
				return m_RemoteSdp;
			}
			set
			{
				m_RemoteSdp = value;
			}
		}

		/// <summary>
		/// CreateOrUpdateLocalSdp
		/// </summary>
		/// <param name="sdp"></param>
		/// <returns></returns>
		public SessionDescription CreateOrUpdateLocalSdp(SessionDescription sdp)
		{
			// The first call builds the local SDP from the given one with the server ID and the
			// first channel's private address when IgnorePublic is set, else its public address.
			// Later calls update that same object, so the direction or address changes that
			// callers make afterwards apply to the instance this leg keeps.
			if (m_LocalSdp == null)
			{
				string id = m_Core.Settings.ServerId;
				IPAddress add;

				if (m_Core.Settings.IgnorePublic)

					add = m_Core.Settings.Channels[0].PrivateAddress;
				else
					add = m_Core.Settings.Channels[0].PublicAddress;

				m_LocalSdp = new SessionDescription(sdp, id, add);
			}
			else
				m_LocalSdp.Update(sdp);

			return m_LocalSdp;
		}

        /// <summary>
        /// Gets a DateTime when the call was last connected, or DateTime.MinValue.
        /// </summary>
        public DateTime LastConnected
		{
			get { return m_LastConnected; }
		}

		/// <summary>
		/// Tells what is the sequence number for the needed answer (-1 if not needed)
		/// </summary>
		public int NeedCompletionSequence
		{
			get
			{
				return m_NeedCompletionSequence;
			}
			set
			{
				// Any new completion sequence cancels a planned re-INVITE.
				m_NeedReinvite = false;
				m_NeedCompletionSequence = value;
			}
		}

		/// <summary>
		/// Hash for needed answer
		/// </summary>
		public string NeedCompletionHash
		{
			get
			{
				return m_NeedCompletionHash;
			}
			set
			{
				m_NeedCompletionHash = value;
			}
		}

		/// <summary>
		/// Role of the call
		/// </summary>
		public PartyRole Type
		{
			get
			{
				return m_Type;
			}
			internal set
			{
				m_Type = value;
			}
		}

		/// <summary>
		/// Party role in the conversation
		/// </summary>
		public PartyRole Role
		{
			get
			{
				// Role comes from this leg's party entry in the conversation and can differ from
				// Type, which is the role given at construction; a missing entry gives None.
				SipParty party = Conversation.SipParties[this];
				
				if (party != null)
					return party.Role;
				else
					return PartyRole.None;
			}
		}

		/// <summary>
		/// The CTI party state.
		/// </summary>
		public PartyState PartyState
		{
			get
			{
				// Any failure during the lookup is logged and reported as Unknown.
				try
				{
					return Conversation.SipParties[this].State;
				}
				catch (Exception x)
				{
					Monitoring.Log(x);
					return PartyState.Unknown;
				}
			}
		}

		/// <summary>
		/// Call to which it is connected
		/// </summary>
		public SipCall ConnectedTo
		{
			get
			{
				return m_ConnectedTo;
			}
			set
			{
				m_ConnectedTo = value;
			}
		}

		/// <summary>
		/// Call to which it is connected if it is a holder, else
		/// will return null
		/// </summary>
		public SipCall HoldServer
		{
			get
			{
				// Non-null only when the peer leg's conversation role includes HoldServer.
				if (m_ConnectedTo != null && m_ConnectedTo.IsRoleHoldServer)
					return m_ConnectedTo;
				else
					return null;
			}
		}

		/// <summary>
		/// Tells if for ctis
		/// </summary>
		public bool Hidden
		{
			get
			{
				return m_Hidden;
			}
			set
			{
				m_Hidden = value;
			}
		}

		/// <summary>
		/// Tells if the call is terminating
		/// </summary>
		public bool Dying
		{
			get
			{
				return m_Dying;
			}
			set
			{
				m_Dying = value;
			}
		}

		/// <summary>
		/// Address of the Phonekeeper controling this call
		/// </summary>
		public string Address
		{
			get
			{
				return m_Address;
			}
			set
			{
				m_Address = value;
			}
		}
		
		/// <summary>
		/// Call to conect to when establishment will be confirmed
		/// (used during blind transfer)
		/// </summary>
		public SipCall WaitingConnectTo
		{
			get
			{
				return m_WaitingConnectTo;
			}
			set
			{
				m_WaitingConnectTo = value;
			}
		}
		
		/// <summary>
		/// Value of the Reason Header when call was cleared
		/// </summary>
		public int ClearInfo
		{
			get
			{
				return m_ClearInfo;
			}
			set
			{
				m_ClearInfo = value;
			}
		}

		/*---------------------------------------------------------------------------*/

		/// <summary>
		/// Physical location
		/// </summary>
		public string Location
		{
			get
			{
				// Null when no device is attached.
				if (m_Device != null) return m_Device.Location;
				
				return null;
			}
		}

		/// <summary>
		/// Forces usage of SendRcv on inboud calls.
		/// </summary>
		public bool ForceSendRcv
		{
			get
			{
				return m_ForceSendRcv;
			}
			set
			{
				m_ForceSendRcv = value;
			}
		}

		/*---------------------------------------------------------------------------*/

		/// <summary>
		/// HeldByAssociate
		/// </summary>
		public string HeldByAssociationId
		{
			get
			{
				return m_HeldByAssociationId;
			}
			set
			{
				m_HeldByAssociationId = value;
			}
		}

		/// <summary>
		/// MonitorID
		/// </summary>
		public string MonitorId
		{
			get { return m_MonitorId;}
			set { m_MonitorId = value; }
		}
		#endregion

		#region Role Modifiers

		/// <summary>
		/// Each role test checks a flag of Role, the conversation party role, not Type;
		/// IsRoleAnnouncer tests StaticAnnouncer.
		/// </summary>
		public bool IsRoleUnknown
		{
			get
			{
				return Role.HasFlag(PartyRole.Unknown);
			}
		}

		public bool IsRoleAgent
		{
			get
			{
				return Role.HasFlag(PartyRole.Agent);
			}
		}

		public bool IsRoleConsultedAgent
		{
			get
			{
				return Role.HasFlag(PartyRole.ConsultedAgent);
			}
		}

		public bool IsRoleCustomer
		{
			get
			{
				return Role.HasFlag(PartyRole.Customer);
			}
		}

		public bool IsRoleHoldServer
		{
			get
			{
				return Role.HasFlag(PartyRole.HoldServer);
			}
		}

		public bool IsRoleQueueServer
		{
			get
			{
				return Role.HasFlag(PartyRole.QueueServer);
			}
		}

		public bool IsRolePreprocessor
		{
			get
			{
				return Role.HasFlag(PartyRole.Preprocessor);
			}
		}

		public bool IsRoleRinger
		{
			get
			{
				return Role.HasFlag(PartyRole.Ringer);
			}
		}

		public bool IsRoleConferenceBridge
		{
			get
			{
				return Role.HasFlag(PartyRole.ConferenceBridge);
			}
		}

		public bool IsRoleAmdServer
		{
			get
			{
				return Role.HasFlag(PartyRole.AmdServer);
			}
		}

		public bool IsRoleMonitoringServer
		{
			get
			{
				return Role.HasFlag(PartyRole.MonitoringServer);
			}
		}

		public bool IsRoleRecordingServer
		{
			get
			{
				return Role.HasFlag(PartyRole.RecordingServer);
			}
		}

		public bool IsRoleAnnouncer
		{
			get
			{
				return Role.HasFlag(PartyRole.StaticAnnouncer);
			}
		}
		#endregion

		#region Internal Methods

		/// <summary>
		/// Moves this leg into a fresh conversation. It keeps the current controller unless one is
		/// passed, merges the old properties, carries over the old user data and links the old
		/// conversation as parent. The leg is removed from the old conversation before the new one
		/// exists, and EvtLeavingConversation runs last to clear any hold server or bridge peer.
		/// </summary>
		public ICtiConversation InitNewConversation(ICtiController controller, bool transferRecordingProperties)
		{
			// Create new conversation
			ICtiController controllerToUse = m_Conversation.Controller;
			if(controller != null) controllerToUse = controller;
			
			SipConversation oldConversation = m_Conversation;

			m_Conversation.RemoveCall(this);
			m_Conversation = new SipConversation(this, controllerToUse);
			m_Conversation.MergeProperties(oldConversation.Properties as ConversationProperties);
            m_Conversation.m_UserData = oldConversation.m_UserData;
			m_Conversation.ParentConversation = oldConversation;

			// Recording properties move only on request; Clear's keep-open branch passes false.
			if (transferRecordingProperties)
				oldConversation.TransferRecordingProperties(m_Conversation);

			EvtLeavingConversation();
			
			return m_Conversation;
		}

		/// <summary>
		/// Moves this leg into destination and returns it. With includeHoldResource, a live peer
		/// that acts as hold server moves along. Without it, EvtLeavingConversation clears such a
		/// peer.
		/// </summary>
		public ICtiConversation ChangeConversation(SipConversation destination, bool includeHoldResource)
		{
			ICtiConversation newConversation = m_Conversation;

			// Remove control
			m_Conversation.RemoveCall(this);

			// Add to new conversation
			m_Conversation = destination;
			m_Conversation.AddCall(this);

			// Check for hold state and other cleanup
			if (includeHoldResource)
			{
				// Transfer Hold with Call
				if (m_ConnectedTo != null 
					&& m_ConnectedTo.State != PartyState.Unknown 
					&& !IsRoleHoldServer && m_ConnectedTo.IsRoleHoldServer)
				{
					// Passing false stops the recursion, and the hold server then runs
					// EvtLeavingConversation itself, which leaves this leg alone because this leg
					// is neither hold server nor bridge.
					m_ConnectedTo.ChangeConversation(destination, false);
				}
			}
			else
				EvtLeavingConversation();
			
			return m_Conversation;
		}

		public void EvtConnected()
		{
			// State changes go through the property before the conversation is told, so OldState
			// is already current when it looks.
			State = PartyState.Active;
			m_Conversation.EvtSipCallStateChanged(this);
		}

		/// <summary>
		/// Alerting comes with the progress flags: true marks Announced, false marks Progress.
		/// </summary>
		public void EvtRinging(bool isSessionProgress)
		{
			State = PartyState.Alerting;
			IsSessionProgress = isSessionProgress;
			m_Conversation.EvtSipCallStateChanged(this);
		}

		public void EvtHeld()
		{
			// A hold that this leg started itself with sendonly is not reported as Held.
			if (!m_SendOnlyUsed)
			{
				State = PartyState.Held;
				m_Conversation.EvtSipCallStateChanged(this);
			}
		}

		/// <summary>
		/// Leaves the conversation logically but keeps core and device registration, unlike
		/// EvtDisconnected.
		/// </summary>
		public void EvtLogicalDisconnected()
		{
			State = PartyState.Unknown;
			EvtLeavingConversation();
			m_Conversation.EvtSipCallStateChanged(this);
		}
		
		public void EvtDisconnected()
		{
			// Full teardown: the leg is marked dying, leaves the conversation, is removed from the
			// core and unregistered from its device.
			m_Dying = true;
			State = PartyState.Unknown;
			EvtLeavingConversation();
			m_Conversation.EvtSipCallStateChanged(this);
			
			// Remove Call
			m_Core.RemoveSipCall(this);
			
			// Remove from device
			if (m_Device != null) m_Device.AddToCall(null, ID);
		}

		public void EvtLeavingConversation()
		{
			// If hold server leaving void hold server
			if (m_ConnectedTo != null && m_ConnectedTo.State != PartyState.Unknown
				&& !IsRoleHoldServer && !IsRoleConferenceBridge
				&& (m_ConnectedTo.IsRoleHoldServer || m_ConnectedTo.IsRoleConferenceBridge))
			{
				m_ConnectedTo.Clear();
				m_ConnectedTo = null;
			}
		}

		public void EvtReinvited()
		{
			// Incoming re-INVITEs are rejected with 488 on the dialog's current transaction; the
			// dialog and its transaction must exist.
			Monitoring.Log("Reinvite processing: danger...cancelling it...", MonitoringLevel.Error);
			SipResponse rsp = new SipResponse(Dialog.CurrentTransaction.InitialRequest, new SipResponse.ResponseStatus(488, "Not Acceptable Here"));
			// Allow-Events is set only when the core lists supported event packages; the 200 OK
			// answers elsewhere in this class follow the same rule.
			if(!string.IsNullOrEmpty(UACore.SupportedEventPackages))
				rsp.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
			Dialog.CurrentTransaction.Process(rsp);
		}
		
		public void DialogCreated(SipDialog dialog)
		{
			// Only the first dialog is kept; any later dialog for this call is ended with BYE.
			if (m_Dialog == null)
			{
				m_Dialog = dialog;
			}
			else
			{
				Monitoring.Log("Received multiple dialogs for one call, dropping extra ones!");
				dialog.SendBye();
			}
		}

		public void DialogDestroyed(SipDialog dialog)
		{
			// A destruction event with no stored dialog is only logged, and the leg is not
			// disconnected.
			if (m_Dialog == null)
			{
				Monitoring.Log("Received dialog destruction without active dialog!", MonitoringLevel.Error);
			}
			else
			{
				m_Dialog = null;

				EvtDisconnected();
			}
		}

		public void DialogDestroyed(SipDialog dialog, int reason)
		{
			if (m_Dialog == null)
			{
				Monitoring.Log("Received dialog destruction without active dialog!", MonitoringLevel.Error);
			}
			else
			{
				m_Dialog = null;

				// The reason is stored before EvtDisconnected so that observers of the state
				// change can read ClearInfo.
				m_ClearInfo = reason;

				EvtDisconnected();
			}
		}

		public void ProcessDtmf(byte[] dtmfs)
		{
			// Received DTMF goes to the conversation with this leg as source.
			m_Conversation.ProcessDtmf(this, dtmfs);
		}

		public void SendDtmf(string dtmf)
		{
			// The send methods do nothing while no dialog exists.
			if (m_Dialog != null)
			{
				m_Dialog.SendDtmf(dtmf);
			}
		}

		public void SendCustomInfo(string data)
		{
			if (m_Dialog != null)
			{
				m_Dialog.SendCustomInfo(data, m_Conversation.Properties);
			}
		}

		public void SendMessage(string data)
		{
			if (m_Dialog != null)
			{
				m_Dialog.SendMessage(data);
			}
		}

		public void Ring()
		{
			m_SendOnlyUsed = false;

			// 180 Ringing is sent on the last INVITE's transaction; for outbound legs the call is
			// only logged.
			if (m_Direction == PartyDirection.Inbound)
			{
				SipTransaction transac = m_LastInvite.Transaction as SipTransaction;

				SipResponse resp = new SipResponse(m_LastInvite, new SipResponse.ResponseStatus(180, "Ringing"));
				
				transac.Process(resp);
			}
			else
			{
				Monitoring.Log("Trying to ring an outbound call !", MonitoringLevel.Error);
			}
		}

		public void Change(SessionDescription sdp)
		{
			m_SendOnlyUsed = false;
			
			// Re-INVITEs with the given SDP as is; without a dialog nothing happens.
			if (m_Dialog != null)
			{
				m_Dialog.SendInvite(sdp, m_Conversation.Properties);
			}
		}

		public bool BlackHole()
		{
			m_SendOnlyUsed = false;

			try
			{
				// An active leg with a dialog and a peer sends a re-INVITE with a black-hole SDP
				// built from the peer's remote SDP. An active leg without a peer falls through and
				// returns false. Any other leg answers its pending INVITE instead.
				if (State == PartyState.Active && Dialog != null)
				{
					if (ConnectedTo != null)
					{
						CreateOrUpdateLocalSdp(ConnectedTo.m_RemoteSdp);
						m_LocalSdp.SetBlackHole();

						Dialog.SendInvite(m_LocalSdp, m_Conversation.Properties);

						return true;
					}
				}
				else
				{
					// The channel settings are found through the client channel of the last
					// INVITE; without them, the method logs and returns false.
					ChannelSettings s = m_Core.Settings.GetChannel(m_LastInvite.ClientChannel.ChannelSettingsKey);

					if (s == null)
					{
						Monitoring.Log("Could not retrieve channel settings and url settings while making black hole", MonitoringLevel.Error);
						return false;
					}

					// The answer SDP is built from this leg's own remote SDP, since there is no
					// peer's media to offer.
					CreateOrUpdateLocalSdp(m_RemoteSdp);
					m_LocalSdp.SetBlackHole();

					SipTransaction transac = m_LastInvite.Transaction as SipTransaction;
					SipResponse resp = new SipResponse(m_LastInvite, new SipResponse.ResponseStatus(200, "OK"));
					if(!string.IsNullOrEmpty(UACore.SupportedEventPackages))
						resp.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
					// Contact uses the channel key, FredOutgoingHostName and the private port when
					// IgnorePublic is set, otherwise the public port; FinishConnectTo builds it
					// the same way.
					if(m_Core.Settings.IgnorePublic)
						resp.SipHeaders.Contact.Add(new ContactHeader(new SipURI(false, s.Key, null, m_Core.Settings.FredOutgoingHostName, s.PrivatePort)));
					else
						resp.SipHeaders.Contact.Add(new ContactHeader(new SipURI(false, s.Key, null, m_Core.Settings.FredOutgoingHostName, s.PublicPort)));
					resp.Body = m_LocalSdp.ToBytes();

					transac.Process(resp);

					return true;
				}
			}
			catch
			{
			}

			// Also reached when any step above throws, since those exceptions are swallowed.
			return false;
		}
		public void ChangeDevice(Device device)
		{
			// Only replaces the reference; no device registration call is made here.
			m_Device = device;
		}

		public void SendOnly(SipCall otherCall)
		{
			// With no pending transaction, a re-INVITE is sent unless the device has NoSendOnly.
			// It sends the other leg's media with direction sendonly, or, when the device has a
			// SendonlyAddress, with the connection address replaced instead. With a pending
			// transaction, that INVITE is answered with 200 OK and a recvonly SDP.
			if (Dialog.CurrentTransaction == null)
			{
				if ((this.Device.Capabilities & DeviceCapabilities.NoSendOnly) != DeviceCapabilities.NoSendOnly)
				{
					// Raised before the re-INVITE so that the hold this causes is not reported
					// back through EvtHeld.
					m_SendOnlyUsed = true;

					CreateOrUpdateLocalSdp(otherCall.m_RemoteSdp);

					string connectionAddress = this.Device.SendonlyAddress;
					if (string.IsNullOrEmpty(connectionAddress))
						m_LocalSdp.VoiceDirection = SessionDescription.SessionDirection.sendonly;
					else
						m_LocalSdp.ConnectionAddress = connectionAddress;

					Dialog.SendInvite(m_LocalSdp, m_Conversation.Properties);
				}
			}
			else
			{
				CreateOrUpdateLocalSdp(otherCall.m_RemoteSdp);

				m_LocalSdp.VoiceDirection = SessionDescription.SessionDirection.recvonly;

				SipResponse rsp = new SipResponse(Dialog.CurrentTransaction.InitialRequest, new SipResponse.ResponseStatus(200, "OK"));
				if(!string.IsNullOrEmpty(UACore.SupportedEventPackages))
					rsp.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
				rsp.Body = m_LocalSdp.ToBytes();

				Dialog.CurrentTransaction.Process(rsp);
			}

			// The other leg is marked as held by this one even when NoSendOnly skipped the
			// re-INVITE.
			otherCall.m_HeldBy = this;
			otherCall.m_HeldByAssociationId = Address;
		}

		public bool SendRcv(SipCall otherCall)
		{
			if (Dialog.CurrentTransaction == null)
			{
				// Without a pending transaction, a sendrecv re-INVITE goes out only if this leg
				// had offered sendonly and the device supports SendRecvReinvite.
				if (m_SendOnlyUsed && (this.Device.Capabilities & DeviceCapabilities.SendRecvReinvite) == DeviceCapabilities.SendRecvReinvite)
				{
					m_SendOnlyUsed = false;

					CreateOrUpdateLocalSdp(otherCall.m_RemoteSdp);

					m_LocalSdp.VoiceDirection = SessionDescription.SessionDirection.sendrecv;

					Dialog.SendInvite(m_LocalSdp, m_Conversation.Properties);

					return true;
				}
			}
			else
			{
				// Inbound call
				CreateOrUpdateLocalSdp(otherCall.m_RemoteSdp);

				m_LocalSdp.VoiceDirection = SessionDescription.SessionDirection.sendrecv;

				SipResponse rsp = new SipResponse(Dialog.CurrentTransaction.InitialRequest, new SipResponse.ResponseStatus(200, "OK"));
				if(!string.IsNullOrEmpty(UACore.SupportedEventPackages))
					rsp.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
				rsp.Body = m_LocalSdp.ToBytes();

				Dialog.CurrentTransaction.Process(rsp);

				return true;
			}

			// Reached only when nothing was sent; both true paths return before it, so the other
			// leg keeps its held markers there.
			otherCall.m_HeldBy = null;
			otherCall.m_HeldByAssociationId = null;
			return false;
		}

		public SipCall ConnectTo(SipURI destination, PartyRole role, bool dropPrevious, bool hidden, string address, bool externalLine, bool dialerRequest, bool autoanswer)
		{
			// An invalid destination returns null before any state changes.
			if (!destination.IsValid) return null;

			m_SendOnlyUsed = false;
			m_NeedReinvite = false;

			// A leg that is already Active or Held, with no pending ACK, will need a re-INVITE
			// once the new leg answers; dropPrevious also clears a live current peer.
			if ((State == PartyState.Active || State == PartyState.Held) && m_NeedCompletionSequence < 0)
			{
				m_NeedReinvite = true;
				
				if (dropPrevious && m_ConnectedTo != null && m_ConnectedTo.State != PartyState.Unknown)
				{
					m_ConnectedTo.Clear();
					m_ConnectedTo = null;
				}
			}

			// The channel prefers UDP when the URI has no transport parameter or says "udp" in any
			// case, so "transport=TCP" passes false.
			SipRequest request = SipRequest.FromUri(destination, m_Core.Settings, m_Core.GetBestChannel(destination, destination.Parameters.Transport == null || destination.Parameters.Transport.Equals("udp", StringComparison.OrdinalIgnoreCase)), Core.DefaultOriginator);
			SipCall newLeg = null;
			if(!m_NeedReinvite)
			{			
				// For a fresh leg with known remote media, the INVITE offers a copy of that SDP
				// rewritten with the server ID and address, and the new leg keeps it as its local
				// SDP. Otherwise the INVITE is built with no body.
				if (m_RemoteSdp != null)
				{
					SessionDescription sd;

					if (m_Core.Settings.IgnorePublic)
						sd = new SessionDescription(m_RemoteSdp, m_Core.Settings.ServerId, m_Core.Settings.Channels[0].PrivateAddress);
					else
						sd = new SessionDescription(m_RemoteSdp, m_Core.Settings.ServerId, m_Core.Settings.Channels[0].PublicAddress);
					request.Body = sd.ToBytes();

					newLeg = new SipCall(request, m_Core, m_Conversation, role, hidden, address, externalLine, dialerRequest, autoanswer);
					newLeg.m_LocalSdp = sd;
				}
				else
				{
					newLeg = new SipCall(request, m_Core, m_Conversation, role, hidden, address, externalLine, dialerRequest, autoanswer);
				}
			}
			else
			{
				newLeg = new SipCall(request, m_Core, m_Conversation, role, hidden, address, externalLine, dialerRequest, autoanswer);
			}

			// The new leg joins this conversation and becomes a candidate peer; FinishConnectTo
			// picks the winner.
			AddPotentialDestination(newLeg);

			// A held leg that is being connected elsewhere releases its hold server.
			if (PartyState == PartyState.Held && m_ConnectedTo != null && m_ConnectedTo.IsRoleHoldServer)
			{
				m_ConnectedTo.Clear();
				m_ConnectedTo = null;
			}

			return newLeg;
		}

		public SipCall ChangeDestination(SipCall connectedCall)
		{
			// Registers this leg as a candidate of connectedCall, the reverse of ConnectTo, and
			// returns connectedCall.
			connectedCall.AddPotentialDestination(this);
			
			return connectedCall;
		}

		public SipCall ConnectTo(SipCall connectedCall, bool dropPrevious)
		{
			m_SendOnlyUsed = false;
			// Linking to an existing leg always needs a re-INVITE of this leg when it finishes.
			m_NeedReinvite = true;

			if (dropPrevious && m_ConnectedTo != null && m_ConnectedTo.State != PartyState.Unknown)
			{
				m_ConnectedTo.Clear();
				m_ConnectedTo = null;
			}

			try
			{
				// Re-INVITEs the existing leg with a null SDP; failures are ignored and the leg is
				// still recorded as a candidate.
				connectedCall.Dialog.SendInvite(null, m_Conversation.Properties);
			}
			catch
			{
			}

			AddPotentialDestination(connectedCall);

			if (PartyState == PartyState.Held && m_ConnectedTo != null && m_ConnectedTo.IsRoleHoldServer)
			{
				m_ConnectedTo.Clear();
				m_ConnectedTo = null;
			}

			return connectedCall;
		}

		public SipCall DevConnectTo(SipCall connectedCall)
		{
			m_SendOnlyUsed = false;

			// With a local SDP already in place, the other leg is re-INVITEd with a null SDP and
			// forced to sendrecv, and this leg will need a re-INVITE. Otherwise the other leg gets
			// this leg's remote SDP directly, and no re-INVITE of this leg is planned.
			if (m_LocalSdp != null)
			{
				try
				{
					m_NeedReinvite = true;
					connectedCall.m_ForceSendRcv = true;
					connectedCall.Dialog.SendInvite(null, m_Conversation.Properties);
				}
				catch
				{
				}
			}
			else
			{
				try
				{
					m_NeedReinvite = false;
					connectedCall.Dialog.SendInvite(m_RemoteSdp, m_Conversation.Properties);
				}
				catch
				{
				}
			}

			AddPotentialDestination(connectedCall);

			if (PartyState == PartyState.Held && m_ConnectedTo != null && m_ConnectedTo.IsRoleHoldServer)
			{
				m_ConnectedTo.Clear();
				m_ConnectedTo = null;
			}

			return connectedCall;
		}
		
		public void SendRefer(string destination)
		{
			// Needs an existing dialog; the REFER goes out on it.
			Dialog.SendRefer(destination);
		}

		public void FinishConnectTo(SipCall connectedCall)
		{
			m_SendOnlyUsed = false;

			// Completion works only when the peer's remote SDP is known; otherwise it is logged
			// and nothing is linked.
			if (connectedCall.m_RemoteSdp != null)
			{
				// A planned re-INVITE offers the peer's media to this leg, and this leg is
				// registered as a candidate of the peer as well.
				if (m_NeedReinvite)
				{
					CreateOrUpdateLocalSdp(connectedCall.m_RemoteSdp);
					Dialog.SendInvite(m_LocalSdp, m_Conversation.Properties);
					connectedCall.AddPotentialDestination(this);
				}
				else
				{
					if (m_NeedCompletionSequence < 0)
					{
						// With no pending ACK, an already active peer means a re-INVITE. Otherwise
						// the pending INVITE is answered with 200 OK carrying Contact and SDP, and
						// this is skipped when the channel settings cannot be found.
						if (m_ConnectedTo != null && m_ConnectedTo.State == PartyState.Active)
						{
							CreateOrUpdateLocalSdp(connectedCall.m_RemoteSdp);
							Dialog.SendInvite(m_LocalSdp, m_Conversation.Properties);
						}
						else
						{
							ChannelSettings s = null;
							s = m_Core.Settings.GetChannel(m_LastInvite.ClientChannel.ChannelSettingsKey);

							if (s != null)
							{
								SipTransaction transac = m_LastInvite.Transaction as SipTransaction;
								SipResponse resp = new SipResponse(m_LastInvite, new SipResponse.ResponseStatus(200, "OK"));
								if(!string.IsNullOrEmpty(UACore.SupportedEventPackages))
									resp.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
								if(m_Core.Settings.IgnorePublic)
									resp.SipHeaders.Contact.Add(new ContactHeader(new SipURI(false, s.Key, null, m_Core.Settings.FredOutgoingHostName, s.PrivatePort)));
								else
									resp.SipHeaders.Contact.Add(new ContactHeader(new SipURI(false, s.Key, null, m_Core.Settings.FredOutgoingHostName, s.PublicPort)));
								CreateOrUpdateLocalSdp(connectedCall.m_RemoteSdp);
								resp.Body = m_LocalSdp.ToBytes();

								transac.Process(resp);
							}
						}
					}
					else
					{
						// A pending completion is closed with an ACK that carries the SDP.
						// NeedReinvite is then set, so later completions use re-INVITEs.
						CreateOrUpdateLocalSdp(connectedCall.m_RemoteSdp);

						SipRequest ack = Dialog.SendAck(m_NeedCompletionSequence, m_LocalSdp);
						m_Core.AddAckAssociation(m_NeedCompletionHash, ack);
						m_NeedCompletionSequence = -1;
						m_NeedReinvite = true;
					}
				}

				// The link is set on both legs before pruning, so each sees the other as
				// ConnectedTo.
				m_ConnectedTo = connectedCall;
				m_ConnectedTo.ConnectedTo = this;

				// Removes the winner and clears other candidates with an equal or higher role
				// value.
				RemovePotentialDestinationAndCheckRoles(connectedCall);
			}
			else
			{
				Monitoring.Log("Connected party without remote sdp detected!", MonitoringLevel.Error);
			}
		}

		public bool IsHeldBy(SipCall call)
		{
			// Compares references, so passing null is true for a leg that no one holds.
			return (call == m_HeldBy);
		}

		public void Hold(SipCall toBeHeld)
		{
			m_SendOnlyUsed = false;

			// Only an Active leg can be held; anything else returns without changes.
			if (toBeHeld == null || toBeHeld.State != PartyState.Active)
				return;
			
			// The leg to be held always gets a sendonly re-INVITE built from this leg's remote
			// SDP. If this leg has a pending INVITE, that INVITE is answered recvonly with 200 OK.
			if (Dialog.CurrentTransaction != null)
			{
				// Set hold for remote terminal
				toBeHeld.CreateOrUpdateLocalSdp(m_RemoteSdp);
				toBeHeld.m_LocalSdp.VoiceDirection = SessionDescription.SessionDirection.sendonly;
				toBeHeld.Dialog.SendInvite(toBeHeld.m_LocalSdp, m_Conversation.Properties);
				toBeHeld.m_HeldBy = this;
				toBeHeld.m_HeldByAssociationId = Address;

				// Set hold for this terminal
				CreateOrUpdateLocalSdp(toBeHeld.m_RemoteSdp);
				m_LocalSdp.VoiceDirection = SessionDescription.SessionDirection.recvonly;

				// Reply to invite
				SipResponse rsp = new SipResponse(Dialog.CurrentTransaction.InitialRequest, new SipResponse.ResponseStatus(200, "OK"));
				if(!string.IsNullOrEmpty(UACore.SupportedEventPackages))
					rsp.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
				rsp.Body = m_LocalSdp.ToBytes();

				Dialog.CurrentTransaction.Process(rsp);
			}
			else
			{
				// Set hold for remote terminal
				toBeHeld.CreateOrUpdateLocalSdp(m_RemoteSdp);
				toBeHeld.m_LocalSdp.VoiceDirection = SessionDescription.SessionDirection.sendonly;
				toBeHeld.Dialog.SendInvite(toBeHeld.m_LocalSdp, m_Conversation.Properties);
				toBeHeld.m_HeldBy = this;
				toBeHeld.m_HeldByAssociationId = Address;

				// Set hold for this terminal
				m_SendOnlyUsed = true;
				CreateOrUpdateLocalSdp(toBeHeld.m_RemoteSdp);
				m_LocalSdp.VoiceDirection = SessionDescription.SessionDirection.sendonly;
				Dialog.SendInvite(m_LocalSdp, m_Conversation.Properties);
			}
		}

		public void Retrieve(SipCall toBeRetrieved)
		{
			m_SendOnlyUsed = false;
			
			// Only a Held leg can be retrieved.
			if (toBeRetrieved == null || toBeRetrieved.State != PartyState.Held)
				return;

			// Mirrors Hold with sendrecv on both sides: re-INVITE for the retrieved leg, and for
			// this leg either a 200 OK to its pending INVITE or a re-INVITE.
			if (Dialog.CurrentTransaction != null)
			{
				// Set retrieve for remote terminal
				toBeRetrieved.CreateOrUpdateLocalSdp(m_RemoteSdp);
				toBeRetrieved.m_LocalSdp.VoiceDirection = SessionDescription.SessionDirection.sendrecv;
				toBeRetrieved.Dialog.SendInvite(toBeRetrieved.m_LocalSdp, m_Conversation.Properties);
				toBeRetrieved.m_HeldBy = null;
				toBeRetrieved.m_HeldByAssociationId = null;
				
				// Set retrieve for this terminal
				CreateOrUpdateLocalSdp(toBeRetrieved.m_RemoteSdp);
				m_LocalSdp.VoiceDirection = SessionDescription.SessionDirection.sendrecv;

				// Reply to invite
				SipResponse rsp = new SipResponse(Dialog.CurrentTransaction.InitialRequest, new SipResponse.ResponseStatus(200, "OK"));
				if(!string.IsNullOrEmpty(UACore.SupportedEventPackages))
					rsp.SipHeaders.AllowEvents.Value = UACore.SupportedEventPackages;
				rsp.Body = m_LocalSdp.ToBytes();

				Dialog.CurrentTransaction.Process(rsp);
			}
			else
			{
				// Set retrieve for remote terminal
				toBeRetrieved.CreateOrUpdateLocalSdp(m_RemoteSdp);
				toBeRetrieved.m_LocalSdp.VoiceDirection = SessionDescription.SessionDirection.sendrecv;
				toBeRetrieved.Dialog.SendInvite(toBeRetrieved.m_LocalSdp, m_Conversation.Properties);
				toBeRetrieved.m_HeldBy = null;
				toBeRetrieved.m_HeldByAssociationId = null;
				
				// Set retrieve for this terminal
				CreateOrUpdateLocalSdp(toBeRetrieved.m_RemoteSdp);
				m_LocalSdp.VoiceDirection = SessionDescription.SessionDirection.sendrecv;
				Dialog.SendInvite(m_LocalSdp, m_Conversation.Properties);
			}
		}

		public void Kill()
		{
			// Forces the normal teardown with reason 499, skipping the dying and keep-open
			// branches of Clear.
			Clear(499, true, false);
		}

		public void Clear()
		{
			// Clears with reason 409 and no forcing.
			Clear(409);
		}

		public bool Redirect(SipURI destination, int validity)
		{
			m_SendOnlyUsed = false;

			// A leg that is already dying cannot be redirected.
			if (m_Dying) return false;

			// Redirect works only before the dialog is confirmed, only for inbound legs, and only
			// while the INVITE transaction is not completed; otherwise it returns false.
			if (m_Dialog == null || (m_Dialog != null && m_Dialog.IsEarly))
			{
				// Find Invite associated on this terminal
				if (m_Direction == PartyDirection.Inbound)
				{
					SipTransaction transac = m_LastInvite.Transaction as SipTransaction;
					
					if(!transac.IsCompleted)
					{
						// This call will be cleared since a redirect was sent
						m_Dying = true;

						SipResponse resp = null;

						// A positive validity sends 302 with an Expires parameter on the Contact,
						// so 60 gives "60"; zero or less sends 301 without one.
						if (validity > 0)
						{
							resp = new SipResponse(m_LastInvite, new SipResponse.ResponseStatus(302, "Moved Temporarily"));
							resp.SipHeaders.Contact = new ContactHeaderCollection();
							resp.SipHeaders.Contact.Add(new ContactHeader(destination));
							resp.SipHeaders.Contact[0].Parameters.Expires = validity.ToString();
						}
						else
						{
							resp = new SipResponse(m_LastInvite, new SipResponse.ResponseStatus(301, "Moved Permanently"));
							resp.SipHeaders.Contact = new ContactHeaderCollection();
							resp.SipHeaders.Contact.Add(new ContactHeader(destination));
						}

						transac.Process(resp);

						return true;
					}
				}
			}

			return false;
		}

		public void Clear(int reason)
		{
			Clear(reason, false, false);
		}

		private void Clear(int reason, bool force, bool allowabort)
		{
			// Only the flag is set under the lock; the rest of the teardown runs outside it.
			UACore.Lock(this, "097E75EB-FD65-4852-82F1-DBC73448D71A", "ZalriRex.SipServer.SipCall");
			try
			{
				m_Clearing = true;
			}
			finally
			{
				UACore.Unlock(this, "097E75EB-FD65-4852-82F1-DBC73448D71A");
			}

			m_SendOnlyUsed = false;
			
			// A leg that is already dying, unless forced, uses at most one deferred action. It
			// sends BYE if a dialog now exists, or aborts a hung outbound INVITE transaction when
			// allowabort is set and a response has arrived.
			if (m_Dying && !force)
			{
				if (m_AllowSendBye)
				{
					m_AllowSendBye = false;

					if (m_Dialog != null)
					{
						m_Dialog.SendBye();
					}
					else
					{
						if (m_Direction == PartyDirection.Outbound && allowabort)
						{
							// This is for hung outbound calls.
							SipClientInviteTransaction tr = m_LastInvite.Transaction as SipClientInviteTransaction;
							if (tr != null)
							{
								if (tr.LastReceived != null)
								{
									Monitoring.Log(string.Format("Aborting transaction {0} on call {1}", tr.m_Id, m_ID), "SipCall", MonitoringLevel.Warn);
									tr.Abort();
								}
							}
						}
					}
				}

				m_Clearing = false;
			}
			else if (this.Device.KeepConnectionOpened && !force)
			{
				// For devices that keep the connection open, the leg leaves the conversation
				// logically but the SIP dialog stays up in a parked state.
				m_Dying = true;
				EvtLogicalDisconnected();
				if (m_Dialog != null)
				{
					if (!m_Dialog.IsEarly)
					{
						// Send SendOnly for device
						m_Hidden = true;
						// The parked SDP is inactive, or uses the device's SendonlyAddress as its
						// connection address when one is set.
						string connectionAddress = this.Device.SendonlyAddress;
						CreateOrUpdateLocalSdp(m_RemoteSdp);
						if (string.IsNullOrEmpty(connectionAddress))
							m_LocalSdp.VoiceDirection = SessionDescription.SessionDirection.inactive;
						else
							m_LocalSdp.ConnectionAddress = connectionAddress;

						// Once the ACK has gone out, the parked SDP needs a re-INVITE; before
						// that, the pending ACK carries it and closes the completion.
						if (m_Dialog.AckSent)
						{
							m_Dialog.SendInvite(m_LocalSdp, null);
						}
						else
						{
							SipRequest ack = m_Dialog.SendAck(m_NeedCompletionSequence, m_LocalSdp);
							m_Core.AddAckAssociation(m_NeedCompletionHash, ack);
							m_NeedCompletionSequence = -1;
							m_NeedReinvite = true;
							// The field is set directly, so OldState and LastConnected are not
							// touched.
							m_State = PartyState.Held;
						}
					}
					else
					{
						// Bye
						m_Hidden = true;
						// An early dialog cannot be parked, so it is ended with BYE.
						m_Dialog.SendBye();
					}
				}
				
				m_Clearing = false;
				// m_Clearing is lowered before the leg moves to a fresh conversation with the same
				// controller.
				InitNewConversation(Conversation.Controller, false);
			}
			else
			{
				// In the normal teardown the reason is kept in ClearInfo and, for a pending
				// inbound INVITE, used as the status code of the final response.
				m_ClearInfo = reason;

				if (m_Direction == PartyDirection.Inbound)
				{
					// An inbound confirmed dialog gets BYE. An early dialog or no dialog gets a
					// final response, but only while the INVITE transaction is not completed.
					if (m_Dialog != null)
					{
						if (!m_Dialog.IsEarly)
						{
							m_Dying = true;
							m_Dialog.SendBye();
						}
						else
						{
							SipTransaction transac = m_LastInvite.Transaction as SipTransaction;

							if(!transac.IsCompleted)
							{
								m_Dying = true;

								SipResponse resp = new SipResponse(m_LastInvite, new SipResponse.ResponseStatus(reason));
								transac.Process(resp);
							}
						}
					}
					else
					{
						// No dialog...
						SipTransaction transac = m_LastInvite.Transaction as SipTransaction;

						if(!transac.IsCompleted)
						{
							m_Dying = true;

							SipResponse resp = new SipResponse(m_LastInvite, new SipResponse.ResponseStatus(reason));
							transac.Process(resp);
						}
					}
				}
				else if (m_Direction == PartyDirection.Outbound)
				{
					// An outbound confirmed dialog gets BYE. Otherwise the INVITE is cancelled,
					// or, when no client INVITE transaction exists, the leg is disconnected right
					// away.
					if (m_Dialog != null && !m_Dialog.IsEarly)
					{
						m_Dying = true;
						m_Dialog.SendBye();
					}
					else
					{
						m_Dying = true;

						// Convert to inbound or send cancel ?
						SipClientInviteTransaction transac = m_LastInvite.Transaction as SipClientInviteTransaction;
						if (transac != null)
						{
							// A response already arrived, so CANCEL is sent and a BYE is allowed
							// in case a 200 OK still comes; VerifyCancel is scheduled with the
							// reason as its argument.
							if(transac.LastReceived != null)
							{
								// We received a message from other party, so it is ringing, send cancel
								SendCancel();

								// Set allowbye to true for the case of the receive of the 200 ok
								m_AllowSendBye = true;

								// Verify if the call goes away
								AsyncExecutionTimer.Global.Add(null, reason, 200, VerifyCancel);
							}
							else
							{
								// Send Cancel
								SendCancel();

								// Abort the outbound transaction
								try
								{
									// No response has arrived, so after CANCEL the transaction is
									// aborted through the shared timer; scheduling failures are
									// logged.
									AsyncExecutionTimer.Global.Add(null, transac, 0, Abort);
								}
								catch(Exception x)
								{
									Monitoring.Log(x.ToString(), "SipCall", MonitoringLevel.Critical);
								}
							}
						}
						else
						{
							// Force end
							EvtDisconnected();
						}
					}
				}

				m_Clearing = false;
			}
		}

		private void Abort(object transaction)
		{
			try
			{
				((SipClientInviteTransaction)transaction).Abort();
			}
			catch
			{
			}
		}

		private void VerifyCancel(object call)
		{
			try
			{
				// If the leg is still not Unknown, Clear runs again with allowabort. m_Dying is
				// already set, so the first branch sends the allowed BYE, or aborts the
				// transaction if still no dialog exists.
				if (State != PartyState.Unknown)
				{
					Monitoring.Log(string.Format("Force clearing call {0} due to no effect cancel", m_ID), "SipCall", MonitoringLevel.Warn);
					Clear((int)call, false, true);
				}
			}
			catch (Exception x)
			{
				Monitoring.Log(x, "SipCall", MonitoringLevel.Warn);
			}
		}

		public bool SubstituteRequests(SipRequest request)
		{
			UACore.Lock(this, "1D845225-2773-4EE1-896E-0600A5BE7E75", "ZalriRex.SipServer.SipCall");
			try
			{
				// Both requests are swapped only while the leg is neither clearing nor dying, and
				// the check and the write happen under the same lock.
				if (!m_Clearing && !m_Dying)
				{
					m_LastInvite = request;
					m_InitialRequest = request;
					return true;
				}
			}
			finally
			{
				UACore.Unlock(this, "1D845225-2773-4EE1-896E-0600A5BE7E75");
			}
			return false;
		}

		public bool SubstituteLastInvite(SipRequest request)
		{
			UACore.Lock(this, "43CFF72A-0DB3-4734-8A55-CBBC372621F6", "ZalriRex.SipServer.SipCall");
			try
			{
				// Like SubstituteRequests but replaces only the last INVITE, leaving
				// InitialRequest as it was.
				if (!m_Clearing && !m_Dying)
				{
					m_LastInvite = request;
					return true;
				}
			}
			finally
			{
				UACore.Unlock(this, "43CFF72A-0DB3-4734-8A55-CBBC372621F6");
			}
			return false;
		}

		#endregion

		#region Private Methods

		private void SendCancel()
		{
			// The CANCEL copies the Request-URI, Call-ID, To, From, CSeq number, top Via and send
			// parameters of the last INVITE so the peer can match it; the CSeq method becomes
			// CANCEL.
			SipRequest cancelRequest = new SipRequest(m_LastInvite);
			
			cancelRequest.RequestLine = new SipRequest.RequestLineInfo(SipRequest.Method.CANCEL, m_LastInvite.RequestLine.URI);
			
			cancelRequest.SipHeaders.CallID = m_LastInvite.SipHeaders.CallID;
			
			cancelRequest.SipHeaders.To = m_LastInvite.SipHeaders.To;
			
			cancelRequest.SipHeaders.From = m_LastInvite.SipHeaders.From;
			
			cancelRequest.SipHeaders.CSeq = new CSeqHeader(m_LastInvite.SipHeaders.CSeq.Sequence, SipRequest.Method.CANCEL);
			
			cancelRequest.SipHeaders.Via.Add(m_LastInvite.SipHeaders.Via[0]);
			
			cancelRequest.SendParams = m_LastInvite.SendParams;
			
			m_Core.Process(cancelRequest);
		}

		private void AddPotentialDestination(SipCall call)
		{
			UACore.Lock(m_PotentialDestinations, "DE21317D-A460-4346-87F9-75C55CBDD0DD", "ZalriRex.SipServer.SipCall.m_PotentialDestinations");
			try
			{
				// Duplicates are not checked, so one leg can be listed more than once.
				m_PotentialDestinations.Add(call);
			}
			finally
			{
				UACore.Unlock(m_PotentialDestinations, "DE21317D-A460-4346-87F9-75C55CBDD0DD");
			}
		}

		public void RemovePotentialDestination(SipCall call)
		{
			UACore.Lock(m_PotentialDestinations, "1F82CAC6-BB26-41D7-9401-ACA2F3AA2ABD", "ZalriRex.SipServer.SipCall.m_PotentialDestinations");
			try
			{
				// Removes at most one entry per call.
				if (m_PotentialDestinations.Contains(call))
					m_PotentialDestinations.Remove(call);
			}
			finally
			{
				UACore.Unlock(m_PotentialDestinations, "1F82CAC6-BB26-41D7-9401-ACA2F3AA2ABD");
			}
		}
		public bool IsMatchingPotentialDestination(SipCall call)
		{
			UACore.Lock(m_PotentialDestinations, "87CE9291-219A-48D7-B72C-A1F82F9E4A74", "ZalriRex.SipServer.SipCall.m_PotentialDestinations");
			try
			{
				// Reads membership under the same lock used for adding and removing.
				if (m_PotentialDestinations.Contains(call))
					return true;
				else
					return false;
			}
			finally
			{
				UACore.Unlock(m_PotentialDestinations, "87CE9291-219A-48D7-B72C-A1F82F9E4A74");
			}
		}

		private void RemovePotentialDestinationAndCheckRoles(SipCall connected)
		{
			// The winner's role is read before locking; its integer value is the threshold for
			// pruning.
			int	roles = (int)connected.Role;
			
			try
			{
				UACore.Lock(m_PotentialDestinations, "3C4B01E9-DDD7-4764-AE6F-0ECE0D0C1869", "ZalriRex.SipServer.SipCall.m_PotentialDestinations");
				try
				{
					if (m_PotentialDestinations.Contains(connected))
						m_PotentialDestinations.Remove(connected);
					
					// Each remaining candidate whose role value is at least the threshold is
					// cleared with reason 845 and removed. Decrementing i keeps the next entry: in
					// [A, B, C], if B at index 1 is removed, i returns to 0 and then to 1, so C is
					// checked. Exceptions are swallowed.
					for (int i = 0; i < m_PotentialDestinations.Count; i++)
					{
						if ((int)m_PotentialDestinations[i].Role >= roles)
						{
							m_PotentialDestinations[i].Clear(845);
							m_PotentialDestinations.RemoveAt(i--);
						}
					}
				}
				finally
				{
					UACore.Unlock(m_PotentialDestinations, "3C4B01E9-DDD7-4764-AE6F-0ECE0D0C1869");
				}
			}
			catch
			{
			}
		}

		private string PotentialDestinationDescription
		{
			get
			{
				// Every ID is added after ", ", so IDs x and y give ", x, y" and an empty list
				// gives an empty string.
				string destinations = string.Empty;

				UACore.Lock(m_PotentialDestinations, "082E743B-D28C-463E-9553-6B0FC4F87F1B", "ZalriRex.SipServer.SipCall.m_PotentialDestinations");
				try
				{
					for (int i = 0; i < m_PotentialDestinations.Count; i++)
					{
						destinations = string.Format("{0}, {1}", destinations, m_PotentialDestinations[i].ID);
					}
				}
				finally
				{
					UACore.Unlock(m_PotentialDestinations, "082E743B-D28C-463E-9553-6B0FC4F87F1B");
				}
			
				return destinations;
			}
		}
		#endregion

	}
}
