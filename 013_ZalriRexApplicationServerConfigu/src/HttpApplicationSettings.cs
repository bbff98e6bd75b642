/*
 * Holds one HTTP application's server settings and lazily creates the IApplication handler they
 * describe. Prepare fills the settings from an XML config node and Load fills them from a plugin
 * settings object. Both set the handler type name first, because reading HandlerType asks the
 * application server's type factory, which may force preload, handler sharing or an authentication
 * mode; the setters called afterwards then refuse to undo those forced values. Both loaders
 * rebuild the service list, split the verb, origin and header lists, and create the handler at
 * once when preload is on. The Application getter and the preload paths all create the handler
 * under a lock on this instance, and Unload drops it so the next access builds it again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;
using System.Xml;

using ZalriRex;
using ZalriRex.ApplicationServer.Diagnostics;
using NCS.Configuration;

namespace ZalriRex.ApplicationServer.Configuration
{
	/// <remarks>
	/// <item>Defines per application configuration for the application server, from config</item>
	/// <item>Per application configuration usually comes from the remote domain, or settings file</item>
	/// </remarks>
	public class HttpApplicationSettings : BaseSettings, IApplicationDefinition
	{
		/// <summary>
		/// Set once by the constructor; used as the fallback for the session key and the XML name,
		/// and passed to IApplication.Load.
		/// </summary>
		private string m_ApplicationID;
		/// <summary>
		/// An empty configured session key is replaced by the application ID after loading.
		/// </summary>
		private string m_SessionID;
		private string m_Name;
		/// <summary>
		/// Resolved again on every read of HandlerType; nothing caches the resulting Type.
		/// </summary>
		private string m_HandlerTypeName;
		private bool m_Preload;
		private bool m_SharedHandler;
		/// <summary>
		/// Set only by a type factory; once true, SetSharedHandler ignores requests to turn sharing
		/// off.
		/// </summary>
		private bool m_MustShareHandler;
		/// <summary>
		/// Zero means debug off; any positive level makes DebugMode true.
		/// </summary>
		private int m_DebugLevel;
		//allows sessionless access to all services on this app
		private bool m_SessionLess;
		/// <summary>
		/// Starts as the domain timeout (constructor) and is replaced only by a configured value.
		/// </summary>
		private TimeSpan m_SessionTimeout = TimeSpan.Zero;
		private bool m_ReuseSessionId = false;
		/// <summary>
		/// Set only by a type factory; once true, SetPreload ignores false.
		/// </summary>
		private bool m_MustPreload = false;
		/// <summary>
		/// Non-null only when a type factory demands a mode; SetAuthentication then keeps that
		/// mode.
		/// </summary>
		private AuthenticationMode? m_MustAuthenticate = null;
		private string m_RedirectOnSessionExpired;
		/// <summary>
		/// Null means unset; both loaders fill it from the domain when neither config nor factory
		/// gave a mode.
		/// </summary>
		private AuthenticationMode? m_AuthenticationMode;

		/// <summary>
		/// Created lazily by InternalLoadApplication and guarded by lock(this); reset to null by
		/// Unload.
		/// </summary>
		private IApplication m_Application;
		/// <summary>
		/// Holds the last Start result, so a false return makes the next Application access call
		/// Start again.
		/// </summary>
		private bool m_ApplicationStarted;
		private bool m_ApplicationLoaded;

		/// <summary>
		/// Allocated once in the constructor and cleared on every load; only Prepare puts entries
		/// into it.
		/// </summary>
		private NameValueCollection m_Settings;
		private HttpDomainSettings m_DomainSettings;

		/// <summary>
		/// Recreated on every load; entries from the serviceid list have CompatibilityMode true,
		/// entries from service child elements have it false.
		/// </summary>
		private List<HttpServiceDescription> m_Services;

		/// <summary>
		/// Verb lists are stored upper-cased and origin and header lists lower-cased; entries are
		/// split on ',' or ';' and not trimmed.
		/// </summary>
		private string[] m_AllowedVerbs;
		private string[] m_MatchRefererOnVerbs;
		private string[] m_AllowedOrigins;
		private string[] m_AllowedHeaders;

		private bool m_IsPluginRelated = false;

		/// <summary>
		/// Holds the config last passed to Load, so the running application can be told both the
		/// old and new settings.
		/// </summary>
		public HttpApplicationCommonSettings PluginSettings { get; set; }
		public bool IsPluginRelated { get { return m_IsPluginRelated; } set { m_IsPluginRelated = value; } }

		/// <summary>
		/// Walks the base-type chain, comparing each open generic definition with the given one;
		/// e.g. typeof(List&lt;&gt;) against List&lt;int&gt; returns true, against object returns
		/// false.
		/// </summary>
		private static bool IsSubclassOfRawGeneric(Type generic, Type toCheck) {
			while (toCheck != null && toCheck != typeof(object)) {
				var cur = toCheck.IsGenericType ? toCheck.GetGenericTypeDefinition() : toCheck;
				if (generic == cur) {
					return true;
				}
				toCheck = toCheck.BaseType;
			}
			return false;
		}

		/// <summary>
		/// Reads HandlerType right after setting the type name so that any factory-forced preload,
		/// sharing or authentication is in place before SetPreload, SetSharedHandler and
		/// SetAuthentication run.
		/// </summary>
		public void Load(HttpApplicationCommonSettings config, bool isNew)
		{
			base.Load(null, isNew);
			Validate();
			m_HandlerTypeName = config.GetPluginType();
			if (HandlerType == null)
			{
				Monitoring.Alert(string.Format(
					"Invalid type for application {0}", m_ApplicationID),
					MonitoringLevel.Error);
			}
			m_DebugLevel = (int)config.Debug;
			m_SessionLess = config.SessionLess;
			m_RedirectOnSessionExpired = config.RedirectOnSessionExpired;
			SetPreload(config.Preload);
			m_SessionID = config.SessionKey;
			m_Name = config.Id;
			m_ReuseSessionId = config.ReuseSessionId;
			SetSharedHandler(config.Shared);
			m_Services = new List<HttpServiceDescription>(50);
			SetAuthentication(config.Authentication);
			// Neither the config nor a factory supplied a mode, so the domain's mode is inherited.
			if (!m_AuthenticationMode.HasValue)
			{
				m_AuthenticationMode = DomainSettings.Authentication;
			}
			// E.g. "a;b,,c" yields three compatibility services a, b and c, all with the same
			// client type.
			var serviceIds = config.ServiceId.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
			var serviceType = config.ServiceClientType;
			foreach (var serviceId in serviceIds)
				if (!string.IsNullOrEmpty(serviceId))
					m_Services.Add(new HttpServiceDescription() { CompatibilityMode = true, Id = serviceId, ClientType = serviceType });

			// The value is in seconds, e.g. 1200 becomes 20 minutes; when absent the previous
			// timeout is kept.
			if (config.SessionTimeout.HasValue) m_SessionTimeout = new TimeSpan(0, 0, config.SessionTimeout.Value);
			if (m_SessionID.Length == 0) m_SessionID = m_ApplicationID;

			// E.g. "get;post" becomes ["GET","POST"]; IsAllowedVerb compares case-insensitively
			// anyway.
			m_AllowedVerbs = config.AllowedVerbs.ToUpper().Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
			m_MatchRefererOnVerbs = config.MatchRefererOnVerbs.ToUpper().Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
			m_AllowedOrigins = config.AllowedOrigins.ToLower().Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
			m_AllowedHeaders = config.AllowedHeaders.ToLower().Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

			// Load adds nothing back, so after a plugin-based load Settings is empty.
			m_Settings.Clear();
			HttpApplicationCommonSettings oldPluginSettings = this.PluginSettings;
			// The swap happens before notifying, so the application sees the new settings already
			// installed.
			this.PluginSettings = config;

			// Only an already created BaseApplication2 is notified; a handler created later reads
			// PluginSettings itself.
			BaseApplication2 appWithPluginSettings = m_Application as BaseApplication2;
			if (appWithPluginSettings != null)
			{
				appWithPluginSettings.InternalPluginSettingsChanged(oldPluginSettings, this.PluginSettings);
			}

			if (m_Preload)
			{
				// Same lock as the Application getter, so preload and first access cannot both
				// create a handler.
				lock (this)
				{
					InternalLoadApplication();
				}
			}
		}

		/// <summary>
		/// Initializes new parameters using defaults
		/// </summary>
		/// <param name="applicationID"></param>
		/// <param name="domainSettings"></param>
		public HttpApplicationSettings(string applicationID, HttpDomainSettings domainSettings) : base(applicationID)
		{
			m_ApplicationID = applicationID;
			m_Settings = new NameValueCollection();
			m_DomainSettings = domainSettings;
			m_SessionTimeout = domainSettings.SessionTimeout;
		}

		/// <summary>
		/// Gets the application ID
		/// </summary>
		public string ApplicationID
		{
			get { return m_ApplicationID; }
		}

		/// <summary>
		/// Gets the session ID
		/// </summary>
		public string SessionID
		{
			get { return m_SessionID; }
		}

		/// <summary>
		/// Gets the application name
		/// </summary>
		public string Name
		{
			get { return m_Name; }
		}

		/// <summary>
		/// Gets the application domain
		/// </summary>
		public IDomain Domain
		{
			get { return m_DomainSettings.Domain; }
		}

		public string[] ServiceIds {
			// Returns only ids that came from the serviceid list, not from service child elements.
			get { return m_Services.Where(sd => sd.CompatibilityMode).Select(sd => sd.Id).ToArray(); }
		}
	
		public string ServiceClientType
		{
			get
			{
				// Returns the client type of the first compatibility service, or an empty string
				// when there is none.
				var service = m_Services.FirstOrDefault(sd => sd.CompatibilityMode);
				if (service != null) return service.ClientType; else return string.Empty;
			}
		}

		/// <summary>
		/// Internal use only
		/// </summary>
		/// <param name="value"></param>
		internal void SetName(string value)
		{
			m_Name = value;
		}

		/// <summary>
		/// Gets the handler type
		/// </summary>
		public Type HandlerType
		{
			// Reading this property has side effects: a factory may raise m_Preload and
			// m_SharedHandler and overwrite m_AuthenticationMode. Any exception, including a
			// missing "ApplicationServer" entry in the AppDomain data, is swallowed and the type
			// name is tried with Type.GetType instead; a null result is logged.
			get
			{
				Type t = null;
				//prefer factory
				try
				{
					IApplicationServer si = AppDomain.CurrentDomain.GetData("ApplicationServer")
						as IApplicationServer;
					IApplicationServerTypeFactory atf = si.GetTypeFactory(m_HandlerTypeName);
					if (atf != null)
					{
						//determine preloading behaviors
						if (atf is IApplicationServerTypeFactory2)
						{
							m_MustPreload = ((IApplicationServerTypeFactory2)atf).MustPreload;
							// Only raises preload; a factory answering false leaves the current
							// setting alone.
							if (m_MustPreload) m_Preload = true;
						}
						//determine sharing behaviors
						if (atf is IApplicationServerTypeFactory3)
						{
							m_MustShareHandler = ((IApplicationServerTypeFactory3)atf).MustShareHandler;
							if (m_MustShareHandler) m_SharedHandler = true;
						}
						//determine authentication behaviors
						if (atf is IApplicationServerTypeFactory4)
						{
							m_MustAuthenticate = ((IApplicationServerTypeFactory4)atf).MustAuthenticate;
							// Overrides any mode already chosen by configuration or inherited from
							// the domain.
							if (m_MustAuthenticate.HasValue) m_AuthenticationMode = m_MustAuthenticate.Value;
						}
						t = atf.GetRealType();
					}
				}
				catch
				{
				}
				if (t == null)
				{
					try
					{
						t = Type.GetType(m_HandlerTypeName);
					}
					catch
					{
					}
				}
				if (t == null)
				{
					Monitoring.Log("Unable to resolve application type: " + m_HandlerTypeName, MonitoringLevel.Error);
				}
				return t;
			}
		}

		/// <summary>
		/// Gets the preload flag; if true, the application is loaded on startup
		/// </summary>
		public bool Preload
		{
			get { return m_Preload; }
		}

		/// <summary>
		/// Gets the shared handler flag
		/// </summary>
		public bool SharedHandler
		{
			get { return m_SharedHandler; }
		}

		internal void SetPreload(bool value)
		{
			// Turning preload on is always accepted; turning it off is refused only when a factory
			// requires it.
			if (m_MustPreload && !value)
			{
				Monitoring.Log("Cannot reset application preload value when type factory requires preload");
			}
			else
			{
				m_Preload = value;
			}
		}

		internal void SetSharedHandler(bool value)
		{
			if (m_MustShareHandler && !value)
			{
				Monitoring.Log("Cannot reset application shared value when type factory requires sharing handlers");
			}
			else
			{
				m_SharedHandler = value;
			}
		}

		/// <summary>
		/// Gets the x-debug flag
		/// </summary>
		public bool DebugMode
		{
			get { return m_DebugLevel > 0; }
		}

		internal void SetDebugMode(bool value)
		{
			if (value)
			{
				// Keeps an existing positive level, e.g. 3 stays 3, while 0 becomes 1.
				if (m_DebugLevel <= 0) m_DebugLevel = 1;
			}
			else
			{
				m_DebugLevel = 0;
			}
		}

		/// <summary>
		/// Gets the debug level
		/// </summary>
		public int DebugLevel
		{
			get { return m_DebugLevel; }
		}

		internal void SetDebugLevel(int value)
		{
			m_DebugLevel = value;
		}

		/// <summary>
		/// Gets SessionLess flag
		/// </summary>
		public bool SessionLess
		{
			get { return m_SessionLess; }
		}

		internal void SetSessionLess(bool value)
		{
			m_SessionLess = value;
		}

		/// <summary>
		/// Gets RedirectOnSessionExpired
		/// </summary>
		public string RedirectOnSessionExpired
		{
			get { return m_RedirectOnSessionExpired; }
		}

		/// <summary>
		/// Gets session timeout override
		/// </summary>
		public TimeSpan SessionTimeout
		{
			get { return m_SessionTimeout; }
		}

		/// <summary>
		/// Gets reuse session id flag
		/// </summary>
		public bool ReuseSessionId
		{
			get { return m_ReuseSessionId; }
		}

		internal void SetRedirectOnSessionExpired(string value)
		{
			m_RedirectOnSessionExpired = value;
		}

		/// <summary>
		/// Gets the authentication mode to use
		/// </summary>
		public AuthenticationMode Authentication
		{
			// Falls back to CurrentDomain when no mode was ever set.
			get { return m_AuthenticationMode.HasValue ? m_AuthenticationMode.Value : AuthenticationMode.CurrentDomain; }
		}

		internal void SetAuthentication(AuthenticationMode? value)
		{
			// With a forced mode every value is ignored, but only a differing non-null value is
			// logged. Without one, null clears the mode.
			if (m_MustAuthenticate.HasValue)
			{
				if (value.HasValue && m_MustAuthenticate.Value != value.Value)
					Monitoring.Log("Cannot reset application authentication value when type factory requires one");
			}
			else
			{
				m_AuthenticationMode = value;
			}
		}
		/// <summary>
		/// Gets the application
		/// </summary>
		public IApplication Application
		{
			get
			{
				// Loads on first access and retries Start until it returns true. If loading left
				// no application, the exception from calling Start is logged and null is returned.
				lock (this)
				{
					if (m_Application == null)
					{
						InternalLoadApplication();
					}
					if (!m_ApplicationStarted)
					{
						try
						{
							m_ApplicationStarted = m_Application.Start();
						}
						catch (Exception ex)
						{
							Monitoring.Log(ex);
						}
					}
				}
				return m_Application;
			}
		}

		/// <summary>
		/// Gets IsApplicationCreator flag; if true, the application was loaded for the first time
		/// </summary>
		public bool IsApplicationCreator
		{
			// True only when this instance's call to IApplication.Load returned true; reusing a
			// cached shared handler leaves it unchanged.
			get { return m_ApplicationLoaded; }
		}

		/// <summary>
		/// Gets ApplicationStarted flag; if true, the application startup process was already completed
		/// </summary>
		public bool ApplicationStarted
		{
			get { return m_ApplicationStarted; }
		}

		/// <summary>
		/// Gets the name-value collection with all the (x) application settings (such as model paths)
		/// </summary>
		public NameValueCollection Settings
		{
			get { return m_Settings; }
		}

		/// <summary>
		/// Gets the domain settings
		/// </summary>
		public HttpDomainSettings DomainSettings
		{
			get { return m_DomainSettings; }
		}

		/// <summary>
		/// Gets the allowed http verbs
		/// </summary>
		public string[] AllowedVerbs
		{
			get { return m_AllowedVerbs; }
		}

		/// <summary>
		/// Gets the verbs that require cooresponding domain request and target referers
		/// </summary>
		public string[] MatchRefererOnVerbs
		{
			get { return m_MatchRefererOnVerbs; }
		}

		/// <summary>
		/// Gets the allowed origins
		/// </summary>
		public string[] AllowedOrigins
		{
			get { return m_AllowedOrigins; }
		}

		/// <summary>
		/// Gets the allowed headers
		/// </summary>
		public string[] AllowedHeaders
		{
			get { return m_AllowedHeaders; }
		}

		/// <summary>
		/// Determines if referer match on domain check is required for this verb
		/// </summary>
		/// <param name="verb"></param>
		/// <returns></returns>
		public bool IsMatchRefererNeeded(string verb)
		{
			// Case-insensitive, so "post" matches a stored "POST".
			for (int i = 0; i < m_MatchRefererOnVerbs.Length; i++)
			{
				if (m_MatchRefererOnVerbs[i].Equals(verb, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Determines if the http verb is allowed
		/// </summary>
		/// <param name="verb"></param>
		/// <returns></returns>
		public bool IsAllowedVerb(string verb)
		{
			for (int i = 0; i < m_AllowedVerbs.Length; i++)
			{
				if (m_AllowedVerbs[i].Equals(verb, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Determines if originating host is allowed
		/// </summary>
		/// <param name="origin"></param>
		/// <returns></returns>
		public bool IsAllowedOrigin(string origin)
		{
			string matching;
			return IsAllowedOrigin(origin, out matching);
		}

		/// <summary>
		/// Determines if originating host is allowed
		/// </summary>
		/// <param name="origin">Origin to check</param>
		/// <param name="matching">Pattern that matched</param>
		public bool IsAllowedOrigin(string origin, out string matching)
		{
			// An empty origin becomes "*", which matches only a "*" entry; with no configured
			// origins every origin is rejected.
			if (string.IsNullOrEmpty(origin)) origin = "*"; //ok: if origin is not specified, force match
			for (int i = 0; i < m_AllowedOrigins.Length; i++)
            {
                if (m_AllowedOrigins[i] == "*" || OriginMatches(origin, m_AllowedOrigins[i])) // since '*' is not a valid char, it can be used for any/'all' matching
				{
					matching = m_AllowedOrigins[i];
					return true;
				}
			}
			matching = null;
			return false;
		}

		/// <summary>
		/// Matches an origin against a configured pattern; a pattern prefix only matches up to a host boundary
		/// </summary>
		private static bool OriginMatches(string origin, string pattern)
		{
			if (string.IsNullOrEmpty(pattern) || !origin.StartsWith(pattern, StringComparison.OrdinalIgnoreCase))
				return false;
			if (origin.Length == pattern.Length || pattern[pattern.Length - 1] == '/')
				return true;
			char next = origin[pattern.Length];
			return next == ':' || next == '/';
		}

		/// <summary>
		/// Determines if an header is allowed
		/// </summary>
		/// <param name="header"></param>
		/// <returns></returns>
		public bool IsAllowedHeader(string header)
		{
			// With the XML default "*", any header is accepted.
			for (int i = 0; i < m_AllowedHeaders.Length; i++)
            {
                if (m_AllowedHeaders[i] == "*" || m_AllowedHeaders[i].Equals(header, StringComparison.OrdinalIgnoreCase))// since '*' is not a valid char, it can be used for any/'all' matching
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Same order as Load: the type name is read and HandlerType resolved before the flag
		/// setters, so factory-forced values hold.
		/// </summary>
		internal override void Prepare(XmlNode xmlNode)
		{
			base.Prepare(xmlNode);
			m_HandlerTypeName = ConfigurationHandler.AttributeValue(xmlNode, "type", string.Empty);
			if (HandlerType == null)
			{
				Monitoring.Alert(string.Format(
					"Invalid type for application {0}", m_ApplicationID),
					MonitoringLevel.Error);
			}
			// A non-negative number is used as the level; otherwise the attribute is read again as
			// a boolean mapped to level 1 or 0.
			int dlevel = ConfigurationHandler.AttributeValue(xmlNode, "debug", -1);
			if (dlevel < 0)
			{
				m_DebugLevel = ConfigurationHandler.AttributeValue(xmlNode, "debug", false) ? 1 : 0;
			}
			else
			{
				m_DebugLevel = dlevel;
			}
			m_SessionLess = ConfigurationHandler.AttributeValue(xmlNode, "sessionless", false);
			m_RedirectOnSessionExpired = ConfigurationHandler.AttributeValue(xmlNode, "redirectonsessionexpired", "");
			SetPreload(ConfigurationHandler.AttributeValue(xmlNode, "preload", false));
			m_SessionID = ConfigurationHandler.AttributeValue(xmlNode, "sessionkey", string.Empty);
			m_Name = ConfigurationHandler.AttributeValue(xmlNode, "name", m_ApplicationID);
			m_ReuseSessionId = ConfigurationHandler.AttributeValue(xmlNode, "reusesessionid", false);
			SetSharedHandler(ConfigurationHandler.AttributeValue(xmlNode, "shared", false));
			m_Services = new List<HttpServiceDescription>(50);
			string amode = ConfigurationHandler.AttributeValue(xmlNode, "authentication", "");
			// Enum.Parse is case-sensitive and throws on an unknown name, and nothing here catches
			// it.
			SetAuthentication(amode == "" ? null as AuthenticationMode? : Enum.Parse(typeof(AuthenticationMode), amode) as AuthenticationMode?);
			if (!m_AuthenticationMode.HasValue)
			{
				m_AuthenticationMode = DomainSettings.Authentication;
			}
			var serviceIds = ConfigurationHandler.AttributeValue(xmlNode, "serviceid", "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
			var serviceType = ConfigurationHandler.AttributeValue(xmlNode, "serviceclienttype", "");
			foreach (var serviceId in serviceIds)
				if (!string.IsNullOrEmpty(serviceId))
					m_Services.Add(new HttpServiceDescription() { CompatibilityMode = true, Id = serviceId, ClientType = serviceType });
			int stimeout = ConfigurationHandler.AttributeValue(xmlNode, "sessiontimeout", 0);
			// Only a positive value overrides the domain timeout.
			if (stimeout > 0) m_SessionTimeout = new TimeSpan(0, 0, stimeout);
			if (m_SessionID.Length == 0) m_SessionID = m_ApplicationID;

			// Defaults: verbs GET and POST, no referer-checked verbs, no origins, any header.
			m_AllowedVerbs = ConfigurationHandler.AttributeValue(
				xmlNode, "allowedverbs", "GET;POST").ToUpper().Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
			m_MatchRefererOnVerbs = ConfigurationHandler.AttributeValue(
				xmlNode, "matchrefereronverbs", "").ToUpper().Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
			m_AllowedOrigins = ConfigurationHandler.AttributeValue(
				xmlNode, "allowedorigins", "").ToLower().Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
			m_AllowedHeaders = ConfigurationHandler.AttributeValue(
				xmlNode, "allowedheaders", "*").ToLower().Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

			m_Settings.Clear();
			// "add" children go into Settings with Set, so a repeated key keeps the last value.
			foreach (XmlNode node in xmlNode.ChildNodes)
			{
				if (node.Name == "add")
				{
					string key = ConfigurationHandler.AttributeValue(node, "key", string.Empty);
					if (key.Length > 0)
					{
						m_Settings.Set(key, ConfigurationHandler.AttributeValue(node, "value", string.Empty));
					}
				}
				else if (node.Name == "service" && ConfigurationHandler.AttributeValue(node, "id", (string)null) != null)
				{
					string serviceId = ConfigurationHandler.AttributeValue(node, "id", string.Empty);
					if (serviceId.Length > 0)
					{
						HttpServiceDescription serviceDescription = new HttpServiceDescription()
						{
							Id = serviceId,
							CompatibilityMode = false, //hardcoding for this use case, for IFrameApplicationServiceController
							ClientType = ConfigurationHandler.AttributeValue(node, "clienttype", string.Empty),
						};
						// Don't use node, use default node
						foreach (XmlNode sn in xmlNode.ChildNodes)
						{
							if (sn.Name == "add")
							{
								string key = ConfigurationHandler.AttributeValue(sn, "key", string.Empty);
								if (key.Length > 0)
								{
									serviceDescription.ClientSettings.Add(key, ConfigurationHandler.AttributeValue(sn, "value", string.Empty));
								}
							}
						}
						m_Services.Add(serviceDescription);
					}
				}
				else if (node.NodeType == XmlNodeType.Element) // backward compatible with custom plugin settings
				{
					// Other elements store their non-blank text under the element name and each
					// attribute under "name.attribute"; Add joins repeated keys into one
					// comma-separated value.
					string value = node.InnerText;
					if (!string.IsNullOrEmpty(value) && value.Trim() != "")
						m_Settings.Add(node.Name, value);
					if (node.Attributes != null)
					{
						foreach (XmlAttribute attr in node.Attributes)
						{
							m_Settings.Add(node.Name + "." + attr.Name, attr.Value);
						}
					}
				}
			}
			// Runs after all services and settings are read, so the handler's Load sees complete
			// settings.
			if (m_Preload)
			{
				lock (this)
				{
					InternalLoadApplication();
				}
			}
		}

		/// <summary>
		/// Callers hold lock(this). Shared handlers are cached per handler type full name in a
		/// SortedList stored on the domain, so all applications of one type get one instance. A
		/// constructor taking the domain and settings is tried first, then the parameterless one.
		/// Any failure is logged and alerted, not rethrown.
		/// </summary>
		private void InternalLoadApplication()
		{
			if (m_Application == null)
			{
				try
				{
					if (m_SharedHandler)
					{
						SortedList<string, IApplication> handlers =
							m_DomainSettings.Domain["SharedHttpApplicationHandlers"]
							as SortedList<string, IApplication>;
						if (handlers == null)
						{
							handlers = new SortedList<string, IApplication>();
							m_DomainSettings.Domain.Add("SharedHttpApplicationHandlers", handlers);
						}
						// Serializes creation across applications that share the handler list,
						// which lock(this) alone cannot do.
						lock (handlers)
						{
							if (handlers.ContainsKey(HandlerType.FullName))
							{
								m_Application = handlers[HandlerType.FullName];
								// A cached handler is treated as already started and is neither
								// loaded nor started again by this instance.
								m_ApplicationStarted = true;
							}
							else
							{
								try
								{
									m_Application = Activator.CreateInstance(
										HandlerType, m_DomainSettings.Domain, m_DomainSettings) 
										as IApplication;
								}
								catch
								{
									m_Application = Activator.CreateInstance(HandlerType) as IApplication;
								}
								m_ApplicationLoaded = m_Application.Load(m_ApplicationID, this);
								handlers.Add(HandlerType.FullName, m_Application);
							}
						}
					}
					else
					{
						if (HandlerType == null)
						{
						}
						try
						{
							m_Application = Activator.CreateInstance(
								HandlerType, m_DomainSettings.Domain, m_DomainSettings) as IApplication;
						}
						catch
						{
							m_Application = Activator.CreateInstance(HandlerType) as IApplication;
						}
						m_ApplicationLoaded = m_Application.Load(m_ApplicationID, this);
						// Only the domain's plugin handler application is given the application
						// server reference, and only after a successful Load.
						if (m_ApplicationLoaded && m_Application.ApplicationID == m_DomainSettings.PluginHandler)
						{
							(m_Application as IPluginHandler).CrAppServer = m_DomainSettings.ApplicationServer;
						}
					}
				}
				catch (Exception ex)
				{
					Monitoring.Log(ex);
					Monitoring.Alert(string.Format(
						"Error loading application {0}", m_ApplicationID),
						MonitoringLevel.Error);
				}
			}
		}

		/// <summary>
		/// Errors from the handler's Unload are ignored; clearing the handler and the started flag
		/// makes the next Application access create and start a new one.
		/// </summary>
		internal override void Unload()
		{
			base.Unload();
			try
			{
				if (m_Application != null)
					m_Application.Unload();
			}
			catch
			{
			}
			m_Application = null;
			m_ApplicationStarted = false;
		}
	}
}
