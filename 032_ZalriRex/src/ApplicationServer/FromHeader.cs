namespace ZalriRex.ApplicationServer {
  using System;

  /// <summary>
  /// This class defines the From SIP Header.  This header may either appear as a header to a SIP request.  The 
  /// From header indicates the logical identity of the initiator of the request, and may therefore contain a display
  /// name.
  /// 
  /// Basic Syntax:
  /// From        =  ( "From" / "f" ) HCOLON from-spec
  /// from-spec   =  ( name-addr / addr-spec )
  ///                *( SEMI from-param )
  /// from-param  =  tag-param / generic-param
  /// tag-param   =  "tag" EQUAL token
  /// generic-param  =  token [ EQUAL gen-value ]
  /// gen-value      =  token / host / quoted-string
  /// name-addr = [ display-name ] LAQUOT addr-spec RAQUOT
  /// addr-spec = SIP-URI / SIPS-URI / absoluteURI
  /// display-name = *(token LWS)/ quoted-string
  /// </summary>
  public class FromHeader : IdentityHeader {
    #region Members

    /// <summary>
    /// Null only if parsing the parameter text threw; the error is logged and Params will then
    /// fail.
    /// </summary>
    private IdentityHeaderParametersCollection m_Params;

    #endregion
    #region Constructors

    public FromHeader() {
      m_Params = new IdentityHeaderParametersCollection();
    }
    public FromHeader(SipURI Uri) {
      m_Uri = Uri;
      m_Params = new IdentityHeaderParametersCollection();
		}
    /// <summary>
    /// A display name wrapped in quotes has them stripped so they are not doubled on output;
    /// otherwise the original text is kept, untrimmed. Throws if displayname is null.
    /// </summary>
    public FromHeader(string displayname, SipURI Uri, string tag) : this(Uri) {
      string text = displayname.Trim();
      if (text.StartsWith("\"") && text.EndsWith("\""))
        m_DisplayName = text.Substring(1, text.Length - 2);
      else
        m_DisplayName = displayname;
      // Always adds a tag parameter, even when the tag given is null or empty.
      m_Params.Add(new TagHeaderParameter(tag));
    }

    /// <summary>
    /// The base class splits the header value; its trailing text becomes the parameters, including
    /// the tag.
    /// </summary>
    public FromHeader(IHttpHeader header) : base(header.Value) {
      try {
        m_Params = new IdentityHeaderParametersCollection(m_strParams);
      }
      catch (Exception e) {
        SipHeaders.Monitoring.Log(e);
      }
    }
    public FromHeader(String rawstring) : base(rawstring) {
      try {
        m_Params = new IdentityHeaderParametersCollection(m_strParams);
      }
      catch (Exception e) {
        SipHeaders.Monitoring.Log(e);
      }
    }
    #endregion
    #region Properties
		public static String HeaderName = "From";
    public static String CompactHeaderName = "f";
    public IdentityHeaderParametersCollection Parameters {
      get { return m_Params; }
    }
    /// <summary>
    /// Null when there are no parameters, so the base class writes no ";" section.
    /// </summary>
    protected override string Params {
      get {
        if (m_Params.Parameters.Count > 0)
          return m_Params.ToString();
        else
          return null;
      }
    }
    #endregion
  }
}
