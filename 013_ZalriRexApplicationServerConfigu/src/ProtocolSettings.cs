/*
 * Holds per-protocol settings: request and response handler types, a domain type, an optional path
 * regex and a sorted list of allowed source origins. Prepare builds these from a configuration
 * node and reconciles the origin list with the node's source children. AllowSource then decides
 * whether a remote endpoint may connect and which origin it matched.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Xml;
using System.Net;

namespace ZalriRex.ApplicationServer.Configuration
{
public class ProtocolSettings : BaseSettings, IDomainTypeProvider
  {
  private string m_DomainTypeKey;
  private Type m_RequestHandlerType, m_ResponseHandlerType;
  private ArrayList m_Origins=new ArrayList();
  private RegexStringValidator m_PathValidator;

    public ProtocolSettings(string key) : base(key)
    {
    }

    public Type RequestHandlerType
    { get {return m_RequestHandlerType;} }
    
    public Type ResponseHandlerType
    { get {return m_ResponseHandlerType;} }

    public string DomainType
    {
      get { return m_DomainTypeKey; }
    }

    public RegexStringValidator PathValidator
    {
      get {return m_PathValidator;}
    }

    public bool AllowSource(EndPoint source, out OriginValidation originValidation)
    {
      originValidation=null;
      // With no origins configured every endpoint is accepted, and originValidation stays null.
      if (m_Origins.Count==0) return true;
      // Origins are scanned in sorted order, and the first range containing the address wins.
      for (int ix=0; ix<m_Origins.Count; ix++)
      {
        OriginValidation ov=(OriginValidation)m_Origins[ix];

        // Assumes an IP endpoint; an origin without a range is skipped.
        if (ov.Range!=null && ov.Range.IsInRange(((IPEndPoint)source).Address))
        {
          originValidation=ov;
          return true;
        }
      }
      return false;
    }

    internal override void Prepare(XmlNode xmlNode)
    {
    // Resolves handler types through the application server stored in the AppDomain's data under
    // ApplicationServer.
    IApplicationServer appsrv=AppDomain.CurrentDomain.GetData("ApplicationServer") as IApplicationServer;
    string rqsttype, rspnstype;

      base.Prepare(xmlNode);
      m_DomainTypeKey=ConfigurationHandler.AttributeValue(xmlNode, "domaintype", "any");
      rqsttype=ConfigurationHandler.AttributeValue(xmlNode, "requesttype", string.Empty);
      rspnstype=ConfigurationHandler.AttributeValue(xmlNode, "type", string.Empty);
      // A specific requesttype wins, otherwise type is used. A node with only type="X" therefore
      // gets X for both the request and the response handler.
      if (rqsttype.Length>0)
      m_RequestHandlerType=appsrv.GetTypeFactory(rqsttype).GetRealType();
      else
      m_RequestHandlerType=appsrv.GetTypeFactory(rspnstype).GetRealType();

      rqsttype=ConfigurationHandler.AttributeValue(xmlNode, "responsetype", string.Empty);
      rspnstype=ConfigurationHandler.AttributeValue(xmlNode, "type", string.Empty);
      if (rqsttype.Length>0)
      m_ResponseHandlerType=appsrv.GetTypeFactory(rqsttype).GetRealType();
      else
      m_ResponseHandlerType=appsrv.GetTypeFactory(rspnstype).GetRealType();

      // A missing handler type is only logged, and Prepare continues.
      if (m_RequestHandlerType == null)
      Monitoring.Log(string.Format("No request handler for protocol {0}", Key));
      if (m_ResponseHandlerType == null)
      Monitoring.Log(string.Format("No response handler for protocol {0}", Key));
      {
      string pathval=ConfigurationHandler.AttributeValue(xmlNode, "pathvalidation", null);
        // When the pathvalidation attribute is absent, the validator is null.
        m_PathValidator=pathval==null?null:new RegexStringValidator(pathval);
      }

      // Every existing origin is invalidated first. Those that the source children reload become
      // valid again, and the rest are dropped below.
      foreach (OriginValidation ov in m_Origins)
      {
        ov.Invalidate();
      }
      foreach (XmlNode child in xmlNode.ChildNodes)
      {
        if (child.Name=="source")
        {
        string domainkey=ConfigurationHandler.AttributeValue(child, "key", string.Empty);
          if (domainkey.Length>0)
          {
            int pos=m_Origins.BinarySearch(domainkey);
            OriginValidation originValidation=null;

            if (pos>=0)
            {
              originValidation=m_Origins[pos] as OriginValidation;
            }
            else
            {
              originValidation=new OriginValidation(domainkey);
              m_Origins.Add(originValidation);
              // Re-sorting after each insert keeps the list ordered for later BinarySearch calls.
              m_Origins.Sort();
            }
            // The second argument is true only for an origin created in this pass.
            originValidation.Load(child, pos<0);
            if (!originValidation.Valid)
            {
              m_Origins.Remove(originValidation);
            }
          }
        }
      }
      for (int ix=0; ix<m_Origins.Count; ix++)
      {
      OriginValidation ov=m_Origins[ix] as OriginValidation;

        if (!ov.Valid)
        {
          ov.Unload();
          // Stale origins are unloaded before removal. Decrementing ix keeps the loop from
          // skipping the next element.
          m_Origins.RemoveAt(ix--);
        }
      }

    }
  }
}
