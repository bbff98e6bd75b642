/*
 * Acts as the .NET configuration section handler for the application server and exposes static
 * helpers that read typed XML attributes. Create loads the section into this instance. Prepare
 * then routes the child elements: "threading" goes to the threading settings, "monitoring" may
 * replace the shared monitoring instance, and "addons" fills a sorted table of add-on definitions.
 * The AttributeValue overloads fall back to the caller's default whenever an attribute is missing
 * or cannot be converted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Xml;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Addons;

namespace ZalriRex.ApplicationServer.Configuration
{
  public class ConfigurationHandler : BaseSettings, IConfigurationSectionHandler
  {
    /// <summary>
    /// Returns the raw attribute text, with no trimming or conversion, or the default when the
    /// attribute is absent.
    /// </summary>
    public static string AttributeValue( XmlNode Node, string attributeName, string defaultValue )
    {
      if ( Node.Attributes[ attributeName ] != null )
        return Node.Attributes[ attributeName ].Value;
      else
        return defaultValue;
    }

    public static int AttributeValue( XmlNode Node, string attributeName, int defaultValue )
    {
      if ( Node.Attributes[ attributeName ] != null )
        try
        {
          // Values that do not convert, such as "abc" or a number too large for Int32, give the
          // default instead of throwing.
          return Convert.ToInt32( Node.Attributes[ attributeName ].Value );
        }
        catch {}

      return defaultValue;
    }
    public static bool AttributeValue( XmlNode Node, string attributeName, bool defaultValue )
    {
      if ( Node.Attributes[ attributeName ] != null )
        try
        {
          try
          {
            // Accepts "true" or "false" first, in any letter case. Otherwise it tries an integer,
            // where any non-zero value is true. Example: "1" gives true, "0" gives false, and
            // "yes" gives the default.
            return bool.Parse( Node.Attributes[ attributeName ].Value );
          }
          catch {}
          return Convert.ToInt32( Node.Attributes[ attributeName ].Value ) != 0;
        }
        catch {}

      return defaultValue;
    }

    internal override void Prepare( XmlNode xmlNode )
    {
      base.Prepare( xmlNode );

      foreach ( XmlNode node in xmlNode.ChildNodes )
      {
        string nodeName = node.Name;

        // Element names are compared exactly, so only lower-case "threading", "monitoring" and
        // "addons" children are recognised.
        if ( nodeName == "threading" )
          m_ThreadingSettings.Load( node, false );

        if ( nodeName == "monitoring" )
        {
          string type = AttributeValue( node, "type", "" );
          // The created monitoring instance becomes the monitoring of the configuration classes
          // (BaseSettings.Monitoring); a type that fails to create or is no IMonitoring leaves the
          // current one.
          Type monitoringType = Type.GetType( type, false );
          IMonitoring monitoring = null;
          if ( monitoringType != null )
          {
            try
            {
              monitoring = Activator.CreateInstance( monitoringType ) as IMonitoring;
              if ( monitoring != null )
                Monitoring = monitoring;
            }
            catch {}
          }
        }
        if ( nodeName == "addons" )
          m_AddOns.LoadSection( node );
      }
    }

    public class AddOnDefinition
    {
      private string m_Name;
      private Type m_Type;
      private string m_Settings;
      private Dictionary<string, string> m_ExtraSettings;

      /// <summary>
      /// Copies the extra settings into a new dictionary, so later changes to the caller's
      /// dictionary have no effect here. A null argument gives an empty dictionary.
      /// </summary>
      public AddOnDefinition( string name, Type type, string settings,
        IDictionary<string, string> extraSettings )
      {
        m_Name = name;
        m_Type = type;
        m_Settings = settings;
        if ( extraSettings != null )
          m_ExtraSettings = new Dictionary<string, string>( extraSettings );
        else
          m_ExtraSettings = new Dictionary<string, string>();
      }

      public string Name
      {
        get { return m_Name; }
      }

      public Type Type
      {
        get { return m_Type; }
      }

      public string Settings
      {
        get { return m_Settings; }
      }

      /// <summary>
      /// Returns the internal dictionary itself, not a copy.
      /// </summary>
      public Dictionary<string, string> ExtraSettings
      {
        get { return m_ExtraSettings; }
      }
    }

    public class ConfigAddOns
    {
      /// <summary>
      /// Keyed by the add-on name, so AddOns lists the definitions in sorted name order.
      /// </summary>
      private SortedList m_AddOns = new SortedList();

      public ConfigAddOns()
      {
      }

      public void LoadSection( XmlNode section )
      {
        foreach ( XmlNode addonNode in section.ChildNodes )
        {
          string name = addonNode.Name;
          if ( name == "addon" )
          {
            // Only "addon" children that have a "name" attribute are considered. Others are
            // skipped without a log entry.
            if ( AttributeValue( addonNode, "name", null ) != null )
            {
              string key = AttributeValue( addonNode, "name", string.Empty );
              Type type = null;
              try
              {
                // A type name that cannot be resolved gives null, either directly or through the
                // caught exception, and leads to the error log entry below.
                type = Type.GetType( AttributeValue( addonNode, "type", string.Empty ) );
              }
              catch {}

              if ( type != null )
              {
                Dictionary<string, string> extraSettings = new Dictionary<string, string>();

                try
                {
                  // Only "add" children that have both "key" and "value" are read, and their keys
                  // are lower-cased. A repeated key makes Add throw, which the catch swallows: the
                  // pairs already read are kept and the rest are dropped.
                  foreach ( XmlNode node in addonNode.SelectNodes( "add[@key and @value]" ) )
                  {
                    string itemKey = AttributeValue( node, "key", string.Empty );
                    string itemValue = AttributeValue( node, "value", string.Empty );
                    extraSettings.Add( itemKey.ToLowerInvariant(), itemValue );
                  }
                }
                catch { }

                // Unlike the extras above, this Add is not inside a try, so a second add-on with
                // the same name throws out of LoadSection.
                m_AddOns.Add( key, new AddOnDefinition( key, type, AttributeValue( addonNode, "settings", string.Empty ), extraSettings ) );
                Monitoring.Log( "Loaded addon definition for " + key, MonitoringLevel.Information );
              }
              else
              {
                Monitoring.Log( string.Format( "Inaccessible type for addon '{0}'", key ), MonitoringLevel.Error );
              }
            }
          }
        }
      }

      public AddOnDefinition this[ string index ]
      {
        get {
          // Returns null for an unknown name rather than throwing.
          return m_AddOns[ index ] as AddOnDefinition;
        }

      }

      public AddOnDefinition[] AddOns
      {
        get {
          AddOnDefinition[] array = new AddOnDefinition[ m_AddOns.Count ];
          m_AddOns.Values.CopyTo( array, 0 );
          return array;
        }

      }
    }

    /// <summary>
    /// Created when the handler is constructed, so Prepare can load the "threading" element
    /// straight into it.
    /// </summary>
    private ThreadingSettings m_ThreadingSettings = new ThreadingSettings();

    private ConfigAddOns m_AddOns = new ConfigAddOns();

    public ConfigurationHandler()
      : base( string.Empty )
    {
    }

    public ThreadingSettings Threading
    {
      get {
        return m_ThreadingSettings;
      }

    }

    public ConfigAddOns AddOns
    {
      get {
        return m_AddOns;
      }

    }

    /// <summary>
    /// Loads the section into this handler and returns it as the configuration object. The parent
    /// and context arguments are ignored.
    /// </summary>
    public object Create( object parent, object configContext, XmlNode section )
    {
      Load( section, true );
      return this;
    }
  }
}
