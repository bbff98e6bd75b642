/*
 * Answers HTTP requests for client checks in one of three ways. A request with no query and no
 * path after the application segment gets an HTML page listing the assembly version, the server
 * version and the request headers. A request with a path but no query, or with a query that has no
 * action key, is passed to a shared StaticFilesProcessor. The "versionsettings" action writes an
 * XML list of files under a folder inside the configured files path, with their versions, sizes
 * and overrides from that folder's Version.config. Load has to run first, because it sets the path
 * and the settings string that the processor and ListFiles use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

using NCS;
using NCS.ClientChannels;

namespace ZalriRex.ApplicationServer.Applications
{
    /// <summary>
    /// ClientCheck Application
    /// </summary>
    public class ClientCheck : BaseApplication
    {
			/// <summary>
			/// Constructor
			/// </summary>
			public ClientCheck() : base()
      {
      }

      /// <summary>
      /// Created on the first request that needs static files and reused after that. Its
      /// SearchFolder is reassigned on every such request, so the value is shared by all requests.
      /// </summary>
      private StaticFilesProcessor m_StaticFilesProcessor;
			/// <summary>
			/// Absolute form of the "filesPath" setting. It stays null when resolving the setting
			/// throws.
			/// </summary>
			private string m_StaticFilesPath;
			private string m_StaticFilesSettings;
			/// <summary>
			/// Splits the query string into pairs, and ValueSeparator splits each pair into a key
			/// and a value.
			/// </summary>
			private static char[] QuerySeparator = new char[] { '&' };
			private static char[] ValueSeparator = new char[] { '=' };

      /// <summary>
			/// Initialize Application
      /// </summary>
			/// <param name="appID"></param>
			/// <param name="appDefinition"></param>
			/// <returns></returns>
			public override bool Load(string appID, IApplicationDefinition appDefinition)
      {
        // If the base load fails, the settings below are never read and the caller gets false.
        if (!base.Load(appID, appDefinition)) return false;

				// Any exception from resolving the path is swallowed, which leaves
				// m_StaticFilesPath as it was.
				try {
					m_StaticFilesPath = Path.GetFullPath(appDefinition.Settings["filesPath"]);
				} catch {
				}
				// Passed without parsing to each StaticFilesProcessor this class creates.
				m_StaticFilesSettings = appDefinition.Settings["filesSettings"];

        return true;
      }

			/// <summary>
			/// ProcessRequest
			/// </summary>
			/// <param name="request"></param>
			public override void ProcessRequest(IHttpRequest request)
			{
				// Segments for "/app/" are "/" and "app/", so fewer than two segments means the
				// URL names no application, for example "/".
				if (request.Url.Segments.Length < 2) {
					request.Reject(400, "<html><head></head><body>Invalid request: "+request.Url.AbsolutePath+"</body></html>");
					return;
				}

				// Read once and used by the three referer tests below.
				IHttpHeader referer = request.Headers["referer"];
				if (string.IsNullOrEmpty(request.Url.Query)) {
					// Exactly two segments, as in "/app/", means there is no file path, so the
					// diagnostic page is shown.
					if (request.Url.Segments.Length < 3) {
						// No path so show server data
						StringBuilder b = new StringBuilder();
						string version = Assembly.GetExecutingAssembly().FullName;
						version = version.Substring(version.IndexOf("Version=") + 8);
						string productVersion = version.Substring(0, version.IndexOf(','));
						b.AppendFormat("<html><head><title>ClientCheck Application {0}</title></head><body>", productVersion);
						b.AppendFormat("<p>Server version:<br />&nbsp;&nbsp;{0}<br /></p>", BasePacket.ServerVersion);
						b.AppendFormat("<p>Client headers:<br />");
						foreach (IHttpHeader h in request.Headers.Values) {
							b.AppendFormat("&nbsp;&nbsp;{0}: {1}<br />", h.Name, h.Value);
						}
						b.Append("</p>");
						b.Append("</body></html>");
						request.Response.Headers.Add("content-type", "text/html");
						request.Response.SendText(b.ToString());
					} else {
						// The processor is built lazily, here or in the no-action branch, using
						// the values Load stored.
						if (m_StaticFilesProcessor == null) {
							m_StaticFilesProcessor = new StaticFilesProcessor(m_StaticFilesPath, m_StaticFilesSettings);
						}
						// A referer that contains the marker text, compared without regard to
						// case, selects the common search folder. Otherwise the folder is reset,
						// so the value set for an earlier request does not carry over on the
						// shared processor.
						if (referer != null && referer.Value.IndexOf( "BelnoliaClientSelector", StringComparison.OrdinalIgnoreCase ) >= 0 )
							m_StaticFilesProcessor.SearchFolder = "..\\common";
						else
							m_StaticFilesProcessor.SearchFolder = null;
						m_StaticFilesProcessor.ProcessRequest(request);
					}
					return;
				}

				// Parse action form query string
				string[] queryParts = request.Url.Query.Substring(1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries);
				SortedDictionary<string, string> values = new SortedDictionary<string,string>();
				foreach (string part in queryParts) {
					// The pair is split at the first '=' only, so "x=a=b" gives key "x" and value
					// "a=b", and a piece with no '=' gets an empty value. Keys are lowercased, so
					// a repeated key, even one that differs only in case, makes Add throw.
					string[] keyVal = part.Split(ValueSeparator, 2);
					values.Add(keyVal[0].ToLowerInvariant(), keyVal.Length > 1 ? keyVal[1] : string.Empty);
				}
				// A query without an action key is served as a static file, the same way as a
				// plain path.
				if (!values.ContainsKey("action")) {
					if (m_StaticFilesProcessor == null) {
						m_StaticFilesProcessor = new StaticFilesProcessor(m_StaticFilesPath, m_StaticFilesSettings);
					}
					if (referer != null && referer.Value.IndexOf( "BelnoliaClientSelector", StringComparison.OrdinalIgnoreCase ) >= 0 )
						m_StaticFilesProcessor.SearchFolder = "..\\common";
					else
						m_StaticFilesProcessor.SearchFolder = null;
					m_StaticFilesProcessor.ProcessRequest(request);
					return;
				}

				// Date and Expires get the same timestamp and are sent with no-cache, which makes
				// the XML answer expire at once.
				string dateStr = DateTime.Now.ToString("r");
				request.Response.Headers.Add("date", dateStr);
				request.Response.Headers.Add("cache-control", "no-cache");
				request.Response.Headers.Add("expires", dateStr);
				string action = values["action"].ToLowerInvariant();
				if (action.Equals("versionsettings", StringComparison.OrdinalIgnoreCase)) {
					// The folder is the third path segment without its slash. For
					// "/app/v2/?action=versionsettings" it is "v2", so this action needs at least
					// three segments.
					string folder = request.Url.Segments[2].Replace("/", "");
					// Names that resolve outside the files path, such as "..", get a 404.
					if (!IsInsideStaticFilesPath(folder)) {
						request.Reject(404);
						return;
					}
					// Closing the writer after ListFiles flushes the XML into the response stream.
					XmlTextWriter writer = new XmlTextWriter(request.Response.GetResponseStream(), Encoding.UTF8);
					ListFiles(folder, writer, referer != null && referer.Value.IndexOf("BelnoliaClientSelector", StringComparison.OrdinalIgnoreCase) >= 0);
					writer.Close();
				} else {
					request.Reject(404, "<html><head></head><body>Invalid action: "+action+"</body></html>");
				}
			}

			/// <summary>
			/// Both paths get exactly one trailing separator before the prefix test. Because of
			/// this, "C:\files2\" does not count as inside "C:\files\", while "C:\files\v2\" does.
			/// Case is ignored.
			/// </summary>
			private bool IsInsideStaticFilesPath(string folder)
			{
				string basePath = Path.GetFullPath(m_StaticFilesPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				string folderPath = Path.GetFullPath(Path.Combine(m_StaticFilesPath, folder)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				return folderPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
			}

			private void ListFiles(string folder, XmlTextWriter w, bool includeCommon)
			{
				// With the trailing backslash removed, Length + 1 below skips exactly one
				// separator when relative names are built.
				string folderPath = Path.Combine(m_StaticFilesPath, folder).TrimEnd(new char[] { '\\' });
				// Lists files recursively. A folder that does not exist makes GetFiles throw, and
				// this method does not catch it.
				string[] files = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories);
				XmlDocument configuration = new XmlDocument();
				// A missing or invalid Version.config is only logged. The empty document then
				// matches nothing, so every file gets the default version range.
				try {
					configuration.Load(Path.Combine(folderPath, "Version.config"));
				} catch {
					BaseApplication.Monitoring.Log("Invalid or missing version.config file in " + folderPath );
				}

				w.WriteStartDocument(true);
				w.WriteStartElement("versionSettings");
				w.WriteStartElement("modules");

				for (int i=0; i<files.Length; i++) {
					// The configuration file itself is never listed.
					if (Path.GetFileName(files[i]).Equals("version.config", StringComparison.OrdinalIgnoreCase)) continue;
					// With folderPath "C:\files\v2", the file "C:\files\v2\bin\a.dll" gives
					// "bin\a.dll".
					string relFileName = files[i].Substring(folderPath.Length + 1);
					FileInfo info = new FileInfo(files[i]);
					w.WriteStartElement("file");
					w.WriteAttributeString("name", relFileName);
					FileVersionInfo v = FileVersionInfo.GetVersionInfo(files[i]);
					// FileVersion and ProductVersion are empty for files without a version
					// resource, and the attributes are then left out.
					if (!string.IsNullOrEmpty(v.FileVersion)) w.WriteAttributeString("version", v.FileVersion);
					if (!string.IsNullOrEmpty(v.ProductVersion)) w.WriteAttributeString("productVersion", v.ProductVersion);
					// The lookup uses the lowercased relative name and is relative to the document
					// node, so it matches only when the root element of Version.config is
					// "modules" and the name attributes are lowercase.
					string specialPath = string.Format("modules/file[@name=\"{0}\"]", relFileName.ToLower());
					XmlNode fileSettings = configuration.SelectSingleNode(specialPath);
					if (fileSettings != null) {
						// Every configured attribute except name is copied onto the file element,
						// and the min/max defaults below are not added.
						foreach(XmlAttribute attr in fileSettings.Attributes) {
							if (!attr.Name.Equals("name", StringComparison.OrdinalIgnoreCase))
								w.WriteAttributeString(attr.Name, attr.Value);
						}
					} else {
						// With no configured entry, minVersion and maxVersion are both set to the
						// file's own version, which pins that exact version.
						if (!string.IsNullOrEmpty(v.FileVersion)) {
							w.WriteAttributeString("minVersion", v.FileVersion);
							w.WriteAttributeString("maxVersion", v.FileVersion);
						}
					}
					// The size in bytes from FileInfo.
					w.WriteAttributeString("fileSize", info.Length.ToString());
					w.WriteEndElement();
				}

				// Files of the "common" folder are appended to the same modules element. Their
				// names are relative to "common", but their overrides are still looked up in the
				// Version.config of the requested folder.
				if (includeCommon) {
					folderPath = Path.Combine(m_StaticFilesPath, "common").TrimEnd(new char[]{'\\'});
					try {
						files = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories);
					} catch {
						// A missing or unreadable common folder adds no entries.
						files = new string[0];
					}

					for (int i=0; i<files.Length; i++) {
						if (Path.GetFileName(files[i]).Equals("version.config", StringComparison.OrdinalIgnoreCase)) continue;
						string relFileName = files[i].Substring(folderPath.Length + 1);
						FileInfo info = new FileInfo(files[i]);
						w.WriteStartElement("file");
						w.WriteAttributeString("name", relFileName);
						FileVersionInfo v = FileVersionInfo.GetVersionInfo(files[i]);
						if (!string.IsNullOrEmpty(v.FileVersion)) w.WriteAttributeString("version", v.FileVersion);
						if (!string.IsNullOrEmpty(v.ProductVersion)) w.WriteAttributeString("productVersion", v.ProductVersion);
						string specialPath = string.Format("modules/file[@name=\"{0}\"]", relFileName.ToLower());
						XmlNode fileSettings = configuration.SelectSingleNode(specialPath);
						if (fileSettings != null) {
							foreach(XmlAttribute attr in fileSettings.Attributes) {
								if (!attr.Name.Equals("name", StringComparison.OrdinalIgnoreCase))
									w.WriteAttributeString(attr.Name, attr.Value);
							}
						} else {
							if (!string.IsNullOrEmpty(v.FileVersion)) {
								w.WriteAttributeString("minVersion", v.FileVersion);
								w.WriteAttributeString("maxVersion", v.FileVersion);
							}
						}
						w.WriteAttributeString("fileSize", info.Length.ToString());
						w.WriteEndElement();
					}
				}

				// Closes modules and then versionSettings, matching the two start elements.
				w.WriteEndElement();
				w.WriteEndElement();
				w.WriteEndDocument();
			}
		}
}
