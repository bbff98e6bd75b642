/*
 * Reads the processing thread count and thread priority from the processing child of its
 * configuration node, under an empty key.
 */
using System;
using System.Threading;
using System.Xml;

namespace ZalriRex.ApplicationServer.Configuration
{
public class ThreadingSettings : BaseSettings
  {
  private ThreadPriority m_Priority;
  private int m_ProcessingThreads=1;

    public ThreadingSettings() : base(string.Empty)
    {
    }

    public int ProcessingThreads
    { get {return m_ProcessingThreads;} }

    public ThreadPriority Priority
    { get {return m_Priority;} }

    internal override void Prepare(XmlNode xmlNode)
    {
      base.Prepare(xmlNode);
      // Only processing children are read. If there are several, the last one wins.
      foreach (XmlNode child in xmlNode.ChildNodes)
      {
      string childname=child.Name;
        switch (childname)
        {
        case "processing":
          // The thread count defaults to 1.
          m_ProcessingThreads=ConfigurationHandler.AttributeValue(child, "threads", 1);
          try
          {
            // The priority name is parsed ignoring case, and a missing attribute parses as Normal.
            // An unparsable name is swallowed and leaves the earlier value.
            m_Priority=(ThreadPriority)Enum.Parse(typeof(ThreadPriority), ConfigurationHandler.AttributeValue(child, "priority", ThreadPriority.Normal.ToString()), true);
          }
          catch
          {
          }
          break;
        }
      }
    }
  }
}
