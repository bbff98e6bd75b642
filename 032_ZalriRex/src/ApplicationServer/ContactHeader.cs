namespace ZalriRex.ApplicationServer {
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// This class defines the Contact SIP Header.  This header may either appear as a header of a SIP request or 
  /// response.  The Contact header field provides a SIP or SIPS URI that can be used to contact that specific instance
  /// of the UA for subsequent requests.  The Contact header field MUST be present and contain exactly one SIP
  /// or SIPS URI in any request that can result in the establishment of a dialog.  For the methods defined in this
  /// specification, that includes only the INVITE request.  For these requests, the scope of the Contact is global.
  /// That is, the Contact header field value contains the URI at which the UA would like to receive future requests,
  /// and this URI is valid regardless of the dialog.
  /// 
  /// Contact header fields MAY also be present in other requests or responses, but their meaning varies per message 
  /// type.
  /// 
  /// Basic Syntax
  /// Contact = ( "Contact" / "m" ) HCOLON
  ///           ( STAR / (contact-param *(COMMA contact-param)))
  /// contact-param = (name-addr / addr-spec) *(SEMI contact-params)
  /// name-addr = [ display-name ] LAQUOT addr-spec RAQUOT
  /// addr-spec = SIP-URI / SIPS-URI / absoluteURI
  /// display-name = *(token LWS)/ quoted-string

  /// contact-params = c-p-q / c-p-expires / contact-extension
  /// c-p-q = "q" EQUAL qvalue
  /// c-p-expires = "expires" EQUAL delta-seconds
  /// contact-extension = generic-param
  /// delta-seconds = 1*DIGIT

  /// Contact Examples:

  /// m: <sips:bob@192.0.2.4>;expires=60
  /// </summary>
  public class ContactHeader : IdentityHeader {
    #region Members

    /// <summary>
    /// Null only if the parsing constructor's call to the parameter collection throws; that error
    /// is logged and the header is still returned, so later use of Params then fails.
    /// </summary>
    private ContactHeaderParametersCollection m_Params;

    #endregion
    #region Methods
    /// <summary>
    /// The base class splits the raw value into display name, URI and the text after it; this
    /// collection is built from that trailing parameter text.
    /// </summary>
    public ContactHeader(string rawstring) : base(rawstring) {
      try {
        m_Params = new ContactHeaderParametersCollection(m_strParams);
      } catch (Exception e) {
        SipHeaders.Monitoring.Log(e);
      }
    }
    /// <summary>
    /// Starts with an empty parameter list so Params renders nothing until a parameter is set.
    /// </summary>
    public ContactHeader(SipURI uri) {
      m_Uri = uri;
      m_Params = new ContactHeaderParametersCollection();
    }
    #endregion
    #region Properties
    public ContactHeaderParametersCollection Parameters {
      get { return m_Params; }
    }
    /// <summary>
    /// Returning null instead of an empty string lets the base class leave off the parameter
    /// section entirely.
    /// </summary>
    protected override string Params {
      get {
        if (m_Params.Parameters.Count > 0)
          return Parameters.ToString();
        else
          return null;
      }
    }
    #endregion

    /// <summary>
    /// Each accessor below reads a named parameter, returning null when it is absent, and its
    /// setter updates the existing entry or adds a new one, so a name never appears twice.
    /// </summary>
    public class ContactHeaderParametersCollection : HeaderParametersCollection {
      public ContactHeaderParametersCollection(string rawstring) : base(rawstring) {
      }
      public ContactHeaderParametersCollection() {
      }

    /// <summary>
    /// Kept as a string; nothing here checks that it is a whole number of seconds.
    /// </summary>
    public string Expires {
      get {       HeaderParameter obj;       m_Params.TryGetValue(ExpiresHeaderParameter.ParamName, out obj);       if (obj != null)         return obj.Value;       else         return null;     }     set {       if (m_Params.ContainsKey(ExpiresHeaderParameter.ParamName))         m_Params[ExpiresHeaderParameter.ParamName].Value = value;       else         m_Params[ExpiresHeaderParameter.ParamName] = new ExpiresHeaderParameter(value);     }
    }

    /// <summary>
    /// Stored as given, with no range or format check on the q value.
    /// </summary>
    public string Q {
      get {       HeaderParameter obj;       m_Params.TryGetValue(QHeaderParameter.ParamName, out obj);       if (obj != null)         return obj.Value;       else         return null;     }     set {       if (m_Params.ContainsKey(QHeaderParameter.ParamName))         m_Params[QHeaderParameter.ParamName].Value = value;       else         m_Params[QHeaderParameter.ParamName] = new QHeaderParameter(value);     }
    }

    public string InstanceID {
      get {       HeaderParameter obj;       m_Params.TryGetValue(InstanceIDParameter.ParamName, out obj);       if (obj != null)         return obj.Value;       else         return null;     }     set {       if (m_Params.ContainsKey(InstanceIDParameter.ParamName))         m_Params[InstanceIDParameter.ParamName].Value = value;       else         m_Params[InstanceIDParameter.ParamName] = new InstanceIDParameter(value);     }
    }

    public string PublicGruu {
      get {       HeaderParameter obj;       m_Params.TryGetValue(PublicGruuParameter.ParamName, out obj);       if (obj != null)         return obj.Value;       else         return null;     }     set {       if (m_Params.ContainsKey(PublicGruuParameter.ParamName))         m_Params[PublicGruuParameter.ParamName].Value = value;       else         m_Params[PublicGruuParameter.ParamName] = new PublicGruuParameter(value);     }
    }

    public string TempGruu {
      get {       HeaderParameter obj;       m_Params.TryGetValue(TempGruuParameter.ParamName, out obj);       if (obj != null)         return obj.Value;       else         return null;     }     set {       if (m_Params.ContainsKey(TempGruuParameter.ParamName))         m_Params[TempGruuParameter.ParamName].Value = value;       else         m_Params[TempGruuParameter.ParamName] = new TempGruuParameter(value);     }
    }

  }

  }

	public class ContactHeaderCollection : IList<ContactHeader> {
	  #region Members
	  private List<ContactHeader> m_Collection = new List<ContactHeader>();
	  #endregion
    #region Constructors
    public ContactHeaderCollection() {
    }
    /// <summary>
    /// Parses every value of the header into its own ContactHeader. If one value throws, the error
    /// is logged and the loop stops, so the collection keeps only the values parsed before the
    /// failure.
    /// </summary>
    public ContactHeaderCollection(IHttpHeader header) {
      try {
        for (int i = 0; i < header.Count; i++) {
          m_Collection.Add(new ContactHeader(header[i].Value));
        }
      } catch (Exception e) {
        SipHeaders.Monitoring.Log(e);
      }
		}
    #endregion
    #region Properties

    #endregion
    #region Methods

		/// <summary>
		/// Full and compact names of the same header; a reader has to check both when looking it up
		/// in a message.
		/// </summary>
		public static String HeaderName = "Contact";
		public static String CompactHeaderName = "m";
		#region IList<ContactHeader> Members

		public int IndexOf(ContactHeader item) {
			return m_Collection.IndexOf(item);
		}

		public void Insert(int index, ContactHeader item) {
			m_Collection.Insert(index, item);
		}

		public void RemoveAt(int index) {
			m_Collection.RemoveAt(index);
		}

		public ContactHeader this[int index] {
			get {
				return m_Collection[index];
			}
			set {
				m_Collection[index] = value;
			}
		}

		#endregion

		#region ICollection<ContactHeader> Members

		/// <summary>
		/// Parses the raw text into a ContactHeader before adding it.
		/// </summary>
		public void Add(String headerValue) {
			m_Collection.Add(new ContactHeader(headerValue));
		}

		public void Add(ContactHeader item) {
			m_Collection.Add(item);
		}

		public void Clear() {
			m_Collection.Clear();
		}

		public bool Contains(ContactHeader item) {
			return m_Collection.Contains(item);
		}

		public void CopyTo(ContactHeader[] array, int arrayIndex) {
			m_Collection.CopyTo(array, arrayIndex);
		}

		public int Count {
			get { return m_Collection.Count; }
		}

		public bool IsReadOnly {
			get { return false; }
		}

		public bool Remove(ContactHeader item) {
			return m_Collection.Remove(item);
		}

		#endregion

		#region IEnumerable<ContactHeader> Members

		public IEnumerator<ContactHeader> GetEnumerator() {
			return m_Collection.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return m_Collection.GetEnumerator();
		}

		#endregion
	  #endregion
	}
}
