/*
 * Watches configuration files and reloads their settings when a file changes on disk, and loads
 * configuration XML with an optional master document and variable substitution. The static
 * constructor creates the shared container list and starts one low-priority background thread.
 * That thread checks one registered container per pass, in turn, and calls Check, which compares
 * the file's last-write time with the stored one and calls the virtual Reload. Constructing a
 * container adds it to the shared list, and Dispose or the finalizer removes it. LoadXmlDocument
 * is static and works apart from the polling.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections.Specialized;

using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Tools.Threading;

namespace ZalriRex.ApplicationServer.Configuration
{
  public class BaseSettingsContainer : IDisposable
  {
    /// <summary>
    /// Runs CheckFiles for the life of the process. It is shared by every container.
    /// </summary>
    private static ControlledThread m_CheckThread;
    /// <summary>
    /// Shared list of live containers. Every read and write takes a lock on the list itself.
    /// </summary>
    private static ArrayList m_Containers;
    private string m_FileName;
    private DateTime m_LastModified;
    private bool m_Disposed=false;
    private static ArrayList m_KnownDependencies;
    public SettingsChangedDelegate SettingsAdded;
    public SettingsChangedDelegate SettingsChanged;
    public SettingsChangedDelegate SettingsRemoved;

    static BaseSettingsContainer()
    {
      m_Containers = new ArrayList(20);
      m_KnownDependencies = new ArrayList(50);
      m_CheckThread = new ControlledThread(
        new ControlledThreadStart(CheckFiles), 
        "Configuration files check", 
        System.Threading.ThreadPriority.Lowest).Start();
    }
    
    private static void CheckFiles(ControlledThread ownerThread)
    {
      // Starts at -1 so the first pass picks index 0. With three containers the passes pick 0, 1,
      // 2, 0, and so on, so each file is checked about once every count seconds.
      int ix=-1;
      // Loops while Wait returns true, pausing up to one second between passes.
      while(ownerThread.Wait(1000))
      {
        BaseSettingsContainer cnt=null;
        lock(m_Containers)
        {
          if (m_Containers.Count>0)
          {
            // Wraps to 0 when the index runs past the end, which also covers containers removed
            // since the last pass.
            if (++ix>=m_Containers.Count)
              ix=0;
            cnt=m_Containers[ix] as BaseSettingsContainer;
          }
        }
        if (cnt!=null)
        {
          // Called outside the lock, so a slow reload does not block containers from registering
          // or disposing.
          cnt.Check();
        }
      }
    }
    
    public BaseSettingsContainer(string fileName)
    {
      m_FileName=fileName;
      // Records the current write time before registering, so the first check does not reload a
      // file that has not changed.
      m_LastModified=File.GetLastWriteTime(FileName);
      lock(m_Containers)
      {
        m_Containers.Add(this);
      }
    }

    struct Dependency
    {
      public string FileName;
      public Uri    Child;
      public string Relation;
    }

    ~BaseSettingsContainer()
    {
      lock(m_Containers)
      {
        // Monitor locks are reentrant, so the lock Dispose takes on the same list succeeds on this
        // thread.
        if (!this.m_Disposed) Dispose();
      }
    }

    #region Properties
    public string FileName
    {
      get {return m_FileName;}
    }
    #endregion

    private void Check()
    {
      DateTime dt=File.GetLastWriteTime(FileName);
      // The stored time advances only after Reload succeeds, so a failed reload is retried on the
      // next pass.
      if (dt>m_LastModified)
      {
      try
        {
        Reload();
          m_LastModified=dt;
        BaseSettings.Monitoring.Log(string.Format("Configuration changed in {0}", Path.GetFileName(FileName)), "CrAppServer");
        }
        catch (IOException)
        {
        BaseSettings.Monitoring.Log(string.Format("Issue while trying to access configuration file [{0}]", FileName), "CrAppServer", MonitoringLevel.Critical);
        }
        catch (Exception x)
        {
        BaseSettings.Monitoring.Log(x.ToString(), "CrAppServer", MonitoringLevel.Critical);
        }
      }
    }

    /// <summary>
    /// Overridden by subclasses to reread their file. The base does nothing.
    /// </summary>
    public virtual void Reload()
    {
    }

    #region Load Xml from file, apply master or variables

    /// <summary>
    /// Merges the override node into the master node, recursively. Attributes are added or
    /// overwritten. Child elements are matched by name plus id, or else key. A child with no match
    /// becomes a new empty element that is then filled. For example, an override &lt;db id="main"
    /// timeout="5"/&gt; sets timeout on the master's &lt;db id="main"&gt; and keeps the master's
    /// other attributes.
    /// </summary>
    private static void AppendToMaster(XmlNode masterNode, XmlNode overrideNode)
    {
      // Copy attributes
      foreach (XmlAttribute attr in overrideNode.Attributes)
      {
        XmlAttribute targetAttr = masterNode.Attributes[attr.Name];
        if (targetAttr==null)
        {
          targetAttr=masterNode.OwnerDocument.CreateAttribute(attr.Name);
          masterNode.Attributes.Append(targetAttr);
        }
        targetAttr.Value=attr.Value;
      }
      // Map child nodes
      foreach (XmlNode child in overrideNode.ChildNodes)
      {
        string match="";
        if (child.NodeType == XmlNodeType.Element)
        {
          string key=ConfigurationHandler.AttributeValue(child, "id", null);
          string mkey=ConfigurationHandler.AttributeValue(child, "key", null);
          if (key!=null)
          {
            match="[@id = \""+key+"\"]";
          }
          else if (mkey!=null)
          {
            // Children that have a key attribute are matched on their own key.
            match="[@key = \""+mkey+"\"]";
          }
          // With neither id nor key the match string is empty, so the first master child with the
          // same name is used.
          XmlNode targetNode=masterNode.SelectSingleNode("./"+child.Name+match);
          if (targetNode==null)
          {
            targetNode=masterNode.OwnerDocument.CreateElement(child.Name);
            masterNode.AppendChild(targetNode);
          }
          AppendToMaster(targetNode, child);
        }
        else if (child.NodeType == XmlNodeType.Text)
        {
          // Text from the override replaces the master's text. Other node kinds, such as comments,
          // are not copied.
          masterNode.InnerText=child.InnerText;
        }
      }
    }

    public static XmlDocument LoadXmlDocument(string fileName)
    {
      return LoadXmlDocument(fileName, true, true);
    }

    public static XmlDocument LoadXmlDocument(string fileName, bool allowMaster, bool replaceVariables)
    {
      XmlDocument xnMainDocument;
      
      xnMainDocument=new XmlDocument();
      xnMainDocument.Load(fileName);
      // The master and variable files go through the same transform, so all merged documents are
      // treated alike.
      xnMainDocument=XmlLowerCaseTransform.Transform(xnMainDocument);
      if (allowMaster)
      {
        try
        {
        // The master file becomes the result, with this file's content laid over it. On any error
        // it is logged and the unmerged document is kept.
        string master=ConfigurationHandler.AttributeValue(xnMainDocument.DocumentElement, "master", null);
          if (!string.IsNullOrEmpty(master))
          {
            XmlDocument xnConfiguration=new XmlDocument();
            xnConfiguration.Load(master);
            xnConfiguration=XmlLowerCaseTransform.Transform(xnConfiguration);
            // Transfer configuration from override / variable to main
            AppendToMaster(xnConfiguration.DocumentElement, xnMainDocument.DocumentElement);
            xnMainDocument=xnConfiguration;
          }
        }
        catch (Exception x)
        {
        BaseSettings.Monitoring.Log(x, "CrAppServer", MonitoringLevel.Serious);
        }
      }
      if (replaceVariables)
      {
      NameValueCollection repvar=new NameValueCollection();
      // Variables come from the file named by the replace attribute: root attributes, then child
      // elements as name and inner text.
      string vars=ConfigurationHandler.AttributeValue(xnMainDocument.DocumentElement, "replace", null);
        if (vars!=null)
        {
          try
          {
            XmlDocument xnVars=new XmlDocument();
            xnVars.Load(vars);
            xnVars=XmlLowerCaseTransform.Transform(xnVars);
            foreach (XmlAttribute attr in xnVars.DocumentElement.Attributes)
            {
              repvar.Set(attr.Name, attr.Value);
            }
            foreach (XmlNode child in xnVars.DocumentElement.ChildNodes)
            {
              repvar.Set(child.Name, child.InnerText);
            }
          }
          catch (Exception x)
          {
            BaseSettings.Monitoring.Log(x, "CrAppServer", MonitoringLevel.Serious);
          }
        }
      // Root attributes prefixed replace_ are added after the file's variables, so they override a
      // name defined in both. They are removed from the root, and ix-- keeps the next attribute
      // from being skipped. For example, replace_host="db1" defines host as db1.
      for (int ix=0; ix<xnMainDocument.DocumentElement.Attributes.Count; ix++)
      {
        XmlAttribute attr=xnMainDocument.DocumentElement.Attributes[ix];
          if (attr.Name.StartsWith("replace_"))
          {
            repvar.Set(attr.Name.Substring(8), attr.Value);
            xnMainDocument.DocumentElement.Attributes.Remove(attr);
            ix--;
          }
      }
        if (repvar.Count>0)
        { // Replace variables, then reload XML
          // Substitution is plain text over the whole serialized document, including element and
          // attribute names. The result is then parsed again.
          StringBuilder sb=new StringBuilder(xnMainDocument.OuterXml);
          
          foreach (string key in repvar.AllKeys)
          {
            sb.Replace(key, repvar[key]);
          }
          xnMainDocument=new XmlDocument();
          xnMainDocument.LoadXml(sb.ToString());
        }
      }
      
      return xnMainDocument;
    }
    #endregion

    public virtual void Dispose()
    {
      lock(m_Containers)
      {
        // The flag makes repeated calls no-ops. It stops polling for this container and suppresses
        // the finalizer.
        if (!m_Disposed)
        {
          m_Disposed=true;
          m_Containers.Remove(this);
          GC.SuppressFinalize(this);
        }
      }
    }
  }
}
