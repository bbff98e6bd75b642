/*
 * Keeps a process-wide registry of host names grouped by domain type, each host linked to the
 * BaseDomainSettings instance that registered it and marked valid or invalid. Instance methods
 * pass the instance's own DomainType and the instance itself to private static helpers. Those
 * helpers update two shared sorted lists under one lock: hosts per domain type, and settings
 * instances per "domainType+Key" string. A refresh can call InvalidateHosts, then ValidateHost for
 * each current name, then RemoveInvalidHosts, which drops unmarked hosts and re-registers the
 * instance by id only if any host is still valid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;

namespace ZalriRex.ApplicationServer.Configuration {
  public class BaseDomainSettings : BaseInstanceSettings, IDomainTypeProvider {
    /// <summary>
    /// Outer key is the domain type and inner key is the host name. Both use the default string
    /// comparer, so keys are case-sensitive. Shared by every instance, and locked via this object
    /// together with m_Domains.
    /// </summary>
    private static SortedList<String, SortedList<String, ServerHostInfo>> m_Hosts = new SortedList<String, SortedList<String, ServerHostInfo>>();
    /// <summary>
    /// Keyed by domainType + "+" + settings Key, for example "web+A", which is the form that
    /// GetDomainSettingsById looks up.
    /// </summary>
    private static SortedList<String, BaseDomainSettings> m_Domains = new SortedList<String, BaseDomainSettings>();
    private String m_DomainType;

    /// <summary>
    /// One registry entry. A null owner gives the domain type "any" and leaves DomainSettings null.
    /// </summary>
    private class ServerHostInfo {
      public String Name;
      public String DomainType;
      public BaseDomainSettings DomainSettings;
      public Boolean Valid;
      public ServerHostInfo(String name, BaseDomainSettings domainSettings) {
        Name = name;
        if (domainSettings != null)
          DomainType = domainSettings.DomainType;
        else
          DomainType = "any";
        DomainSettings = domainSettings;
        Valid = true;
      }
    }

    /// <summary>
    /// Orders entries by DomainType and then by Name, ignoring case. When only one side is a
    /// ServerHostInfo, its Name is compared with the other side's ToString().
    /// </summary>
    private class ServerHostComparer : IComparer, IComparer<ServerHostInfo> {
      public Int32 Compare(Object x, Object y) {
        if (x is ServerHostInfo) {
          ServerHostInfo hostX = (ServerHostInfo)x;
          if (y is ServerHostInfo) {
            ServerHostInfo hostY = (ServerHostInfo)y;
            Int32 diff = String.Compare(hostX.DomainType, hostY.DomainType, true);
            if (diff != 0)
              return diff;
            else
              return String.Compare(hostX.Name, hostY.Name, true);
          } else {
            String stry = y.ToString();
            return String.Compare(hostX.Name, stry, true);
          }
        } else if (y is ServerHostInfo) {
          ServerHostInfo hostY = (ServerHostInfo)y;
          if (x is ServerHostInfo) {
            ServerHostInfo hostX = (ServerHostInfo)x;
            Int32 diff = String.Compare(hostX.DomainType, hostY.DomainType, true);
            if (diff != 0)
              return diff;
            else
              return String.Compare(hostX.Name, hostY.Name, true);
          } else {
            String strx = x.ToString();
            return String.Compare(strx, hostY.Name, true);
          }
        } else {
          String strx = x.ToString();
          String stry = y.ToString();
          return String.Compare(strx, stry, true);
        }
      }
      public Int32 Compare(ServerHostInfo x, ServerHostInfo y) {
        Int32 diff = String.Compare(x.DomainType, y.DomainType, true);
        if (diff != 0)
          return diff;
        else
          return String.Compare(x.Name, y.Name, true);
      }
    }

    private static ServerHostComparer m_Comparer = new ServerHostComparer();

    /// <summary>
    /// Marks every host of the type invalid without checking the owner. It uses the indexer rather
    /// than TryGetValue, so an unregistered domain type raises KeyNotFoundException.
    /// </summary>
    private static void InvalidateHosts(String domainType) {
      lock (m_Hosts) {
        SortedList<String, ServerHostInfo> list = m_Hosts[domainType];
        if (list != null) {
          for (Int32 h = 0; h < list.Count; h++) {
            ServerHostInfo settings = list.Values[h];
            settings.Valid = false;
          }
        }
      }
    }
    /// <summary>
    /// Only re-marks an existing entry and never creates one. This differs from the three-argument
    /// overload below.
    /// </summary>
    private static void ValidateHost(String domainType, String name) {
      lock (m_Hosts) {
        SortedList<String, ServerHostInfo> list;
        if (m_Hosts.TryGetValue(domainType, out list)) {
          ServerHostInfo settings;
          if (list.TryGetValue(name, out settings))
            settings.Valid = true;
        }
      }
    }
    /// <summary>
    /// Creates the entry if it is missing. If the whole domain type is missing, AddHost creates the
    /// type's list and the entry together.
    /// </summary>
    private static void ValidateHost(String domainType, String name, BaseDomainSettings domainSettings) {
      lock (m_Hosts) {
        SortedList<String, ServerHostInfo> list;
        if (m_Hosts.TryGetValue(domainType, out list)) {
          ServerHostInfo settings;
          if (!list.TryGetValue(name, out settings)) {
            settings = new ServerHostInfo(name, domainSettings);
            list.Add(name, settings);
          }
          settings.Valid = true;
        } else {
          AddHost(domainType, name, domainSettings);
        }
      }
    }
    private static void InvalidateHost(String domainType, String name) {
      lock (m_Hosts) {
        SortedList<String, ServerHostInfo> list;
        if (m_Hosts.TryGetValue(domainType, out list)) {
          ServerHostInfo settings;
          if (list.TryGetValue(name, out settings))
            settings.Valid = false;
        }
      }
    }
    /// <summary>
    /// A missing type or name is ignored.
    /// </summary>
    private static void RemoveHost(String domainType, String name) {
      lock (m_Hosts) {
        SortedList<String, ServerHostInfo> list;
        if (m_Hosts.TryGetValue(domainType, out list)) {
          if (list.ContainsKey(name))
            list.Remove(name);
        }
      }
    }
    /// <summary>
    /// Replaces any existing entry of the same name, which gives it the new owner and resets Valid
    /// to true.
    /// </summary>
    private static void AddHost(String domainType, String name, BaseDomainSettings domainSettings) {
      lock (m_Hosts) {
        SortedList<String, ServerHostInfo> list;
        if (!m_Hosts.TryGetValue(domainType, out list)) {
          list = new SortedList<String, ServerHostInfo>();
          m_Hosts.Add(domainType, list);
        }
        ServerHostInfo settings = new ServerHostInfo(name, domainSettings);
        if (list.ContainsKey(name)) {
          list.Remove(name);
        }
        list.Add(name, settings);
      }
    }
    /// <summary>
    /// Only touches hosts whose owner has the same Key as the given settings, so other owners
    /// sharing the domain type keep their state.
    /// </summary>
    private static void InvalidateHosts(String domainType, BaseDomainSettings domainSettings) {
      lock (m_Hosts) {
        SortedList<String, ServerHostInfo> list;
        if (m_Hosts.TryGetValue(domainType, out list)) {
          for (Int32 h = 0; h < list.Count; h++) {
            ServerHostInfo settings = list.Values[h];
            if (settings.DomainSettings.Key == domainSettings.Key)
              settings.Valid = false;
          }
        }
      }
    }
    private static void ValidateHosts(String domainType, BaseDomainSettings domainSettings) {
      lock (m_Hosts) {
        SortedList<String, ServerHostInfo> list;
        if (m_Hosts.TryGetValue(domainType, out list)) {
          for (Int32 h = 0; h < list.Count; h++) {
            ServerHostInfo settings = list.Values[h];
            if (settings.DomainSettings.Key == domainSettings.Key)
              settings.Valid = true;
          }
        }
      }
    }
    /// <summary>
    /// Hosts to drop are collected first because removing inside the index loop would shift later
    /// entries and skip them. The count covers this owner's hosts that stay valid.
    /// </summary>
    private static void RemoveInvalidHosts(String domainType, BaseDomainSettings domainSettings) {
      lock (m_Hosts) {
        SortedList<String, ServerHostInfo> list;
        List<String> removeHosts = new List<String>();
        Int32 count = 0;
        if (m_Hosts.TryGetValue(domainType, out list)) {
          for (Int32 h = 0; h < list.Count; h++) {
            ServerHostInfo settings = list.Values[h];
            if (settings.DomainSettings.Key == domainSettings.Key) {
              if (!settings.Valid)
                removeHosts.Add(settings.Name);
              else
                count++;
            }
          }
          foreach (String removeHost in removeHosts) {
            list.Remove(removeHost);
          }
        }
        // The id entry is removed and then re-added only when at least one valid host remains. An
        // owner left with no hosts therefore stops resolving through GetDomainSettingsById.
        String key = domainType + "+" + domainSettings.Key;
        if (m_Domains.ContainsKey(key))
          m_Domains.Remove(key);
        if (count > 0) {
          m_Domains.Add(key, domainSettings);
        }
      }
    }
    /// <summary>
    /// Moves this owner's hosts and its id entry from the old type to the new one. If the old type
    /// has no list, nothing changes, including m_Domains.
    /// </summary>
    private static void ChangeDomainType(String oldDomainType, String newDomainType, BaseDomainSettings domainSettings) {
      lock (m_Hosts) {
        SortedList<String, ServerHostInfo> list;
        List<ServerHostInfo> changedHosts = new List<ServerHostInfo>();
        if (m_Hosts.TryGetValue(oldDomainType, out list)) {
          String oldKey = oldDomainType + "+" + domainSettings.Key;
          if (m_Domains.ContainsKey(oldKey))
            m_Domains.Remove(oldKey);
          String newKey = newDomainType + "+" + domainSettings.Key;
          // SortedList.Add throws if "newType+Key" is already present.
          m_Domains.Add(newKey, domainSettings);
          // Matching hosts are gathered before moving, for the same index-shift reason as in
          // RemoveInvalidHosts.
          for (Int32 h = 0; h < list.Count; h++) {
            ServerHostInfo settings = list.Values[h];
            if (settings.DomainSettings.Key == domainSettings.Key) {
              changedHosts.Add(settings);
            }
          }
          SortedList<String, ServerHostInfo> newList;
          if (!m_Hosts.TryGetValue(newDomainType, out newList)) {
            newList = new SortedList<String, ServerHostInfo>();
            m_Hosts.Add(newDomainType, newList);
          }
          foreach (ServerHostInfo settings in changedHosts) {
            list.Remove(settings.Name);
            // Throws if a host of the same name already exists under the new type.
            newList.Add(settings.Name, settings);
          }
        }
      }
    }

    /// <summary>
    /// Returns the owner of a registered host, valid or not. A null return means the type or the
    /// name is unknown, and it also occurs for an entry created without an owner.
    /// </summary>
    public static BaseDomainSettings GetDomainSettings(String domainType, String name) {
      lock (m_Hosts) {
        SortedList<String, ServerHostInfo> list;
        if (m_Hosts.TryGetValue(domainType, out list)) {
          ServerHostInfo settings;
          if (list.TryGetValue(name, out settings))
            return settings.DomainSettings;
        }
      }
      return null;
    }
    public static BaseDomainSettings GetDomainSettingsById(String domainType, String id) {
      lock (m_Hosts) {
        BaseDomainSettings settings;
        if (m_Domains.TryGetValue(domainType + "+" + id, out settings))
          return settings;
      }
      return null;
    }
    /// <summary>
    /// Checks registration only. A host marked invalid but not yet removed still counts as valid
    /// here.
    /// </summary>
    public static Boolean IsValidDomain(String domainType, String name) {
      lock (m_Hosts) {
        SortedList<String, ServerHostInfo> list;
        if (m_Hosts.TryGetValue(domainType, out list)) {
          return list.ContainsKey(name);
        }
      }
      return false;
    }
    /// <summary>
    /// Assigning m_DomainType directly bypasses the DomainType setter, so nothing is moved in the
    /// registry.
    /// </summary>
    public BaseDomainSettings(String key, String domainType)
      : base(key) {
      m_DomainType = domainType;
    }
    public BaseDomainSettings(String key, String domainType, Boolean autoload)
      : base(key, autoload) {
      m_DomainType = domainType;
    }
    /// <summary>
    /// Leaves DomainType null until it is assigned.
    /// </summary>
    public BaseDomainSettings(String key)
      : base(key) {
    }
    public BaseDomainSettings(String key, Boolean autoload)
      : base(key, autoload) {
    }
    public String DomainType {
      get {
        return m_DomainType;
      }
      set {
        // The first assignment from null moves nothing, since hosts are registered under the
        // current type. A later change moves the registrations before the new value is stored.
        if (m_DomainType != value) {
          if (m_DomainType != null)
            ChangeDomainType(m_DomainType, value, this);
        }
        m_DomainType = value;
      }
    }
    /// <summary>
    /// Each instance method below acts on the current DomainType, so host calls made before
    /// DomainType is assigned pass a null type to the static helpers.
    /// </summary>
    public Boolean IsValidDomain(String name) {
      return IsValidDomain(m_DomainType, name);
    }
    public void AddHost(String name) {
      AddHost(m_DomainType, name, this);
    }
    public void RemoveHost(String name) {
      RemoveHost(m_DomainType, name);
    }
    /// <summary>
    /// Uses the creating overload, so an unknown name is added as a valid host owned by this
    /// instance.
    /// </summary>
    public void ValidateHost(String name) {
      ValidateHost(m_DomainType, name, this);
    }
    public void InvalidateHosts() {
      InvalidateHosts(m_DomainType, this);
    }
    public void ValidateHosts() {
      ValidateHosts(m_DomainType, this);
    }
    public void RemoveInvalidHosts() {
      RemoveInvalidHosts(m_DomainType, this);
    }
  }
}
