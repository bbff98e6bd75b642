/*
 * Holds the headers of one SIP message as typed header objects plus a catch-all collection, and
 * converts between that form and a generic name/value header collection. Headers come in either
 * all at once through the constructor that takes an IHttpHeadersCollection or one at a time
 * through AddHeader. Both paths match each name case-insensitively against the full name and,
 * where one is defined, the compact name of each known header, and they send unmatched names to
 * Others. ToHttpHeaders walks the fields in a fixed order and writes them back out, taking compact
 * or full names from a process-wide setting. Every typed field starts as an empty instance, and
 * the expiry integer uses -1 for absent.
 */
using System;

namespace ZalriRex.ApplicationServer
{
	//CLASS: Sip Headers
	public class SipHeaders
	{
		/// <summary>
		/// Process-wide monitoring hook shared by every instance; it stays null when the
		/// application domain has no "Monitoring" entry or the entry is of another type.
		/// </summary>
		public static ZalriRex.ApplicationServer.Diagnostics.IMonitoring Monitoring;
		/// <summary>
		/// Runs once per application domain before the class is first used. Any exception from the
		/// lookup or the cast is swallowed, so a failure here never stops the type from loading and
		/// simply leaves Monitoring null.
		/// </summary>
		static SipHeaders()
		{
			try
			{
				Monitoring = (ZalriRex.ApplicationServer.Diagnostics.IMonitoring)AppDomain.CurrentDomain.GetData("Monitoring");
			}
			catch
			{
			}
		}

		/// <summary>
		/// Every typed header and collection gets an empty instance, so AddHeader and ToHttpHeaders
		/// can call members on them without null checks, and a header that never arrives stays in
		/// this empty state.
		/// </summary>
		public SipHeaders()
		{
			m_ViaHeader=new ViaHeaderCollection();
			m_FromHeader=new FromHeader();
			m_ToHeader=new ToHeader();
			m_CallIDHeader=new CallIDHeader();
			m_CSeqHeader=new CSeqHeader();
			m_ContactHeader=new ContactHeaderCollection();
			m_RouteHeader=new RouteHeaderCollection();
			m_RecordRouteHeader=new RecordRouteHeaderCollection();
			m_RequireHeader = new RequireHeader();
			m_ReferToHeader = new ReferToHeader();
            m_ReplacesHeader = new ReplacesHeader();
			m_SubjectHeader=new SubjectHeader();
			m_AuthorizationHeader=new AuthorizationHeader();
			m_ProxyAuthorizationHeader=new ProxyAuthorizationHeader();
			m_WwwAuthenticateHeader=new WWWAuthenticateHeader();
			m_ProxyAuthenticateHeader=new ProxyAuthenticateHeader();
			m_MaxForwardsHeader=new MaxForwardsHeader();
			m_Others=new HttpHeaders();
			m_ContentTypeHeader=new ContentTypeHeader();
            m_EventHeader = new EventHeader();
            m_AllowEventsHeader = new AllowEventsHeader();
            m_SubscriptionStateHeader = new SubscriptionStateHeader();
			// -1 marks Expires as absent; ToHttpHeaders writes the header only for values of zero
			// or more.
			m_Expires=-1;
		}

		/// <summary>
		/// Chaining to the parameterless constructor first means any known header missing from the
		/// input keeps its empty default rather than being null.
		/// </summary>
		public SipHeaders(IHttpHeadersCollection headers) : this()
		{
			m_Others=new HttpHeaders();
			// Walks the input by position with the count taken from Keys.Length, so the indexer
			// and the key list must cover the same entries.
			for(int nLoopHeaders=headers.Keys.Length,i=0; i<nLoopHeaders; i++)
			{
				IHttpHeader CurrentHeader=headers[i];
				// Each branch compares against the compact and full names with OrdinalIgnoreCase,
				// so either spelling in any letter case lands here. Every branch builds a fresh
				// object, so when two entries carry the same header name, the later one replaces
				// the earlier instead of being merged.
				if(CurrentHeader.Name.Equals(ViaHeaderCollection.CompactHeaderName,StringComparison.OrdinalIgnoreCase) ||
					CurrentHeader.Name.Equals(ViaHeaderCollection.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_ViaHeader=new ViaHeaderCollection(CurrentHeader);
				}
				else if(CurrentHeader.Name.Equals(ContactHeaderCollection.CompactHeaderName,StringComparison.OrdinalIgnoreCase) ||
					CurrentHeader.Name.Equals(ContactHeaderCollection.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_ContactHeader=new ContactHeaderCollection(CurrentHeader);
				}
				else if(CurrentHeader.Name.Equals(CallIDHeader.CompactHeaderName,StringComparison.OrdinalIgnoreCase) ||
					CurrentHeader.Name.Equals(CallIDHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_CallIDHeader=new CallIDHeader(CurrentHeader);
				}
				else if(CurrentHeader.Name.Equals(CSeqHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					// Only the full CSeq name is checked for this header, as for several headers
					// below, so any other spelling falls through to m_Others.
					m_CSeqHeader=new CSeqHeader(CurrentHeader);
				}
				else if(CurrentHeader.Name.Equals(ToHeader.CompactHeaderName,StringComparison.OrdinalIgnoreCase)||CurrentHeader.Name.Equals(ToHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_ToHeader=new ToHeader(CurrentHeader);
				}
				else if(CurrentHeader.Name.Equals(FromHeader.CompactHeaderName,StringComparison.OrdinalIgnoreCase)||CurrentHeader.Name.Equals(FromHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_FromHeader=new FromHeader(CurrentHeader);
				}
				else if(CurrentHeader.Name.Equals("expires",StringComparison.OrdinalIgnoreCase))
				{
					// int.Parse throws on null, non-numeric or out-of-range text, and each of
					// those cases resets Expires to -1. For example, "3600" gives 3600, while
					// "soon" and "99999999999" both give -1. "-5" parses to -5, which
					// ToHttpHeaders later skips because it is below zero.
					try
					{
						m_Expires=int.Parse(CurrentHeader.Value);
					}
					catch
					{
						m_Expires=-1;
					}
				}
				else if(CurrentHeader.Name.Equals(ContentTypeHeader.CompactHeaderName,StringComparison.OrdinalIgnoreCase)||CurrentHeader.Name.Equals(ContentTypeHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_ContentTypeHeader=new ContentTypeHeader(CurrentHeader);
				}
				else if(CurrentHeader.Name.Equals(RequireHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_RequireHeader = new RequireHeader(CurrentHeader);
				}
				else if(CurrentHeader.Name.Equals(ReferToHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_ReferToHeader = new ReferToHeader(CurrentHeader);
				}
                else if (CurrentHeader.Name.Equals(ReplacesHeader.HeaderName, StringComparison.OrdinalIgnoreCase))
                {
                    m_ReplacesHeader = new ReplacesHeader(CurrentHeader);
                }
				else if(CurrentHeader.Name.Equals(SubjectHeader.CompactHeaderName,StringComparison.OrdinalIgnoreCase)||CurrentHeader.Name.Equals(SubjectHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_SubjectHeader=new SubjectHeader(CurrentHeader);
				}
				else if(CurrentHeader.Name.Equals(AuthorizationHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_AuthorizationHeader=new AuthorizationHeader(CurrentHeader);
				}
				else if(CurrentHeader.Name.Equals(WWWAuthenticateHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_WwwAuthenticateHeader=new WWWAuthenticateHeader(CurrentHeader);
				}
				else if(CurrentHeader.Name.Equals(ProxyAuthenticateHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_ProxyAuthenticateHeader=new ProxyAuthenticateHeader(CurrentHeader);
				}
				else if(CurrentHeader.Name.Equals(ProxyAuthorizationHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_ProxyAuthorizationHeader=new ProxyAuthorizationHeader(CurrentHeader);
				}
				else if(CurrentHeader.Name.Equals(MaxForwardsHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_MaxForwardsHeader=new MaxForwardsHeader(CurrentHeader);
				}
				else if(CurrentHeader.Name.Equals(RouteHeaderCollection.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_RouteHeader=new RouteHeaderCollection(CurrentHeader);
				}
				else if(CurrentHeader.Name.Equals(RecordRouteHeaderCollection.HeaderName,StringComparison.OrdinalIgnoreCase))
				{
					m_RecordRouteHeader=new RecordRouteHeaderCollection(CurrentHeader);
				}
                else if (CurrentHeader.Name.Equals(EventHeader.CompactHeaderName, StringComparison.OrdinalIgnoreCase)
                    || CurrentHeader.Name.Equals(EventHeader.HeaderName, StringComparison.OrdinalIgnoreCase))
                {
                    // Event and Allow-Events accept both spellings, while Subscription-State below
                    // is matched by its full name only.
                    m_EventHeader = new EventHeader(CurrentHeader);
                }
                else if (CurrentHeader.Name.Equals(AllowEventsHeader.CompactHeaderName, StringComparison.OrdinalIgnoreCase)
                    || CurrentHeader.Name.Equals(AllowEventsHeader.HeaderName, StringComparison.OrdinalIgnoreCase))
                {
                    m_AllowEventsHeader = new AllowEventsHeader(CurrentHeader);
                }
                else if (CurrentHeader.Name.Equals(SubscriptionStateHeader.HeaderName, StringComparison.OrdinalIgnoreCase))
                {
                    m_SubscriptionStateHeader = new SubscriptionStateHeader(CurrentHeader);
                }
				else
				{
					// Anything not matched above is kept in m_Others, and ToHttpHeaders copies it
					// back out by its stored name and value.
					m_Others.Add(CurrentHeader);
				}
			}
		}

		private ViaHeaderCollection m_ViaHeader;
		/// <summary>
		/// Via and the typed properties below hand out and accept the field itself with no
		/// validation. ToHttpHeaders reads members of every typed header without null checks, so
		/// assigning null to one makes a later ToHttpHeaders call throw.
		/// </summary>
		public ViaHeaderCollection Via
		{
			get	{return m_ViaHeader;}
			set	{m_ViaHeader = value;}
		}

		private FromHeader m_FromHeader;
		public FromHeader From
		{
			get	{return m_FromHeader;}
			set	{m_FromHeader = value;}
		}

		private ToHeader m_ToHeader;
		public ToHeader To
		{
			get	{return m_ToHeader;}
			set	{m_ToHeader = value;}
		}

		private CallIDHeader m_CallIDHeader;
		public CallIDHeader CallID
		{
			get	{return m_CallIDHeader;}
			set	{m_CallIDHeader = value;}
		}

		private CSeqHeader m_CSeqHeader;
		public CSeqHeader CSeq
		{
			get	{return m_CSeqHeader;}
			set	{m_CSeqHeader = value;}
		}

		private ContactHeaderCollection m_ContactHeader;
		/// <summary>
		/// Contact is a collection like Via, Route and RecordRoute: AddHeader appends to it, and
		/// ToHttpHeaders writes one header entry per element.
		/// </summary>
		public ContactHeaderCollection Contact
		{
			get	{return m_ContactHeader;}
			set	{m_ContactHeader = value;}
		}

		private RouteHeaderCollection m_RouteHeader;
		public RouteHeaderCollection Route
		{
			get	{return m_RouteHeader;}
			set	{m_RouteHeader = value;}
		}

		private RecordRouteHeaderCollection m_RecordRouteHeader;
		public RecordRouteHeaderCollection RecordRoute
		{
			get	{return m_RecordRouteHeader;}
			set	{m_RecordRouteHeader = value;}
		}

		private RequireHeader m_RequireHeader;
		public RequireHeader Require
		{
			get { return m_RequireHeader; }
			set { m_RequireHeader = value; }
		}

		private ReferToHeader m_ReferToHeader;
		public ReferToHeader ReferTo
		{
			get { return m_ReferToHeader; }
			set { m_ReferToHeader = value; }
		}

        private ReplacesHeader m_ReplacesHeader;
        public ReplacesHeader Replaces
        {
            get { return m_ReplacesHeader; }
            set { m_ReplacesHeader = value; }
        }

		private SubjectHeader m_SubjectHeader;
		public SubjectHeader Subject
		{
			get	{return m_SubjectHeader;}
			set	{m_SubjectHeader = value;}
		}

		private AuthorizationHeader m_AuthorizationHeader;
		public AuthorizationHeader Authorization
		{
			get	{return m_AuthorizationHeader;}
			set	{m_AuthorizationHeader = value;}
		}

		private ProxyAuthorizationHeader m_ProxyAuthorizationHeader;
		public ProxyAuthorizationHeader ProxyAuthorization
		{
			get	{return m_ProxyAuthorizationHeader;}
			set	{m_ProxyAuthorizationHeader = value;}
		}

		private WWWAuthenticateHeader m_WwwAuthenticateHeader;
		public WWWAuthenticateHeader WWWAuthenticate
		{
			get	{return m_WwwAuthenticateHeader;}
			set	{m_WwwAuthenticateHeader= value;}
		}

		private ProxyAuthenticateHeader m_ProxyAuthenticateHeader;
		public ProxyAuthenticateHeader ProxyAuthenticate
		{
			get	{return m_ProxyAuthenticateHeader;}
			set	{m_ProxyAuthenticateHeader = value;}
		}

		private ContentTypeHeader m_ContentTypeHeader;
		public ContentTypeHeader ContentType
		{
			get	{return m_ContentTypeHeader;}
			set	{m_ContentTypeHeader = value;}
		}

		private MaxForwardsHeader m_MaxForwardsHeader;
		public MaxForwardsHeader MaxForwards
		{
			get	{return m_MaxForwardsHeader;}
			set	{m_MaxForwardsHeader = value;}
		}

		private IHttpHeadersCollection m_Others;
		/// <summary>
		/// The reference is read-only, but the collection it points to still accepts Add calls.
		/// Anything added to it is written out by ToHttpHeaders right after the Contact entries.
		/// </summary>
		public IHttpHeadersCollection Others
		{
			get	{return m_Others;}
		}

		private int m_Expires;
		/// <summary>
		/// A plain integer rather than a header object; -1 means absent, and any negative value is
		/// left out by ToHttpHeaders.
		/// </summary>
		public int Expires
		{
			get {return m_Expires;}
			set {m_Expires=value;}
		}

        private EventHeader m_EventHeader;
        public EventHeader Event
        {
            get { return m_EventHeader; }
            set { m_EventHeader = value; }
        }

        private AllowEventsHeader m_AllowEventsHeader;
        public AllowEventsHeader AllowEvents
        {
            get { return m_AllowEventsHeader; }
            set { m_AllowEventsHeader = value; }
        }

        private SubscriptionStateHeader m_SubscriptionStateHeader;
        /// <summary>
        /// Its Value holds only the state without the ';' parameters, which ToString appends;
        /// ToHttpHeaders tests Value but writes ToString.
        /// </summary>
        public SubscriptionStateHeader SubscriptionState
        {
            get { return m_SubscriptionStateHeader; }
            set { m_SubscriptionStateHeader = value; }
        }

		//METHOD: Add Header
		public void AddHeader(string headerName, string headerValue)
		{
			// Adds one header given as a name and a value, using the same case-insensitive name
			// matching as the collection constructor. Values for Via, Contact, Route and
			// Record-Route are appended to the existing collections, so repeated calls build up a
			// list. Every other known header is replaced by a new object parsed from the value. A
			// null headerName throws NullReferenceException at this first Equals call.
			if(headerName.Equals(ViaHeaderCollection.CompactHeaderName,StringComparison.OrdinalIgnoreCase) ||
				headerName.Equals(ViaHeaderCollection.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_ViaHeader.Add(headerValue);
			}
			else if(headerName.Equals(ContactHeaderCollection.CompactHeaderName,StringComparison.OrdinalIgnoreCase) ||
				headerName.Equals(ContactHeaderCollection.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_ContactHeader.Add(headerValue);
			}
			else if(headerName.Equals(CallIDHeader.CompactHeaderName,StringComparison.OrdinalIgnoreCase) ||
				headerName.Equals(CallIDHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				// Single-valued headers are rebuilt from the raw string through each header's
				// string constructor, and the previous object is discarded.
				m_CallIDHeader=new CallIDHeader(headerValue);
			}
			else if(headerName.Equals(CSeqHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_CSeqHeader=new CSeqHeader(headerValue);
			}
			else if(headerName.Equals(ToHeader.CompactHeaderName,StringComparison.OrdinalIgnoreCase)||headerName.Equals(ToHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_ToHeader=new ToHeader(headerValue);
			}
			else if(headerName.Equals(FromHeader.CompactHeaderName,StringComparison.OrdinalIgnoreCase)||headerName.Equals(FromHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_FromHeader=new FromHeader(headerValue);
			}
			else if(headerName.Equals("expires",StringComparison.OrdinalIgnoreCase))
			{
				// Uses the same parsing rule as the constructor: text that int.Parse rejects sets
				// Expires to -1 instead of keeping its earlier value.
				try
				{
					m_Expires=int.Parse(headerValue);
				}
				catch
				{
					m_Expires=-1;
				}
			}
			else if(headerName.Equals(ContentTypeHeader.CompactHeaderName,StringComparison.OrdinalIgnoreCase)||headerName.Equals(ContentTypeHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_ContentTypeHeader=new ContentTypeHeader(headerValue);
			}
			else if(headerName.Equals(RequireHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_RequireHeader = new RequireHeader(headerValue);
			}
			else if(headerName.Equals(ReferToHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_ReferToHeader = new ReferToHeader(headerValue);
			}
			else if(headerName.Equals(ReplacesHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_ReplacesHeader = new ReplacesHeader(headerValue);
			}
			else if(headerName.Equals(SubjectHeader.CompactHeaderName,StringComparison.OrdinalIgnoreCase)||headerName.Equals(SubjectHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_SubjectHeader=new SubjectHeader(headerValue);
			}
			else if(headerName.Equals(AuthorizationHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_AuthorizationHeader=new AuthorizationHeader(headerValue);
			}
			else if(headerName.Equals(ProxyAuthorizationHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_ProxyAuthorizationHeader=new ProxyAuthorizationHeader(headerValue);
			}
			else if(headerName.Equals(WWWAuthenticateHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_WwwAuthenticateHeader=new WWWAuthenticateHeader(headerValue);
			}
			else if(headerName.Equals(ProxyAuthenticateHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_ProxyAuthenticateHeader=new ProxyAuthenticateHeader(headerValue);
			}
			else if(headerName.Equals(MaxForwardsHeader.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_MaxForwardsHeader=new MaxForwardsHeader(headerValue);
			}
			else if(headerName.Equals(RouteHeaderCollection.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				// The collection constructor replaces the Route collection with a new one, but
				// this branch appends, so a message built through AddHeader can carry several
				// Route values.
				m_RouteHeader.Add(headerValue);
			}
			else if(headerName.Equals(RecordRouteHeaderCollection.HeaderName,StringComparison.OrdinalIgnoreCase))
			{
				m_RecordRouteHeader.Add(headerValue);
			}
            else if (headerName.Equals(EventHeader.CompactHeaderName, StringComparison.OrdinalIgnoreCase)
                || headerName.Equals(EventHeader.HeaderName, StringComparison.OrdinalIgnoreCase))
            {
                m_EventHeader = new EventHeader(headerValue);
            }
            else if (headerName.Equals(AllowEventsHeader.CompactHeaderName, StringComparison.OrdinalIgnoreCase)
                || headerName.Equals(AllowEventsHeader.HeaderName, StringComparison.OrdinalIgnoreCase))
            {
                m_AllowEventsHeader = new AllowEventsHeader(headerValue);
            }
            else if (headerName.Equals(SubscriptionStateHeader.HeaderName, StringComparison.OrdinalIgnoreCase))
            {
                m_SubscriptionStateHeader = new SubscriptionStateHeader(headerValue);
            }
			else
			{
				// Unknown names go into m_Others by name and value, to be copied out again by
				// ToHttpHeaders.
				m_Others.Add(headerName, headerValue);
			}
		}

		/// <summary>
		/// Builds a new HttpHeaders on every call from the current fields in a fixed order. In the
		/// compact branch that order is Via, Route, Record-Route, From, To, Call-ID, CSeq,
		/// Max-Forwards, Contact, the Others entries, the optional headers, expires, and finally
		/// the four authentication headers. Optional headers are written only when their Value is
		/// non-empty, so the empty defaults set by the constructor add nothing.
		/// </summary>
		public HttpHeaders ToHttpHeaders()
		{
			HttpHeaders result=new HttpHeaders();
			// A global configuration flag picks the spelling for the whole message. Route,
			// Record-Route, CSeq, Max-Forwards, Require, Refer-To, Replaces, Subscription-State
			// and the authentication headers use their full name in both branches.
			if(ZalriRex.ApplicationServer.Configuration.SipSettingsContainer.CompactHeaders)
			{
				// Each collection element becomes its own entry in index order, so a Via
				// collection with two elements gives two Via entries, element 0 first.
				for(int i=0; i<m_ViaHeader.Count; i++)
					result.Add(ViaHeaderCollection.CompactHeaderName, m_ViaHeader[i].ToString());
				for(int i=0; i<m_RouteHeader.Count; i++)
					result.Add(RouteHeaderCollection.HeaderName, m_RouteHeader[i].ToString());
				for(int i=0; i<m_RecordRouteHeader.Count; i++)
					result.Add(RecordRouteHeaderCollection.HeaderName, m_RecordRouteHeader[i].ToString());
				result.Add(FromHeader.CompactHeaderName, m_FromHeader.ToString());
				result.Add(ToHeader.CompactHeaderName, m_ToHeader.ToString());
				result.Add(CallIDHeader.CompactHeaderName, m_CallIDHeader.ToString());
				result.Add(CSeqHeader.HeaderName, m_CSeqHeader.ToString());
				// Max-Forwards and Content-Type are tested with IsNullOrEmpty, which allows a null
				// Value. The other optional headers read Value.Length, so they expect a non-null
				// Value.
				if(!string.IsNullOrEmpty(m_MaxForwardsHeader.Value))result.Add(MaxForwardsHeader.HeaderName, m_MaxForwardsHeader.ToString());
				for(int i=0; i<m_ContactHeader.Count; i++)
					result.Add(ContactHeaderCollection.CompactHeaderName, m_ContactHeader[i].ToString());

				// Unrecognised headers are copied by name and value exactly as stored, so they
				// keep their own spelling whatever the compact setting is.
				for(int i=0; i<m_Others.Keys.Length; i++)
					result.Add(m_Others[i].Name,m_Others[i].Value);

				if(m_RequireHeader.Value.Length>0)
					result.Add(RequireHeader.HeaderName,m_RequireHeader.ToString());				
				if(m_ReferToHeader.Value.Length>0)
					result.Add(ReferToHeader.HeaderName, m_ReferToHeader.ToString());
				if(m_ReplacesHeader.Value.Length > 0)
					result.Add(ReplacesHeader.HeaderName, m_ReplacesHeader.ToString());
				if(m_SubjectHeader.Value.Length>0)
					result.Add(SubjectHeader.CompactHeaderName,m_SubjectHeader.ToString());
				// Content-Type is written from Value, while the other typed headers are written
				// through ToString.
				if(!string.IsNullOrEmpty(m_ContentTypeHeader.Value))
					result.Add(ContentTypeHeader.CompactHeaderName,m_ContentTypeHeader.Value);
                if (m_EventHeader.Value.Length > 0)
                    result.Add(EventHeader.CompactHeaderName, m_EventHeader.ToString());
                if (m_AllowEventsHeader.Value.Length > 0)
                    result.Add(AllowEventsHeader.CompactHeaderName, m_AllowEventsHeader.ToString());
                // The test looks only at the bare state, but ToString adds the parameters. State
                // "active" with parameters is written as "active", then ";", then the parameter
                // text. A header that has parameters but an empty state is left out.
                if (m_SubscriptionStateHeader.Value.Length > 0)
                    result.Add(SubscriptionStateHeader.HeaderName, m_SubscriptionStateHeader.ToString());

				// expires is written under the lowercase literal name in both branches. A value of
				// 0 is written as "0", while -1 and other negative values are omitted.
				if(m_Expires>=0)result.Add("expires",m_Expires.ToString());

				if(m_AuthorizationHeader.Value.Length>0)
					result.Add(AuthorizationHeader.HeaderName,m_AuthorizationHeader.ToString());
				if(m_ProxyAuthorizationHeader.Value.Length>0)
					result.Add(ProxyAuthorizationHeader.HeaderName,m_ProxyAuthorizationHeader.ToString());
				if(m_WwwAuthenticateHeader.Value.Length>0)
					result.Add(WWWAuthenticateHeader.HeaderName,m_WwwAuthenticateHeader.ToString());
				if(m_ProxyAuthenticateHeader.Value.Length>0)
					result.Add(ProxyAuthenticateHeader.HeaderName,m_ProxyAuthenticateHeader.ToString());
			}
			else
			{
				// Full-name branch: each header it writes uses the class's HeaderName instead of
				// the compact name.
				for(int i=0; i<m_ViaHeader.Count; i++)
					result.Add(ViaHeaderCollection.HeaderName, m_ViaHeader[i].ToString());
				for(int i=0; i<m_RouteHeader.Count; i++)
					result.Add(RouteHeaderCollection.HeaderName, m_RouteHeader[i].ToString());
				result.Add(FromHeader.HeaderName, m_FromHeader.ToString());
				result.Add(ToHeader.HeaderName, m_ToHeader.ToString());
				result.Add(CallIDHeader.HeaderName, m_CallIDHeader.ToString());
				result.Add(CSeqHeader.HeaderName, m_CSeqHeader.ToString());
				if(!string.IsNullOrEmpty(m_MaxForwardsHeader.Value))result.Add(MaxForwardsHeader.HeaderName, m_MaxForwardsHeader.ToString());
				for(int i=0; i<m_ContactHeader.Count; i++)
					result.Add(ContactHeaderCollection.HeaderName, m_ContactHeader[i].ToString());

				for(int i=0; i<m_Others.Keys.Length; i++)
					result.Add(m_Others[i].Name,m_Others[i].Value);

				if(m_RequireHeader.Value.Length>0)
					result.Add(RequireHeader.HeaderName,m_RequireHeader.ToString());				
				if(m_ReferToHeader.Value.Length>0)
					result.Add(ReferToHeader.HeaderName, m_ReferToHeader.ToString());
                if (m_ReplacesHeader.Value.Length > 0)
                    result.Add(ReplacesHeader.HeaderName, m_ReplacesHeader.ToString());
				if(m_SubjectHeader.Value.Length>0)
					result.Add(SubjectHeader.HeaderName,m_SubjectHeader.ToString());
				if(!string.IsNullOrEmpty(m_ContentTypeHeader.Value))
					result.Add(ContentTypeHeader.HeaderName,m_ContentTypeHeader.Value);
                if (m_EventHeader.Value.Length > 0)
                    result.Add(EventHeader.HeaderName, m_EventHeader.ToString());
                if (m_AllowEventsHeader.Value.Length > 0)
                    result.Add(AllowEventsHeader.HeaderName, m_AllowEventsHeader.ToString());
                if (m_SubscriptionStateHeader.Value.Length > 0)
                    result.Add(SubscriptionStateHeader.HeaderName, m_SubscriptionStateHeader.ToString());

				if(m_Expires>=0)result.Add("expires",m_Expires.ToString());

				if(m_AuthorizationHeader.Value.Length>0)
					result.Add(AuthorizationHeader.HeaderName,m_AuthorizationHeader.ToString());
				if(m_ProxyAuthorizationHeader.Value.Length>0)
					result.Add(ProxyAuthorizationHeader.HeaderName,m_ProxyAuthorizationHeader.ToString());
				if(m_WwwAuthenticateHeader.Value.Length>0)
					result.Add(WWWAuthenticateHeader.HeaderName,m_WwwAuthenticateHeader.ToString());
				if(m_ProxyAuthenticateHeader.Value.Length>0)
					result.Add(ProxyAuthenticateHeader.HeaderName,m_ProxyAuthenticateHeader.ToString());
			}
			// Each call returns a newly built collection made from the current field values.
			return result;
		}
	}
}
