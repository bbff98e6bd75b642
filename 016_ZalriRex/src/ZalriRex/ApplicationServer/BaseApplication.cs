using System;
using System.Collections.Specialized;
using System.Net;

using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// Base of the HTTP applications: keeps the application's id, domain and settings from its
    /// definition; derived applications override Load/Start/Unload and ProcessRequest
    /// </summary>
    public abstract class BaseApplication : IApplication2
    {
        private static IMonitoring m_Monitoring;

        static BaseApplication()
        {
            try { m_Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring; } catch { }
        }

        protected string m_AppID;
        protected IDomain m_Domain;
        protected NameValueCollection m_Settings = new NameValueCollection();

        public static IMonitoring Monitoring
        {
            get { return m_Monitoring; }
        }

        #region IApplication

        public virtual bool Load(string appID, IApplicationDefinition appDefinition)
        {
            m_AppID = appID;
            if (appDefinition != null)
            {
                m_Domain = appDefinition.Domain;
                if (appDefinition.Settings != null) m_Settings = appDefinition.Settings;
            }
            return true;
        }

        public virtual bool Start()
        {
            return true;
        }

        public virtual bool Unload()
        {
            return true;
        }

        public void Add(string key, string value)
        {
            m_Settings.Add(key, value);
        }

        public void Remove(string key)
        {
            m_Settings.Remove(key);
        }

        public string this[string key]
        {
            get { return m_Settings[key]; }
            set { m_Settings[key] = value; }
        }

        public string ApplicationID
        {
            get { return m_AppID; }
        }

        public IDomain Domain
        {
            get { return m_Domain; }
        }

        public NameValueCollection Settings
        {
            get { return m_Settings; }
        }

        /// <summary>
        /// Checks a client's credential (digest authentication); none is accepted by default
        /// </summary>
        public virtual bool Authorize(NetworkCredential credential, IHttpSession session)
        {
            return false;
        }

        /// <summary>
        /// The credential expected for a user name (digest authentication); none by default
        /// </summary>
        public virtual NetworkCredential GetCredential(string userName, IHttpSession session)
        {
            return null;
        }

        /// <summary>
        /// Answers a request; an application serving nothing answers Not Found
        /// </summary>
        public virtual void ProcessRequest(IHttpRequest request)
        {
            request.Reject((int)HttpStatusCode.NotFound);
        }

        #endregion

        #region IApplication2

        /// <summary>
        /// Accepts the body of any request that reached the application
        /// </summary>
        public virtual bool AcceptBodyTransfer(IHttpRequest request)
        {
            return true;
        }

        #endregion
    }
}
