namespace ZalriRex.ApplicationServer {
  using System;
  using System.Collections.Specialized;

  /// <summary>
  /// This class defines the base class for SIP headers.
  /// </summary>
  public class BaseHeader {
    #region Members

    protected String m_HeaderValue;

    #endregion
    #region Constructors
    public BaseHeader() {
      m_HeaderValue = String.Empty;
    }

    /// <summary>
    /// If reading the value throws, the error is logged and m_HeaderValue stays null, so ToString
    /// and methods that use it must allow for null.
    /// </summary>
    public BaseHeader(IHttpHeader header) {
      try {
        m_HeaderValue = header.Value;
      }
      catch (Exception e) {
        SipHeaders.Monitoring.Log(e);
      }
    }
    #endregion
    #region Properties
    public virtual String Value {
      get { return m_HeaderValue; }
      set { m_HeaderValue = value; }
    }
    #endregion
    #region Methods

    public override string ToString() {
      return m_HeaderValue;
    }
    #endregion
  }

  /// <summary>
  /// This class defines the Call-Id SIP Header.  This header may either appear as a header to a SIP request or
  /// response.  The Call-Id acts as an identifier for all requests and responses within a dialog.
  /// </summary>
  public class CallIDHeader : BaseHeader {
    #region Constructors
    public CallIDHeader() {
    }

    public CallIDHeader(String value) {
      m_HeaderValue = value;
    }

    public CallIDHeader(IHttpHeader header) : base(header) {
    }
    #endregion
    #region Properties
    public static String HeaderName = "Call-Id";
    public static String CompactHeaderName = "i";
    #endregion
  }

	/// <summary>
	/// This class defines the Max-Fowards SIP Header.  This header may either appear as a header to a SIP request or
	/// response.  MaxForwards is used to limit the number of proxies or gateways that can forward the request.  It usually 
	/// is made up of a 3 digit numeric.  
	///
  /// Example:
  /// Max-Forwards: 5
	/// </summary>
  public class MaxForwardsHeader : BaseHeader {
    #region Constructors
    public MaxForwardsHeader() {
    }

    public MaxForwardsHeader(String value) {
      m_HeaderValue = value;
    }

    public MaxForwardsHeader(IHttpHeader header) : base(header) {
    }
    #endregion
    #region Properties
    public static String HeaderName = "Max-Forwards";
    #endregion
  }

	/// <summary>
	/// This class defines the Require SIP Header.
  /// 
  /// Require = "Require" HCOLON option-tag *(COMMA option-tag)
  /// 
  /// The Require header is used by UAC's to tell UAS's of options that the UAC expects the UAS to support in order 
  /// to process the request.
  /// 
  /// Example:
  /// Require: 100rel
	/// </summary>
  public class RequireHeader : BaseHeader {
    public RequireHeader() {
    }

    public RequireHeader(IHttpHeader header) : base(header) {
    }
    /// <summary>
    /// Wraps the raw text in a header named Require so it goes through the same constructor as
    /// parsed headers.
    /// </summary>
    public RequireHeader(String rawstring) : base(new HttpHeader(HeaderName, rawstring)) {
    }
    public static String HeaderName = "Require";
  }

  /// <summary>
  /// This class defines the Refer-To header.  This header is the central part of the [Transfer Draft] and is placed in 
  /// a SIP Refer message to indicate who to transfer the call to.
  /// </summary>
  public class ReferToHeader : BaseHeader {
    public ReferToHeader() {
    }
    public ReferToHeader(IHttpHeader header): base(header) {
    }
    public ReferToHeader(String rawString) : base(new HttpHeader(HeaderName, rawString)) {
    }
    public static String HeaderName = "Refer-To";
  }

  /// <summary>
  /// This class defines the Replaces header.  This header is part of the [Attended Transfer Draft] and is used in a
  /// SIP INVITE message to indicate that one call should replace another.
  /// </summary>
  public class ReplacesHeader : BaseHeader {
    /// <summary>
    /// Fields not found in the value stay null after parsing, unlike the empty strings set by the
    /// default constructor.
    /// </summary>
    private String m_CallId;
    private String m_ToTag;
    private String m_FromTag;
    private bool m_EarlyOnly;

    public ReplacesHeader() {
      m_CallId = String.Empty;
      m_ToTag = String.Empty;
      m_FromTag = String.Empty;
      m_EarlyOnly = false;
    }
    public ReplacesHeader(IHttpHeader header) : base(header) {
      String value = header.Value;
      try {
        // The part before the first ';' is the Call-ID. Names match without regard to case, and
        // names not listed here are ignored.
        String[] paramArray = value.Split(';');
        m_CallId = paramArray[0];
        m_EarlyOnly = false;
        for (int i = 1; i < paramArray.Length; i++) {
          if (paramArray[i].StartsWith("to-tag=", StringComparison.OrdinalIgnoreCase)) {
            // 7 is the length of "to-tag=", so only the value is kept.
            m_ToTag = paramArray[i].Substring(7);
          }
          else if (paramArray[i].StartsWith("from-tag=", StringComparison.OrdinalIgnoreCase)) {
            // 9 is the length of "from-tag=".
            m_FromTag = paramArray[i].Substring(9);
          }
          else if (paramArray[i].Equals("early-only", StringComparison.OrdinalIgnoreCase)) {
            m_EarlyOnly = true;
          }
        }
      }
      catch {
      }
    }

    public ReplacesHeader(String rawString)
      : base(new HttpHeader(HeaderName, rawString)) {
      try {
        String[] paramArray = rawString.Split(';');
        m_CallId = paramArray[0];
        m_EarlyOnly = false;
        for (int i = 1; i < paramArray.Length; i++) {
          if (paramArray[i].StartsWith("to-tag=", StringComparison.OrdinalIgnoreCase)) {
            m_ToTag = paramArray[i].Substring(7);
          }
          else if (paramArray[i].StartsWith("from-tag=", StringComparison.OrdinalIgnoreCase)) {
            m_FromTag = paramArray[i].Substring(9);
          }
          else if (paramArray[i].Equals("early-only", StringComparison.OrdinalIgnoreCase)) {
            m_EarlyOnly = true;
          }
        }
      }
      catch {
      }
    }

    public static string HeaderName = "Replaces";
    public String CallId {
      get { return m_CallId; }
      set { m_CallId = value; }
    }
    public String ToTag {
      get { return m_ToTag; }
      set { m_ToTag = value; }
    }
    public String FromTag {
      get { return m_FromTag; }
      set { m_FromTag = value; }
    }
    public bool EarlyOnly {
      get { return m_EarlyOnly; }
      set { m_EarlyOnly = value; }
    }

    /// <summary>
    /// Joins the three parts with no separator, so different splits of the same characters give the
    /// same key. Empty or null tags count as nothing.
    /// </summary>
    public String DialogKey {
      get {
        return String.Format("{0}{1}{2}", m_CallId, m_FromTag, m_ToTag);
      }
    }
    public override string ToString() {
      // Both tag parameters are always written, even when empty.
      return m_CallId + ";to-tag=" + m_ToTag + ";from-tag=" + m_FromTag + (m_EarlyOnly ? ";early-only" : String.Empty);
    }
  }

  /// <summary>
  /// This class defines the Authorization Header.  This header is sent from the user agent client to user agent
  /// server to provide authorization credentials based on a challenge made by the UAS (refer to the 
  /// WWWAuthenticateHeader for more information about the challenge).
  /// </summary>
  public class AuthorizationHeader : BaseHeader {
    public AuthorizationHeader() {
    }
    public AuthorizationHeader(IHttpHeader header) : base(header) {
    }
    public AuthorizationHeader(String rawString) : base(new HttpHeader(HeaderName, rawString)) {
    }

    public static string HeaderName = "Authorization";
  }

  /// <summary>
  /// This class defines the Proxy-Authorization Header.  Implementation is identical to the Authorization Header.
  /// </summary>
  public class ProxyAuthorizationHeader : BaseHeader {
    public ProxyAuthorizationHeader() {
    }
    public ProxyAuthorizationHeader(IHttpHeader header) : base(header) {
    }
    public ProxyAuthorizationHeader(String rawString) : base(new HttpHeader(HeaderName, rawString)) {
    }
    public static string HeaderName = "Proxy-Authorization";
  }

  /// <summary>
  /// This class defines the WWWAuthenticate Header.  This header is sent from a server to a user-agent-client in response 
  /// to an INVITE or REGISTER request.
  /// </summary>
  public class WWWAuthenticateHeader : BaseHeader {
    public WWWAuthenticateHeader() {
    }
    public WWWAuthenticateHeader(IHttpHeader header) : base(header) {
    }
    public WWWAuthenticateHeader(String rawString) : base(new HttpHeader(HeaderName, rawString)) {
    }

    /// <summary>
    /// The scheme is everything up to the first space or tab. The rest is split on commas into
    /// name=value pairs, with quotes and spaces trimmed and names lowercased. For Digest realm="a",
    /// nonce="b" the result is a. A comma inside a quoted value splits that value. A repeated name
    /// makes StringDictionary.Add throw, which gives null.
    /// </summary>
    public String Realm {
      get {
        try {
          char[] space = new char[] { ' ', '\t' };
          char[] separateEqual = new char[] { '=' };
          char[] separateCharacters = new char[] { ' ', '\t', '"' };
          int firstspace = m_HeaderValue.IndexOfAny(space);
          if (firstspace < 0)
            return null;
          StringDictionary directives = new System.Collections.Specialized.StringDictionary();
          string[] elements = m_HeaderValue.Substring(firstspace + 1).Split(new char[] { ',' });
          for (int i = 0; i < elements.Length; i++) {
            string[] directive = elements[i].Split(separateEqual, 2);
            // Pieces without '=' carry no directive and are skipped.
            if (directive.Length < 2)
              continue;
            directives.Add(directive[0].Trim(separateCharacters).ToLowerInvariant(), directive[1].Trim(separateCharacters));
          }
          return directives["realm"];
          }
        catch {
          return null;
        }
      }
    }

    public static string HeaderName = "WWW-Authenticate";
  }
  /// <summary>
  /// This class defines the ProxyAuthentication Header.  This header is sent from a server to a user-agent-client in response 
  /// to an INVITE or REGISTER request.
  /// 
  /// Identical to WWWAuthenticateHeader
  /// </summary>
  public class ProxyAuthenticateHeader : BaseHeader {
    public ProxyAuthenticateHeader() {
    }
    public ProxyAuthenticateHeader(IHttpHeader header) : base(header) {
    }
    public ProxyAuthenticateHeader(String rawString) : base(new HttpHeader(HeaderName, rawString)) {
    }

    /// <summary>
    /// Same parsing as WWWAuthenticateHeader.Realm: null when there is no space, no realm, or a
    /// repeated directive name.
    /// </summary>
    public String Realm {
      get {
        try {
          char[] space = new char[] { ' ', '\t' };
          char[] separateEqual = new char[] { '=' };
          char[] separateCharacters = new char[] { ' ', '\t', '"' };
          int firstspace = m_HeaderValue.IndexOfAny(space);
          if (firstspace < 0)
            return null;
          StringDictionary directives = new System.Collections.Specialized.StringDictionary();
          string[] elements = m_HeaderValue.Substring(firstspace + 1).Split(new char[] { ',' });
          for (int i = 0; i < elements.Length; i++) {
            string[] directive = elements[i].Split(separateEqual, 2);
            if (directive.Length < 2)
              continue;
            directives.Add(directive[0].Trim(separateCharacters).ToLowerInvariant(), directive[1].Trim(separateCharacters));
          }
          return directives["realm"];
        }
        catch {
          return null;
        }
      }
    }

    public static string HeaderName = "Proxy-Authenticate";
  }
  /// <summary>
  /// Header used to provide the subject of a call.
  /// </summary>
  public class SubjectHeader : BaseHeader {
    public SubjectHeader() {
    }
    public SubjectHeader(IHttpHeader header)
      : base(header) {
    }
    public SubjectHeader(String rawString)
      : base(new HttpHeader(HeaderName, rawString)) {
    }

    public static string HeaderName = "Subject";
    public static String CompactHeaderName = "s";
  }

  /// <summary>
  /// This class defines the CSeq header.  This header appears in every SIP request/response to assist in 
  /// sequencing of transactions.
  /// 
  /// Example:
  /// CSeq: 120 INVITE
  /// </summary>
  public class CSeqHeader {
    #region Members

    private String m_VerbValue;
    private int m_SequenceValue;

    #endregion
    #region Constructors
    public CSeqHeader() {
      m_VerbValue = String.Empty;
      m_SequenceValue = 0;
    }
    public CSeqHeader(int sequence, SipRequest.Method method) {
      m_VerbValue = method.ToString();
      m_SequenceValue = sequence;
    }
    /// <summary>
    /// Expects "number method" with exactly one space, as in "120 INVITE". A bad number or a
    /// missing method is logged; Sequence stays 0 and Verb stays null.
    /// </summary>
    public CSeqHeader(IHttpHeader header) {
      try {
        string pars = header.Value;
        m_SequenceValue = int.Parse(pars.Split(' ')[0]);
        m_VerbValue = pars.Split(' ')[1];
      }
      catch (Exception e) {
        SipHeaders.Monitoring.Log(e);
      }
    }
    public CSeqHeader(string rawString) {
      try {
        m_SequenceValue = int.Parse(rawString.Split(' ')[0]);
        m_VerbValue = rawString.Split(' ')[1];
      }
      catch (Exception e) {
        SipHeaders.Monitoring.Log(e);
      }
    }
    #endregion
    #region Properties

    public static String HeaderName = "CSeq";
		public int Sequence {
			get { return m_SequenceValue; }
			set { m_SequenceValue = value; }
		}
		public String Verb {
			get { return m_VerbValue; }
			set { m_VerbValue = value; }
		}
    /// <summary>
    /// Increments in place and returns the new value, for the next request in the same dialog. Not
    /// checked for overflow.
    /// </summary>
    public int Increment() {
      m_SequenceValue++;
      return m_SequenceValue;
    }
    #endregion

    #region Other Methods

    public override string ToString() {
      return m_SequenceValue + " " + m_VerbValue;
    }
    #endregion
  }

  /// <summary>
  /// This header defines the Content-Type header.
  /// 
  /// Example:
  /// Content-Type: application/sdp
  /// </summary>
  public class ContentTypeHeader : BaseHeader {
    #region Constructors
    public ContentTypeHeader() {
    }
    public ContentTypeHeader(String value) {
      m_HeaderValue = value;
    }
    public ContentTypeHeader(IHttpHeader header) : base(header) {
    }
    #endregion
    #region Properties
    public static String HeaderName = "Content-Type";
    public static String CompactHeaderName = "c";

    /// <summary>
    /// Each setter ignores the value passed and replaces the whole header with its media type.
    /// Assigning false still sets the type.
    /// </summary>
    public bool IsSdp {
      get {
        // Compared as a prefix, so parameters such as a charset after the type still match. Throws
        // if the header value is null.
        return m_HeaderValue.StartsWith(SessionDescription.MimeType, StringComparison.OrdinalIgnoreCase);
      }
      set {
        m_HeaderValue = SessionDescription.MimeType;
      }
    }

    public bool IsPlainText {
      get {
        return m_HeaderValue.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase);
      }
      set {
        m_HeaderValue = "text/plain";
      }
    }

    public bool IsDtmf {
      get {
        return m_HeaderValue.StartsWith(DtmfRelay.MimeType, StringComparison.OrdinalIgnoreCase);
      }
      set {
        m_HeaderValue = DtmfRelay.MimeType;
      }
    }

    public bool IsCustomInfo {
      get {
        return m_HeaderValue.StartsWith("application/zalrirex", StringComparison.OrdinalIgnoreCase);
      }
      set {
        m_HeaderValue = "application/zalrirex";
      }
    }

    #endregion
  }

  /// <summary>
  /// This header defines the Event header.
  /// 
  /// Example:
  /// Event: key-press;instanceId=XYZ
  /// </summary>
  public class EventHeader : BaseHeader {
    #region Constructors
    private String m_Id = null;
    private String m_EventValue = null;

    public EventHeader() {
    }
    public EventHeader(IHttpHeader header)
      : base(header) {
      try {
        // The event name is the text before the first ';'. Only the first parameter whose text
        // begins with "id" is taken, so names such as "idx=" match too. A parameter without '=' is
        // skipped and the search goes on.
        String[] paramArray = m_HeaderValue.Split(';');
        m_EventValue = paramArray[0];
        for (int i = 1; i < paramArray.Length; i++) {
          if (paramArray[i].StartsWith("id", StringComparison.OrdinalIgnoreCase)) {
            try {
              m_Id = paramArray[i].Split('=')[1];
              break;
            }
            catch { }
          }
        }
      }
      catch { }
    }

    public EventHeader(String rawstring)
      : base(new HttpHeader(HeaderName, rawstring)) {
      try {
        String[] paramArray = m_HeaderValue.Split(';');
        m_EventValue = paramArray[0];
        for (int i = 1; i < paramArray.Length; i++) {
          if (paramArray[i].StartsWith("id", StringComparison.OrdinalIgnoreCase)) {
            try {
              m_Id = paramArray[i].Split('=')[1];
              break;
            }
            catch { }
          }
        }
      }
      catch { }
    }
    #endregion
    #region Properties
    public static String HeaderName = "Event";
    /// <summary>
    /// Compact form defined here for Event.
    /// </summary>
    public static String CompactHeaderName = "o";
    public String Id {
      get { return m_Id; }
    }
    public String ParamterLessValue {
      get { return m_EventValue; }
    }
    /// <summary>
    /// Rebuilds the value as "event;id=x", leaving out all other parameters. The id part is left
    /// off when the id is null or empty.
    /// </summary>
    public String CanonicalForm {
      get {
        if (!String.IsNullOrEmpty(m_Id))
          return ParamterLessValue + ";id=" + Id;
        else
          return ParamterLessValue;
      }
    }
    #endregion
    #region Methods
    /// <summary>
    /// Two headers match only when both the event name and the id are equal. Comparison is by exact
    /// case, and a missing value matches only another missing value.
    /// </summary>
    public bool Match(EventHeader header) {
      if (m_Id == null) {
        if (header.m_Id != null)
          return false;
        else {
          if (m_EventValue == null) {
            return (header.m_EventValue == null);
          }
          else {
            return m_EventValue.Equals(header.m_EventValue);
          }
        }
      }
      else {
        if (m_EventValue == null) {
          if (header.m_EventValue == null) {
            return (m_Id.Equals(header.m_Id));
          }
          else {
            return false;
          }
        }
        else {
          return (m_Id.Equals(header.m_Id)) && (m_EventValue.Equals(header.m_EventValue));
        }
      }
    }

    #endregion
  }
}
