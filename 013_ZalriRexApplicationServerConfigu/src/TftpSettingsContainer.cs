/*
 * Tracks TFTP domain settings read from the "tftp" XML file, matched by case-insensitive id.
 * Reload marks all known domains invalid, reloads or creates one per id, then unloads and removes
 * any left invalid, raising added, changed and removed events. Dispose unloads everything without
 * raising events.
 */
namespace ZalriRex.ApplicationServer.Configuration {
  using System;
	using System.Xml;

  using System.CodeDom;
  using System.Collections.Generic;
  using System.Configuration;
	
	using ZalriRex;

  using ZalriRex.Core;

  public class TftpDomainSettings : BaseDomainSettings {

    TftpSettingsContainer m_SettingsContainer;

    System.Type m_ProcessorType;
    string m_LocalRoot;
    RegexStringValidator m_ClientMatch;

    public TftpDomainSettings(string key, TftpSettingsContainer settingsContainer) : base(key) {
      m_SettingsContainer = settingsContainer;
    }

    internal override void Prepare(System.Xml.XmlNode xmlNode) {
      base.Prepare (xmlNode);

      string serverType = ConfigurationHandler.AttributeValue(xmlNode, "type", string.Empty);
      // A null default lets a missing clientmatch attribute be told apart from an empty one; when
      // it is missing, ClientMatch stays null.
      string clientMatch = ConfigurationHandler.AttributeValue(xmlNode, "clientmatch", (string)null);

      // Without a localroot attribute the root defaults to .\tftp, a path relative to the working
      // directory.
      m_LocalRoot = ConfigurationHandler.AttributeValue(xmlNode, "localroot", ".\\tftp");

      m_ClientMatch = clientMatch == null ? null : new RegexStringValidator(clientMatch);
      // The processor type comes from the type factory of the application server stored in the
      // AppDomain data. Any failure, including no server being stored or an unknown type, is
      // swallowed and leaves the previous value, which is null on first load.
      try {
        IApplicationServer server = AppDomain.CurrentDomain.GetData("ApplicationServer") as IApplicationServer;
        m_ProcessorType = server.GetTypeFactory(serverType).GetRealType();
      } catch { }
    }

    public System.Type ProcessorType {
      get { return m_ProcessorType; }
    }

    public RegexStringValidator ClientMatch {
      get { return m_ClientMatch; }
    }

    public string LocalRoot {
      get { return m_LocalRoot; }
    }
  }

  public class TftpSettingsContainer : BaseSettingsContainer {
    private List<TftpDomainSettings> m_Domains = new List<TftpDomainSettings>();

    public TftpSettingsContainer(string fileName) : base(fileName) {
    }

    public override void Reload() {
      base.Reload();

      XmlDocument config = LoadXmlDocument(FileName);
      XmlNodeList domainsNode = config.SelectNodes("tftp/domain");

      // Invalidate all servers...
      foreach(TftpDomainSettings domain in m_Domains) {
        domain.Invalidate();
      }

      // Parse all the server settings, and add them into the list...
      foreach(XmlNode node in domainsNode) {
        // Domains are identified by an id attribute; elements with an empty id are skipped.
        string id = ConfigurationHandler.AttributeValue(node, "id", string.Empty);

        if (id.Length > 0) {
          int index = -1;
          TftpDomainSettings domainSettings = null;

          // Linear search from the end, comparing ids while ignoring case, so no sorting is
          // needed; index ends at -1 when nothing matches.
          index=m_Domains.Count-1;
          for(;index>=0;index--) {
            if (m_Domains[index].Key.Equals(id, StringComparison.OrdinalIgnoreCase))
              break;
          }

          // If the item exists, then we can override all it's runtime settings.
          if (index >= 0) {
            domainSettings = m_Domains[index];
          }
          else {
            domainSettings = new TftpDomainSettings(id, this);
            m_Domains.Add(domainSettings);
          }

          domainSettings.Load(node, index < 0);

          // An entry that fails to load is dropped at once, and its removal is only announced if
          // it existed before this reload.
          if (!domainSettings.Valid) {
            m_Domains.Remove(domainSettings);

            if (index >= 0) {
              // Raise the settings removed event...
              if (SettingsRemoved != null) {
                // Handler exceptions are swallowed so the rest of the reload still runs.
                try {
                  SettingsRemoved(domainSettings);
                }
                catch { }
              }
            }
          }
          else {
            if (index < 0) {
              // Raise the settings added event...
              if (SettingsAdded != null) {
                try {
                  SettingsAdded(domainSettings);
                }
                catch { }
              }
            }
            else {
              // Raise the settings changed event...
              if (SettingsChanged != null) {
                try {
                  SettingsChanged(domainSettings);
                }
                catch { }
              }
            }
          }
        }
      }

      // Now we remove all the items...
      for(int i=0;i<m_Domains.Count;i++) {
        TftpDomainSettings domainSettings = m_Domains[i];
        if (!domainSettings.Valid) {
          // Now we unload...
          domainSettings.Unload();

          // Domains missing from the file are still invalid here; i-- re-checks the element that
          // moved into this slot.
          m_Domains.RemoveAt(i--);

          // Raise the settings removed event...
          if (SettingsRemoved != null) {
            try {
              SettingsRemoved(domainSettings);
            }
            catch { }
          }
        }
      }
    }

    public TftpDomainSettings[] Domains {
      // Returns a copy, so a caller's array is unaffected by later reloads.
      get { return m_Domains.ToArray(); }
    }

    public override void Dispose() {
      // Domains are unloaded and removed from the front until the list is empty; no
      // SettingsRemoved event is raised here.
      while(m_Domains.Count>0) {
        TftpDomainSettings domain = m_Domains[0];

        domain.Unload();
        m_Domains.RemoveAt(0);
      }

      base.Dispose ();
    }
  }
}
