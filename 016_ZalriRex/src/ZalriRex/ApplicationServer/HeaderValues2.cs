using System;
using System.Collections.Specialized;
using System.Collections;
using System.Text;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Summary description for HttpHeaderPairedValue.
    /// </summary>
    public class HttpHeaderPairedValue : IHttpHeaderValue
    {

        /// <summary>
        /// Constructor for the object
        /// </summary>
        /// <param name="headerValue">Constructs the object by parsing a header string</param>
        public HttpHeaderPairedValue(string headerValue)
        {
            Value = headerValue;
        }

        /// <summary>
        /// Constructor which allows specification of the separator character
        /// </summary>
        /// <param name="headerValue">Constructs the object by parsing a header string</param>
        /// <param name="separator">Char to use for separating pairs</param>
        public HttpHeaderPairedValue(string headerValue, char separator)
        {
            m_Separator = separator;
            Value = headerValue;
        }

        /// <summary>
        /// Constructor which allows specification of the separator and quoted value character
        /// </summary>
        /// <param name="headerValue">Constructs the object by parsing a header string</param>
        /// <param name="separator">Char to use for separating pairs</param>
        /// <param name="quotedStrings">Whether or not quoted strings inside the raw value are recognized</param>
        public HttpHeaderPairedValue(string headerValue, char separator, bool quotedStrings)
        {
            m_Separator = separator;
            m_IsQuoted = quotedStrings;
            Value = headerValue;
        }

        /// <summary>
        /// Constructor which allows specification of quoted value character
        /// </summary>
        /// <param name="headerValue">Constructs the object by parsing a header string</param>
        /// <param name="quotedStrings">Whether or not quoted strings inside the raw value are recognized</param>
        public HttpHeaderPairedValue(string headerValue, bool quotedStrings)
        {
            m_IsQuoted = quotedStrings;
            Value = headerValue;
        }

        /// <summary>
        /// Add a new value to the list
        /// </summary>
        /// <param name="name">Key name of the part</param>
        /// <param name="value">Value to add to the part collection</param>
        public void Add(string name, string value)
        {
            lock (this) {
                m_Parts.Add(name, value);
            }
        }

        /// <summary>
        /// Gets the value of a key in the base <see cref="System.Collections.Specialized.NameValueCollection"/>.
        /// </summary>
        /// <param name="name">Key of the value to get</param>
        /// <returns></returns>
        public string Get(string name)
        {
            lock (this) {
                return m_Parts.Get(name);
            }
        }

        /// <summary>
        /// Gets a specific part out of the collection by name
        /// </summary>
        public string this[string partName]
        {
            get
            {
                lock (this) {
                    return m_Parts[partName];
                }
            }
        }

        /// <summary>
        /// Get all values in the base <see cref="System.Collections.Specialized.NameValueCollection"/>.
        /// </summary>
        /// <param name="partName">Key for getting values</param>
        /// <returns>List of values</returns>
        public string[] GetValues(string partName)
        {
            lock (this) {
                return m_Parts.GetValues(partName);
            }
        }

        /// <summary>
        /// Sets the value of an entry in the base <see cref="System.Collections.Specialized.NameValueCollection"/>.
        /// </summary>
        /// <param name="name">Key of entry to set</param>
        /// <param name="value">Value to set into the collection</param>
        public void Set(string name, string value)
        {
            lock (this) {
                m_Parts.Set(name, value);
            }
        }

        /// <summary>
        /// Removes a key from the <see cref="System.Collections.Specialized.NameValueCollection"/>.
        /// </summary>
        /// <param name="name">The key to remove.</param>
        public void Remove(string name)
        {
            lock (this) {
                m_Parts.Remove(name);
            }
        }

        /// <summary>
        /// Gets the value of an entry in the <see cref="System.Collections.Specialized.NameValueCollection"/>.
        /// </summary>
        /// <param name="index">The zero-based index of the entry to locate.</param>
        /// <returns>The value of an entry in the <see cref="System.Collections.Specialized.NameValueCollection"/>.</returns>
        public string Get(int index)
        {
            lock (this) {
                return m_Parts.Get(index);
            }
        }

        /// <summary>
        /// Gets the values of an entry in the <see cref="System.Collections.Specialized.NameValueCollection"/>.
        /// </summary>
        /// <param name="index">The zero-based index of the entry to locate.</param>
        /// <returns></returns>
        public string[] GetValues(int index)
        {
            lock (this) {
                return m_Parts.GetValues(index);
            }
        }

        /// <summary>
        /// Gets the key of an entry in the <see cref="System.Collections.Specialized.NameValueCollection"/>.
        /// </summary>
        /// <param name="index">The zero-based index of the entry to locate.</param>
        /// <returns>The key of an entry in the <see cref="System.Collections.Specialized.NameValueCollection"/>.</returns>
        public string GetKey(int index)
        {
            lock (this) {
                return m_Parts.GetKey(index);
            }
        }

        /// <summary>
        /// Gets a string array containing all the keys in the <see cref="System.Collections.Specialized.NameValueCollection"/>.
        /// </summary>
        /// <returns>String array reference</returns>
        public string[] AllKeys
        {
            get
            {
                lock (this) {
                    return m_Parts.AllKeys;
                }
            }
        }

        /// <summary>
        /// Gets the number of header value parts
        /// </summary>
        public int Count
        {
            get
            {
                lock (this) {
                    return m_Parts.Count;
                }
            }
        }

        /// <summary>
        /// Gets or sets whether new header values are quoted
        /// </summary>
        public bool IsQuoted
        {
            get
            {
                lock (this) {
                    return m_IsQuoted;
                }
            }
            set
            {
                lock (this) {
                    m_IsQuoted = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the separator for header value parts
        /// </summary>
        public char Separator
        {
            get { return m_Separator; }
            set { m_Separator = value; }
        }
        #region IHttpHeaderValue Members

        /// <summary>
        /// Gets or sets the value of the full header
        /// </summary>
        public virtual string Value
        {
            // This getter reads m_Parts without taking the lock, unlike the other members.
            get
            {
                StringBuilder sb = new StringBuilder(100);
                for (int i = 0; i < m_Parts.Count; i++) {
                    if (i > 0) sb.Append(m_Separator);
                    string key = m_Parts.GetKey(i);
                    // An empty key or a key starting with '#' writes the value alone, without
                    // "key=".
                    if (key.Length > 0 && key[0] != '#') sb.Append(key).Append('=');
                    // In quoted mode each value is wrapped in quotes and any inner quote is
                    // doubled. For example, a"b becomes "a""b".
                    if (m_IsQuoted) {
                        string p = m_Parts.Get(i);
                        sb.Append('"');
                        for (int j = 0; j < p.Length; j++) {
                            if (p[j] == '"') sb.Append('"');
                            sb.Append(p[j]);
                        }
                        sb.Append('"');
                    }
                    else {
                        sb.Append(m_Parts.Get(i));
                    }
                }
                return sb.ToString();
            }
            set
            {
                lock (this) {
                    // Parsing replaces all existing parts, and a null value throws before anything
                    // is added.
                    m_Parts.Clear();
                    int maxLength = value.Length;
                    bool isQuoteString = false;
                    char quotedChar = (char)0;
                    int keyNameStart = 0;
                    string keyName = String.Empty;
                    StringBuilder sb = null;
                    for (int i = 0; i < maxLength; i++) {
                        if (sb != null) {
                            if (isQuoteString) {
                                if (value[i] == '"') {
                                    // A doubled quote inside a quoted string stands for one
                                    // literal quote. A single quote ends the quoted string and is
                                    // not kept.
                                    if (i < maxLength - 1 && value[i + 1] == '"') {
                                        sb.Append((char)value[i]);
                                        i++;
                                    }
                                    else
                                        isQuoteString = false;
                                }
                                else {
                                    sb.Append((char)value[i]);
                                }
                            }
                            else if (quotedChar != 0) {
                                sb.Append((char)value[i]);
                                if (value[i] == quotedChar)
                                    quotedChar = (char)0;
                            }
                            else {
                                if (m_IsQuoted && value[i] == '"') {
                                    isQuoteString = true;
                                }
                                else if (m_IsQuoted && value[i] == '<') {
                                    sb.Append(value[i]);
                                    quotedChar = '>';
                                }
                                else if (value[i] == m_Separator) {
                                    m_Parts.Add(keyName, sb.ToString());
                                    sb = null;
                                    keyNameStart = i + 1;
                                }
                                else if (value[i] != 32 && value[i] != '\t')  // Skip spaces and tabs
                                {
                                    sb.Append((char)value[i]);
                                }
                            }
                        }
                        else {
                            // Text before the first '=' becomes the key, trimmed and lowercased,
                            // and everything up to the separator becomes the value. Text with no
                            // '=' is ignored entirely.
                            if (value[i] == '=') {
                                // keyNameStart only advances after a separator, so a key is taken
                                // from just past the last separator.
                                keyName = value.Substring(keyNameStart, i - keyNameStart).Trim().ToLower();
                                sb = new StringBuilder(100);
                            }
                        }
                    }
                    // The final part is added only if an '=' was seen after the last separator.
                    if (sb != null) {
                        m_Parts.Add(keyName, sb.ToString());
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Gets a string representaion of the object
        /// </summary>
        /// <returns>String rep for the object</returns>
        public override string ToString()
        {
            return Value;
        }

        #region Variables
        /// Holder of the parts of the header
        /// index of collection is the key into the value
        private NameValueCollection m_Parts = new NameValueCollection();
        private char m_Separator = ';';
        private bool m_IsQuoted = true;
        #endregion
    }

    /// <summary>
    /// Summary description for HttpHeaderListValue.
    /// </summary>
    public class HttpHeaderListValue : IHttpHeaderValue
    {
        /// <summary>
        /// Constructor for the object
        /// </summary>
        /// <param name="headerValue">Constructs the object by parsing a header string</param>
        public HttpHeaderListValue(string headerValue)
        {
            Value = headerValue;
        }

        /// <summary>
        /// Constructor which allows specification of the separator character
        /// </summary>
        /// <param name="headerValue">Constructs the object by parsing a header string</param>
        /// <param name="separator">Char to use for separating pairs</param>
        public HttpHeaderListValue(string headerValue, char separator)
        {
            m_Separator = separator;
            Value = headerValue;
        }

        /// <summary>
        /// Constructor which allows specification of the separator and quoted value character
        /// </summary>
        /// <param name="headerValue">Constructs the object by parsing a header string</param>
        /// <param name="separator">Char to use for separating pairs</param>
        /// <param name="quotedStrings">Whether or not quoted strings inside the raw value are recognized</param>
        public HttpHeaderListValue(string headerValue, char separator, bool quotedStrings)
        {
            m_Separator = separator;
            m_IsQuoted = quotedStrings;
            Value = headerValue;
        }

        /// <summary>
        /// Add a new value to the list
        /// </summary>
        /// <param name="value">Value to add to the part collection</param>
        public void Add(string value)
        {
            lock (this) {
                m_Parts.Add(value);
            }
        }

        /// <summary>
        /// Gets the value of an entry in the <see cref="ArrayList"/>.
        /// </summary>
        /// <param name="index">The zero-based index of the entry to locate.</param>
        /// <returns>The value of an entry in the <see cref="ArrayList"/>.</returns>
        public string Get(int index)
        {
            lock (this) {
                return m_Parts[index] as string;
            }
        }

        /// <summary>
        /// Gets a specific part out of the collection by index
        /// </summary>
        public string this[int index]
        {
            get
            {
                lock (this) {
                    return m_Parts[index] as string;
                }
            }
        }

        /// <summary>
        /// Returns the full list of items per the IHttpHeader interface
        /// </summary>
        /// <param name="partName">Should be ignored for this type</param>
        /// <returns>List of values</returns>
        public string[] GetValues(string partName)
        {
            // partName is ignored here and the whole list is returned as a copy.
            lock (this) {
                return m_Parts.ToArray(typeof(string)) as string[];
            }
        }

        /// <summary>
        /// Sets the value of an entry in the <see cref="ArrayList"/>.
        /// </summary>
        /// <param name="index">The zero-based index of the entry to locate.</param>
        /// <param name="value">Value to set into the collection</param>
        public void Set(int index, string value)
        {
            lock (this) {
                m_Parts[index] = value;
            }
        }

        /// <summary>
        /// Removes a value from the <see cref="ArrayList"/>.
        /// </summary>
        /// <param name="value">Value to remove from the collection</param>
        public void Remove(string value)
        {
            lock (this) {
                // Remove takes out only the first item equal to the given value.
                m_Parts.Remove(value);
            }
        }

        /// <summary>
        /// Gets the number of header value parts
        /// </summary>
        public int Count
        {
            get
            {
                lock (this) {
                    return m_Parts.Count;
                }
            }
        }

        /// <summary>
        /// Gets or sets whether new header values are quoted
        /// </summary>
        public bool IsQuoted
        {
            get
            {
                lock (this) {
                    return m_IsQuoted;
                }
            }
            set
            {
                lock (this) {
                    m_IsQuoted = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets the separator for header value parts
        /// </summary>
        public char Separator
        {
            get { return m_Separator; }
            set { m_Separator = value; }
        }
        #region IHttpHeaderValue Members

        /// <summary>
        /// Gets or sets the value of the full header
        /// </summary>
        public virtual string Value
        {
            get
            {
                lock (this) {
                    StringBuilder sb = new StringBuilder(100);
                    for (int i = 0; i < m_Parts.Count; i++) {
                        if (i > 0) sb.Append(m_Separator);
                        // In quoted mode every item is wrapped in quotes and inner quotes are
                        // doubled.
                        if (m_IsQuoted) {
                            string p = m_Parts[i].ToString();
                            sb.Append('"');
                            for (int j = 0; j < p.Length; j++) {
                                if (p[j] == '"') sb.Append('"');
                                sb.Append(p[j]);
                            }
                            sb.Append('"');
                        }
                        else {
                            sb.Append(m_Parts[i].ToString());
                        }
                    }
                    return sb.ToString();
                }
            }
            set
            {
                lock (this) {
                    // Parsing replaces all existing items, and a null value throws.
                    m_Parts.Clear();
                    int maxLength = value.Length;
                    bool isQuoteString = false;
                    char quotedChar = (char)0;
                    // The builder starts non-null, so every character belongs to an item, unlike
                    // the paired parser. An empty input still yields one empty item.
                    StringBuilder sb = new StringBuilder(100);
                    for (int i = 0; i < maxLength; i++) {
                        if (sb != null) {
                            if (isQuoteString) {
                                if (value[i] == '"') {
                                    // A doubled quote inside a quoted string gives one literal
                                    // quote, and a single quote closes the string.
                                    if (i < maxLength - 1 && value[i + 1] == '"') {
                                        sb.Append((char)value[i]);
                                        i++;
                                    }
                                    else
                                        isQuoteString = false;
                                    }
                                else {
                                    sb.Append((char)value[i]);
                                }
                            }
                            else if (quotedChar != 0) {
                                sb.Append((char)value[i]);
                                if (value[i] == quotedChar)
                                    quotedChar = (char)0;
                            }
                            else {
                                if (m_IsQuoted && value[i] == '"') {
                                    isQuoteString = true;
                                }
                                else if (m_IsQuoted && value[i] == '<') {
                                    sb.Append(value[i]);
                                    quotedChar = '>';
                                }
                                else if (value[i] == m_Separator) {
                                    m_Parts.Add(sb.ToString());
                                    sb = new StringBuilder(100);
                                }
                                else if (value[i] != 32 && value[i] != '\t')  // Skip spaces and tabs
                                {
                                    sb.Append((char)value[i]);
                                }
                            }
                        }
                    }
                    if (sb != null) {
                        m_Parts.Add(sb.ToString());
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Gets a string representaion of the object
        /// </summary>
        /// <returns>String rep for the object</returns>
        public override string ToString()
        {
            return Value;
        }

        #region Variables
        /// Holder of the parts of the header
        /// index of collection is the key into the value
        private ArrayList m_Parts = new ArrayList();
        private char m_Separator = ';';
        private bool m_IsQuoted = true;
        #endregion
    }
}
