/*
 * Holds an ordered list of RouteHeader entries for the Route header. It is filled either from each
 * value of an IHttpHeader or by Add from a raw string, an existing RouteHeader or a bare SipURI.
 * All list operations go to one inner List, so order, duplicates and null entries follow List
 * behaviour.
 */
namespace ZalriRex.ApplicationServer {
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// A multi-valued counterpart of the <see cref="RouteHeader"/>.  When dealing with TCP based routing,
  /// several elements may need to be present in a Route header in order to enable proper routing.
  /// </summary>
  public class RouteHeaderCollection : IList<RouteHeader> {
    #region Members

    private List<RouteHeader> m_Collection = new List<RouteHeader>();

    #endregion
    #region Constructors
    public RouteHeaderCollection() {
    }

    public RouteHeaderCollection(IHttpHeader header) {
      // Parsing stops at the first value RouteHeader rejects. That exception is logged and
      // swallowed here, and the entries parsed before it are kept.
      try {
        for (int i = 0; i < header.Count; i++) {
          m_Collection.Add(new RouteHeader(header[i].Value));
        }
      } catch (Exception e) {
        SipHeaders.Monitoring.Log(e);
      }
		}
    #endregion
    #region Properties

    #endregion
    #region Methods

		public static String HeaderName = "Route";
    #region IList<RouteHeader> Members
    
    /// <summary>
    /// Reverses the stored order in place, so the entry parsed last comes first.
    /// </summary>
    public void Reverse() {
      m_Collection.Reverse();
    }

    public int IndexOf(RouteHeader item) {
      return m_Collection.IndexOf(item);
    }

    public void Insert(int index, RouteHeader item) {
      m_Collection.Insert(index, item);
    }

    public void RemoveAt(int index) {
      m_Collection.RemoveAt(index);
    }

    public RouteHeader this[int index] {
      get {
        return m_Collection[index];
      }
      set {
        m_Collection[index] = value;
      }
    }

    #endregion

    #region ICollection<RouteHeader> Members

    /// <summary>
    /// A parse failure is rethrown by RouteHeader and is not caught here.
    /// </summary>
    public void Add(String rawString) {
      Add(new RouteHeader(rawString));
    }

    public void Add(RouteHeader item) {
      m_Collection.Add(item);
    }

    /// <summary>
    /// The default RouteHeader starts with an empty display name, an empty parameter string and
    /// null Parameters. ToString of such an entry therefore yields just the URI in angle brackets.
    /// </summary>
    public void Add(SipURI item) {
      m_Collection.Add(new RouteHeader() {Uri = item});
    }

    public void Clear() {
      m_Collection.Clear();
    }

    public bool Contains(RouteHeader item) {
      return m_Collection.Contains(item);
    }

    public void CopyTo(RouteHeader[] array, int arrayIndex) {
      m_Collection.CopyTo(array, arrayIndex);
    }

    public int Count {
      get { return m_Collection.Count; }
    }

    public bool IsReadOnly {
      get { return false; }
    }

    public bool Remove(RouteHeader item) {
      return m_Collection.Remove(item);
    }

    #endregion

    #region IEnumerable<RouteHeader> Members

    public IEnumerator<RouteHeader> GetEnumerator() {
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
