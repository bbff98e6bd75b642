/*
 * Serves files from a local directory. The constructor parses a settings string into an extension
 * list, a Cache-Control value and a cache duration. For listed extensions, when a session exists,
 * it builds a browser-specific copy of the source by filtering marker lines and applying
 * replacements, and rebuilds the copy when the source is newer. Requests with query values get
 * placeholders filled from the query and are not cached. Other requests are sent as files with
 * Last-Modified, ETag and an expiry based on the cache duration. File generation is serialised by
 * one static lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.CodeDom.Compiler;
using System.Text;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Policy;
using System.CodeDom;

using NCS;

namespace ZalriRex.ApplicationServer.Applications
{
  public class DynamicFilesProcessor
  {
    private string m_LocalPath;
    /// <summary>
    /// Matched with IndexOf against the requested extension, so this is one concatenated string,
    /// for example ".js.css".
    /// </summary>
    private string m_SpecificExt = "";
    private string m_CacheControl = "no-cache";
    /// <summary>
    /// Number of minutes added to the current time for the Expires header.
    /// </summary>
    private int m_CacheDuration = 0;

    /// <summary>
    /// Parses name=value pairs separated by ';'. Only quoted values, in ' or ", are stored, and a
    /// doubled quote inside one becomes '"'. For "specificExt='.js.css'; cacheDuration='60'",
    /// m_SpecificExt becomes ".js.css" and m_CacheDuration becomes 60. Settings must not be null.
    /// </summary>
    public DynamicFilesProcessor(string localPath, string settings)
    {
      m_LocalPath = localPath;
      char quoteChar = '\0';
      bool inSetting = false;
      int settingBegin = 0;
      string settingName = "";
      StringBuilder value = null;
      for (int i = 0; i < settings.Length; i++) {
        // After '=' and until ';', characters outside quotes only open a quote or end the setting.
        // Unquoted value text is dropped.
        if (inSetting) {
          if (quoteChar != '\0') {
            if (settings[i] == quoteChar) {
              if (i < settings.Length - 1 && settings[i + 1] == quoteChar) {
                value.Append('"');
                i++;
              } else {
                quoteChar = '\0';
                // Names are trimmed and lowercased at the '=', so they match in any case. Unknown
                // names are ignored.
                if (settingName.Equals("specificext")) {
                  m_SpecificExt = value.ToString();
                } else if (settingName.Equals("cachecontrol")) {
                  m_CacheControl = value.ToString();
                } else if (settingName.Equals("cacheduration")) {
                  try {
                    m_CacheDuration = Convert.ToInt32(value.ToString());
                  } catch {
                    // A non-numeric duration also sets Cache-Control back to no-cache, so caching
                    // is off even when cacheControl was given earlier.
                    m_CacheControl = "no-cache";
                    m_CacheDuration = 0;
                  }
                }
              }
            } else {
              value.Append(settings[i]);
            }
          } else {
            switch (settings[i]) {
              case '"':
              case '\'': quoteChar = settings[i]; break;
              case ';':
                inSetting = false;
                settingBegin = i + 1;
                break;
            }
          }
        } else {
          if (settings[i] == '=') {
            // The name runs from just after the previous ';', or from the start, up to this '='.
            settingName = settings.Substring(settingBegin, i - settingBegin).Trim().ToLowerInvariant();
            value = new StringBuilder();
            inSetting = true;
          }
        }
      }
    }

    #region Variables

    private static char[] QuerySeparator = new char[] { '&' };
    private static char[] ValueSeparator = new char[] { '=' };
    /// <summary>
    /// Static, so generation is serialised across every instance.
    /// </summary>
    private static object m_DynamicFilesLock = new object();

    #endregion

    #region Loading files

    private void MakeDynamicFile(string fileName, string specificFileName, BrowserType browserType, string appID)
    {
      string sessionGuid = Guid.NewGuid().ToString("N");
      int n = 0;
      AssemblyName asmName = new AssemblyName("NSP_" + sessionGuid);
      AppDomain dom = AppDomain.CreateDomain("DOM_" + sessionGuid, new Evidence(AppDomain.CurrentDomain.Evidence));
      AssemblyBuilder asmBuilder = dom.DefineDynamicAssembly(asmName, AssemblyBuilderAccess.Run);
      asmBuilder.DefineDynamicModule("MOD_" + sessionGuid);

      string[] nspFiles = Directory.GetFiles(m_LocalPath, "*.nsp");
      CodeDomProvider provider = CodeDomProvider.CreateProvider("CSharp");
      foreach (string f in nspFiles) {
        try {
          CodeCompileUnit unit = new CodeCompileUnit();
          CodeNamespace codeNS = new CodeNamespace(provider.CreateValidIdentifier(f));
          unit.Namespaces.Add(codeNS);

          CodeTypeDeclaration codeClass = new CodeTypeDeclaration("NspHandler");
          codeNS.Types.Add(codeClass);

          CodeSnippetExpression retExp = new CodeSnippetExpression("DateTime.Now.ToString();");
          CodeMemberProperty prop = new CodeMemberProperty();
          prop.Name = "Prop__" + (++n).ToString();
          prop.Type = new CodeTypeReference(typeof(string));
          prop.Attributes = MemberAttributes.Public;
          prop.GetStatements.Add(new CodeMethodReturnStatement(retExp));
          codeClass.Members.Add(prop);

          CompilerParameters parms = new CompilerParameters();
          parms.GenerateInMemory = true;
          parms.GenerateExecutable = false;
          provider.CompileAssemblyFromDom(parms, unit);
        } catch {
        }
      }

      lock (m_DynamicFilesLock) {
        StringBuilder b = new StringBuilder();
        NameValueCollection replaces = new NameValueCollection();
        bool addToOutput = true;

        string[] inputLines = File.ReadAllLines(fileName);
        for (int i = 0; i < inputLines.Length; i++) {
          if (inputLines[i].StartsWith("<!IS_BROWSER_NOT") || inputLines[i].StartsWith("/*<!IS_BROWSER_NOT") ||
            inputLines[i].StartsWith("//<!IS_BROWSER_NOT")) {
            string[] parts = inputLines[i].Split(new char[] { ' ', ',', '>' });
            addToOutput = true;
            for (int p = 1; p < parts.Length; p++) {
              if (parts[p].Length > 0 && parts[p][0] != '*') {
                try {
                  BrowserVariants var = (BrowserVariants)(Enum.Parse(typeof(BrowserVariants), parts[p], true));
                  if (browserType.Variant == var) {
                    addToOutput = false;
                    break;
                  }
                } catch { }
              }
            }
          } else if (inputLines[i].StartsWith("<!IS_BROWSER_ELSE") || inputLines[i].StartsWith("/*<!IS_BROWSER_ELSE") ||
            inputLines[i].StartsWith("//<!IS_BROWSER_ELSE")) {
            addToOutput = !addToOutput;
          } else if (inputLines[i].StartsWith("<!IS_BROWSER") || inputLines[i].StartsWith("/*<!IS_BROWSER") ||
            inputLines[i].StartsWith("//<!IS_BROWSER")) {
            string[] parts = inputLines[i].Split(new char[] { ' ', ',', '>' });
            addToOutput = true;
            for (int p = 1; p < parts.Length; p++) {
              if (parts[p].Length > 0 && parts[p][0] != '*') {
                try {
                  BrowserVariants var = (BrowserVariants)(Enum.Parse(typeof(BrowserVariants), parts[p], true));
                  addToOutput = false;
                  if (browserType.Variant == var) {
                    addToOutput = true;
                    break;
                  }
                } catch { }
              }
            }
          } else if (inputLines[i].StartsWith("<!REPLACE") || inputLines[i].StartsWith("/*<!REPLACE") ||
            inputLines[i].StartsWith("//<!REPLACE")) {
            if (addToOutput) {
              string[] parts = inputLines[i].Split(new char[] { ' ', ',', '>' });
              if (parts.Length > 2) {
                replaces.Add(parts[1], parts[2]);
              }
            }
          } else {
            if (addToOutput) {
              b.AppendLine(inputLines[i]);
            }
          }
        }

        for (int i = 0; i < replaces.Count; i++) {
          string tmp = replaces[i].Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&").Replace("&nbsp;", " ").Replace("&quot;", "\"");
          b.Replace(replaces.GetKey(i), tmp);
        }
        b.Replace("<!CR_LOCATION>", appID);
        b.Replace("<!CR_BROWSER>", browserType.Variant.ToString());
        b.Replace("<!CR_VERSION>", BasePacket.ServerVersion);

        File.WriteAllText(specificFileName, b.ToString(), Encoding.UTF8);
      }
    }

    private void MakeSpecificFile(string fileName, string specificFileName, BrowserType browserType, string appID)
    {
      // The lock keeps two requests from writing the same specific file at the same time.
      lock (m_DynamicFilesLock) {
        StringBuilder b = new StringBuilder();
        NameValueCollection replaces = new NameValueCollection();
        bool addToOutput = true;
        string[] inputLines = File.ReadAllLines(fileName);
        for (int i = 0; i < inputLines.Length; i++) {
          if (inputLines[i].StartsWith("<!IS_BROWSER_NOT") || inputLines[i].StartsWith("/*<!IS_BROWSER_NOT") ||
            inputLines[i].StartsWith("//<!IS_BROWSER_NOT")) {
            string[] parts = inputLines[i].Split(new char[] { ' ', ',', '>' });
            // Following lines are included unless the session's variant is one of the listed
            // names.
            addToOutput = true;
            for (int p = 1; p < parts.Length; p++) {
              if (parts[p].Length > 0 && parts[p][0] != '*') {
                try {
                  BrowserVariants var = (BrowserVariants)(Enum.Parse(typeof(BrowserVariants), parts[p], true));
                  if (browserType.Variant == var) {
                    addToOutput = false;
                    break;
                  }
                } catch { }
              }
            }
          } else if (inputLines[i].StartsWith("<!IS_BROWSER_ELSE") || inputLines[i].StartsWith("/*<!IS_BROWSER_ELSE") ||
            inputLines[i].StartsWith("//<!IS_BROWSER_ELSE")) {
            // Inverts the current include state for the lines that follow.
            addToOutput = !addToOutput;
          } else if (inputLines[i].StartsWith("<!IS_BROWSER") || inputLines[i].StartsWith("/*<!IS_BROWSER") ||
            inputLines[i].StartsWith("//<!IS_BROWSER")) {
            string[] parts = inputLines[i].Split(new char[] { ' ', ',', '>' });
            addToOutput = true;
            for (int p = 1; p < parts.Length; p++) {
              if (parts[p].Length > 0 && parts[p][0] != '*') {
                try {
                  BrowserVariants var = (BrowserVariants)(Enum.Parse(typeof(BrowserVariants), parts[p], true));
                  // Each valid name first excludes the lines, and a match includes them again. A
                  // marker that lists no valid name leaves them included.
                  addToOutput = false;
                  if (browserType.Variant == var) {
                    addToOutput = true;
                    break;
                  }
                } catch { }
              }
            }
          } else if (inputLines[i].StartsWith("<!REPLACE") || inputLines[i].StartsWith("/*<!REPLACE") ||
            inputLines[i].StartsWith("//<!REPLACE")) {
            // "<!REPLACE key value>" records key and value only inside included sections. Values
            // cannot contain spaces or commas, so entities are used and decoded below. With
            // NameValueCollection, a repeated key gets its values joined by commas.
            if (addToOutput) {
              string[] parts = inputLines[i].Split(new char[] { ' ', ',', '>' });
              if (parts.Length > 2) {
                replaces.Add(parts[1], parts[2]);
              }
            }
          } else {
            if (addToOutput) {
              b.AppendLine(inputLines[i]);
            }
          }
        }

        // Replacements run after the whole text is assembled, so they also change lines above
        // their REPLACE line, and they are applied in the order they were recorded. "&amp;" is
        // decoded after "&lt;", so "&amp;lt;" becomes "&lt;".
        for (int i = 0; i < replaces.Count; i++) {
          string tmp = replaces[i].Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&").Replace("&nbsp;", " ").Replace("&quot;", "\"");
          b.Replace(replaces.GetKey(i), tmp);
        }
        // Built-in placeholders. ProcessRequest passes an empty appID, which removes
        // <!CR_LOCATION>.
        b.Replace("<!CR_LOCATION>", appID);
        b.Replace("<!CR_BROWSER>", browserType.Variant.ToString());
        b.Replace("<!CR_VERSION>", BasePacket.ServerVersion);

        // Overwrites the specific file as UTF-8 text.
        File.WriteAllText(specificFileName, b.ToString(), Encoding.UTF8);
      }
    }

    #endregion

    private bool IsInsideLocalPath(string fileName)
    {
      // An empty localPath means the current directory. A trailing backslash is added to both
      // paths, so "C:\web\a.js\" starts with "C:\web\" but "C:\web2\" does not.
      string basePath = Path.GetFullPath(string.IsNullOrEmpty(m_LocalPath) ? "." : m_LocalPath).TrimEnd('\\') + "\\";
      string fullName = Path.GetFullPath(fileName).TrimEnd('\\') + "\\";
      return fullName.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }

    private static string EncodeValue(string value)
    {
      // '&' is replaced first so that the entities added afterwards are not encoded again. For
      // example, "a<b" becomes "a&lt;b".
      return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
    }

    public void ProcessRequest(IHttpRequest request)
    {
			ProcessRequest(request, null);
    }

    public void ProcessRequest(IHttpRequest request, NameValueCollection settings)
    {
			ProcessRequest(request, settings, null);
    }

		public void ProcessRequest(IHttpRequest request, NameValueCollection settings, string forceFileName)
		{
      // The session is null when it is not an HttpSession, and then no browser-specific file is
      // made.
      HttpSession ses = request.Session as HttpSession;

      SortedDictionary<string, string> values = new SortedDictionary<string, string>();
      string fileName = m_LocalPath;
      // Segments from index 2 onward skip "/" and the application segment, so "/app/css/site.css"
      // maps to localPath\css\site.css.
      for (int i = 2; i < request.Url.Segments.Length; i++)
        fileName = Path.Combine(fileName, request.Url.Segments[i].Replace('/', '\\'));
      if (!string.IsNullOrEmpty(request.Url.Query)) {
        string[] queryParts = request.Url.Query.Substring(1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (string part in queryParts) {
          string[] keyVal = part.Split(ValueSeparator, 2);
          // Keys are lowercased, and a repeated key makes Add throw.
          values.Add(keyVal[0].ToLowerInvariant(), keyVal.Length > 1 ? keyVal[1] : string.Empty);
        }
      }
			// A last name with no dot, such as the empty name of "/app/docs/", is treated as a
			// directory. It gets the defaultFile setting or a 404.
			if (Path.GetFileName(fileName).IndexOf( '.' ) < 0 ) {
				if (settings != null && !string.IsNullOrEmpty( settings[ "defaultFile" ] )) {
					fileName = Path.Combine( fileName, settings[ "defaultFile" ] );
				} else {
					request.Reject(404);
					return;
				}
			}
			// The check runs after defaultFile is appended, so the final path is the one tested.
			if (!IsInsideLocalPath(fileName)) {
				request.Reject(404);
				return;
			}
			string orgFileName = fileName;
			if (!string.IsNullOrEmpty(forceFileName)) {
				// Swaps in the forced file name while keeping the requested directory.
				orgFileName = Path.Combine(Path.GetDirectoryName(fileName), forceFileName);
			}

			string specificFileName;
			if (m_SpecificExt.IndexOf(Path.GetExtension(orgFileName).ToLowerInvariant()) >= 0 && ses != null) {
				// For "C:\web\site.css", browser family F and variant V, this gives
				// "C:\web\site.F.V.css". The file is rebuilt when it is missing or older than the
				// source.
				specificFileName = Path.GetDirectoryName(orgFileName) + @"\" + Path.GetFileNameWithoutExtension(orgFileName) + "." + ses.Browser.Family + "." + ses.Browser.Variant + Path.GetExtension(orgFileName);
				if (File.Exists(orgFileName) && (!File.Exists(specificFileName) || File.GetLastWriteTime(orgFileName) > File.GetLastWriteTime(specificFileName))) {
					MakeSpecificFile(orgFileName, specificFileName, ses.Browser, "");
				}
			} else {
				specificFileName = orgFileName;
			}

			// If neither the source nor a built file exists, the request gets a 404.
			if (!File.Exists(specificFileName)) {
				request.Reject( 404 );
				return;
			}
			// Any query value switches to placeholder filling with no-cache headers instead of a
			// cacheable file.
			if (values.Count > 0) {
				string content = File.ReadAllText( specificFileName );
				DateTime dt = DateTime.UtcNow;
				string dateStr = dt.ToString( "r" );
				request.Response.Headers.Add( "Date", dateStr );
				request.Response.Headers.Add( "Cache-Control", "no-cache" );
				request.Response.Headers.Add( "Expires", dateStr );
				int index;
				while ((index = content.IndexOf( "/*[" )) >= 0) {
					int end = content.IndexOf( "]*/", index );
					if (end < 0) {
						break;
					}
					string key = content.Substring( index + 3, end - (index + 3) );
					content = content.Remove( index, end + 3 - index );
					if (values.ContainsKey( key )) content = content.Insert( index, EncodeValue( values[ key ] ) );
				}
				// Same as above for "<!--[key]-->", with its 5-character opener and 4-character
				// closer.
				while ((index = content.IndexOf( "<!--[" )) >= 0) {
					int end = content.IndexOf( "]-->", index );
					if (end < 0) {
						break;
					}
					string key = content.Substring( index + 5, end - (index + 5) );
					content = content.Remove( index, end + 4 - index );
					if (values.ContainsKey( key )) content = content.Insert( index, EncodeValue( values[ key ] ) );
				}
				request.Response.SendText( content, Path.GetExtension(specificFileName));
			} else {
				DateTime modDt = File.GetLastWriteTimeUtc( specificFileName );
				request.Response.Headers.Add( "Last-Modified", modDt.ToString( "r" ) );
				// The ETag adds the creation ticks to the modification time in seconds (ticks /
				// 10,000,000), so it changes whenever the file is rewritten.
				request.Response.Headers.Add( "ETag", new StringValue( ((File.GetCreationTimeUtc(specificFileName).Ticks + (modDt.Ticks/10000000)).ToString()), true, '"') );
				DateTime dt = DateTime.UtcNow;
				string dateStr = dt.ToString( "r" );
				// With the default duration of 0, Expires equals Date.
				dt = dt.AddMinutes(  m_CacheDuration );
				string expiresStr = dt.ToString( "r" );
				request.Response.Headers.Add( "Date", dateStr );
				request.Response.Headers.Add( "Cache-Control", m_CacheControl );
				request.Response.Headers.Add( "Expires", expiresStr );
				request.Response.SendFile(specificFileName);
			}
    }
  }
}
