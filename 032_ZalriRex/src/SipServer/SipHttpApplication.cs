/*
 * Exposes the SIP server's UACore over HTTP as an administrative and integration endpoint. Load
 * hooks the application's settings events and passes every change to SettingsChanged.
 * SettingsChanged parses the HTTP application XML into one SipServerSettings object, created on
 * first use and reloaded in place afterwards. Start looks up the UACore and, when the domain
 * dispatcher is a MainDispatcher, opens a DispatcherClient; the getcontactid, getsettings and
 * setsettings actions depend on that client. ProcessRequest turns the query string into
 * lower-cased names and dispatches on the case-sensitive action value, answering with the core's
 * trace page when no action matches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ChannelLib;
using ZalriRex.ChannelLib.Tools;
using ZalriRex.DomainManagementLib;
using ZalriRex.TerminalProviders.Sip.Protocol.RequestResponse;
using ZalriRex.TerminalProviders.Sip.Protocol.RequestResponse.Headers;
using ZalriRex.TerminalProviders.Sip.Presentity.Pidf.Elements.Prc;
using ZalriRex.TerminalProviders.Sip.Protocol.RequestResponse.Headers.Value;
using ZalriRex.ApplicationServer.Configuration.Advanced;
using System.Threading;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using System.Collections;
using System.Security.Cryptography;
using ZalriRex.Dispatcher;
using System.Linq;
using ZalriRex.Tools;



namespace ZalriRex.SipServer
{
    /// <summary>
    /// Instance state is the dispatcher client created in Start and the settings object built in
    /// SettingsChanged. Both stay null until those methods have run, so requests handled before
    /// then see them unset.
    /// </summary>
    public class SipHttpApplication : BaseApplication
    {
        /// <summary>
        /// Stays null unless Start found a MainDispatcher in the core's settings domain. The
        /// dispatcher-backed actions in ProcessRequest call it directly.
        /// </summary>
        DispatcherClient dispClient = null;

        /// <summary>
        /// Does no setup itself; a fresh instance has no settings and no dispatcher client until
        /// Load and Start run.
        /// </summary>
        public SipHttpApplication()
        {
        }

        // Query separator
        private static char[] QuerySeparator = new char[] { '&' };

        // Value separator
        private static char[] ValueSeparator = new char[] { '=' };

        // Sip server settings
        SipServerSettings m_SipServerSettings = null;

        // Load
        public override bool Load(string appID, IApplicationDefinition appDefinition)
        {
            // Call base
            if (!base.Load(appID, appDefinition))
            {
                // A failed base load returns here, before any settings handler is attached, so no
                // SipServerSettings is created for this instance.
                return false;
            }

            // Check if base settings...
            if (appDefinition is BaseSettings)
            {
                // Capture events
                (appDefinition as BaseSettings).SettingsAdded += SettingsChanged;
                (appDefinition as BaseSettings).SettingsRemoved += SettingsChanged;
                (appDefinition as BaseSettings).SettingsChanged += SettingsChanged;

                // Call settings changed
                SettingsChanged(appDefinition as BaseSettings);

            }
            // When appDefinition is a BaseSettings, SettingsChanged is attached to its added,
            // removed and changed events and then called once directly, so the current settings
            // apply at load time rather than on the first change. Otherwise no handler exists, and
            // true is still returned.
            return true;

        }

        // Sip server settings changed
        private void SettingsChanged(BaseSettings settings)
        {
            // Only HttpApplicationSettings carries the XML text in m_XmlValue; any other
            // BaseSettings passed by the events is ignored.
            HttpApplicationSettings httpSettings = settings as HttpApplicationSettings;
            if (httpSettings != null)
            {
                // Load xml data 
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                // Parsing runs before the try below, so malformed XML throws out of this handler
                // to whoever raised the event, or to Load, instead of being logged. The query
                // below uses the lower-case path /application on the transformed document.
                xmlDoc.LoadXml(httpSettings.m_XmlValue);

                // Transform to lower case
                xmlDoc = XmlLowerCaseTransform.Transform(xmlDoc);

                // Load data
                try
                {
                    // The settings object is built once, from the domain id and the
                    // ChannelSettingsContainer stored in the AppDomain under ChannelSettings, and
                    // loaded with true. Every later event reloads the same object with false, so
                    // the field keeps referring to a single instance across reloads.
                    if (m_SipServerSettings == null)
                    {
                        // Create new sip server settings
                        m_SipServerSettings = new SipServerSettings(Domain.DomainId, AppDomain.CurrentDomain.GetData("ChannelSettings") as ChannelSettingsContainer);
                        // If the document has no /application node, SelectSingleNode returns null
                        // and that null is what Load receives.
                        m_SipServerSettings.Load(xmlDoc.SelectSingleNode("/application"), true);
                    }
                    else
                    {
                        // Reload updated data
                        m_SipServerSettings.Load(xmlDoc.SelectSingleNode("/application"), false);
                    }

                }
                catch (Exception ex)
                {
                    // Errors from building or loading the settings are logged under SipServer and
                    // swallowed. m_SipServerSettings is left as it was, or null if its constructor
                    // threw.
                    Monitoring.Log(ex.ToString(), "SipServer");
                }
            }
        }

        // Start
        public override bool Start()
        {
            // The core is looked up by name in the application's domain each time it is needed
            // rather than cached; ProcessRequest repeats the same lookup.
            UACore core = Domain["UACore"] as UACore;
            if (core != null)
            {
                // Retrieve dispatcher
                IDispatcher dispatcher = core.Settings.Domain["Dispatcher"] as ZalriRex.Dispatcher.IDispatcher;
                // The dispatcher is taken from the core's own settings domain, not from this
                // application's Domain.
                if (dispatcher != null)
                {
                    // Only a MainDispatcher gets a client. The client covers campaign and
                    // calling-list items, receives status and property change events, and requests
                    // full data. With any other dispatcher, or no core, dispClient stays null.
                    if (dispatcher is MainDispatcher)
                        dispClient = new DispatcherClient(dispatcher,
                                                          DispatcherItemTypes.Campaign | DispatcherItemTypes.CallingList,
                                                          DispatcherEventTypes.ItemStatusChanged | DispatcherEventTypes.ItemPropertyChanged,
                                                          DispatcherDataModes.Full);
                }
            }

            // base.Start runs whether or not the core, dispatcher or client were found, and its
            // result is returned unchanged.
            return base.Start();
        }


        // Process http request
        public override void ProcessRequest(IHttpRequest request)
        {
            // Any exception that escapes the branches below, including one from parsing the query,
            // is caught at the end, and its text is returned as the response.
            try
            {
                // If no UACore is registered in the domain, the whole body is skipped and this
                // method sends nothing.
                UACore core = Domain["UACore"] as UACore;
                if (core != null)
                {
                    // An RFC 1123 time string ('r' format) for the date and expires headers. Most
                    // action branches refresh it, while diagnostic, settings and the default page
                    // use this value taken at the start of the request.
                    string dateStr = DateTime.Now.ToString("r");

                    // Check if request has a query
                    if (request.Url.Query.Length > 0)
                    {
                        // Split in parts
                        string[] parts = request.Url.Query.Substring(1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries);

                        // Collect query values
                        SortedDictionary<string, string> received = new SortedDictionary<string, string>();
                        // Uri.Query includes the leading '?', which Substring(1) drops before
                        // splitting on '&'. RemoveEmptyEntries discards empty pieces, so
                        // '?a=1&&b=2' yields two parts.
                        foreach (string part in parts)
                        {
                            // Split again
                            string[] values = part.Split(ValueSeparator, 2);
                            // Split with a count of 2 cuts only at the first '=', so 'value=a=b'
                            // gives name 'value' and value 'a=b'. A part with no '=' yields one
                            // element and is dropped.
                            if (values.Length > 1)
                            {
                                // Names are lower-cased but values are kept as sent and not
                                // URL-decoded. Add throws on a repeated name, so '?id=1&ID=2'
                                // fails here after lower-casing, and the outer catch returns the
                                // exception text.
                                received.Add(values[0].ToLowerInvariant(), values[1]);
                            }
                        }

                        // Check if action
                        if (received.ContainsKey("action") && received["action"] != null)
                        {
                            // Check if received
                            if (received["action"].Equals("checkDialogs"))
                            {
                                // Cache control
                                dateStr = DateTime.Now.ToString("r");
                                // checkDialogs: the three headers set date and expires to the same
                                // instant and add no-cache, so the reply counts as already stale.
                                // Every action branch repeats this pattern.
                                request.Response.Headers.Add("date", dateStr);
                                request.Response.Headers.Add("cache-control", "no-cache");
                                request.Response.Headers.Add("expires", dateStr);

                                // The reply below carries no result from VerifyDialogsValidity;
                                // only a call that returns without throwing leads to the
                                // confirmation text.
                                core.VerifyDialogsValidity();

                                // Send reply
                                request.Response.SendText("Dialogs validity verification started");

                                // Done
                                return;
                            }
                            else if (received["action"].Equals("startLocksProfiling"))
                            {
                                // Cache control
                                dateStr = DateTime.Now.ToString("r");
                                // startLocksProfiling refreshes the timestamp and uses the same
                                // no-cache headers as the other actions.
                                request.Response.Headers.Add("date", dateStr);
                                request.Response.Headers.Add("cache-control", "no-cache");
                                request.Response.Headers.Add("expires", dateStr);

                                // ProfileLocks is set through the UACore type, so it applies to
                                // all UACore instances, not only this domain's core.
                                UACore.ProfileLocks = true;

                                // Send reply
                                request.Response.SendText("Lock profiling started");

                                // Done
                                return;
                            }
                            else if (received["action"].Equals("stopLocksProfiling"))
                            {
                                // Cache control
                                dateStr = DateTime.Now.ToString("r");
                                request.Response.Headers.Add("date", dateStr);
                                request.Response.Headers.Add("cache-control", "no-cache");
                                request.Response.Headers.Add("expires", dateStr);

                                // stopLocksProfiling clears the same static flag and then returns
                                // UACore.LockProfilingResults with the .html hint, unlike the
                                // start action's plain-text reply.
                                UACore.ProfileLocks = false;

                                // Send reply
                                request.Response.SendText(UACore.LockProfilingResults, ".html");

                                // Done
                                return;
                            }
                            else if (received["action"].Equals("startStackTrace"))
                            {
                                // Cache control
                                dateStr = DateTime.Now.ToString("r");
                                request.Response.Headers.Add("date", dateStr);
                                request.Response.Headers.Add("cache-control", "no-cache");
                                request.Response.Headers.Add("expires", dateStr);

                                // KeepStackTrace is a static switch on the Lock type, so it
                                // affects every Lock in the AppDomain until stopStackTrace clears
                                // it.
                                ZalriRex.Tools.Threading.Lock.KeepStackTrace = true;

                                // Send reply
                                request.Response.SendText("Keeping stack traces for locks");

                                // Done
                                return;
                            }
                            else if (received["action"].Equals("stopStackTrace"))
                            {
                                // Cache control
                                dateStr = DateTime.Now.ToString("r");
                                request.Response.Headers.Add("date", dateStr);
                                request.Response.Headers.Add("cache-control", "no-cache");
                                request.Response.Headers.Add("expires", dateStr);

                                // Resets only the switch set by startStackTrace; no profiling
                                // state is touched here.
                                ZalriRex.Tools.Threading.Lock.KeepStackTrace = false;

                                // Send reply
                                request.Response.SendText("Not keeping stack traces for locks anymore");

                                // Done
                                return;
                            }
                            else if (received["action"].Equals("diagnostic"))
                            {
                                // Cache control
                                request.Response.Headers.Add("date", dateStr);
                                // diagnostic: unlike most branches, dateStr is not refreshed, so
                                // the headers carry the time taken at the top of ProcessRequest.
                                request.Response.Headers.Add("cache-control", "no-cache");
                                request.Response.Headers.Add("expires", dateStr);

                                // Answer
                                StringBuilder html = new StringBuilder();
                                // The page shell and inline style are the same block used by the
                                // settings, getConversation and default replies; only the body
                                // content differs.
                                html.Append("<HTML><HEAD><TITLE>Sip server diagnostic</TITLE>");
                                html.Append("<style type=\"text/css\"><!--h1{font-size: 20px}h2{font-size: 16px}");
                                html.Append("table {font-size:12px; border-width: 1px 1px 1px 1px;border-spacing: 2px;border-style: outset outset outset outset;border-color: gray gray gray gray;border-collapse: collapse;background-color: white;}");
                                html.Append("table th {border-width: 1px 1px 1px 1px;padding: 1px 1px 1px 1px;border-style: inset inset inset inset;border-color: gray gray gray gray;background-color: white;-moz-border-radius: 0px 0px 0px 0px;}");
                                html.Append("table td {vertical-align: top;border-width: 1px 1px 1px 1px;padding: 1px 1px 1px 1px;border-style: inset inset inset inset;border-color: gray gray gray gray;background-color: white;-moz-border-radius: 0px 0px 0px 0px;}--></style></HEAD><BODY>");
                                // The body is the HTML string returned by core.DiagnosticTrace,
                                // appended as is.
                                html.Append(core.DiagnosticTrace());
                                html.Append("</BODY></HTML>");
                                request.Response.SendText(html.ToString(), ".html");
                                return;
                            }
                            else if (received["action"].Equals("settings"))
                            {
                                // Cache control
                                request.Response.Headers.Add("date", dateStr);
                                // settings also reuses the dateStr taken at the start of the
                                // request.
                                request.Response.Headers.Add("cache-control", "no-cache");
                                request.Response.Headers.Add("expires", dateStr);

                                // Answer
                                StringBuilder html = new StringBuilder();
                                html.Append("<HTML><HEAD><TITLE>Sip server diagnostic</TITLE>");
                                html.Append("<style type=\"text/css\"><!--h1{font-size: 20px}h2{font-size: 16px}");
                                html.Append("table {font-size:12px; border-width: 1px 1px 1px 1px;border-spacing: 2px;border-style: outset outset outset outset;border-color: gray gray gray gray;border-collapse: collapse;background-color: white;}");
                                html.Append("table th {border-width: 1px 1px 1px 1px;padding: 1px 1px 1px 1px;border-style: inset inset inset inset;border-color: gray gray gray gray;background-color: white;-moz-border-radius: 0px 0px 0px 0px;}");
                                html.Append("table td {vertical-align: top;border-width: 1px 1px 1px 1px;padding: 1px 1px 1px 1px;border-style: inset inset inset inset;border-color: gray gray gray gray;background-color: white;-moz-border-radius: 0px 0px 0px 0px;}--></style></HEAD><BODY>");
                                // Renders core.Settings through ToHTMLString; the
                                // m_SipServerSettings field built in SettingsChanged is not read
                                // here.
                                html.Append(core.Settings.ToHTMLString());
                                html.Append("</BODY></HTML>");
                                request.Response.SendText(html.ToString(), ".html");
                                return;
                            }
                            else if (received["action"].Equals("getConversation") && received.ContainsKey("id") && received["id"] != null)
                            {
                                // Cache control
                                dateStr = DateTime.Now.ToString("r");
                                // getConversation runs only when an id parameter is present;
                                // without one the request falls through to the default trace page.
                                request.Response.Headers.Add("date", dateStr);
                                request.Response.Headers.Add("cache-control", "no-cache");
                                request.Response.Headers.Add("expires", dateStr);

                                // Answer
                                try
                                {
                                    // Retrieve conversation
                                    SipConversation conversation = core.GetConversation(received["id"]) as SipConversation;
                                    // The raw id string is passed to GetConversation, and a result
                                    // of another type counts as not found because of the as cast.
                                    if (conversation != null)
                                    {
                                        // The table follows fixed sections: properties, every
                                        // SipParty with its role, the named party slots,
                                        // conversation properties and user data.
                                        StringBuilder html = new StringBuilder();
                                        html.Append("<HTML><HEAD><TITLE>Sip server information</TITLE>");
                                        html.Append("<style type=\"text/css\"><!--h1{font-size: 20px}h2{font-size: 16px}");
                                        html.Append("table {font-size:12px; border-width: 1px 1px 1px 1px;border-spacing: 2px;border-style: outset outset outset outset;border-color: gray gray gray gray;border-collapse: collapse;background-color: white;}");
                                        html.Append("table th {border-width: 1px 1px 1px 1px;padding: 1px 1px 1px 1px;border-style: inset inset inset inset;border-color: gray gray gray gray;background-color: white;-moz-border-radius: 0px 0px 0px 0px;}");
                                        html.Append("table td {vertical-align: top;border-width: 1px 1px 1px 1px;padding: 1px 1px 1px 1px;border-style: inset inset inset inset;border-color: gray gray gray gray;background-color: white;-moz-border-radius: 0px 0px 0px 0px;}--></style></HEAD><BODY>");
                                        html.Append("<TABLE>");
                                        html.AppendFormat("<TR><TH colspan=2>Properties</TH></TR>", conversation.ActiveParties);
                                        html.AppendFormat("<TR><TD>Id</TD><TD>{0}</TD></TR>", conversation.Id);
                                        html.AppendFormat("<TR><TD>Creation time</TD><TD>{0}</TD></TR>", conversation.CreationTime);
                                        html.AppendFormat("<TR><TD>Is conference</TD><TD> {0}</TD></TR>", conversation.IsConference);
                                        html.AppendFormat("<TR><TD>Is monitoring conversation</TD><TD> {0}</TD></TR>", conversation.IsMonitoringConversation);
                                        html.AppendFormat("<TR><TD>Is real conference</TD><TD> {0}</TD></TR>", conversation.IsRealConference);
                                        html.AppendFormat("<TR><TD>One party time</TD><TD> {0}</TD></TR>", conversation.TimeOneParty);
                                        html.AppendFormat("<TR><TD>Active parties</TD><TD>{0}</TD></TR>", conversation.ActiveParties);
                                        html.AppendFormat("<TR><TH colspan=2>Sip parties({0})</TH></TR>", conversation.SipParties.Count);
                                        foreach (SipParty party in conversation.SipParties)
                                        {
                                            // One row per SipParty, showing its device description
                                            // and role.
                                            html.AppendFormat("<TR><TD>{0}</TD><TD> {1}</TD></TR>", party.DeviceDescription, party.Role);
                                        }
                                        html.AppendFormat("<TR><TH colspan=2>Named parties</TH></TR>");
                                        // Each named slot prints 'Null' when unset, so this
                                        // section always has the same ten rows.
                                        html.AppendFormat("<TR><TD>Agent party</TD><TD> {0}</TD></TR>", conversation.Agent == null ? "Null" : conversation.Agent.DeviceDescription);
                                        html.AppendFormat("<TR><TD>Amd party</TD><TD> {0}</TD></TR>", conversation.AmdServer == null ? "Null" : conversation.AmdServer.DeviceDescription);
                                        html.AppendFormat("<TR><TD>Announcer party</TD><TD> {0}</TD></TR>", conversation.Announcer == null ? "Null" : conversation.Announcer.DeviceDescription);
                                        html.AppendFormat("<TR><TD>Conference bridge party</TD><TD> {0}</TD></TR>", conversation.ConferenceBridge == null ? "Null" : conversation.ConferenceBridge.DeviceDescription);
                                        html.AppendFormat("<TR><TD>Consulted agent party</TD><TD> {0}</TD></TR>", conversation.ConsultedAgent == null ? "Null" : conversation.ConsultedAgent.DeviceDescription);
                                        html.AppendFormat("<TR><TD>Customer party</TD><TD>{0}</TD></TR>", conversation.Customer == null ? "Null" : conversation.Customer.DeviceDescription);
                                        html.AppendFormat("<TR><TD>Monitoring party</TD><TD> {0}</TD></TR>", conversation.MonitoringServer == null ? "Null" : conversation.MonitoringServer.DeviceDescription);
                                        html.AppendFormat("<TR><TD>Preprocessor party</TD><TD> {0}</TD></TR>", conversation.Preprocessor == null ? "Null" : conversation.Preprocessor.DeviceDescription);
                                        html.AppendFormat("<TR><TD>Queue party</TD><TD> {0}</TD></TR>", conversation.QueueServer == null ? "Null" : conversation.QueueServer.DeviceDescription);
                                        html.AppendFormat("<TR><TD>MonitorId party</TD><TD> {0}</TD></TR>", conversation.MonitorId == null ? "Null" : conversation.MonitorId.DeviceDescription);
                                        html.AppendFormat("<TR><TH colspan=2>Properties({0})</TH></TR>", conversation.Properties.Count);
                                        // Properties are read by index. Both name and value are
                                        // converted to string and HTML-encoded, so markup in a
                                        // property value shows as text.
                                        for (int i = 0; i < conversation.Properties.Count; i++)
                                            html.AppendFormat("<TR><TD>{0}</TD><TD>{1}</TD></TR>", System.Web.HttpUtility.HtmlEncode(Convert.ToString(conversation.Properties.PropertyName(i))), System.Web.HttpUtility.HtmlEncode(Convert.ToString(conversation.Properties[i])));

                                        html.AppendFormat("<TR><TH colspan=2>User data({0})</TH></TR>", conversation.GetUserDataCollection().Count);
                                        // User data entries are keyed by ConversationExtraData and
                                        // encoded the same way as the properties.
                                        foreach (KeyValuePair<ConversationExtraData, object> data in conversation.GetUserDataCollection())
                                            html.AppendFormat("<TR><TD>{0}</TD><TD>{1}</TD></TR>", System.Web.HttpUtility.HtmlEncode(Convert.ToString(data.Key)), System.Web.HttpUtility.HtmlEncode(Convert.ToString(data.Value)));

                                        html.Append("</BODY></HTML>");
                                        request.Response.SendText(html.ToString(), ".html");
                                    }
                                    else
                                    {
                                        // A missing conversation is answered with SendText here,
                                        // whereas the IVR actions below use SendError 404.
                                        request.Response.SendText("Requested conversation cannot be found");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Exceptions while building the page are returned as text from
                                    // this inner catch and do not reach the outer handler.
                                    request.Response.SendText(ex.ToString());
                                }

                                // Returns after either reply so the default page is never
                                // appended.
                                return;
                            }
                            else if (received["action"].Equals("deleteConversation") && received.ContainsKey("id") && received["id"] != null)
                            {
                                // Cache control
                                dateStr = DateTime.Now.ToString("r");
                                // deleteConversation does one step per request, so several
                                // requests are needed to remove several parties.
                                request.Response.Headers.Add("date", dateStr);
                                request.Response.Headers.Add("cache-control", "no-cache");
                                request.Response.Headers.Add("expires", dateStr);

                                // Answer
                                try
                                {
                                    // Retrieve conversation
                                    SipConversation conversation = core.GetConversation(received["id"]) as SipConversation;
                                    if (conversation != null)
                                    {
                                        // If Parties is non-empty, only the call of its first
                                        // entry is removed. Only when Parties is empty is the
                                        // conversation removed from the core.
                                        if (conversation.Parties.Length > 0)
                                        {
                                            // Remove one party
                                            conversation.RemoveCall(conversation.GetSipCall(conversation.Parties[0]));
                                        }
                                        else
                                        {
                                            // Remove conversation
                                            core.RemoveConversation(conversation);
                                        }
                                    }
                                    else
                                    {
                                        request.Response.SendText("Requested conversation cannot be found");
                                        // Returns before the success text so a not-found request
                                        // gets only this message.
                                        return;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Done
                                    request.Response.SendText(ex.ToString());
                                    return;
                                }

                                // The same text is sent whether a party's call or the whole
                                // conversation was removed.
                                request.Response.SendText("1 Party removed from conversation");
                                return;
                            }
                            else if (received["action"].Equals("clearConversation") && received.ContainsKey("id") && received["id"] != null)
                            {
                                // Cache control
                                dateStr = DateTime.Now.ToString("r");
                                request.Response.Headers.Add("date", dateStr);
                                request.Response.Headers.Add("cache-control", "no-cache");
                                request.Response.Headers.Add("expires", dateStr);

                                // Answer
                                try
                                {
                                    // Retrieve conversation
                                    SipConversation conversation = core.GetConversation(received["id"]) as SipConversation;
                                    // The conversation is cleared in place; unlike
                                    // deleteConversation, core.RemoveConversation is not called.
                                    if (conversation != null)
                                    {
                                        // Clear
                                        conversation.Clear();
                                    }
                                    else
                                    {
                                        request.Response.SendText("Requested conversation cannot be found");
                                        return;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Done
                                    request.Response.SendText(ex.ToString());
                                    return;
                                }

                                // Sent only after Clear returns without throwing; failures were
                                // answered by the catch above.
                                request.Response.SendText("Conversation cleared");
                                return;

                            }
                            else if (received["action"].Equals("setIvrInfo") &&
                                    ((received.ContainsKey("id") && received["id"] != null) ||
                                     (received.ContainsKey("callid") && received["callid"] != null) ||
                                     (received.ContainsKey("sipid") && received["sipid"] != null)))
                            {
                                // Cache control
                                dateStr = DateTime.Now.ToString("r");
                                // setIvrInfo accepts any one of three identifiers. When several
                                // are given, id wins over callid, and callid over sipid.
                                request.Response.Headers.Add("date", dateStr);
                                request.Response.Headers.Add("cache-control", "no-cache");
                                request.Response.Headers.Add("expires", dateStr);

                                // Answer
                                try
                                {
                                    // Retrieve conversation
                                    ConversationProperties properties = new ConversationProperties();
                                    // conversation is filled directly only on the sipid path; the
                                    // id and callid paths leave it null and fill properties
                                    // instead.
                                    SipConversation conversation = null;
                                    if (received.ContainsKey("id") && received["id"] != null)
                                    {
                                        // id is not looked up directly but becomes an x-cr-con
                                        // property filter for core.GetConversation below; callid
                                        // likewise becomes x-cr-cid.
                                        properties.Add("x-cr-con", received["id"]);
                                    }
                                    else if (received.ContainsKey("callid") && received["callid"] != null)
                                    {
                                        properties.Add("x-cr-cid", received["callid"]);
                                    }
                                    else if (received.ContainsKey("sipid") && received["sipid"] != null)
                                    {
                                        // sipid resolves through the SIP call id lookup at once
                                        // and leaves properties empty, so the property search
                                        // below is skipped.
                                        conversation = core.GetConversationByCallId(received["sipid"]) as SipConversation;
                                    }
                                    else
                                    {
                                        request.Response.SendError(404, "No id or callid found on request url");
                                        return;
                                    }

                                    // Runs only for the id and callid paths. A failed sipid lookup
                                    // leaves properties empty and goes straight to the not-found
                                    // reply.
                                    if (conversation == null && properties.Count > 0)
                                        conversation = core.GetConversation(properties) as SipConversation;

                                    // Trigger
                                    if (conversation != null)
                                    {
                                        // The value parameter is URL-decoded here, unlike the
                                        // other parameters, and passed through
                                        // PreprocessPropertyString before the change is triggered.
                                        // If value is absent, the dictionary lookup throws and the
                                        // catch below answers 404.
                                        conversation.TriggerConversationDataChanged(ConversationProperties.PreprocessPropertyString(System.Web.HttpUtility.UrlDecode(received["value"])));
                                    }
                                    else
                                    {
                                        request.Response.SendError(404, "Requested conversation cannot be found");
                                        return;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The IVR actions report failures with SendError 404 carrying
                                    // the exception text, while the conversation actions above
                                    // send exceptions as plain text.
                                    request.Response.SendError(404, ex.ToString());
                                    return;
                                }

                                request.Response.SendText("Command succeeded");
                                return;
                            }
                            else if (received["action"].Equals("getIvrInfo") &&
                                      ((received.ContainsKey("id") && received["id"] != null) ||
                                       (received.ContainsKey("callid") && received["callid"] != null) ||
                                       (received.ContainsKey("sipid") && received["sipid"] != null)))
                            {
                                // Cache control
                                dateStr = DateTime.Now.ToString("r");
                                // getIvrInfo uses the same id, callid and sipid precedence as
                                // setIvrInfo.
                                request.Response.Headers.Add("date", dateStr);
                                request.Response.Headers.Add("cache-control", "no-cache");
                                request.Response.Headers.Add("expires", dateStr);

                                // Answer
                                try
                                {
                                    // Retrieve conversation
                                    ConversationProperties properties = new ConversationProperties();
                                    SipConversation conversation = null;
                                    // Can become true only on the sipid path; the name is kept as
                                    // it stands.
                                    bool isRecIsCallId = false;
                                    if (received.ContainsKey("id") && received["id"] != null)
                                    {
                                        properties.Add("x-cr-con", received["id"]);
                                    }
                                    else if (received.ContainsKey("callid") && received["callid"] != null)
                                    {
                                        properties.Add("x-cr-cid", received["callid"]);
                                    }
                                    else if (received.ContainsKey("sipid") && received["sipid"] != null)
                                    {
                                        conversation = core.GetConversationByCallId(received["sipid"]) as SipConversation;
                                        // The flag is set when the matched call id's role is
                                        // anything other than PartyRole.Recording. For a call id
                                        // on the Recording leg, it stays false.
                                        if (conversation != null && conversation.GetRoleByCallId(received["sipid"]) != PartyRole.Recording)
                                            isRecIsCallId = true;
                                    }
                                    else
                                    {
                                        request.Response.SendError(404, "No id or callid found on request url");
                                        return;
                                    }

                                    // Property search for the id and callid paths, matching
                                    // setIvrInfo.
                                    if (conversation == null && properties.Count > 0)
                                        conversation = core.GetConversation(properties) as SipConversation;

                                    // Trigger
                                    if (conversation != null)
                                    {

                                        // Both replies serialize conversation.Properties with the
                                        // separator parameter, defaulting to '&'. When the flag is
                                        // set, 'x-cr-rec' is passed as an extra argument to
                                        // ToString. A separator given in the query arrives without
                                        // URL decoding.
                                        if (isRecIsCallId)
                                            request.Response.SendText(conversation.Properties.ToString(received.ContainsKey("separator") ? received["separator"] : "&", "x-cr-rec"), ".txt");
                                        else
                                            request.Response.SendText(conversation.Properties.ToString(received.ContainsKey("separator") ? received["separator"] : "&"), ".txt");
                                    }
                                    else
                                    {
                                        // Not found answers 404; the return after the try covers
                                        // both this case and the success path.
                                        request.Response.SendError(404, "Requested conversation cannot be found");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    request.Response.SendError(404, ex.ToString());
                                    return;
                                }

                                return;



                            }
                            else if (received["action"].Equals("getContactId") &&
                                    ((received.ContainsKey("callid") && received["callid"] != null) ||
                                     (received.ContainsKey("sipid") && received["sipid"] != null)))
                            {
                                // Cache control
                                dateStr = DateTime.Now.ToString("r");
                                // getContactId (mixed case) takes callid or sipid but not id. The
                                // lower-case getcontactid below is a separate action because
                                // Equals compares case-sensitively.
                                request.Response.Headers.Add("date", dateStr);
                                request.Response.Headers.Add("cache-control", "no-cache");
                                request.Response.Headers.Add("expires", dateStr);

                                // Answer
                                try
                                {
                                    // Retrieve conversation
                                    ConversationProperties properties = new ConversationProperties();
                                    SipConversation conversation = null;
                                    if (received.ContainsKey("callid") && received["callid"] != null)
                                    {
                                        // Unlike the IVR actions, the property lookup runs at once
                                        // inside the callid branch.
                                        properties.Add("x-cr-cid", received["callid"]);
                                        conversation = core.GetConversation(properties) as SipConversation;
                                    }
                                    else if (received.ContainsKey("sipid") && received["sipid"] != null)
                                    {
                                        conversation = core.GetConversationByCallId(received["sipid"]) as SipConversation;
                                    }

                                    // Trigger
                                    if (conversation != null)
                                    {
                                        // Replies with only the conversation's x-cr-con property
                                        // as .txt text.
                                        request.Response.SendText(conversation.Properties["x-cr-con"], ".txt");
                                    }
                                    else
                                    {
                                        // Not found gives a 404 with an empty message.
                                        request.Response.SendError(404, string.Empty);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    request.Response.SendError(404, ex.ToString());
                                    return;
                                }

                                return;
                            }
                            else if (received["action"].Equals("getcontactid") && received.ContainsKey("sipid") && received["sipid"] != null)
                            {
                                // getcontactid executes the SIP service's GetContactId on a Call
                                // item for the given sipid through the dispatcher client from
                                // Start. A result that is not a string becomes null through the as
                                // cast.
                                request.Response.SendText(dispClient.ExecuteItem(DispatcherItemTypes.Call, Belnolia.DispatcherWellKnown.Service.WellKnown.Sip.ServiceId, Belnolia.DispatcherWellKnown.Service.WellKnown.Sip.Execute.GetContactId, received["sipid"]) as string);
                                return;
                            }
                            else if (received["action"].Equals("getsettings") && received.ContainsKey("id") && received["id"] != null)
                            {
                                // getsettings reads the Properties data of the Contact item with
                                // the given id. Any result that is not a NameValueCollection is
                                // treated as missing.
                                NameValueCollection occurringProperties = dispClient.GetItemData(DispatcherItemTypes.Contact, received["id"], Belnolia.DispatcherWellKnown.Contact.Data.Properties) as NameValueCollection;
                                StringBuilder sb = new StringBuilder();

                                if (occurringProperties == null)
                                {
                                    // Missing data answers 404 before any text is built.
                                    request.Response.SendError(404, "Cannot get settings");
                                    return;
                                }

                                // Enumerating a NameValueCollection yields its keys, and the
                                // indexer joins multiple values of one key with commas. Each key
                                // gives one line, so a=1 and a=2 produce 'a=1,2'.
                                foreach (var key in occurringProperties)
                                {
                                    sb.AppendLine(string.Format("{0}={1}", key, occurringProperties[key.ToString()]));
                                }

                                // The reply is plain text with one key=value line per property, in
                                // the collection's order.
                                request.Response.SendText(sb.ToString());
                                return;
                            }
                            else if (received["action"].Equals("setsettings") && received.ContainsKey("id") && received["id"] != null && received.ContainsKey("newkey") && received["newkey"] != null)
                            {
                                // setsettings merges one key into the contact's properties.
                                // newvalue is optional; without it the key is added with a null
                                // value.
                                NameValueCollection nvc = new NameValueCollection();
                                nvc.Add(received["newkey"], received.ContainsKey("newvalue") ? received["newvalue"] : null);
                                // MergeProperties is triggered on the Contact item with the given
                                // id, carrying the single-entry collection.
                                bool b = dispClient.TriggerItem(DispatcherItemTypes.Contact, received["id"], Belnolia.DispatcherWellKnown.Contact.Triggers.MergeProperties, nvc);
                                // The reply is the bool's text, 'True' or 'False', with no cache
                                // headers set.
                                request.Response.SendText(b.ToString());
                                return;
                            }
                        }
                    }

                    // Cache control
                    request.Response.Headers.Add("date", dateStr);
                    // Requests reach this default page when they have no query, no action, an
                    // unknown action, or an action missing its required parameters.
                    request.Response.Headers.Add("cache-control", "no-cache");
                    request.Response.Headers.Add("expires", dateStr);

                    // Default answer
                    StringBuilder reply = new StringBuilder();
                    reply.Append("<HTML><HEAD><TITLE>Sip server information</TITLE>");
                    reply.Append("<style type=\"text/css\"><!--h1{font-size: 20px}h2{font-size: 16px}");
                    reply.Append("table {font-size:12px; border-width: 1px 1px 1px 1px;border-spacing: 2px;border-style: outset outset outset outset;border-color: gray gray gray gray;border-collapse: collapse;background-color: white;}");
                    reply.Append("table th {border-width: 1px 1px 1px 1px;padding: 1px 1px 1px 1px;border-style: inset inset inset inset;border-color: gray gray gray gray;background-color: white;-moz-border-radius: 0px 0px 0px 0px;}");
                    reply.Append("table td {vertical-align: top;border-width: 1px 1px 1px 1px;padding: 1px 1px 1px 1px;border-style: inset inset inset inset;border-color: gray gray gray gray;background-color: white;-moz-border-radius: 0px 0px 0px 0px;}--></style></HEAD><BODY>");
                    // The raw query string, still including its '?', is passed to TraceInfo, which
                    // produces the page body.
                    reply.Append(core.TraceInfo(request.Url.Query));
                    reply.Append("</BODY></HTML>");
                    request.Response.SendText(reply.ToString(), ".html");
                }
            }
            catch (Exception ex)
            {
                // Failures not handled by a branch's own catch are sent back as the response body
                // with the .html hint.
                request.Response.SendText(ex.ToString(), ".html");
            }

        }
    }
}
