/*
 * Keeps a sorted list of SIP domain settings in step with the "sip" XML file. Reload marks every
 * known entry invalid, reloads or creates one entry per keyed domain element, then drops whatever
 * is still invalid, raising added, changed or removed events as it goes. The compact-header switch
 * is static, so every container shares it.
 */
namespace ZalriRex.ApplicationServer.Configuration {
  using System;
  using System.Xml;
  using System.Configuration;
  using System.Collections;

  using ZalriRex.Core;

  public class SipSettingsContainer : BaseSettingsContainer {

    static bool m_CompactHeaders = false;
    public  static bool CompactHeaders {
      get { return m_CompactHeaders; }
      set { m_CompactHeaders = value; }
    }
    private ArrayList m_Servers = new ArrayList();

    ChannelSettingsContainer m_Channels = null;

    public SipSettingsContainer(string fileName, ChannelSettingsContainer channels) : base(fileName) {
      m_Channels = channels;
    }

    public override void Reload() {
      base.Reload();

      XmlDocument config = LoadXmlDocument(FileName);

      XmlNodeList domainsNode=null;

      // Any failure reading the attribute is ignored, leaving CompactHeaders at its previous
      // value.
      try {
        XmlNode sipNode = config.SelectSingleNode("sip");
        if (sipNode != null) {
          m_CompactHeaders = ConfigurationHandler.AttributeValue(sipNode, "compactHeaders", false);
        }
      } catch { }

      domainsNode = config.SelectNodes("sip/domain");

      // Invalidate all servers...
      foreach (SipServerSettings server in m_Servers) {
        server.Invalidate();
      }

      // Parse all the server settings, and add them into the array list...
      foreach (XmlNode node in domainsNode) {
        // Domain elements with a missing or empty key are skipped entirely.
        string key = ConfigurationHandler.AttributeValue(node, "key", string.Empty);

        if (key.Length > 0) {
          // BinarySearch only works while the list stays sorted, which is why every Add below is
          // followed by Sort. A key repeated in the same file finds the entry made earlier and is
          // treated as a change.
          int existingIndex = m_Servers.BinarySearch(key);
          SipServerSettings serverSettings = null;

          // If the item exists, then we can override all it's runtime settings.
          if (existingIndex >= 0) {
            serverSettings = m_Servers[existingIndex] as SipServerSettings;
          }
          else {
            serverSettings = new SipServerSettings(key, m_Channels);
            m_Servers.Add(serverSettings);
            m_Servers.Sort();
          }

          serverSettings.Load(node, existingIndex < 0);

          // An entry that fails to load is dropped at once, and its removal is only announced if
          // it existed before this reload, so subscribers never see a new entry that failed.
          if (!serverSettings.Valid) {
            m_Servers.Remove(serverSettings);
            if (existingIndex >= 0) {
              // Raise the settings removed event...
              if (SettingsRemoved != null) {
                // Handler exceptions are swallowed so one failing subscriber cannot stop the
                // reload.
                try {
                  SettingsRemoved(serverSettings);
                }
                catch { }
              }
            }
          }
          else {
            if (existingIndex < 0) {
              // Raise the settings added event...
              if (SettingsAdded != null) {
                try {
                  SettingsAdded(serverSettings);
                }
                catch { }
              }
            }
            else {
              // Raise the settings changed event...
              if (SettingsChanged != null) {
                try {
                  SettingsChanged(serverSettings);
                }
                catch { }
              }
            }
          }
        }
      }

      // Now we remove all the items...
      for (int i = 0; i < m_Servers.Count; i++) {
        SipServerSettings serverSettings = m_Servers[i] as SipServerSettings;
        if (!serverSettings.Valid) {
          // Now we unload...
          serverSettings.Unload();

          // Entries still invalid here were not in the file; i-- keeps the loop on the element
          // that slid into this slot.
          m_Servers.RemoveAt(i--);

          // Raise the settings removed event...
          if (SettingsRemoved != null) {
            try {
              SettingsRemoved(serverSettings);
            }
            catch { }
          }
        }
      }
      
    }

    public SipServerSettings[] Servers {
      get { return (SipServerSettings[])m_Servers.ToArray(typeof(SipServerSettings)); }
    }

    public override void Dispose() {
      // Each server is unloaded, removed from the front and announced as removed before the base
      // container is disposed.
      while(m_Servers.Count>0) {
        SipServerSettings server = m_Servers[0] as SipServerSettings;

        server.Unload();
        m_Servers.RemoveAt(0);

        if (SettingsRemoved != null) {
          try {
            SettingsRemoved(server);
          }
          catch { }
        }
      }
      
      base.Dispose ();
    }
  }
}
