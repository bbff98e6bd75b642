using System;
using System.Xml;

namespace Belnolia
{
    /// <summary>
    /// What a login provider of the agent client can do
    /// </summary>
    [Flags]
    public enum LoginProviderCapabilities
    {
        None = 0,
        Challenges = 1,
        LocalUserLogin = 2,
        WindowsUserLogin = 4,
        AlwaysUseChallengeExtension = 8
    }

    /// <summary>
    /// Login options announced by the sign-on service (its "options" setting)
    /// </summary>
    [Flags]
    public enum LoginOptions
    {
        None = 0,
        /// <summary>
        /// The service trusts the Windows identity: the client logs in with its Windows account
        /// </summary>
        TrustIdentification = 1,
        UseWindowsAccount = TrustIdentification,
        UseComputerName = 2,
        CustomIdentification = 4,
        NoEncryption = 8
    }

    /// <summary>
    /// Base of the agent client's login providers, which sign the user on through the sign-on
    /// service of the domain
    /// </summary>
    public abstract class BaseLoginProvider
    {
        protected string m_Extension;

        protected BaseLoginProvider(Uri signonServiceUri)
        {
            SignonServiceUri = signonServiceUri;
        }

        public Uri SignonServiceUri { get; private set; }

        public LoginProviderCapabilities Capabilities { get; protected set; }

        public LoginOptions LoginOptions { get; protected set; }

        public string UserAccount { get; set; }

        public string Extension
        {
            get { return m_Extension; }
            set { m_Extension = value; }
        }

        /// <summary>
        /// The agent's id once the service accepted the user
        /// </summary>
        public string AuthenticatedUserId { get; protected set; }

        public abstract bool VerifyPasswordComplexity(string password, string id = null);

        public abstract string EncryptPassword(string password, string id = null);

        public abstract string EncryptPassword(string password, byte[] salt);

        public virtual bool Initialize()
        {
            return SignonServiceUri != null;
        }

        public abstract XmlDocument AuthenticateUser(string password);

        public abstract bool ChangePassword(string oldPassword, string newPassword);

        public virtual void LogoutUser()
        {
            AuthenticatedUserId = null;
        }
    }

    public static class XmlNodeExtensions
    {
        /// <summary>
        /// The value of the node's attribute, null when it has none
        /// </summary>
        public static string GetAttributeValue(this XmlNode node, string name)
        {
            XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[name];
            return attribute == null ? null : attribute.Value;
        }
    }
}
