/*
 * Serves a web application's script pages and static files, and keeps a background cache of
 * scripts keyed by activity id. Load reads the files folder and settings and creates the loader
 * thread. Start fetches the dispatcher and admin-access modules and only then starts that thread,
 * which rebuilds the script list about every 30 seconds and publishes it under m_Sync.
 * ProcessRequest maps the URL to a file and hands files other than ".nsp" to a static processor.
 * For ".nsp" pages it reads the header directives, may look up contact data in a database, applies
 * the query commands and per-session navigation history, and sends the page with its "<%= %>" tags
 * filled in by ReplaceTags and Evaluate.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Threading;
using System.Data;
using System.Text;
using System.Web;

using ZalriRex.Admin;
using ZalriRex.Dispatcher;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Applications;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Tools.Threading;

namespace ZalriRex
{

  /// <summary>
  /// Request handling and the loader thread share only m_Scripts, and reach it through m_Sync; all
  /// other per-request state is held in locals or in the session.
  /// </summary>
  public class BrateVex : BaseApplication
  {

    private static char[] QuerySeparator = { '&' };
    private static char[] ValueSeparator = { '=' };

    #region Implementation

    private IDispatcher m_Dispatcher = null;

    private StaticFilesProcessor m_StaticFilesProcessor = null;
    private string m_StaticFilesPath;
    private string m_StaticFilesSettings;

    private object m_Sync = new object();
    /// <summary>
    /// Maps each active activity id to the script of its campaign. The loader builds a new list and
    /// swaps the reference; a published list is not changed afterwards, so GetScript only needs the
    /// lock to read the reference.
    /// </summary>
    private SortedList<string, Script> m_Scripts = new SortedList<string, Script>();

    private AdminAccess m_AdminAccess;

    #endregion Implementation

    #region Thread management

    /// <summary>
    /// Runs VerifyScriptData; created in Load, started in Start, stopped in Unload.
    /// </summary>
    private ControlledThread m_ScriptDataLoader;

    #endregion Thread management

    #region Service events implementation

    /// <summary>
    /// Returns false only when the base load fails; missing or invalid settings are swallowed,
    /// leaving the path or settings null.
    /// </summary>
    public override bool Load(string appID, IApplicationDefinition appDefinition)
    {
      Monitoring.Log(string.Format("Loading application...", new object[0]), "BrateVex", MonitoringLevel.Medium);
      if (!base.Load(appID, appDefinition))
        return false;

      try
      {
        // GetFullPath resolves a relative setting against the process's current directory; all
        // requested file paths are built on this root.
        m_StaticFilesPath = Path.GetFullPath(appDefinition.Settings["filesPath"]);
      }
      catch
      {
      }
      try
      {
        m_StaticFilesSettings = appDefinition.Settings["filesSettings"];
      }
      catch
      {
      }
      Monitoring.Log(string.Format("Files path: {0}", m_StaticFilesPath), "BrateVex", MonitoringLevel.Medium);


      // The thread is only created here; it starts in Start, once m_AdminAccess is known, because
      // every pass reads activities from it.
      m_ScriptDataLoader = new ControlledThread(VerifyScriptData, "Script data verifier", ThreadPriority.Normal);

      return true;
    }

    /// <summary>
    /// Both modules come from the shared Domain by name; if either is absent or of another type,
    /// startup fails before the loader thread runs.
    /// </summary>
    public override bool Start()
    {
      m_Dispatcher = Domain["Dispatcher"] as IDispatcher;
      m_AdminAccess = Domain["AdminAccess"] as AdminAccess;
      if (m_AdminAccess == null)
      {
        Monitoring.Log("Could not start script because there is no available admin access module", "BrateVex");
        return false;
      }
      else if (m_Dispatcher == null)
      {
        Monitoring.Log("Could not start script because there is no available dispatcher module", "BrateVex");
        return false;
      }

      m_ScriptDataLoader.Start();

      Monitoring.Log(string.Format("Starting application...", new object[0]), "BrateVex", MonitoringLevel.Medium);
      return base.Start();
    }

    /// <summary>
    /// Gives the loader up to 30000 ms to leave its wait loop before the base unload runs.
    /// </summary>
    public override bool Unload()
    {
      if (m_ScriptDataLoader != null)
        m_ScriptDataLoader.Stop(30000);

      return base.Unload();
    }
    #endregion Service events implementation


    /// <summary>
    /// Each pass runs while owner.Wait(50) returns true, which the loop treats as the signal to
    /// keep going. The pass builds a fresh activity-to-script list and publishes it, then idles for
    /// 300 waits of 100 ms (about 30 seconds). If a pass throws, the error is logged, the idle
    /// period is skipped, and the next pass starts after the 50 ms wait.
    /// </summary>
    private void VerifyScriptData(ControlledThread owner)
    {
      while (owner.Wait(50))
      {
        try
        {
          // newList becomes the published cache. tempList is only read by TryGetValue below, so
          // every qualifying activity gets its own Script here.
          SortedList<string, Script> newList = new SortedList<string, Script>();
          SortedList<string, Script> tempList = new SortedList<string, Script>();

          InboundActivity[] inbounds = m_AdminAccess.InboundActivities;
          OutboundActivity[] outbounds = m_AdminAccess.OutboundActivities;
          // An activity qualifies only when it is active and has a predefined script with an
          // editor URL; its Script is loaded from the connection properties of its campaign.
          for (int i = 0; i < inbounds.Length; i++)
            if (inbounds[i].Active && inbounds[i].PredefinedScript != null && inbounds[i].PredefinedScript.EditorUrl != null)
            {
              Script sc = null;
              tempList.TryGetValue(inbounds[i].CampaignId, out sc);
              if (sc == null)
              {
                Campaign campaign = m_AdminAccess.GetCampaign(inbounds[i].CampaignId);
                sc = new Script(campaign.ConnectionProperties);
                sc.FillItems();
              }
              // Add throws on a repeated activity id; that aborts the whole pass, so the previous
              // list stays published.
              newList.Add(inbounds[i].Id, sc);
            }
          for (int i = 0; i < outbounds.Length; i++)
            if (outbounds[i].Active && outbounds[i].PredefinedScript != null && outbounds[i].PredefinedScript.EditorUrl != null)
            {
              Script sc = null;
              tempList.TryGetValue(outbounds[i].CampaignId, out sc);
              if (sc == null)
              {
                Campaign campaign = m_AdminAccess.GetCampaign(outbounds[i].CampaignId);
                sc = new Script(campaign.ConnectionProperties);
                sc.FillItems();
              }
              newList.Add(outbounds[i].Id, sc);
            }
          // Swapping the reference under the same lock as GetScript means readers see either the
          // old list or the complete new one.
          lock (m_Sync)
          {
            m_Scripts = newList;
          }
          // Waiting in 100 ms slices lets a stop request end the thread within about 100 ms
          // instead of after the full 30 seconds.
          int wd = 0;
          while (wd < 300)
          {
            if (!owner.Wait(100))
              return;
            wd++;
          }
        }
        catch (Exception ex)
        {
          Monitoring.Log(ex.ToString(), "BrateVex");
        }
      }
    }

    /// <summary>
    /// Either renders an ".nsp" script page or delegates to the static file processor. For ".nsp"
    /// the order is: session state, file read, header directives, POSTed contact lookup (which may
    /// redirect), query commands and history, page selection, optional HTTP call, qualification,
    /// history text, and finally tag replacement and SendText.
    /// </summary>
    public override void ProcessRequest(IHttpRequest request)
    {
      // Data needed to display the server page
      string m_Toresultpage = null;
      string m_Messageresultpage = null;
      string m_Redirectpage = null;
      string m_Connection = null;
      string m_ConnectionType = null;
      string m_ContactInfoQuery = null;
      bool m_NoHistoryHere = false;
      string m_OtherSheetUrl = null;
      string m_PolledQualificationId = null;
      bool m_CloseAfterQualification = false;
      string m_HistoryConnection = null;
      string m_HistoryId = null;
      string m_AgentId = null;
      string m_ContactId = null;
      string m_Ip = null;

      // Gets the client's IP address,
      IPEndPoint clientEndPoint = request.ClientChannel.ClientEndPoint as IPEndPoint;
      // m_Ip becomes the reverse-DNS host name when the lookup succeeds, otherwise the textual
      // address; it stays null for non-IP endpoints and feeds the General.Hostname tag.
      if (clientEndPoint != null)
      {
        IPHostEntry clientHostEntry = null;
        try
        {
          // Gets host name if available
          clientHostEntry = Dns.GetHostEntry(clientEndPoint.Address);
        }
        catch { }
        if (clientHostEntry != null)
        {
          m_Ip = clientHostEntry.HostName;
        }
        else
        {
          // Uses the IP address
          m_Ip = clientEndPoint.Address.ToString();
        }
      }

      // Build requested file path
      string filePath = m_StaticFilesPath;
      Uri uri = request.Url;
      // The first two URL segments are skipped. For "/app/scripts/page.nsp" the segments are "/",
      // "app/", "scripts/" and "page.nsp", so the file is root\scripts\page.nsp.
      for (int i = 2; i < uri.Segments.Length; i++)
      {
        filePath = Path.Combine(filePath, uri.Segments[i].Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
      }
      // A last segment with no dot, such as a bare folder, is answered with 404 before any other
      // processing.
      if (Path.GetFileName(filePath).IndexOf('.') < 0)
      {
        request.Reject((int)HttpStatusCode.NotFound);
        return;
      }

      // The match is a case-insensitive substring test on the file name, so any name containing
      // ".nsp" is rendered as a script page.
      if (Path.GetFileName(filePath).IndexOf(".nsp", StringComparison.OrdinalIgnoreCase) >= 0)
      {

        List<string> lst = null;
        ContactInformation ci = null;

        // Session keys: ScHistory holds the visited URLs (created empty on first use),
        // ScContactInfo the last lookup result, and ScAgentId and ScContactId the ids sent earlier
        // as AgId and CtId. Without a session, lst stays null and history is skipped.
        if (request.Session != null)
        {
          object entry = null;
          request.Session.TryGetValue("ScHistory", out entry);
          if (entry != null)
          {
            lst = entry as List<string>;
          }
          if (lst == null)
          {
            lst = new List<string>();
            request.Session["ScHistory"] = lst;
          }

          request.Session.TryGetValue("ScContactInfo", out entry);
          ci = entry as ContactInformation;

          entry = null;
          request.Session.TryGetValue("ScAgentId", out entry);
          m_AgentId = entry as string;

          entry = null;
          request.Session.TryGetValue("ScContactId", out entry);
          m_ContactId = entry as string;
        }

        Script script = null;

        // none by default
        string activityId = null;
        string pageId = null;
        ScriptPage page = null;

        string content = null;

        string path = filePath;

        // no physical directory or no file
        if (!File.Exists(path))
        {
          request.Reject((int)HttpStatusCode.NotFound);
          return;
        }

        // load the file
        content = File.ReadAllText(path);

        // Cache
        string dateStr = DateTime.UtcNow.ToString("r");
        // Script pages are marked uncacheable by setting Expires equal to the current Date, in RFC
        // 1123 form.
        request.Response.Headers.Add("content-type", "text/html; charset=utf-8");
        request.Response.Headers.Add("accept-charset", "utf-8");
        request.Response.Headers.Add("Date", dateStr);
        request.Response.Headers.Add("Cache-Control", "no-cache");
        request.Response.Headers.Add("Expires", dateStr);

        // check header
        if (content.StartsWith("<%@"))
        {
          // A header exists only when the file starts with "<%@" and a "%>" follows. An unclosed
          // header is logged and left inside the content.
          int endTag = content.IndexOf("%>", 2);
          if (endTag > 0)
          {
            string header = content.Substring("<%@".Length, endTag - "<%@".Length);
            // Directives are separated by spaces, so values cannot contain spaces; that is why
            // Connection, HistoryConnection and ContactInfoQuery turn '_' back into ' ', and it
            // affects every underscore in them.
            string[] properties = header.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < properties.Length; i++)
            {
              // Splitting into at most two parts keeps later '=' inside the value, so
              // "Connection=Server=db;User=x" yields the name "Connection" and the value
              // "Server=db;User=x".
              string[] param = properties[i].Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
              if (param.Length < 2)
              {
                // Special NoHistory directive
                if (param[0].Equals("NoHistory"))
                {
                  m_NoHistoryHere = true;
                }
                continue;
              }

              if (param[0].Equals("SearchPage"))
              {
                m_Toresultpage = param[1];
              }
              else if (param[0].Equals("HistoryConnection"))
              {
                m_HistoryConnection = param[1];
                m_HistoryConnection = m_HistoryConnection.Replace('_', ' ');
                Trace.WriteLine(string.Format("Contact history connection is {0}", m_HistoryConnection));
              }
              else if (param[0].Equals("Connection"))
              {
                m_Connection = param[1];
                m_Connection = m_Connection.Replace('_', ' ');
              }
              else if (param[0].Equals("ConnectionType"))
              {
                m_ConnectionType = param[1];
              }
              else if (param[0].Equals("ContactInfoQuery"))
              {
                m_ContactInfoQuery = param[1].Replace('_', ' ');
              }
              else if (param[0].Equals("OneResultPage"))
              {
                m_Messageresultpage = param[1];
              }
              else if (param[0].Equals("MultiResultsPage"))
              {
                m_Redirectpage = param[1];
              }
              else if (param[0].Equals("NoHistory"))
              {
                m_NoHistoryHere = bool.Parse(param[1]);
              }
            }
            // Only the text after the header is sent and scanned for tags.
            content = content.Substring(endTag + "%>".Length); // strip header from content
          }
          else Monitoring.Log("Invalid nsp file content (unclosed nsp header)", "BrateVex");
        }

        // checks connection parameters
        string ctrlContactInfQuery = null;
        // Waits up to 5000 ms for the POST body; if it is not complete or is missing, no lookup
        // happens. The body is read as one "name=value" per line, with no URL decoding.
        if (request.Verb.Equals("POST", StringComparison.OrdinalIgnoreCase) && request.WaitForCompletion(5000) && request.RawData != null)
        {
          bool useUTF8 = false;
          string data = Encoding.UTF8.GetString(request.RawData);
          string[] parts = data.Split(new char[] { '\r', '\n' }); // data
          for (int i = 0; i < parts.Length; i++)
          {
            string[] keyParts = parts[i].TrimEnd(new char[] { '\r', '\n' }).Split(new char[] { '=' }, 2);
            if (keyParts.Length > 1)
            {
              if (keyParts[0].Equals("ContactInfoQuery", StringComparison.OrdinalIgnoreCase))
              {
                ctrlContactInfQuery = keyParts[1];
              }
              else if (keyParts[0].Equals("_Internal_"))
              {
                // The body is first decoded as UTF-8 and kept that way only if its _Internal_
                // field equals the expected marker character; otherwise it is decoded again as
                // ISO-8859-1 and ContactInfoQuery is re-read from that text.
                useUTF8 = keyParts[1].Equals("é");
              }
            }
          }
          if (!useUTF8)
          {
            data = Encoding.GetEncoding("iso-8859-1").GetString(request.RawData);
            parts = data.Split(new char[] { '\r', '\n' }); // data
            for (int i = 0; i < parts.Length; i++)
            {
              string[] keyParts = parts[i].TrimEnd(new char[] { '\r', '\n' }).Split(new char[] { '=' }, 2);
              if (keyParts.Length > 1)
              {
                if (keyParts[0].Equals("ContactInfoQuery", StringComparison.OrdinalIgnoreCase))
                {
                  ctrlContactInfQuery = keyParts[1];
                }
                else if (keyParts[0].Equals("_Internal_"))
                {
                  useUTF8 = keyParts[1].Equals("é");
                }
              }
            }
          }
        }

        // Runs only when the posted body contained ContactInfoQuery. The header directives supply
        // the provider, the connection string and the query text.
        if (ctrlContactInfQuery != null)
        {
          IDbConnection connection = null;
          IDbCommand cmd = null;
          IDataReader data = null;

          try
          {
            // The provider is chosen by substring, tested in this order: "sql", "oracle", "oledb",
            // "odbc".
            if (m_ConnectionType.Contains("sql"))
            {
              connection = new System.Data.SqlClient.SqlConnection();
            }
            else if (m_ConnectionType.Contains("oracle"))
            {
              connection = new System.Data.OracleClient.OracleConnection();
            }
            else if (m_ConnectionType.Contains("oledb"))
            {
              connection = new System.Data.OleDb.OleDbConnection();
            }
            else if (m_ConnectionType.Contains("odbc"))
            {
              connection = new System.Data.Odbc.OdbcConnection();
            }
            connection.ConnectionString = m_Connection;
            connection.Open();

            cmd = connection.CreateCommand();
            // the query of the page header (ContactInfoQuery=..., '_' for spaces); the posted ContactInfoQuery is its parameter @ContactInfoQuery
            cmd.CommandText = m_ContactInfoQuery;
            // The posted value is bound as a parameter named ContactInfoQuery instead of being
            // inserted into the query text.
            IDbDataParameter parameter = cmd.CreateParameter();
            parameter.ParameterName = "ContactInfoQuery";
            parameter.Value = ctrlContactInfQuery;
            cmd.Parameters.Add(parameter);
            Monitoring.Log(string.Format("Executing: {0}", cmd.CommandText), "BrateVex", MonitoringLevel.Debug);

            data = cmd.ExecuteReader();
            ci = new ContactInformation();

            Type type = ci.GetType();

            // At most 50 rows are read; each row is added to ci.Data as column name to string
            // value, with DB nulls stored as null.
            while (data.Read() && ci.Data.Count < 50)
            {
              NameValueCollection list = new NameValueCollection();
              // Only the first row is also copied onto ContactInformation properties whose names
              // match a column, ignoring case; a failed copy is traced and that column still goes
              // into Data.
              if (ci.Data.Count == 0)
              {
                for (int i = 0; i < data.FieldCount; i++)
                {
                  string fieldName = data.GetName(i);
                  Trace.WriteLine(string.Format("Reflection call to {0}", fieldName));
                  // Reflect first record
                  try
                  {
                    // Does a hard copy of each matching property, ignoring cases
                    // Read-only properties are not allowed
                    // Any unmatched field is referenced in data collection
                    System.Reflection.PropertyInfo propInfo = type.GetProperty(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.SetProperty);
                    if (propInfo != null)
                    {
                      object valu = data.GetValue(i);
                      if (valu != DBNull.Value)
                        propInfo.SetValue(ci, data.GetValue(i), null);
                      else
                        propInfo.SetValue(ci, null, null);
                    }
                  }
                  catch (Exception ex)
                  {
                    Trace.WriteLine(ex.ToString());
                  }
                  object v = data.GetValue(i);
                  if (v == null || v == DBNull.Value)
                    list.Add(data.GetName(i), null);
                  else
                    list.Add(data.GetName(i), v.ToString());
                }
              }
              else
                for (int i = 0; i < data.FieldCount; i++)
                {
                  object v = data.GetValue(i);
                  if (v == null || v == DBNull.Value)
                    list.Add(data.GetName(i), null);
                  else
                    list.Add(data.GetName(i), v.ToString());
                }
              ci.Data.Add(list);
            }

            // With no rows, ci becomes null and that null is stored in the session, which clears
            // the result of an earlier lookup.
            if (ci.Data.Count == 0)
            {
              ci = null;
            }

            if (request.Session != null)
            {
              if (!request.Session.ContainsKey("ScContactInfo"))
                request.Session.Add("ScContactInfo", ci);
              else
                request.Session["ScContactInfo"] = ci;
            }

            if (ci != null)
            {
              // One row reports its Id as the customer id for the current contact and redirects to
              // the OneResultPage directive; several rows redirect to MultiResultsPage, where a
              // later "Selected=n" picks one.
              if (ci.Data.Count == 1)
              {
                try
                {
                  SetCustomerId(m_ContactId, ci.Id);
                }
                catch (Exception ex)
                {
                  Monitoring.Log(ex.ToString(), "BrateVex");
                }
                request.Redirect(m_Messageresultpage);          //Redirect to the good page
                return;
              }
              else
              {
                request.Redirect(m_Redirectpage);                   // Redirect to the multiple results page
                return;
              }
            }
          }
          catch (Exception ex)
          {
            // A failed lookup is logged and the page still renders with whatever ci holds; the
            // finally block closes the reader and the connection in either case.
            Monitoring.Log(ex.ToString(), "BrateVex");
          }
          finally
          {
            if (data != null) data.Close();
            if (connection != null) connection.Close();
          }
        }

        // check query (assume valid query)
        if (!string.IsNullOrEmpty(uri.Query))
        {
          // NSP parameters
          string[] parms = uri.Query.Split(new char[] { '?', '&' }, StringSplitOptions.RemoveEmptyEntries);

          // Set by Back, so the restored URL is not appended to history a second time.
          bool redir = false;

          // Back first
          for (int i = 0; i < parms.Length; i++)
          {
            // Back drops the newest history entry when more than one exists, and the page is then
            // rendered for the entry before it. The AcId and PgId read further down come from that
            // restored URL.
            if (parms[i].StartsWith("Back"))
            {
              if (lst != null)
              {
                if (lst.Count > 1)
                  lst.RemoveAt(lst.Count - 1);

                uri = new Uri(lst[lst.Count - 1]);
                redir = true;
              }
            }
            else if (parms[i].StartsWith("RequireHttpCall"))
            {
              string[] arg = parms[i].Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
              if (arg.Length == 2)
              {
                string unescaped = arg[1];
                unescaped = Uri.UnescapeDataString(unescaped);
                m_OtherSheetUrl = unescaped;
              }
              else
              {
                Monitoring.Log(string.Format("Invalid parameter while trying to execute externat http call ({0})", uri.Query), "BrateVex");
              }
            }
            else if (parms[i].StartsWith("RequireQualification"))
            {
              string[] arg = parms[i].Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
              if (arg.Length == 2)
              {
                string unescaped = arg[1];
                unescaped = Uri.UnescapeDataString(unescaped);
                m_PolledQualificationId = unescaped;
              }
              else
              {
                Monitoring.Log(string.Format("Invalid parameter while trying to set qualification ({0})", uri.Query), "BrateVex");
              }
              // The prefix tests overlap on purpose: "RequireQualificationAndClose=id" also
              // matches "RequireQualification", so it takes the same id and also sets the close
              // flag, which later adds "CloseScript()" to the AutoExec tag.
              m_CloseAfterQualification = parms[i].StartsWith("RequireQualificationAndClose");
            }
            else if (parms[i].StartsWith("CustomerIdForHistory"))
            {
              string[] arg = parms[i].Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
              if (arg.Length == 2)
              {
                string unescaped = arg[1];
                unescaped = Uri.UnescapeDataString(unescaped);
                m_HistoryId = unescaped;
                System.Diagnostics.Trace.WriteLine(string.Format("CustomerIdForHistory is {0}", m_HistoryId));
              }
              else
              {
                Monitoring.Log(string.Format("Invalid parameter while trying to execute CustomerIdForHistory ({0})", uri.Query), "BrateVex");
              }
            }
          }

          // update history
          if (!redir && !m_NoHistoryHere && lst != null)
          {
            // add to history
            lst.Add(uri.ToString());
            // trim history
            if (lst.Count > 50) lst.RemoveAt(0);
          }

          // The query is split again because Back may have replaced uri.
          parms = uri.Query.Split(new char[] { '?', '&' }, StringSplitOptions.RemoveEmptyEntries);
          for (int i = 0; i < parms.Length; i++)
          {
            if (parms[i].StartsWith("AcId"))
            {
              string[] arg = parms[i].Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
              if (arg.Length < 2) continue;
              activityId = arg[1];
              // The script comes from the loader's cache, so an activity added in the admin module
              // can take up to one refresh period to become usable.
              script = GetScript(activityId);
            }
            else if (parms[i].StartsWith("PgId"))
            {
              string[] arg = parms[i].Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
              if (arg.Length < 2) continue;
              pageId = arg[1];
            }
            else if (parms[i].StartsWith("AgId"))
            {
              string[] arg = parms[i].Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
              if (arg.Length < 2) continue;

              m_AgentId = arg[1];
              if (request.Session != null)
              {
                if (request.Session.ContainsKey("ScAgentId"))
                  request.Session["ScAgentId"] = m_AgentId;
                else
                  request.Session.Add("ScAgentId", m_AgentId);
              }
              else Monitoring.Log("No session available when trying to store the agent id", "BrateVex", MonitoringLevel.Writedown);
            }
            else if (parms[i].StartsWith("CtId"))
            {
              string[] arg = parms[i].Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
              if (arg.Length < 2) continue;

              m_ContactId = arg[1];
              if (request.Session != null)
              {
                if (request.Session.ContainsKey("ScContactId"))
                  request.Session["ScContactId"] = m_ContactId;
                else
                  request.Session.Add("ScContactId", m_ContactId);
              }
              else Monitoring.Log("No session available when trying to store the contact id", "BrateVex", MonitoringLevel.Writedown);
            }
            else if (parms[i].StartsWith("Selected"))
            {
              string[] arg = parms[i].Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
              // "Selected=n" selects row n of the earlier multi-row lookup, reports its customer
              // id and redirects. It is ignored when n is not a non-negative integer, when there
              // is no OneResultPage directive, or when there is no contact data.
              if (arg.Length < 2)
                continue;
              string sval = arg[1];
              int index = -1;
              try
              {
                index = int.Parse(sval);
              }
              catch
              {
              }
              if (index >= 0 && !string.IsNullOrEmpty(m_Messageresultpage) && ci != null)
              {
                ci.SelectOne(index);
                SetCustomerId(m_ContactId, ci.Id);
                request.Redirect(m_Messageresultpage);
                return;
              }
            }                
          }                
        }

        if (script != null)
        {
          // Without PgId the script starts at its first page, and history is cut down to its
          // newest entry, the URL just added, so Back cannot go before the start of the script.
          if (string.IsNullOrEmpty(pageId))
          {
            if (lst != null && !m_NoHistoryHere)
            {
              while (lst.Count > 1)
                lst.RemoveAt(0);
            }

            if (script.Pages.Count > 0)
            {
              page = script.Pages[0];
            }
          }
          else
          {
            // Page ids are compared exactly; an unknown PgId leaves page null, and the CurrentPage
            // tags then evaluate to empty.
            foreach (ScriptPage scriptPage in script.Pages)
              if (scriptPage.Id.Equals(pageId))
              {
                page = scriptPage;
                break;
              }
          }
        }

        // only an HTTP call link of the activity's script (its ActionParam) is called
        if (!string.IsNullOrEmpty(m_OtherSheetUrl) && script != null && script.Pages.Exists(p => p.Links.Exists(l => l.ScriptAction == ScriptAction.HTTPCALL && m_OtherSheetUrl.Equals(l.ActionParam))))
        {
          // Runs only when the requested URL equals the ActionParam of an HTTPCALL link in the
          // current script. Tags in the URL are filled with HTML encoding turned off, so values
          // appear as plain text.
          m_OtherSheetUrl = ReplaceTags(m_OtherSheetUrl, page, ci, uri, activityId, true, string.Empty, m_Ip, null);
          Monitoring.Log(string.Format("RequireHttpCall url : {0}", m_OtherSheetUrl), "BrateVex");
          HttpWebResponse response = null;
          Stream resStream = null;
          StreamReader reader = null;
          string resReturn = null;
          try
          {
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(m_OtherSheetUrl);
            req.KeepAlive = false;
            req.Method = "GET";

            // The GET is fire-and-forget: its body is only logged, and failures are traced without
            // stopping the page from rendering.
            response = req.GetResponse() as HttpWebResponse;
            resStream = response.GetResponseStream();
            reader = new StreamReader(resStream);
            resReturn = reader.ReadToEnd();
          }
          catch (Exception ex)
          {
            Trace.WriteLine(ex.ToString());
          }
          finally
          {
            if (reader != null) reader.Close();
            if (resStream != null) resStream.Close();
            if (response != null) response.Close();
          }
          Monitoring.Log(string.Format("RequireHttpCall response : {0}", resReturn), "BrateVex");
        }

        if (!string.IsNullOrEmpty(m_PolledQualificationId))
        {
          Qualification qual = m_AdminAccess.GetQualification(m_PolledQualificationId);
          if (qual != null)
          {
            // The qualification event is sent only when both the agent id and the contact id are
            // known, from this query or from the session.
            if (!string.IsNullOrEmpty(m_AgentId) && !string.IsNullOrEmpty(m_ContactId))
            {
              ContactQualification evt = new ContactQualification();
              evt.Argued = (qual.Argued);
              evt.ContactId = m_ContactId;
              evt.ContactQualificationId = (qual.Id);
              evt.OriginatorId = (m_AgentId);
              evt.OriginatorType = OriginatorType.Agent;
              evt.Positive = (qual.Positive);
              evt.SystemMapping = (qual.SystemMapping);
              evt.Action = (qual.Action);
              evt.ServerId = "";
              evt.SiteId = "";
              // Fields of the qualification definition are copied onto the event, which is sent as
              // "@@StatEvent" on the contact item; server and site ids are left empty.
              m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, m_ContactId, "@@StatEvent", evt);
            }
            else
            {
              Monitoring.Log("Could not trigger qualification due to invalid active contact id or invalid agent id", "", MonitoringLevel.Error);
            }
          }
          else
          {
            Monitoring.Log("Could not trigger qualification due to invalid agent session object or invalid qualification", "", MonitoringLevel.Error);
          }
        }

        // History text is loaded only when the header names a HistoryConnection and the query
        // carries CustomerIdForHistory, and only when the activity from AcId exists and has a
        // campaign; otherwise the History tag is empty.
        if (m_HistoryConnection != null && m_HistoryId != null)
        {
          string sHistory = string.Empty;

          Trace.WriteLine(string.Format("Retrieving activity {0}", activityId));
          ZalriRex.Admin.IActivity activity = m_AdminAccess.GetActivity(activityId);
          if (activity != null)
          {
            string sCampaignId = activity.CampaignId;
            if (sCampaignId != null)
            {
              sHistory = ContactHistory.getHistory(m_HistoryConnection, sCampaignId, m_HistoryId);
            }
            else Trace.WriteLine("CampId is null");
          }
          else
          {
            Trace.WriteLine("Activity is null");
          }
          request.Response.SendText(ReplaceTags(content, page, ci, uri, activityId, false, m_CloseAfterQualification ? "CloseScript()" : string.Empty, m_Ip, sHistory));
        }
        else
        {
          request.Response.SendText(ReplaceTags(content, page, ci, uri, activityId, false, m_CloseAfterQualification ? "CloseScript()" : string.Empty, m_Ip, null));
        }
      }
      else
      {
        // The static processor is created on the first request for a file other than ".nsp" and
        // then reused.
        if (m_StaticFilesProcessor == null)
          m_StaticFilesProcessor = new StaticFilesProcessor(m_StaticFilesPath, m_StaticFilesSettings);
        m_StaticFilesProcessor.ProcessRequest(request);
      }
    }

    /// <summary>
    /// Copies Content while replacing each "&lt;%=name%&gt;" with a value found by its prefix:
    /// ContactInfo. (contact properties, or Data.column from the first row), CurrentPage. (the
    /// page, then a ScriptHelper), or General. (UrlParameters, AutoExec, Hostname, History).
    /// Unknown names or missing values become empty. For example, "Hi &lt;%=ContactInfo.Name%&gt;!"
    /// becomes "Hi " plus the encoded Name plus "!".
    /// </summary>
    private string ReplaceTags(string Content, ScriptPage curPage, ContactInformation ci, Uri requestUri, string activityId, bool disableHtmlEncode, string autoexecValue, string hostname, string historyVal)
    {
      int i = 0;
      int n = -1;
      int m = -1;
      string toreplace, obToReplace;
      StringBuilder sb = new StringBuilder();
      while (true)
      {
        n = Content.IndexOf("<%=", i);
        // When no further "<%=" exists, or the last one has no closing "%>", the rest of the text
        // is copied unchanged and scanning stops.
        if (n < 0) { sb.Append(Content.Substring(i)); break; }
        m = Content.IndexOf("%>", n);
        if (m < 0) { sb.Append(Content.Substring(i)); break; }

        sb.Append(Content.Substring(i, n - i));

        toreplace = Content.Substring(n + "<%=".Length, m - (n + "<%=".Length));
        obToReplace = null;
        if (toreplace.StartsWith("ContactInfo."))
        {
          toreplace = toreplace.Substring("ContactInfo.".Length);
          if (ci != null)
          {
            if (toreplace.StartsWith("Data."))
            {
              if (ci.Data.Count > 0)
              {
                toreplace = toreplace.Substring("Data.".Length);
                // Data. reads a column of the first row by name; NameValueCollection returns null
                // for an unknown column, and null appends nothing.
                obToReplace = disableHtmlEncode ? ci.Data[0][toreplace] : HttpUtility.HtmlEncode(ci.Data[0][toreplace]);
              }
              else Monitoring.Log("No Data available in contact information", "BrateVex");
            }
            else
            {
              obToReplace = Evaluate(ci, toreplace, disableHtmlEncode);
            }
          }
        }

        // CurrentPage. names are tried on the page object first; ScriptHelper, built from the
        // request path, the page and the activity id, is used only when the page gives no value.
        if (toreplace.StartsWith("CurrentPage."))
        {
          toreplace = toreplace.Substring("CurrentPage.".Length);
          obToReplace = Evaluate(curPage, toreplace, disableHtmlEncode);

          if (obToReplace == null)
          {
            obToReplace = Evaluate(new ScriptHelper(requestUri.AbsolutePath, curPage, activityId), toreplace, disableHtmlEncode);
          }
        }

        if (toreplace.StartsWith("General."))
        {
          toreplace = toreplace.Substring("General.".Length);
          // UrlParameters is the raw query string, including the leading '?', and is inserted
          // without HTML encoding, as are AutoExec, Hostname and History.
          if (toreplace.Equals("UrlParameters"))
            obToReplace = requestUri.Query;
          else if (toreplace.Equals("AutoExec"))
            obToReplace = autoexecValue;
          else if (toreplace.Equals("Hostname"))
            obToReplace = hostname;
          else if (toreplace.Equals("History"))
            obToReplace = historyVal;
        }

        // Appending null adds nothing, so an unresolved tag disappears from the output.
        sb.Append(obToReplace);
        i = m + "%>".Length;
      }


      return sb.ToString();
    }

    // retrieves a property path from another starting object.
    // For example, an arbitrary string can be evaluated as a path from an existing object.
    // The expression "Toto.Name.Title" on object "myobj" will evaluate to myobj.Toto.Name.Title if everything is valid on the chain
    // if any property fails to be retrieved while evaluating, then the function return null
    // Returns null if the property is not valid on the specialized object
    private string Evaluate(object startobj, string strExpression, bool disableHtmlEncode)
    {
      try
      {
        // Walks a dotted property path, matching names ignoring case. A name that matches no
        // property, or a null along the way, gives null, and any exception also gives null.
        // Results are HTML encoded unless the caller disables encoding or a NeedHtmlEncode
        // attribute on a property along the path sets its Value to false.
        bool encode = true;
        if (startobj == null) return null;
        string[] parts = strExpression.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
        object cur = startobj;
        for (int i = 0; i < parts.Length && cur != null; i++)
        {
          Type curType = cur.GetType();
          bool setNull = true;
          foreach (System.Reflection.PropertyInfo pinfo in curType.GetProperties())
            if (pinfo.Name.Equals(parts[i], StringComparison.OrdinalIgnoreCase))
            {
              cur = pinfo.GetValue(cur, null);
              setNull = false;
              // The encode flag is overwritten at each step whose property carries NeedHtmlEncode,
              // so the last such attribute on the path decides.
              foreach (System.Attribute attr in System.Attribute.GetCustomAttributes(pinfo))
              {
                if (attr.GetType() == typeof(NeedHtmlEncode))
                {
                  NeedHtmlEncode htmlencode = attr as NeedHtmlEncode;
                  if (htmlencode != null)
                  {
                    encode = htmlencode.Value;
                    break;
                  }
                }
              }
              break;
            }
          // Clearing cur when no property matched ends the loop through its cur != null condition.
          if (setNull) cur = null;
        }

        if (cur == null) return null;
        else
        {
          // Encoding applies only when both the attributes and the caller allow it.
          if (encode && false == disableHtmlEncode)
            return HttpUtility.HtmlEncode(cur.ToString());
          else
            return cur.ToString();
        }
      }
      catch (Exception)
      {
        return null;
      }
    }

    /// <summary>
    /// Returns null for a null-safe miss, that is, an activity that is unknown, inactive or not yet
    /// loaded by the loader thread.
    /// </summary>
    private Script GetScript(string activityId)
    {
      Script script = null;
      lock (m_Sync)
      {
        m_Scripts.TryGetValue(activityId, out script);
      }
      return script;
    }

    private void SetCustomerId(string ContactId, string CustomerId)
    {
      if (!string.IsNullOrEmpty(ContactId) && !string.IsNullOrEmpty(CustomerId))
      {
        ZalriRex.Data.SetCustomerId custId = new ZalriRex.Data.SetCustomerId();
        custId.ContactId = (ContactId);
        custId.CustomerId = CustomerId;
        custId.ServerId = string.Empty;
        custId.SiteId = string.Empty;
        m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, ContactId, "@@StatEvent", custId);
      }
    }
  }

}
