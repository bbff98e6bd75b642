/*
 * Runs an application-server add-on that keeps its own list of ticket contacts and feeds them to
 * the dispatcher's ACD one at a time for each activity and queue pair. The add-on registers a type
 * factory, and that factory builds the HTTP application. On Start, the application wires a
 * TicketsController to the dispatcher and admin access, then starts the controller's polling
 * thread. The controller reacts to contact and ACD events and moves each ticket through ToHandle,
 * Queued, Handled and Dead. It keeps per-pair counts in a shared Tickets collection under one
 * lock, and the Ticket.State setter updates those counts itself.
 */
using System;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.Tools.Threading;
using Belnolia.Links.Mail;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace ZalriRex.ApplicationServer
{
    /// <summary>
    /// ApplicationServerAddOn that related to 'agent controlled tickets'
    /// </summary>
    public class TicketsControllerAddon : IApplicationServerAddOn
    {
        /// <summary>
        /// Filled once by the static constructor from AppDomain data under the key "Monitoring"; it
        /// stays null when that entry is missing or has another type.
        /// </summary>
        private static Diagnostics.IMonitoring Monitoring;
        string m_SettingsFile;
        static TicketsControllerAddon()
        {
            try
            {
                // The as-cast yields null rather than throwing on a wrong type, and the
                // surrounding catch swallows any other failure, so type initialization never fails
                // here.
                Monitoring = AppDomain.CurrentDomain.GetData("Monitoring") as ZalriRex.ApplicationServer.Diagnostics.IMonitoring;
            }
            catch
            {
            }
        }

        public void OnLoad(IApplicationServer mainApplication, string[] args, string settings)
        {
            // The name passed here must match the one passed to UnregisterTypeFactory in OnStop,
            // or the factory stays registered after the add-on stops.
            mainApplication.RegisterTypeFactory("BelnoliaTicketsControllerApp", new TicketsControllerTypeFactory());

            // Saved here and only defaulted in OnStart, so a null from the host is still visible
            // between these two calls.
            m_SettingsFile = settings;
        }

        public void OnStart(IApplicationServer mainApplication)
        {
            // When no settings path was given, a file named nixxisticketscontroller.config in the
            // entry assembly's directory is used instead.
            if (m_SettingsFile == null) m_SettingsFile = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "nixxisticketscontroller.config");
        }

        public void OnStop(IApplicationServer mainApplication)
        {
            mainApplication.UnregisterTypeFactory("BelnoliaTicketsControllerApp");
        }
    }

    /// <summary>
    /// Hands the server the HTTP application type. Activation data is ignored, so every created
    /// instance is a fresh TicketsControllerHttpApplication with no arguments.
    /// </summary>
    public class TicketsControllerTypeFactory : IApplicationServerTypeFactory
    {
        public Type GetRealType()
        {
            return typeof(TicketsControllerHttpApplication);
        }

        public object CreateInstance(object[] activationData)
        {
            return new TicketsControllerHttpApplication();
        }
    }

    /// <summary>
    /// A system level controller that takes over from default Belnolia agent ticket management
    /// </summary>
    public class TicketsControllerHttpApplication :
        BaseApplication
    {
        private TicketsController m_TicketsController;
        private IDispatcher m_Dispatcher;
        private IApplicationDefinition m_AppDefinition;
        private string m_SettingsFile;

        public override bool Load(string appID, IApplicationDefinition appDefinition)
        {
            if (base.Load(appID, appDefinition))
            {
                m_AppDefinition = appDefinition;
                // The application's own settings file comes from the "settingsFile" entry of the
                // application definition. It is independent of the add-on's m_SettingsFile and is
                // only written to the log in Start.
                m_SettingsFile = appDefinition.Settings["settingsFile"];

                return true;
            }
            return false;
        }

        public override bool Start()
        {
            m_Dispatcher = Domain["Dispatcher"] as IDispatcher;
            try
            {
                // Registers the email-providers media-type key with the dispatcher, so the later
                // SetItemData call in SettingsChanged has an item to write to. Any exception,
                // including one from a missing dispatcher, is swallowed, and the null checks below
                // then decide whether start goes on.
                new DispatcherClient(m_Dispatcher, DispatcherItemTypes.Service | DispatcherItemTypes.ConnectedObject | DispatcherItemTypes.Extended, DispatcherEventTypes.All, DispatcherDataModes.Custom).AddItem(DispatcherItemTypes.MediaType, MailConstants.DispatcherEmailProviders);
            }
            catch
            {
            }
            AdminAccess admin = Domain["AdminAccess"] as AdminAccess;
            if (m_Dispatcher == null)
            {
                BaseApplication.Monitoring.Log("Could not start sample controller addon because there is no available dispatcher", "TicketsControllerAddon");
                return false;
            }
            if (admin == null)
            {
                BaseApplication.Monitoring.Log("Could not start sample controller addon because there is no available admin access module", "TicketsControllerAddon");
                return false;
            }
            BaseApplication.Monitoring.Log(string.Format("Starting...({0})", m_SettingsFile), "TicketsControllerAddon");

            // Must run before the controller is constructed, because the TicketsController
            // constructor copies the static Monitoring into its ControllerMessages.
            TicketsController.Monitoring = BaseApplication.Monitoring;

            m_TicketsController = new TicketsController(admin, m_Dispatcher);
            if (m_AppDefinition is BaseSettings)
            {
                ((BaseSettings)m_AppDefinition).SettingsAdded += SettingsChanged;
                ((BaseSettings)m_AppDefinition).SettingsChanged += SettingsChanged;
                ((BaseSettings)m_AppDefinition).SettingsRemoved += SettingsChanged;
                // Called once directly so the provider entry is published at start, not only after
                // the first settings event.
                SettingsChanged((BaseSettings)m_AppDefinition);
            }
            // The polling thread is started before base.Start runs, so tickets can be discovered
            // before the base application reports that it has started.
            m_TicketsController.Start();
            return base.Start();
        }

        private void SettingsChanged(BaseSettings settings)
        {
            // Publishes this provider under the email-providers key as a slash-separated string of
            // the application id, the provider description and a configuration type name. For an
            // application id "app1", the value begins "app1/Tickets/". The settings argument
            // itself is not read.
            m_Dispatcher.SetItemData(DispatcherItemTypes.MediaType, MailConstants.DispatcherEmailProviders, m_TicketsController.ProviderId, m_AppDefinition.ApplicationID + "/" + m_TicketsController.ProviderDescription + "/Belnolia.Client.Admin.TicketProviderConfig, MediaProviderPlugins");
        }

        public override bool Unload()
        {
            if (base.Unload())
            {
                // The controller is stopped only when base.Unload succeeds; if it fails, the
                // polling thread keeps running and false is returned.
                if (m_TicketsController != null) m_TicketsController.Stop();
                return true;
            }
            return false;
        }

        private static char[] QuerySeparator = new char[] { '&' };
        private static char[] ValueSeparator = new char[] { '=' };

        public override void ProcessRequest(IHttpRequest request)
        {
            if (request.Url.Query.Length > 0)
            {
                // Substring(1) drops the leading '?'. Each part is split on the first '=' only, so
                // "activity=42&add" yields activity → "42" and add → null. Keys are lowercased but
                // values keep their case. A repeated key makes SortedDictionary.Add throw, and
                // this parsing sits outside the try below.
                string[] vars = request.Url.Query.Substring(1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries);
                SortedDictionary<string, string> dictionary = new SortedDictionary<string, string>();
                foreach (string var in vars)
                {
                    string[] pair = var.Split(ValueSeparator, 2);
                    if (pair.Length > 1)
                        dictionary.Add(pair[0].ToLowerInvariant(), pair[1]);
                    else
                        dictionary.Add(pair[0].ToLowerInvariant(), null);
                }

                // Only action=test opens the test page. The delete flag takes precedence over add,
                // and both read their target from the id or activity value. Any other query falls
                // through to the trace page.
                if (dictionary.ContainsKey("action") && dictionary["action"].Equals("test"))
                {
                    // RFC1123 date format. Setting expires equal to date, together with no-cache,
                    // keeps clients from caching the page.
                    string dt = DateTime.Now.ToString("r");

                    request.Response.Headers.Add("date", dt);
                    request.Response.Headers.Add("cache-control", "no-cache");
                    request.Response.Headers.Add("expires", dt);

                    if (dictionary.ContainsKey("delete"))
                        request.Response.SendText(m_TicketsController.GenerateTestPage(dictionary["activity"], request.Url, m_TicketsController.TestRemove(dictionary["id"])), ".html");
                    else if (dictionary.ContainsKey("add"))
                        request.Response.SendText(m_TicketsController.GenerateTestPage(dictionary["activity"], request.Url, m_TicketsController.TestAdd(dictionary["activity"])), ".html");
                    else
                        request.Response.SendText(m_TicketsController.GenerateTestPage(dictionary["activity"], request.Url, null), ".html");
                    return;
                }
            }

            try
            {
                string dt = DateTime.Now.ToString("r");

                request.Response.Headers.Add("date", dt);
                request.Response.Headers.Add("cache-control", "no-cache");
                request.Response.Headers.Add("expires", dt);

                // Errors while building the trace page are sent back to the caller as plain text
                // instead of HTML.
                request.Response.SendText(m_TicketsController.TraceInfo, ".html");
            }
            catch (Exception ex)
            {
                request.Response.SendText(ex.ToString());
            }
        }
    }

    /// <summary>
    /// A ticket controller than takes over from default ticket management in order to avoid
    /// treatment statistics to generate statistics about unresponded tickets through traditional
    /// media control.
    /// </summary>
    public class TicketsController
    {
        /// <summary>
        /// Backing field for the static Monitoring property; it is shared by every controller
        /// instance in the process.
        /// </summary>
        static IMonitoring m_Monitoring;
        AdminAccess m_Admin;
        /// <summary>
        /// Agent/system communications relater
        /// </summary>

        ControllerMessages m_ControllerMessages;

        /// <summary>
        /// Instantiates the default tickets controller, this constructor is public
        /// in order to allow for different plugin controllers that may scan
        /// databases for entries without being packaged as an addon
        /// </summary>
        public TicketsController(AdminAccess adminAccess, IDispatcher mainDispatcher)
        {
            m_Admin = adminAccess;

            // The ticket collection is created before any event handler is attached, because each
            // handler below reads m_Tickets. The field initializer for m_ProviderId has already
            // run at this point, so ProviderId is set when ControllerMessages is built.
            m_Tickets = new Tickets(this);

            m_ControllerMessages = new ControllerMessages(mainDispatcher, "TicketsController", ProviderId);
            m_ControllerMessages.Monitoring = Monitoring;
            m_ControllerMessages.Contacts.Initiated += Contacts_Initiated;
            m_ControllerMessages.Contacts.Terminate += Contacts_Terminate;

            m_ControllerMessages.ACD.Dequeued += ACD_Dequeued;

            m_DispatcherClient = new DispatcherClient(mainDispatcher, DispatcherItemTypes.Service | DispatcherItemTypes.ConnectedObject | DispatcherItemTypes.Extended, DispatcherEventTypes.All, DispatcherDataModes.Custom);
        }

        /// <summary>
        /// Terminate message received for this controller
        /// </summary>
        private void Contacts_Terminate(object sender, ContactAgentArgs args)
        {
            // Deletes the contact on the dispatcher side, then drops the ticket and its count.
            // This is the only path that removes a Handled ticket.
            m_ControllerMessages.Contacts.Delete(args.ContactId);
            m_Tickets.RemoveTicket(args.ContactId);
        }

        /// <summary>
        /// Treatment has started for this controller
        /// </summary>
        private void Contacts_Initiated(object sender, ContactAgentArgs args)
        {
            // An agent has taken a queued ticket. The next ToHandle ticket of the same
            // activity-queue pair is promoted and enqueued before this one becomes Handled, so the
            // pair keeps one queued contact. The final argument to Enqueue links the new contact
            // to the one being taken.
            Ticket ticket = m_Tickets.GetTicket(args.ContactId);
            if (ticket != null)
            {
                Ticket next = m_Tickets.GetNextTicketToHandle(ticket);
                if (next != null)
                {
                    m_ControllerMessages.Contacts.New(next.Id, MediaType.Ticket, "test", "test", next.ActivityId, next.CampaignId, "/ticketController?id=" + next.Id + "&action=", null, 0);
                    m_ControllerMessages.ACD.Enqueue(next.Id, next.QueueId, next.InitialWait, next.InitialProfit, null, null, m_Tickets.GetTotalToHandle(next), args.ContactId);
                }
                // Leaving Queued decrements the pair's enqueued count through the State setter.
                // The dequeue that follows then reports the to-handle total, which already
                // excludes the ticket promoted above.
                ticket.State = TicketState.Handled;

                // False dequeue in order to update queue statuses
                m_ControllerMessages.ACD.Dequeue(args.ContactId, m_Tickets.GetTotalToHandle(ticket));
            }
            else
            {
                Monitoring.Log(string.Format("Could not find contact {0} while handling contact initiated", args.ContactId), "TicketsController");
                return;
            }
        }

        public static IMonitoring Monitoring
        {
            get
            {
                // Created lazily, so callers never receive null. All log levels are enabled,
                // although NullMonitoring is the sink.
                if (m_Monitoring == null)
                {
                    m_Monitoring = new NullMonitoring();
                    m_Monitoring.LogLevel = MonitoringLevel.Error | MonitoringLevel.Warning | MonitoringLevel.Information | MonitoringLevel.Debug | MonitoringLevel.StartStop;
                }
                return m_Monitoring;
            }
            set
            {
                m_Monitoring = value;
            }
        }

        /// <summary>
        /// Managed tickets
        /// </summary>
        Tickets m_Tickets;

        /// <summary>
        /// Gets the trace information for this controller
        /// </summary>
        public string TraceInfo
        {
            get
            {
                StringBuilder sb = null;

                sb = new StringBuilder(1024);
                sb.Append("<HTML><HEAD><TITLE>Tickets controller information</TITLE>");
                sb.Append("<style type=\"text/css\"><!--h1{font-size: 20px}h2{font-size: 16px}p{font-size: 12px}");
                sb.Append("table {font-size:12px; border-width: 1px 1px 1px 1px;border-spacing: 2px;border-style: outset outset outset outset;border-color: gray gray gray gray;border-collapse: collapse;background-color: white;}");
                sb.Append("table th {border-width: 1px 1px 1px 1px;padding: 1px 1px 1px 1px;border-style: inset inset inset inset;border-color: gray gray gray gray;background-color: white;-moz-border-radius: 0px 0px 0px 0px;}");
                sb.Append("table td {vertical-align: top;border-width: 1px 1px 1px 1px;padding: 1px 1px 1px 1px;border-style: inset inset inset inset;border-color: gray gray gray gray;background-color: white;-moz-border-radius: 0px 0px 0px 0px;}--></style></HEAD><BODY>");
                sb.AppendFormat("<H1>Tickets controller information {0}</H1>", DateTime.Now);
                // Lists every loaded assembly whose company attribute starts with one of two
                // prefixes, ignoring case, along with its file version where one is available. The
                // list is sorted so the output is stable.
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                List<string> assemblyVersions = new List<string>();
                foreach (Assembly assembly in assemblies)
                {
                    object[] custImg = assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                    if (custImg.Length > 0)
                    {
                        AssemblyCompanyAttribute attrib = custImg[0] as AssemblyCompanyAttribute;
                        if (attrib != null)
                        {
                            if (attrib.Company.StartsWith("Belnolia", StringComparison.OrdinalIgnoreCase) ||
                                attrib.Company.StartsWith("Ralvavik", StringComparison.OrdinalIgnoreCase))
                            {
                                System.Diagnostics.FileVersionInfo myFileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);

                                if (myFileVersionInfo != null && myFileVersionInfo.FileVersion != null)
                                    assemblyVersions.Add(assembly.GetName().Name + " " + myFileVersionInfo.FileVersion);
                                else
                                    assemblyVersions.Add(assembly.GetName().Name);
                            }
                        }
                    }
                }
                assemblyVersions.Sort();
                sb.Append("<TABLE>");
                foreach (string s in assemblyVersions)
                {
                    sb.AppendFormat("<TR><TD>{0}</TD></TR>", s);
                }
                // The last row is a fingerprint of the whole list: the Base64 MD5 of the
                // comma-joined names and versions, encoded with Encoding.Default. Any change in a
                // listed assembly or its version changes this row.
                sb.AppendFormat("<TR><TD>{0}</TD></TR>", Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.Default.GetBytes(string.Join(",", assemblyVersions.ToArray())))));
                sb.Append("</TABLE>");

                return sb.ToString();
            }
        }

        /// <summary>
        /// Gets the provider identifier for this controller, this value is
        /// the configured provider identifier in administration
        /// </summary>
        public string ProviderId
        {
            get
            {
                return m_ProviderId;
            }
        }

        public string ProviderDescription
        {
            get
            {
                return m_ProviderDescription;
            }
        }

        string m_ProviderDescription = "Tickets";
        /// <summary>
        /// Compared with the providerid attribute of each ticket activity's configuration in
        /// PollingLoop, and registered as a media-type item in Start.
        /// </summary>
        string m_ProviderId = "C7476D0D0D194771849028A672ED559B";

        DispatcherClient m_DispatcherClient = null;

        public void Start()
        {
            m_DispatcherClient.AddItem(DispatcherItemTypes.MediaType, ProviderId);
            // The polling thread runs at below-normal priority, and its handle is kept so Stop can
            // end it.
            m_Thread = new ControlledThread(PollingLoop, "Ticket polling", System.Threading.ThreadPriority.BelowNormal).Start();
        }

        public void Stop()
        {
            // Stop waits up to 10000 on the thread. Clearing the field afterwards makes a second
            // Stop call do nothing.
            if (m_Thread != null)
                m_Thread.Stop(10000);
            m_Thread = null;
        }

        ControlledThread m_Thread;

        private void PollingLoop(ControlledThread owner)
        {
            // Runs another pass each time owner.Wait(1000) returns true. Any exception in a pass
            // is logged and the loop continues, so a malformed activity configuration only spoils
            // that pass.
            while (owner.Wait(1000))
            {
                try
                {
                    foreach (Campaign campaign in m_Admin.Campaigns)
                    {
                        foreach (IActivity activity in campaign.InboundActivities)
                        {
                            if (activity.Type == MediaType.Ticket && activity.Active && activity.ProviderConfigSettings != null)
                            {
                                // Only active ticket activities whose configuration has
                                // Root/Config with a providerid attribute equal to this
                                // controller's id are handled. The Server element's text is handed
                                // to GetTickets.
                                XmlNode config = activity.ProviderConfigSettings.SelectSingleNode("Root/Config");
                                string providerId = config.Attributes["providerid"].Value;
                                string serverName = config.SelectSingleNode("Server").InnerText;
                                if (providerId.Equals(m_ProviderId))
                                {
                                    List<string> active = new List<string>(GetTickets(serverName));
                                    List<Ticket> inactive = new List<Ticket>();
                                    // The existing tickets are copied first because Remove can
                                    // take a ticket out of m_Tickets, and the dictionary cannot
                                    // change while it is being enumerated.
                                    foreach (Ticket existing in m_Tickets)
                                    {
                                        inactive.Add(existing);
                                    }
                                    foreach (Ticket existing in inactive)
                                    {
                                        // Reconciles the two lists. A held ticket missing from the
                                        // active ids is removed, and a matched id is struck from
                                        // the active list, so the ids left over are new. For
                                        // example, held {a,b} and active {b,c} removes a and adds
                                        // c.
                                        if (!active.Contains(existing.Id))
                                        {
                                            Remove(existing);
                                        }
                                        else
                                        {
                                            active.Remove(existing.Id);
                                        }
                                    }
                                    int initialProfit = 0;
                                    try
                                    {
                                        // A null cast or a failed conversion leaves initialProfit
                                        // at 0 instead of stopping the pass.
                                        initialProfit = (int)((activity as InboundActivity).InitialProfit);


                                    }
                                    catch { }

                                    foreach (string toAdd in active)
                                    {
                                        Add(m_Tickets.CreateTicket(toAdd, activity.Id, campaign.Id, activity.QueueId, initialProfit));
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.ToString(), "TicketsController");
                }
            }
        }

        public string GenerateTestPage(string activityId, Uri url, string status)
        {
            StringBuilder sb = new StringBuilder();
            string authority = WebUtility.HtmlEncode(url.Authority);
            string path = WebUtility.HtmlEncode(url.AbsolutePath);
            string activity = WebUtility.HtmlEncode(activityId);
            // Every inserted value is HTML-encoded. The links rebuild the request's authority and
            // path with an http scheme, and the status text appears above them.
            sb.AppendFormat("<HTML>{3}<br><A href=\"http://{0}{1}?action=test&add&activity={2}\">Add ticket</A><br><A href=\"http://{0}{1}?action=test&activity={2}\">Refresh</A><UL>", authority, path, activity, WebUtility.HtmlEncode(status));
            foreach (Ticket ticket in m_Tickets)
            {
                sb.AppendFormat("<LI><A href=\"http://{0}{1}?action=test&delete&id={2}&activity={4}\">Remove ticket {3}</A></LI>", authority, path, WebUtility.HtmlEncode(ticket.Id), WebUtility.HtmlEncode(ticket.ToString()), activity);
            }
            sb.AppendLine("</UL></HTML>");
            return sb.ToString();
        }

        public string TestAdd(string activityId)
        {
            try
            {
                IActivity activity = m_Admin.GetActivity(activityId);
                if (activity.Type == MediaType.Ticket)
                {
                    int initialProfit = 0;
                    try
                    {
                        initialProfit = (int)((activity as InboundActivity).InitialProfit);
                    }
                    catch { }

                    // The test ticket gets a new GUID in "N" form (32 hex digits, no hyphens) as
                    // its id. An activity that is not a ticket activity yields null, and any
                    // exception is returned as text for the page.
                    Ticket ticket = m_Tickets.CreateTicket(Guid.NewGuid().ToString("N"), activityId, activity.CampaignId, activity.QueueId, initialProfit);
                    Add(ticket);
                    return string.Format("Ticket {0} created", ticket);
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                return ex.ToString();
            }
        }

        public string TestRemove(string contactId)
        {
            Ticket ticket = m_Tickets.GetTicket(contactId);
            if (ticket != null)
            {
                // Same steps as Remove, except that the ticket is looked up by id. A queued ticket
                // is marked Dead and stays in the collection until ACD_Dequeued confirms it. Any
                // other ticket is dropped at once, and the queued ticket of its pair gets the new
                // total.
                if (ticket.State == TicketState.Queued)
                {
                    ticket.State = TicketState.Dead;
                    Ticket ticketToAdd = m_Tickets.GetNextTicketToHandle(ticket);
                    if (ticketToAdd != null)
                    {
                        m_ControllerMessages.Contacts.New(ticketToAdd.Id, MediaType.Ticket, "test", "test", ticketToAdd.ActivityId, ticketToAdd.CampaignId, "/ticketController?id=" + ticketToAdd.Id + "&action=", null, 0);
                        m_ControllerMessages.ACD.Enqueue(ticketToAdd.Id, ticketToAdd.QueueId, ticketToAdd.InitialWait, ticketToAdd.InitialProfit, null, null, m_Tickets.GetTotalToHandle(ticketToAdd), ticket.Id);
                    }

                    // False dequeue in order to update queue statuses
                    m_ControllerMessages.ACD.Dequeue(contactId, m_Tickets.GetTotalToHandle(ticket));
                }
                else
                {
                    m_Tickets.RemoveTicket(contactId);
                    // The removed ticket object still carries its activity and queue, so it can
                    // still locate the queued ticket of its pair.
                    Ticket ticketToDrop = m_Tickets.GetEnqueuedTicket(ticket);
                    if (ticketToDrop != null)
                    {
                        m_ControllerMessages.ACD.Update(ticketToDrop.Id, ticketToDrop.QueueId, m_Tickets.GetTotalToHandle(ticketToDrop));
                    }
                }
                return string.Format("Ticket {0} will be removed", ticket);
            }
            return "Ticket does not exist";
        }

        public void Add(Ticket ticket)
        {
            try
            {
                // Keeps one queued ticket per activity-queue pair. The new ticket, already counted
                // as ToHandle by its constructor, is only sent to the ACD when none is queued.
                // Otherwise the queued ticket is updated with the new waiting total. For example,
                // with one queued ticket, adding a second turns the Update count into 1.
                if (m_Tickets.GetTotalEnqueued(ticket) == 0)
                {
                    ticket.State = TicketState.Queued;
                    m_ControllerMessages.Contacts.New(ticket.Id, MediaType.Ticket, "test", "test", ticket.ActivityId, ticket.CampaignId, "/ticketController?id=" + ticket.Id + "&action=", null, 0);
                    m_ControllerMessages.ACD.Enqueue(ticket.Id, ticket.QueueId, ticket.InitialWait, ticket.InitialProfit, null, null, m_Tickets.GetTotalToHandle(ticket), null);
                }
                else
                {
                    Ticket ticketToDrop = m_Tickets.GetEnqueuedTicket(ticket);
                    if (ticketToDrop != null)
                    {
                        m_ControllerMessages.ACD.Update(ticketToDrop.Id, ticketToDrop.QueueId, m_Tickets.GetTotalToHandle(ticketToDrop));
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString());
            }
        }

        public string Remove(Ticket toRemove)
        {
            if (toRemove != null)
            {
                // A queued ticket cannot be dropped straight away. It is marked Dead, its
                // successor is enqueued, and a dequeue is sent. ACD_Dequeued then disconnects and
                // deletes it. Tickets in other states are removed immediately.
                if (toRemove.State == TicketState.Queued)
                {
                    toRemove.State = TicketState.Dead;
                    Ticket ticketToAdd = m_Tickets.GetNextTicketToHandle(toRemove);
                    if (ticketToAdd != null)
                    {
                        m_ControllerMessages.Contacts.New(ticketToAdd.Id, MediaType.Ticket, "test", "test", ticketToAdd.ActivityId, ticketToAdd.CampaignId, "/ticketController?id=" + ticketToAdd.Id + "&action=", null, 0);
                        m_ControllerMessages.ACD.Enqueue(ticketToAdd.Id, ticketToAdd.QueueId, ticketToAdd.InitialWait, ticketToAdd.InitialProfit, null, null, m_Tickets.GetTotalToHandle(ticketToAdd), toRemove.Id);
                    }

                    // False dequeue in order to update queue statuses
                    m_ControllerMessages.ACD.Dequeue(toRemove.Id, m_Tickets.GetTotalToHandle(toRemove));
                }
                else
                {
                    m_Tickets.RemoveTicket(toRemove.Id);
                    Ticket ticketToDrop = m_Tickets.GetEnqueuedTicket(toRemove);
                    if (ticketToDrop != null)
                    {
                        m_ControllerMessages.ACD.Update(ticketToDrop.Id, ticketToDrop.QueueId, m_Tickets.GetTotalToHandle(ticketToDrop));
                    }
                }
                return string.Format("Ticket {0} will be removed", toRemove);
            }
            return "Ticket does not exist";
        }

        public IEnumerable<string> GetTickets(string server)
        {
            // Projects the Id of every ticket currently held. The server argument does not enter
            // the query.
            return from t in m_Tickets
                   select t.Id;
        }

        private void ACD_Dequeued(object sender, DequeueArgs args)
        {
            Ticket ticket = m_Tickets.GetTicket(args.ContactId);
            // Only Dead tickets are finalized here. Other dequeues, such as the one sent for a
            // Handled ticket, leave the ticket in place until Contacts_Terminate.
            if (ticket != null && ticket.State == TicketState.Dead)
            {
                m_ControllerMessages.Contacts.Disconnect(args.ContactId, DisconnectParty.Container, MappedReason.TicketsControllerNoResponseWithUnit);
                m_ControllerMessages.Contacts.Delete(args.ContactId);
                m_Tickets.RemoveTicket(args.ContactId);
            }
        }
    }

    /// <summary>
    /// Holds the tickets by id, plus per-pair counts of ToHandle and Queued tickets keyed by
    /// Agregator. Every method except enumeration takes m_SyncObject. Because C# locks are
    /// re-entrant, state changes made while the lock is held can call back into the Adjust methods.
    /// </summary>
    public class Tickets : IEnumerable<Ticket>
    {
        Dictionary<string, Ticket> m_Tickets = new Dictionary<string, Ticket>();
        internal Dictionary<string, int> m_TotalEnqueued = new Dictionary<string, int>();
        internal Dictionary<string, int> m_TotalToHandle = new Dictionary<string, int>();
        object m_SyncObject = new object();

        internal TicketsController m_Controller = null;

        public Tickets(TicketsController controller)
        {
            m_Controller = controller;
        }

        public Ticket CreateTicket(string ticketId, string activityId, string campaignId, string queueId, int initialProfit)
        {
            Ticket newTicket = new Ticket(this, ticketId, activityId, campaignId, queueId, initialProfit);
            lock (m_SyncObject)
            {
                // Dictionary.Add throws on a duplicate ticket id. The Ticket constructor has
                // already counted the ticket as ToHandle by then.
                m_Tickets.Add(newTicket.Id, newTicket);
            }
            return newTicket;
        }

        public bool RemoveTicket(string id)
        {
            lock (m_SyncObject)
            {
                Ticket ticket;
                if (m_Tickets.TryGetValue(id, out ticket))
                {
                    // Only ToHandle and Queued tickets are still counted; Handled and Dead tickets
                    // were already taken off the counts when they entered those states.
                    if (ticket.State == TicketState.ToHandle)
                        m_TotalToHandle[ticket.Agregator]--;
                    else if (ticket.State == TicketState.Queued)
                        m_TotalEnqueued[ticket.Agregator]--;
                }
                return m_Tickets.Remove(id);
            }
        }

        public bool RemoveTicket(Ticket ticket)
        {
            return RemoveTicket(ticket.Id);
        }

        public Ticket GetTicket(string id)
        {
            lock (m_SyncObject)
            {
                if (m_Tickets.ContainsKey(id))
                    return m_Tickets[id];
            }
            return null;
        }

        public int GetTotalToHandle(Ticket reference)
        {
            string agregator = reference.Agregator;
            lock (m_SyncObject)
            {
                if (m_TotalToHandle.ContainsKey(agregator))
                    return m_TotalToHandle[agregator];
            }
            return 0;
        }

        public int GetTotalEnqueued(Ticket reference)
        {
            string agregator = reference.Agregator;
            lock (m_SyncObject)
            {
                if (m_TotalEnqueued.ContainsKey(agregator))
                    return m_TotalEnqueued[agregator];
            }
            return 0;
        }

        public Ticket GetEnqueuedTicket(Ticket reference)
        {
            string agregator = reference.Agregator;
            lock (m_SyncObject)
            {
                // Returns the first Queued ticket of the pair in dictionary order. Add and Remove
                // keep at most one such ticket per pair.
                foreach (Ticket currentTicket in m_Tickets.Values)
                {
                    if (currentTicket.State == TicketState.Queued && currentTicket.Agregator == agregator)
                    {
                        return currentTicket;
                    }
                }
            }
            return null;
        }

        public Ticket GetNextTicketToHandle(Ticket reference)
        {
            string agregator = reference.Agregator;
            lock (m_SyncObject)
            {
                foreach (Ticket currentTicket in m_Tickets.Values)
                {
                    if (currentTicket.State == TicketState.ToHandle && currentTicket.Agregator == agregator)
                    {
                        // Changing the state here moves the ticket from the ToHandle count to the
                        // Enqueued count. This happens inside the lock, so two callers cannot
                        // promote the same ticket.
                        currentTicket.State = TicketState.Queued;
                        return currentTicket;
                    }
                }
            }
            return null;
        }

        public IEnumerator<Ticket> GetEnumerator()
        {
            return m_Tickets.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_Tickets.Values.GetEnumerator();
        }

        internal void AdjustTotalToHandle(string key, int adjustment)
        {
            lock (m_SyncObject)
            {
                // A positive adjustment creates the key if needed. A negative one expects the key
                // to be present; otherwise the indexer throws KeyNotFoundException.
                if (adjustment > 0)
                    m_TotalToHandle[key] = m_TotalToHandle.ContainsKey(key) ? m_TotalToHandle[key] + adjustment : adjustment;
                else if (adjustment < 0)
                    m_TotalToHandle[key] += adjustment;
            }
        }

        internal void AdjustTotalEnqueued(string key, int adjustment)
        {
            lock (m_SyncObject)
            {
                if (adjustment > 0)
                    m_TotalEnqueued[key] = m_TotalEnqueued.ContainsKey(key) ? m_TotalEnqueued[key] + adjustment : adjustment;
                else if (adjustment < 0)
                    m_TotalEnqueued[key] += adjustment;
            }
        }
    }

    /// <summary>
    /// The usual path is ToHandle, then Queued once sent to the ACD, then Handled when an agent
    /// takes it or Dead when it is removed while still queued.
    /// </summary>
    public enum TicketState
    {
        ToHandle,
        Queued,
        Handled,
        Dead
    }

    public class Ticket
    {
        public string Id { get; private set; }

        public string ActivityId { get; private set; }

        public string CampaignId { get; private set; }

        public string QueueId { get; private set; }

        public DateTime CreationTime { get; private set; }

        private TicketState m_State = TicketState.ToHandle;

        public int InitialWait
        {
            get
            {
                // Whole seconds since creation, truncated by the cast. A ticket created 90.7
                // seconds ago reports 90.
                return (int)DateTime.Now.Subtract(CreationTime).TotalSeconds;
            }
        }

        public int InitialProfit { get; private set; }

        internal string Agregator
        {
            get
            {
                // The key for the per-pair counts. Activity "A1" with queue "Q1" gives "A1-Q1".
                return ActivityId + "-" + QueueId;
            }
        }

        internal Tickets Parent { get; set; }

        public TicketState State
        {
            get
            {
                return m_State;
            }
            set
            {
                // Keeps the parent's counts in line with each transition. For example, ToHandle to
                // Queued takes 1 off ToHandle and adds 1 to Enqueued, while Queued to Dead or
                // Handled takes 1 off Enqueued. Setting Queued again on a Queued ticket changes
                // nothing.
                if (value == TicketState.ToHandle)
                    Parent.AdjustTotalToHandle(Agregator, 1);

                if (m_State == TicketState.Queued && value != TicketState.Queued)
                    Parent.AdjustTotalEnqueued(Agregator, -1);

                if (value == TicketState.Queued)
                {
                    if (m_State == TicketState.ToHandle)
                        Parent.AdjustTotalToHandle(Agregator, -1);
                    if (m_State != TicketState.Queued)
                        Parent.AdjustTotalEnqueued(Agregator, 1);
                }

                m_State = value;
            }
        }

        public Ticket(Tickets parent, string ticketId, string activityId, string campaignId, string quueId, int initialProfit)
        {
            // Parent has to be set before State, because the State setter calls into Parent to add
            // this ticket to the ToHandle count.
            Parent = parent;
            Id = ticketId;
            ActivityId = activityId;
            CampaignId = campaignId;
            QueueId = quueId;
            State = TicketState.ToHandle;
            CreationTime = DateTime.Now;
            InitialProfit = initialProfit;
        }

        public override string ToString()
        {
            // Formats as "Id:<id> <state> (<pair>)", for example "Id:t1 Queued (A1-Q1)".
            return string.Format("Id:{0} {2} ({1})", Id, Agregator, State);
        }
    }
}
