/*
 * Plugs the HTTP server into the application server's add-on lifecycle. OnLoad registers named
 * type factories, binds performance counters and builds a settings container that it stores in the
 * AppDomain data slot "HttpSettings". OnStart and OnStop read the container back from that slot,
 * so OnLoad must run before either of them. OnStart reloads the settings and checks preloaded
 * applications, while OnStop unloads the applications this add-on created, unregisters factories
 * and clears the slot.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Applications;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters;

namespace ZalriRex.HttpServer
{
	public class HttpServer : IApplicationServerAddOn
	{
		/// <summary>
		/// Read once per type from the AppDomain slot "Monitoring" and left null when the host
		/// stored nothing there, which is why each use checks for null.
		/// </summary>
		private static IMonitoring Monitoring;
		private string m_SettingsFile;

		static HttpServer()
		{
			// A failed lookup is swallowed because an exception escaping the type initializer
			// would make the whole class unusable.
			try { Monitoring = System.AppDomain.CurrentDomain.GetData( "Monitoring" ) as IMonitoring; }
			catch { }
		}

		#region IApplicationServerAddOn Members

		public HttpServer()
		{
		}

		public void OnLoad( IApplicationServer mainApplication, string[] args, string settings )
		{
			mainApplication.RegisterTypeFactory( "HttpProcessor", new HttpProcessorTypeFactory() );
			mainApplication.RegisterTypeFactory( "HttpRequest", new HttpRequestTypeFactory() );
			mainApplication.RegisterTypeFactory( "HttpResponse", new HttpResponseTypeFactory() );
			mainApplication.RegisterTypeFactory( "StaticFile", new StaticFileTypeFactory() );
			mainApplication.RegisterTypeFactory( "ClientCheck", new ClientCheckTypeFactory() );
			mainApplication.RegisterTypeFactory( "BlackList", new BlackListProviderTypeFactory() );
			mainApplication.RegisterTypeFactory( "Trace", new TraceProviderTypeFactory() );

			try
			{
				// Counter binding failures are only traced, so loading goes on without counters,
				// and the inner exception is written when there is one.
				HttpCounters.Bind( typeof( HttpServer ) );
			}
			catch ( System.Exception e )
			{
				System.Diagnostics.Trace.WriteLine( ( e.InnerException ?? e ).ToString() );
			}

			m_SettingsFile = settings;
			if ( null == m_SettingsFile )
				m_SettingsFile = Path.Combine( Path.GetDirectoryName( Assembly.GetEntryAssembly().Location ), "http.config" );

			HttpSettingsContainer settingsContainer = new HttpSettingsContainer( m_SettingsFile, mainApplication );

			System.AppDomain.CurrentDomain.SetData( "HttpSettings", settingsContainer );
		}

		public void OnStart( IApplicationServer mainApplication )
		{
			HttpSettingsContainer settingsContainer = System.AppDomain.CurrentDomain.GetData( "HttpSettings" ) as HttpSettingsContainer;

			settingsContainer.Reload( mainApplication );

			// Only Preload entries are checked here, and a null Application is raised as a
			// critical alert. An exception is logged, so the loop continues with the remaining
			// applications.
			foreach ( HttpDomainSettings domain in settingsContainer.Domains )
				foreach ( HttpApplicationSettings test in domain.Applications )
					if ( test.Preload )
						try
						{
							if ( null == test.Application && null != Monitoring )
								Monitoring.Alert( string.Format( "Error starting application {0}", test.ApplicationID ), MonitoringLevel.Critical );
						}
						catch ( System.Exception e )
						{
							if ( null != Monitoring )
								Monitoring.Log( e );
						}
		}

		public void OnStop( IApplicationServer mainApplication )
		{
			HttpSettingsContainer settingsContainer = System.AppDomain.CurrentDomain.GetData( "HttpSettings" ) as HttpSettingsContainer;

			foreach ( HttpDomainSettings domain in settingsContainer.Domains )
				foreach ( HttpApplicationSettings application in domain.Applications )
					if ( application.IsApplicationCreator )
					{
						application.Application.Unload();
					}

			mainApplication.UnregisterTypeFactory( "HttpProcessor" );
			mainApplication.UnregisterTypeFactory( "HttpRequest" );
			mainApplication.UnregisterTypeFactory( "HttpResponse" );
			mainApplication.UnregisterTypeFactory( "StaticFile" );
			mainApplication.UnregisterTypeFactory( "ClientCheck" );
			mainApplication.UnregisterTypeFactory( "BlackList" );

			// Clearing the slot releases the container, so OnLoad has to run again to build a new
			// one.
			System.AppDomain.CurrentDomain.SetData( "HttpSettings", null );
		}

		#endregion IApplicationServerAddOn Members
	}
}
