/*
 * Parses a SIP address value into a display name, a SipURI and the raw text after the URI, and
 * formats it back. The parsing constructor looks for a '<' … '>' pair outside double quotes.
 * Without one, the text before the first ';' is the URI, and "*" sets the star flag instead.
 * Params returns null here, so ToString prints no parameters unless a subclass overrides it.
 * ToString never reads m_strParams.
 */
using System;
namespace ZalriRex.ApplicationServer
{

    public class IdentityHeader
    {

        protected string m_DisplayName;
        protected SipURI m_Uri;
        /// <summary>
        /// After '&gt;' this keeps the separator: "&lt;sip:a&gt;;tag=1" stores ";tag=1". In the
        /// form without brackets the ';' is dropped: "sip:a;tag=1" stores "tag=1".
        /// </summary>
        protected string m_strParams;


        /// <summary>
        /// Star character
        /// </summary>
        protected bool m_isStar = false;

        /// <summary>
        /// Set once any '"' opens a quoted run. The display name is then kept untrimmed with its
        /// quotes, and ToString prints it as stored.
        /// </summary>
        protected bool m_isQuoted = false;

        public IdentityHeader()
        {
            m_DisplayName = String.Empty;
            m_Uri = new SipURI();
            m_strParams = String.Empty;
        }

        public IdentityHeader(string rawstring)
        {
            try
            {
                // Each unquoted '<' overwrites lpos, so lpos ends at the last such '<' before the
                // first closing '>'. For example, "a<b<sip:x>" puts it at the second '<'.
                int lpos = -1;
                int rpos = -1;

                bool bquoted = false;
                
                for (int i = 0; i < rawstring.Length; i++)
                {
                    if (rawstring[i] == '\"')
                    {
                        bquoted = !bquoted;
                        if (bquoted)
                            m_isQuoted = true;
                    }
                    else if (rawstring[i] == '<')
                    {
                        if (!bquoted)
                        {
                            lpos = i;
                        }
                    }
                    else if (rawstring[i] == '>')
                    {
                        // A '>' counts only after a '<' has been seen. The first one stops the
                        // scan, so any later brackets stay in the parameter text.
                        if (!bquoted && lpos > -1)
                        {
                            rpos = i;
                            break;
                        }
                    }
                }
                
                if (lpos > -1 && rpos > -1)
                {
                    // A quoted display name is kept exactly: "\"Bob\" <sip:b@h>" stores "\"Bob\" "
                    // with its quotes and the trailing space. An unquoted name is trimmed.
                    if (m_isQuoted)
                        m_DisplayName = rawstring.Substring(0, lpos);
                    else
                        m_DisplayName = rawstring.Substring(0, lpos).Trim();
                        
                    m_Uri = new SipURI(rawstring.Substring(lpos + 1, rpos - (lpos + 1)));
                    m_strParams = rawstring.Substring(rpos + 1);
                }
                else
                {
                    m_DisplayName = String.Empty;
                    // The check needs lpos > 0, so a ';' at index 0 counts as no ';'. For example,
                    // ";x" is passed whole to SipURI.
                    lpos = rawstring.IndexOf(';');

                    if (lpos > 0)
                    {
                        string _uri = rawstring.Substring(0, lpos);

                        // The star form never sets m_Uri in this constructor, so Uri returns null
                        // for "*".
                        if (_uri.Equals("*", StringComparison.OrdinalIgnoreCase))
                            m_isStar = true;
                        else
                            m_Uri = new SipURI(_uri);
                        
                        m_strParams = rawstring.Substring(lpos + 1);
                    }
                    else
                    {
                        if (rawstring.Equals("*", StringComparison.OrdinalIgnoreCase))
                            m_isStar = true;
                        else
                            m_Uri = new SipURI(rawstring);

                        m_strParams = String.Empty;
                    }
                }
            }
            catch (Exception _e)
            {
                // On failure every field but the URI returns to the value the default constructor
                // sets. The URI stays null, which callers read as a target that is not a URI.
                SipHeaders.Monitoring.Log(_e);
                m_DisplayName = String.Empty;
                m_strParams = String.Empty;
                m_isStar = false;
                m_isQuoted = false;
            }
        }
        /// <summary>
        /// Gets the display name.
        /// </summary>
        public string DisplayName
        {
            get { return m_DisplayName; }
        }
        /// <summary>
        /// Gets the URI.
        /// </summary>
        public SipURI Uri
        {
            get { return m_Uri; }
        }

        public bool IsStar
        {
            get { return m_isStar; }
        }

        /// <summary>
        /// A star prints "*". Otherwise the form depends on the display name. An empty name prints
        /// "&lt;uri&gt;". A quoted name is printed as stored right before '&lt;', and its stored
        /// trailing space gives the gap. An unquoted name is wrapped, so Bob with sip:b@h gives
        /// "\"Bob\" &lt;sip:b@h&gt;". A null URI concatenates as empty, giving "&lt;&gt;".
        /// </summary>
        public override string ToString()
        {
            if (!m_isStar)
            {
                if (m_DisplayName.Length == 0)
                {
                    if (Params == null)
                    {
                        return "<" + m_Uri + ">";
                    }
                    else
                    {
                        return "<" + m_Uri + ">;" + Params;
                    }
                }
                else
                {
                    if (m_isQuoted)
                    {
                        if (Params == null)
                        {
                            return m_DisplayName + '<' + m_Uri + '>';
                        }
                        else
                        {
                            return m_DisplayName + '<' + m_Uri + ">;" + Params;
                        }
                    }
                    else
                    {
                        if (Params == null)
                        {
                            return '"' + m_DisplayName + "\" <" + m_Uri + '>';
                        }
                        else
                        {
                            return '"' + m_DisplayName + "\" <" + m_Uri + ">;" + Params;
                        }
                    }
                }
            }
            else
            {
                if (Params == null)
                {
                    return "*";
                }
                else
                {
                    return "*;" + Params;
                }
            }
        }

        /// <summary>
        /// Subclasses override this to supply parameter text. Any non-null value is appended after
        /// a ';'.
        /// </summary>
        protected virtual string Params
        {
            get { return null; }
        }
    }

}
