using System;
using System.IO;
using System.Collections;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Reflection;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Security.Authentication;
using System.Diagnostics;

#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member

namespace ZalriRex.ApplicationServer
{
    #region Header collections

    /// <summary>
    /// Summary description for HttpHeader.
    /// </summary>
    public class HttpHeader : IHttpHeader, IEnumerable, IComparable, IComparable<HttpHeader>
    {
        #region Private Variables
        /// <summary>
        /// Name of this header
        /// </summary>
        protected string m_HeaderName;

        /// <summary>
        /// List of values for this header
        /// </summary>
        protected ArrayList m_Values;

        /// <summary>
        /// What to use as a separator when more than one header value is set into this header escriptor
        /// </summary>
        protected char m_ValueSeparator = ',';

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for the object
        /// </summary>
        /// <param name="headerName">Name of header to create</param>
        public HttpHeader(string headerName)
        {
            m_HeaderName = headerName;
            m_Values = new ArrayList();
        }

        /// <summary>
        /// Constructor for the object
        /// </summary>
        /// <param name="headerName">Name of the header to create</param>
        /// <param name="headerValue">First value for the header</param>
        public HttpHeader(string headerName, string headerValue)
            : this(headerName)
        {
            Add(headerValue);
        }

        /// <summary>
        /// Constructor for the object
        /// </summary>
        /// <param name="headerName">Name of the header to create</param>
        /// <param name="headerValue">First value for the header</param>
        public HttpHeader(string headerName, IHttpHeaderValue headerValue)
            : this(headerName)
        {
            Add(headerValue);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the name of the header attribute
        /// </summary>
        public string Name
        {
            get { return m_HeaderName; }
        }

        /// <summary>
        /// Gets the value of the full header; setting it is not supported
        /// </summary>
        public string Value
        {
            get { return ToString(HttpHeaderFormat.NoHeaderName); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Specifies the headerValue to use at a given index
        /// </summary>
        public IHttpHeaderValue this[int index]
        {
            get { return m_Values[index] as IHttpHeaderValue; }
        }

        /// <summary>
        /// Gets the number of header values that this header contains
        /// </summary>
        public int Count
        {
            get { return m_Values.Count; }
        }

        /// <summary>
        /// Gets or sets the character used to separate values when a header has multiple values
        /// </summary>
        public char ValueSeparator
        {
            get { return m_ValueSeparator; }
            set { m_ValueSeparator = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets an enumerator that can be used to iterate across the header values
        /// </summary>
        /// <returns>Enumerator object</returns>
        public IEnumerator GetEnumerator()
        {
            return m_Values.GetEnumerator();
        }

        /// <summary>
        /// Adds another header value object, which specifies the header value to this header
        /// </summary>
        /// <param name="headerValue">Another value for this header</param>
        /// <returns>New <see cref="IHttpHeaderValue"/> object added for this header</returns>
        public virtual int Add(string headerValue)
        {
            return m_Values.Add(new HttpHeaderValue(headerValue));
        }

        /// <summary>
        /// Adds another header value object, which specifies the header value to this header
        /// </summary>
        /// <param name="headerValue">Another value for this header</param>
        /// <returns>New <see cref="IHttpHeaderValue"/> object added for this header</returns>
        public virtual int Add(IHttpHeaderValue headerValue)
        {
            return m_Values.Add(headerValue);
        }

        /// <summary>
        /// Adds another header value object, which specifies the header value to this header
        /// </summary>
        /// <param name="index">Index to insert this header attribute value</param>
        /// <param name="headerValue">Another value for this header</param>
        /// <returns>New <see cref="IHttpHeaderValue"/> object added for this header</returns>
        public virtual void Insert(int index, string headerValue)
        {
            m_Values.Insert(index, new HttpHeaderValue(headerValue));
        }

        /// <summary>
        /// Adds another header value object, which specifies the header value to this header
        /// </summary>
        /// <param name="index">Index to insert this header attribute value</param>
        /// <param name="headerValue">Another value for this header</param>
        /// <returns>New <see cref="IHttpHeaderValue"/> object added for this header</returns>
        public virtual void Insert(int index, IHttpHeaderValue headerValue)
        {
            m_Values.Insert(index, headerValue);
        }

        /// <summary>
        /// Removes a header value previously added to this header
        /// </summary>
        /// <param name="index">Index of the value to remove</param>
        public virtual void RemoveAt(int index)
        {
            m_Values.RemoveAt(index);
        }

        #region Formatter functions

        /// <summary>
        /// Returns the string representation of this header and all its values.
        /// </summary>
        /// <remarks>Property is the full raw string for this header in an http string</remarks>
        /// <param name="format">Formatting options for the output</param>
        /// <returns>String equivalent</returns>
        public virtual string ToString(HttpHeaderFormat format)
        {
            // By default the output is "Name: v1, v2". MultipleLines puts each value on its own
            // line with CRLF, repeating the name unless NoHeaderName is set.
            StringBuilder b = new StringBuilder(100);
            if ((format & HttpHeaderFormat.NoHeaderName) == 0)
                b.Append(m_HeaderName).Append(": ");
            for (int i = 0; i < m_Values.Count; i++) {
                if (i > 0) {
                    if ((format & HttpHeaderFormat.MultipleLines) != 0) {
                        b.Append("\r\n");
                        if ((format & HttpHeaderFormat.NoHeaderName) == 0)
                            b.Append(m_HeaderName).Append(": ");
                    }
                    else {
                        // The separator is always followed by a single space.
                        b.Append(m_ValueSeparator).Append(' ');
                    }
                }
                b.Append(((IHttpHeaderValue)m_Values[i]).ToString());
            }
            return b.ToString();
        }

        /// <summary>
        /// Formatting options when converting header to a string
        /// </summary>
        [Flags]
		public enum HttpHeaderFormat
		{
			Default=0,
            /// <summary>
            /// If more than one header attribute value, should output them on seperate lines
            /// </summary>                
            MultipleLines=1,
            /// <summary>
            /// Whether or not to include the header name in the output string
            /// </summary>
            NoHeaderName=2
        }

        /// <summary>
        /// Returns a string representation of the object.  If there are multiple header values, then
        /// they are placed inside the string, seperated by the specified character in the <see cref="ValueSeparator"/>
        /// property specified
        /// </summary>
        /// <returns>String equivalent</returns>
        public override string ToString()
        {
            return ToString(HttpHeaderFormat.Default);
        }
        #endregion

        #endregion

        #region IComparable<HttpHeader> Members

        public int CompareTo(HttpHeader other)
        {
            // A null counts as greater than this header.
            if (other == null) return -1;
            return ToString().CompareTo(other.ToString());
        }

        #endregion

        #region IComparable Members

        public int CompareTo(object other)
        {
            return CompareTo(other as HttpHeader);
        }

        #endregion
    }

    /// <summary>
    /// Summary description for HttpHeaders.
    /// </summary>
    public class HttpHeaders : NameObjectCollectionBase, IHttpHeadersCollection, IComparable<HttpHeaders>
    {
        #region Constructors

        /// <summary>
        /// Constructs a new empty instance of the <see cref="HttpHeaders"/> class.
        /// </summary>
        public HttpHeaders()
        { }

        /// <summary>
        /// Constructs a new http header collection with the provided raw string
        /// </summary>
        /// <param name="rawstring">Raw http headers seperated with linefeeds and carriage returns</param>
        public HttpHeaders(string rawstring)
        {
            bool isQuotedString = false;
            bool isInAngleBrackets = false;
            if (rawstring.Length > 0) {
                StringBuilder headerName = new StringBuilder(40);
                StringBuilder headerValue = new StringBuilder(60);
                StringBuilder headerUsed = headerName;
                for (int i = 0; i < rawstring.Length; i++) {
                    // Each quote character toggles the quoted state, so '&' and '=' inside a
                    // quoted stretch are kept as literal text. Quote characters themselves are
                    // kept in the output.
                    if (rawstring[i] == '"') {
                        isQuotedString = !isQuotedString;
                        headerUsed.Append(rawstring[i]);
                    }
                    else if (rawstring[i] == '<') {
                        isInAngleBrackets = true;
                        headerUsed.Append(rawstring[i]);
                    }
                    else if (rawstring[i] == '>') {
                        isInAngleBrackets = false;
                        headerUsed.Append(rawstring[i]);
                    }
                    else if (rawstring[i] == '&') {
                        // An unquoted '&' closes the current pair and starts a new one. The pair
                        // is added even if the name is empty, but Add ignores a null name.
                        if (!isQuotedString && !isInAngleBrackets) {
                            Add(headerName.ToString(), headerValue.ToString());

                            headerName = new StringBuilder(40);
                            headerValue = new StringBuilder(60);
                            headerUsed = headerName;
                        }
                        else {
                            headerUsed.Append(rawstring[i]);
                        }
                    }
                    else if (rawstring[i] == '=') {
                        // Only the first unquoted '=' switches from name to value, and any later
                        // '=' becomes part of the value. For example, "a=b=c" is read as name "a"
                        // with value "b=c".
                        if (!isQuotedString && !isInAngleBrackets && headerUsed == headerName) {
                            headerUsed = headerValue;
                        }
                        else {
                            headerUsed.Append(rawstring[i]);
                        }
                    }
                    else {
                        headerUsed.Append(rawstring[i]);
                    }
                }
                string hName = headerName.ToString();
                string hValue = headerValue.ToString();
                // A trailing pair with an empty name is dropped. A name without any '=' is still
                // added, with an empty value.
                if (!String.IsNullOrEmpty(hName))
                    Add(hName, hValue);
            }
        }

        #endregion


        #region Public methods

        /// <summary>
        /// Adds an entry to <see cref="HttpHeaders"/> with the specified name
        /// and value. The value will be placed into a new <see cref="IHttpHeaderValue"/> attached to the named header.
        /// </summary>
        /// <param name="headerName">Header name for the value to add</param>
        /// <param name="headerValue">Value to associate with the header</param>
        public void Add(string headerName, string headerValue)
        {
            if (headerName == null) {
                Trace.WriteLine("HttpHeaders: Adding null name");
                return;
            }
            if (headerValue == null) {
                Trace.WriteLine("HttpHeaders: Adding null value to " + headerName);
                return;
            }
            // Adding a header name that already exists appends a value to the existing header
            // instead of creating a second entry.
            IHttpHeader header = BaseGet(headerName) as IHttpHeader;
            if (header == null) {
                try {
                    BaseAdd(headerName, new HttpHeader(headerName,headerValue));
                }
                catch (Exception ex) {
                    Trace.WriteLine("HttpHeaders: Exception adding " + headerName + "\r\n" + ex.ToString());
                    return;
                }
            }
            else {
                header.Add(headerValue);
            }
        }

        /// <summary>
        /// Adds an entry to <see cref="HttpHeaders"/> with the specified name
        /// and value. The value will be placed into a new <see cref="IHttpHeaderValue"/> attached to the named header.
        /// </summary>
        /// <param name="headerName">Header name for the value to add</param>
        /// <param name="headerValue">Value to associate with the header</param>
        public void Add(string headerName, IHttpHeaderValue headerValue)
        {
            if (headerName == null) {
                Trace.WriteLine("HttpHeaders: Adding null header name");
                return;
            }
            if (headerValue == null) {
                Trace.WriteLine("HttpHeaders: Adding null header value to " + headerName);
                return;
            }
            IHttpHeader header = BaseGet(headerName) as IHttpHeader;
            if (header == null) {
                try {
                    BaseAdd(headerName, new HttpHeader(headerName, headerValue));
                }
                catch (Exception ex) {
                    Trace.WriteLine("HttpHeaders: Exception adding value " + headerName + "\r\n" + ex.ToString());
                    return;
                }
            }
            else {
                header.Add(headerValue);
            }
        }

        /// <summary>
        /// Adds an existing instance of an <see cref="IHttpHeader"/> to this header collection
        /// </summary>
        /// <param name="header">Instance to add</param>
        public void Add(IHttpHeader header)
        {
            if (header == null) {
                Trace.WriteLine("HttpHeaders: Adding null header");
                return;
            }
            IHttpHeader curheader = BaseGet(header.Name) as IHttpHeader;
            if (curheader == null) {
                try {
                    BaseAdd(header.Name, header);
                }
                catch (Exception ex) {
                    Trace.WriteLine("HttpHeaders: Exception adding header " + header.Name + "\r\n" + ex.ToString());
                    return;
                }
            }
            else {
                // When merging into an existing header, each value is copied as a string, so the
                // existing header wraps it in its own value type. The incoming header object
                // itself is not stored.
                foreach (IHttpHeaderValue headerValue in header)
                    curheader.Add(headerValue.Value);
            }
        }

        /// <summary>
        /// Sets an existing header instance to this header collection
        /// </summary>
        /// <param name="header"></param>
        public void Set(IHttpHeader header)
        {
            // Set replaces any header with the same name, unlike Add, which merges values.
            BaseSet(header.Name, header);
        }

        /// <summary>
        /// Removes an entry from the <see cref="HttpHeaders"/> specified by name
        /// </summary>
        /// <param name="headerName"></param>
        public void Remove(string headerName)
        {
            BaseRemove(headerName);
        }

        /// <summary>
        /// Clears out the HttpHeaders collection
        /// </summary>
        public void Clear()
        {
            BaseClear();
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets <see cref="IHttpHeader"/> for a particular named header
        /// </summary>
        public IHttpHeader this[string headerName]
        {
            get { return BaseGet(headerName) as IHttpHeader; }
        }

        /// <summary>
        /// Gets <see cref="IHttpHeader"/> for a particular index value
        /// </summary>
        public IHttpHeader this[int index]
        {
            get { return BaseGet(index) as IHttpHeader; }
        }

        /// <summary>
        /// Gets all header names in the collection
        /// </summary>
        public string[] Keys
        {
            get { return BaseGetAllKeys(); }
        }

        /// <summary>
        /// Gets all values in the collection
        /// </summary>
        public object[] Values
        {
            get { return BaseGetAllValues(); }
        }

        #endregion

        #region Formatting functions
        /// <summary>
        /// Returns a string representation of all the headers in this collection suitable
        /// for passing to an http server in the URI
        /// </summary>
        /// <returns></returns>
        public string ToUriString()
        {
            // Pairs are joined as name=value with '&' between them, and values are written as they
            // are, without escaping.
            StringBuilder sb = new StringBuilder(Count * 50);
            if (Count >= 1) {
                sb.Append(this[0].Name);
                sb.Append("=");
                sb.Append(this[0].Value);
            }
            for (int i = 1; i < Count; i++) {
                sb.Append("&");
                sb.Append(this[i].Name);
                sb.Append("=");
                sb.Append(this[i].Value);
            }
            return sb.ToString();
        }
        #endregion

        #region Diagnostics helpers
        /// <summary>
        /// Outputs header names/values to the passed monitor
        /// </summary>
        /// <param name="monitor">The monitor to log to</param>
        /// <param name="strPrefix">Parameter to pass for as monitor prefix</param>
        /// <param name="level">Level to monitor at</param>
        public void Log(IMonitoring monitor, string strPrefix, MonitoringLevel level)
        {
            try {
                // Any exception during logging is swallowed, so logging never disturbs the caller.
                for (int i = 0; i < Count; i++)
                    monitor.Log(this[i].Name + ":" + this[i].Value, strPrefix, level);
            }
            catch { }
        }
        #endregion

        #region IComparable<HttpHeaders> Members

        public int CompareTo(HttpHeaders other)
        {
            // See if header collection is the same, then see if values are the same
            string[] thisKeys = Keys;
            string[] otherKeys = other.Keys;
            // A different key count returns -1 whichever collection has more keys, so this
            // comparison is not symmetric for ordering.
            if (thisKeys.Length != otherKeys.Length)
                return -1;
            for (int i = 0; i < thisKeys.Length; i++) {
                // Each header is compared by its full formatted string. A key that is missing from
                // the other collection gives null, which HttpHeader.CompareTo treats as -1.
                int result = ((IComparable)this[thisKeys[i]]).CompareTo(other[thisKeys[i]]);
                if (result != 0)
                    return result;
            }
            return 0;
        }

        #endregion
    }
    #endregion

    #region HttpCookie collections

    /// <summary>
    /// Summary description for HttpCookies.
    /// </summary>
    public class HttpCookies : HttpHeader, IHttpCookiesCollection
    {
        #region Constructors

        /// <summary>
        /// Constructs a new object
        /// </summary>
        public HttpCookies()
            : base("Cookie")
        { }
        /// <summary>
        /// Constructs a new object
        /// </summary>
        public HttpCookies(string headerValue)
            : base("Cookie", headerValue)
        { }
        #endregion


        #region Public Methods

        /// <summary>
        /// Adds another header value object, which specifies the header value to this header
        /// </summary>
        /// <param name="headerValue">Another value for this header</param>
        /// <returns>New <see cref="IHttpHeaderValue"/> object added for this header</returns>
        public override int Add(string headerValue)
        {
            // Raw string values are parsed into cookies, so every item in this list is expected to
            // be an IHttpCookie, which the casts in Remove and the indexer rely on.
            return base.Add(new HttpCookie(headerValue));
        }

        /// <summary>
        /// Adds another header value object, which specifies the header value to this header
        /// </summary>
        /// <param name="headerValue">Another value for this header</param>
        /// <returns>New <see cref="IHttpHeaderValue"/> object added for this header</returns>
        public override void Insert(int index, string headerValue)
        {
            base.Insert(index, new HttpCookie(headerValue));
        }


        #region Formatter functions

        /// <summary>
        /// Returns the string representation of this header and all its values.
        /// </summary>
        /// <remarks>Property is the full raw string for this header in an http string</remarks>
        /// <param name="format">Formatting options for the output</param>
        /// <returns>String equivalent</returns>
        public override string ToString(HttpHeaderFormat format)
        {
            // The name is swapped for the duration of formatting so that output reads as
            // Set-Cookie while the stored name stays Cookie. The swap is not thread-safe across
            // concurrent ToString calls.
            string old = m_HeaderName;
            m_HeaderName = "Set-Cookie";
            string result = base.ToString(format);
            m_HeaderName = old;
            return result;
        }
        #endregion

        #endregion

        #region Public Properties

        /// <summary>
        /// Specifies the headerValue to use at a given index
        /// </summary>
        public new IHttpCookie this[int index]
        {
            get { return base[index] as IHttpCookie; }
        }

        /// <summary>
        /// Adds a cookie back to the browser 
        /// </summary>
        /// <param name="cookieName">Name of the cookie to Set</param>
        /// <param name="cookieValue">Value of the cookie to Set</param>
        public void Add(string cookieName, string cookieValue)
        {
            base.Add(new HttpCookie(cookieName, cookieValue));
        }

        /// <summary>
        /// Adds a cookie back to the browser 
        /// </summary>
        /// <param name="cookieName">Name of the cookie to Set</param>
        /// <param name="cookieValue">Value of the cookie to Set</param>
        /// <param name="path">Path for the cookie</param>
        public void Add(string cookieName, string cookieValue, string path)
        {
            HttpCookie c = new HttpCookie(cookieName, cookieValue);
            c.Path = path;
            base.Add(c);
        }

        /// <summary>
        /// Adds a cookie back to the browser 
        /// </summary>
        /// <param name="cookieName">Name of the cookie to Set</param>
        /// <param name="cookieValue">Value of the cookie to Set</param>
        /// <param name="path">Path for the cookie</param>
        /// <param name="domain">Domain for the cookie</param>
        public void Add(string cookieName, string cookieValue, string path, string domain)
        {
            HttpCookie c = new HttpCookie(cookieName, cookieValue);
            c.Path = path;
            c.Domain = domain;
            base.Add(c);
        }

        /// <summary>
        /// Adds a cookie back to the browser 
        /// </summary>
        /// <param name="cookieName">Name of the cookie to Set</param>
        /// <param name="cookieValue">Value of the cookie to Set</param>
        /// <param name="path">Path for the cookie</param>
        /// <param name="domain">Domain for the cookie</param>
        /// <param name="expires">Expiration date for the cookie</param>
        public void Add(string cookieName, string cookieValue, string path, string domain, DateTime expires)
        {
            HttpCookie c = new HttpCookie(cookieName, cookieValue);
            c.Path = path;
            c.Domain = domain;
            c.Expires = expires;
            base.Add(c);
        }

        /// <summary>
        /// Adds a cookie back to the browser 
        /// </summary>
        /// <param name="cookie">Cookie to Set</param>
        public void Add(IHttpCookie cookie)
        {
            base.Add((IHttpHeaderValue)cookie);
        }

        /// <summary>
        /// Removes a cookie from the collection
        /// </summary>
        /// <param name="cookieName">Name of the cookie to remove</param>
        public void Remove(string cookieName)
        {
            lock (this) {
                for (int i = 0; i < m_Values.Count; i++) {
                    IHttpCookie cookie = (IHttpCookie)m_Values[i];
                    // Names are matched without regard to case, and only the first match is
                    // removed.
                    if (cookie.CookieName.ToLower() == cookieName.ToLower()) {
                        m_Values.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clears out the HttpCookie collection
        /// </summary>
        public void Clear()
        {
            m_Values.Clear();
        }

        /// <summary>
        /// Gets the cookie object specified by a cookie name
        /// </summary>
        /// <param name="cookieName">Name of the cookie to retrieve</param>
        /// <returns>Cookie object</returns>
        public IHttpCookie this[string cookieName]
        {
            get
            {
                lock (this) {
                    // This returns the first cookie whose name matches regardless of case, or null
                    // if none matches.
                    for (int i = 0; i < m_Values.Count; i++) {
                        IHttpCookie cookie = (IHttpCookie)m_Values[i];
                        if (cookie.CookieName.ToLower() == cookieName.ToLower()) {
                            return cookie;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Gets all cookie names in the collection
        /// </summary>
        public string[] Keys
        {
            get
            {
                ArrayList names = new ArrayList();
                lock (this) {
                    for (int i = 0; i < m_Values.Count; i++) {
                        IHttpCookie cookie = (IHttpCookie)m_Values[i];
                        names.Add(cookie.CookieName);
                    }
                }
                return names.ToArray(typeof(string)) as string[];
            }
        }

        /// <summary>
        /// Gets all cookies in the collection
        /// </summary>
        public IHttpCookie[] Values
        {
            get { return m_Values.ToArray(typeof(IHttpCookie)) as IHttpCookie[]; }
        }
        #endregion

    }
    #endregion

    #region HttpCookie objects
    /// <summary>
    /// Summary description for HttpCookie.
    /// </summary>
    public class HttpCookie : HttpHeaderPairedValue, IHttpCookie, IHttpHeaderValue
    {
        #region Constructors

        /// <summary>
        /// Constructs a new object
        /// </summary>
        /// <param name="name">Name of the cookie</param>
        /// <param name="value">Value to give the cookie</param>
        public HttpCookie(string name, string value) :
                base(name + "=" + value, value.IndexOf('"') >= 0)
        { }

        /// <summary>
        /// Constructs a new object
        /// </summary>
        public HttpCookie(string headerValue)
            : base(headerValue)
        { }

        #endregion


        #region Public Properties

        /// <summary>
        /// Retrieves the name of the cookie
        /// </summary>
        public string CookieName
        {
            // The cookie name is the key of the first parsed pair, and any attributes follow it.
            // This throws if nothing was parsed.
            get { return GetKey(0); }
        }

        /// <summary>
        /// Retrieves the value of the cookie
        /// </summary>
        public string CookieValue
        {
            get { return Get(0); }
            // Setting the value replaces all values stored under the first key.
            set { Set(GetKey(0), value); }
        }

        /// <summary>
        /// Gets/sets the domain of the cookie
        /// </summary>
        public string Domain
        {
            get { return Get("domain"); }
            set
            {
                if (value == null)
                    Remove("domain");
                else
                    Set("domain", value);
            }
        }

        /// <summary>
        /// Gets/sets the path of the cookie
        /// </summary>
        public string Path
        {
            get { return Get("path"); }
            set
            {
                if (value == null)
                    Remove("path");
                else
                    Set("path", value);
            }
        }

        /// <summary>
        /// Gets/sets the expiration time for the cookie
        /// </summary>
        public System.DateTime Expires
        {
            get
            {
                try {
                    // A missing or unparsable expires value gives DateTime.MaxValue, which is the
                    // same value that removes the attribute when set.
                    return Convert.ToDateTime(Get("expires"));
                }
                catch { }
                return System.DateTime.MaxValue;
            }
            set
            {
                if (value == System.DateTime.MaxValue)
                    Remove("expires");
                else
                    Set("expires", value.ToUniversalTime().ToString("r", System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        #endregion

    }
    #endregion

    public class SecureChannel : ClientChannel, IDataTransport
    {
        private SecureChannelStream m_Stream;

        private static IMonitoring Monitoring;
        /// <summary>
        /// The monitor is read from app-domain data, and any failure is swallowed, so Monitoring
        /// can be null.
        /// </summary>
        static SecureChannel()
        {
            try {
                Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
            }
            catch { }
        }

        protected class SecureChannelStream:Stream
        {
            private const int BufferPad = 4096;
            private SecureChannel m_Channel;
            private byte[] m_ReadBuffer = new byte[BufferPad];
            private int m_ReadPos = 0;
            private byte[] m_SslBuffer = new byte [BufferPad];
            private bool m_SslBusy = false;
            private System.Net.Security.SslStream m_SslStream;
            private System.Security.Cryptography.X509Certificates.X509Certificate m_SslCertificate;
            public SecureChannelStream(SecureChannel channel)
            {
                m_Channel = channel;
            }

            public void StoreData(byte[] buffer,int offset,int count)
            {
                lock (this) {
                    if (m_ReadBuffer.Length<m_ReadPos + count)
					{
						// The new size is the old capacity plus the incoming count, rounded up to
						// the next whole 1024. For example, 4096 + 100 gives (4196/1024 + 1) *
						// 1024 = 5120.
						int newSize =((m_ReadBuffer.Length + count)/1024 + 1)*1024;
                        // Growth is capped, so an oversized backlog throws instead of growing the
                        // buffer further. The check runs before anything is copied, so the bytes
                        // already held stay as they were.
                        if (newSize>32000)
                            throw new System.OverflowException("SSL read buffer overflow");
						byte[] newBuffer=new byte[newSize];
						// Only the unread prefix, up to m_ReadPos, is carried into the new buffer.
						if (m_ReadPos>0)
							System.Buffer.BlockCopy(m_ReadBuffer, 0, newBuffer, 0, m_ReadPos);
						m_ReadBuffer = newBuffer;
					}
                    System.Buffer.BlockCopy(buffer, offset, m_ReadBuffer, m_ReadPos, count);
                    m_ReadPos += count;
                    System.Threading.Monitor.PulseAll(this);
                    // The first stored bytes create the encrypted stream over this object, so the
                    // handshake reads from the buffer that was just filled. The bytes must be
                    // copied in before this point, or the handshake would start with nothing to
                    // read.
                    if (m_SslStream == null) {
                        // Passing true leaves this inner stream open when the SslStream is
                        // disposed.
                        m_SslStream = new System.Net.Security.SslStream(this, true);
                        m_SslCertificate = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromCertFile(@"C:\Certificates\tempcert.cer");
                        // The handshake runs asynchronously, so the receiving thread can keep
                        // storing further client data while this stream's Read waits for it.
                        m_SslStream.BeginAuthenticateAsServer(m_SslCertificate, false, SslProtocols.None, true, new AsyncCallback(OnAuthenticated), this);
                    }
                }
            }

            private void OnAuthenticated(System.IAsyncResult asyncResult)
            {
                try {
                    m_SslStream.EndAuthenticateAsServer(asyncResult);
                }
                catch (Exception ex) {
                    Trace.WriteLine("SecureChannel: Authentication failed\r\n" + ex.ToString());
                    return;
                }
                lock (this) {
                    m_SslStream.BeginRead(m_SslBuffer, 0, 1, new AsyncCallback(OnSslRead), this);
                    m_SslBusy = true;
                }
            }

            /// <summary>
            /// Each completed read starts another one-byte read for as long as data keeps arriving.
            /// A read of zero bytes stops the loop and leaves m_SslBusy false.
            /// </summary>
            private void OnSslRead(System.IAsyncResult asyncResult)
            {
                int bytesRead = m_SslStream.EndRead(asyncResult);
                if (bytesRead > 0)
                    m_Channel.ProcessData(m_SslBuffer, 0, bytesRead);
                lock (this) {
                    m_SslBusy = false;
                    if (bytesRead>0) {
                        m_SslStream.BeginRead(m_SslBuffer, 0, 1, new AsyncCallback(OnSslRead), this);
                        m_SslBusy = true;
                    }
                }
            }


            public override bool CanRead
            {
                get { return true; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override bool CanWrite
            {
                get { return true; }
            }

            public override void Flush()
            {
            }

            public override long Length
            {
                get { throw new NotSupportedException(); }
            }

            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            /// <summary>
            /// Read hands out at most what is buffered, and the rest is shifted down to index 0.
            /// For example, with 10 bytes buffered and a count of 4, it returns 4 bytes, moves 6 to
            /// the front, and sets m_ReadPos to 6. It waits when nothing is buffered.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                lock (this) {
                    while (m_ReadPos == 0)
                        System.Threading.Monitor.Wait(this);
                    int sizeToSend = count;
                    if (sizeToSend > m_ReadPos)
                        sizeToSend = m_ReadPos;
                    if (sizeToSend > 0) {
                        System.Buffer.BlockCopy(m_ReadBuffer, 0, buffer, offset, sizeToSend);
                        if (sizeToSend < m_ReadPos) {
                            System.Buffer.BlockCopy(m_ReadBuffer, sizeToSend, m_ReadBuffer, 0, m_ReadPos - sizeToSend);
                        }
                        m_ReadPos -= sizeToSend;
                    }
                    return sizeToSend;
                }
            }

            public override long Seek(long offset, System.IO.SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Bytes the encrypted stream writes, such as handshake replies, go straight out
            /// through the channel's SendData.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                m_Channel.SendData(buffer, offset, count);
            }
        }
        public SecureChannel(IIpServer server, IClientChannelGroup clientChannelGroup, Socket socket, Socket outSocket, EndPoint serverEndPoint, EndPoint clientEndPoint, ChannelSettings channelSettings, object serverState)
            :base(server,clientChannelGroup,socket,outSocket,serverEndPoint,clientEndPoint,channelSettings,serverState)
        {
            m_Stream = new SecureChannelStream(this);
        }

        /// <summary>
        /// All incoming socket bytes are routed into the encrypted stream's buffer rather than the
        /// base channel.
        /// </summary>
        public override void ProcessIncomingData(byte[] buffer, int offset, int count)
        {
            m_Stream.StoreData(buffer, offset, count);
        }

        public override void Send(byte[] buffer, int offset, int count)
        {
        }

        public override void Disconnect()
        {
            base.Disconnect();
        }

        #region IDataTransport Members

        public void ChannelOpened()
        {
        }

        /// <summary>
        /// SendData always reports the full count as sent. It calls the base Send because this
        /// class's own Send override does nothing.
        /// </summary>
        public int SendData(byte[] data, int offset, int count)
        {
            base.Send(data, offset, count);
            return count;
        }

        /// <summary>
        /// This passes data to the base channel's processing and does not go through the override
        /// that buffers into the stream.
        /// </summary>
        public void ProcessData(byte[] data, int offset, int count)
        {
            base.ProcessIncomingData(data, offset, count);
        }


        #endregion
    }
}

#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member

namespace StringResources
{
    using System;
    using System.Reflection;
    using System.Text;

    internal class EncodedStrings
    {
        internal static readonly byte[] Data;

        static EncodedStrings()
        {
            // A static constructor runs once per type, so this early return only matters if Data
            // is already set.
            if (EncodedStrings.Data != null)
                return;
            string s = "Q1JDbGllbnRDaGFubmVscyQ=";

            byte[] from_base64_transform = Convert.FromBase64String(s);
            s = System.Text.Encoding.UTF8.GetString(from_base64_transform,
                                                    0, from_base64_transform.Length);
            System.IO.Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(s);
            EncodedStrings.Data = CF.J(97L, manifestResourceStream);
        }

        internal static string GetString(int index)
        {
            int length = 0;
            // A first byte below 128 is itself the length, and the text begins at the next byte.
            if (((int)EncodedStrings.Data[index] & 128) == 0)
            {
                length = (int)EncodedStrings.Data[index];
                index++;
            }
            else if (((int)EncodedStrings.Data[index] & 64) == 0)
            {
                // A first byte with the high bit set and the next bit clear starts a two-byte
                // big-endian length. Masking with -129 clears only bit 7, so a first byte of 0x81
                // followed by 0x20 gives a length of 0x120, which is 288.
                length = ((int)EncodedStrings.Data[index] & -129) << 8;
                length |= (int)EncodedStrings.Data[index + 1];
                index += 2;
            }
            else
            {
                // When both top bits are set, the length takes four big-endian bytes. Masking with
                // -193 clears bits 7 and 6 of the first byte before it is shifted into the top
                // byte.
                length = ((int)EncodedStrings.Data[index] & -193) << 24;
                length |= (int)EncodedStrings.Data[index + 1] << 16;
                length |= (int)EncodedStrings.Data[index + 2] << 8;
                length |= (int)EncodedStrings.Data[index + 3];
                index += 4;
            }
            // A zero length returns an empty string without reading any text bytes.
            if (length < 1)
                return string.Empty;
            // The length counts bytes, not characters, because UTF-16 text takes two bytes for
            // each char.
            var txt = Encoding.Unicode.GetString(EncodedStrings.Data, index, length);
            // Interning makes repeated lookups of the same index return one shared string
            // instance.
            return String.Intern(txt);
        }
    }
}
