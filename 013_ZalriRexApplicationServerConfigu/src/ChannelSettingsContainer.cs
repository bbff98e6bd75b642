/*
 * Keeps the channel list that comes from an XML file with a "channels/channel" layout, and
 * reconciles it on each Reload. Channels are found or created by key in a sorted list, loaded, and
 * announced through NewChannel the first time they load as valid. Channels that end a reload
 * invalid are unloaded, removed and announced through RemoveChannel. Exceptions thrown by either
 * handler are swallowed, so one subscriber cannot stop a reload.
 */
using System;
using System.Collections;
using System.Xml;

namespace ZalriRex.ApplicationServer.Configuration
{
  public class ChannelSettingsContainer : BaseSettingsContainer
  {
    /// <summary>
    /// Kept sorted by key, because the new-entry path re-sorts after each Add, so that BinarySearch
    /// in Reload and GetChannelByKey works.
    /// </summary>
    private ArrayList m_Channels = new ArrayList();

    public SettingsChangedDelegate NewChannel;

    public SettingsChangedDelegate RemoveChannel;

    public ChannelSettingsContainer( string fileName )
      : base( fileName )
    {
    }

    public override void Reload()
    {
      base.Reload();

      XmlDocument doc = new XmlDocument();
      doc.Load( FileName );
      // Only the document returned by XmlLowerCaseTransform.Transform is queried, so the element
      // paths below are written in lower case.
      doc = XmlLowerCaseTransform.Transform( doc );
      XmlNodeList channels = doc.SelectNodes( "channels/channel" );

      // Invalidating every channel first means that any channel missing from the file is still
      // invalid after the loop and is removed below.
      foreach ( ChannelSettings channel in m_Channels )
      {
        channel.Invalidate();
      }

      foreach ( XmlNode channelNode in channels )
      {
        string channelKey = ConfigurationHandler.AttributeValue( channelNode, "key", string.Empty );
        if ( channelKey.Length > 0 )
        {
          int lIndex = m_Channels.BinarySearch( channelKey );

          ChannelSettings channel = null;

          if ( lIndex >= 0 )
          {
            channel = m_Channels[ lIndex ] as ChannelSettings;
          }
          else
          {
            channel = new ChannelSettings( channelKey );
            m_Channels.Add( channel );
            m_Channels.Sort();
          }
          channel.Load( channelNode, lIndex < 0 );
          if ( channel.Valid )
          {
            // Fires only for a channel created in this pass. A channel that already existed and
            // loads again raises no event.
            if ( lIndex < 0 )
            {
              if ( NewChannel != null )
                try
                {
                  NewChannel( channel );
                }
                catch {}
            }
          }
        }
      }
      // The channel is unloaded and removed before RemoveChannel is raised, so handlers receive a
      // channel that is no longer in the list. The i-- keeps the next element from being skipped.
      for ( int i = 0; i < m_Channels.Count; i++ )
      {
        ChannelSettings channel = m_Channels[ i ] as ChannelSettings;
        if ( !channel.Valid )
        {
          channel.Unload();
          m_Channels.RemoveAt( i-- );
          if ( RemoveChannel != null )
            try
            {
              RemoveChannel( channel );
            }
            catch {}
        }
      }
    }

    public ChannelSettings[] Channels
    {
      get {
        return m_Channels.ToArray( typeof( ChannelSettings ) ) as ChannelSettings[];
      }

    }

    /// <summary>
    /// Looks up an exact key only, through BinarySearch on the sorted list, and returns null when
    /// no channel has that key.
    /// </summary>
    public ChannelSettings GetChannelByKey( string key )
    {
      int index = m_Channels.BinarySearch( key );

      if ( index >= 0 )
      {
        return m_Channels[ index ] as ChannelSettings;
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Unloads every channel, removing each from the front of the list, before the base class
    /// disposes.
    /// </summary>
    public override void Dispose()
    {
      while ( m_Channels.Count > 0 )
      {
        ChannelSettings channel = m_Channels[ 0 ] as ChannelSettings;
        channel.Unload();

        m_Channels.RemoveAt( 0 );
      }

      base.Dispose();
    }
  }
}
