/*
 * Parses a ';'-separated SIP parameter list into HeaderParameter objects keyed by name, and prints
 * the list back. The parsing constructor splits at semicolons that are outside double quotes and
 * gives each non-blank piece to HeaderParameter.CreateParameter. Each result goes through Add,
 * which keeps the first parameter for a name and logs any later one. ToString joins the parameters
 * with ';' in the list's key order, so the output order can differ from the input order.
 */
using System;
using System.Collections.Generic;
using ZalriRex.ApplicationServer.Diagnostics;
using System.Text;

namespace ZalriRex.ApplicationServer
{
    public class HeaderParametersCollection
    {
        /// <summary>
        /// Keyed by HeaderParameter.Name, so known parameters sit under their lowercase ParamName,
        /// which the typed accessors of subclasses look up directly. Add and ToString lock on this
        /// list.
        /// </summary>
        protected SortedList<string, HeaderParameter> m_Params = new SortedList<string, HeaderParameter>();

        /// <summary>
        /// Constructs a new instance
        /// </summary>
        public HeaderParametersCollection()
        {
        }
        /// <summary>
        /// Constructs a new instance and parses the specified string.
        /// </summary>
        /// <param name="rawstring"></param>
        public HeaderParametersCollection(string rawstring)
        {
            try
            {
                bool _isquoted = false;

                StringBuilder _curparam = new StringBuilder(rawstring.Length);
                for (int i = 0; i < rawstring.Length; i++)
                {
                    // Quote characters flip the quoted state and stay in the piece. A ';' inside
                    // quotes is copied instead of splitting, so a;b="x;y" gives "a" and b="x;y".
                    if (rawstring[i] == '\"')
                    {
                        _isquoted = !_isquoted;
                        _curparam.Append(rawstring[i]);
                    }
                    else if (rawstring[i] == ';')
                    {
                        if (!_isquoted)
                        {
                            string _strparam = _curparam.ToString();

                            if (!string.IsNullOrEmpty(_strparam) && _strparam.Trim().Length > 0)
                                Add(HeaderParameter.CreateParameter(_strparam));
                            
                            _curparam = new StringBuilder();
                        }
                        else
                        {
                            _curparam.Append(rawstring[i]);
                        }
                    }
                    else
                    {
                        _curparam.Append(rawstring[i]);
                    }
                }

                // When a quote is still open at the end, the last piece is dropped. For example,
                // a;b="x yields only "a".
                if (!_isquoted)
                {
                    string _strparam = _curparam.ToString();

                    if (!string.IsNullOrEmpty(_strparam) && _strparam.Trim().Length > 0)
                        Add(HeaderParameter.CreateParameter(_strparam));
                    _curparam = new StringBuilder();                    
                }
            }
            catch (Exception _e)
            {
                SipHeaders.Monitoring.Log(_e);
            }
        }

        /// <summary>
        /// A null parameter throws at parameter.Name. For a duplicate name the first entry wins:
        /// "tag=1;tag=2" keeps tag=1 and logs the second at Critical level.
        /// </summary>
        public void Add(HeaderParameter parameter)
        {
            lock (m_Params)
            {
                if (m_Params.ContainsKey(parameter.Name))
                    SipHeaders.Monitoring.Log(String.Format("While constructing HeaderParameterCollection:" +
                        " HeaderParameter ({0}) already exists in collection!", parameter.Name),
                        MonitoringLevel.Critical);
                else
                    m_Params[parameter.Name] = parameter;
            }
        }

        /// <summary>
        /// Returns canonical string
        /// </summary>
        public override string ToString()
        {
            lock (m_Params)
            {
                // Copies the values into an array while holding the lock and then formats each
                // one. An empty collection gives "".
                HeaderParameter[] sl = new HeaderParameter[m_Params.Count];
                string[] sl2 = new string[sl.Length];
                m_Params.Values.CopyTo(sl, 0);
                for (int i = 0; i < sl.Length; i++)
                    sl2[i] = sl[i].ToString();

                return String.Join(";", sl2);
            }
        }

        /// <summary>
        /// Returns the list itself, not a copy. Changes made through it skip both the lock and
        /// Add's duplicate check.
        /// </summary>
        public SortedList<string, HeaderParameter> Parameters
        {
            get
            {
                return m_Params;
            }
        }
    }
}
