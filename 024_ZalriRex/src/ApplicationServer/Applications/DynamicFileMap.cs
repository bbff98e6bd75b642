/*
 * Loads an XML document from the given file when constructed. The other members clear the private
 * list under a lock, walk the element tree recursively without recording anything, and set or
 * clear the up-to-date flag. AddMap only clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace ZalriRex.ApplicationServer.Applications
{
  internal class DynamicFileMap
  {
    private XmlDocument m_SourceDoc;

    private List<DocumentMap> m_Maps = new List<DocumentMap>();
    private bool m_MapsUpToDate = false;

    public DynamicFileMap(string fileName)
    {
      m_SourceDoc = new XmlDocument();
      m_SourceDoc.Load(fileName);
    }

    private void ParseElementMaps(XmlNode node)
    {
      foreach (XmlNode e in node.ChildNodes) if (e is XmlElement) ParseElementMaps(e);
    }

    private void ParseDocumentMaps()
    {
      lock(m_Maps) {
        m_Maps.Clear();
        ParseElementMaps(m_SourceDoc.DocumentElement);
      }
      m_MapsUpToDate = false;
    }

    private void UpdateMaps()
    {
      m_MapsUpToDate = true;
    }

    public void AddMap(string mapName, Type objectType)
    {
      m_MapsUpToDate = false;
    }

    private class DocumentMap
    {
      public DocumentMap()
      {
      }
    }
  }

}
