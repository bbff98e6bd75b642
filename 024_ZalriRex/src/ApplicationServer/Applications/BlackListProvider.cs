/*
 * Serves an HTTP application that finds blacklist providers, creates them when missing, caches
 * them, and routes requests to them. Load reads the file settings and registers the instance in
 * the domain as "BlackListProcessor". Start then gets admin access and a dispatcher client, and
 * ProcessRequest needs both. A POST carries a multipart upload that is parsed by hand into
 * parallel entry lists and added to the provider of the named activity. Other requests either get
 * an HTML upload form or run a query action (check, add, remove, identity) against a provider
 * chosen by activity id, provider id or built-in default settings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZalriRex.ApplicationServer.Applications;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using System.IO;
using ZalriRex.Dispatcher;
using ZalriRex.Dispatcher.Controls;

using System.Xml;
using Belnolia.ApplicationServer.IO;
using System.Threading;
using System.Data.SqlClient;
using System.Data;
using System.Reflection;
using ZalriRex.Admin;

namespace ZalriRex.ApplicationServer.Applications
{
    /// <summary>
    /// Domain-registered application that owns the provider cache and answers the upload form, the
    /// upload itself and the query actions.
    /// </summary>
    public class BlackListProvider : BaseApplication, ZalriRex.ApplicationServer.IBlackListFactory
    {
        /// <summary>
        /// Absolute form of the "filesPath" setting, set in Load; stays null when the setting is
        /// absent or Path.GetFullPath throws.
        /// </summary>
        string m_StaticFilesPath;
        /// <summary>
        /// Raw "filesSettings" value, copied unchanged in Load.
        /// </summary>
        string m_StaticFilesSettings;
        /// <summary>
        /// Created in Start; ProcessRequest uses it to read originator, destination and direction
        /// of a contact when a contactid is given.
        /// </summary>
        ZalriRex.Dispatcher.DispatcherClient m_Dispatcher;
        /// <summary>
        /// Passed to the constructor of every provider that GetBlackListProvider creates.
        /// </summary>
        private ZalriRex.ApplicationServer.Configuration.HttpDomainSettings m_DomainSettings;
        /// <summary>
        /// Stored in Load and handed to each new provider's InitializeProvider, so Load must run
        /// before the first provider is created.
        /// </summary>
        private IApplicationDefinition m_ApplicationDefinition;

        /// <summary>
        /// Fetched from the domain in Start and used to turn activity ids into outbound activities;
        /// null if the domain entry is missing or of another type.
        /// </summary>
        ZalriRex.Admin.AdminAccess m_Admin;

        // 3.0.0 : use GetBlackListProvider instead of m_BlackLists[0]
        Dictionary<string, IBlackListProvider> m_BlackLists = new Dictionary<string, IBlackListProvider>();

        /// <summary>
        /// Only the domain settings are kept; later domain access goes through base.Domain.
        /// </summary>
        public BlackListProvider(IDomain domain, ZalriRex.ApplicationServer.Configuration.HttpDomainSettings domainSettings)
        {
            m_DomainSettings = domainSettings;
        }

        /// <summary>
        /// Splits the query string into name=value pairs.
        /// </summary>
        static char[] QuerySeparator = new char[] { '&' };
        /// <summary>
        /// Splits one pair into name and value.
        /// </summary>
        static char[] ValueSeparator = new char[] { '=' };

        /// <summary>
        /// Returns false only when base.Load fails; an exception while reading settings is logged,
        /// and the instance is still registered and reports success.
        /// </summary>
        public override bool Load(string appID, IApplicationDefinition appDefinition)
        {
            BlackListProvider.Monitoring.Log("Loading...", "BlackList");
            try
            {
                m_ApplicationDefinition = appDefinition;
                if (!base.Load(appID, appDefinition))
                    return false;
                try
                {
                    // A relative path is resolved against the process working directory; an
                    // invalid path throws here and is ignored, leaving the field null.
                    if (appDefinition.Settings["filesPath"] != null)
                        m_StaticFilesPath = Path.GetFullPath(appDefinition.Settings["filesPath"]);
                }
                catch { }

                // Reading this setting is outside the inner catch, so a failure here goes to the
                // outer handler and is logged.
                m_StaticFilesSettings = appDefinition.Settings["filesSettings"];
            }
            catch (Exception x)
            {
                BlackListProvider.Monitoring.Log(x.ToString(), "BlackList");
            }

            // Sits outside the try, so the registration under "BlackListProcessor" happens even
            // after a logged settings error.
            base.Domain.Add("BlackListProcessor", this);

            return true;
        }

        /// <summary>
        /// Succeeds only if the base start succeeds and the dispatcher client is built without
        /// throwing; failing to get admin access does not stop the start.
        /// </summary>
        public override bool Start()
        {
            if (!base.Start())
                return false;

            BlackListProvider.Monitoring.Log("Starting Belnolia Black List Application", "BlackListProvider", MonitoringLevel.Information);

            try
            {
                // The as cast gives null instead of throwing when the domain entry has another
                // type; the surrounding catch covers a failing lookup.
                m_Admin = base.Domain["AdminAccess"] as ZalriRex.Admin.AdminAccess;
            }
            catch { }

            try
            {
                // A missing dispatcher only causes a warning; the client is still built with a
                // null dispatcher.
                if ((base.Domain["Dispatcher"] == null))
                    BlackListProvider.Monitoring.Log("\tNo dispatcher provided by domain", "BlackListProvider", MonitoringLevel.Warning);
                // Subscribes to contact items for data-changed, link-changed and ended events,
                // combined as flags, with data preloaded.
                m_Dispatcher = new ZalriRex.Dispatcher.DispatcherClient(base.Domain["Dispatcher"] as ZalriRex.Dispatcher.IDispatcher, DispatcherItemTypes.Contact, (0 | DispatcherEventTypes.DataChanged | DispatcherEventTypes.LinkChanged | DispatcherEventTypes.Ended), DispatcherDataModes.PreLoad);
                if ((m_Dispatcher == null))
                {
                    BlackListProvider.Monitoring.Log("\tUnable to create dispatcher client", "BlackListProvider", MonitoringLevel.Warning);
                    return false;
                }

            }
            catch (Exception x)
            {
                BlackListProvider.Monitoring.Log(x);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Routes by verb and URL. POST uploads a data file. A path with no query returns the form.
        /// A path with a query runs an action.
        /// </summary>
        public override void ProcessRequest(IHttpRequest request)
        {
            if (request.Verb == "POST")
            {
                // Waits up to 5000 ms for the body; if it does not arrive or is null, this method
                // sends no response.
                if (request.WaitForCompletion(5000) && request.RawData != null)
                {

                    // we have a post request : this is certainly a attempt to load a csv data file.

                    DateTime before = DateTime.Now;

                    // better performance when uploading big files

                    string s = Encoding.UTF8.GetString(request.RawData);
                    // The whole body is decoded as UTF-8 and split on CRLF, the line break used in
                    // multipart bodies.
                    string[] lines = s.Split(new string[] { "\r\n" }, StringSplitOptions.None);

                    // The first line of a multipart body is the delimiter line; it is kept whole,
                    // so the closing delimiter is this value plus "--".
                    string boundary = lines[0];
                    // The parser is in one of three states: before any part, reading part headers
                    // (isAttributes), or collecting part content (isContent).
                    bool isAttributes = false;
                    bool isContent = false;
                    string varName = null;
                    List<string> content = new List<string>();
                    string sActivity = null, sData = null;

                    // Example: lines "--B", "Content-Disposition: form-data; name=\"activity\"",
                    // "", "42", "--B". The first "--B" enters header mode and the disposition line
                    // sets varName to "\"activity\"". The blank line switches to content, "42" is
                    // collected, and the second "--B" stores sActivity = "42".
                    foreach (String s1 in lines)
                    {
                        if (isAttributes)
                        {
                            if (s1.StartsWith("Content-Disposition:", StringComparison.InvariantCultureIgnoreCase))
                            {
                                string[] attrs = s1.Split(new string[] { ";" }, StringSplitOptions.None);
                                foreach (string attr in attrs)
                                {
                                    // At most two pieces, so a value containing '=' stays whole;
                                    // the quotes around the name are kept.
                                    string[] p = attr.Trim().Split(new string[] { "=" }, 2, StringSplitOptions.None);
                                    if (p[0].Equals("name", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        varName = p[1];
                                    }
                                }
                            }
                            else
                            {
                                // Content-Type and any other part header are read and ignored.
                                if (s1.StartsWith("Content-Type:", StringComparison.InvariantCultureIgnoreCase))
                                {

                                }
                                else if (string.IsNullOrEmpty(s1))
                                {
                                    // A blank line ends the part headers, so content collection
                                    // for the new part starts empty.
                                    isAttributes = false;
                                    isContent = true;
                                    content.Clear();
                                }
                            }
                        }
                        else if (isContent)
                        {
                            // The plain delimiter or the closing delimiter ends the current part
                            // and returns to header mode for the next one.
                            if (s1.Equals(boundary + "--") || s1.Equals(boundary))
                            {
                                isAttributes = true;
                                isContent = false;
                                // The comparison includes the quotes kept from the header, and
                                // only the "activity" and "datafile" parts are stored; other parts
                                // are dropped.
                                if (varName.Equals("\"activity\""))
                                {
                                    sActivity = string.Join("\r\n", content);
                                }
                                else if (varName.Equals("\"datafile\""))
                                {
                                    sData = string.Join("\r\n", content);
                                }
                            }
                            else
                            {
                                // Each content line is kept without its CRLF; the later join
                                // restores inner line breaks but adds none before the delimiter.
                                content.Add(s1);
                            }
                        }
                        else if (s1.Equals(boundary))
                        {
                            // Only the first delimiter is handled here; later ones are caught in
                            // the content branch.
                            isAttributes = true;
                            isContent = false;
                        }
                    }

                    // The log shows the activity id and the length of the data file text.
                    BlackListProvider.Monitoring.Log(string.Format("Adding entries ({1}) to activity {0}", sActivity, sData.Length), "BlackListProvider");


                    IBlackListProvider provider = null;
                    // The activity comes from admin access; an unknown id gets a 404 before any
                    // data is parsed.
                    OutboundActivity activity = m_Admin.GetOutboundActivity(sActivity);
                    if (activity != null)
                    {
                        // The activity's blacklist settings decide the provider, which is created
                        // and cached on first use.
                        provider = this.GetBlackListProvider(activity.BlackListProvider);
                    }
                    else
                    {
                        request.Reject(404, @"Invalid activity");
                        BlackListProvider.Monitoring.Log("Invalid activity id", "BlackListProvider");
                        return;
                    }


                    if ((provider == null))
                    {
                        request.Reject(404, @"No blacklist provider could be retrieved for specified activity");
                        BlackListProvider.Monitoring.Log("No blacklist provider could be retrieved for specified activity", "BlackListProvider");
                        return;
                    }

                    // Empty lines, including the one after a final CRLF, are dropped before the
                    // format check.
                    string[] dataFileLines = sData.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    // Count reported back to the client: the bulk adder's return value, or the
                    // entries added one by one without throwing.
                    int n = 0;

                    // detect format
                    // csv without heads, comma separated      : NUM,LEVEL,CATEGORIES,DESCRIPTION,DATE
                    // csv with heads, semi-colon separated    : NUM;DATE_YYYYMMDD

                    List<string> numbers = new List<string>();
                    // These lists are parallel: index i in each list describes entry i, and every
                    // parsed line adds one item to each list.
                    List<int> levels = new List<int>();
                    List<string> catEntries = new List<string>();
                    List<string> desc = new List<string>();
                    List<DateTime?> addDates = new List<DateTime?>();
                    List<int> types = new List<int>();
                    List<string> contacts = new List<string>(); // 3.0.0.67 : blacklist contact trace, contact id

                    // The format depends only on the first remaining line. If it contains ';', the
                    // file is the headed semicolon format; otherwise every line is comma data.
                    if (dataFileLines[0].Contains(";"))
                    {
                        // Starts at 1 because the first line of the semicolon format is a header.
                        for (int i = 1; i < dataFileLines.Length; i++)
                        {

                            string line = dataFileLines[i];

                            string[] parts = line.Split(new string[] { ";" }, StringSplitOptions.None);
                            try
                            {
                                string number = null;
                                // This format carries only number and date, so level is fixed at 1
                                // and category and description stay null.
                                int level = 1;
                                string catEntry = null;
                                string description = null;
                                DateTime? dt = null;

                                if (parts.Length > 0) number = parts[0];
                                if (parts.Length > 1)
                                {
                                    string date = parts[1];
                                    try
                                    {
                                        // Expects eight digits: year, then month, then day. A
                                        // short or invalid value throws here, dt stays null, and
                                        // the entry is still added.
                                        dt = new DateTime(int.Parse(date.Substring(0, 4)), int.Parse(date.Substring(4, 2)),  int.Parse(date.Substring(6, 2)));
                                    }
                                    catch { };
                                }

                                numbers.Add(number);
                                levels.Add(level);
                                catEntries.Add(catEntry);
                                desc.Add(description);
                                addDates.Add(dt);
                                // Entries from this format get type 0, and comma-format entries
                                // get type 1.
                                types.Add(0);
                                contacts.Add(null);
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // Comma format has no header, so the first line is data too.
                        foreach (string line in dataFileLines)
                        {
                            try
                            {
                                // Fields are split on every comma with no quote handling, so a
                                // field holds only the text up to the next comma.
                                string[] parts = line.Split(new string[] { "," }, StringSplitOptions.None);

                                string number = null;
                                int level = -1;
                                string catEntry = null;
                                string description = null;
                                DateTime? dt = null;

                                if (parts.Length > 0) number = parts[0];
                                // TryParse writes 0 on failure, so "123,abc" gives level 0. With
                                // no level field, the -1 stays and the next line turns "123" into
                                // level 1; an explicit "-1" also becomes 1.
                                if (parts.Length > 1) int.TryParse(parts[1], out level);
                                if (level == -1) level = 1;
                                if (parts.Length > 2) catEntry = parts[2];
                                if (parts.Length > 3) description = parts[3];
                                if (parts.Length > 4)
                                {
                                    DateTime dt0;
                                    // DateTime.TryParse uses the current culture; an unparsable
                                    // date leaves dt null.
                                    if (DateTime.TryParse(parts[4], out dt0))
                                        dt = dt0;
                                }

                                numbers.Add(number);
                                levels.Add(level);
                                catEntries.Add(catEntry);
                                desc.Add(description);
                                addDates.Add(dt);
                                types.Add(1);
                                contacts.Add(null);

                            }
                            catch { }
                        }
                    }

                    // A provider with bulk support gets all lists in one call, and its return
                    // value becomes the added count.
                    if (provider is ZalriRex.ApplicationServer.Applications.IBlackListProviderBulkAdder)
                        n = (provider as ZalriRex.ApplicationServer.Applications.IBlackListProviderBulkAdder).AddNumbers(numbers, levels, catEntries, desc, addDates, types, contacts);
                    else
                    {
                        // Otherwise entries are added one at a time; an entry whose add throws is
                        // skipped and not counted.
                        for (int i = 0; i < numbers.Count; i++)
                        {
                            try
                            {
                                provider.AddNumber(numbers[i], levels[i], catEntries[i], desc[i], addDates[i], types[i], contacts[i]);
                                n++;
                            }
                            catch { }
                        }
                    }

                    // Reports the count, the activity id and the seconds elapsed since the body
                    // arrived.
                    request.Response.SendText(string.Format("{0} numbers added to black list used by activity {1} in {2} seconds", n, sActivity, DateTime.Now.Subtract(before).TotalSeconds));
                }
            }
            else if (request.Url.Segments.Length < 2)
            {
                request.Reject(400, @"<html><head></head><body>Invalid request: " + System.Net.WebUtility.HtmlEncode(request.Url.AbsolutePath) + @"</body></html>");
            }
            else if (string.IsNullOrEmpty(request.Url.Query))
            {
                // Exactly two segments (for example "/app" or "/app/") returns the form; any
                // deeper path with no query gets 404.
                if (request.Url.Segments.Length < 3)
                {
                    StringBuilder sb = new StringBuilder();
                    string fullname = System.Reflection.Assembly.GetExecutingAssembly().FullName;
                    // The assembly full name holds "Version=" followed by the version and a comma;
                    // 8 is the length of "Version=".
                    string version = fullname.Substring(fullname.IndexOf("Version=") + 8);
                    version = version.Substring(0, version.IndexOf(','));
                    sb.AppendFormat("<html><head><title>BlackListProvider Application {0}</title></head><body>", version);

                    sb.AppendFormat(@"<p>Server version:<br />&nbsp;&nbsp;{0}<br /></p>", BasePacket.ServerVersion);

                    // 00.00.0003 : prepare information on the request
                    sb.AppendFormat(@"<p>Client headers:<br />");
                    // Header names and values are HTML-encoded before being echoed into the page.
                    foreach (IHttpHeader h in request.Headers.Values)
                    {
                        sb.AppendFormat(@"&nbsp;&nbsp;{0}: {1}<br />", System.Net.WebUtility.HtmlEncode(h.Name), System.Net.WebUtility.HtmlEncode(h.Value));
                    }
                    sb.Append(@"</p>");


                    // The form has no action attribute, so it posts back to this URL, and its
                    // field names "activity" and "datafile" are the ones the POST parser keeps.
                    sb.Append("<form enctype=\"multipart/form-data\" method=\"post\">");
                    sb.Append("<p>");
                    sb.Append("ActivityId:<br>");
                    sb.Append("<input type=\"text\" name=\"activity\" size=\"32\">");
                    sb.Append("</p>");
                    sb.Append("<p>");
                    sb.Append("Please specify the csv file defining (num,level,categories,description,addeddate) without header or (num,addeddate_YYYYMMDD) with headers, semi-colon separated:<br>");
                    sb.Append("<input type=\"file\" name=\"datafile\" size=\"40\">");
                    sb.Append("</p>");
                    sb.Append("<div>");
                    sb.Append("<input type=\"submit\" value=\"Add\">");
                    sb.Append("</div>");
                    sb.Append("</form>");
                    sb.Append("</body></html>");

                    request.Response.Headers.Add("content-type", "text/html");
                    request.Response.SendText(sb.ToString());
                }
                else
                    request.Reject(404);
            }
            else
            {
                // Substring(1) removes the leading '?'; empty pairs from doubled '&' are dropped,
                // and values are used without decoding.
                string[] args = request.Url.Query.Substring(1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries);
                SortedDictionary<string, string> queryParams = new SortedDictionary<string, string>();

                foreach (string arg in args)
                {
                    string[] param = arg.Split(ValueSeparator, 2);
                    // Parameter names are lower-cased so lookups ignore case; values keep their
                    // case.
                    queryParams.Add(param[0].ToLowerInvariant(), param[1]);
                }

                // Every query must name an action; without one the request gets 404.
                if (!queryParams.ContainsKey("action"))
                {
                    request.Reject(404);
                    return;
                }

                // 3.0.0.67 : added activityId parameter to check the blacklist used by the activity
                IBlackListProvider returnValue = null;
                // Provider selection order: activityid first, then id, then the built-in default
                // settings.
                if (queryParams.ContainsKey("activityid"))
                {
                    OutboundActivity activity = m_Admin.GetOutboundActivity(queryParams["activityid"]);
                    if (activity != null)
                        returnValue = this.GetBlackListProvider(activity.BlackListProvider);
                    else
                    {
                        request.Reject(404, @"Invalid activity");
                        BlackListProvider.Monitoring.Log("Invalid activity id", "BlackListProvider");
                        return;
                    }
                }
                // 3.0.0.67 : added id parameter to select the blacklist provider
                else if (queryParams.ContainsKey("id"))
                {
                    // The id must match a cache key that already exists (provider id, or id and
                    // reference joined by '_'); this branch never creates a provider.
                    m_BlackLists.TryGetValue(queryParams["id"], out returnValue);
                    if (returnValue == null)
                    {
                        request.Reject(404);
                        return;
                    }
                }
                else
                {
                    // 3.0.0.67 : FIX for backward compatibility : if no id, we'll create the default one..
                    XmlDocument settings = new XmlDocument();
                    // These settings give provider id "BL1" with no Reference, so the cache key is
                    // "BL1", and later default requests reuse the same instance.
                    settings.LoadXml(@"<Root><Config name=""Dutch black list"" providerid=""BL1"" providertype=""Belnolia.Client.Admin.BlackList1Config, BelnoliaAdminControls""></Config></Root>");
                    returnValue = GetBlackListProvider(settings);
                }
                
                // The same RFC 1123 style timestamp is used for date and expires, together with
                // no-cache.
                string timestamp = DateTime.Now.ToString("r");
                request.Response.Headers.Add("date", timestamp);
                request.Response.Headers.Add("cache-control", "no-cache");
                request.Response.Headers.Add("expires", timestamp);

                string action = queryParams["action"].ToLowerInvariant();
                string data = null, number = null;

                // The contact's number is taken from dispatcher data. Direction "I" uses the
                // originator and "O" uses the display destination. The contact id is kept in data
                // and passed with add.
                if (queryParams.ContainsKey("contactid"))
                {
                    data = queryParams["contactid"];

                    object[] interactionData = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, data, new string[] { "@@Originator", "@@DisplayDestination", "@@Direction" });

                    // Exactly three values are expected, one for each requested field; anything
                    // else means an unknown contact.
                    if (interactionData == null || interactionData.Length != 3)
                    {
                        request.Reject(404, @"<html><head></head><body>Invalid contactid " + System.Net.WebUtility.HtmlEncode(data) + "</body></html>");
                        return;
                    }

                    if (interactionData[2].ToString() == "I")
                        number = interactionData[0].ToString();
                    else if (interactionData[2].ToString() == "O")
                        number = interactionData[1].ToString();

                    // A SIP URI is cut to its user part, so "sip:1234@host" becomes "1234".
                    if (number.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
                        number = number.Substring(4, number.IndexOf('@') - 4);
                }

                // An explicit number parameter overrides the number found from a contact.
                if (queryParams.ContainsKey("number"))
                {
                    number = queryParams["number"];
                }

                if (action.Equals("check", StringComparison.OrdinalIgnoreCase))
                {
                    int cat = -1;
                    FieldMeanings meaning = FieldMeanings.Identifier;
                    DialingMode dialMode = DialingMode.All;
                    IList<Tuple<FieldMeanings, object>> additionalMeanings = new List<Tuple<FieldMeanings, object>>();

                    // A missing or non-numeric category becomes -1.
                    if (!queryParams.ContainsKey("category") || !int.TryParse(queryParams["category"], out cat))
                        cat = -1;

                    // A meaning can be given as a number, which is cast directly, or as a name,
                    // which is parsed through the enum's TryParse.
                    if (queryParams.ContainsKey("meaning"))
                    {
                        int intMeaning;
                        if (int.TryParse(queryParams["meaning"], out intMeaning))
                            meaning = (FieldMeanings)intMeaning;
                        else
                            FieldMeanings.TryParse(queryParams["meaning"], out meaning);
                    }

                    // The dial mode accepts the same two forms as meaning.
                    if (queryParams.ContainsKey("dialmode"))
                    {
                        int intDialMode;
                        if (int.TryParse(queryParams["dialmode"], out intDialMode))
                            dialMode = (DialingMode)intDialMode;
                        else
                            DialingMode.TryParse(queryParams["dialmode"], out dialMode);
                    }

                    // Format is entries joined by '|', each a meaning and a value joined by ';'.
                    // For example "2;abc|5;xyz" gives two pairs, and the values stay strings.
                    if (queryParams.ContainsKey("meanings"))
                    {
                        string meanings = queryParams["meanings"];
                        string[] parsedMeanings = meanings.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string fieldValue in parsedMeanings)
                        {
                            string[] parsedValue = fieldValue.Split(new char[] { ';' }, 2);
                            FieldMeanings fieldMeaning = FieldMeanings.Identifier;
                            int intFieldMeaning;

                            if (int.TryParse(parsedValue[0], out intFieldMeaning))
                                fieldMeaning = (FieldMeanings)intFieldMeaning;
                            else
                                FieldMeanings.TryParse(parsedValue[0], out fieldMeaning);

                            additionalMeanings.Add(new Tuple<FieldMeanings, object>(fieldMeaning, parsedValue[1]));
                        }
                    }

                    // The reply body is the text form of the result CheckNumber returns.
                    request.Response.SendText(returnValue.CheckNumber(number, meaning, cat, dialMode, additionalMeanings).ToString());
                }
                else if (action.Equals("add", StringComparison.OrdinalIgnoreCase))
                {
                    // Here a missing or invalid level becomes 0, whereas file uploads default to
                    // 1; a missing categories value becomes an empty string.
                    int level = 0;
                    if (!queryParams.ContainsKey("level") || !int.TryParse(queryParams["level"], out level))
                        level = 0;
                    string cats = queryParams.ContainsKey("categories") ? queryParams["categories"] : "";
                    string description = queryParams.ContainsKey("description") ? queryParams["description"] : null;
                    // Defaults to now. A date that fails to parse makes TryParse write
                    // DateTime.MinValue.
                    DateTime date = DateTime.Now;

                    if (queryParams.ContainsKey("date"))
                    {
                        DateTime.TryParse(queryParams["date"], out date);
                    }

                    // Query additions use type 1, and the contact id is passed when the number
                    // came from contactid, otherwise null.
                    returnValue.AddNumber(number, level, cats, description, date, 1, data);
                    request.Reject(200);
                }
                else if (action.Equals("remove", StringComparison.OrdinalIgnoreCase))
                {
                    // Removes by number only; category and contact parameters play no part.
                    returnValue.RemoveNumber(number);
                    request.Reject(200);
                }
                else if (action.Equals("identity", StringComparison.OrdinalIgnoreCase))
                {
                    // Returns the number resolved from the query or the contact, without touching
                    // the provider.
                    request.Response.SendText(number);
                }
                else
                {
                    request.Reject(404, @"<html><head></head><body>Invalid action: " + System.Net.WebUtility.HtmlEncode(action) + "</body></html>");
                }
            }
        }

        /// <summary>
        /// Retrieve a suitable blacklist provider from a xml settings file within a activity config.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        /// <remarks>If no suitable blacklist provider is loaded, this method will attempt to load one.</remarks>
        public IBlackListProvider GetBlackListProvider(XmlDocument settings)
        {
            // The cache key is the provider id, plus '_' and the Reference text when present.
            // Example: providerid "BL2" with Reference "x" gives "BL2_x"; with no Reference it
            // gives "BL2".
            string sid = null;
            string sref = null;

            try
            {
                // sid is assigned before the Reference lookup, so a missing Reference node throws
                // only after sid is set, and the catch keeps it.
                sid = ConfigurationHandler.AttributeValue(settings.SelectSingleNode("Root/Config"), "providerid", null);
                sref = settings.SelectSingleNode("Root/Config/Reference").InnerText;
            }
            catch { }

            IBlackListProvider returnValue = null;
            string key = string.IsNullOrEmpty(sref) ? sid : sid + "_" + sref;

            this.m_BlackLists.TryGetValue(key, out returnValue);
            if (returnValue == null)
            {
                // "BL1", "BL2" and "BL3" choose specific provider classes; any other id falls back
                // to the same class as "BL1".
                switch (sid)
                {
                    case "BL1":
                        returnValue = new DutchBlackListProvider(base.Domain, this.m_DomainSettings);
                        break;
                    case "BL2":
                        returnValue = new BelgianBlacklistProvider(base.Domain, this.m_DomainSettings);
                        break;
                    case "BL3":
                        returnValue = new UsBlacklistProvider(base.Domain, this.m_DomainSettings);
                        break;
                    default:
                        returnValue = new DutchBlackListProvider(base.Domain, this.m_DomainSettings);
                        break;
                }
                // Trace is hooked before initialization, so messages sent during
                // InitializeProvider reach the log too.
                returnValue.Trace += this.returnValue_Trace;
                returnValue.InitializeProvider(settings, this.m_ApplicationDefinition);
                // The provider is cached only after InitializeProvider returns; if initialization
                // throws, nothing is stored and the next call tries again.
                this.m_BlackLists.Add(key, returnValue);
            }
            return returnValue;
        }

        /// <summary>
        /// Sends provider trace messages to the monitoring log, using the sender's text as the
        /// category, or "BlackList" when there is no sender.
        /// </summary>
        void returnValue_Trace(object sender, string e)
        {
            if (sender != null)
                Monitoring.Log(e, sender.ToString());
            else
                Monitoring.Log(e, "BlackList");
        }
    }

    /// <summary>
    /// An IAsyncResult that is complete from the start: it returns the given state, reports
    /// synchronous completion and has no wait handle.
    /// </summary>
    public class DummyAsyncResult : IAsyncResult
    {
        #region IAsyncResult Members

        object m_State;

        public DummyAsyncResult(object state)
        {
            m_State = state;
        }

        public object AsyncState
        {
            get { return m_State; }
        }

        /// <summary>
        /// Returns null, so callers must check IsCompleted rather than wait on a handle.
        /// </summary>
        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get { return null; }
        }

        public bool CompletedSynchronously
        {
            get { return true; }
        }

        public bool IsCompleted
        {
            get { return true; }
        }

        #endregion
    }
}
