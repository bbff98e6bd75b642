namespace ZalriRex.ApplicationServer {
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// This class defines the Via SIP Header.
  /// 
  /// The Via header field indicates the path taken by the request so far and indicates the path that should 
  /// be followed in routing responses.  The branch ID parameter in the Via header field values serves
  /// as a transaction identifier and is used by proxies to detect loops.
  /// 
  /// A Via header field value includes a transport protocol and a host and port number indicating
	/// where a response to the request should be sent. An optional "received" parameter can be 
	/// rendered by a server, and an optional "rport" parameter can be used by a client to request that
	/// the server return the response to the request to the IP address of the request's source and the 
	/// port number from which the request originated.
	/// 
	/// Syntax:
	/// Via = ( "Via" / "v" ) HCOLON via-parm *(COMMA via-parm)
	/// via-parm = sent-protocol LWS sent-by *( SEMI via-params )
	/// via-params = via-ttl / via-maddr
	///              / via-received / via-branch
	///              / via-extension
	/// via-ttl = "ttl" EQUAL ttl
	/// via-maddr = "maddr" EQUAL host
	/// via-received = "received" EQUAL (IPv4address / IPv6address)
	/// via-branch = "branch" EQUAL token
	/// via-extension = generic-param
	/// sent-protocol = protocol-name SLASH protocol-version
	///                 SLASH transport
	/// protocol-name = "SIP" / token
	/// protocol-version = token
	/// transport = "UDP" / "TCP" / "TLS" / "SCTP" / other-transport
	/// sent-by = host [ COLON port ]
	/// ttl = 1*3DIGIT ; 0 to 255
	/// 
	/// The previous BNF shows, there are several parameters that may be present in a Via header field
  /// </summary>
  public class ViaHeaderCollection : IList<ViaHeader> {
    #region Members

	  /// <summary>
	  /// The list keeps the order in which the Via values were read, and that order is the path the
	  /// request took.
	  /// </summary>
	  private List<ViaHeader> m_Collection = new List<ViaHeader>();

    #endregion
    #region Constructors

    public ViaHeaderCollection() {
    }

    /// <summary>
    /// One ViaHeader per header value, in order. If a value throws, the error is logged and any
    /// values after it are dropped without notice.
    /// </summary>
    public ViaHeaderCollection(IHttpHeader header) {
      try {
        for (int i = 0; i < header.Count; i++) {
          m_Collection.Add(new ViaHeader(header[i].Value));
        }
      }
      catch (Exception e) {
        SipHeaders.Monitoring.Log(e);
      }
		}

    #endregion
    #region Properties

    #endregion
    #region Methods

		/// <summary>
		/// Full and compact names of the same header; lookups need to try both.
		/// </summary>
		public static String HeaderName = "Via";
		public static String CompactHeaderName = "v";
		#region IList<ViaHeader> Members

		public int IndexOf(ViaHeader item) {
			return m_Collection.IndexOf(item);
		}

		public void Insert(int index, ViaHeader item) {
			m_Collection.Insert(index, item);
		}

		public void RemoveAt(int index) {
			m_Collection.RemoveAt(index);
		}

		public ViaHeader this[int index] {
			get {
				return m_Collection[index];
			}
			set {
				m_Collection[index] = value;
			}
		}

		#endregion

		#region ICollection<ViaHeader> Members

		/// <summary>
		/// Parses the raw text into a ViaHeader before adding it at the end of the list.
		/// </summary>
		public void Add(String headerValue) {
			m_Collection.Add(new ViaHeader(headerValue));

		}

		public void Add(ViaHeader item) {
			m_Collection.Add(item);
		}

		public void Clear() {
			m_Collection.Clear();
		}

		public bool Contains(ViaHeader item) {
			return m_Collection.Contains(item);
		}

		public void CopyTo(ViaHeader[] array, int arrayIndex) {
			m_Collection.CopyTo(array, arrayIndex);
		}

		public int Count {
			get { return m_Collection.Count; }
		}

		public bool IsReadOnly {
			get { return false; }
		}

		public bool Remove(ViaHeader item) {
			return m_Collection.Remove(item);
		}

		#endregion

		#region IEnumerable<ViaHeader> Members

		public IEnumerator<ViaHeader> GetEnumerator() {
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
