/*
 * Loads the SIP server into the application host. OnLoad registers named type factories so the
 * host can build SipProcessor, SipRequest, SipResponse and SipHttpApplication objects from
 * activation arrays, binds the static performance counters and keeps the settings path. OnStart
 * loads that settings file and publishes the container as the "SipSettings" AppDomain data item,
 * and OnStop unregisters factories and clears it. The second OnLoad also reads a "compactheaders"
 * flag.
 */
using System;
using System.Collections.Generic;
using ZalriRex.ApplicationServer;
using System.Net.Sockets;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.SipServer
{	
	public class SipServer : IApplicationServerAddOn2
	{
		/// <summary>
		/// Static counters shared by the whole process and bound under the "Total" instance in
		/// OnLoad; SipRegistrar, for example, moves ActiveRegistrationCounter.
		/// </summary>
		public static PerformanceCounter SipCallsCounter;
		public static PerformanceCounter ActiveRegistrationCounter;
		public static PerformanceCounter DevicesCounter;
		public static PerformanceCounter SipConversationsCounter;
		public static PerformanceCounter ActiveTransactionCounter;
		public static PerformanceCounter TransportSenderQueue;
		public static PerformanceCounter TransportReceiverQueue;
		public static PerformanceCounter SipClientTransactionCounter;
		public static PerformanceCounter SipServerTranscationCounter;
		public static PerformanceCounter SipServerQueueLength;
		public static PerformanceCounter ServerTransactionStartedCounter;

		public static PerformanceCounter ClientTransactionStartedCounter;
		public static PerformanceCounter ServerTransactionCompletedCounter;
		public static PerformanceCounter ClientTransactionCompletedCounter;

		public static PerformanceCounter ServerInviteTransactionsTimerCounter;
		public static PerformanceCounter ServerNonInviteTransactionsTimerCounter;
		public static PerformanceCounter ClientInviteTransactionsTimerCounter;
		public static PerformanceCounter ClientNonInviteTransactionsTimerCounter;

		/// <summary>
		/// Null when no object is stored under "Monitoring" or it has another type.
		/// </summary>
		private static IMonitoring Monitoring;

		/// <summary>
		/// A failure reading AppDomain data is ignored, so loading continues without monitoring.
		/// </summary>
		static SipServer()
		{
			// load external monitoring app
			// we assume that the monitoring object is stored in the domain data
			// we discover it, so that the Instrumentation class can delegate 
			// the events to the monitoring application

			try
			{
				Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as IMonitoring;
			}
			catch { }
		}

		/// <summary>
		/// Set by OnLoad and read by OnStart, so OnLoad has to run first.
		/// </summary>
		string m_SettingsFile;

		public SipServer()
		{
		}

		#region IApplicationServerAddOn Members

		public void OnLoad(IApplicationServer mainApplication, string[] args, string settings)
		{
			// register factories needed by all sip server instances

			// a sip processor gets two arguments: domain, and SipServerSettings
			mainApplication.RegisterTypeFactory("SipProcessor", new SipProcessorTypeFactory());

			// a stream processor gets one argument: client channel
			mainApplication.RegisterTypeFactory("SipRequest", new SipRequestTypeFactory());

			// a response processor gets one argument: response
			mainApplication.RegisterTypeFactory("SipResponse", new SipResponseTypeFactory());
			mainApplication.RegisterTypeFactory("SipApplication", new SipProcessorAppTypeFactory());

            //perfcounter
            try
            {
                // A counter binding failure is written to trace, preferring the inner exception,
                // and does not stop loading.
                SipInstanceCounters.Bind(typeof(SipServer), "Total", true);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine((ex.InnerException ?? ex).ToString());
            }

            m_SettingsFile = settings;
		}

        public void OnStart(IApplicationServer mainApplication)
        {
            // Without a settings path nothing is loaded and "SipSettings" stays unset.
            if (string.IsNullOrEmpty(m_SettingsFile)) return;// we should not have this situation

            // Combines the SIP settings file with the channel settings stored in AppDomain data;
            // Reload runs before publishing so readers see loaded values.
            SipSettingsContainer settings = new SipSettingsContainer(
                m_SettingsFile,
                AppDomain.CurrentDomain.GetData("ChannelSettings") as ChannelSettingsContainer
            );
            settings.Reload();
			AppDomain.CurrentDomain.SetData("SipSettings", settings);
		}

		/// <summary>
		/// Removes the three factories named below and sets the settings item to null.
		/// </summary>
		public void OnStop(IApplicationServer mainApplication)
		{
			mainApplication.UnregisterTypeFactory("SipProcessor");
			mainApplication.UnregisterTypeFactory("SipRequest");
			mainApplication.UnregisterTypeFactory("SipResponse");

			AppDomain.CurrentDomain.SetData("SipSettings", null);
		}
		#endregion


		#region IApplicationServerAddOn2 Members

		/// <summary>
		/// Runs the base OnLoad first, then applies the extra settings.
		/// </summary>
		public void OnLoad(IApplicationServer mainApplication, string[] args, string settings, IDictionary<string, string> extraSettings)
		{
			OnLoad(mainApplication, args, settings);

			if (extraSettings != null)
			{
				// Only a value bool.TryParse accepts, such as "true" or "False", changes
				// SipSettingsContainer.CompactHeaders; other values keep the current setting.
				if (extraSettings.ContainsKey("compactheaders"))
				{
					string cp = extraSettings["compactheaders"];
					if (!string.IsNullOrEmpty(cp))
					{
						bool b = false;
						if (bool.TryParse(cp, out b))
							SipSettingsContainer.CompactHeaders = b;
					}
				}
			}
		}

		#endregion
	}

	public class SipProcessorTypeFactory : IApplicationServerTypeFactory
	{

		#region IApplicationServerTypeFactory Members

		public Type GetRealType()
		{
			return typeof(SipProcessor);
		}

		/// <summary>
		/// Expects the domain at index 0 and SipServerSettings at index 1; an element of another
		/// type becomes null through "as".
		/// </summary>
		public object CreateInstance(object[] activationData)
		{
			return new SipProcessor(activationData[0] as IDomain, activationData[1] as SipServerSettings);
		}

		#endregion
	}

	public class SipRequestTypeFactory : IApplicationServerTypeFactory
	{
		#region IApplicationServerTypeFactory Members

		public Type GetRealType()
		{
			return typeof(SipRequest);
		}

		public object CreateInstance(object[] activationData)
		{
			// Index 0 is the client channel and index 1 the domain type provider.
			return new SipRequest(activationData[0] as IClientChannel, activationData[1] as IDomainTypeProvider);
		}

		#endregion
	}

	public class SipResponseTypeFactory : IApplicationServerTypeFactory
	{
		#region IApplicationServerTypeFactory Members

		public Type GetRealType()
		{
			return typeof(SipResponse);
		}

		public object CreateInstance(object[] activationData)
		{
			// A SipRequest first element builds a response to that request with the given status;
			// any other first element is taken as a channel and type provider pair.
			if (activationData[0] is SipRequest)
				return new SipResponse(activationData[0] as SipRequest, activationData[1] as SipResponse.ResponseStatus);
			return new SipResponse(activationData[0] as IClientChannel, activationData[1] as IDomainTypeProvider);
		}
		#endregion
	}
    public class SipProcessorAppTypeFactory : IApplicationServerTypeFactory
	{
		#region IApplicationServerTypeFactory Members

		public Type GetRealType()
		{
			return typeof(SipHttpApplication);
		}

		/// <summary>
		/// Ignores the activation data.
		/// </summary>
		public object CreateInstance(object[] activationData)
		{
			return new SipHttpApplication();
		}

		#endregion

	}
}
