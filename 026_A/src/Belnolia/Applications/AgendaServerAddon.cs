using System;
using System.IO;
using System.Runtime.Remoting;

using ZalriRex.ApplicationServer;
using ZalriRex.Tools.Diagnostics;
using ZalriRex.ApplicationServer.Diagnostics;

namespace Belnolia.Applications
{
    public class AgendaServerAddon : IApplicationServerAddOn
    {
		#region Private members

        // performance counters
        static GlobalCounterInfo[] globalCounterInfos = { };
        /// <summary>
        /// Counter category built from the two looked-up strings and an empty global counter list;
        /// the instance counters are bound to the agenda server type in OnLoad.
        /// </summary>
        public static CounterRegistration InstancesCounters = new CounterRegistration(A.AL.A(53), A.AL.A(94), true, globalCounterInfos);
        public static PerformanceCounter LoggedInAgents;

        /// <summary>
        /// Stays null when the domain holds no monitoring object under the looked-up key or the
        /// cast fails.
        /// </summary>
        static private IMonitoring _monitoring;

        // Member variables
		private string s_VersionForSystemVersionAttribute;
        #endregion
        #region Constructors

        static AgendaServerAddon()
        {
            // Any failure, including a cast failure, is swallowed so a missing monitoring object
            // cannot stop the type from initialising.
            try
            {
                _monitoring = (IMonitoring)AppDomain.CurrentDomain.GetData(A.AL.A(129));
            }
            catch
            {
            }
        }

        public AgendaServerAddon()
        {
        }
        #endregion
        #region IApplicationServerAddOn Members

        /// <summary>
        /// AddOn OnLoad method. Called by ApplicationServer (not the OS) on start up - 
        /// registers the type factories by calling the method <see cref="IApplicationServer.RegisterTypeFactory"/> using 
        /// a string identifying the remoting service and an instance of <see cref="IApplicationServerTypeFactory"/> that 
        /// will be called to create the remoting object instances.
        /// </summary>
        /// <param name="mainApplication">Main application class, <see cref="IApplicationServer"/>instance</param>
        /// <param name="args">Not used</param>
        /// <param name="settings">Settings string</param>
        public void OnLoad(IApplicationServer mainApplication, string[] args, string settings)
        {
            // The same key is used in OnStop to unregister the factory, so the two calls must stay
            // in step.
            mainApplication.RegisterTypeFactory(A.AL.A(1), new AgendaServerTypeFactory());
            // The second argument is passed as true on binding.
            InstancesCounters.Bind(typeof(A.AgendaServer), true);

            // May be null here; OnStart then substitutes a default path.
            s_VersionForSystemVersionAttribute = settings;
        }

        /// <summary>
        /// AddOn OnStartUp method. Called by ApplicationServer (not OS).
        /// When no settings were given at load time, uses a default path next to the entry assembly.
        /// </summary>
        /// <param name="mainApplication"></param>
        public void OnStart(IApplicationServer mainApplication)
        {
            // Only a null value is replaced; an empty settings string is kept as given.
            if (s_VersionForSystemVersionAttribute == null)
                s_VersionForSystemVersionAttribute = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), A.AL.A(26));
        }

        /// <summary>
        /// AddOn OnStop method. Called by ApplicationServer (not OS) when shutting down.
        /// Unregisters the type factories by calling the method <see cref="IApplicationServer.UnregisterTypeFactory"/>.
        /// </summary>
        /// <param name="mainApplication"></param>
        public void OnStop(IApplicationServer mainApplication)
        {
            // Must match the key registered in OnLoad, or the factory stays registered.
            mainApplication.UnregisterTypeFactory(A.AL.A(1));
        }

        #endregion
    }
}
