/*
 * Models a SIP Subscription-State header as a bare state token plus a typed parameter collection.
 * Every constructor goes through Init, which splits the raw value held by the base class at ';'.
 * The first piece becomes the state, and the remaining pieces are rejoined and handed to the
 * nested parameter collection. Value reads and writes only the state, while ToString puts the
 * state and the parameters back together. The nested collection adds named accessors for the
 * Expires, Reason and RetryAfter parameter types on top of the inherited keyed parameter store.
 */
using System;

namespace ZalriRex.ApplicationServer
{
    public class SubscriptionStateHeader : BaseHeader
    {
        /// <summary>
        /// Each accessor in this class reads and writes its entry in the inherited m_Params store,
        /// keyed by the matching parameter class's ParamName.
        /// </summary>
        public class SubscriptionStateHeaderParametersCollection : HeaderParametersCollection
        {
            public SubscriptionStateHeaderParametersCollection(string rawstring) : base(rawstring) { }
            public SubscriptionStateHeaderParametersCollection() { }	

            public string Expires
            {
                get
                {
                    // Returns null rather than an empty string when the parameter is absent, so a
                    // caller can tell a missing parameter from an empty one.
                    HeaderParameter param = null;
                    m_Params.TryGetValue(ExpiresHeaderParameter.ParamName,out param);
                    if (param != null)
                        return param.Value;
                    else
                        return null;
                }
                set
                {
                    // Updates the existing parameter object in place when one is present,
                    // otherwise stores a new ExpiresHeaderParameter under the same key, so there
                    // is at most one entry per name.
                    if (m_Params.ContainsKey(ExpiresHeaderParameter.ParamName))
                        m_Params[ExpiresHeaderParameter.ParamName].Value = value;
                    else
                        m_Params[ExpiresHeaderParameter.ParamName] = new ExpiresHeaderParameter(value);
                }
            }

            public string Reason
            {
                get
                {
                    HeaderParameter param = null;
                    m_Params.TryGetValue(ReasonHeaderParameter.ParamName, out param);
                    if (param != null)
                        return param.Value;
                    else
                        return null;
                }
                set
                {
                    if (m_Params.ContainsKey(ReasonHeaderParameter.ParamName))
                        m_Params[ReasonHeaderParameter.ParamName].Value = value;
                    else
                        m_Params[ReasonHeaderParameter.ParamName] = new ReasonHeaderParameter(value);
                }
            }

            /// <summary>
            /// Follows the same get and set pattern as Expires, keyed by
            /// RetryAfterHeaderParameter.ParamName.
            /// </summary>
            public string RetryAfter
            {
                get
                {
                    HeaderParameter param = null;
                    m_Params.TryGetValue(RetryAfterHeaderParameter.ParamName, out param);
                    if (param != null)
                        return param.Value;
                    else
                        return null;
                }
                set
                {
                    if (m_Params.ContainsKey(RetryAfterHeaderParameter.ParamName))
                        m_Params[RetryAfterHeaderParameter.ParamName].Value = value;
                    else
                        m_Params[RetryAfterHeaderParameter.ParamName] = new RetryAfterHeaderParameter(value);
                }
            }
        }

        public static string HeaderName = "Subscription-State";

        private SubscriptionStateHeaderParametersCollection m_Params;
        private string m_BaseValue;
        private string m_strParams;

        /// <summary>
        /// All three constructors end in Init, so the parsed fields always reflect whatever raw
        /// value the base constructor left in m_HeaderValue.
        /// </summary>
        public SubscriptionStateHeader()
        {
            Init();
        }
        public SubscriptionStateHeader(IHttpHeader header)
            : base(header)
        {
            Init();
        }
        public SubscriptionStateHeader(string rawstring)
            : base(new HttpHeader(HeaderName, rawstring))
        {
            Init();
        }
        private void Init()
        {
            // A null or empty raw value gives an empty state and an empty parameter collection, so
            // ToString returns an empty string and SipHeaders leaves the header out.
            if (string.IsNullOrEmpty(m_HeaderValue))
            {
                m_BaseValue = string.Empty;
                m_strParams = string.Empty;
                m_Params = new SubscriptionStateHeaderParametersCollection();
                return;
            }
            // For example, "terminated;reason=timeout;retry-after=30" splits into three parts. The
            // state is "terminated", and parts 1 and 2 are rejoined with ';' into
            // "reason=timeout;retry-after=30" for the collection to parse.
            string[] parts = m_HeaderValue.Split(';');
            m_BaseValue = parts[0];
            if (parts.Length > 1)
            {
                m_strParams = String.Join(";", parts, 1, parts.Length - 1);
                m_Params = new SubscriptionStateHeaderParametersCollection(m_strParams);
            }
            else
            {
                m_strParams = string.Empty;
                m_Params = new SubscriptionStateHeaderParametersCollection();
            }
        }

        /// <summary>
        /// Covers only the state token; assigning a new Value leaves the parsed parameters as they
        /// were.
        /// </summary>
        public override string Value
        {
            get { return m_BaseValue; }
            set { m_BaseValue = value; }
        }

        public SubscriptionStateHeaderParametersCollection Params
        {
            get { return m_Params; }
        }

        /// <summary>
        /// Appends ';' and the collection's own text only when it holds at least one parameter, so
        /// a bare "active" stays "active" with no trailing ';'.
        /// </summary>
        public override string ToString()
        {
            if (m_Params.Parameters.Count > 0)
                return m_BaseValue + ";" + m_Params.ToString();
            return m_BaseValue;
        }
    }
}
