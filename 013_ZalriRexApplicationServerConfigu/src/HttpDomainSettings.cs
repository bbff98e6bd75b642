/*
 * Turns one HTTP domain's XML node into its settings: session, caching, connection and plugin
 * options, the authentication mode, host names, a database management add-on, user credentials and
 * a list of per-application settings. Prepare reloads all of these whenever the node changes,
 * while AddOrUpdateApplication and RemoveApplication change single applications at run time. Every
 * access to the application list takes a lock on it. Applications named in the XML are reconciled
 * by marking, reloading and sweeping, and those added at run time are flagged as plugin-related so
 * that an XML reload keeps them.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using FileSystemWatcher = System.IO.FileSystemWatcher;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex;
using ZalriRex.Data;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.ApplicationServer.Configuration
{
	public class HttpDomainSettings : BaseDomainSettings
	{
		private HttpSettingsContainer m_SettingsContainer;
		private Type m_SessionType = null;
		private List<HttpApplicationSettings> m_Applications = new List<HttpApplicationSettings>();
		private TimeSpan m_SessionTimeout = TimeSpan.Zero;
		private string m_DefaultApp;
		private bool m_Allow304 = true;
		private List<string> m_AuthorizedChannels = null;
		private int m_MaxEventsQueueLength = 10000;
		private string m_ConnectionString = null;
		private string m_ExtendedConnectionString = null;
		private string m_Name;
		private AuthenticationMode? m_AuthenticationMode;
		private string m_PluginHandler = null;
		private bool m_TrustChannel = false;
		private List<UserCredential> m_Credentials = null;

		private string m_DbManagementAddonType;
		private IDbManagementAddon m_DbManagementAddon = null;
                
		/// <summary>
		/// Maps a mode to the matching provider property, and any other mode gives null. The
		/// constructor sets only the digest provider, so Basic and Bearer stay null until something
		/// assigns them.
		/// </summary>
		public IAuthenticationProvider GetAuthenticationProvider(AuthenticationMode authenticationMode)
		{
			switch (authenticationMode)
			{
				case AuthenticationMode.Basic:
					return BasicAuthenticationProvider;
				case AuthenticationMode.Digest:
					return DigestAuthenticationProvider;
                                case AuthenticationMode.Bearer:
                                        return BearerAuthenticationProvider;
				default:
					return null;
			}
		}

		public IAuthenticationProvider BasicAuthenticationProvider { get; set; }
		public IAuthenticationProvider DigestAuthenticationProvider { get; set; }
                public IAuthenticationProvider BearerAuthenticationProvider { get; set; }

		private IAuthenticationProvider _BasicProvider = null;
		private IAuthenticationProvider _DigestProvider = null;
                private IAuthenticationProvider _BearerProvider = null;
                private IApplicationServer m_ApplicationServer =null;
                public HttpDomainSettings(string key, HttpSettingsContainer settingsContainer,IApplicationServer applicationServer)
					: base(key)
		{
                        m_ApplicationServer = applicationServer;
			m_SettingsContainer = settingsContainer;
			DigestAuthenticationProvider = new DigestAuthentication() as IAuthenticationProvider;

                }
                public IApplicationServer ApplicationServer
                {
                  get
                  {
                    return m_ApplicationServer;
                  }
                }

		public HttpApplicationSettings[] Applications
		{
			get
			{
				// Returns a copy made under the list lock, so callers can enumerate it while
				// applications are added or removed.
				lock (m_Applications)
				{
					return m_Applications.ToArray();
				}
			}
		}

		internal override void Prepare(XmlNode xmlNode)
		{
			base.Prepare(xmlNode);
			string ifacename = ConfigurationHandler.AttributeValue(xmlNode, "type", string.Empty);
			string sessType = ConfigurationHandler.AttributeValue(xmlNode, "sessiontype", string.Empty);

			var hostLines = ConfigurationHandler.AttributeValue(xmlNode, "host", string.Empty);
			DomainType = ConfigurationHandler.AttributeValue(xmlNode, "domaintype", "any");

			// The timeout is given in seconds, so 1200 gives 20 minutes. A zero, negative or
			// missing value keeps the previous timeout, which starts at zero.
			int sessionTimeout = ConfigurationHandler.AttributeValue(xmlNode, "sessiontimeout", 0);
			if (sessionTimeout > 0) m_SessionTimeout = new TimeSpan(0, 0, sessionTimeout);
			m_DefaultApp = ConfigurationHandler.AttributeValue(xmlNode, "defaultapp", "");
			m_Allow304 = ConfigurationHandler.AttributeValue(xmlNode, "allow304", true);

			m_MaxEventsQueueLength = ConfigurationHandler.AttributeValue(xmlNode, "maxeventsqueuelength", 10000);
			m_ConnectionString = ConfigurationHandler.AttributeValue(xmlNode, "connectionstring", (string)null);
			m_ExtendedConnectionString =
				ConfigurationHandler.AttributeValue(xmlNode, "extendedconnectionstring", (string)null);
			m_PluginHandler = ConfigurationHandler.AttributeValue(xmlNode, "pluginHandler", (string)null);
			if (m_PluginHandler == null) m_PluginHandler = "admin";

			m_DbManagementAddonType = ConfigurationHandler.AttributeValue(xmlNode, "dbmanagementaddontype", (string)null);
			if (m_DbManagementAddonType == null) //default implementation
				m_DbManagementAddonType = "ZalriRex.Data.BaseDbManagement, CrAppServerSettings";

			m_Name = ConfigurationHandler.AttributeValue(xmlNode, "name", "");
			var authMode = ConfigurationHandler.AttributeValue(xmlNode, "authentication", "");
			// An empty attribute means no mode, which the Authentication property reports as
			// Unset. Any other text must be an AuthenticationMode name, because Enum.Parse throws
			// on anything else and that exception leaves Prepare.
			m_AuthenticationMode = authMode == "" ? (AuthenticationMode?)null : (AuthenticationMode) Enum.Parse(typeof (AuthenticationMode), authMode);

			try
			{
				if (!string.IsNullOrEmpty(m_DbManagementAddonType))
				{
					// Type.GetType resolves the assembly-qualified name. If the created object
					// does not implement IDbManagementAddon, the cast yields null. Load errors are
					// only logged.
					var type = Type.GetType(m_DbManagementAddonType);
					if (type != null)
					{
						m_DbManagementAddon = Activator.CreateInstance(type) as IDbManagementAddon;
					}
					else
					{
						Monitoring.Log(string.Format("{0} type is incorrect", m_DbManagementAddonType), "CrAdminServer");
					}
				}
			}
			catch (Exception ex)
			{
				Monitoring.Log(ex.ToString(), "HttpSettings");
			}

			InvalidateHosts();
			if (hostLines != null)
			{
				// The host list is lower-cased and split on both commas and semicolons, so
				// "A.com;b.com" passes "a.com" and "b.com" to ValidateHost, between
				// InvalidateHosts and RemoveInvalidHosts.
				string[] lines = hostLines.ToLowerInvariant().Split(new char[] { ',', ';' });
				foreach (string s in lines)
					ValidateHost(s);
			}
			RemoveInvalidHosts();

			try
			{
				// The type factory comes from the server stored in AppDomain data, not from the
				// constructor argument. Any failure is swallowed, leaving InstanceType as it was.
				var applicationServer = AppDomain.CurrentDomain.GetData("ApplicationServer") as IApplicationServer;

				InstanceType = applicationServer.GetTypeFactory(ifacename).GetRealType();

			}
			catch
			{
			}

			try
			{
				// If Type.GetType throws, the previous session type is kept.
				m_SessionType = Type.GetType(sessType);
			}
			catch
			{
			}

			lock (m_Applications)
			{
				// This starts the sweep. Applications defined in the XML are marked invalid, so
				// any not found in the node below get unloaded afterwards. Plugin-related ones,
				// added at run time, stay valid and survive.
				for (int i = 0; i < m_Applications.Count; i++)
				{
					HttpApplicationSettings setting = m_Applications[i];

					if (setting.IsPluginRelated == false)
						setting.Invalidate();
				}

				foreach (XmlNode node in xmlNode.ChildNodes)
				{
					if (node.Name == "application")
					{
						// Ids are lower-cased before lookup and storage. The search ignores case
						// and runs from the end, leaving i at -1 when nothing matches.
						string appID = ConfigurationHandler.AttributeValue(node, "id", string.Empty).ToLowerInvariant();
						if (appID.Length > 0)
						{
							int i;
							HttpApplicationSettings setting = null;
							for (i = m_Applications.Count - 1; i >= 0; i--)
							{
								if (m_Applications[i].Key.Equals(appID, StringComparison.OrdinalIgnoreCase))
								{
									break;
								}
							}
							if (i >= 0)
							{
								setting = m_Applications[i];
							}
							else
							{
								setting = new HttpApplicationSettings(appID.ToLowerInvariant(), this);
								m_Applications.Add(setting);
							}
							// Passing i < 0 makes Load raise SettingsAdded for new entries and
							// SettingsChanged for existing ones. A new entry that does not become
							// valid is dropped at once, while an existing invalid one is left for
							// the sweep below to unload.
							setting.Load(node, (i < 0));
							if (!setting.Valid && i < 0)
							{
								m_Applications.Remove(setting);
							}
						}
					}
					else if (node.Name == "credentials")
					{
						// Each credentials element replaces the whole list. A missing or
						// unparsable autocreate value falls back to All. Roles go through
						// Enum.Parse, so a comma-separated list of DbRole names combines flags.
						m_Credentials = new List<UserCredential>();
						foreach (XmlNode cr in node.ChildNodes)
						{
							var user = ConfigurationHandler.AttributeValue(cr, "key", (string)null);
							var password = ConfigurationHandler.AttributeValue(cr, "credential", (string)null);
							var roles = ConfigurationHandler.AttributeValue(cr, "roles", (string)null);
							AutoCreateLevel autoCreateLevel;
							var autoCreateLevelStr = ConfigurationHandler.AttributeValue(cr, "autocreate", (string)null);
							if (!Enum.TryParse<AutoCreateLevel>(autoCreateLevelStr, out autoCreateLevel))
								autoCreateLevel = AutoCreateLevel.All;
							var uc = UserCredential.ParseUserCredential(user, password,
								(DbRole)(Enum.Parse(typeof(DbRole), roles)), autoCreateLevel);
							// When several credentials carry the Reporting role, the last one read
							// becomes the default.
							if (uc.Roles.HasFlag(DbRole.Reporting))
								DefaultReportingCredential = uc;
							m_Credentials.Add(uc);
						}
						if (m_DbManagementAddon != null)
						{
							// The add-on is initialised with the domain id and the full credential
							// list after each credentials element.
							m_DbManagementAddon.Init(Domain.DomainId, m_Credentials);
						}
					}
				}
				// remove invalid
				for (int i = 0; i < m_Applications.Count; i++)
				{
					HttpApplicationSettings setting = m_Applications[i];
					if (!setting.Valid)
					{
						setting.Unload();
						// Decrementing i after RemoveAt means the next entry, which has shifted
						// into this slot, is not skipped.
						m_Applications.RemoveAt(i--);
					}
					else
					{
						// ensure application is exists
						if (setting.Preload)
						{
							// Preloaded applications are checked by reading Application. A null
							// result is only logged, and the entry stays in the list.
							if (setting.Application == null)
							{
								Monitoring.Log("Application should be loaded !");
							}
						}
					}
				}
			}
		}

		public void RemoveApplication(XmlNode config)
		{
			if (config == null)
			{
				Monitoring.Log("While removing application: no configuration provided!", "HttpDomainSettings");
				return;
			}

			// Finds the application by id, ignoring case, unloads it so its SettingsRemoved
			// handlers run, and then drops it. An unknown id is only logged.
			string appID = config.Attributes["id"].Value;

			if (string.IsNullOrEmpty(appID))
			{
				Monitoring.Log("Application id is not set while removing application!", "HttpDomainSettings");
				return;
			}

			int i;
			HttpApplicationSettings setting = null;
			lock (m_Applications)
			{
				for (i = m_Applications.Count - 1; i >= 0; i--)
				{
					if (m_Applications[i].Key.Equals(appID, StringComparison.OrdinalIgnoreCase))
					{
						break;
					}
				}
				if (i >= 0)
				{
					setting = m_Applications[i];
					setting.Unload();
					m_Applications.RemoveAt(i);
				}
				else
				{
					Monitoring.Log(string.Format("Application {0} not found while removing application!", appID), "HttpDomainSettings");
				}
			}
		}

		public void AddOrUpdateApplication(XmlNode config)
		{
			if (config == null)
			{
				Monitoring.Log("While adding application: no configuration provided!", "HttpDomainSettings");
				return;
			}

			string appID = config.Attributes["id"].Value;

			if (string.IsNullOrEmpty(appID))
			{
				Monitoring.Log("Application id is not set while adding application!", "HttpDomainSettings");
				return;
			}

			int i;
			HttpApplicationSettings setting = null;
			lock (m_Applications)
			{
				for (i = m_Applications.Count - 1; i >= 0; i--)
				{
					if (m_Applications[i].Key.Equals(appID, StringComparison.OrdinalIgnoreCase))
					{
						break;
					}
				}
				if (i >= 0)
				{
					setting = m_Applications[i];
				}
				else
				{
					setting = new HttpApplicationSettings(appID.ToLowerInvariant(), this);
					// Marking the entry as plugin-related stops the next XML reload in Prepare
					// from invalidating and unloading it.
					setting.IsPluginRelated = true;
					m_Applications.Add(setting);
				}
				setting.Load(config, (i < 0));
				// An entry left invalid after loading is taken out of the list, whether it was new
				// or already existed.
				if (!setting.Valid)
				{
					m_Applications.Remove(setting);
				}

				// Reading Application here shows whether the application could be started; a null
				// value is logged.
				if (setting.Application == null)
				{
					Monitoring.Log(string.Format("Application {0} cannot be started", appID), "HttpDomainSettings");
				}
			}
		}

		/// <summary>
		/// Returns true only when the id was new to this domain and its application is available.
		/// Updating an existing entry, or an application that cannot be started, gives false.
		/// </summary>
		public bool AddOrUpdateApplication(HttpApplicationCommonSettings config)
		{
			int i;
			HttpApplicationSettings setting = null;

			lock (m_Applications)
			{
				for (i = m_Applications.Count - 1; i >= 0; i--)
				{
					if (m_Applications[i].Key.Equals(config.Id, StringComparison.OrdinalIgnoreCase))
					{
						break;
					}
				}
				if (i >= 0)
				{
					setting = m_Applications[i];
				}
				else
				{
					setting = new HttpApplicationSettings(config.Id.ToLowerInvariant(), this);
					setting.IsPluginRelated = true;
					m_Applications.Add(setting);
				}

				setting.Load(config, (i < 0));

				if (!setting.Valid)
				{
					m_Applications.Remove(setting);
				}

				if (setting.Application == null)
				{
					Monitoring.Log(string.Format("Application {0} cannot be started", config.Id), "HttpDomainSettings");
					return false;
				}
			}

			if (i < 0) return true; // added to domain

			return false;
		}

		public void RemoveApplication(HttpApplicationCommonSettings config)
		{
			if (config == null)
			{
				Monitoring.Log("While removing application: no configuration provided!", "HttpDomainSettings");
				return;
			}

			var appID = config.Id;

			if (string.IsNullOrEmpty(appID))
			{
				Monitoring.Log("Application id is not set while removing application!", "HttpDomainSettings");
				return;
			}

			int i;
			HttpApplicationSettings setting = null;

			lock (m_Applications)
			{
				for (i = m_Applications.Count - 1; i >= 0; i--)
				{
					if (m_Applications[i].Key.Equals(appID, StringComparison.OrdinalIgnoreCase))
					{
						break;
					}
				}
				if (i >= 0)
				{
					setting = m_Applications[i];
					setting.Unload();
					m_Applications.RemoveAt(i);
				}
				else
				{
					Monitoring.Log(string.Format("Application {0} not found while removing application!", appID), "HttpDomainSettings");
				}
			}
		}

		internal override void Unload()
		{
			lock (m_Applications)
			{
				// Drains the list from the front, unloading each application before the domain's
				// own Unload raises SettingsRemoved.
				while (m_Applications.Count > 0)
				{
					HttpApplicationSettings setting = m_Applications[0];
					setting.Unload();
					m_Applications.RemoveAt(0);
				}
			}
			base.Unload();
		}

		public HttpApplicationSettings GetApplicationSettings(string appID)
		{
			lock (m_Applications)
			{
				// Newest entries are checked first and ids are compared ignoring case; no match
				// returns null.
				for (int i = m_Applications.Count - 1; i >= 0; i--)
				{
					if (m_Applications[i].Key.Equals(appID, StringComparison.OrdinalIgnoreCase)) return m_Applications[i];
				}
			}
			return null;
		}

		public HttpApplicationSettings GetApplicationSettingsByServiceId(string serviceId)
		{
			lock (m_Applications)
			{
				for (int i = m_Applications.Count - 1; i >= 0; i--)
				{
					// Returns the first application, searching from the end, whose ServiceIds
					// contain the id, ignoring case.
					for (int j = 0; j < m_Applications[i].ServiceIds.Length; j++)
						if (m_Applications[i].ServiceIds[j].Equals(serviceId, StringComparison.OrdinalIgnoreCase))
							return m_Applications[i];
				}
			}

			return null;
		}

		public NameValueCollection GetServices()
		{
			NameValueCollection services = new NameValueCollection();
			lock (m_Applications)
			{
				for (int i = m_Applications.Count - 1; i >= 0; i--)
				{
					// Service ids that are empty or end with "$" are left out. NameValueCollection
					// keeps several values under one key, so an id shared by two applications
					// lists both application ids.
					for (int j = 0; j < m_Applications[i].ServiceIds.Length; j++)
						if (!string.IsNullOrEmpty(m_Applications[i].ServiceIds[j]) && !m_Applications[i].ServiceIds[j].EndsWith("$"))
							services.Add(m_Applications[i].ServiceIds[j], m_Applications[i].ApplicationID);
				}
			}

			return services;
		}

		public Type SessionType
		{
			get
			{
				return m_SessionType;
			}
		}

		public TimeSpan SessionTimeout
		{
			get
			{
				return m_SessionTimeout;
			}
		}

		public string DefaultApp
		{
			get
			{
				return m_DefaultApp;
			}
		}

		public bool Allow304
		{
			get
			{
				return m_Allow304;
			}
		}

		public int MaxEventsQueueLength
		{
			get
			{
				return m_MaxEventsQueueLength;
			}
		}

		public string ConnectionString
		{
			get
			{
				return m_ConnectionString;
			}
		}

		public string ExtendedConnectionString
		{
			get
			{
				return m_ExtendedConnectionString;
			}
		}

		public string PluginHandler
		{
			get
			{
				return m_PluginHandler;
			}
		}

		public IDbManagementAddon DbManagementAddon
		{
			get { return m_DbManagementAddon; }
		}

		public Data.UserCredential DefaultReportingCredential { get; private set; }

		public IEnumerable<UserCredential> Credentials
		{
			get { return m_Credentials; }
		}

		public new string Name
		{
			get { return m_Name; }
		}

		public new AuthenticationMode Authentication
		{
			// Gives Unset when no authentication attribute was given.
			get { return m_AuthenticationMode.HasValue ? m_AuthenticationMode.Value : AuthenticationMode.Unset; }
		}
	}
}
