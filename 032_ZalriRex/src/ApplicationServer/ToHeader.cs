namespace ZalriRex.ApplicationServer {
  using System;

  /// <summary>
  /// This class defines the To SIP Header.  This header may either appear as a header to a SIP request.  The
  /// To header contains the logical identity of the intended recipient of the request, and may also contain a 
  /// display name.
  /// ABNF Of the To Header is identical to that of the From Header.
  /// </summary>
  public class ToHeader : IdentityHeader {
    #region Members

    private IdentityHeaderParametersCollection m_Params;

    #endregion
    #region Methods
    public ToHeader() {
      m_Params = new IdentityHeaderParametersCollection();
    }
    public ToHeader(SipURI Uri) {
      m_Uri = Uri;
      m_Params = new IdentityHeaderParametersCollection();
    }
    /// <summary>
    /// Copies a To header and sets its tag, as when a response adds a tag to the request's To
    /// header. The parameter collection is shared, not copied, so the new tag also shows up in the
    /// source header.
    /// </summary>
    public ToHeader(ToHeader header, string tag) {
      string text = header.m_DisplayName.Trim();
      if (text.StartsWith("\"") && text.EndsWith("\""))
        m_DisplayName = text.Substring(1, text.Length - 2);
      else
        m_DisplayName = header.m_DisplayName;
      m_Uri = header.m_Uri;
      m_Params = header.m_Params;
      // Replaces any tag already there instead of adding a second one.
      m_Params.Parameters[TagHeaderParameter.ParamName] = new TagHeaderParameter(tag);
    }
    /// <summary>
    /// The base class splits the header value; its trailing text becomes the parameters, including
    /// the tag.
    /// </summary>
    public ToHeader(IHttpHeader header) : base(header.Value) {
      try {
        m_Params = new IdentityHeaderParametersCollection(m_strParams);
      }
      catch (Exception e) {
        SipHeaders.Monitoring.Log(e);
        m_Params = new IdentityHeaderParametersCollection();
      }
    }
    public ToHeader(String rawString) : base(rawString) {
      try {
        m_Params = new IdentityHeaderParametersCollection(m_strParams);
      }
      catch (Exception e) {
        SipHeaders.Monitoring.Log(e);
        m_Params = new IdentityHeaderParametersCollection();
      }
    }
    #endregion
    #region Properties
    public static String HeaderName = "To";
    public static String CompactHeaderName = "t";
    public IdentityHeaderParametersCollection Parameters {
      get { return m_Params; }
    }
    /// <summary>
    /// Null when there are no parameters, so no ";" is written.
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
