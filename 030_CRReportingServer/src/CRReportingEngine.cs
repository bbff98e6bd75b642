/*
 * Hosts a reporting engine as a remotable cross-domain application and runs its event-import loop.
 * The second constructor registers a Sponsor on the remoting leases of the monitoring and
 * domain-settings objects so they are kept alive. Load takes the settings file path from the
 * definition's "settingsFile" entry. ImportEvents waits one cycle and, unless the import queue is
 * already full, loads events inside a reporting-database transaction. It lengthens its cycle as
 * InfoReadsWihtoutData builds up, and saves progress and state-machine position whenever that
 * counter is zero.
 */
using System;
using ZalriRex.Reporting;
using ZalriRex.Statistics;
using ZalriRex.Data;
using ZalriRex.ApplicationServer.Diagnostics;
using System.Runtime.Remoting;
using ZalriRex.ApplicationServer.Configuration;
using System.Runtime.Remoting.Lifetime;
using ZalriRex.ApplicationServer;
using ZalriRex.Admin;
using ZalriRex.Tools.Threading;

namespace CRReportingServer
{
	public partial class CRReportingEngine : MarshalByRefObject, ICrossAppDomainApplication
	{

		/// <summary>
		/// Static, so the last non-null monitoring passed to any constructor is shared by every
		/// instance.
		/// </summary>
		public static IMonitoring m_Monitoring;
        public StateMachineReporting m_ReportingProcessing;
        private ControlledThread m_LoadEventThread;
        private EventImport m_EventImport;
        public AdminAccess _AdminAccessObj;
        private HttpDomainSettings m_DomainSettings;
        private IApplicationDefinition m_AppDefinition;
        private string m_ConfigFile;
        private int _CurrentCycleTime;

		/// <summary>
		/// Starts null; SettingsChanged forwards only when this holds a ReportConfigParameters, so
		/// a null value is skipped.
		/// </summary>
		IConfigParameters m_ConfigReportingServer = null;

        public void EnqueueAdminUpdate()
        {
            _AdminAccessObj.EnqueueUpdate();
        }
        public CRReportingEngine(string configFile)
        {
            m_ConfigFile = configFile;
        }

		public CRReportingEngine(HttpDomainSettings domainSettings,IApplicationDefinition appDefinition,IMonitoring monitoring)
		{
			m_DomainSettings = domainSettings;
			if(monitoring != null)
			{
				m_Monitoring =  monitoring;
				// Registering a Sponsor makes the lease renew on call instead of running out while
				// the engine still uses the monitoring object.
				ILease lease = RemotingServices.GetLifetimeService(m_Monitoring as MarshalByRefObject) as ILease;
				lease.Register(new Sponsor());
			}

			// Runs on every construction, unlike the monitoring lease, which is registered only
			// for a non-null argument.
			ILease leaseDomain = RemotingServices.GetLifetimeService(m_DomainSettings) as ILease;
			leaseDomain.Register(new Sponsor());
			m_AppDefinition = appDefinition;
		}

        #region ICrossAppDomainApplication Members

        public bool Load(string appID, IApplicationDefinition appDefinition)
        {
            // appID is not used; only the "settingsFile" entry is kept.
            m_ConfigFile = appDefinition.Settings["settingsFile"];
            return true;

        }

        public void Stop()
        {
        }

        public void SettingsChanged(IApplicationDefinition settings)
        {
			if (m_ConfigReportingServer is ReportConfigParameters)
			{
				((ReportConfigParameters)m_ConfigReportingServer).SettingsChanged(settings);
			}
		}

		public bool Unload()
		{
			return true;
		}

		#endregion

        #region

        private void ImportEvents(ControlledThread owner)
        {
            while (owner.Wait(_CurrentCycleTime))
            {
                // When the queue already holds more than EventLoadingAmount events (20000 by
                // default), this pass loads nothing and just waits again.
                if (m_EventImport.GetQueueCount() > m_ConfigReportingServer.EventLoadingAmount)
                {
                    continue;
                }
                m_ReportingProcessing.ReportingDatabase.BeginTransaction();
                m_EventImport.LoadEventFormDB();
                // With the defaults (cycle 10000, increase 5000, max 60000, tries 5), a zero
                // counter resets the cycle to 10000. Once the counter reaches 5, the cycle becomes
                // 15000 and the counter restarts, and this repeats up to 60000. Tries of zero or
                // less leave the cycle unchanged.
                if (m_ConfigReportingServer.EventLoadingCycleTries > 0)
                {
                    if (m_EventImport.InfoReadsWihtoutData == 0)
                        _CurrentCycleTime = m_ConfigReportingServer.EventLoadingCycle;
                    else if (m_EventImport.InfoReadsWihtoutData >= m_ConfigReportingServer.EventLoadingCycleTries &&
                        _CurrentCycleTime < m_ConfigReportingServer.EventLoadingCycleMax)
                    {
                        _CurrentCycleTime += m_ConfigReportingServer.EventLoadingCycleIncreaseTime;
                        if (_CurrentCycleTime > m_ConfigReportingServer.EventLoadingCycleMax)
                            _CurrentCycleTime = m_ConfigReportingServer.EventLoadingCycleMax;
                        m_EventImport.InfoReadsWihtoutData = 0;
                    }
                }
                m_ReportingProcessing.ReportingDatabase.CommitTransaction();
                // The counter is also zero right after a lengthening step resets it, so progress
                // and state are saved in that case too.
                if (m_EventImport.InfoReadsWihtoutData == 0)
                {
                    m_ReportingProcessing.SaveCurrentProgress(m_EventImport.CurrentEventId);
                    m_ReportingProcessing.SaveStateMachine(m_EventImport.CurrentEventId);
                }
            }
        }
        private long LoadStateMachine()
        {
            return m_ReportingProcessing.LoadStatMachine();
        }


        private void SetDebugLevels()
        {
        }

        #endregion
    }
}
