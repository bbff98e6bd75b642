/*
 * Parses and formats a SIP Via header value such as "SIP/2.0/UDP h:5060;branch=b1". The
 * constructor takes the transport after the second '/', the sent-by text up to the first ';', and
 * the rest as parameters parsed by the nested ViaHeaderParametersCollection. The Host, Port and
 * SentBy setters keep m_sentBy, m_Host and m_Port in step. ToString prints the stored sent-by
 * rather than rebuilding it. The nested collection adds typed accessors for maddr, ttl, received,
 * rport and branch, and caches the branch value.
 */
using System;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Represents the Via header
    /// </summary>
    public class ViaHeader
    {
        #region Properties
        private Protocol m_Protocol;
        private string m_Host;
        /// <summary>
        /// Zero means no port was given. The Host setter leaves ":port" out of the sent-by only
        /// while this is 0 or less.
        /// </summary>
        private int m_Port = 0; // default
        private string m_sentBy;
        private ViaHeaderParametersCollection m_Params;
        private string m_strParams;
        #endregion


        #region Constructor/Destructor
        public ViaHeader()
        {
            m_Protocol = Protocol.UDP;
            m_sentBy = String.Empty;
            m_Host = String.Empty;
            m_Port = 0;
            m_Params = new ViaHeaderParametersCollection();
            m_strParams = String.Empty;
        }

        public ViaHeader(string rawstring)
        {
            try
            {
                // Splits into at most three pieces on '/', so everything after the second '/'
                // stays together. For example, "SIP/2.0/UDP h:5060;x=1" leaves "UDP h:5060;x=1".
                // With fewer than two slashes, _tmparray[2] throws and the catch takes over.
                string[] _tmparray = rawstring.Split(new char[] { '/' }, 3);

                // get protocol
                string _tmpstr = _tmparray[2].Trim();
                // Splits at the first space. The transport token must name a Protocol member,
                // ignoring case, or Enum.Parse throws.
                _tmparray = _tmpstr.Split(new char[] { ' ' }, 2);

                m_Protocol = (Protocol)Enum.Parse(typeof(Protocol), _tmparray[0].Trim(), true);

                // get host and params
                // get the actual values
                _tmpstr = _tmparray[1];

                // The test needs _semicolon > 0, so a ';' at index 0 goes to the else branch,
                // where the whole text is treated as host and port.
                int _semicolon = _tmpstr.IndexOf(';');

                if (_semicolon > 0)
                {
                    _tmparray[0] = _tmpstr.Substring(0, _semicolon);

                    // The port is the text after the first ':' and is parsed with int.Parse; text
                    // after a second ':' is ignored, and a non-numeric port throws. The sent-by is
                    // rebuilt from the parts, so "h : 5060" becomes host "h", port 5060 and
                    // sent-by "h:5060".
                    string[] _hostport = _tmparray[0].Split(new char[] { ':' });
                    if (_hostport.Length > 1)
                    {
                        m_Host = _tmparray[0].Split(new char[] { ':' })[0].Trim();
                        m_Port = int.Parse(_tmparray[0].Split(new char[] { ':' })[1]);
                        m_sentBy = m_Host + ":" + m_Port;
                    }
                    else
                    {
                        m_Host = _tmparray[0].Split(new char[] { ':' })[0].Trim();
                        m_sentBy = m_Host;
                    }

                    // The parameter text excludes the leading ';'.
                    m_strParams = _tmpstr.Substring(_semicolon + 1);
                }
                else
                {
                    // Without a ';', the sent-by is the host with an optional ':' and port.
                    string[] _hostport = _tmpstr.Split(new char[] { ':' });
                    m_Host = _hostport[0].Trim();
                    if (_hostport.Length > 1)
                    {
                        m_Port = int.Parse(_hostport[1]);
                        m_sentBy = m_Host + ":" + m_Port;
                    }
                    else
                    {
                        m_sentBy = m_Host;
                    }
                    m_strParams = String.Empty;
                }

                // The parameters are parsed last. If any earlier step throws, m_Params is still
                // null and the catch supplies an empty collection.
                m_Params = new ViaHeaderParametersCollection(m_strParams);
            }
            catch (Exception _e)
            {
                // Fields parsed before the failure keep their values. Null strings become empty,
                // so ToString can still run. m_Protocol keeps the enum's default when parsing
                // failed before it.
                SipHeaders.Monitoring.Log(_e);
                if (m_Host == null) m_Host = String.Empty;
                if (m_sentBy == null) m_sentBy = String.Empty;
                if (m_strParams == null) m_strParams = String.Empty;
                if (m_Params == null) m_Params = new ViaHeaderParametersCollection();
            }
        }
        #endregion


        #region Methods
        public Protocol Protocol
        {
            get { return m_Protocol; }
            set { m_Protocol = value; }
        }

        public string Host
        {
            get { return m_Host; }
            set
            {
                // For example, Host "h" with port 5060 gives the sent-by "h:5060", and with port 0
                // it gives "h".
                m_Host = value;
                if (m_Port > 0)
                {
                    m_sentBy = m_Host + ":" + m_Port;
                }
                else
                {
                    m_sentBy = m_Host;
                }
            }
        }

        public int Port
        {
            get { return m_Port; }
            set
            {
                // Unlike the Host setter, this always appends the port, so setting 0 after Host
                // "h" gives "h:0".
                m_Port = value;
                m_sentBy = m_Host + ":" + m_Port;
            }
        }

        public string SentBy
        {
            get { return m_sentBy; }
            set
            {
                // Stores the text as given and derives host and port from it. Text without ':'
                // leaves m_Port unchanged, so SentBy "h" after port 5060 prints "h" while Port
                // still returns 5060. A null value throws at Split, after m_sentBy has already
                // been set to null.
                m_sentBy = value;
                string[] strTmp = value.Split(new char[] { ':' });
                if (strTmp.Length > 1)
                {
                    m_Host = strTmp[0].Trim();
                    m_Port = int.Parse(strTmp[1]);
                }
                else
                {
                    m_Host = value.Trim();
                }
            }
        }

        public ViaHeaderParametersCollection Parameters
        {
            get { return m_Params; }
        }

        public override string ToString()
        {
            string strSentBy;
            strSentBy = m_sentBy;
            // Both constructors leave m_Params non-null, which this line relies on. The transport
            // prints as its enum name, and the parameters print in the collection's key order.
            if (m_Params.Parameters.Count > 0)
            {
                return "SIP/2.0/" + m_Protocol + " " + strSentBy + ";" + m_Params;
            }
            else
            {
                return "SIP/2.0/" + m_Protocol + " " + strSentBy;
            }
        }
        #endregion

        #region Params
        /// <summary>
        /// Reads and writes these parameters directly in the inherited sorted list, by their
        /// lowercase names.
        /// </summary>
        public class ViaHeaderParametersCollection : HeaderParametersCollection
        {
            private string m_branch = null;
            /// <summary>
            /// Marks m_branch as filled, even when no branch exists. Only the Branch setter
            /// refreshes the cache; writes through Add or the Parameters list do not.
            /// </summary>
            private bool m_branchValid = false;

            public ViaHeaderParametersCollection()
                : base()
            {
            }

            public ViaHeaderParametersCollection(string rawstring)
                : base(rawstring)
            {
            }

            public string Maddr
            {
                get
                {
                    HeaderParameter param;
                    // TryGetValue leaves param null when the name is absent. A present parameter
                    // without a value also returns null here, so the two cases look the same.
                    m_Params.TryGetValue(MaddrHeaderParameter.ParamName, out param);
                    if (param != null)
                        return param.Value;
                    else
                        return null;
                }
                set
                {
                    // Updates the existing object in place or inserts a new one under the
                    // lowercase name. This writes m_Params without the lock and without the
                    // duplicate log that Add uses.
                    if (m_Params.ContainsKey(MaddrHeaderParameter.ParamName))
                        m_Params[MaddrHeaderParameter.ParamName].Value = value;
                    else
                        m_Params[MaddrHeaderParameter.ParamName] = new MaddrHeaderParameter(value);
                }
            }

            public string Ttl
            {
                get
                {
                    HeaderParameter param;
                    m_Params.TryGetValue(TtlHeaderParameter.ParamName, out param);
                    if (param != null)
                        return param.Value;
                    else
                        return null;
                }
                set
                {
                    if (m_Params.ContainsKey(TtlHeaderParameter.ParamName))
                        m_Params[TtlHeaderParameter.ParamName].Value = value;
                    else
                        m_Params[TtlHeaderParameter.ParamName] = new TtlHeaderParameter(value);
                }
            }

            public string Received
            {
                get
                {
                    HeaderParameter param;
                    m_Params.TryGetValue(ReceivedHeaderParameter.ParamName, out param);
                    if (param != null)
                        return param.Value;
                    else
                        return null;
                }
                set
                {
                    if (m_Params.ContainsKey(ReceivedHeaderParameter.ParamName))
                        m_Params[ReceivedHeaderParameter.ParamName].Value = value;
                    else
                        m_Params[ReceivedHeaderParameter.ParamName] = new ReceivedHeaderParameter(value);
                }
            }

            public string Rport
            {
                get
                {
                    HeaderParameter param;
                    m_Params.TryGetValue(RportHeaderParameter.ParamName, out param);
                    // Three results: null when rport is absent, empty when it appears without '=',
                    // and otherwise its value.
                    if (param != null)
                        if (param.Value != null)
                            return param.Value;
                        else
                            return string.Empty;
                    else
                        return null;
                }
                set
                {
                    if (m_Params.ContainsKey(RportHeaderParameter.ParamName))
                        m_Params[RportHeaderParameter.ParamName].Value = value;
                    else
                        m_Params[RportHeaderParameter.ParamName] = new RportHeaderParameter(value);
                }
            }

            public string Branch
            {
                get
                {
                    // Locks on the collection instance itself, while Add and ToString lock on
                    // m_Params, so the two locks do not exclude each other.
                    lock (this)
                    {
                        if (m_branchValid)
                            return m_branch;

                        HeaderParameter param;
                        m_Params.TryGetValue(BranchHeaderParameter.ParamName, out param);
                        // Set before the null check, so once a branch has been found missing,
                        // later reads return null without searching again.
                        m_branchValid = true;
                        if (param != null)
                        {
                            m_branch = param.Value;
                            return m_branch;
                        }
                        else
                            return null;
                    }
                }
                set
                {
                    lock (this)
                    {
                        if (m_Params.ContainsKey(BranchHeaderParameter.ParamName))
                            m_Params[BranchHeaderParameter.ParamName].Value = value;
                        else
                            m_Params[BranchHeaderParameter.ParamName] = new BranchHeaderParameter(value);
                        m_branch = value;
                        m_branchValid = true;
                    }
                }
            }

            public string Host
            {
                get
                {
                    // Returns the text after the first '-' in the branch, or the whole branch when
                    // it has no '-'. For example, "z9hG4bK-abc-h1" gives "abc-h1".
                    string branch = Branch;
                    if (branch == null)
                        return null;

                    string[] split = branch.Split(new char[] { '-' }, 2);
                    return split[split.Length - 1];
                }
                set
                {
                    // Appends "-" and the value to the current branch, so Branch must be set
                    // first; without it the call only logs. Each call appends again: branch "b1"
                    // then Host "h" gives "b1-h", and the getter then returns "h".
                    string branch = Branch;
                    if (branch == null)
#pragma warning disable CS0618 // Type or member is obsolete
                        SipHeaders.Monitoring.Log("Could not set Host part of Branch because branch is not yet filled in!", MonitoringLevel.Critical);
#pragma warning restore CS0618 // Type or member is obsolete
                    else
                        Branch = branch + "-" + value;
                }
            }
        }
        #endregion
    }
}
