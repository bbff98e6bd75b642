/*
 * Models one name=value parameter of a SIP header and builds it from raw text. CreateParameter
 * splits the text at the first '=' and compares the name, ignoring case, with the ParamName of
 * each known subclass. It returns that subclass, or a plain HeaderParameter for any other name.
 * Subclasses fix their name to their static ParamName, so a parsed "Branch=x" is stored and
 * printed as "branch=x". The gruu and instance subclasses print their value inside double quotes.
 */
using System;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// The constructor is protected, so plain instances come only from CreateParameter or from
    /// subclasses.
    /// </summary>
    public class HeaderParameter
    {
        protected string m_Name;
        /// <summary>
        /// Null when the raw text had no '=', and ToString then prints only the name. An empty
        /// value from "name=" prints as "name=".
        /// </summary>
        protected string m_Value;

        /// <summary>
        /// Constructs HeaderParameter
        /// </summary>
        protected HeaderParameter(string name, string val)
        {
            m_Name = name;
            m_Value = val;
        }

        /// <summary>
        /// Gets the name of the parameter.
        /// </summary>
        public string Name
        {
            get { return m_Name;}
        }
        /// <summary>
        /// Gets or sets the parameter value
        /// </summary>
        public string Value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        /// <summary>
        /// Returns the canonical forma as string.
        /// </summary>
        public override string ToString()
        {
            if (m_Value == null)
                return m_Name;
            else return m_Name + "=" + m_Value;
        }

        /// <summary>
        /// Returns null for null, empty or whitespace-only input, so callers must check the result.
        /// Name and value are not trimmed: " tag =1" yields the name " tag ", which matches no
        /// known parameter and becomes a plain HeaderParameter.
        /// </summary>
        public static HeaderParameter CreateParameter(string rawstring)
        {
            if (string.IsNullOrEmpty(rawstring) || rawstring.Trim().Length==0 )
                return null;

            string _paramName = string.Empty;
            string _paramValue = string.Empty;
            // Only the first '=' splits, so "a=b=c" gives the name "a" and the value "b=c".
            int p = rawstring.IndexOf('=');
            
            if (p >= 0)
            {
                _paramName = rawstring.Substring(0, p);
                _paramValue = rawstring.Substring(p + 1);
            }
            else
            {
                _paramName = rawstring;
                // Null rather than empty marks a flag parameter that has no value, such as a bare
                // "rport".
                _paramValue = null;
            }

            if (String.Equals(_paramName, ExpiresHeaderParameter.ParamName, StringComparison.OrdinalIgnoreCase))
            {
                return new ExpiresHeaderParameter(_paramValue);
            }
            else if (String.Equals(_paramName, ReasonHeaderParameter.ParamName, StringComparison.OrdinalIgnoreCase))
            {
                return new ReasonHeaderParameter(_paramValue);
            }
            else if (String.Equals(_paramName, RetryAfterHeaderParameter.ParamName, StringComparison.OrdinalIgnoreCase))
            {
                return new RetryAfterHeaderParameter(_paramValue);
            }
            else if (String.Equals(_paramName, QHeaderParameter.ParamName, StringComparison.OrdinalIgnoreCase))
            {
                return new QHeaderParameter(_paramValue);
            }
            else if (String.Equals(_paramName, BranchHeaderParameter.ParamName, StringComparison.OrdinalIgnoreCase))
            {
                return new BranchHeaderParameter(_paramValue);
            }
            else if (String.Equals(_paramName, MaddrHeaderParameter.ParamName, StringComparison.OrdinalIgnoreCase))
            {
                return new MaddrHeaderParameter(_paramValue);
            }
            else if (String.Equals(_paramName, ReceivedHeaderParameter.ParamName, StringComparison.OrdinalIgnoreCase))
            {
                return new ReceivedHeaderParameter(_paramValue);
            }
            else if (String.Equals(_paramName, RportHeaderParameter.ParamName, StringComparison.OrdinalIgnoreCase))
            {
                return new RportHeaderParameter(_paramValue);
            }
            else if (String.Equals(_paramName, TtlHeaderParameter.ParamName, StringComparison.OrdinalIgnoreCase))
            {
                return new TtlHeaderParameter(_paramValue);
            }
            else if (String.Equals(_paramName, TagHeaderParameter.ParamName, StringComparison.OrdinalIgnoreCase))
            {
                return new TagHeaderParameter(_paramValue);
            }
            else if (String.Equals(_paramName, PublicGruuParameter.ParamName, StringComparison.OrdinalIgnoreCase))
            {
                return new PublicGruuParameter(_paramValue);
            }
            else if (String.Equals(_paramName, TempGruuParameter.ParamName, StringComparison.OrdinalIgnoreCase))
            {
                return new TempGruuParameter(_paramValue);
            }
            else if (String.Equals(_paramName, InstanceIDParameter.ParamName, StringComparison.OrdinalIgnoreCase))
            {
                return new InstanceIDParameter(_paramValue);
            }
            // POSSIBLE EXTENDED HEADER
            else
            {
                // An unrecognized name keeps its text exactly as written, case included.
                return new HeaderParameter(_paramName, _paramValue);
            }
        }
    }

    /// <summary>
    /// Each subclass passes its static ParamName to the base constructor, so the stored name is the
    /// lowercase constant whatever case the input used.
    /// </summary>
    public class ExpiresHeaderParameter : HeaderParameter
    {
        public ExpiresHeaderParameter(string val) : base(ParamName, val)
        {
        }

        static public string ParamName = "expires";
    }

    public class ReasonHeaderParameter : HeaderParameter
    {
        public ReasonHeaderParameter(string val) : base(ParamName, val)
        {
        }

        static public string ParamName = "reason";
    }

    public class RetryAfterHeaderParameter : HeaderParameter
    {
        public RetryAfterHeaderParameter(string val) : base(ParamName, val)
        {
        }

        static public string ParamName = "retry-after";
    }

    public class QHeaderParameter : HeaderParameter
    {
        public QHeaderParameter(string val) : base(ParamName, val)
        {
        }

        static public string ParamName = "q";
    }

    public class InstanceIDParameter : HeaderParameter
    {
        public InstanceIDParameter(string val)
            :base(ParamName, val)
        {
            // Quotes are stripped only when both the first and the last character are '"'. Trim
            // removes every leading and trailing quote, so a value written as two quotes, x, two
            // quotes becomes x.
            if (!string.IsNullOrEmpty(m_Value) && m_Value[0].Equals('"') && m_Value[m_Value.Length - 1].Equals('"'))
            {
                m_Value = m_Value.Trim(new char[] { '"' });
            }
        }

        /// <summary>
        /// The name includes the leading '+' and is matched as a whole.
        /// </summary>
        static public string ParamName = "+sip.instance";

        /// <summary>
        /// Adds the quotes back on output, so a quoted value that was parsed prints the same way. A
        /// null value prints the bare name.
        /// </summary>
        public override string ToString()
        {
            if (m_Value == null)
                return m_Name;
            else
                return m_Name + "=\"" + m_Value + "\"";
        }
    }

    public class PublicGruuParameter : HeaderParameter
    {
        public PublicGruuParameter(string val)
            :base(ParamName, val)
        {
        }

        static public string ParamName = "pub-gruu";

        /// <summary>
        /// Prints the value wrapped in double quotes. A null value prints the bare name.
        /// </summary>
        public override string ToString()
        {
            if (m_Value == null)
                return m_Name;
            else
                return m_Name + "=\"" + m_Value + "\"";
        }
    }

    public class TempGruuParameter : HeaderParameter
    {
        public TempGruuParameter(string val)
            : base(ParamName, val)
        {
        }

        static public string ParamName = "temp-gruu";

        /// <summary>
        /// Same output form as the pub-gruu parameter: the value in quotes, or the bare name when
        /// the value is null.
        /// </summary>
        public override string ToString()
        {
            if (m_Value == null)
                return m_Name;
            else
                return m_Name + "=\"" + m_Value + "\"";
        }
    }

    /// <summary>
    /// ViaHeaderParametersCollection.Maddr reads and writes this parameter under its lowercase
    /// name.
    /// </summary>
    public class MaddrHeaderParameter : HeaderParameter
    {
        public MaddrHeaderParameter(string val)
            : base(ParamName, val)
        {
        }

        static public string ParamName = "maddr";
    }
}
