/*
 * Abstract base for HTTP messages: it builds the request or status line, keeps the Host header
 * apart from the other headers, and holds the timeout, the async flags and a weak link to the
 * owning application. Redirect and Reject send through Response, which is null at this level, so
 * they only work in a subclass that overrides Response. AddAuthorization builds a Basic or Digest
 * header from a challenge string, and Digest uses this message's verb and URL.
 */
using System;
using System.Net;
using System.Text;

using ZalriRex.ApplicationServer.Configuration;

using NCS.Security;

namespace ZalriRex.ApplicationServer
{
    public abstract class BaseMessage : BasePacket, IHttpRequest, IDomainTypeProvider
    {
        protected string m_UserName;
        protected string m_Host = string.Empty;
        /// <summary>
        /// Defaults to 30 seconds.
        /// </summary>
        protected TimeSpan m_Timeout = new TimeSpan(0, 0, 30);
        protected bool m_IsAsync = false;
        protected bool m_IsEventRequest = false;
        /// <summary>
        /// A weak reference, so a message does not keep its application alive. Application returns
        /// null if it was never set or has been collected.
        /// </summary>
        private WeakReference m_Application;

        protected IDomainTypeProvider m_DomainTypeProvider;

        public BaseMessage(IClientChannel clientChannel, IDomainTypeProvider domainTypeProvider)
            : base(clientChannel)
        {
            m_DomainTypeProvider = domainTypeProvider;
        }

        public BaseMessage(IClientChannel clientChannel, IHttpSession session, IDomainTypeProvider domainTypeProvider)
            : base(clientChannel, session)
        {
            m_DomainTypeProvider = domainTypeProvider;
        }

        public ProtocolSettings ProtocolSettings { get; internal set; }

        public OriginValidation OriginValidation { get; internal set; }

        public virtual string DomainType
        {
            get { return m_DomainTypeProvider.DomainType; }
        }

        public override void AddHeader(string headerName, string headerValue)
        {
            // Null header names are dropped without error.
            if (headerName == null)
            {
                return;
            }

            // The match ignores case, so a header named "Host" is caught here as well.
            if (string.Equals(headerName, "host", StringComparison.OrdinalIgnoreCase))
            {
                // Host is stored trimmed and lowercased, and is kept out of the base header
                // collection. A value " Example.COM " becomes "example.com".
                m_Host = headerValue.Trim().ToLower();
            }
            else
            {
                base.AddHeader(headerName, headerValue);
            }
        }

        protected override void PrepareQuery()
        {
            if (m_IsResponse == false)
            {
                // With m_Verb "GET", m_RawURL "/a" and m_Protocol "HTTP/1.1", this gives "GET /a
                // HTTP/1.1".
                PrepareLine(string.Format(@"{0} {1} {2}", m_Verb, m_RawURL, m_Protocol));
            }
            else
            {
                // For a response, the protocol comes first, followed by the same two fields.
                PrepareLine(string.Format(@"{0} {1} {2}", m_Protocol, m_Verb, m_RawURL));
            }
        }

        #region IHttpRequest Members

        public IApplication Application
        {
            get { return m_Application == null ? null : m_Application.Target as IApplication; }
            set { m_Application = new WeakReference(value); }
        }

        public string Host
        {
            get { return m_Host; }
        }

        public string UserName
        {
            get { return m_UserName; }
        }

        /// <summary>
        /// Rebuilds the same text that PrepareQuery writes, without preparing a line.
        /// </summary>
        public string Query
        {
            get
            {
                string query = string.Empty;

                if (m_IsResponse == false)
                {
                    query = string.Format(@"{0} {1} {2}", m_Verb, m_RawURL, m_Protocol);
                }
                else
                {
                    query = string.Format(@"{0} {1} {2}", m_Protocol, m_Verb, m_RawURL);
                }

                return query;
            }
        }

        public TimeSpan Timeout
        {
            get { return m_Timeout; }
            set { m_Timeout = value; }
        }

        public virtual IHttpResponse Response
        {
            get { return null; }
        }

        /// <summary>
        /// Nothing in this class clears m_IsAsync again once it is set.
        /// </summary>
        public virtual void SetAsync(bool eventRequest)
        {
            m_IsAsync = true;
            m_IsEventRequest = eventRequest;
        }

        public bool IsAsync
        {
            get { return m_IsAsync; }
        }

        public bool IsEventRequest
        {
            get { return m_IsEventRequest; }
        }

        #endregion

        #region Redirect, Reject and AddAuthorization members

        public virtual void Redirect(string destinationUrl)
        {
            // Uses 301 Moved Permanently as the default status.
            Redirect((int)HttpStatusCode.MovedPermanently, destinationUrl);
        }

        public virtual void Redirect(int statuscode, string destinationUrl)
        {
            // The status, then the location header, must be set before Prepare and Send.
            IHttpResponse response = this.Response;
            response.StatusCode = statuscode;
            response.AddHeader("location", destinationUrl);
            response.Prepare();
            response.Send();
        }

        public virtual void Reject(int statusCode)
        {
            this.Response.SendError(statusCode);
        }

        public virtual void Reject(int statusCode, string body)
        {
            this.Response.SendError(statusCode, body);
        }

        public bool AddAuthorization(string challenge, NetworkCredential credential)
        {
            return AddAuthorization(challenge, credential, "Authorization");
        }

        /// <summary>
        /// Returns false when the challenge is neither basic nor digest, or when headerName already
        /// has a value, so an existing header is never overwritten.
        /// </summary>
        public bool AddAuthorization(string challenge, NetworkCredential credential, string headerName)
        {
            if (challenge.StartsWith("basic", StringComparison.OrdinalIgnoreCase))
            {
                if (m_Headers[headerName] != null)
                {
                    return false;
                }

                // For user "u" and password "p", "u:p" encodes to "Basic dTpw".
                AddHeader(headerName, "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(credential.UserName + ":" + credential.Password)));

                return true;
            }
            else if (challenge.StartsWith("digest", StringComparison.OrdinalIgnoreCase))
            {
                if (m_Headers[headerName] != null)
                {
                    return false;
                }

                // The digest response is tied to this message's Verb and RawURL, so both must be
                // set before this call.
                string header = DigestAuthentication.GetClientAuthentication(Verb, RawURL, challenge, credential);

                AddHeader(headerName, header);

                return true;
            }

            return false;
        }
        
        #endregion
    }
}
