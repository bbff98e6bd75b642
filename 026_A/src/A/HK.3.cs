using System;
using System.Collections.Generic;
using ZalriRex.AgendaServer;
using ZalriRex.Admin;
using ZalriRex.AgentPortal11.Manager;
using M = ZalriRex.ApplicationServer.BaseApplication;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Dispatcher;
using ZalriRex.Data;
using Belnolia.Applications.AgentExtensions;
using Belnolia.Agenda;
using System.Net;
using ZalriRex.ApplicationServer.Notifications;

#pragma warning disable 1591 // xml 주석이 없는 변수 경고 무시

namespace A
{
    partial class HK : M
    {
        internal AdminAccess a_ { get { return this.o; } }

        private void OnSettingsChanged(BaseSettings settings)
        {
            if (settings is HttpApplicationSettings)
            {
                HttpApplicationSettings HttpApplicationSettings = (HttpApplicationSettings)settings;
                this.n = DBConnectionHelper.GetDBConnectionProperties(t, HttpApplicationSettings, "DBConnection");

                if (string.IsNullOrEmpty(this.n.GetInitialCatalog(null)))
                    this.n.Load("Main");

                try
                {
                    if (HttpApplicationSettings.Settings["VoicemailDir"] != null) this.r = System.IO.Path.GetFullPath(HttpApplicationSettings.Settings["VoicemailDir"]);
                }
                catch
                { }

                this.s = HttpApplicationSettings.Settings["FileLocationURI"];

                #region AdminAccess

                if (HttpApplicationSettings.Settings["AdminAccess"] != null)
                {
                    M.Monitoring.Log("public applications settings anything changed, Admin access apply to properties...", MonitoringLevel.Information);
                    AdminAccess adminAccess = new AdminAccess(DBConnectionHelper.GetDBConnectionProperties(t, this.u, "AdminAccess"));
                    adminAccess.Start(true, false);
                    this.o = adminAccess;
                }
                else
                {
                    M.Monitoring.Log("public applications settings anything changed, Admin access not defined in properties use access established at startup...", MonitoringLevel.Information);
                    this.o = base.Domain["ADM"] as AdminAccess;
                }

                #endregion

                lock (this.l)
                {
                    foreach (string key in HttpApplicationSettings.Settings.AllKeys)
                    {
                        string value = HttpApplicationSettings.Settings[key];

                        int ix = key.IndexOf("CR_SERVICE_AGENDA_LINK", StringComparison.OrdinalIgnoreCase);
                        if (ix < 0)
                            continue;

                        int ipt = key.IndexOf(';', ix);

                        string typeName;
                        string id;
                        if (ipt >= 0)
                            typeName = key.Substring(ix + 9, ipt - (ix + 9));
                        else 
                            typeName = key.Substring(ix + 9);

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
                        try { T = Type.GetType(typeName);  } catch (Exception ex) { M.Monitoring.Log(ex); }
                        if (T == null)
                            continue;

                        IAgendaLink IDN_AL = null;

                        IAgendaLink tt = null;

                        if (l.ContainsKey(id))
                        {
                            IDN_AL = l[id];
                        }

                        try
                        {
                            tt = Activator.CreateInstance(T) as IAgendaLink;
                        }
                        catch (Exception ex)
                        {
                            M.Monitoring.Log(ex);

                        }

                        if (tt != null)
                        {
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
                                            M.Monitoring.Log(ex);
                                        }
                                        l.Remove(id);
                                    }
                                    tt.AgendaItemAdded += OnAgendaItemAdded;
                                    tt.AgendaItemUpdated += OnAgendaItemUpdated;
                                    tt.AgendaItemRemoved += OnAgendaItemRemoved;
                                    if (tt.Start())
                                    {
                                        l.Add(id, tt);
                                    }
                                }
                            
                        }
                    }
                }
            }
        }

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
            stringBuilder.AppendFormat("          \"{0}\"", data.Replace("\"", "\\\""));
            stringBuilder.AppendLine(", \"Values\": [");
            stringBuilder.AppendFormat("                      {{\"Name\": \"{0}\", \"Value\": {1}}}", g.Context.Description, g.Context.Id);
            stringBuilder.AppendLine(",");
            stringBuilder.AppendFormat("                      {{\"Name\": \"{0}\", \"Value\": {1}}}", g.Member.Description, g.Member.Id);
            stringBuilder.AppendLine(", {\"Name\": \"AppointmentId\", \"Value\":");
            stringBuilder.AppendFormat("          \"{0}\"", g.System.AppointmentIds.Length != 0 ? g.System.AppointmentIds[0] : "-1");
            stringBuilder.AppendLine("}, {\"Name\": \"LastUpdateBy\", \"Value\":");
            stringBuilder.AppendFormat("          \"{0}\"", g.User.Name);
            stringBuilder.AppendLine("}]}}");

            return stringBuilder.ToString();
        }

        private void OnAppointmentsContextChanged(AppointmentsContext oldContext, AppointmentsContext newContext)
        {
            ai();
        }

        private void OnAppointmentsContextChanged(AppointmentsContext context)
        {
            ai();
        }

        public override bool Load(string appID, IApplicationDefinition appDefinition)
        {
            this.u = appDefinition;
            if (base.Load(appID, appDefinition))
            {
                if (appDefinition is BaseSettings)
                {
                    ((BaseSettings)appDefinition).SettingsAdded += OnSettingsChanged;
                    ((BaseSettings)appDefinition).SettingsChanged += OnSettingsChanged;
                    ((BaseSettings)appDefinition).SettingsRemoved += OnSettingsChanged;
                }
                M.Monitoring.Log("HK Loaded");
                return true;
            }
            return false;
        }

        public override bool Start()
        {
            if (base.Start())
            {
                if (this.o == null)
                {
                    M.Monitoring.Log("public applications settings anything changed, Admin access not defined in properties use access established at startup...", MonitoringLevel.Information);
                    this.o = base.Domain["ADM"] as AdminAccess;
                }
                if (this.o == null)
                {
                    M.Monitoring.Log("Failed to start HK, Admin access is not defined...");
                    return false;
                }
                if (!this.n.SeemsValid)
                {
                    M.Monitoring.Log("Failed to start HK, Private properties DBConnection is not defined...");
                    return false;
                }

                this.p = new DispatcherClient(base.Domain["DISPATCHER"] as IDispatcher, DispatcherItemTypes.Source, DispatcherEventTypes.None, DispatcherDataModes.Default);

                ai();
                this.o.AppointmentsContextAddedEvent += this.OnAppointmentsContextChanged;
                this.o.AppointmentsContextUpdatedEvent += this.OnAppointmentsContextChanged;

                if (base.Domain["AgentExtensions"] != null)
                {
                    IAgentExtensionRegistrar IAgentExtensionRegistrar = base.Domain["AgentExtensions"] as IAgentExtensionRegistrar;
                    if (IAgentExtensionRegistrar != null)
                    {
                        IAgentExtensionRegistrar.RegisterExtensionFunction(new AEF_GetAgendaContacts(this));
                        IAgentExtensionRegistrar.RegisterExtensionFunction(new AEF_GetAgendaTimes(this));
                        IAgentExtensionRegistrar.RegisterExtensionFunction(new AEF_SetAppointmentStatus(this));
                        IAgentExtensionRegistrar.RegisterExtensionFunction(new AEF_GetMailBoxPassword(this));
                        IAgentExtensionRegistrar.RegisterExtensionFunction(new AEF_SetSNoteData(this));
                        IAgentExtensionRegistrar.RegisterExtensionFunction(new AEF_AgendaExtension(this));
                        M.Monitoring.Log("Starting extension agent", "In Start");
                    }
                    else
                    {
                        M.Monitoring.Log("Impossible to start extension agent, interface not found", "In Start");
                    }
                }
                else
                {
                    M.Monitoring.Log("Impossible to start extension agent, domain not found, you can create it in AllAppSettings.config", "In Start");
                }


                M.Monitoring.Log("HK Started ...");
                return true;
            }
            return false;
        }

        public override bool Unload()
        {
            if (base.Unload())
            {
                M.Monitoring.Log("HK Unloaded ...");
                return true;
            }
            return false;
        }



        public override NetworkCredential GetCredential(string userName, IHttpSession session)
        {
            AppointmentsMember[] AppointmentsMembers = this.o.AppointmentsMembers;
            for (int i = 0; i < AppointmentsMembers.Length; i++)
            {
                if (userName.Equals(AppointmentsMembers[i].MailboxId))
                {
                    return new NetworkCredential(userName, AppointmentsMembers[i].Password ?? string.Empty);
                }
            }
            for (int i = 0; i < this.o.Agents.Length; i++)
            {
                if (userName.Equals(this.o.Agents[i].Account))
                {
                    return new NetworkCredential(userName, this.o.Agents[i].PassKey);
                }
            }
            return new NetworkCredential("belnolia", base.Settings["ShareToken"] ?? "<SHARE_TOKEN>");
        }

        public override bool Authorize(NetworkCredential credential, IHttpSession session)
        {
            if (credential == null)
                return false;

            if (!session.ContainsKey("UserId"))
            {
                session.Add("UserId", credential.UserName);
            }
            AppointmentsMember[] AppointmentsMembers = this.o.AppointmentsMembers;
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
                        if (((AppointmentsMember)(session["AppointmentsMember"])).Id != AppointmentsMembers[i].Id)
                        {
                            return false;
                        }

                    }
                    return true;
                }
            }

            if (credential.UserName == "belnolia")
            {
                if (!session.ContainsKey("NotClientAuthenticated"))
                {
                    session.Add("NotClientAuthenticated", true);
                }
                return true;
            }


            return false;
        }
    }
}
