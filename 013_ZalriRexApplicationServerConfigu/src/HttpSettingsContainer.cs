/*
 * Keeps the HTTP domain settings read from the http/domain elements of an XML file and reconciles
 * them on every reload. Reload marks every domain invalid, then loads or creates one domain for
 * each element with a non-empty id. It raises the container's Added, Changed or Removed delegates,
 * and finally unloads domains that no longer appear. Handler exceptions are swallowed so that one
 * listener does not stop the pass.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using FileSystemWatcher = System.IO.FileSystemWatcher;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.ApplicationServer.Configuration
{
	public class HttpSettingsContainer : BaseSettingsContainer
	{
		List<HttpDomainSettings> m_Domains = new List<HttpDomainSettings>();

                private IApplicationServer m_ApplicationServer = null;

                public HttpSettingsContainer(string fileName, IApplicationServer applicationServer)
			: base(fileName)
		{
                        m_ApplicationServer = applicationServer;
		}

                public void Reload(IApplicationServer applicationServer)
		{
			XmlDocument xmlFile = LoadXmlDocument(FileName);

			XmlNodeList domains = xmlFile.SelectNodes("http/domain");

			foreach (HttpDomainSettings s in this.m_Domains)
			{
				s.Invalidate();
			}

			foreach (XmlNode xmlNode in domains)
			{
				string domainKey = ConfigurationHandler.AttributeValue(xmlNode, "id", string.Empty);
				if (domainKey.Length > 0)
				{
					int i = -1;
					HttpDomainSettings setting = null;
					i = m_Domains.Count - 1;
					for (; i >= 0; i--)
					{
						if (m_Domains[i].Key.Equals(domainKey, StringComparison.OrdinalIgnoreCase))
						{
							break;
						}
					}
					if (i >= 0)
					{
						setting = m_Domains[i];
					}
					else
					{
                                                setting = new HttpDomainSettings(domainKey, this, applicationServer);
						m_Domains.Add(setting);
					}

					// Load raises the domain's own events, and the container's delegates follow
					// from the result. An existing domain that turns invalid is removed and
					// reported as removed. A new invalid one is dropped without a report. A valid
					// one is reported as added or changed.
					setting.Load(xmlNode, (i < 0));

					if (!setting.Valid)
					{
						m_Domains.Remove(setting);
						if (i >= 0)
						{
							if (SettingsRemoved != null)
							{
								try
								{
									SettingsRemoved(setting);
								}
								catch
								{ }
							}
						}
					}
					else
					{
						if (i < 0)
						{
							if (SettingsAdded != null)
							{
								try
								{
									SettingsAdded(setting);
								}
								catch
								{ }
							}
						}
						else
						{
							if (SettingsChanged != null)
							{
								try
								{
									SettingsChanged(setting);
								}
								catch
								{ }
							}
						}
					}
				}
			}
			// remove invalid
			for (int i = 0; i < this.m_Domains.Count; i++)
			{
				HttpDomainSettings setting = m_Domains[i];
				if (!setting.Valid)
				{
					try
					{
						setting.Unload();
					}
					catch
					{ }
					// Domains not matched by any element with an id are unloaded and reported as
					// removed. Decrementing i after removal means the shifted next entry is not
					// skipped.
					m_Domains.RemoveAt(i--);
					if (SettingsRemoved != null)
					{
						try
						{
							SettingsRemoved(setting);
						}
						catch
						{ }
					}
				}
			}
		}

		public override void Reload()
		{
			base.Reload();
			// The parameterless override reuses the server given to the constructor.
			Reload(m_ApplicationServer);
		}

		public HttpDomainSettings[] Domains
		{
			get
			{
				return this.m_Domains.ToArray();
			}
		}

		public override void Dispose()
		{
			while (m_Domains.Count > 0)
			{
				HttpDomainSettings setting = m_Domains[0];
				setting.Unload();
				m_Domains.RemoveAt(0);
			}
			base.Dispose();
		}
	}

	public class HttpServiceDescription
	{
                internal bool CompatibilityMode = false;
		public HttpServiceDescription()
		{
			// Client settings start as an empty dictionary with room for ten entries.
			ClientSettings = new Dictionary<string, string>(10);
		}

		public string Id { get; internal set; }

		public string ClientType { get; internal set; }

		public IDictionary<string, string> ClientSettings { get; internal set; }
	}
}
