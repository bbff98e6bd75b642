using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace NCS.Configuration
{
	/// <summary>
	/// An HTTP application that may be configured by a plugin: it is told when its
	/// <see cref="HttpApplicationCommonSettings"/> are replaced
	/// </summary>
	public abstract class BaseApplication2 : BaseApplication
	{
		/// <summary>
		/// The plugin settings in force, null until a plugin configured the application
		/// </summary>
		protected HttpApplicationCommonSettings PluginSettings { get; private set; }

		/// <summary>
		/// Called by the application's settings when a plugin loaded new settings
		/// </summary>
		/// <param name="oldSettings">Settings replaced, null on the first load</param>
		/// <param name="newSettings">Settings now in force</param>
		public virtual void InternalPluginSettingsChanged(HttpApplicationCommonSettings oldSettings, HttpApplicationCommonSettings newSettings)
		{
			PluginSettings = newSettings;
		}
	}
}
