/*
 * Exposes the TraceUdpKeepalives appSetting as a bool, re-reading the appSettings section at most
 * every ten seconds so that edits to the config file are picked up while the process runs.
 */
using System;
using System.Configuration;

namespace ZalriRex.ApplicationServer.Configuration
{
    /// <summary>
    /// Provides the helper class
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Starts at MinValue, so the first read always refreshes.
        /// </summary>
        DateTime m_LastRefresh = DateTime.MinValue;

        private void VerifyValidity()
        {
            DateTime now = System.DateTime.Now;
            if (now.Subtract(m_LastRefresh).TotalSeconds > 10)
            {
                m_LastRefresh = now;
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        /// <summary>
        /// Gets whether keep-alives should be traced 
        /// </summary>
        public bool TraceUdpKeepAlives
        {
            get
            {
                try
                {
                    VerifyValidity();
                    return Boolean.Parse(ConfigurationManager.AppSettings["TraceUdpKeepalives"]);
                }
                catch { }
                // A missing key or a non-boolean value makes Parse throw, so the result falls back
                // to false.
                return false;
            }
        }
    }
}
