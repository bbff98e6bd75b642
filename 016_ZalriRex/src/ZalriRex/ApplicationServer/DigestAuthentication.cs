using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// HTTP/SIP digest authentication (RFC 2617, MD5, qop "auth"): the server side checks an
    /// Authorization header against the credential its application expects, the client side
    /// answers a server's challenge. Nonces carry their time and the session (or call) they were
    /// given to, signed with a key of this process, so the server keeps no nonce state.
    /// </summary>
    public class DigestAuthentication : IAuthenticationProvider
    {
        private static readonly TimeSpan NonceLifetime = new TimeSpan(0, 5, 0);
        private static readonly byte[] m_NonceKey = new byte[32];

        static DigestAuthentication()
        {
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(m_NonceKey);
            }
        }

        /// <summary>
        /// Checks the Authorization header of a request to an HTTP application
        /// </summary>
        /// <param name="application">Application giving the expected credentials</param>
        /// <param name="session">Session of the request (may be null)</param>
        /// <param name="verb">Request method</param>
        /// <param name="uri">Request URI (path and query)</param>
        /// <param name="authorization">Authorization header value, null if none</param>
        /// <param name="challenge">WWW-Authenticate value to send when not authorized, null if
        /// the request must be refused without a new try</param>
        /// <returns>True when authorized</returns>
        public static bool ValidateAuthentication(IApplication application, IHttpSession session, string verb, string uri, string authorization, out string challenge)
        {
            return Validate(application, session, session == null ? string.Empty : session.SessionID, verb, uri, authorization, out challenge);
        }

        /// <summary>
        /// Checks the Authorization header of a SIP request of a call
        /// </summary>
        public static bool ValidateAuthentication(IApplication application, string callId, string verb, string uri, string authorization, out string challenge)
        {
            return Validate(application, null, callId ?? string.Empty, verb, uri, authorization, out challenge);
        }

        private static bool Validate(IApplication application, IHttpSession session, string key, string verb, string uri, string authorization, out string challenge)
        {
            string realm = application.ApplicationID ?? "CRAppServer";
            challenge = null;
            bool stale = false;
            if (!string.IsNullOrEmpty(authorization))
            {
                authorization = authorization.Trim();
                if (!authorization.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
                    return false;
                HttpHeaderPairedValue parts = new HttpHeaderPairedValue(authorization.Substring(7), ',', true);
                string userName = parts["username"];
                string nonce = parts["nonce"];
                string response = parts["response"];
                if (userName != null && nonce != null && response != null && realm.Equals(parts["realm"]))
                {
                    if (!IsValidNonce(nonce, key))
                    {
                        stale = true;
                    }
                    else
                    {
                        NetworkCredential credential = application.GetCredential(userName, session);
                        if (credential != null)
                        {
                            string expected = Response(userName, realm, credential.Password, verb, parts["uri"] ?? uri, nonce, parts["qop"], parts["nc"], parts["cnonce"]);
                            if (string.Equals(expected, response, StringComparison.OrdinalIgnoreCase)
                                && application.Authorize(new NetworkCredential(userName, credential.Password, credential.Domain), session))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            challenge = string.Format("Digest realm=\"{0}\", nonce=\"{1}\", qop=\"auth\", algorithm=MD5{2}", realm, NewNonce(key), stale ? ", stale=true" : string.Empty);
            return false;
        }

        /// <summary>
        /// Builds the Authorization header value answering a server's digest challenge
        /// </summary>
        /// <param name="verb">Request method</param>
        /// <param name="uri">Request URI</param>
        /// <param name="challenge">WWW-Authenticate value received</param>
        /// <param name="credential">Credential to authenticate with</param>
        public static string GetClientAuthentication(string verb, string uri, string challenge, NetworkCredential credential)
        {
            challenge = challenge.Trim();
            if (challenge.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase)) challenge = challenge.Substring(7);
            HttpHeaderPairedValue parts = new HttpHeaderPairedValue(challenge, ',', true);
            string realm = parts["realm"] ?? string.Empty;
            string nonce = parts["nonce"] ?? string.Empty;
            string opaque = parts["opaque"];
            string qop = parts["qop"];
            if (qop != null) qop = Array.IndexOf(qop.ToLowerInvariant().Split(','), "auth") >= 0 ? "auth" : null;
            string nc = "00000001";
            string cnonce = Guid.NewGuid().ToString("N");
            StringBuilder b = new StringBuilder(256);
            b.AppendFormat("Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", response=\"{4}\", algorithm=MD5",
                credential.UserName, realm, nonce, uri, Response(credential.UserName, realm, credential.Password, verb, uri, nonce, qop, nc, cnonce));
            if (qop != null) b.AppendFormat(", qop={0}, nc={1}, cnonce=\"{2}\"", qop, nc, cnonce);
            if (opaque != null) b.AppendFormat(", opaque=\"{0}\"", opaque);
            return b.ToString();
        }

        private static string Response(string userName, string realm, string password, string verb, string uri, string nonce, string qop, string nc, string cnonce)
        {
            string ha1 = Md5(userName + ":" + realm + ":" + password);
            string ha2 = Md5(verb + ":" + uri);
            if (string.IsNullOrEmpty(qop))
                return Md5(ha1 + ":" + nonce + ":" + ha2);
            return Md5(ha1 + ":" + nonce + ":" + nc + ":" + cnonce + ":" + qop + ":" + ha2);
        }

        private static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        private static string Hex(byte[] data)
        {
            StringBuilder b = new StringBuilder(data.Length * 2);
            foreach (byte d in data) b.Append(d.ToString("x2"));
            return b.ToString();
        }

        private static string Sign(string ticks, string key)
        {
            using (HMACSHA256 hmac = new HMACSHA256(m_NonceKey))
            {
                return Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(ticks + ":" + key)));
            }
        }

        private static string NewNonce(string key)
        {
            string ticks = DateTime.UtcNow.Ticks.ToString("x");
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(ticks + ":" + Sign(ticks, key)));
        }

        private static bool IsValidNonce(string nonce, string key)
        {
            try
            {
                string[] parts = Encoding.ASCII.GetString(Convert.FromBase64String(nonce)).Split(':');
                if (parts.Length != 2 || parts[1] != Sign(parts[0], key)) return false;
                return DateTime.UtcNow - new DateTime(Convert.ToInt64(parts[0], 16), DateTimeKind.Utc) < NonceLifetime;
            }
            catch
            {
                return false;
            }
        }
    }
}
