namespace ZalriRex.ApplicationServer {
  using System;

  /// <summary>
  /// This class defines the Route and Record-Route SIP Header.
  /// 
  /// The Record-Route header field inserted by proxies in an request to force future requests in the dialog to be
  /// routed through the proxy.
  /// 
  /// When the routers sees an incoming Route header which corresponds to itself, it MUST remove that value 
  /// from the request.
  /// 
  /// Record-Route = "Record-Route" HCOLON rec-route *(COMMA rec-route)
  /// rec-route = name-addr *( SEMI rr-param )
  /// rr-param = generic-param
  /// name-addr = [ display-name ] LAQUOT addr-spec RAQUOT
  /// addr-spec = SIP-URI / SIPS-URI / absoluteURI
  /// display-name = *(token LWS)/ quoted-string
  /// token = 1*(alphanum / "-" / "." / "!" / "%" / "*" / "_" / "+" / "`" / "'" / "~" )
  /// LWS  =  [*WSP CRLF] 1*WSP ; linear whitespace
  /// SIP-URI = "sip:" [ userinfo ] hostport uri-parameters [ headers ]
  /// SIPS-URI = "sips:" [ userinfo ] hostport uri-parameters [ headers ]
  /// userinfo = user / user-pass
  /// user = 1*( unreserved / escaped / user-unreserved )
  /// user-pass = password [ ":" password ]
  /// password = *( unreserved / escaped / "&" / "=" / "+" / "$" / "," )
  /// hostport = host [ ":" port ]
  /// host = hostname / IPv4address / IPv6reference
  /// hostname = *( domainlabel "." ) toplabel [ "." ]
  /// domainlabel = alphanum / alphanum *( alphanum / "-" ) alphanum
  /// toplabel = ALPHA / ALPHA *( alphanum / "-" ) alphanum
  /// alphanum = ALPHA / DIGIT
  /// </summary>
  public class RouteHeader {
    #region Members

    /// <summary>
    /// Holds exactly the text before the angle bracket; when that text was quoted it keeps its
    /// quotes and spacing so ToString can write it back unchanged.
    /// </summary>
    protected String m_DisplayName;
    protected SipURI m_Uri;
    protected String m_strParams;
    protected HeaderParametersCollection m_Params;
    /// <summary>
    /// Set when a double quote is seen anywhere in the value, including after the URI. ToString
    /// then writes the display name as stored instead of wrapping it in quotes.
    /// </summary>
    protected bool m_isQuoted = false;

    #endregion
    #region Methods
    /// <summary>
    /// Empty display name and parameters, so ToString gives "&lt;uri&gt;" with nothing else.
    /// </summary>
    public RouteHeader() {
      m_DisplayName = String.Empty;
      m_Uri = new SipURI();
      m_strParams = String.Empty;
    }
    /// <summary>
    /// Any exception is logged and then rethrown to the caller.
    /// </summary>
    public RouteHeader(String rawstring) {
      try {
        //find all the parts of the record route
        int dpos = -1, cpos = -1;
        bool quote = false;
        for (int i = 0; i < rawstring.Length; i++) {
          // Angle brackets inside a quoted display name are ignored, so a name such as "a<b" does
          // not cut off the URI.
          if (rawstring[i] == '\"') {
            quote = !quote;
            if (quote)
              m_isQuoted = true;
          }
          else if (rawstring[i] == '<') {
            // Each new '<' outside quotes moves the start, so the last one before the closing '>'
            // marks where the URI begins.
            if (!quote)
              dpos = i;
          }
          else if (rawstring[i] == '>') {
            // Stops at the first '>' after a '<'; everything after it counts as parameters, even a
            // later '>'.
            if (!quote && dpos > -1) {
              cpos = i;
              break;
            }
          }
        }
        if (dpos > -1 && cpos > -1) {
          if (m_isQuoted)
            m_DisplayName = rawstring.Substring(0, dpos);
          else
            m_DisplayName = rawstring.Substring(0, dpos).Trim();
          // For "Bob" <sip:b@h>;lr the URI is sip:b@h and the parameter text is ";lr", with its
          // leading semicolon.
          m_Uri = new SipURI(rawstring.Substring(dpos + 1, cpos - (dpos + 1)));
          m_strParams = rawstring.Substring(cpos + 1);
        }
        else {
          m_DisplayName = string.Empty;
          // No brackets: the form is addr-spec;params. A semicolon at index 0 fails the check and
          // the whole string becomes the URI.
          dpos = rawstring.IndexOf(';');
          if (dpos > 0) {
            string uri = rawstring.Substring(0, dpos);
            m_Uri = new SipURI(uri);
            m_strParams = rawstring.Substring(dpos + 1);
          }
          else {
            m_Uri = new SipURI(rawstring);
            m_strParams = String.Empty;
          }
        }
        // Null instead of an empty collection; ToString relies on this to leave off the ";"
        // section.
        if (String.IsNullOrEmpty(m_strParams))
          m_Params = null;
        else
          m_Params = new HeaderParametersCollection(m_strParams);
      }
      catch (Exception e) {
        SipHeaders.Monitoring.Log(e);
        throw;
      }
    }
    #endregion
    #region Properties
    public String DisplayName {
      get { return m_DisplayName; }
    }
    public SipURI Uri {
      get { return m_Uri; }
      set { m_Uri = value; }
    }

    public override string ToString() {
      // Without a display name, only "<uri>" is written, with parameters after it if there are
      // any.
      if (m_DisplayName.Length == 0) {
        if (Parameters == null) {
          return "<" + m_Uri + ">";
        }
        else {
          return "<" + m_Uri + ">;" + Parameters;
        }
      }
      else {
        if (m_isQuoted) {
          if (Parameters == null) {
            return m_DisplayName + "<" + m_Uri + ">";
          }
          else {
            return m_DisplayName + "<" + m_Uri + ">;" + Parameters;
          }
        }
        else {
          if (Parameters == null) {
            // An unquoted display name is quoted again, with one space before the bracket.
            return "\"" + m_DisplayName + "\" <" + m_Uri + ">";
          }
          else {
            return "\"" + m_DisplayName + "\" <" + m_Uri + ">;" + Parameters;
          }
        }
      }
    }

    public HeaderParametersCollection Parameters {
      get { return m_Params; }
    }
    #endregion
  }
}
