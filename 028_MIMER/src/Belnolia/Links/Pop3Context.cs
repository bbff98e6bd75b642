/*
 * Holds the settings and poll state of one mail account for the Pop3 provider passed in at
 * construction, and sends outgoing mail for that account over SMTP. Simple properties carry the
 * incoming server details, the SMTP details and the progress counters LastNum, LastUID and
 * Attempts, which this class only stores. The public field db is the one store behind both Id and
 * ContextId, so setting Id also changes the context id the provider sees. SendMessage builds a new
 * SmtpClient from the current SMTP properties on every call and reports each successful send back
 * to the provider.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using Belnolia;
using Belnolia.Links;
using Belnolia.Links.Mail;
using System.Xml.XPath;

namespace Belnolia.Links
{
    class Pop3Context : IMailContext
    {
        /// <summary>
        /// The owning provider. Provider exposes it, and SendMessage notifies it after each
        /// successful send.
        /// </summary>
        Pop3 provider;
        /// <summary>
        /// Backing store for Id and ContextId. Because the field is public, it can be changed
        /// without going through Id.
        /// </summary>
        public string db;

        /// <summary>
        /// Internal, so only code in this assembly can create a context. Nothing in this class
        /// reassigns the provider after this.
        /// </summary>
        internal Pop3Context(Pop3 provider)
        {
            this.provider = provider;
        }

        #region Properties

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string address;
        public string Address
        {
            get { return address; }
            set { address = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string server;
        public string Server
        {
            get { return server; }
            set { server = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        int port;
        public int Port
        {
            get { return port; }
            set { port = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string user;
        public string User
        {
            get { return user; }
            set { user = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string password;
        [NoDump]
        public string Password
        {
            get { return password; }
            set { password = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string smtpServer;
        public string SmtpServer
        {
            get { return smtpServer; }
            set { smtpServer = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        int smtpPort;
        public int SmtpPort
        {
            get { return smtpPort; }
            set { smtpPort = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool smtpSSL;
        public bool SmtpSSL
        {
            get { return smtpSSL; }
            set { smtpSSL = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string smtpLogin;
        public string SmtpLogin
        {
            get { return smtpLogin; }
            set { smtpLogin = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string smtpPassword;
        [NoDump]
        public string SmtpPassword
        {
            get { return smtpPassword; }
            set { smtpPassword = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string sendBcc;
        public string SendBcc
        {
            get { return sendBcc; }
            set { sendBcc = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        int messageIdMode;
        public int MessageIdMode
        {
            get { return messageIdMode; }
            set { messageIdMode = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string messagesFolder;
        public string MessagesFolder
        {
            get { return messagesFolder; }
            set { messagesFolder = value; }
        }
        /// <summary>
        /// The account id; it is also the context id.
        /// </summary>
        public string Id
        {
            get { return db; }
            set { db = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        int lastNum;
        /// <summary>
        /// Index (0-based) of the last message handed over in the previous poll.
        /// </summary>
        public int LastNum
        {
            get { return lastNum; }
            set { lastNum = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string lastUID;
        public string LastUID
        {
            get { return lastUID; }
            set { lastUID = value; }
        }
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        int attempts;
        /// <summary>
        /// Failed polls in a row on the same message.
        /// </summary>
        public int Attempts
        {
            get { return attempts; }
            set { attempts = value; }
        }
        internal int maxMailsPerLoop;
        internal string callFlag;
        internal int fetchSize;
        #endregion

        #region IMailContext Members

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        bool useSSL;
        public bool UseSSL
        {
            get { return useSSL; }
            set { useSSL = value; }
        }
        public IMailProvider Provider
        {
            get { return provider; }
        }
        public string ContextId
        {
            get { return db; }
        }
        /// <summary>
        /// Uses the account address as the readable label, so it is null until Address is set.
        /// </summary>
        public string Description
        {
            get { return Address; }
        }

        public IMailAddress PrimaryAddress
        {
            // Builds a new address object on every read, so two reads give distinct instances
            // wrapping the same Address.
            get { return new BaseMailAddress(Address); }
        }


        public IMailAddressCollection ContextAddresses
        {
            get { throw new NotImplementedException(); }
        }

        public bool SendMessage(MailMessage message)
        {
            try
            {
                SmtpClient mailclient = new SmtpClient(this.SmtpServer, this.SmtpPort);
                // Credentials are attached only when a login is given. With a null or empty
                // SmtpLogin no credentials are set and SmtpPassword is not used.
                if (!string.IsNullOrEmpty(SmtpLogin))
                {
                    mailclient.Credentials = new NetworkCredential(SmtpLogin, SmtpPassword);
                }
                mailclient.EnableSsl = SmtpSSL;
                mailclient.DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network;
                // Adds the configured Bcc to the caller's own message, so sending the same
                // MailMessage instance again adds the address once more. A malformed address makes
                // Add throw, which lands in the catch and returns false.
                if (!string.IsNullOrEmpty(SendBcc))
                    message.Bcc.Add(SendBcc);
                mailclient.Send(message);
                // Runs only after Send returns without an exception. If this notification throws,
                // the method still returns false even though the message was already handed to the
                // server.
                provider.OnMessageItemSent(this, message);
                return true;
            }
            catch (Exception e)
            {
                // Every failure is caught here, whether from connecting, authenticating, address
                // format or the notification. The full exception text goes to the trace listeners
                // with the local time, two-digit year first, as its category, and the caller only
                // sees false.
                System.Diagnostics.Trace.WriteLine(e.ToString(), DateTime.Now.ToString("yy-MM-dd HH:mm:ss"));
                return false;
            }
        }
        #endregion
    }
}
