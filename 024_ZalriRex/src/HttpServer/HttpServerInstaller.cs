/*
 * Installer component, marked with RunInstaller, that adds the HTTP server's performance counter
 * installer.
 */
using System.ComponentModel;
using System.Configuration.Install;

using ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters;

namespace ZalriRex.HttpServer
{
	[RunInstaller(true)]
	public class HttpServerInstaller : System.Configuration.Install.Installer
	{
	    public HttpServerInstaller()
		{
            Installers.Add(HttpCounters.Installer);
		}
	}
}
