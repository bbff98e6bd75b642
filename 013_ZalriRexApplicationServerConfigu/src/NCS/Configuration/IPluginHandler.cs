using ZalriRex.ApplicationServer;

namespace NCS.Configuration
{
	/// <summary>
	/// The application of a domain that handles plugins (http.config domain "pluginHandler",
	/// "admin" by default); it is handed the application server once loaded
	/// </summary>
	public interface IPluginHandler
	{
		IApplicationServer CrAppServer { get; set; }
	}
}
