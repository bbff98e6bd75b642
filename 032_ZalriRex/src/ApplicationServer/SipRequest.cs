/*
 * Holds SIP requests and the named string properties carried with them. ConversationProperties
 * stores those properties, and most of its members lock the instance. AddHeader and FromUri fill
 * it from x-cr- headers, unpacking x-cr-var through PreprocessPropertyString. AddPropertiesHeader
 * writes it back as x-cr- headers plus one x-cr-var header built from EncodedString. SipRequest
 * adds a parsed request line, a send target and retry state to SipMessage; FromUri builds an
 * outgoing request from a SIP URI and channel settings, and FromOther copies a request.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.Serialization;
using System.Net;

using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.ApplicationServer
{
	/// <CodeInfo>
	/// Level 8
	/// Type       : Class
	/// Description: Permet de stocker 
	/// Notes      :
	/// </CodeInfo>
	[Serializable]
	public class ConversationProperties : NameObjectCollectionBase, IConversationProperties
	{
		// Constructor
		protected ConversationProperties(SerializationInfo info, StreamingContext context) : base(info, context)
		{}

		public ConversationProperties()
		{}

		public void Load(NameValueCollection data)
		{
			lock(this)
			{
				foreach (string s in data)
				{
					if (data[s] == null)
					{
						Add(s,string.Empty);
					}
					else
					{
						Add(s, data[s]);

						// This section saves some time
						// By computing caller's IP and Port for standard CE feature.
						if (s.Equals("CRIVRlan", StringComparison.OrdinalIgnoreCase))
							Add("x-cr-lan" , data[s].Split(' ')[0]);
						else if (s.Equals("CRIVRmon", StringComparison.OrdinalIgnoreCase))
							Add("x-cr-mon" , data[s].Split(' ')[0]);
					}
				}
			}
		}

		/// <summary>
		/// Splits on commas, semicolons, CR and LF, dropping empty pieces, then cuts each piece at
		/// its first colon into a name and a URI-unescaped value. A piece with no colon gets an
		/// empty value, and data must not be null.
		/// </summary>
		public static NameValueCollection PreprocessPropertyString(string data)
		{
			// Removes useless data from the CRIVRVar headers
			NameValueCollection tempcol = new NameValueCollection();

			string[] properties = data.Split(new char[]{',' , '\n', '\r', ';'},StringSplitOptions.RemoveEmptyEntries);
			for(int i = 0 ; i < properties.Length ; i++)
			{
				// Example: "a:1%202;b,u:x:y" gives a="1 2", b="" and u="x:y".
				// NameValueCollection.Add joins a repeated name, so "a:1,a:2" gives a="1,2".
				string[] value_infos = properties[i].Split(new char[]{':'},2);
				if(value_infos.Length > 1)
				{
					tempcol.Add(value_infos[0], Uri.UnescapeDataString(value_infos[1]));
				}
				else
				{
					tempcol.Add(value_infos[0], string.Empty);
				}
			}
			return tempcol;
		}

		/// <summary>
		/// BaseSet replaces an existing key's value, so adding a name twice keeps only the last
		/// value.
		/// </summary>
		public void Add(string name, string value)
		{
			lock(this)
			{
				BaseSet(name , value);
			}
		}

		public void Clear()
		{
			lock(this)
			{
				BaseClear();
			}
		}

		/// <summary>
		/// Incoming values win on a key clash; a multi-valued key arrives as its values joined by
		/// commas.
		/// </summary>
		public void Merge(NameValueCollection properties)
		{
			lock(this)
			{
				for(int i = 0; i < properties.Count ; i++)
				{
					string key = properties.GetKey(i);
					BaseSet(key , properties[i]);
				}
			}
		}

		/// <summary>
		/// Same overwrite rule as above; only this instance is locked while properties is read by
		/// index.
		/// </summary>
		public void Merge(ConversationProperties properties)
		{
			lock(this)
			{
				for(int i = 0 ; i < properties.Count ; i++)
				{
					string key = properties.BaseGetKey(i);
					BaseSet(key, properties[i]);	// Prendre la derniere valeur.
				}
			}
		}

		/// <summary>
		/// Returns a new collection of the entries here that toSubstract lacks or holds with a
		/// different value, and changes neither instance. Example: {a=1, b=2, c=3} minus {a=1, b=5}
		/// gives {b=2, c=3}. An exception is traced and ends the scan, returning what was gathered
		/// so far.
		/// </summary>
		public ConversationProperties Subtract(ConversationProperties toSubstract)
		{
			ConversationProperties subtract = new ConversationProperties();

			try
			{
				for (int i = 0; i < this.Count; i++)
				{
					string key = BaseGetKey(i);
					string val = toSubstract[key];

					if (val != null)
					{
						if (!val.Equals( BaseGet(i) ))
						{
							subtract.Add(key, this.BaseGet(i) as string);
						}
					}
					else
					{
						if (this.BaseGet(i) != null)
						{
							subtract.Add(key, BaseGet(i) as string);
						}
					}
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.ToString());
			}

			return subtract;
		}

		public string ToString(string separator)
		{
			return ToString(separator, null);
		}

		/// <summary>
		/// Prepends each "key=value" plus separator, so entries come out in reverse stored order
		/// with a trailing separator: {a=1, b=2} with "|" gives "b=2|a=1|". Keys listed in
		/// tofilterOut, matched case-sensitively, are skipped; a null list, as the one-argument
		/// overload passes, skips none.
		/// </summary>
		public string ToString(string separator, params string[] tofilterOut)
		{
			string toReturn = string.Empty;
			lock(this)
			{
				if (tofilterOut != null)
				{
					for (int i = 0 ; i < Count ; i++)
					{
						string key = BaseGetKey(i);

						bool filterout = false;

						foreach (string toremove in tofilterOut)
						{
							if (key.Equals(toremove))
							{
								filterout = true;
								break;
							}
						}

						if (filterout)
							continue;

						toReturn = key + "=" + BaseGet(i) + separator + toReturn;
					}
				}
				else
				{
					for(int i =0 ; i < Count ; i++)
					{
						toReturn = BaseGetKey(i) + "=" + BaseGet(i) + separator + toReturn;
					}
				}
			}

			return toReturn;
		}

		public override string ToString()
		{
			return ToString("|");
		}
			
		public override int Count
		{
			get
			{
				return base.Count;
			}
		}

		/// <summary>
		/// Key at index, in the same order as the int indexer.
		/// </summary>
		public string PropertyName(int index)
		{
			return this.BaseGetKey(index);
		}

		/// <summary>
		/// Returns the value at index as text, or null for a null value after writing a trace line
		/// naming its key.
		/// </summary>
		public string this[int index]
		{
			get
			{
				object val = BaseGet(index);

				if (val != null)
				{
					return this.BaseGet(index).ToString();
				}
				else
				{
					System.Diagnostics.Trace.WriteLine(string.Format("Property {0} has null value", BaseGetKey(index)), "SipRequest");
					return null;
				}
			}
            // Setter is omitted for a reason.
            // It's just easier to use the setter using the key (instead of the index), so i'll do this all the time.
		}

		/// <summary>
		/// Gives null both for a missing key and for a null value; the setter adds or replaces like
		/// Add.
		/// </summary>
		public string this[string key]
		{
			get
			{
				object val = BaseGet(key);
				if (val != null)
					return val.ToString();
				else
					return null;
			}
			set
			{
				this.BaseSet(key, value);
			}
		}

		/// <summary>
		/// True only for a key with a non-null value; any exception gives false.
		/// </summary>
		public bool Contains(string key)
		{
			try
			{
				object val = BaseGet(key);
				return (val == null) ? false : true;
			}
			catch
			{
				return false;
			}
		}

		//Encode all the properties in a String Properties approved (property1:value1,property2:value2...)
		public string EncodedString
		{
			get
			{
				// I encode the properties in a string like in CRIVR headers : property1:value1,property2:value2
				// So I have to escape the values
				ArrayList encode = new ArrayList();

				lock(this)
				{
					for (int i = 0; i < Count; i++)
					{
						if (!BaseGetKey(i).StartsWith("x-cr-", StringComparison.OrdinalIgnoreCase))
							encode.Add(BaseGetKey(i) + ":" + Uri.EscapeDataString(this[i]));
					}
				}
				return string.Join(",", (string[])encode.ToArray(typeof(string)));
			}
		}

		public void Remove(string property)
		{
			lock(this)
			{
				try
				{
					BaseRemove(property);
				}
				catch{}
			}
		}

		/// <summary>
		/// Copies without locking. A null value throws on ToString and the empty catch skips that
		/// entry, so it is absent from the result.
		/// </summary>
		public NameValueCollection ToNameValueCollection()
		{
			NameValueCollection namevaluepairs = new NameValueCollection();
			for (int i = 0; i < Count; i++)
			{
				try
				{
					namevaluepairs.Add(BaseGetKey(i), BaseGet(i).ToString());
				}
				catch{}
			}
			return namevaluepairs;
		}
	}
}
namespace ZalriRex.ApplicationServer
{
    using ZalriRex.ApplicationServer.Configuration;
    using ZalriRex.ApplicationServer.Diagnostics;
    
	/// <CodeInfo>
	/// Level 8
	/// Type       : Class
	/// Description: classe que permet de représenter un paquet SIP
	/// Notes      :
	/// </CodeInfo>
	public class SipRequest : SipMessage
	{
        /// <summary>
        /// Représente un paramètre d'envoi.
        /// </summary>
        public class SendingParam 
        {
            private System.Net.IPAddress m_Address = System.Net.IPAddress.None;
            private int m_Port;
            private Protocol m_Transport;
            private int m_Ttl;
            private string m_Channel;

            /// <summary>
            /// Channel-only target: the address stays IPAddress.None, port and Ttl stay 0, and
            /// Transport is default(Protocol).
            /// </summary>
            public SendingParam(string channel)
            {
                m_Channel = channel;
            }

            /// <summary>
            /// Keeps the first address DNS returns for address; a failed lookup leaves
            /// IPAddress.None. Transport defaults to UDP, Ttl to 1 and Channel to empty.
            /// </summary>
            public SendingParam(string address,int port)
            {
                try
                {
                    m_Address = System.Net.Dns.GetHostAddresses(address)[0];
                }
                catch
                {}
                m_Port = port;
                m_Transport = ZalriRex.ApplicationServer.Protocol.UDP;
                m_Ttl = 1;
                m_Channel = string.Empty;
            }

            /// <summary>
            /// The transport is parsed as a case-insensitive enum name; an empty or unknown name
            /// keeps UDP.
            /// </summary>
            public SendingParam(string address , int port, string transport) : this (address,port)
            {
                if (!string.IsNullOrEmpty(transport))
                {
                    try
                    {
                        m_Transport = (Protocol)Enum.Parse(typeof(Protocol), transport , true );
                    }
                    catch
                    {}
                }
            }

            public SendingParam(string address, int port, Protocol transport) : this(address,port)
            {
                m_Transport = transport;
            }

            public SendingParam(string address, int port, Protocol transport,int ttl) : this(address, port, transport)
            {
                m_Ttl = ttl;
            }

            public System.Net.IPAddress Address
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

            public string StringAddress
            {
                get
                {
                    return m_Address.ToString();
                }
            }

            public int Port
            {
                get
                {
                    return m_Port;
                }
                set
                {
                    m_Port = value;
                }
            }

            public Protocol Transport
            {
                get
                {
                    return m_Transport;
                }
                set
                {
                    m_Transport = value;
                }
            }

            public int Ttl
            {
                get
                {
                    return m_Ttl;
                }
            }

            public string Channel
            {
                get
                {
                    return m_Channel;
                }
                set
                {
                    m_Channel = value;
                }
            }

            public override string ToString()
            {
                return m_Address + " " + m_Port + " " + m_Channel;
            }  

            public void FromString(string strHostPort)
            {
                string[] values = strHostPort.Split(':');

                if (values.Length != 2)
                    return;

                System.Net.IPAddress.TryParse(values[0],out m_Address);
                int.TryParse(values[1], out m_Port);
            }

        }

		/// <summary>
		/// NONE (0) is what a RequestLineInfo parsed from a line keeps when its method text doesn't
		/// parse.
		/// </summary>
		public enum Method
		{
			NONE	 = 0,
			REGISTER = 1,
			INVITE	 = 2,
			OPTIONS	 = 3,
			ACK		 = 4,
			BYE		 = 5,
			CANCEL	 = 6,
			MESSAGE  = 7,
			INFO     = 8,
			SUBSCRIBE= 9,
			NOTIFY   = 10,
			REFER	 = 11
		}
	
		/// <summary>
		/// Représente une Request Line SIP dans un une trame
		/// Method SP Request-URI SP SIP-Version CRLF
		/// </summary>
		public class RequestLineInfo
		{
			private Method m_Method;
			private SipURI  m_Uri;
			private string  m_Version;

			public RequestLineInfo()
			{
				m_Method = Method.NONE;
				m_Uri = new SipURI();
				m_Version = "SIP/2.0";
			}

			public RequestLineInfo(Method method, SipURI uri, string version)
			{
				m_Method = method;
				m_Uri = uri;
				m_Version = version;
			}

			public RequestLineInfo(Method method, SipURI uri) : this (method, uri,"SIP/2.0")
			{
			}

			/// <summary>
			/// Fields the line lacks keep their zero values: Method is NONE, and URI and Version
			/// are null.
			/// </summary>
			public RequestLineInfo(string rawline)
			{
				Rawline = rawline;
			}

			public Method Method
			{
				get
				{
					return m_Method;
				}
				set
				{
					m_Method = value;
				}
			}

			public SipURI URI
			{
				get
				{
					return m_Uri;
				}
				set
				{
					m_Uri = value;
				}
			}

			public string Version
			{
				get
				{
					return m_Version;
				}
				set
				{
					m_Version = value;
				}
			}

			public string Rawline
			{
				get
				{
                    return ToString();
				}
				set
				{
					// Splits on single spaces into method, Request-URI and version, e.g. "invite
					// sip:bob@host SIP/2.0" gives INVITE. An unparsable method keeps the old
					// Method, and a missing or bad URI keeps URI and Version; a good URI without a
					// version is still stored. A resulting NONE is logged as a warning, and
					// nothing is thrown.
					try
					{
						string[] list = value.Split(' ');
						
						try
						{
							m_Method = (Method)Enum.Parse(typeof(Method),list[0],true);
						}
						catch
						{}

						try
						{
							m_Uri = new SipURI(list[1]);
							m_Version = list[2];
						}
						catch
						{}

						if (m_Method == Method.NONE)
						{
							Monitoring.Log(string.Format("Invalid method {0}", list[0]), MonitoringLevel.Warning);
						}
					}
					catch (Exception e)
					{
						Monitoring.Log(e);
					}
				}
			}

			/// <summary>
			/// Uses the same layout the Rawline setter reads, so a parsed line round-trips.
			/// </summary>
			public override string ToString()
			{
				return m_Method + " " + m_Uri + " " + m_Version;
			}
		}

		#region fields
		private RequestLineInfo		m_Request;
		private SendingParam		m_SendParams;
		/// <summary>
		/// Shared by reference with any copy made through FromOther.
		/// </summary>
		private ConversationProperties		m_Properties = new ConversationProperties();
		private int					m_PendingRetries = 0;
		private bool				m_IsInitial = false;

		#endregion

		#region constructor
		public SipRequest(IDomainTypeProvider domainTypeProvider) : base(null,domainTypeProvider)
		{
			m_IsResponse = false;
		}

        /// <summary>
        /// Constructeur de requête.
        /// </summary>
        /// <param name="channel"></param>
		public SipRequest(IClientChannel channel, IDomainTypeProvider domainTypeProvider) : base(channel,domainTypeProvider)
		{
			m_IsResponse = false;
		}
		#endregion

		#region properties
		public bool IsInitial
		{
			get
			{
				return m_IsInitial;
			}
			set
			{
				m_IsInitial = value;
			}
		}

		public int PendingRetries
		{
			get
			{
				return m_PendingRetries;
			}
			set
			{
				m_PendingRetries = value;
			}
		}

		public RequestLineInfo RequestLine
		{
			get
			{
				return m_Request;
			}
			set
			{
				// Also mirrors the line into the base message's raw query, verb and URL fields. A
				// null line or URI throws here; the exception is logged, and fields already
				// assigned keep their new values.
				try
				{
					m_Request  = value;
					m_RawQuery = m_Request.ToString();
					m_Verb     = m_Request.Method.ToString();
					m_RawURL   = m_Request.URI.ToString();
				}
				catch (Exception ex)
				{
                    Monitoring.Log(ex.ToString(), "SipRequest");
				}
			}
		}

		public SendingParam SendParams
		{
			get
			{
				return m_SendParams;
			}
			set
			{
				m_SendParams = value;
			}
		}

		public ConversationProperties Properties
		{
			get
			{
				return m_Properties;
			}
		}
		#endregion

		#region methods and functions
		protected override void SetHeadersReceived()
		{
			// After the base step, rebuilds m_Request from m_RawQuery and takes m_Host from its
			// URI when one parsed. RequestLineInfo's parser logs instead of throwing, so a
			// malformed first line still reaches SetEndHeadersReceived.
			base.SetHeadersReceived ();

			m_Request = new RequestLineInfo(m_RawQuery);
			if (m_Request.URI != null)
				m_Host = m_Request.URI.Host;

			SetEndHeadersReceived();

			Log("<--");
		}

		override protected void PrepareQuery()
		{
			base.PrepareLine(m_Request.ToString());
		}

        //Parses the first line of the message
		override protected void ParseQuery(string rawQuery)
		{
			base.ParseQuery(rawQuery);
		}

        //Parses the headers
		public override void AddHeader(string headerName, string headerValue)
		{
			// The base keeps the header first, and x-cr- headers (any case) also land in
			// Properties. "x-cr-var: a:1,b:2" adds a=1 and b=2, other x-cr- headers are stored
			// under their own name, and a repeated name keeps the later value.
			base.AddHeader (headerName, headerValue);

			if (headerName.StartsWith("x-cr-", StringComparison.OrdinalIgnoreCase))
			{
				if (headerName.Equals("x-cr-var", StringComparison.OrdinalIgnoreCase))
				{
					m_Properties.Load(ConversationProperties.PreprocessPropertyString(headerValue));
				}
				else
				{
					m_Properties.Add(headerName, headerValue);
				}
			}
		}

		/// <summary>
		/// Works as the reverse of AddHeader: each x-cr- property becomes a header of that name,
		/// and all the others go into one x-cr-var header from EncodedString when it is non-empty.
		/// Names in strExclusionList, matched case-sensitively, are not written, and listing
		/// "x-cr-var" drops the packed header. Null properties writes nothing; an exception is
		/// logged and stops further headers.
		/// </summary>
		public void AddPropertiesHeader(IConversationProperties properties, params string[] strExclusionList)
		{
            try
            {
                if (properties == null)
                    return;

                for (int i = 0; i < properties.Count; i++)
                {
                    if (properties.PropertyName(i).StartsWith("x-cr-", StringComparison.OrdinalIgnoreCase))
                    {
                        if (strExclusionList == null || Array.IndexOf(strExclusionList, properties.PropertyName(i)) < 0)
                        {
                            this.SipHeaders.Others.Add(properties.PropertyName(i), properties[i]);
                        }
                    }
                }

                string encodedproperties = properties.EncodedString;
                if (!string.IsNullOrEmpty(encodedproperties))
                {
                    if (strExclusionList == null || Array.IndexOf(strExclusionList, "x-cr-var") < 0)
                    {				
                        this.SipHeaders.Others.Add("x-cr-var" , encodedproperties);
                    }
                }
            }
            catch(Exception ex)
            {
                Monitoring.Log(ex);
            }
		}

		public override void Log(string strPrefix)
		{
            try
            {
                // Columns are padded for alignment; any exception while gathering them, such as a
                // null channel or header, is logged in place of the line.
                Monitoring.Log(string.Format("{0} Req {1}  {2}  {3}  {4}  {5}", strPrefix, m_ClientChannel.ClientEndPoint.ToString().PadRight(25), m_RawQuery.ToString().PadRight(60), m_SipHeaders.CallID.ToString().PadRight(60), m_SipHeaders.CSeq.ToString(), m_CreatedAt.ToString("HH:mm:ss.fff")), "Packet");
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex);
            }
		}

		/// <summary>
		/// Créé un SipRequest à partir d'une SipURI.
		/// </summary>
		/// <param name="uri">SipUri d'entrée</param>
		/// <param name="serversettings">Sips parametres</param>
		/// <param name="chanset">BaseSettings de l'interface/du channel sortant ciblé par la requête.</param>
		/// <param name="defaultOriginator">Chaine de caractère représentant le défaut à utiliser si on a aucune information en entrée.</param>
		/// <returns></returns>
		public static SipRequest FromUri(SipURI uri, SipServerSettings serversettings, ChannelSettings chanset, string defaultOriginator)
		{
			// Returns null when no channel settings exist after the header scan or when uri is
			// invalid. An unknown method or transport name in the URI parameters throws from
			// Enum.Parse out of this method.
			string destination = string.Empty;
			SipRequest request = new SipRequest(null, serversettings);

			for (int i = 0; i < uri.Headers.Count; i++)
			{
				// Only names longer than two characters that start with lowercase "x-" enter here.
				// x-Chan (any case) picks the outgoing channel and replaces chanset with its
				// settings, x-cr- names feed Properties as in AddHeader, and other x- headers are
				// copied as they are.
				if (uri.Headers[i].Name.Length > 2 && uri.Headers[i].Name[0] == 'x' && uri.Headers[i].Name[1] == '-')
				{					
					if (uri.Headers[i].Name.Equals("x-Chan", StringComparison.OrdinalIgnoreCase))
					{
						request.m_SendParams = new SipRequest.SendingParam(uri.Headers[i].Value);
						chanset = serversettings.GetChannel(request.SendParams.Channel);
					}
					else if (uri.Headers[i].Name.StartsWith("x-cr-", StringComparison.OrdinalIgnoreCase))
					{
						if (uri.Headers[i].Name.Equals("x-cr-var", StringComparison.OrdinalIgnoreCase))
						{
							request.m_Properties.Load(ConversationProperties.PreprocessPropertyString(uri.Headers[i].Value));
						}
						else
						{
							request.m_Properties.Add(uri.Headers[i].Name , uri.Headers[i].Value);
						}
					}
					else
					{
						request.SipHeaders.Others.Add(uri.Headers[i].Name, uri.Headers[i].Value);
					}
				}
			}

			if(uri.Headers["route"] != null)
			{
				string strRoute = uri.Headers["route"].Value;
				RouteHeader route = new RouteHeader(strRoute);
				destination = route.Uri.Host;
                request.SipHeaders.Route.Add(route);
			}
			else
			{
				destination = uri.Host;
			}

			// These URI headers are copied when present; the two formatted identity headers also
			// need chanset.
			if ( uri.Headers["subject"] != null )
			{
				request.SipHeaders.Subject.Value = uri.Headers["subject"].Value;
			}

			if ( uri.Headers["Alert-Info"] != null )
			{
				request.SipHeaders.Others.Add("Alert-Info", uri.Headers["Alert-Info"].Value );
			}

			if ( uri.Headers["Call-Info"] != null )
			{
				request.SipHeaders.Others.Add("Call-Info", uri.Headers["Call-Info"].Value );
			}

			if ( uri.Headers["P-Asserted-Identity"] != null && chanset != null )
			{
				// The header value is a format string: {1} and {2} take the channel's private
				// address and port, and {0} takes an empty string. It is skipped when chanset is
				// null.
				request.SipHeaders.Others.Add("P-Asserted-Identity", string.Format(uri.Headers["P-Asserted-Identity"].Value, string.Empty, chanset.PrivateAddress.ToString(), chanset.PrivatePort));
			}

			if ( uri.Headers["Privacy"] != null )
			{
				request.SipHeaders.Others.Add("Privacy", uri.Headers["Privacy"].Value);
			}

			if ( uri.Headers["Remote-Party-ID"] != null && chanset != null )
			{
				request.SipHeaders.Others.Add("Remote-Party-ID", string.Format(uri.Headers["Remote-Party-ID"].Value, string.Empty, chanset.PrivateAddress.ToString(), chanset.PrivatePort));
			}

			if ( uri.Headers["Anonymity"] != null )
			{
				request.SipHeaders.Others.Add("Anonymity", uri.Headers["Anonymity"].Value);
			}

			// Checked only after the header copying, so that work is discarded when no channel is
			// known.
			if (chanset == null)
			{
				Monitoring.Log("Could not build siprequest from uri as channel settings or url settings are not specified", MonitoringLevel.Fatal);
				return null;
			}

			// Without x-Chan, the channel named by chanset.Key is used.
			if (request.m_SendParams == null)
				request.m_SendParams = new SendingParam(chanset.Key);

			if (uri.IsValid)
			{
				// Method defaults to INVITE when the URI has no method parameter. The Request-URI
				// is rebuilt from the URI's parts and parameters only, so its headers stay out of
				// the request line.
				request.RequestLine = new RequestLineInfo((uri.Parameters.Method == null) ? Method.INVITE : (Method)Enum.Parse(typeof(Method), uri.Parameters.Method , true), new SipURI(uri.Secure , uri.User , uri.Password , uri.Host , uri.Port , uri.Parameters));
				if(uri.Headers["to"] != null)
                    request.SipHeaders.To = new ToHeader(uri.Headers["to"]);
				else
					request.SipHeaders.To = new ToHeader(new SipURI(uri.Secure, uri.User, uri.Password, uri.Host, uri.Port));

				string from = string.Empty;
				string fromUser = string.Empty;

                if (uri.Headers["from"] != null)
                    from = uri.Headers["from"].Value;

				if(uri.Headers["fromUser"] != null)
                    fromUser = uri.Headers["fromUser"].Value;

				// The From user part is chosen in order: a non-empty fromUser; else, with
				// SipCallerIdentification on, a non-empty from; else defaultOriginator, or
				// chanset.Key when that is empty. Host and port are the channel's private ones,
				// and each From gets a new tag. Example: from="alice" without fromUser gives user
				// alice with identification on, and chanset.Key with it off and no default
				// originator.
				if (serversettings.SipCallerIdentification)
				{
					if ( string.IsNullOrEmpty(fromUser))	//Un from simple, notre adresse reception & co
					{
						if(string.IsNullOrEmpty(from))
                            request.SipHeaders.From = new FromHeader(from , new SipURI(false , string.IsNullOrEmpty(defaultOriginator)? chanset.Key : defaultOriginator , null, chanset.PrivateAddress.ToString() , chanset.PrivatePort), Guid.NewGuid().ToString("N"));
						else
							request.SipHeaders.From = new FromHeader(from , new SipURI(false , from , null , chanset.PrivateAddress.ToString() , chanset.PrivatePort), Guid.NewGuid().ToString("N"));
					}
					else
					{
						// Un from With SipCe Abilities
						if (string.IsNullOrEmpty(from))
						{
							request.SipHeaders.From = new FromHeader(from, new SipURI(false, fromUser, null, chanset.PrivateAddress.ToString(), chanset.PrivatePort), Guid.NewGuid().ToString("N"));
						}
						else
						{
							request.SipHeaders.From = new FromHeader(from, new SipURI(false, fromUser, null, chanset.PrivateAddress.ToString(), chanset.PrivatePort), Guid.NewGuid().ToString("N"));
						}
					}
				}
				else
				{
					if (string.IsNullOrEmpty(fromUser))
					{
						request.SipHeaders.From = new FromHeader(from, new SipURI(false, (string.IsNullOrEmpty(defaultOriginator) ? chanset.Key : defaultOriginator), null, chanset.PrivateAddress.ToString(), chanset.PrivatePort), Guid.NewGuid().ToString("N"));
					}
					else
					{
						request.SipHeaders.From = new FromHeader(from, new SipURI(false, fromUser, null, chanset.PrivateAddress.ToString(), chanset.PrivatePort), Guid.NewGuid().ToString("N"));
					}
				}
				
				request.SipHeaders.CallID = new CallIDHeader(Guid.NewGuid().ToString("N"));

				Random r = new Random();
				// Next excludes its upper bound, so CSeq starts between 1 and Int32.MaxValue - 1.
				int  intCSeq = r.Next(1, Int32.MaxValue);
				
				request.SipHeaders.CSeq = new CSeqHeader(intCSeq, request.RequestLine.Method);
				request.SipHeaders.MaxForwards = new MaxForwardsHeader("70");
				
				// IgnorePublic selects the private port over the public one; the host is the
				// configured outgoing host name in both cases.
				if(serversettings.IgnorePublic)
				    request.SipHeaders.Contact.Add(new ContactHeader(new SipURI(false, chanset.Key, null, serversettings.FredOutgoingHostName, chanset.PrivatePort)));
				else
					request.SipHeaders.Contact.Add(new ContactHeader(new SipURI(false, chanset.Key, null, serversettings.FredOutgoingHostName, chanset.PublicPort)));
				
				// The new Via goes on top. A transport parameter sets its protocol and is copied
				// to SendParams, so sending matches the Via.
				request.SipHeaders.Via.Insert(0, new ViaHeader());
				if(!string.IsNullOrEmpty(uri.Parameters.Transport))
				{
					request.SipHeaders.Via[0].Protocol = (Protocol)Enum.Parse(typeof(Protocol), uri.Parameters.Transport, true);
					if (request.m_SendParams != null)
					{
						request.m_SendParams.Transport = request.SipHeaders.Via[0].Protocol;
					}
				}
				// The branch is "z9hG4bK" plus a fresh GUID and the outgoing host name; the prefix
				// is the RFC 3261 marker for unique branches.
				request.SipHeaders.Via[0].Parameters.Branch = String.Format("z9hG4bK{0}-{1}",Guid.NewGuid().ToString("N"), serversettings.FredOutgoingHostName);

				return request;
			}
			else
				return null;
		}

		/// <summary>
		/// Builds a copy with no channel. SendParams, Properties and the RequestLineInfo are the
		/// same objects as in request, so changes show in both. Headers are rebuilt through
		/// ToHttpHeaders into a separate SipHeaders. PendingRetries and Body carry over, and
		/// IsInitial stays false.
		/// </summary>
		public static SipRequest FromOther(SipRequest request)
		{
			SipRequest sipRequest = new SipRequest(null,request.m_DomainTypeProvider);
			sipRequest.m_SendParams = request.m_SendParams;
			sipRequest.m_Properties = request.m_Properties;
			sipRequest.SipHeaders   = new SipHeaders(request.SipHeaders.ToHttpHeaders());
			sipRequest.RequestLine  = request.RequestLine;
			sipRequest.m_PendingRetries = request.m_PendingRetries;

			if (request.Body != null)
				sipRequest.Body = request.Body;

			return sipRequest;
		}
		#endregion
	}
}
