/*
 * Holds the settings of one network channel, read from a channel XML element, plus that channel's
 * connected-client performance counters. Prepare fills every field from the element's attributes
 * and falls back to a default when an attribute is missing or unusable. It then keeps the child
 * protocol list in step with the element across reloads: existing protocols are invalidated, the
 * ones still present are reloaded, and any that stay invalid are unloaded and dropped. At run
 * time, GetProtocolSettings uses that sorted list to pick the protocol entry for a key whose
 * origin check accepts the sender.
 */
using System;
using System.Net;
using System.Xml;
using System.Collections;
using ZalriRex.ApplicationServer.Net;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters;
using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.ApplicationServer.Configuration
{
  public class ChannelSettings : BaseSettings
  {
    /// <summary>
    /// Binds the class-wide counters under the name "Total". A failure is only traced, so the
    /// counter fields can stay null, which is why the increment and decrement methods test for
    /// null.
    /// </summary>
    static ChannelSettings()
    {
      try
      {
        ChannelCounters.Bind( typeof( ChannelSettings ), "Total", true );
      }
      catch ( Exception ex )
      {
        System.Diagnostics.Trace.WriteLine( (ex.InnerException ?? ex).ToString() );
      }

    }

    /// <summary>
    /// Binds this instance's own counters under the channel key. As in the static constructor, a
    /// failure is traced rather than thrown.
    /// </summary>
    public ChannelSettings( string key )
      : base( key )
    {
      try
      {
        ChannelCounters.Bind( this, key, true );
      }
      catch ( Exception ex )
      {
        System.Diagnostics.Trace.WriteLine( (ex.InnerException ?? ex).ToString() );
      }

    }

    /// <summary>
    /// Stays IPAddress.Any until Prepare resolves an "address" attribute to an IPv4 address.
    /// </summary>
    private IPAddress m_Address = IPAddress.Any;
    private IPAddress m_PublicAddress = IPAddress.None;
    private string m_PrivatePrefix;
    private int m_Port;
    private int m_PublicPort;
    private bool m_Udp;
    private Type m_ChannelType;
    private int m_Timeout;
    private int m_OutboundPort;
    private int m_SendBufferLength;
    private int m_ReceiveBufferLength;
    private bool m_ReceiveQueued;
    private Type m_LineProcessorType;
    /// <summary>
    /// Kept sorted, because the new-entry path re-sorts after each Add, so that BinarySearch in
    /// Prepare and GetProtocolSettings finds entries.
    /// </summary>
    private ArrayList m_Protocols = new ArrayList();
    private ArrayList m_Contacts = new ArrayList();
    private bool m_QuickSend;
    private bool m_SecureCookies;
    private bool m_HttpOnlyCookies;
    private int m_ClientsPerThread;
    private string m_TrustKey;
    private int m_ToS = 0;

    private static PerformanceCounter TotalConnectedClientCounter;
    private PerformanceCounter ConnectedClientCounter;

    /// <summary>
    /// Each call is expected to be paired with a later ClientCounterDecrement, so that both the
    /// per-channel and the total counts return to their earlier values.
    /// </summary>
    public void ClientCounterIncrement()
    {
      if ( ConnectedClientCounter != null )
        ConnectedClientCounter.Increment();
      if ( TotalConnectedClientCounter != null )
        TotalConnectedClientCounter.Increment();
    }

    public void ClientCounterDecrement()
    {
      if ( ConnectedClientCounter != null )
        ConnectedClientCounter.Decrement();
      if ( TotalConnectedClientCounter != null )
        TotalConnectedClientCounter.Decrement();
    }

    public IPAddress PrivateAddress
    {
      get {
        return m_Address;
      }

    }

    public int PrivatePort
    {
      get {
        return m_Port;
      }

    }

    public int OutboundPort
    {
      get {
        return m_OutboundPort;
      }

    }

    public IPAddress PublicAddress
    {
      get {
        return m_PublicAddress;
      }

    }

    public string TrustKey
    {
      get {
        return m_TrustKey;
      }

    }

    public bool IsPrivate( string address )
    {
      if ( m_PrivatePrefix == null )
        return false;
      return address.StartsWith( m_PrivatePrefix );
    }

    public int PublicPort
    {
      get {
        return m_PublicPort;
      }

    }

    public string PublicSentBy
    {
      get {
        // Combines the two public values as "address:port". If "publicaddress" or "publicport" is
        // absent, the private address or port takes their place.
        return PublicAddress + ":" + PublicPort;
      }

    }

    public string PrivateSentBy
    {
      get {
        return PrivateAddress + ":" + PrivatePort;
      }

    }

    public bool Udp
    {
      get {
        return m_Udp;
      }

    }

    public Type ChannelType
    {
      get {
        return m_ChannelType;
      }

    }

    public int Timeout
    {
      get {
        return m_Timeout;
      }

    }
    public int SendBuffer
    {
      get {
        return m_SendBufferLength;
      }

    }

    public int ReceiveBuffer
    {
      get {
        return m_ReceiveBufferLength;
      }

    }

    public bool ReceiveQueued
    {
      get {
        return m_ReceiveQueued;
      }

    }

    public Type LineProcessorType
    {
      get {
        return m_LineProcessorType;
      }

    }

    /// <summary>
    /// Builds a new array on each call, so callers cannot change the internal list through it.
    /// </summary>
    public ProtocolSettings[] Protocols
    {
      get {
        return (m_Protocols.ToArray( typeof( ProtocolSettings ) ) as ProtocolSettings[]);
      }
    }

    /// <summary>
    /// Returns the first entry with this key, compared case-insensitively, whose AllowSource
    /// accepts the source endpoint, and passes out that entry's OriginValidation. It returns null,
    /// with originValidation null, when no entry has the key or none accepts the source.
    /// </summary>
    public ProtocolSettings GetProtocolSettings( string protocolKey, EndPoint source, out OriginValidation originValidation )
    {
      originValidation = null;

      int lIndex = m_Protocols.BinarySearch( protocolKey.ToLower() );
      // BinarySearch can land on any one of several adjacent entries with equal keys. The two
      // loops below widen the range to all of them. Example: for [a, sip, sip, sip, z] with a hit
      // at 2, the left scan stops at 1 and the right scan at 3.
      if ( lIndex >= 0 )
      {
        //	Determine range, default equal to one that was just found
        int leftIndex = lIndex;
        int rightIndex = lIndex;

        //	determine left index
        while ( leftIndex > 0 )
          if ( !(m_Protocols[ --leftIndex ] as ProtocolSettings).Key.Equals( protocolKey, StringComparison.OrdinalIgnoreCase ) )
          {
            // The pre-decrement has already stepped onto a non-matching entry, so this steps back
            // onto the last match. If every entry down to index 0 matches, the loop ends with
            // leftIndex at 0.
            ++leftIndex;
            break;
          }

        //	determine right index
        while ( rightIndex < m_Protocols.Count - 1 )
          if ( !(m_Protocols[ ++rightIndex ] as ProtocolSettings).Key.Equals( protocolKey, StringComparison.OrdinalIgnoreCase ) )
          {
            // Mirrors the left scan: this undoes the step onto the first non-matching entry on the
            // right.
            --rightIndex;
            break;
          }

        // Entries are tried in list order, so the lowest-positioned entry whose origin check
        // passes wins.
        for ( lIndex = leftIndex; lIndex <= rightIndex; lIndex++ )
        {
          ProtocolSettings protocol = m_Protocols[ lIndex ] as ProtocolSettings;
          OriginValidation retVal;
          if ( protocol.AllowSource( source, out retVal ) )
          {
            originValidation = retVal;
            return protocol;
          }
        }
      }
      return null;
    }

    public bool QuickSend
    {
      get {
        return m_QuickSend;
      }

    }

    public bool SecureCookies
    {
      get {
        return m_SecureCookies;
      }

    }
    public bool HttpOnlyCookies
    {
      get {
        return m_HttpOnlyCookies;
      }

    }

    public int ClientsPerThread
    {
      get {
        return m_ClientsPerThread;
      }

    }

    public int ToS
    {
      get { return m_ToS; }
    }

    /// <summary>
    /// Can be called again on reload; each scalar field is reassigned from the current element, so
    /// an attribute that has been removed reverts to its default.
    /// </summary>
    internal override void Prepare( XmlNode xmlNode )
    {
      base.Prepare( xmlNode );

      string address = ConfigurationHandler.AttributeValue( xmlNode, "address", (string)null );
      m_Address = IPAddress.Any;
      if ( address != null )
      {
        try
        {
          // Resolves a host name or a literal address and keeps the first IPv4 result. If the
          // lookup fails or returns no IPv4 address, the address stays IPAddress.Any.
          foreach ( IPAddress testAddress in Dns.GetHostAddresses( address ) )
          {
            if ( testAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork )
            {
              m_Address = testAddress;
              break;
            }
          }
        }
        catch {}
      }

      // Only "udp", in any letter case, selects UDP. Every other value, and a missing attribute,
      // means TCP.
      m_Udp = ConfigurationHandler.AttributeValue( xmlNode, "connection", "tcp" ).ToLower() == "udp";

      m_Port = ConfigurationHandler.AttributeValue( xmlNode, "port", 0 );
      address = ConfigurationHandler.AttributeValue( xmlNode, "publicaddress", (string)null );
      // Defaults to the private address resolved above, so that address must be resolved first. An
      // explicit public address takes the first DNS result of any address family, and a failed
      // lookup keeps the default.
      m_PublicAddress = m_Address;
      if ( address != null )
      {
        try
        {
          m_PublicAddress = Dns.GetHostAddresses( address )[ 0 ];
        }
        catch {}
      }

      m_PrivatePrefix = ConfigurationHandler.AttributeValue( xmlNode, "privateprefix", (string)null );

      // A value of 0 or a missing attribute means "same as the private port". Example: port 5060
      // with no publicport gives PublicSentBy "…:5060".
      m_PublicPort = ConfigurationHandler.AttributeValue( xmlNode, "publicport", 0 );
      if ( m_PublicPort == 0 )
        m_PublicPort = m_Port;

      m_OutboundPort = ConfigurationHandler.AttributeValue( xmlNode, "outboundport", 0 );
      if ( m_OutboundPort == 0 )
        m_OutboundPort = m_Port;

      string type = ConfigurationHandler.AttributeValue( xmlNode, "type", string.Empty );
      try
      {
        // No error is thrown for a type that is not found, and the name is matched
        // case-insensitively, giving null. If the call throws anyway, the field keeps its value
        // from the previous load.
        m_ChannelType = Type.GetType( type, false, true );
      }
      catch {}

      string lineProcessor = ConfigurationHandler.AttributeValue( xmlNode, "lineprocessortype", string.Empty );
      try
      {
        m_LineProcessorType = Type.GetType( lineProcessor, false, true );
      }
      catch {}

      m_Timeout = ConfigurationHandler.AttributeValue( xmlNode, "timeout", 30 );
      // Both buffer lengths default to -1 when not configured.
      m_SendBufferLength = ConfigurationHandler.AttributeValue( xmlNode, "sendbuffer", -1 );
      m_ReceiveBufferLength = ConfigurationHandler.AttributeValue( xmlNode, "receivebuffer", -1 );
      m_ReceiveQueued = ConfigurationHandler.AttributeValue( xmlNode, "receivequeued", false );
      m_QuickSend = ConfigurationHandler.AttributeValue( xmlNode, "quicksend", false );
      m_SecureCookies = ConfigurationHandler.AttributeValue( xmlNode, "securecookies", false );
      m_HttpOnlyCookies = ConfigurationHandler.AttributeValue( xmlNode, "httponlycookies", false );
      int groupSize = ConfigurationHandler.AttributeValue( xmlNode, "groupsize", 64 );
      // Only an upper bound is applied: 100 becomes 64, while 0 or a negative value passes through
      // unchanged.
      if ( groupSize > 64 )
        groupSize = 64; // maximum
      m_ClientsPerThread = groupSize;

      m_ToS = ConfigurationHandler.AttributeValue( xmlNode, "tos", 0 );

      // Marks every known protocol invalid first, so that the protocols the element no longer
      // lists can be found afterwards.
      foreach ( ProtocolSettings protocol in m_Protocols )
      {
        protocol.Invalidate();
      }

      foreach ( XmlNode node in xmlNode.ChildNodes )
      {
        if ( node.Name == "protocol" )
        {
          string protocolKey = ConfigurationHandler.AttributeValue( node, "key", string.Empty );
          if ( protocolKey.Length > 0 )
          {
            int lIndex = m_Protocols.BinarySearch( protocolKey );

            ProtocolSettings protocol = null;

            if ( lIndex >= 0 )
            {
              protocol = m_Protocols[ lIndex ] as ProtocolSettings;
            }
            else
            {
              protocol = new ProtocolSettings( protocolKey.ToLower() );
              m_Protocols.Add( protocol );
              m_Protocols.Sort();
            }
            // The second argument tells Load whether the entry was just created in this pass.
            protocol.Load( node, lIndex < 0 );
            if ( !protocol.Valid )
            {
              m_Protocols.Remove( protocol );
            }
          }
        }
      }
      // Removes every entry that is still invalid after the pass. Decrementing i after RemoveAt
      // keeps the loop from skipping the element that moves into the freed slot.
      for ( int i = 0; i < m_Protocols.Count; i++ )
      {
        ProtocolSettings protocol = m_Protocols[ i ] as ProtocolSettings;
        if ( !protocol.Valid )
        {
          protocol.Unload();
          m_Protocols.RemoveAt( i-- );
        }
      }
    }

    /// <summary>
    /// Unloads the protocols from the front of the list until it is empty, then lets the base class
    /// unload the channel itself.
    /// </summary>
    internal override void Unload()
    {
      while ( m_Protocols.Count > 0 )
      {
        ProtocolSettings protocol = m_Protocols[ 0 ] as ProtocolSettings;
        protocol.Unload();

        m_Protocols.RemoveAt( 0 );
      }

      base.Unload();
    }

  }
}
