/*
 * Logs a user in against a sign-on web service through HTTP GET requests that return XML.
 * Initialize must run first: it loads the service settings, which set the login options, the TLS
 * protocol, whether the raw password is sent, an optional complexity regex and an optional RSA
 * public key. AuthenticateUser fetches a per-account salt, and a key if none is loaded yet, then
 * sends the prepared password and completes the agent node of the reply. ChangePassword reuses the
 * salt and key left by AuthenticateUser, and LogoutUser clears the salt. The RSA provider is
 * static, so all instances share one key.
 */
using Belnolia;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Belnolia.Client
{
    /// <summary>
    /// Default login provider using the sign-on web service
    /// </summary>
    public class DefaultAuthentication : Belnolia.BaseLoginProvider
    {
        // static variables
        private static MD5 m_MD5 = MD5.Create();
        /// <summary>
        /// Set by whichever Initialize or AuthenticateUser call first finds an RSA key; while
        /// non-null, every EncryptPassword result is RSA-encrypted with it.
        /// </summary>
        private static RSACryptoServiceProvider m_CryptoProvider = null;


        // instance variables
        private XmlDocument m_Settings;
        /// <summary>
        /// Stays null when the settings have no complexitycheck element, and then every password
        /// passes.
        /// </summary>
        private Regex m_ComplexityEx = null;
        /// <summary>
        /// Becomes true when the settings contain a sendpassword element; the password then skips
        /// PBKDF2 derivation.
        /// </summary>
        private bool m_SendPassword = false;
        /// <summary>
        /// Salt from the last authenticate reply, reused by ChangePassword and cleared by
        /// LogoutUser.
        /// </summary>
        private byte[] m_PasswordSalt = null;
        

        public DefaultAuthentication(Uri signonServiceUri) : base(signonServiceUri)
        {
            // overidde the base capabilities: we have challenges (while NCL not need it), we support local user options)
            base.Capabilities = LoginProviderCapabilities.Challenges | LoginProviderCapabilities.LocalUserLogin | LoginProviderCapabilities.WindowsUserLogin | LoginProviderCapabilities.AlwaysUseChallengeExtension;
        }

        #region IAuthentification interface Members

        /// <summary>
        /// IsMatch succeeds on a match anywhere in the password, so the settings pattern needs ^
        /// and $ anchors to constrain the whole string.
        /// </summary>
        public override bool VerifyPasswordComplexity(string password, string id = null)
        {
            if (m_ComplexityEx == null)
            {
                return true;
            }

            return m_ComplexityEx.IsMatch(password);
        }

        public override string EncryptPassword(string password, string id = null)
        {
            byte[] salt;
            // The MD5 instance is static and shared, and hash algorithm objects are not
            // thread-safe, so the lock is needed.
            lock (m_MD5)
            {
                // The salt is the 16-byte MD5 of the lower-cased id, so "Alice" and "alice" get
                // the same salt.
                salt = m_MD5.ComputeHash(ASCIIEncoding.UTF8.GetBytes(id.ToLowerInvariant()));
            }
            return EncryptPassword(password, salt);
        }

        public override string EncryptPassword(string password, byte[] salt)
        {
            string encryptedPassword = password;
            
            if (!m_SendPassword)
            {
                // A salt is required only when deriving. In send-password mode a null salt passes
                // through.
                if (salt == null)
                {
                    throw new ArgumentNullException();
                }

                // This uses the default 1000 iterations with HMAC-SHA1. The 32 derived bytes
                // become a 44-character Base64 string.
                Rfc2898DeriveBytes pbkdf = new Rfc2898DeriveBytes(password, salt);
                encryptedPassword = Convert.ToBase64String(pbkdf.GetBytes(32));
            }

            if (m_CryptoProvider != null)
            {
                // false selects PKCS#1 v1.5 padding instead of OAEP. The ciphertext is
                // Base64-encoded again for transport.
                encryptedPassword = Convert.ToBase64String(m_CryptoProvider.Encrypt(ASCIIEncoding.UTF8.GetBytes(encryptedPassword), false));
            }

            return encryptedPassword;
        }

        #endregion

        public override bool Initialize()
        {
            if (!base.Initialize())
            {
                return false;
            }

            try
            {
                // The relative "?action=settings" keeps the base path and replaces its query.
                Uri requestUri = new Uri(SignonServiceUri, "?action=settings");
                HttpWebRequest request = WebRequest.Create(requestUri) as HttpWebRequest;
                request.Method = "GET";
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    XmlDocument settings = new XmlDocument();
                    using (Stream strm = response.GetResponseStream())
                    {
                        settings.Load(strm);
                    }
                    m_Settings = settings;

                    XmlNode node = m_Settings.SelectSingleNode("settings");
                    XmlNode tmp = null;

                    // A missing attribute gives None. Names match case-insensitively, and an
                    // unknown name throws; the catch-all turns that into false.
                    LoginOptions = (LoginOptions)Enum.Parse(typeof(LoginOptions), node.GetAttributeValue("options") ?? "None", true);

                    if ((tmp = node.SelectSingleNode("securetransport")) != null)
                    {
                        var protocol = SecurityProtocolType.SystemDefault;
                        // An unrecognised protocol name falls back to Tls. ServicePointManager is
                        // process-wide, so this affects every later request in the process.
                        if (!Enum.TryParse<SecurityProtocolType>(tmp.InnerText, true, out protocol))
                            protocol = SecurityProtocolType.Tls;
                        ServicePointManager.SecurityProtocol = protocol;
                        // When the settings demand secure transport, a non-https service URI is
                        // rejected.
                        if (!string.Equals(request.RequestUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new UnauthorizedAccessException();
                        }
                    }
                    if ((tmp = node.SelectSingleNode("sendpassword")) != null)
                    {
                        m_SendPassword = true;
                    }
                    if ((tmp = node.SelectSingleNode("complexitycheck")) != null)
                    {
                        m_ComplexityEx = new Regex(tmp.InnerText);
                    }
                    if ((tmp = node.SelectSingleNode("Crypto/RSAKeyValue")) != null)
                    {
                        CspParameters csp = new CspParameters();
                        // CreateEphemeralKey keeps the imported key out of any persisted key
                        // container.
                        csp.Flags = CspProviderFlags.NoPrompt | CspProviderFlags.CreateEphemeralKey;
                        m_CryptoProvider = new RSACryptoServiceProvider(csp);
                        // The key is imported from the RSAKeyValue element's own XML.
                        m_CryptoProvider.FromXmlString(tmp.OuterXml);
                    }
                    try
                    {
                        // The response is already read, so errors from Abort are ignored.
                        request.Abort();
                    }
                    catch
                    {
                    }
                    return true;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // This is the only failure passed to the caller; every other exception makes
                // Initialize return false.
                throw ex;
            }
            catch
            {
            }
            return false;
        }
        
        public override XmlDocument AuthenticateUser(string password)
        {
            string account = UserAccount;
            if ((LoginOptions & LoginOptions.UseWindowsAccount) != 0)
            {
                WindowsIdentity ident = WindowsIdentity.GetCurrent();
                account = @"\\" + ident.Name;
            }

            
            // A failure in this first request is swallowed, which keeps any previous salt and key.
            try
            {
                // to retrieve cryptographically qualified information
                Uri requestUri = new Uri(SignonServiceUri, "?action=authenticate&account=" + account);
                HttpWebRequest request = WebRequest.Create(requestUri) as HttpWebRequest;
                request.Method = "GET";
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    XmlDocument doc = new XmlDocument();
                    using (Stream strm = response.GetResponseStream())
                    {
                        doc.Load(strm);
                    }
                    XmlNode node = doc.SelectSingleNode("Crypto/Salt");

                    // A key already loaded by Initialize or an earlier call takes precedence over
                    // one in this reply.
                    if (m_CryptoProvider == null)
                    {
                        XmlNode nk = doc.SelectSingleNode("Crypto/RSAKeyValue");
                        if (nk != null)
                        {
                            CspParameters csp = new CspParameters();
                            csp.Flags = CspProviderFlags.NoPrompt | CspProviderFlags.CreateEphemeralKey;
                            m_CryptoProvider = new RSACryptoServiceProvider(csp);
                            m_CryptoProvider.FromXmlString(nk.OuterXml);
                        }
                    }

                    if (node != null)
                    {
                        m_PasswordSalt = Convert.FromBase64String(node.InnerText);
                    }
                }
            }
            catch
            {
            }

            // This runs outside both try blocks. With no salt and no send-password setting, its
            // ArgumentNullException reaches the caller.
            string encryptedPassword = EncryptPassword(password, m_PasswordSalt);

            try
            {
                // EscapeDataString encodes Base64's '+', '/' and '=' so they survive the query
                // string.
                Uri requestUri = new Uri(SignonServiceUri, "?action=authenticate&account=" + account + "&password=" + Uri.EscapeDataString(encryptedPassword));
                HttpWebRequest request = WebRequest.Create(requestUri) as HttpWebRequest;
                request.Method = "GET";
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    XmlDocument doc = new XmlDocument();
                    using (Stream strm = response.GetResponseStream())
                    {
                        doc.Load(strm);
                    }
                    // If the agent node is missing, the null dereference below is caught and the
                    // method returns null.
                    XmlNode node = doc.SelectSingleNode("AgentLogin/agent");

                    if (node.Attributes["id"] != null)
                    {
                        AuthenticatedUserId = node.Attributes["id"].Value;
                    }
 

                    if (node.Attributes["token"] == null)
                    {
                        // If the service gives no token, the prepared password becomes the token.
                        node.Attributes.Append(doc.CreateAttribute("token")).Value = encryptedPassword;
                    }

                    if (node.Attributes["validity"] == null)
                    {
                        XmlAttribute attr = node.Attributes.Append(doc.CreateAttribute("validity"));
                        attr.Value = DateTime.MaxValue.ToString("O"); // valide till 12-31-9999 at 23:59:59.9999999
                    }

                    if (node.Attributes["extension"] == null)
                    {
                        // The extension attribute is filled from the base class's m_Extension when
                        // the reply has none.
                        node.Attributes.Append(doc.CreateAttribute("extension")).Value = m_Extension;
                    }

                    return doc;
                }

            }
            catch
            {
            }

            // The method returns null on any failure of the second request.
            return null;
        }

        public override bool ChangePassword(string oldPassword, string newPassword)
        {
            string account = UserAccount;

            // This requires a loaded RSA key and a user id that AuthenticateUser set from the
            // reply.
            if (m_CryptoProvider == null || string.IsNullOrEmpty(AuthenticatedUserId))
                throw new System.Exception("Unexpected provider state");
            // Both passwords use the same stored salt, so both match what the service expects for
            // this account.
            string oldEncryptedPassword = EncryptPassword(oldPassword, m_PasswordSalt);
            string newEncryptedPassword = EncryptPassword(newPassword, m_PasswordSalt);

            try
            {
                Uri requestUri = new Uri(SignonServiceUri, "?action=changePassword&account=" + account + "&oldPassword=" + oldEncryptedPassword + "&newPassword=" + newEncryptedPassword);
                HttpWebRequest request = WebRequest.Create(requestUri) as HttpWebRequest;
                request.Method = "GET";
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    // Only 200 and 204 count as success. Error statuses throw inside GetResponse,
                    // and the catch turns them into false.
                    if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent)
                    {
                        return true;
                    }
                }

            }
            catch
            {
            }

            return false;
        }
        
        public override void LogoutUser()
        {
            base.LogoutUser();
            // The next login fetches a fresh salt. The static RSA key stays loaded.
            m_PasswordSalt = null;
        }

    }
}
