/*
 * Holds one allowed request origin for a protocol: a domain id, a trust key and an optional
 * address range, all read from one configuration node.
 */
using System;
using System.Xml;
using ZalriRex.ApplicationServer.Net;

namespace ZalriRex.ApplicationServer.Configuration
{
public class OriginValidation : BaseSettings
  {
  public OriginValidation(string key) : base(key)
  {
  }

  public string DomainId
  {
    get;
    protected set;
  }

  public AddressRange Range
  {
    get;
    protected set;
  }

  public string TrustKey
  {
    get;
    protected set;
  }

  internal override void Prepare(XmlNode xmlNode)
  {
    base.Prepare(xmlNode);
    DomainId=ConfigurationHandler.AttributeValue(xmlNode, "domainid", "");
    TrustKey=ConfigurationHandler.AttributeValue(xmlNode, "trustkey", "");
    string cidr=ConfigurationHandler.AttributeValue(xmlNode, "cidr", "");
    // A blank or missing cidr leaves Range null, and AllowSource in ProtocolSettings never matches
    // such an origin.
    if (string.IsNullOrWhiteSpace(cidr))
      Range=null;
    else
      Range=AddressRange.FromString(cidr);
  }
  }
}
