using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using System;


namespace ZalriRex.ApplicationServer
{
    public class SupervisionAddon : IApplicationServerAddOn
    {

        #region Variables

        // The monitoring logger.
        private static IMonitoring Monitoring;

        #endregion

        #region Private Variables

        private string m_SettingsFile;
        #endregion


        /// <summary>
        /// This constructor is used to determine if monitoring 
        /// is available at this point in the application lifecycle.
        /// </summary>
        static SupervisionAddon()
        {
            // We have to use a try catch because
            // the Monitoring variable may not be
            // declared in the Appdomain.
            try
            {
                // The "as" cast leaves Monitoring null when the slot is unset or holds another
                // type, so every use must allow for null.
                Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
            }
            catch
            {
                // We don't want to crash the Bootstrap process
                // in any case.
            }
        }



        public void OnLoad(IApplicationServer mainApplication, string[] args, string settings)
        {
            mainApplication.RegisterTypeFactory("SupervisionApp", new SupervisionTypeFactory());
            this.m_SettingsFile = settings;
        }


        public void OnStart(IApplicationServer mainApplication)
        {
            // Try the default file.
            if (m_SettingsFile == null)
                m_SettingsFile = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "supervision.config");
        }


        public void OnStop(IApplicationServer mainApplication)
        {
            // Removes the factory under the same "SupervisionApp" name OnLoad registered, so both
            // names must change together.
            mainApplication.UnregisterTypeFactory("SupervisionApp");
        }
      
    }


    public class SupervisionTypeFactory : IApplicationServerTypeFactory
    {
        public Type GetRealType()
        {
            return typeof(SupervisionHttpApplication);
        }


        public object CreateInstance(object[] activationData)
        {
            // Index 0 must carry the IDomain and index 1 the HttpDomainSettings; an array shorter
            // than two throws, while a wrong type at either index passes null to the constructor.
            return new SupervisionHttpApplication(activationData[0] as IDomain,
                activationData[1] as HttpDomainSettings);
        }
    }
}
