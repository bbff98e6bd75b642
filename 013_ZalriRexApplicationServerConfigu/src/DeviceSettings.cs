/*
 * Holds the settings for one device class, with the key used as a regular-expression pattern
 * against device identifiers. Prepare rebuilds the capability flags from boolean attributes each
 * time it runs, and also reads a send-only address, an auto-answer string and a popup type. The
 * containing collection matches these patterns to decide which settings apply to a given device.
 */
using System;
using System.Xml;
using System.Text.RegularExpressions;

namespace ZalriRex.ApplicationServer.Configuration
{

  public class DeviceSettings : BaseSettings
  {
    private Regex m_RegEx;

    private DeviceCapabilities m_Capabilities = DeviceCapabilities.None;

    private PopupCapabilities m_PopupCapabilities = PopupCapabilities.None;

    private string m_SendonlyAddress = null;
    private string m_AutoAnswerString = null;

    public DeviceSettings( string key )
      : base( key )
    {
      // The key is compiled as a pattern, so a key that is not a valid regular expression makes
      // this constructor throw.
      m_RegEx = new Regex( key );
    }

    public Regex KeyRegEx
    {
      get { return m_RegEx; }
    }

    public DeviceCapabilities DeviceCapabilities
    {
      get {
        return m_Capabilities;
      }

    }

    public PopupCapabilities PopupCapabilities
    {
      get {
        return m_PopupCapabilities;
      }

    }

    public string SendonlyAddress
    {
      get {
        return m_SendonlyAddress;
      }

    }

    public string AutoAnswerString
    {
      get {
        return m_AutoAnswerString;
      }

    }

    internal override void Prepare( XmlNode xmlNode )
    {
      base.Prepare( xmlNode );

      // Resets the flags before setting them again, so a flag whose attribute has been turned off
      // since the last load is cleared.
      m_Capabilities = DeviceCapabilities.None;
      if ( ConfigurationHandler.AttributeValue( xmlNode, "holdernosendonly", false ) )
      {
        m_Capabilities |= DeviceCapabilities.HolderNoSendOnly;
      }
      if ( ConfigurationHandler.AttributeValue( xmlNode, "nocustomheaderallowed", false ) )
      {
        m_Capabilities |= DeviceCapabilities.NoCustomHeaderAllowed;
      }
      m_SendonlyAddress = ConfigurationHandler.AttributeValue( xmlNode, "sendonlyaddress", (string)null );
      m_AutoAnswerString = ConfigurationHandler.AttributeValue( xmlNode, "autoanswerstring", (string)null );
      if ( ConfigurationHandler.AttributeValue( xmlNode, "needsendrcvreinvite", false ) )
      {
        m_Capabilities |= DeviceCapabilities.NeedSendRcvReInvite;
      }
      // Both transfer flags default to on: they are set unless the attribute is present and false
      // or 0.
      if ( ConfigurationHandler.AttributeValue( xmlNode, "allowrefertransfer", true ) )
      {
        m_Capabilities |= DeviceCapabilities.AllowReferTransfer;
      }
      if ( ConfigurationHandler.AttributeValue( xmlNode, "allowreinvitetransfer", true ) )
      {
        m_Capabilities |= DeviceCapabilities.AllowReinviteTransfer;
      }
      if ( ConfigurationHandler.AttributeValue( xmlNode, "httpinformationexchange", false ) )
      {
        m_Capabilities |= DeviceCapabilities.HttpInformationExchange;
      }
      // Uses a case-sensitive comparison. Only the exact value "refer" sets the preference, and
      // anything else, including a missing attribute, leaves it unset.
      if ( ConfigurationHandler.AttributeValue( xmlNode, "preferedtransfermethod", "invite" ).Equals( "refer" ) )
      {
        m_Capabilities |= DeviceCapabilities.ReferTransferPrefered;
      }

      try
      {
        string popupTypeString = ConfigurationHandler.AttributeValue( xmlNode, "popuptype", "none" );
        // Matches an enum member name case-insensitively. Unlike the flags above, this field is
        // not reset first, so a value that fails to parse keeps the previous load's popup type.
        m_PopupCapabilities = (PopupCapabilities)Enum.Parse( typeof( PopupCapabilities ), popupTypeString,
          true );
      }
      catch {}
    }
  }
}
