using System;
using System.Text;
using System.Net;
using System.Collections.Generic;
using System.Web;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// This class represents an Internet URI defined in www-urispec.pdf as 
	/// scheme : scheme-specific-part.
	/// Each URI has a specified URI syntax, these syntaxes are documented in RFC 2396.
	/// The remaining part of an URI consists of either a Net-Loc element or a Rel Path element or both.
	/// A Net-Loc element contains information used to reach a downstream system (probably on the Internet) 
	/// such as an internet host address, or E-mail address. 
	/// RelPath is a Path, an optional query followed by an optional ?. 
	/// A path is one part of an URI that is case sensitive. It is a sequence of path segments separated 
	/// byu the / character. A path segment is a sequence of characters with optional parameter values.
	/// It is the URI's type that determines how a client uses the URI.
	/// </summary>
	[Serializable]
	public class SipURI : IComparable<SipURI>
    {
        // Private Members
        private bool m_Secure;
		private string m_User;
		private string m_Password;
		private string m_Host;
		private int m_Port = 0;
		private UriParametersCollection m_Parameters;
		private HttpHeaders m_Headers;
		private string m_InvalidReason = string.Empty;
		
		internal static IMonitoring Monitoring;

		/// <summary>
		/// The monitoring instance is looked up once per app domain. If the lookup fails,
		/// Monitoring stays null.
		/// </summary>
		static SipURI()
		{
			try
			{
				Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
			}
			catch { }
		}

        /// <devdoc>
        ///    <para>
        ///       Initializes a new instance of the <see cref='SipURI'/> class.
        ///    </para>
        /// </devdoc>
        public SipURI()
		{
			m_Secure = false;
			m_User = string.Empty;
			m_Password = string.Empty;
			m_Host = string.Empty;
			m_Port = 0;
			m_Parameters = new UriParametersCollection();
			m_Headers = new HttpHeaders();
		}

		public SipURI(bool secure, string user, string password, string host, int port) : this()
		{
			m_Secure = secure;
			m_User = user;
			m_Password = password;
			m_Host = host;
			m_Port = port;
		}

		public SipURI(bool secure, string user, string password, string host, int port, UriParametersCollection prms) : this()
		{
			m_Secure = secure;
			m_User = user;
			m_Password = password;
			m_Host = host;
			m_Port = port;
			m_Parameters = prms;
			m_Parameters.Method = null;
		}

		/// <summary>
		/// Accepts "sip:" or "sips:" addresses, or a bare "user@host". Problems are recorded in
		/// InvalidReason rather than thrown, except for a non-numeric port, where int.Parse throws.
		/// </summary>
		public SipURI(string rawstring)
		{
			if (string.IsNullOrEmpty(rawstring))
				return;

			int colon = rawstring.IndexOf(':');
			string uriparams, uristring, hdrstring;
			int idx;

			if (colon >= 0)
			{
				// Check for URI scheme. If no URI scheme is present it starts with username 
				// These may all be valid if starting out with a quote (parsing should be enhanced to look for quotes)
				string scheme = rawstring.Substring(0, colon);
				switch (scheme.ToLower())
				{
					case "sip":
						m_Secure = false;
						break;
					case "sips":
						m_Secure = true;
						break;
					default:
						// A colon with no known scheme before it is accepted only if an '@' comes
						// before that colon. In "alice@host:5070" the colon belongs to the host
						// and port.
						if (rawstring.Substring(0, colon).Contains("@"))
						{
							m_Secure = false;
							colon = -1;
						}
						else
						{
							m_InvalidReason = string.Format("Found invalid uri scheme: {0}", scheme);
							return;
						}
						break;
				}
			}
			else
			{	// No colon could indicate that we are not using a URI scheme and no username which is invalid
				if (!rawstring.Contains("@"))
				{
					m_InvalidReason = "No @ found in address without uri scheme!";
					return;
				}

				m_Secure = false;
			}

			// Strip off scheme
			rawstring = rawstring.Substring(colon + 1);

			// See if there are uri-parameters
			colon = rawstring.IndexOf(';');

			// If ? exists before these colons, this is most likely a hname in hdrquery, not a param
			idx = rawstring.IndexOf('?');
			// A ';' starts the URI parameters only if it comes before any '?' and is not escaped
			// with a backslash.
			if (colon >= 0 && 
				(idx == -1 || idx > colon) &&
				(colon == 0 || rawstring[colon - 1] != '\\'))
			{	// uri-parameter chars found
				uristring = rawstring.Substring(0, colon);
				uriparams = rawstring.Substring(colon + 1);
				
				// Now find query string and parse it as well. It is preceeded by a '?'.
				colon = uriparams.IndexOf('?');
				if (colon >= 0)
				{
					hdrstring = uriparams.Substring(colon + 1);
					uriparams = uriparams.Substring(0, colon);
				}
				else
				{
					hdrstring = string.Empty;
				}
			}
			else
			{
				// Start looking for '?'
				colon = rawstring.IndexOf('?');
				if (colon >= 0)
				{	// A hdr-query was found
					uristring = rawstring.Substring(0, colon);
					uriparams = string.Empty;
					hdrstring = rawstring.Substring(colon + 1);
				}
				else
				{	// If a URI-string did not contain a '?' return just the String given
					uristring = rawstring;
					uriparams = string.Empty;
					hdrstring = string.Empty;
				}
			}

			// Find username, host and port
			if (uristring.Length > 0)
			{
				colon = uristring.IndexOf('@');
				if (colon >= 0)
				{
					string userpw = uristring.Substring(0, colon);
					string hostport = uristring.Substring(colon + 1);

					colon = userpw.IndexOf(':');
					if (colon >= 0)
					{
						m_User = userpw.Substring(0, colon);
						m_Password = userpw.Substring(colon + 1);
					}
					else
					{
						m_User = userpw;
					}

					colon = hostport.IndexOf(':');
					if (colon >= 0)
					{
						m_Host = hostport.Substring(0, colon);
						// int.Parse throws on a port that is not numeric or is empty, as in
						// "host:".
						m_Port = int.Parse(hostport.Substring(colon + 1));
					}
					else
					{
						m_Host = hostport;
					}
				}
				else
				{	// possibly port
					colon = uristring.IndexOf(':');
					if (colon >= 0)
					{
						m_Host = uristring.Substring(0, colon);
						m_Port = int.Parse(uristring.Substring(colon + 1));
					}
					else
					{
						m_Host = uristring;
					}
				}
			}
			else
			{	// Host is not allowed to be empty
				m_InvalidReason = string.Format("No host provided in uri: {0}", rawstring);
			}

			// When the input is null or empty, the constructor returns early and these collections
			// stay null.
			m_Parameters = new UriParametersCollection(uriparams);
			m_Headers = new HttpHeaders(hdrstring);
		}

		public override string ToString()
		{
			StringBuilder ret = new StringBuilder(32);

			if (m_Secure)
				ret.Append("sips:");
			else
				ret.Append("sip:");

			// An empty user, as from the parameterless constructor, is left out like a null one.
			if (!string.IsNullOrEmpty(m_User))
			{
				ret.Append(m_User);
				if (m_Password != null)
				{
					ret.Append(":");
					ret.Append(m_Password);
				}
				ret.Append("@");
			}

			if (m_Host != null)
				ret.Append(m_Host);
			else
				Monitoring.Log("No host specified in URI!", MonitoringLevel.IMPORTANT_INFORMATION);

			if (m_Port > 0)
			{
				ret.Append(":");
				ret.Append(m_Port.ToString());
			}

			if (m_Parameters != null)
			{
				string parmstr = m_Parameters.ToString();
				if(parmstr.Length > 0)
				{
					ret.Append(";");
					// The parameters are written again rather than reusing parmstr. The result is
					// the same.
					ret.Append(m_Parameters.ToString());
				}
			}


			if (m_Headers != null && m_Headers.Count > 0)
			{
				ret.Append("?");
				ret.Append(m_Headers.ToUriString());
			}

			return ret.ToString();
		}

		public bool Secure
		{
			get {return m_Secure;}
			set {m_Secure = value;}
		}

		public string User
		{
			get {return m_User;}
			set {m_User = value;}
		}

		public string Password
		{
			get {return m_Password;}
			set {m_Password = value;}
		}

		public string Host
		{
			get {return m_Host;}
			set {m_Host = value;}
		}

		public int Port
		{
			get {return m_Port;}
			set {m_Port = value;}
		}

		public UriParametersCollection Parameters
		{
			get { return m_Parameters; }
		}

		public HttpHeaders Headers
		{
			get { return m_Headers; }
		}

		/// <summary>
		/// Validity depends only on having a non-empty host. An invalid scheme leaves the host
		/// empty, so the URI is invalid.
		/// </summary>
		public bool IsValid
		{
			get { return !string.IsNullOrEmpty(m_Host); }
		}

		public string InvalidReason
		{
			get { return m_InvalidReason; }
		}

		/// <summary>
		/// Canonical Form of the current URI without uri-parameters or uri-headers
		/// </summary>
		public string CanonicalForm
		{
			get
			{
				StringBuilder ret = new StringBuilder(32);

				if (m_Secure)
					ret.Append("sips:");
				else
					ret.Append("sip:");

				if (m_User != null)
				{
					ret.Append(m_User);
					if (m_Password != null)
					{
						ret.Append(":");
						ret.Append(m_Password);
					}
					ret.Append("@");
				}

				if (m_Host != null)
					ret.Append(m_Host);
				else
					Monitoring.Log("No host specified in URI!", MonitoringLevel.IMPORTANT_INFORMATION);

				// Port 5060 is default, as this is the spec in Sip Canonical form default values are removed
				if (m_Port > 0)
				{
					if (m_Secure)
					{
						if (m_Port != 5061) 
						{
							ret.Append(":");
							ret.Append(m_Port.ToString());
						}
					}
					else
					{
						if (m_Port != 5060)
						{
							ret.Append(":");
							ret.Append(m_Port.ToString());
						}
					}
				}

				return ret.ToString();
			}
		}

		public long Value
		{
			get
			{
				IPAddress ip = null;
				if (m_Host != null)
				{
					if (!IPAddress.TryParse(m_Host, out ip))
					{
						try
						{
							ip = Dns.GetHostAddresses(m_Host)[0];
						}
						catch { }
					}
				}

				if (ip == null || ip == IPAddress.None)
					return 0;

				byte[] ipa = ip.GetAddressBytes();
				long val = 0;
				for (int i = 0; i < ipa.Length; i++)
				{
					// An IPv6 address has 16 bytes, so the high bytes shift out of the 64-bit
					// value.
					val   <<= 8;
					val += ipa[i];
				}

				return val;
			}
		}

		#region IComparable<SipURI> Members

		/// <summary>
		/// The order is scheme, then user, password, case-insensitive host, port, parameters and
		/// headers. The first difference decides the result.
		/// </summary>
		public int CompareTo(SipURI other)
		{
			int ret = m_Secure.CompareTo(other.m_Secure);
			if (ret != 0)
				return ret;

			if (m_User != null)
				ret = m_User.CompareTo(other.m_User);
			else if (other.m_User == null)
				ret = 0;
			else
				ret = -1;

			if (ret != 0)
				return ret;

			if (m_Password != null)
				ret = m_Password.CompareTo(other.m_Password);
			else if (other.m_Password == null)
				ret = 0;
			else
				ret = -1;

			if (ret != 0)
				return ret;

			// A null host sorts before a non-null one.
			ret = string.Compare(m_Host == null ? null : m_Host.ToLower(), other.m_Host == null ? null : other.m_Host.ToLower());
			if (ret != 0)
				return ret;

			ret = m_Port.CompareTo(other.m_Port);
			if (ret != 0)
				return ret;

			if (m_Parameters == null || other.m_Parameters == null)
				ret = (m_Parameters == null ? 0 : 1) - (other.m_Parameters == null ? 0 : 1);
			else
				ret = m_Parameters.CompareTo(other.m_Parameters);
			if (ret != 0)
				return ret;

			if (m_Headers == null || other.m_Headers == null)
				ret = (m_Headers == null ? 0 : 1) - (other.m_Headers == null ? 0 : 1);
			else
				ret = m_Headers.CompareTo(other.m_Headers);
			if (ret != 0)
				return ret;

			return 0;
		}

		#endregion

        [Serializable]
        public class UriParameter : IComparable<UriParameter>
        {
			private string m_Name;
			private string m_Value;
			
			protected UriParameter(string name, string val)
			{
				m_Name = name;
				m_Value = val;
			}

			public string Name
			{
				get {return m_Name;}
			}

			public string Value
			{
				get {return m_Value;}
				set {m_Value = value;}
			}

			public override string ToString()
			{
				if (m_Value == null)
					return m_Name;

				return m_Name + "=" + m_Value;
			}

			public static UriParameter CreateParameter(string rawstring)
			{
				// Parse string into param and value
				string name = string.Empty;
				string val = string.Empty;
			
				// The text is split at the first '='. With no '=', the value is null, so a flag
				// such as "lr" prints back without "=".
				int pos = rawstring.IndexOf('=');
				if (pos >= 0)
				{
					name = rawstring.Substring(0, pos);
					val = rawstring.Substring(pos + 1);
				}
				else
				{
					name = rawstring;
					val = null;
				}

				if (name.Equals(TtlUriParameter.ParamName, StringComparison.OrdinalIgnoreCase))
				{
					return new TtlUriParameter(val);
				}
				else if (name.Equals(UserUriParameter.ParamName, StringComparison.OrdinalIgnoreCase))
				{
					return new UserUriParameter(val);
				}
				else if (name.Equals(MethodUriParameter.ParamName, StringComparison.OrdinalIgnoreCase))
				{
					return new MethodUriParameter(val);
				}
				else if (name.Equals(MaddrUriParameter.ParamName, StringComparison.OrdinalIgnoreCase))
				{
					return new MaddrUriParameter(val);
				}
				else if (name.Equals(TransportUriParameter.ParamName, StringComparison.OrdinalIgnoreCase))
				{
					return new TransportUriParameter(val);
				}
				else if (name.Equals(LrUriParameter.ParamName, StringComparison.OrdinalIgnoreCase))
				{
					return new LrUriParameter();
				}
				else
				{
					return new UriParameter(name, val);
				}
			}

			#region IComparable<UriParameter> Members

			public int CompareTo(UriParameter other)
			{
				// Compares "name=value" case-insensitively after URL-decoding, so "%41" equals
				// "a".
				string thisValue = HttpUtility.UrlDecode(ToString().ToLower());
				string otherValue = HttpUtility.UrlDecode(other.ToString().ToLower());

				return thisValue.CompareTo(otherValue);
			}

			#endregion
		}

		[Serializable]
		public class TtlUriParameter : UriParameter
		{
			public TtlUriParameter(string val) : base(m_ParamName, val)
			{}

			private static string m_ParamName = "ttl";
			public static string ParamName
			{
				get { return m_ParamName; }
			}
		}

		[Serializable]
		public class UserUriParameter : UriParameter
		{
			public UserUriParameter(string val) : base(m_ParamName, val)
			{}

			private static string m_ParamName = "user";
			public static string ParamName
			{
				get { return m_ParamName; }
			}
		}
		
		[Serializable]
		public class MethodUriParameter : UriParameter
		{
			public MethodUriParameter(string val) : base(m_ParamName, val)
			{}

			private static string m_ParamName = "method";
			public static string ParamName
			{
				get { return m_ParamName; }
			}
		}

		[Serializable]
		public class MaddrUriParameter : UriParameter
		{
			public MaddrUriParameter(string val) : base(m_ParamName, val)
			{}

			private static string m_ParamName = "maddr";
			public static string ParamName
			{
				get { return m_ParamName; }
			}
		}

		[Serializable]
		public class TransportUriParameter : UriParameter
		{
			public TransportUriParameter(string val) : base(m_ParamName, val)
			{}

			private static string m_ParamName = "transport";
			public static string ParamName
			{
				get { return m_ParamName; }
			}
		}

		[Serializable]
		public class LrUriParameter : UriParameter
		{
			public LrUriParameter() : base(m_ParamName, null)
			{}

			private static string m_ParamName = "lr";
			public static string ParamName
			{
				get { return m_ParamName; }
			}
		}

		[Serializable]
		public class UriParametersCollection : IComparable<UriParametersCollection>
		{
			/// <summary>
			/// The list is keyed by parameter name, which gives a name-sorted order for ToString
			/// and CompareTo.
			/// </summary>
			private SortedList<string, UriParameter> m_Params = new SortedList<string, UriParameter>();

			public UriParametersCollection()
			{}
			
			/// <summary>
			/// A ';' inside double quotes does not split parameters. If a quote is left unclosed,
			/// the text after it is dropped.
			/// </summary>
			public UriParametersCollection(string rawstring)
			{
				// Parseing parameters
				bool anglequotes = false;
				StringBuilder cmd = new StringBuilder(32);

				// Loop through each character to check for params terminators
				for (int i = 0; i < rawstring.Length; i++)
				{
					// Check for ""
					if (rawstring[i] == '"')
					{
						anglequotes = !anglequotes;
						cmd.Append(rawstring[i]);
					}
					else if (rawstring[i] == ';')
					{	// We reached a command terminator
						if(!anglequotes)
						{
							// add earlier value
							string val = cmd.ToString();
							if(!string.IsNullOrEmpty(val) && val.Trim().Length > 0)
								Add(UriParameter.CreateParameter(val));
							cmd = new StringBuilder(32);
						}
						else
						{	// not terminating since we are inside the quote
							cmd.Append(rawstring[i]);
						}
					}
					else
					{	// not a significant char
						cmd.Append(rawstring[i]);
					}
				}
				// Remainder
				if (!anglequotes)
				{
					// add last value
					string val = cmd.ToString();
					if (!string.IsNullOrEmpty(val) && val.Trim().Length > 0)
						Add(UriParameter.CreateParameter(val));
					cmd = new StringBuilder(32);
				}
			}

			public void Add(UriParameter parameter)
			{
				lock (m_Params)
				{
					// The duplicate check looks up the parameter's value, not its name. A repeated
					// name is otherwise overwritten by the later one.
					if (parameter.Value != null && m_Params.ContainsKey(parameter.Value))
						SipURI.Monitoring.Log(String.Format("While constructing UriParameterCollection: UriParameter ({0}) already exists in collection {1}!", 
							parameter.ToString(), this.ToString()), MonitoringLevel.WARNING);
					else
						m_Params[parameter.Name] = parameter;
				}
			}

			public string Method
			{
				get
				{
					UriParameter param = null;
					m_Params.TryGetValue(MethodUriParameter.ParamName, out param);
					if (param != null)
						return param.Value;
					return null;
				}
				set
				{
					if (value == null)
					{
						if (m_Params.ContainsKey(MethodUriParameter.ParamName))
							m_Params.Remove(MethodUriParameter.ParamName);
					}
					else
					{
						// Setting a non-null value updates the existing parameter in place.
						// Setting null removes it.
						if (m_Params.ContainsKey(MethodUriParameter.ParamName))
							m_Params[MethodUriParameter.ParamName].Value = value;
						else
							m_Params.Add(MethodUriParameter.ParamName, new MethodUriParameter(value));
					}
				}
			}

			public string User
			{
				get 
				{ 
					if (m_Params.ContainsKey(UserUriParameter.ParamName))
						return m_Params[UserUriParameter.ParamName].Value;
					return null; 
				}
				set 
				{ 
					// Unlike Method, setting null keeps the key but leaves a null value, so it
					// prints as a bare name.
					if (m_Params.ContainsKey(UserUriParameter.ParamName))
						m_Params[UserUriParameter.ParamName].Value = value;
					else if (value != null)
						m_Params.Add(UserUriParameter.ParamName, new UserUriParameter(value));
				}
			}

			public string Ttl
			{
				get
				{
					UriParameter param = null;
					m_Params.TryGetValue(TtlUriParameter.ParamName, out param);
					if (param != null)
						return param.Value;
					return null;
				}
				set 
				{
					if (m_Params.ContainsKey(TtlUriParameter.ParamName))
						m_Params[TtlUriParameter.ParamName].Value = value;
					else if (value != null)
						m_Params.Add(TtlUriParameter.ParamName, new TtlUriParameter(value));
				}
			}

			public string Maddr
			{
				get 
				{
					if (m_Params.ContainsKey(MaddrUriParameter.ParamName))
						return m_Params[MaddrUriParameter.ParamName].Value;
					return null; 
				}
				set 
				{ 
					if (m_Params.ContainsKey(MaddrUriParameter.ParamName))
						m_Params[MaddrUriParameter.ParamName].Value = value;
					else if (value != null)
						m_Params.Add(MaddrUriParameter.ParamName, new MaddrUriParameter(value));
				}
			}

			public string Transport
			{
				get 
				{
					UriParameter param = null;
					m_Params.TryGetValue(TransportUriParameter.ParamName, out param);
					if (param != null)
						return param.Value;
					return null; 
				}
				set 
				{
					if (m_Params.ContainsKey(TransportUriParameter.ParamName))
						m_Params[TransportUriParameter.ParamName].Value = value;
					else if (value != null)
						m_Params.Add(TransportUriParameter.ParamName, new TransportUriParameter(value));
				}
			}

			public bool Lr
			{
				get 
				{
					UriParameter param = null;
					m_Params.TryGetValue(LrUriParameter.ParamName, out param);
					if (param != null)
						return true;
					return false; 
				}
				set 
				{
					if (value)
					{
						// An existing lr entry is replaced rather than kept, so it always has a
						// null value.
						if (m_Params.ContainsKey(LrUriParameter.ParamName))
							m_Params[LrUriParameter.ParamName] = new LrUriParameter();
						else
							m_Params.Add(LrUriParameter.ParamName, new LrUriParameter());
					}
					else
					{
						m_Params.Remove(LrUriParameter.ParamName);
					}
				}
			}

			public override string ToString()
			{
				lock (m_Params)
				{
					UriParameter[] valueslist = new UriParameter[m_Params.Count];
					string[] parmstr = new string[valueslist.Length];

					m_Params.Values.CopyTo(valueslist, 0);

					for (int i = 0; i < valueslist.Length; i++)
						parmstr[i] = valueslist[i].ToString();

					return string.Join(";", parmstr);
				}
			}

			#region IComparable<UriParametersCollection> Members

			public int CompareTo(UriParametersCollection other)
			{
				// If both collections print identically, ignoring case, they are equal, and the
				// key-by-key walk below is skipped.
				if (other.ToString().Equals(this.ToString(), StringComparison.OrdinalIgnoreCase))
					return 0;
				
				// Start comparing based on 'greatest'
				int thispos = 0;
				int otherpos = 0;
				// Walks both sorted key lists together. Where a ttl, user, method or maddr
				// parameter appears on only one side, the side that holds it sorts first.
				// Other unmatched parameters are ignored.
				while (thispos < m_Params.Count && otherpos < other.m_Params.Count)
				{
					int ret = m_Params.Keys[thispos].ToLower().CompareTo(other.m_Params.Keys[otherpos].ToLower());
					if (ret == 0)
					{
						ret = m_Params.Values[thispos].CompareTo(other.m_Params.Values[otherpos]);
						if (ret != 0)
							return ret;
						thispos++;
						otherpos++;
					}
					else if (ret < 0)
					{	// Prefer ttl, user, method and maddr parameters to others!
						if (m_Params.Values[thispos] is TtlUriParameter ||
							m_Params.Values[thispos] is UserUriParameter ||
							m_Params.Values[thispos] is MethodUriParameter ||
							m_Params.Values[thispos] is MaddrUriParameter)
							return -1;
						thispos++;
						continue;
					}
					else if (ret > 0)
					{	// Prefer ttl, user, method and maddr parameters to others!
						if (other.m_Params.Values[otherpos] is TtlUriParameter ||
							other.m_Params.Values[otherpos] is UserUriParameter ||
							other.m_Params.Values[otherpos] is MethodUriParameter ||
							other.m_Params.Values[otherpos] is MaddrUriParameter)
							return 1;
						otherpos++;
						continue;
					}
				}

				// Check rest for presence of ttl, user, method and maddr
				while (thispos < m_Params.Count)
				{
					if (m_Params.Values[thispos] is TtlUriParameter ||
						m_Params.Values[thispos] is UserUriParameter ||
						m_Params.Values[thispos] is MethodUriParameter ||
						m_Params.Values[thispos] is MaddrUriParameter)
						return -1;
					thispos++;
				}
				while (otherpos < other.m_Params.Count)
				{
					if (other.m_Params.Values[otherpos] is TtlUriParameter ||
						other.m_Params.Values[otherpos] is UserUriParameter || 
						other.m_Params.Values[otherpos] is MethodUriParameter ||
						other.m_Params.Values[otherpos] is MaddrUriParameter)
						return 1;
					otherpos++;
				}

				return 0;
			}
			#endregion
		}
    }
}
