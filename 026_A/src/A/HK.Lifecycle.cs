/*
 * Handles the lifecycle of this application server. Load stores the definition, subscribes
 * OnSettingsChanged to the settings added, changed and removed events, and runs it once.
 * OnSettingsChanged reads the DB connection, voicemail root, default document, admin access and
 * agenda links from the settings. Start needs admin access and valid connection properties that
 * the settings handling fills in. It then creates the dispatcher client, initializes the
 * appointment databases, rebuilds them on context events, and registers extension functions when
 * the domain offers a registrar. GetCredential and Authorize resolve HTTP users against admin
 * access members and agents, with a shared account as the fallback.
 */
using System;
using System.Collections.Generic;
using ZalriRex.AgendaServer;
using ZalriRex.Admin;
using M = ZalriRex.ApplicationServer.BaseApplication;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Dispatcher;
using ZalriRex.Data;
using Belnolia.Applications.AgentExtensions;
using Belnolia.Agenda;
using System.Net;

#pragma warning disable 1591 // xml 주석이 없는 변수 경고 무시

namespace A
{
    partial class AgendaServer : M
    {
        internal AdminAccess a_ { get { return this.adminAccess; } }

        /// <summary>
        /// Only HttpApplicationSettings are acted on; any other settings type is ignored. Because
        /// this runs from Load and again on every settings event, each step has to cope with
        /// running again: admin access is replaced, and agenda links are swapped by id.
        /// </summary>
        private void OnSettingsChanged(BaseSettings settings)
        {
            if (settings is HttpApplicationSettings)
            {
                HttpApplicationSettings HttpApplicationSettings = (HttpApplicationSettings)settings;
                this.connectionProperties = DBConnectionHelper.GetDBConnectionProperties(httpDomainSettings, HttpApplicationSettings, "DBConnection");

                // An empty initial catalog means the DBConnection entry gave no database, so the
                // properties are loaded with "Main" instead.
                if (string.IsNullOrEmpty(this.connectionProperties.GetInitialCatalog(null)))
                    this.connectionProperties.Load("Main");

                try
                {
                    // A path that GetFullPath rejects is swallowed by the empty catch, leaving
                    // rootPath as it was.
                    if (HttpApplicationSettings.Settings["VoicemailDir"] != null) this.rootPath = System.IO.Path.GetFullPath(HttpApplicationSettings.Settings["VoicemailDir"]);
                }
                catch
                { }

                this.defaultDocument = HttpApplicationSettings.Settings["FileLocationURI"];

                #region AdminAccess

                // With an AdminAccess setting, a fresh AdminAccess is built from the application
                // definition's AdminAccess connection and started before it replaces the field.
                // Otherwise the instance held by the domain is used, which can be null if the
                // domain has none.
                if (HttpApplicationSettings.Settings["AdminAccess"] != null)
                {
                    BaseApplication.Monitoring.Log("public applications settings anything changed, Admin access apply to properties...", MonitoringLevel.Information);
                    AdminAccess adminAccess = new AdminAccess(DBConnectionHelper.GetDBConnectionProperties(httpDomainSettings, this.applicationDefinition, "AdminAccess"));
                    adminAccess.Start(true, false);
                    this.adminAccess = adminAccess;
                }
                else
                {
                    BaseApplication.Monitoring.Log("public applications settings anything changed, Admin access not defined in properties use access established at startup...", MonitoringLevel.Information);
                    this.adminAccess = base.Domain["AdminAccess"] as AdminAccess;
                }

                #endregion

                // The lock keeps the remove-then-add swap of a link in one step for any other code
                // that locks the same dictionary.
                lock (this.agendaLinks)
                {
                    foreach (string key in HttpApplicationSettings.Settings.AllKeys)
                    {
                        string value = HttpApplicationSettings.Settings[key];

                        // Only keys containing this marker, matched without regard to case,
                        // describe an agenda link; the setting's value is the data the link loads.
                        int ix = key.IndexOf("CR_SERVICE_AGENDA_LINK", StringComparison.OrdinalIgnoreCase);
                        if (ix < 0)
                            continue;

                        int ipt = key.IndexOf(';', ix);

                        string typeName;
                        string id;
                        // The type name is cut from a fixed offset after the marker up to the next
                        // ';' or the end of the key.
                        if (ipt >= 0)
                            typeName = key.Substring(ix + 9, ipt - (ix + 9));
                        else 
                            typeName = key.Substring(ix + 9);

                        // An ID= part gives the dictionary key for the link. Without it the type
                        // name is the id, so two keys with the same type and no ID= share one
                        // slot, and the later one replaces the earlier.
                        ix = key.IndexOf("ID=", StringComparison.OrdinalIgnoreCase);
                        if (ix >= 0)
                        {
                            ipt = key.IndexOf(';', ix);
                            if (ipt >= 0)
                                id = key.Substring(ix + 9, ipt - (ix + 9));
                            else
                                id = key.Substring(ix + 9);
                        }
                        else
                        {
                            id = typeName;
                        }

                        // T는 무조건 필요함
                        Type T = null;
                        // Type.GetType yields null for an unknown name, and any exception is
                        // logged; in both cases this key is skipped.
                        try { T = Type.GetType(typeName);  } catch (Exception ex) { BaseApplication.Monitoring.Log(ex); }
                        if (T == null)
                            continue;

                        IAgendaLink IDN_AL = null;

                        IAgendaLink tt = null;

                        // The existing link is only remembered here; it stays registered until its
                        // replacement has loaded.
                        if (agendaLinks.ContainsKey(id))
                        {
                            IDN_AL = agendaLinks[id];
                        }

                        try
                        {
                            // A type without a public parameterless constructor, or one that does
                            // not implement IAgendaLink, leaves tt null, and nothing changes for
                            // this id.
                            tt = Activator.CreateInstance(T) as IAgendaLink;
                        }
                        catch (Exception ex)
                        {
                            BaseApplication.Monitoring.Log(ex);

                        }

                        if (tt != null)
                        {
                                // The old link is unloaded and removed only after the new instance
                                // accepts the value, so a bad value leaves the running link in
                                // place. If Start then fails, the id ends up with no link at all.
                                if (tt.Load(value))
                                {
                                    if (IDN_AL != null)
                                    {
                                        try
                                        {
                                            IDN_AL.Unload();
                                        }
                                        catch (Exception ex)
                                        {
                                            BaseApplication.Monitoring.Log(ex);
                                        }
                                        agendaLinks.Remove(id);
                                    }
                                    // Handlers are attached before Start, so any event raised
                                    // while the link starts reaches them.
                                    tt.AgendaItemAdded += OnAgendaItemAdded;
                                    tt.AgendaItemUpdated += OnAgendaItemUpdated;
                                    tt.AgendaItemRemoved += OnAgendaItemRemoved;
                                    if (tt.Start())
                                    {
                                        agendaLinks.Add(id, tt);
                                    }
                                }
                            
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The three agenda handlers only write the appointment title and the link's context id to
        /// debug output.
        /// </summary>
        private void OnAgendaItemAdded(IAgendaLink link, Appointment appointment)
        {
            System.Diagnostics.Debug.WriteLine("홍길동 테스트 : AgendaItemAdded " + appointment.Title, "# tt.ContextId " + link.ContextId);
        }

        private void OnAgendaItemUpdated(IAgendaLink link, Appointment appointment)
        {
            System.Diagnostics.Debug.WriteLine("홍길동 테스트 : AgendaItemUpdated " + appointment.Title, "# tt.ContextId " + link.ContextId);
        }

        private void OnAgendaItemRemoved(IAgendaLink link, Appointment appointment)
        {
            System.Diagnostics.Debug.WriteLine("홍길동 테스트 : AgendaItemRemoved " + appointment.Title, "# tt.ContextId " + link.ContextId);
        }

        /// <summary>
        /// Builds a SetData command in append mode as JSON text. PID, AgentAccount and Data are
        /// quoted strings, and Values holds four name/value pairs: the context and member
        /// descriptions with their ids unquoted, then the appointment id and the user name.
        /// </summary>
        private string E(string pid, string agentAccount, string data)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

            stringBuilder.AppendLine("{\"Command\": \"SetData\", \"Args\": {");
            stringBuilder.AppendLine("          \"mode\": \"append\",");
            stringBuilder.AppendLine("          \"PID\":");
            stringBuilder.AppendFormat("          \"{0}\"", pid);
            stringBuilder.AppendLine(", \"AgentAccount\":");
            stringBuilder.AppendFormat("          \"{0}\"", agentAccount);
            stringBuilder.AppendLine(", \"Data\":");
            // Only double quotes in data are escaped here; other characters are copied as they
            // are.
            stringBuilder.AppendFormat("          \"{0}\"", data.Replace("\"", "\\\""));
            stringBuilder.AppendLine(", \"Values\": [");
            stringBuilder.AppendFormat("                      {{\"Name\": \"{0}\", \"Value\": {1}}}", agendaManagerInfo.Context.Description, agendaManagerInfo.Context.Id);
            stringBuilder.AppendLine(",");
            stringBuilder.AppendFormat("                      {{\"Name\": \"{0}\", \"Value\": {1}}}", agendaManagerInfo.Member.Description, agendaManagerInfo.Member.Id);
            stringBuilder.AppendLine(", {\"Name\": \"AppointmentId\", \"Value\":");
            // When no appointment ids exist, "-1" is written. Otherwise only the first id is sent.
            stringBuilder.AppendFormat("          \"{0}\"", agendaManagerInfo.System.AppointmentIds.Length != 0 ? agendaManagerInfo.System.AppointmentIds[0] : "-1");
            stringBuilder.AppendLine("}, {\"Name\": \"LastUpdateBy\", \"Value\":");
            stringBuilder.AppendFormat("          \"{0}\"", agendaManagerInfo.User.Name);
            stringBuilder.AppendLine("}]}}");

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Both overloads ignore their arguments and rebuild all appointment databases from the
        /// current state.
        /// </summary>
        private void OnAppointmentsContextChanged(AppointmentsContext oldContext, AppointmentsContext newContext)
        {
            InitializeAppointmentsDatabases();
        }

        private void OnAppointmentsContextChanged(AppointmentsContext context)
        {
            InitializeAppointmentsDatabases();
        }

        /// <summary>
        /// The definition is stored before base.Load, so it is already set when the settings
        /// handling reads it for the AdminAccess connection.
        /// </summary>
        public override bool Load(string appID, IApplicationDefinition appDefinition)
        {
            this.applicationDefinition = appDefinition;
            if (base.Load(appID, appDefinition))
            {
                if (appDefinition is BaseSettings)
                {
                    ((BaseSettings)appDefinition).SettingsAdded += OnSettingsChanged;
                    ((BaseSettings)appDefinition).SettingsChanged += OnSettingsChanged;
                    ((BaseSettings)appDefinition).SettingsRemoved += OnSettingsChanged;
                    // The direct call applies the current settings at once, without waiting for
                    // the first change event.
                    OnSettingsChanged((BaseSettings)appDefinition);
                }
                BaseApplication.Monitoring.Log("HK Loaded");
                return true;
            }
            return false;
        }

        public override bool Start()
        {
            if (base.Start())
            {
                // If no admin access came from the settings, the domain's shared instance is tried
                // a second time. Start fails when that is also missing.
                if (this.adminAccess == null)
                {
                    BaseApplication.Monitoring.Log("public applications settings anything changed, Admin access not defined in properties use access established at startup...", MonitoringLevel.Information);
                    this.adminAccess = base.Domain["AdminAccess"] as AdminAccess;
                }
                if (this.adminAccess == null)
                {
                    BaseApplication.Monitoring.Log("Failed to start HK, Admin access is not defined...");
                    return false;
                }
                // connectionProperties is filled in by the settings handling, so Start fails
                // unless the settings supplied a usable DB connection.
                if (!this.connectionProperties.SeemsValid)
                {
                    BaseApplication.Monitoring.Log("Failed to start HK, Private properties DBConnection is not defined...");
                    return false;
                }

                // The `as` cast passes null when the DISPATCHER entry is missing or is not an
                // IDispatcher.
                this.dispatcherClient = new DispatcherClient(base.Domain["DISPATCHER"] as IDispatcher, DispatcherItemTypes.Source, DispatcherEventTypes.None, DispatcherDataModes.Default);

                // The databases are built once here, and the subscriptions below rebuild them
                // whenever a context is added or updated.
                InitializeAppointmentsDatabases();
                this.adminAccess.AppointmentsContextAddedEvent += this.OnAppointmentsContextChanged;
                this.adminAccess.AppointmentsContextUpdatedEvent += this.OnAppointmentsContextChanged;

                // A missing AgentExtensions entry or a wrong type only logs a message; Start still
                // succeeds without the extension functions.
                if (base.Domain["AgentExtensions"] != null)
                {
                    IAgentExtensionRegistrar IAgentExtensionRegistrar = base.Domain["AgentExtensions"] as IAgentExtensionRegistrar;
                    if (IAgentExtensionRegistrar != null)
                    {
                        // Each extension function gets this instance as its only argument.
                        IAgentExtensionRegistrar.RegisterExtensionFunction(new JK(this));
                        IAgentExtensionRegistrar.RegisterExtensionFunction(new KK(this));
                        IAgentExtensionRegistrar.RegisterExtensionFunction(new LK(this));
                        IAgentExtensionRegistrar.RegisterExtensionFunction(new MK(this));
                        IAgentExtensionRegistrar.RegisterExtensionFunction(new NK(this));
                        IAgentExtensionRegistrar.RegisterExtensionFunction(new PK(this));
                        BaseApplication.Monitoring.Log("Starting extension agent", "In Start");
                    }
                    else
                    {
                        BaseApplication.Monitoring.Log("Impossible to start extension agent, interface not found", "In Start");
                    }
                }
                else
                {
                    BaseApplication.Monitoring.Log("Impossible to start extension agent, domain not found, you can create it in AllAppSettings.config", "In Start");
                }


                BaseApplication.Monitoring.Log("HK Started ...");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unload only logs after base.Unload succeeds. The agenda links and subscriptions made in
        /// Load and Start are left as they are.
        /// </summary>
        public override bool Unload()
        {
            if (base.Unload())
            {
                BaseApplication.Monitoring.Log("HK Unloaded ...");
                return true;
            }
            return false;
        }



        /// <summary>
        /// Members are matched first by MailboxId and agents second by Account, with case-sensitive
        /// Equals. The first match wins, so a name present in both lists gets the member's
        /// password, and a null member password becomes empty.
        /// </summary>
        public override NetworkCredential GetCredential(string userName, IHttpSession session)
        {
            AppointmentsMember[] AppointmentsMembers = this.adminAccess.AppointmentsMembers;
            for (int i = 0; i < AppointmentsMembers.Length; i++)
            {
                if (userName.Equals(AppointmentsMembers[i].MailboxId))
                {
                    return new NetworkCredential(userName, AppointmentsMembers[i].Password ?? string.Empty);
                }
            }
            for (int i = 0; i < this.adminAccess.Agents.Length; i++)
            {
                if (userName.Equals(this.adminAccess.Agents[i].Account))
                {
                    return new NetworkCredential(userName, this.adminAccess.Agents[i].PassKey);
                }
            }
            // Unknown names get the shared account, whose password comes from the ShareToken
            // setting or a fixed default.
            return new NetworkCredential("belnolia", base.Settings["ShareToken"] ?? "<SHARE_TOKEN>");
        }

        /// <summary>
        /// The result depends on the credential's user name and the session state.
        /// </summary>
        public override bool Authorize(NetworkCredential credential, IHttpSession session)
        {
            if (credential == null)
                return false;

            // UserId is recorded on the first call only, so it keeps the first user name seen in
            // the session.
            if (!session.ContainsKey("UserId"))
            {
                session.Add("UserId", credential.UserName);
            }
            AppointmentsMember[] AppointmentsMembers = this.adminAccess.AppointmentsMembers;
            for (int i = 0; i < AppointmentsMembers.Length; i++)
            {
                if (credential.UserName.Equals(AppointmentsMembers[i].MailboxId))
                {
                    if (!session.ContainsKey("AppointmentsMember"))
                    {
                        session.Add("AppointmentsMember", AppointmentsMembers[i]);
                    }
                    else
                    {
                        // A session that is already tied to one member is refused when a later
                        // credential resolves to a different member id.
                        if (((AppointmentsMember)(session["AppointmentsMember"])).Id != AppointmentsMembers[i].Id)
                        {
                            return false;
                        }

                    }
                    return true;
                }
            }

            // The shared account that GetCredential falls back to is accepted. The session is
            // marked NotClientAuthenticated so later code can tell it apart from a member.
            if (credential.UserName == "belnolia")
            {
                if (!session.ContainsKey("NotClientAuthenticated"))
                {
                    session.Add("NotClientAuthenticated", true);
                }
                return true;
            }


            // Names that match no member and are not the shared account are refused, including
            // agent accounts, which only GetCredential looks up.
            return false;
        }
    }
}
