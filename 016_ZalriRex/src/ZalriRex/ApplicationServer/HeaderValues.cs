using System;

namespace ZalriRex.ApplicationServer
{
    public class StringValue : IComparable, IHttpHeaderValue
    {
        /// <summary>
        /// Constructor for the object
        /// </summary>
        /// <param name="value">Value to hold</param>
        public StringValue(string value)
        {
            m_Value = value;
        }

        /// <summary>
        /// Constructor for the object
        /// </summary>
        /// <param name="value">Value to hold</param>
        /// <param name="caseSensitive">Whether comparisons are case sensitive</param>
        public StringValue(string value, bool caseSensitive)
        {
            m_Value = value;
            m_CaseSensitive = caseSensitive;
        }

        /// <summary>
        /// Constructor for the object
        /// </summary>
        /// <param name="value">Value to hold</param>
        /// <param name="caseSensitive">Whether comparisons are case sensitive</param>
        /// <param name="quoted">Whether starting/ending quotes should be stripped out of the value</param>
        public StringValue(string value, bool caseSensitive, char quoted)
        {
            m_Value = value;
            m_CaseSensitive = caseSensitive;
            m_Quoted = quoted;
        }

        private string m_Value;
        private string m_QuotedValue;
        private bool m_CaseSensitive;
        private char m_Quoted = '\0';

        /// <summary>
        /// Case Sensitivity of comparisons
        /// </summary>
        public bool CaseSensitive
        {
            get { return m_CaseSensitive; }
            set { m_CaseSensitive = value; }
        }

        /// <summary>
        /// Whether the value should remove a starting/ending quote char from the value
        /// </summary>
        public char Quoted
        {
            get { return m_Quoted; }
            set { m_Quoted = value; }
        }

        /// <summary>
        /// Value to hold for an <see cref="IHttpHeaderValue">HTTP header value</see>
        /// </summary>
        public string Value
        {
            get { return ToString(); }
            set {
                // The cached quoted form is cleared so that ToString rebuilds it from the new
                // value.
                m_QuotedValue = null;
                // The new value is trimmed of the quote char so that ToString adds it back exactly
                // once. With Quoted equal to '\0', only '\0' characters are trimmed.
                m_Value = value.Trim(m_Quoted);
            }
        }

        /// <summary>
        /// Returns the value, surrounded with quotes if needed
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The quoted form is cached on first use. Changing Quoted later does not clear the
            // cache, so earlier output is kept.
            if (m_QuotedValue == null) {
                if (m_Quoted != '\0') {
                    string s = new string(Quoted, 1);
                    // For example, with Quoted equal to '"' and a value of abc, this gives "abc".
                    m_QuotedValue = s + m_Value + s;
                }
                else {
                    m_QuotedValue = m_Value;
                }
            }
            return m_QuotedValue;
        }

        /// <summary>
        /// Compares two values, depending on the CaseSensitive bit set
        /// </summary>
        /// <param name="obj">Object to compare to this one</param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            // This compares the raw unquoted value with the other StringValue's raw value, or with
            // the string form of any other object. Case is ignored unless
            // CaseSensitive is set.
            StringValue other = obj as StringValue;
            return String.Compare(m_Value, other != null ? other.m_Value : obj.ToString(), !m_CaseSensitive);
        }
    }
	/// <summary>
	/// Summary description for HttpHeaderValue.
	/// </summary>
	public class HttpHeaderValue : IHttpHeaderValue
	{
		#region Object interface

        private StringValue m_HeaderValue;

		/// <summary>
		/// Constructor for the object
		/// </summary>
		/// <param name="headerValue">Default value for a header value</param>
		public HttpHeaderValue(string headerValue)
		{
			m_HeaderValue = new StringValue(headerValue);
		}

		/// <summary>
		/// Constructor for the object
		/// </summary>
		/// <param name="headerValue">Default value for a header value</param>
        public HttpHeaderValue(StringValue headerValue)
        {
            m_HeaderValue = headerValue;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Header Value for an <see cref="IHttpHeaderValue">HTTP Header value</see>
        /// </summary>
        public string Value
        {
            get { return m_HeaderValue.ToString(); }
            // Setting the value replaces the held StringValue with a plain one, dropping any quote
            // and case settings.
            set { m_HeaderValue = new StringValue(value); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns a string representation of the header value
        /// </summary>
        /// <returns>String representation</returns>
        public override string  ToString()
		{
			return m_HeaderValue.ToString();
        }

        #endregion
    }
}
