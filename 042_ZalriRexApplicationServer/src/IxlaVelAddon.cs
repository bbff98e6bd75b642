/*
 * Hooks an HTTP application type into the application server through lifecycle callbacks. OnLoad
 * registers a type factory under "IxlaVelApp" and stores the settings path, OnStart supplies a
 * default path when none was given, and OnStop removes the factory by the same name.
 */
using System;

using ZalriRex.Database;

using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Community;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.ApplicationServer
{
    public class IxlaVelAddon : IApplicationServerAddOn
    {
        static IMonitoring Monitoring;
        /// <summary>
		/// static class constructor. An attempt is made to get Monitoring object in current application domain
		/// </summary>
		static IxlaVelAddon()
		{
			try {
				// Stays null when the domain holds no "Monitoring" entry or it is not an
				// IMonitoring; the empty catch keeps any failure from breaking type
				// initialization.
				Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
			} catch {}
        }
        #region Implementan IApplicationServerAddOn
        public void OnLoad(IApplicationServer mainApplication, string[] args, string settings)
        {
            mainApplication.RegisterTypeFactory("IxlaVelApp", new IxlaVelTypeFactory());
            m_SettingsFile = settings; 
        }
        public void OnStart(IApplicationServer mainApplication)
        {
            // A null settings path from OnLoad falls back to ixlavel.config in the entry
            // assembly's folder.
            if (m_SettingsFile == null) 
                m_SettingsFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "ixlavel.config");
        }
        public void OnStop(IApplicationServer mainApplication)
        {
            // The name must match the one registered in OnLoad.
            mainApplication.UnregisterTypeFactory("IxlaVelApp");
        }
        #endregion Implementan IApplicationServerAddOn
    

        #region Private fields
        /// <summary>
		/// File where all settigns for this addon stored
		/// </summary>
		private string m_SettingsFile;
        #endregion Private fields
    }
}
