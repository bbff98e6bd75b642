/*
 * Serves files from a local folder in answer to HTTP requests, and can rewrite some file types for
 * each browser and each request. The constructor parses a settings string into cache options, a
 * temp folder, the extensions that get special handling and default placeholder values.
 * ProcessRequest maps the URL onto a path under the local folder. For a special extension with a
 * session, it first builds a browser-specific copy through MakeSpecificFile under a shared static
 * lock. It then either fills placeholders and sends text, or sends the file with cache headers and
 * possible 304 replies.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.Specialized;
using System.IO;

using ZalriRex.ApplicationServer.Threading;

namespace ZalriRex.ApplicationServer.Applications
{
    public class StaticFilesProcessor
    {
        #region Members
        /// <summary>
        /// Root folder that URL segments are appended to; set only by the constructor.
        /// </summary>
        private string m_LocalPath;
        /// <summary>
        /// Extensions with their dots that trigger browser-specific copies and placeholder filling,
        /// matched as a substring, so ".css.js" covers both ".css" and ".js".
        /// </summary>
        private string m_SpecificExt = "";
        private string m_CacheControl = "no-cache";
        /// <summary>
        /// Minutes added to the current time for the Expires header; 0 makes Expires equal to Date.
        /// </summary>
        private int m_CacheDuration = 0;
        /// <summary>
        /// When empty, browser-specific copies are written beside their source file; otherwise they
        /// go here under a flattened name.
        /// </summary>
        private string m_TempFolder = "";
        /// <summary>
        /// Holds settings keys other than the four known ones, used for placeholders when the query
        /// has no value for that key.
        /// </summary>
        private NameValueCollection m_ReplaceValues = new NameValueCollection();
        private static char[] QuerySeparator = { '&' };
        private static char[] ValueSeparator = { '=' };
        /// <summary>
        /// Static, so one lock serializes generating and reading specific files across all
        /// instances.
        /// </summary>
        private static object m_StaticFilesLock = new Object();
        /// <summary>
        /// Set when the type is first initialized; specific files older than this are rebuilt, so
        /// each process run regenerates them at least once on demand.
        /// </summary>
        private static DateTime m_LastStartupTime = DateTime.Now;
        /// <summary>
        /// Optional subfolder name tried in the same directory when the requested file is missing.
        /// </summary>
        private string m_SearchFolder = null;

        #endregion

        #region Private methods

        private void MakeSpecificFile(string fileName, string specificFileName, BrowserType browserType, string appID)
        {
            // ProcessRequest already holds this lock when it calls here; C# locks are reentrant,
            // so taking it again does not block.
            lock (m_StaticFilesLock)
            {
                NameValueCollection replace = new NameValueCollection();
                bool replaceZone = true;

                string[] lines = File.ReadAllLines(fileName);

                StringBuilder sb = new StringBuilder(lines.Length * 50);

                for (int n = 0; n < lines.Length; n++)
                {
                    // The NOT and ELSE tests must come before the plain IS_BROWSER test, because
                    // "<!IS_BROWSER" is a prefix of both.
                    if (lines[n].StartsWith("<!IS_BROWSER_NOT") || lines[n].StartsWith("/*<!IS_BROWSER_NOT") || lines[n].StartsWith("//<!IS_BROWSER_NOT"))
                    {
                        string[] values = lines[n].Split(new char[] { ' ', ',', '>' });

                        // IS_BROWSER_NOT opens a zone that is kept unless the current browser
                        // variant is listed.
                        replaceZone = true;

                        for (int i = 1; i < values.Length; i++)
                        {
                            if (values[i].Length > 0 && values[i][0] != '*')
                            {
                                try
                                {
                                    BrowserVariants unacceptableVariant = (BrowserVariants)Enum.Parse(typeof(BrowserVariants), values[i], true);

                                    if (browserType.Variant == unacceptableVariant)
                                    {
                                        replaceZone = false;
                                        break; ;
                                    }
                                }
                                catch
                                { ;}
                            }
                        }
                    }
                    else if (lines[n].StartsWith("<!IS_BROWSER_ELSE") || lines[n].StartsWith("/*<!IS_BROWSER_ELSE") || lines[n].StartsWith("//<!IS_BROWSER_ELSE"))
                    {
                        // Inverts whatever the last IS_BROWSER or IS_BROWSER_NOT decided, giving
                        // an else branch; there is no nesting, so a second ELSE flips the zone
                        // back.
                        replaceZone = !replaceZone;
                    }
                    else if (lines[n].StartsWith("<!IS_BROWSER") || lines[n].StartsWith("/*<!IS_BROWSER") || lines[n].StartsWith("//<!IS_BROWSER"))
                    {
                        //<!IS_BROWSER IE,NN,AVANT,FIREFOX,OPERA>

                        string[] values = lines[n].Split(new char[] { ' ', ',', '>' });

                        replaceZone = true;

                        for (int i = 1; i < values.Length; i++)
                        {
                            if (values[i].Length > 0 && values[i][0] != '*')
                            {
                                try
                                {
                                    BrowserVariants acceptableVariant = (BrowserVariants)Enum.Parse(typeof(BrowserVariants), values[i], true);
                                    replaceZone = false;

                                    if (browserType.Variant == acceptableVariant)
                                    {
                                        replaceZone = true;
                                        break; ;
                                    }
                                }
                                catch
                                { ;}
                            }
                        }
                    }
                    else if (lines[n].StartsWith("<!REPLACE") || lines[n].StartsWith("/*<!REPLACE") || lines[n].StartsWith("//<!REPLACE"))
                    {
                        // The syntax is <!REPLACE key value>, and only the first two tokens after
                        // the directive count. So neither key nor value can hold a space, comma or
                        // '>' directly, which is why the value is entity-decoded below.
                        if (replaceZone)
                        {
                            string[] values = lines[n].Split(new char[] { ' ', ',', '>' });
                            if (values.Length > 2)
                            {
                                // NameValueCollection.Add keeps a repeated key as one entry, so a
                                // key given twice yields both values joined by a comma.
                                replace.Add(values[1], values[2]);
                            }
                        }
                    }
                    else
                    {
                        if (replaceZone)
                        {
                            sb.AppendLine(lines[n]);
                        }
                    }
                }

                // Substitutions run over the whole text in the order keys were first added, so a
                // later key can also match text inserted by an earlier one.
                for (int n = 0; n < replace.Count; n++)
                {
                    // &amp; is decoded after &lt; and &gt;, so "&amp;lt;" becomes "&lt;" and not
                    // "<".
                    string rep = replace[n].Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&").Replace("&nbsp;", " ").Replace("&quot;", "\"");
                    sb.Replace(replace.GetKey(n), rep);
                }

                // Built-in tokens are replaced after the REPLACE pairs; ProcessRequest passes an
                // empty appID, which just removes <!CR_LOCATION>.
                sb.Replace("<!CR_LOCATION>", appID);
                sb.Replace("<!CR_BROWSER>", browserType.Variant.ToString());
                sb.Replace("<!CR_VERSION>", BasePacket.ServerVersion);

                File.WriteAllText(specificFileName, sb.ToString(), Encoding.UTF8);
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Parses settings of the form key="value";key='value'. Keys are trimmed and lower-cased. A
        /// value counts only inside single or double quotes, and a doubled quote inside stands for
        /// one quote. Known keys set the fields; any other key goes to m_ReplaceValues, where a
        /// repeat overwrites the earlier value. Example: cacheduration="60";title='It''s' sets
        /// m_CacheDuration to 60 and title to It's.
        /// </summary>
        public StaticFilesProcessor(string localPath, string settings)
        {
            m_LocalPath = localPath;

            char quote = '\0';
            bool insideValue = false;
            int startIndex = 0;
            string string1 = "";
            StringBuilder sb = null;
            for (int i = 0; i < settings.Length; i++)
            {
                // insideValue is true from a key's '=' up to the ';' that ends its entry;
                // startIndex marks where the next key's text begins.
                if (insideValue)
                {
                    if (quote != '\0')
                    {
                        if (settings[i] == quote)
                        {
                            if (i < settings.Length - 1 && settings[i + 1] == quote)
                            {
                                sb.Append(quote);
                                i++;
                            }
                            else
                            {
                                quote = '\0';
                                if (string1.Equals("specificext"))
                                {
                                    m_SpecificExt = sb.ToString();
                                }
                                else if (string1.Equals("cachecontrol"))
                                {
                                    m_CacheControl = sb.ToString();
                                }
                                else if (string1.Equals("tempfolder"))
                                {
                                    m_TempFolder = sb.ToString();
                                }
                                else if (string1.Equals("cacheduration"))
                                {
                                    try
                                    {
                                        // A non-numeric duration resets both cache settings to
                                        // their defaults, though a cachecontrol key later in the
                                        // string still overrides them.
                                        m_CacheDuration = Convert.ToInt32(sb.ToString());
                                    }
                                    catch
                                    {
                                        m_CacheControl = "no-cache";
                                        m_CacheDuration = 0;
                                    }
                                }
                                else
                                {
                                    m_ReplaceValues.Set(string1, sb.ToString());
                                }
                            }
                        }
                        else
                        {
                            sb.Append(settings[i]);
                        }
                    }
                    else
                    {
                        // Outside quotes only a quote character or ';' matters; any other
                        // character, an unquoted value included, is dropped.
                        switch (settings[i])
                        {
                            case '\'':
                            case '\"':
                                quote = settings[i];
                                break;

                            case ';':
                                insideValue = false;
                                startIndex = i + 1;
                                break;
                        }
                    }
                }
                else
                {
                    if (settings[i] == '=')
                    {
                        // All text since the last ';' up to this '=' becomes the key.
                        string1 = settings.Substring(startIndex, i - startIndex).Trim().ToLowerInvariant();
                        sb = new StringBuilder();
                        insideValue = true;
                    }
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// When non-empty, ProcessRequest falls back to this subfolder for files missing from the
        /// resolved directory.
        /// </summary>
        internal string SearchFolder
        {
            get { return m_SearchFolder; }
            set { m_SearchFolder = value; }
        }

        #endregion

        #region Process request

        /// <summary>
        /// The shorter overloads pass null for settings and forceFileName; null settings means no
        /// defaultFile.
        /// </summary>
        public void ProcessRequest(IHttpRequest request)
        {
            ProcessRequest(request, null);
        }

        public void ProcessRequest(IHttpRequest request, NameValueCollection settings)
        {
            ProcessRequest(request, settings, null);
        }


        /// <summary>
        /// Resolves the request to a file, then answers with a 404, a text response with its
        /// placeholders filled, a 304, or the file itself. settings may supply defaultFile for
        /// paths without an extension. forceFileName, when given, replaces the file name but keeps
        /// the directory taken from the URL.
        /// </summary>
        public void ProcessRequest(IHttpRequest request, NameValueCollection settings, string forceFileName)
        {
            HttpSession session = request.Session as HttpSession;

            SortedDictionary<string, string> unsortedValues = new SortedDictionary<string, string>();


            string localFileName = m_LocalPath;

            DateTime now = DateTime.UtcNow;

            HttpRequest hr = request as HttpRequest;

            // 304 replies need the domain settings to opt in; any other IHttpRequest
            // implementation never gets them.
            bool allow304Responses = (hr != null && hr.DomainSettings != null && hr.DomainSettings.Allow304);


            // Segment 0 is "/" and segment 1 is the first path part, which is left out of the
            // local path. Example: /app/css/site.css has segments "/", "app/", "css/", "site.css"
            // and maps to localPath\css\site.css.
            for (int n = 2; n < request.Url.Segments.Length; n++)
            {
                if (request.Url.Segments[n].StartsWith("?")) break;

                localFileName = Path.Combine(localFileName, request.Url.Segments[n].Replace('/', Path.DirectorySeparatorChar));
            }


            if (!string.IsNullOrEmpty(request.Url.Query))
            {
                // Query keys are lower-cased and a part without '=' gets an empty value;
                // placeholders are matched case-sensitively against these keys, so a placeholder
                // needs a lower-case name to pick up a query value.
                string[] parts = request.Url.Query.Substring(1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries);

                foreach (string part in parts)
                {
                    string[] subparts = part.Split(ValueSeparator, 2);
                    
                    unsortedValues.Add(subparts[0].ToLowerInvariant(), subparts.Length > 1 ? subparts[1] : string.Empty);
                }
            }

            // A last segment with no dot is treated as a folder: 304 replies are turned off and
            // defaultFile is appended, or the request gets a 404.
            if (Path.GetFileName(localFileName).IndexOf('.') < 0)
            {
                allow304Responses = false;

                if (settings != null && !string.IsNullOrEmpty(settings["defaultFile"]))
                {
                    localFileName = Path.Combine(localFileName, settings["defaultFile"]);
                }
                else
                {
                    request.Reject(404);
                    return;
                }
            }

            string forcedFileName = localFileName;
            if (!string.IsNullOrEmpty(forceFileName))
            {
                forcedFileName = Path.Combine(Path.GetDirectoryName(localFileName),forceFileName);
            }
            
            // Decided before the search-folder fallback, which keeps the file name and so the same
            // extension.
            bool specificExt = m_SpecificExt.IndexOf(Path.GetExtension(forcedFileName).ToLowerInvariant()) >= 0;

            if (!string.IsNullOrEmpty(m_SearchFolder))
            {
                if (!File.Exists(forcedFileName))
                {
                    // Example: a missing dir\site.css is retried as dir\<SearchFolder>\site.css.
                    string otherSearchFile = Path.Combine(Path.Combine(Path.GetDirectoryName(forcedFileName), m_SearchFolder), Path.GetFileName(forcedFileName));
                    if (File.Exists(otherSearchFile))
                        forcedFileName = otherSearchFile;
                }
            }
            
            string specificFileName = null;

            // for file that does not exist with specific extension, we can not call MakeSpecificFiles
            if (specificExt && session != null) // just some safe code is session exists for specific ext files
            {
                // Example: dir\site.css becomes dir\site.<Family>.<Variant>.css. With a temp
                // folder, the directory is folded into the name, so C:\web\css\site.css becomes
                // <TempFolder>\C__web_css__site.<Family>.<Variant>.css, keeping copies from
                // different folders apart.
                if (string.IsNullOrEmpty(m_TempFolder))
                {
                    specificFileName = Path.Combine(Path.GetDirectoryName(forcedFileName), Path.GetFileNameWithoutExtension(forcedFileName) + "." + session.Browser.Family + "." + session.Browser.Variant + Path.GetExtension(forcedFileName));
                }
                else
                {
                    specificFileName = Path.Combine(m_TempFolder, Path.GetDirectoryName(forcedFileName).Replace(':', '_').Replace('\\', '_') + "__" + Path.GetFileNameWithoutExtension(forcedFileName) + "." + session.Browser.Family + "." + session.Browser.Variant + Path.GetExtension(forcedFileName));
                }

                lock (m_StaticFilesLock)
                {
                    // Rebuilds when the source exists and the copy is missing, older than the
                    // source, or older than this process's startup. If the source is missing,
                    // specificFileName may not exist, which gives the 404 below.
                    if (File.Exists(forcedFileName) && (!File.Exists(specificFileName) || File.GetLastWriteTime(forcedFileName) > File.GetLastWriteTime(specificFileName) || m_LastStartupTime>File.GetLastWriteTime(specificFileName)))
                    {
                        this.MakeSpecificFile(forcedFileName, specificFileName, session.Browser, "");
                    }
                }
            }
            else
            {
                // With no session, or for other extensions, the file is served as is; a special
                // extension then still gets placeholder filling, but its browser directives are
                // not processed.
                specificFileName = forcedFileName;
            }

            if (!File.Exists(specificFileName))
            {
                request.Reject(404);
            }
            else if (specificExt && (unsortedValues.Count > 0 || m_ReplaceValues.Count > 0))
            {
                // Read again content from file
                string fileContent;
                // Read under the same lock that MakeSpecificFile holds while it writes, so a file
                // still being written is not read.
                lock (m_StaticFilesLock)
                {
                    fileContent = File.ReadAllText(specificFileName);
                }

                int position;

                // These text responses get Date, Cache-Control and Expires but no Last-Modified or
                // ETag, so they never produce 304s.
                string dateValue = now.ToString("r");
                string expirationValue = now.AddMinutes(m_CacheDuration).ToString("r");

                request.Response.Headers.Add("Date", dateValue);
                request.Response.Headers.Add("Cache-Control", m_CacheControl);
                request.Response.Headers.Add("Expires", expirationValue);

                // Remove /*[ ... ]*/ block and replace with key value
                int searchFrom = 0;
                while ((position = fileContent.IndexOf("/*[", searchFrom)) >= 0)
                {
                    int position2 = fileContent.IndexOf("]*/", position);
                    if (position2 < 0)
                    {
                        break;
                    }
                    string key = fileContent.Substring(position + 3, position2 - (position + 3));
                    fileContent = fileContent.Remove(position, position2 + 3 - position);
                    int lengthBefore = fileContent.Length;
                    if (unsortedValues.ContainsKey(key))
                        fileContent = fileContent.Insert(position, System.Net.WebUtility.HtmlEncode(unsortedValues[key]));
                    else if (m_ReplaceValues[key] != null)
                        fileContent = fileContent.Insert(position, m_ReplaceValues[key]);
                    searchFrom = position + fileContent.Length - lengthBefore;
                }

                // Remove <!--[ ... ]--> block and replace with key value
                searchFrom = 0;
                // Same as above for <!--[key]--> markers, whose opener is 5 characters and closer
                // 4. It runs after the first pass, so values inserted there can be matched here.
                while ((position = fileContent.IndexOf("<!--[", searchFrom)) >= 0)
                {
                    int position2 = fileContent.IndexOf("]-->", position);
                    if (position2 < 0)
                    {
                        break;
                    }
                    string key = fileContent.Substring(position + 5, position2 - (position + 5));
                    fileContent = fileContent.Remove(position, position2 + 4 - position);
                    int lengthBefore = fileContent.Length;
                    if (unsortedValues.ContainsKey(key))
                        fileContent = fileContent.Insert(position, System.Net.WebUtility.HtmlEncode(unsortedValues[key]));
                    else if (m_ReplaceValues[key] != null)
                        fileContent = fileContent.Insert(position, m_ReplaceValues[key]);
                    searchFrom = position + fileContent.Length - lengthBefore;
                }

                request.Response.SendText(fileContent, Path.GetExtension(specificFileName));
            }
            else
            {
                // Truncates the modification time to whole seconds (10,000,000 ticks each), since
                // the "r" format drops fractions; otherwise a client sending back Last-Modified
                // would seem older than the file and never get a 304.
                DateTime fileTimestamp = new DateTime((File.GetLastWriteTimeUtc(specificFileName).Ticks / 10000000) * 10000000, DateTimeKind.Utc);

                request.Response.Headers.Add("Last-Modified", fileTimestamp.ToString("r"));

                // The tag adds creation ticks to the modification time in seconds, so it changes
                // when the file is modified or recreated.
                request.Response.Headers.Add("ETag", new StringValue((File.GetCreationTimeUtc(specificFileName).Ticks + (fileTimestamp.Ticks / 10000000)).ToString(), true, '\"'));


                string dateValue = now.ToString("r");
                string expirationValue = now.AddMinutes(m_CacheDuration).ToString("r");

                request.Response.Headers.Add("Date", dateValue);
                request.Response.Headers.Add("Cache-Control", m_CacheControl);
                request.Response.Headers.Add("Expires", expirationValue);


                if (allow304Responses)
                {
                    IHttpHeader ifModifiedSinceHeader = request.Headers["If-Modified-Since"];

                    if (ifModifiedSinceHeader != null)
                    {
                        try
                        {
                            // Only a parseable date that is in the past and not older than the
                            // file's truncated timestamp yields a 304; a parse error falls through
                            // to sending the whole file.
                            DateTime clientTimestamp = System.DateTime.Parse(ifModifiedSinceHeader.Value).ToUniversalTime();

                            if (clientTimestamp < now) // "If-Modified-Since" cannot happen in the future
                            {
                                if (clientTimestamp >= fileTimestamp) // check the file was not yet modified from that date
                                {
                                    request.Reject(304);
                                    return;
                                }
                            }
                        }
                        catch { }
                    }
                }

                request.Response.SendFile(specificFileName);
            }
        }
        #endregion
    }
}
