/*
 * Turns an HTTP status and a raw body into a list of response lines, and reports whether that
 * status counts as success.
 */
using System;
using System.Collections.Generic;
using ZalriRex.ApplicationServer;
using ZalriRex.Client;
using System.Net;

namespace ZalriRex.Dispatcher
{
    internal class ResponseData : List<string>
    {
        /// <summary>
        /// One shared instance with Forbidden status and no lines, created once for the type.
        /// </summary>
        static private ResponseData m_Forbidden = new ResponseData(HttpStatusCode.Forbidden);
        static public ResponseData Forbidden { get { return m_Forbidden; } }

        static private char[] m_ResponseSeparator = new char[] { '\r', '\n' };

        protected HttpStatusCode m_StatusCode;
        public HttpStatusCode StatusCode { get { return m_StatusCode; } }
        
        private ResponseData() : base()
        {
        }

        internal ResponseData(HttpStatusCode statusCode) : this(statusCode, null)
        {
        }

        internal ResponseData(HttpStatusCode statusCode, string rawResponse)
        {
            m_StatusCode = statusCode;
            if (!string.IsNullOrEmpty(rawResponse))
            {
                // Splitting on CR and LF separately and dropping empty entries means "a\r\n\r\nb"
                // yields just "a" and "b", so blank lines vanish.
                string[] responses = rawResponse.Split(m_ResponseSeparator, StringSplitOptions.RemoveEmptyEntries);
                foreach (string response in responses)
                {
                    Add(response);
                }
            }
        }

        public bool Valid
        {
            get
            {
                // Only 200 OK and 204 No Content are valid; other 2xx codes are not.
                return m_StatusCode == HttpStatusCode.OK || m_StatusCode == HttpStatusCode.NoContent;
            }
        }
    }
}
