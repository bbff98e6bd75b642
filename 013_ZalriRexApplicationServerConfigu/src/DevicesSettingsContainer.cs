/*
 * Keeps the device settings that come from a "devices/device" XML file, reconciling them on Reload
 * the same way as the channel container: invalidate, load or create by key, announce new valid
 * devices, and drop invalid ones. Lookups by device identifier test each entry's key as a regular
 * expression, in sorted key order. The capability lookup merges the flags of every matching entry,
 * while the other lookups take the first match.
 */
using System;
using System.Collections;
using System.Xml;
using System.Text.RegularExpressions;

namespace ZalriRex.ApplicationServer.Configuration
{
  public class DevicesSettingsContainer : BaseSettingsContainer
  {
    private ArrayList m_Devices = new ArrayList();

    public SettingsChangedDelegate NewDevice;

    public DevicesSettingsContainer( string fileName )
      : base( fileName )
    {
    }

    public override void Reload()
    {
      base.Reload();

      XmlDocument doc = new XmlDocument();
      doc.Load( FileName );
      doc = XmlLowerCaseTransform.Transform( doc );
      XmlNodeList devices = doc.SelectNodes( "devices/device" );

      foreach ( DeviceSettings device in m_Devices )
      {
        device.Invalidate();
      }

      foreach ( XmlNode deviceNode in devices )
      {
        string deviceKey = ConfigurationHandler.AttributeValue( deviceNode, "key", string.Empty );
        if ( deviceKey.Length > 0 )
        {
          int lIndex = m_Devices.BinarySearch( deviceKey );

          DeviceSettings device = null;

          if ( lIndex >= 0 )
          {
            device = m_Devices[ lIndex ] as DeviceSettings;
          }
          else
          {
            device = new DeviceSettings( deviceKey );
            m_Devices.Add( device );
            m_Devices.Sort();
          }
          device.Load( deviceNode, lIndex < 0 );
          // A device that is invalid right after loading is taken out of the list here. Devices
          // that were not in the file at all are removed by the loop after this one.
          if ( !device.Valid )
          {
            m_Devices.Remove( device );
          }
          else
          {
            // NewDevice is raised only for devices created in this pass. Handler exceptions are
            // swallowed.
            if ( lIndex < 0 )
            {
              if ( NewDevice != null )
                try
                {
                  NewDevice( device );
                }
                catch {}
            }
          }
        }
      }
      for ( int i = 0; i < m_Devices.Count; i++ )
      {
        DeviceSettings device = m_Devices[ i ] as DeviceSettings;
        if ( !device.Valid )
        {
          device.Unload();
          m_Devices.RemoveAt( i-- );
        }
      }
    }

    public DeviceSettings[] DeviceSettings
    {
      get {
        return m_Devices.ToArray( typeof( DeviceSettings ) ) as DeviceSettings[];
      }

    }

    /// <summary>
    /// Looks up the exact key string, not a regex match, and returns null when no entry has that
    /// key.
    /// </summary>
    public DeviceSettings GetDeviceSettingsByKey( string key )
    {
      int index = m_Devices.BinarySearch( key );

      if ( index >= 0 )
      {
        return m_Devices[ index ] as DeviceSettings;
      }
      else
      {
        return null;
      }
    }

    public override void Dispose()
    {
      while ( m_Devices.Count > 0 )
      {
        DeviceSettings device = m_Devices[ 0 ] as DeviceSettings;
        device.Unload();

        m_Devices.RemoveAt( 0 );
      }

      base.Dispose();
    }

    /// <summary>
    /// Returns the first matching device's send-only address. Because Regex.Match finds a match
    /// anywhere in the input unless the pattern is anchored, the key "abc" also matches "xxabcxx".
    /// </summary>
    public string GetDeviceSendonlyAddress( string key )
    {
      foreach ( DeviceSettings device in m_Devices )
      {
        Match regexMatch = device.KeyRegEx.Match( key );
        if ( regexMatch.Success )
        {
          return device.SendonlyAddress;
        }
      }
      return null;
    }

    /// <summary>
    /// Combines the flags of all matching devices with OR. Example: one match giving
    /// AllowReferTransfer and another giving HttpInformationExchange yields both. A null key
    /// returns None here, while the other lookups pass the key straight to Regex.Match.
    /// </summary>
    public DeviceCapabilities GetDeviceCapabilities( string key )
    {
      DeviceCapabilities capabilities = DeviceCapabilities.None;
      if ( key != null )
      {
        foreach ( DeviceSettings device in m_Devices )
        {
          Match regexMatch = device.KeyRegEx.Match( key );
          if ( regexMatch.Success )
          {
            capabilities |= device.DeviceCapabilities;
          }
        }
      }

      return capabilities;
    }

    public PopupCapabilities GetDevicePopupCapabilities( string key )
    {
      foreach ( DeviceSettings device in m_Devices )
      {
        Match regexMatch = device.KeyRegEx.Match( key );
        if ( regexMatch.Success )
        {
          return device.PopupCapabilities;
        }
      }

      // Returns 0 when no pattern matches.
      return 0;
    }

    public string GetDeviceAutoAnswerString( string key )
    {
      foreach ( DeviceSettings device in m_Devices )
      {
        Match regexMatch = device.KeyRegEx.Match( key );
        if ( regexMatch.Success )
        {
          return device.AutoAnswerString;
        }
      }

      return null;
    }
  }
}
